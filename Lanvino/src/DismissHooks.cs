using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Lanvino
{
    // Thread-local hooks that let an overlay react to input on Excel's own thread.
    // The keyboard hook reports Esc and lets a caller swallow other keys, up stroke
    // included. The mouse hook reports a click. It offers right and middle presses
    // and the wheel to a caller, which may swallow them. The message hook offers pen
    // and touch wheels to the same caller before Excel scrolls the grid.
    internal sealed class DismissHooks : IDisposable
    {
        const int WH_KEYBOARD = 2, WH_GETMESSAGE = 3, WH_MOUSE = 7, HC_ACTION = 0, PM_REMOVE = 1,
            VK_ESCAPE = 0x1B, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
        /// <summary>
        /// Pointer wheel codes are offered as the matching mouse wheel code, so a caller handles
        /// both kinds of wheel through one path.
        /// </summary>
        const int WM_NULL = 0x0000,
            WM_POINTERWHEEL = 0x024E, WM_POINTERHWHEEL = 0x024F,
            WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207,
            WM_LBUTTONDBLCLK = 0x0203, WM_RBUTTONDBLCLK = 0x0206, WM_MBUTTONDBLCLK = 0x0209,
            WM_MOUSEWHEEL = 0x020A, WM_MOUSEHWHEEL = 0x020E;
        delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        /// <summary>
        /// Layout of the extended mouse hook record; mouseData sits after the base fields, and its
        /// high word carries the wheel delta.
        /// </summary>
        struct MOUSEHOOKSTRUCTEX
        {
            public POINT pt;
            public IntPtr hwnd;
            public uint wHitTestCode;
            public IntPtr dwExtraInfo;
            public uint mouseData;
        }
        struct POINT { public int X, Y; }

        readonly Action _onEsc;
        readonly Action _onPress;
        readonly Func<int, bool> _onKey;
        readonly Func<int, int, bool> _onMouse;
        readonly HashSet<int> _swallowedKeys = new HashSet<int>();
        IntPtr _key = IntPtr.Zero, _mouse = IntPtr.Zero, _msg = IntPtr.Zero;
        int _swallowUp;                  // button-up message to swallow after a swallowed press
        /// <summary>
        /// A delegate handed to SetWindowsHookEx must stay referenced while hooked, or the
        /// collector can free it and the next input calls freed code.
        /// </summary>
        HookProc _keyProc, _mouseProc, _msgProc;   // kept alive alongside the handles

        internal DismissHooks(Action onEsc, Action onPress = null, Func<int, bool> onKey = null,
            Func<int, int, bool> onMouse = null) { _onEsc = onEsc; _onPress = onPress; _onKey = onKey; _onMouse = onMouse; }
        internal bool Installed { get { return _key != IntPtr.Zero || _mouse != IntPtr.Zero; } }

        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hhk);
        [DllImport("user32.dll")] static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("user32.dll")] static extern bool GetCursorPos(out POINT p);
        [DllImport("user32.dll")] static extern short GetKeyState(int vk);
        [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();

        internal void Start()
        {
            // Each hook is bound to this thread only, so Start must run on Excel's UI thread to
            // see grid input.
            uint tid = GetCurrentThreadId();
            // Each hook installs once; calling Start again keeps an installed hook and retries
            // only the ones still missing.
            if (_key == IntPtr.Zero)
            {
                _keyProc = KeyProc;
                _key = SetWindowsHookEx(WH_KEYBOARD, _keyProc, IntPtr.Zero, tid);
                if (_key == IntPtr.Zero) { _keyProc = null; Log.Info($"Overlay dismiss: keyboard hook refused (win32 {Marshal.GetLastWin32Error()}) - Esc will not close it"); }
            }
            // The mouse hook is installed only when a caller wants clicks or button and wheel
            // offers.
            if ((_onPress != null || _onMouse != null) && _mouse == IntPtr.Zero)
            {
                _mouseProc = MouseProc;
                _mouse = SetWindowsHookEx(WH_MOUSE, _mouseProc, IntPtr.Zero, tid);
                if (_mouse == IntPtr.Zero) { _mouseProc = null; Log.Info($"Overlay dismiss: mouse hook refused (win32 {Marshal.GetLastWin32Error()}) - a click will not close it"); }
            }
            // The message hook is needed only to offer pointer wheels, so it is skipped without an
            // onMouse caller.
            if (_onMouse != null && _msg == IntPtr.Zero)
            {
                _msgProc = MsgProc;
                _msg = SetWindowsHookEx(WH_GETMESSAGE, _msgProc, IntPtr.Zero, tid);
                if (_msg == IntPtr.Zero) { _msgProc = null; Log.Info($"Overlay dismiss: message hook refused (win32 {Marshal.GetLastWin32Error()}) - a pen or touch wheel will scroll the grid under it"); }
            }
        }

        internal void Stop()
        {
            // Each proc is dropped only after its hook is removed, so no callback can reach a
            // collected delegate.
            if (_key != IntPtr.Zero) { try { UnhookWindowsHookEx(_key); } catch { } _key = IntPtr.Zero; _keyProc = null; }
            if (_mouse != IntPtr.Zero) { try { UnhookWindowsHookEx(_mouse); } catch { } _mouse = IntPtr.Zero; _mouseProc = null; }
            if (_msg != IntPtr.Zero) { try { UnhookWindowsHookEx(_msg); } catch { } _msg = IntPtr.Zero; _msgProc = null; }
            // Pending swallows are cleared so a key or button-up after a restart reaches Excel.
            _swallowedKeys.Clear(); _swallowUp = 0;
        }

        public void Dispose() { Stop(); }

        // Modifier state as of the input message being processed.
        internal static bool ShiftDown() { return (GetKeyState(VK_SHIFT) & 0x8000) != 0; }
        internal static bool CtrlOrAltDown() { return (GetKeyState(VK_CONTROL) & 0x8000) != 0 || (GetKeyState(VK_MENU) & 0x8000) != 0; }

        IntPtr KeyProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code == HC_ACTION)
            {
                try
                {
                    int vk = (int)wParam;                             // VK_* code
                    // Bit 31 of lParam is set for a release, so zero means a press or an
                    // auto-repeat.
                    bool down = ((long)lParam & 0x80000000L) == 0;    // transition flag bit 31
                    // Clearing on every press keeps a key swallowed earlier from eating the up
                    // stroke of a later press that was let through.
                    if (down) _swallowedKeys.Remove(vk);              // a new press clears an earlier swallow
                    // Esc always reaches Excel as well; the hook only reports it.
                    if (down && vk == VK_ESCAPE) { _onEsc(); }
                    else if (down && _onKey != null && _onKey(vk)) { _swallowedKeys.Add(vk); return (IntPtr)1; }
                    else if (!down && _swallowedKeys.Remove(vk)) return (IntPtr)1;
                }
                catch { }
            }
            // Every unswallowed path passes the event on so other hooks on the thread still see
            // it.
            return CallNextHookEx(_key, code, wParam, lParam);
        }

        IntPtr MouseProc(int code, IntPtr wParam, IntPtr lParam)
        {
            if (code == HC_ACTION)
            {
                try
                {
                    int msg = (int)wParam;
                    // The up of a swallowed press is swallowed too, so Excel never sees a lone
                    // button-up.
                    if (_swallowUp != 0 && msg == _swallowUp) { _swallowUp = 0; return (IntPtr)1; }
                    // Right and middle presses (double clicks included) map to their down message.
                    int button = msg == WM_RBUTTONDOWN || msg == WM_RBUTTONDBLCLK ? WM_RBUTTONDOWN
                        : msg == WM_MBUTTONDOWN || msg == WM_MBUTTONDBLCLK ? WM_MBUTTONDOWN : 0;
                    // Any new press cancels a pending up-swallow, so a stale one cannot eat an
                    // unrelated release.
                    if (button != 0 || msg == WM_LBUTTONDOWN || msg == WM_LBUTTONDBLCLK) _swallowUp = 0;
                    // Down codes sit one below their up codes (0x0204 gives 0x0205), so button + 1
                    // is the release to swallow.
                    if (button != 0 && _onMouse != null && _onMouse(button, 0)) { _swallowUp = button + 1; return (IntPtr)1; }
                    // The left button is never offered to onMouse; it only reports a press.
                    if (button != 0 || msg == WM_LBUTTONDOWN || msg == WM_LBUTTONDBLCLK) _onPress?.Invoke();
                    else if (_onMouse != null && (msg == WM_MOUSEWHEEL || msg == WM_MOUSEHWHEEL))
                    {
                        MOUSEHOOKSTRUCTEX h = (MOUSEHOOKSTRUCTEX)Marshal.PtrToStructure(lParam, typeof(MOUSEHOOKSTRUCTEX));
                        // The high word is a signed delta, so the cast keeps downward and leftward
                        // turns negative, for example 0xFF880000 gives -120.
                        short delta = (short)(h.mouseData >> 16);
                        if (_onMouse(msg, delta)) return (IntPtr)1;   // swallowed: Excel never sees it
                    }
                }
                catch { }     // a press that cannot be read is let through
            }
            return CallNextHookEx(_mouse, code, wParam, lParam);
        }

        // Pen and touch wheels arrive as pointer messages. One the caller takes is
        // turned into WM_NULL before Excel dispatches it.
        IntPtr MsgProc(int code, IntPtr wParam, IntPtr lParam)
        {
            // Only messages being removed from the queue are acted on; a peek that leaves a
            // message would otherwise be handled twice.
            if (code == HC_ACTION && ((int)wParam & PM_REMOVE) != 0 && _onMouse != null)
            {
                try
                {
                    // MSG begins with an hwnd, so the message code sits one pointer in and this
                    // offset holds on 32 and 64 bit.
                    int pmsg = Marshal.ReadInt32(lParam, IntPtr.Size);   // MSG.message follows hwnd
                    if (pmsg == WM_POINTERWHEEL || pmsg == WM_POINTERHWHEEL)
                    {
                        // The wParam of a pointer wheel holds the signed delta in its high word,
                        // as the mouse wheel's mouseData does.
                        short delta = (short)(Marshal.ReadIntPtr(lParam, 2 * IntPtr.Size).ToInt64() >> 16);
                        if (_onMouse(pmsg == WM_POINTERWHEEL ? WM_MOUSEWHEEL : WM_MOUSEHWHEEL, delta))
                            Marshal.WriteInt32(lParam, IntPtr.Size, WM_NULL);
                    }
                }
                catch { }     // a message that cannot be read is let through
            }
            return CallNextHookEx(_msg, code, wParam, lParam);
        }

        // Cursor position relative to `grid`'s window rectangle, read per-monitor DPI aware.
        internal static bool CursorInGrid(IntPtr grid, out int x, out int y)
        {
            x = y = 0;
            if (grid == IntPtr.Zero) return false;
            // The cursor and window rectangle must be read under the same DPI awareness, or scaled
            // monitors give offsets off by the scale factor.
            IntPtr prev = OverlayGeometry.Native.SetThreadDpiPmV2();
            try
            {
                POINT p;
                OverlayGeometry.Native.RECT r;
                if (!GetCursorPos(out p) || !OverlayGeometry.Native.GetWindowRect(grid, out r)) return false;
                // The offset is against the outer window rectangle, not the client area.
                x = p.X - r.Left; y = p.Y - r.Top;
                return true;
            }
            finally { OverlayGeometry.Native.RestoreThreadDpi(prev); }
        }
    }
}
