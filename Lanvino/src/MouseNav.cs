using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

// Alt + left/right click a sheet tab to page backward/forward through the tabs —
// Excel has no mouse gesture for this, only shift+ctrl+page-up/down. A WH_MOUSE
// hook on excel.exe's UI thread swallows the chord, fires the sheet-nav command,
// and swallows the matching up edge.

namespace Lanvino
{
    internal static class MouseNav
    {
        /// <summary>
        /// WH_MOUSE is a thread-level hook, so only messages bound for this thread are seen.
        /// </summary>
        private const int WH_MOUSE = 7;
        private const int HC_ACTION = 0;
        private const int WM_LBUTTONDOWN = 0x0201, WM_LBUTTONUP = 0x0202;
        private const int WM_RBUTTONDOWN = 0x0204, WM_RBUTTONUP = 0x0205;
        private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;

        private static readonly ThreadHook _hook = new ThreadHook();
        /// <summary>
        /// Zero when nothing is owed. Otherwise it holds WM_LBUTTONUP or WM_RBUTTONUP.
        /// </summary>
        private static int _pendingUp;  // the release still owed for our swallowed down
        private static int _strayLogged;

        [DllImport("user32.dll")] private static extern short GetKeyState(int nVirtKey);
        // Physical, unlike GetKeyState.
        [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);
        [DllImport("user32.dll")] private static extern IntPtr GetCapture();

        // The release we still owe; "none" when no click is in flight.
        internal static string PendingRelease =>
            _pendingUp == WM_LBUTTONUP ? "left" : _pendingUp == WM_RBUTTONUP ? "right" : "none";

        internal static void Install()
        {
            if (_hook.On) return;
            if (!_hook.Install(WH_MOUSE, Hook, out int err))
                Log.Error($"Alt+click navigation: mouse hook refused (win32 {err})", null);
        }

        internal static void Uninstall() => _hook.Remove();

        private static IntPtr Hook(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code == HC_ACTION)
            {
                try
                {
                    int msg = (int)wParam;
                    // Any button message clears the debt, even one that doesn't match. A lost
                    // release therefore cannot swallow later clicks.
                    if (_pendingUp != 0 && IsButtonMsg(msg))
                    {
                        bool ours = msg == _pendingUp;
                        _pendingUp = 0;
                        if (ours)
                        {
                            // The release owed for the swallowed down.
                            var rel = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);
                            // The release is swallowed only when it lands on the grid. Anywhere
                            // else it passes on so that window doesn't see a half click.
                            if (ThreadHook.IsGridWindow(rel.hwnd))
                                return (IntPtr)1;
                            // Not the grid: passed on.
                            if (_strayLogged++ < 20)
                                Log.Warn("[click-watch] an Alt+click's release arrived at a window that is not the grid - passed on (it was eaten before 2026-10-25)");
                        }
                    }

                    // Alt has to be down both in the thread's key state and physically. Ctrl and
                    // Shift have to be up, which keeps Excel's own modified clicks untouched.
                    if ((msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN) &&
                        Settings.Current.AltClickSheetNav &&
                        KeyDown(VK_MENU) && PhysicallyDown(VK_MENU) && !KeyDown(VK_CONTROL) && !KeyDown(VK_SHIFT))
                    {
                        // Not mid-drag/selection: a navigation must never eat one.
                        if (GetCapture() != IntPtr.Zero) return _hook.Next(code, wParam, lParam);
                        // Only a click on the grid window navigates.
                        var st = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);
                        if (!ThreadHook.IsGridWindow(st.hwnd))
                            return _hook.Next(code, wParam, lParam);

                        // The debt is set before Invoke. The release is then still swallowed if
                        // the command throws.
                        _pendingUp = msg == WM_LBUTTONDOWN ? WM_LBUTTONUP : WM_RBUTTONUP;
                        try { CommandRegistry.Invoke(msg == WM_LBUTTONDOWN ? "prev_sheet" : "next_sheet"); }
                        catch (Exception ex) { Log.Error("Alt+click sheet navigation failed", ex); }
                        // A nonzero return stops the down from reaching Excel.
                        return (IntPtr)1;      // swallow the chord
                    }
                }
                catch { }
            }
            // Every other message, and any exception above, falls through to the next hook.
            return _hook.Next(code, wParam, lParam);
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEHOOKSTRUCT { public POINT pt; public IntPtr hwnd; public uint wHitTestCode; public IntPtr dwExtraInfo; }
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int X, Y; }

        /// <summary>
        /// Unsigned range test. For msg 0x0201, msg - 0x0201 = 0, which is within 1. For msg 0x0200
        /// the difference wraps to a huge value and fails. Only the down and up of each button
        /// match, so 0x0203 is excluded.
        /// </summary>
        private static bool IsButtonMsg(int msg) =>
            (uint)(msg - WM_LBUTTONDOWN) <= (WM_LBUTTONUP - WM_LBUTTONDOWN) ||
            (uint)(msg - WM_RBUTTONDOWN) <= (WM_RBUTTONUP - WM_RBUTTONDOWN);

        /// <summary>
        /// The high bit of the returned short is set while the key is down.
        /// </summary>
        private static bool KeyDown(int vk) => (GetKeyState(vk) & 0x8000) != 0;
        private static bool PhysicallyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
    }
}
