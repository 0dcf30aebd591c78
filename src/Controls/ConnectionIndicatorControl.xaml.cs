/*
 * Five link states: offline, connecting, connected, disconnecting and faulted.
 */
using System.Windows;
using System.Windows.Controls;

namespace MelriDor.Controls;

internal enum ConnectionLinkState { Offline, Connecting, Connected, Disconnecting, Faulted }
