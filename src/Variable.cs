/*
 * A static class holding one process-wide mutable flag, which starts false.
 */
namespace MelriDor
{
    public static class Variable
    {
        public static bool WarningWindow_Show = false;
    }
}
