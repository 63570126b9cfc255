namespace Lanvino
{
    // Windows API constants shared by more than one hook.
    internal static class Win32
    {
        // SetWindowsHookEx: the thread mouse hook.
        internal const int WH_MOUSE = 7;
    }
}
