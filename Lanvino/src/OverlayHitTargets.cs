using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ExcelDna.Integration;

namespace Lanvino
{
    /// <summary>
    /// One clickable region of an overlay: a rectangle in the grid window's
    /// coordinates, an action to run on click and, optionally, one to run on a
    /// double-click.
    /// </summary>
    internal sealed class HitTarget
    {
        /// <summary>
        /// A null onDoubleClick means double-clicks on this target are passed to Excel.
        /// </summary>
        internal HitTarget(string id, System.IntPtr grid, OverlayRect rect,
                           System.Action onClick, System.Action onDoubleClick = null)
        {
            Id = id;
            Grid = grid;
            Rect = rect;
            OnClick = onClick;
            OnDoubleClick = onDoubleClick;
        }

        internal string Id { get; }
        internal System.IntPtr Grid { get; }
        internal OverlayRect Rect { get; }
        internal System.Action OnClick { get; }
        internal System.Action OnDoubleClick { get; }
    }

    /// <summary>
    /// Mark clicks are taken at a thread mouse hook, in screen coordinates, before
    /// Excel sees them.
    ///
    /// • mouse-down: if it lands on a target, swallow it and queue its handler;
    /// • the following up is swallowed when it reaches the same grid window;
    /// • a second press on the same target within the double-click time and
    ///   distance runs the target's double-click action.
    /// No target under the pointer → nothing is swallowed and Excel works as normal.
    /// </summary>
    internal static class OverlayHitTargets
    {
        // ---------------------------------------------------------------
        // The hook
        // ---------------------------------------------------------------

        [StructLayout(LayoutKind.Sequential)]
        private struct POINT { public int X; public int Y; }

        [StructLayout(LayoutKind.Sequential)]
        private struct MOUSEHOOKSTRUCT
        {
            public POINT pt;
            public System.IntPtr hwnd;
            public uint wHitTestCode;
            public System.IntPtr dwExtraInfo;
        }

        private const int WH_MOUSE = 7;
        private const int HC_ACTION = 0;
        private const int WM_LBUTTONDOWN = 0x0201;
        private const int WM_LBUTTONUP = 0x0202;
        private const int WM_LBUTTONDBLCLK = 0x0203;

        [DllImport("user32.dll")] private static extern uint GetDoubleClickTime();
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        private const int SM_CXDOUBLECLK = 36;
        private const int SM_CYDOUBLECLK = 37;

