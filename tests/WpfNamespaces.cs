/*
 * Test helper: declares the WPF namespaces that some linked src/ files name in a using directive
 * without using any type from them, so those files compile on net10.0 without WPF.
 */
namespace System.Windows.Controls { }
namespace System.Windows.Input { }