        private delegate System.IntPtr HookProc(int code, System.IntPtr wParam, System.IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern System.IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, System.IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(System.IntPtr hhk);
        [DllImport("user32.dll")]
        private static extern System.IntPtr CallNextHookEx(System.IntPtr hhk, int nCode, System.IntPtr wParam, System.IntPtr lParam);

        [DllImport("user32.dll")] private static extern bool IsChild(System.IntPtr parent, System.IntPtr window);

        [DllImport("kernel32.dll")] private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(System.IntPtr h, System.Text.StringBuilder sb, int max);

        /// <summary>
        /// Held in a static field so the delegate stays reachable while the native hook holds a
        /// pointer to it; a collected delegate would leave the hook calling freed code.
        /// </summary>
        private static HookProc _proc;
        private static System.IntPtr _hook = System.IntPtr.Zero;

        // The press the hook is holding: whether there is one, the grid it was
        // taken from and when.
        private static bool _swallowedDown;
        private static System.IntPtr _swallowedGrid;
        private static long _swallowedAt;

        /// <summary>The id of the target whose press the hook is holding.</summary>
        private static string _swallowedId = "";

        // The last plain press on a target that takes double-clicks.
        private static string _pressId;
        private static long _pressAt;
        private static int _pressX;
        private static int _pressY;

        /// <summary>Observability: the age of the swallowed press, so a hung
        /// gesture says how long it has been waiting for its release.</summary>
        internal static string PendingRelease
        {
            get
            {
                if (!_swallowedDown) return "none";
                // Stopwatch ticks to milliseconds: ticks × 1000 / Frequency, for example 30,000
                // ticks at 10 MHz gives 3 ms.
                long age = (System.Diagnostics.Stopwatch.GetTimestamp() - _swallowedAt) * 1000
                    / System.Diagnostics.Stopwatch.Frequency;
                return $"'{_swallowedId}' pressed {age} ms ago";
            }
        }

        /// <summary>
        /// How many stray releases (an up after a swallowed down that reached
        /// another window) have been logged; logging stops after 20.
        /// </summary>
        private static int _strayLogged = 0;


        // One list per slot.  Hit testing walks the slots by OverlayHost.SlotZ,
        // front first, so the slot in front owns the point where two overlap.
        private static readonly Dictionary<string, List<HitTarget>> BySlot = new(System.StringComparer.Ordinal);

        internal static int Count => BySlot.Values.Sum(l => l.Count);
        internal static bool HookInstalled => _hook != System.IntPtr.Zero;

        internal static void Set(string slot, GridFrame frame,
            IEnumerable<System.ValueTuple<string, OverlayRect, System.Action>> targets)
            => Set(slot, frame, targets.Select(t => new System.ValueTuple<string, OverlayRect, System.Action, System.Action>(t.Item1, t.Item2, t.Item3, null)));

        internal static void Set(string slot, GridFrame frame,
            IEnumerable<System.ValueTuple<string, OverlayRect, System.Action, System.Action>> targets)
        {
            // Targets with an empty rectangle are dropped; if none are left the slot is cleared,
            // which may remove the hook.
            var list = targets.Where(t => !t.Item2.IsEmpty).Select(t => new HitTarget(t.Item1, frame.Grid, t.Item2, t.Item3, t.Item4)).ToList();
            if (list.Count == 0) { Clear(slot); return; }
            BySlot[slot] = list;
            Install();
        }

        internal static void Clear(string slot)
        {
            BySlot.Remove(slot);
            if (BySlot.Count == 0) Remove();
        }

        internal static void ClearAll()
        {
            BySlot.Clear();
            Remove();
        }

        /// <summary>
        /// True ⇒ the message is swallowed.  A down on a target is swallowed and its
        /// handler queued as a macro; an up is swallowed when a down was and it
        /// reaches the same grid window.  A double-click on a target without a
        /// double-click action is passed to Excel.
        /// </summary>
        internal static bool HandleMouse(int msg, System.IntPtr hwnd, int ptX, int ptY)
        {
            try
            {
                if (msg == WM_LBUTTONUP)
                {
                    if (!_swallowedDown) return false;
                    // Cleared before the window check, so one release, ours or stray, always ends
                    // the held press.
                    _swallowedDown = false;
                    // The release may reach a child of the grid rather than the grid itself; both
                    // count as the same grid.
                    if (hwnd == _swallowedGrid || IsChild(_swallowedGrid, hwnd))
                        return true;
                    // A release that is NOT ours: log it and pass it on.
                    if (_strayLogged++ < 20)
                        Log.Warn($"[click-watch] a release left over from a press on '{_swallowedId}' {PendingAgeMs()} ms ago " +
                                 $"arrived at a '{ClassOf(hwnd)}' window, not its grid - passed on (it was eaten before 2026-10-25)");
                    return false;
                }

                bool doubleTap = msg == WM_LBUTTONDBLCLK;
                if (!doubleTap && msg != WM_LBUTTONDOWN) return false;
                // A new press drops any press still held.
                _swallowedDown = false;
                if (BySlot.Count == 0) return false;
                // Slots whose overlay is no longer shown are dropped before hit testing, so hidden
                // marks never swallow a click.
                PurgeDead();
                if (BySlot.Count == 0) return false;

                // Slots are walked front first and the first matching target returns, so where
                // overlays overlap only the front one acts.
                foreach (var entry in BySlot.OrderByDescending(kv => OverlayHost.SlotZ(kv.Key)))
                    foreach (var t in entry.Value)
                    {
                        if (hwnd != t.Grid && !IsChild(t.Grid, hwnd)) continue;
                        if (!ScreenToGrid(t.Grid, ptX, ptY, out int gx, out int gy)) continue;
                        if (!t.Rect.Contains(gx, gy)) continue;

                        // A plain down that follows one on the same target within the
                        // double-click time and distance counts as a double-click.
                        if (!doubleTap && t.OnDoubleClick != null && SecondPress(t.Id, ptX, ptY))
                            doubleTap = true;

                        // A target with no double-click action leaves the double-click to Excel.
                        if (doubleTap && t.OnDoubleClick == null) return false;

                        _swallowedDown = true;
                        _swallowedGrid = t.Grid;
                        _swallowedId = t.Id;
                        _swallowedAt = System.Diagnostics.Stopwatch.GetTimestamp();

                        // The double-click action is wrapped as the click action of a copy,
                        // because Run only ever calls OnClick.
                        var run = doubleTap ? new HitTarget(t.Id, t.Grid, t.Rect, t.OnDoubleClick) : t;
                        try
                        {
                            ExcelAsyncUtil.QueueAsMacro(() => Run(run));
                        }
                        catch (System.Exception ex)
                        {
                            Log.Info($"Overlay hit target '{t.Id}': the click could not be queued ({ex.GetType().Name})");
                        }
                        // The press is swallowed even when queuing failed, so Excel never sees
                        // half a gesture on a mark.
                        return true;
                    }
            }
            catch (System.Exception ex) { OverlayHost.HookFault(OverlayHost.HookSite.HitTargets, ex); }
            return false;
        }

        /// <summary>
        /// True when this press on <paramref name="id"/> follows the previous one
        /// within the system double-click time and rectangle.  A press that counts
        /// as second is not remembered, so a third starts a new pair.
        /// </summary>
        private static bool SecondPress(string id, int x, int y)
        {
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            // With a 500 ms double-click time and SM_CXDOUBLECLK of 4, the second press must come
            // within 500 ms and within 2 px either side of the first.
            bool second = id == _pressId
                && (now - _pressAt) * 1000 / System.Diagnostics.Stopwatch.Frequency <= GetDoubleClickTime()
                && System.Math.Abs(x - _pressX) <= GetSystemMetrics(SM_CXDOUBLECLK) / 2
                && System.Math.Abs(y - _pressY) <= GetSystemMetrics(SM_CYDOUBLECLK) / 2;
            // A press that completes a pair is forgotten, so a third quick press starts a new pair
            // instead of making a second double-click.
            _pressId = second ? null : id;
            _pressAt = now;
            _pressX = x;
            _pressY = y;
            return second;
        }

        private static long PendingAgeMs()
            => (System.Diagnostics.Stopwatch.GetTimestamp() - _swallowedAt) * 1000 / System.Diagnostics.Stopwatch.Frequency;

        private static string ClassOf(System.IntPtr h)
        {
            var sb = new System.Text.StringBuilder(64);
            // GetClassName returns zero or less on failure, so "?" is shown instead of an empty
            // name.
            return GetClassName(h, sb, sb.Capacity) <= 0 ? "?" : sb.ToString();
        }

        /// <summary>
        /// Run a target's click handler.  HandleMouse queues this as a macro, so it
        /// runs on Excel's main thread.
        /// </summary>
        private static void Run(HitTarget t)
        {
            try
            {
                t.OnClick();
            }
            catch (System.Exception ex)
            {
                // Do NOT rethrow: the press is already swallowed.
                Log.Error($"Overlay hit target '{t.Id}': its click handler threw", ex);
            }
        }

        private static void PurgeDead()
        {
            List<string> dead = null;
            foreach (var slot in BySlot.Keys)
                if (!OverlayHost.SlotShown(slot)) (dead ??= new()).Add(slot);
            if (dead == null) return;
            foreach (var slot in dead) BySlot.Remove(slot);
            if (BySlot.Count == 0) Remove();
        }

        /// <summary>
        /// Maps a screen point into the grid window's coordinates under a
        /// per-monitor-v2 DPI context, scaling between the window rect as this
        /// thread sees it and as that context sees it.
        /// </summary>
        internal static bool ScreenToGrid(System.IntPtr grid, int sx, int sy, out int x, out int y)
        {
            x = y = 0;
            if (!OverlayGeometry.Native.GetWindowRect(grid, out OverlayGeometry.Native.RECT screen)) return false;
            System.IntPtr restore = OverlayGeometry.Native.SetThreadDpiPmV2();
            OverlayGeometry.Native.RECT client;
            // The thread DPI context is restored in finally, so an early return still leaves the
            // thread as it was.
            try { if (!OverlayGeometry.Native.GetWindowRect(grid, out client)) return false; }
            finally { OverlayGeometry.Native.RestoreThreadDpi(restore); }
            int w = screen.Right - screen.Left, h = screen.Bottom - screen.Top;
            // A zero or negative size would divide by zero, so the point is reported as not on the
            // grid.
            if (w <= 0 || h <= 0) return false;
            // If the window is 1000 px wide as this thread sees it and 1500 px under
            // per-monitor-v2, a point 200 px from the left maps to 300.
            x = (int)System.Math.Round((double)(sx - screen.Left) * (client.Right - client.Left) / w);
            y = (int)System.Math.Round((double)(sy - screen.Top) * (client.Bottom - client.Top) / h);
            return true;
        }

        private static void Install()
        {
            // Installing twice is a no-op, so Set can call this on every update.
            if (_hook != System.IntPtr.Zero) return;
            _proc = Proc;
            // A zero module handle with the current thread id installs a hook local to this
            // thread, so Install must run on the thread whose mouse messages are to be caught.
            _hook = SetWindowsHookEx(WH_MOUSE, _proc, System.IntPtr.Zero, GetCurrentThreadId());
            if (_hook == System.IntPtr.Zero)
            {
                Log.Info($"Overlay hit targets: mouse hook refused (win32 {Marshal.GetLastWin32Error()}) - clicks on marks reach Excel's grid");
                _proc = null;
            }
        }

        private static void Remove()
        {
            // Dropping the held press here keeps a later release from being swallowed once no hook
            // owns it.
            _swallowedDown = false;
            if (_hook == System.IntPtr.Zero) return;
            try { UnhookWindowsHookEx(_hook); } catch { }
            _hook = System.IntPtr.Zero;
            _proc = null;
        }

        private static System.IntPtr Proc(int code, System.IntPtr wParam, System.IntPtr lParam)
        {
            // Codes other than HC_ACTION are handed straight to the next hook without being looked
            // at.
            if (code == HC_ACTION)
            {
                try
                {
                    int msg = (int)wParam;
                    if (msg is WM_LBUTTONDOWN or WM_LBUTTONUP or WM_LBUTTONDBLCLK)
                    {
                        // lParam points to a MOUSEHOOKSTRUCT whose point is in screen coordinates.
                        var h = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);
                        // A nonzero return from a WH_MOUSE hook keeps the message from its window,
                        // and CallNextHookEx is skipped for it.
                        if (HandleMouse(msg, h.hwnd, h.pt.X, h.pt.Y)) return (System.IntPtr)1;
                    }
                }
                catch (System.Exception ex) { OverlayHost.HookFault(OverlayHost.HookSite.HitTargetsHook, ex); }
            }
            return CallNextHookEx(_hook, code, wParam, lParam);
        }
    }
}
