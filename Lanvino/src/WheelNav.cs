using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Alt+mouse-wheel scrolls sideways. Ctrl+Alt+mouse-wheel steps between worksheets.
///
/// A thread mouse hook eats the notch and queues it; the Excel work is done on a later turn of
/// the message pump. A notch that cannot be served is posted back to the grid window it came
/// from, with the same keys and position, so Excel's own wheel handling scrolls as it would have.
/// </summary>
internal static class WheelNav
{
    private const int HC_ACTION = 0;
    private const int WM_MOUSEWHEEL = 0x020A;
    private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12, VK_RMENU = 0xA5;
    private const int MK_SHIFT = 0x0004, MK_CONTROL = 0x0008;
    private const uint GA_ROOT = 2;

    /// <summary>One detent (WHEEL_DELTA); the carry lets finer deltas add up to it.</summary>
    private const int WheelNotch = 120;

    /// <summary>Columns per detent. One column per notch feels dead on a sheet that wants to move.</summary>
    private const int ColumnsPerNotch = 3;

    /// <summary>Notches waiting for the main thread beyond this many go on to Excel.</summary>
    private const int MaxQueued = 32;

    /// <summary>
    /// Left-over wheel delta, scaled by ColumnsPerNotch, not yet a whole column; signed by
    /// direction.
    /// </summary>
    private static int _carry;

    /// <summary>
    /// Left-over sheet delta not yet a whole detent, kept apart from the scroll carry.
    /// </summary>
    private static int _tabCarry;

    private readonly struct Notch
    {
        internal readonly bool Sheets;
        internal readonly int Delta;
        internal readonly nint Grid;
        internal readonly nint Root;
        internal readonly int X, Y;
        internal readonly int Keys;

        internal Notch(bool sheets, int delta, nint grid, nint root, int x, int y, int keys)
        {
            Sheets = sheets; Delta = delta; Grid = grid; Root = root; X = x; Y = y; Keys = keys;
        }
    }

    private static readonly ThreadHook _hook = new ThreadHook();

    /// <summary>The hook runs on Excel's main thread, and it must not call Excel itself —
    /// notches are queued and run on a later turn of the message pump.</summary>
    private static readonly Queue<Notch> Queued = new Queue<Notch>();

    private static readonly Action Posted = RunQueued;
    private static System.Windows.Forms.Control? _poster;
    private static bool _posted;
    private static bool _running;

    /// <summary>
    /// Hand-backs in flight: posted notches the hook must let through rather than eat again.
    /// </summary>
    private static int _pass;

    /// <summary>A notch that cannot produce a hand-back must not be remembered for ever.</summary>
    private static long _passUntil;

    /// <summary>Long enough for a hand-back to come back around the queue; short enough that an
    /// exception between the Peek and the repost costs one notch, not every wheel event after it.</summary>
    private const int PassMs = 500;

    /// <summary>Modifier state via GetKeyState: the thread's own input queue at the instant the
    /// message is being dispatched — independent of when the hook body runs.</summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int nVirtKey);

    /// <summary>The physical key state, asked at the moment of the call rather than from the queue.</summary>
    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int vKey);

    [DllImport("user32.dll")] private static extern IntPtr GetCapture();
    [DllImport("user32.dll")] private static extern IntPtr GetActiveWindow();
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

    /// <summary>Post, never Send: the target is the app's own main thread.</summary>
    [DllImport("user32.dll")]
    private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

    internal static void Install()
    {
        if (_hook.On) return;
        try
        {
            // The control is created here so its handle, and so BeginInvoke, is bound to the
            // thread that installs the hook.
            _poster ??= new System.Windows.Forms.Control();
            _ = _poster.Handle;
        }
        catch (Exception ex)
        {
            Log.Error("Wheel navigation: the main-thread poster could not be made - the feature is absent this session", ex);
            _poster = null;
            return;
        }
        if (!_hook.Install(Win32.WH_MOUSE, Hook, out var why))
            Log.Error($"Wheel navigation: mouse hook refused (win32 {why})");
    }

    internal static void Uninstall()
    {
        _hook.Remove();
        Queued.Clear();
        try { _poster?.Dispose(); } catch { }
        _poster = null;
        _posted = false;
    }

    /// <summary>MOUSEHOOKSTRUCTEX: the MOUSEHOOKSTRUCT fields, then mouseData, whose high word is
    /// the wheel delta.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct MOUSEHOOKSTRUCTEX
    {
        public POINT pt;
        public IntPtr hwnd;
        public uint wHitTestCode;
        public IntPtr dwExtraInfo;
        public uint mouseData;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT { public int X, Y; }

    private static IntPtr Hook(int code, IntPtr wParam, IntPtr lParam)
    {
        if (code == HC_ACTION && (int)wParam == WM_MOUSEWHEEL)
        {
            try
            {
                // A handed-back notch must pass through uneaten, or it would be queued again and
                // loop.
                if (_pass > 0)
                {
                    // Past the deadline the pass count is stale, so it is dropped and this notch
                    // is judged like any other.
                    if (Stopwatch.GetTimestamp() <= _passUntil)
                    {
                        _pass--;
                        return _hook.Next(code, wParam, lParam);
                    }
                    _pass = 0;
                }
                // GetKeyState alone can report Alt as down from the queue while it is no longer
                // held; both must agree.
                var menu = KeyDown(VK_MENU) && PhysicallyDown(VK_MENU);
                var ctrl = KeyDown(VK_CONTROL);
                var rmenu = ctrl && KeyDown(VK_RMENU);  // AltGr is really Ctrl+RAlt
                var eligible = ctrl ? Settings.Current.CtrlAltWheelTabs
                                    : Settings.Current.AltWheelScroll;
                // Shift is excluded and a mouse capture (a drag in progress) is left alone.
                if (menu && !rmenu && !KeyDown(VK_SHIFT) && GetCapture() == IntPtr.Zero && eligible)
                {
                    var st = Marshal.PtrToStructure<MOUSEHOOKSTRUCTEX>(lParam);
                    // The high word is a signed 16-bit delta: 0xFF88 becomes -120, one notch
                    // toward the user.
                    int delta = (short)((st.mouseData >> 16) & 0xFFFF);
                    // A full queue or a missing poster lets the notch go straight on to Excel.
                    if (delta != 0 && ThreadHook.IsGridWindow(st.hwnd) && _poster != null
                        && Queued.Count < MaxQueued)
                    {
                        var root = GetAncestor(st.hwnd, GA_ROOT);
                        var active = GetActiveWindow();
                        // Only the active top-level window is served; wheel over an inactive Excel
                        // window goes on to Excel.
                        if (root != IntPtr.Zero && root == active)
                        {
                            int keys = (ctrl ? MK_CONTROL : 0) | (KeyDown(VK_SHIFT) ? MK_SHIFT : 0);
                            Queued.Enqueue(new Notch(ctrl, delta, st.hwnd, root, st.pt.X, st.pt.Y, keys));
                            if (!_posted)
                            {
                                _posted = true;
                                try { _poster.BeginInvoke(Posted); }
                                catch { _posted = false; Queued.Clear(); return _hook.Next(code, wParam, lParam); }
                            }
                            return (IntPtr)1;   // eaten — Excel never sees the notch
                        }
                    }
                }
            }
            catch { }
        }
        return _hook.Next(code, wParam, lParam);
    }

    /// <summary>Turn the queued wheel notches into scrolling or sheet steps — Excel work, so main
    /// thread; Excel is only asked when it is ready to receive a command.</summary>
    private static void RunQueued()
    {
        // Cleared first so notches arriving while this runs post a fresh run instead of being
        // stranded.
        _posted = false;
        if (_running) return;   // must not re-enter
        _running = true;
        try
        {
            while (Queued.Count > 0)
            {
                var n = Queued.Dequeue();
                var refused = "";
                try
                {
                    var app = (Application)ExcelDnaUtil.Application!;
                    // Never queue a command behind the user's own input. The eaten notch is
                    // handed back where it arrived (below), so refusing here leaves the sheet
                    // exactly as Excel had it.
                    if (TypingWatch.EditorOpen()) refused = "a cell is being edited";
                    else if (!app.Ready)          refused = "Excel is busy (a dialog is up)";
                    else
                    {
                        var w = app.ActiveWindow;
                        if (w == null) refused = "no active window";
                        else if (new IntPtr(Convert.ToInt64(w.Hwnd)) != n.Root)
                            refused = "the wheel was over another window";
                        else if (n.Sheets) StepSheets(n.Delta);
                        else ScrollSideways(w, n.Delta);
                    }
                }
                catch (Exception ex)
                {
                    refused = "Excel refused (" + ex.GetType().Name + ": " + NameDelete.FirstLine(ex.Message) + ")";
                }
                if (refused.Length > 0)
                {
                    // A refused notch goes back to Excel whole, so any fraction carried for that
                    // mode is dropped too.
                    if (n.Sheets) _tabCarry = 0; else _carry = 0;
                    HandBack(n);   // never eat a notch silently: put it where it came from
                    OverlayHost.LogRated("wheelnav|" + (n.Sheets ? "sheets|" : "scroll|") + refused,
                        k => $"{(n.Sheets ? "Ctrl+Alt+wheel" : "Alt+wheel")}: {refused} - " +
                             $"the notch went on to Excel (#{k})");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Error("Wheel navigation: running the queued notches failed", ex);
            Queued.Clear();
        }
        finally { _running = false; }
    }

    /// <summary>
    /// Post the wheel message back to the grid window the notch was over, with its original
    /// delta, keys and position, so Excel's own wheel handling scrolls. The pass counter lets it
    /// through the hook once.
    /// </summary>
    private static void HandBack(Notch n)
    {
        // Delta in the high word and MK_ flags in the low word, the layout WM_MOUSEWHEEL uses; a
        // negative delta sign-extends, which the high word still carries.
        var wParam = new IntPtr((n.Delta << 16) | (n.Keys & 0xFFFF));
        // Screen coordinates packed as in WM_MOUSEWHEEL's lParam, each cut to 16 bits.
        var lParam = new IntPtr(((n.Y & 0xFFFF) << 16) | (n.X & 0xFFFF));
        _pass++;
        // Each hand-back pushes the deadline PassMs ahead for every pass still counted, not just
        // this one.
        _passUntil = Stopwatch.GetTimestamp() + Stopwatch.Frequency * PassMs / 1000;
        if (!PostMessage(n.Grid, WM_MOUSEWHEEL, wParam, lParam))
            _pass = Math.Max(0, _pass - 1);   // a failed post is no hand-back
    }

    /// <summary>
    /// Ctrl+Alt+wheel: worksheet steps, wheel-up the previous sheet. Notches accumulate in their
    /// own carry, one step per detent, and every step is the next_sheet / prev_sheet command.
    /// </summary>
    private static void StepSheets(int delta)
    {
        // Direction change drops the carry, so a reversed wheel never finishes the old direction's
        // step.
        if (_tabCarry != 0 && Math.Sign(delta) != Math.Sign(_tabCarry)) _tabCarry = 0;
        _tabCarry += delta;
        // Integer division truncates toward zero: a carry of -250 gives -2 steps and leaves -10.
        int steps = _tabCarry / WheelNotch;
        _tabCarry -= steps * WheelNotch;
        for (int i = 0; i < Math.Abs(steps); i++)
            CommandRegistry.Invoke(steps > 0 ? "prev_sheet" : "next_sheet");
    }

    /// <summary>Positive delta is wheel-up: scroll toward column 1. Carry lives across events, so a
    /// trackpad's small deltas still add up to the same movement a mouse notch gives.</summary>
    private static void ScrollSideways(Window window, int delta)
    {
        // A wheel that reverses direction sheds its carry first: it must not continue the
        // previous direction's fraction.
        if (_carry != 0 && Math.Sign(delta) != Math.Sign(_carry)) _carry = 0;
        // A 120 notch yields 360, i.e. 3 columns; a 40 trackpad delta yields 120, one column.
        _carry += delta * ColumnsPerNotch;
        int columns = _carry / WheelNotch;
        _carry -= columns * WheelNotch;
        if (columns == 0) return;
        // SmallScroll's last argument scrolls left and the third right, so positive (wheel-up)
        // moves toward column 1.
        if (columns > 0) window.SmallScroll(Type.Missing, Type.Missing, Type.Missing, columns);
        else window.SmallScroll(Type.Missing, Type.Missing, -columns, Type.Missing);
    }

    private static bool KeyDown(int vk) => (GetKeyState(vk) & 0x8000) != 0;

    /// <summary>The physical key, regardless of which side of the queue this is being asked from.</summary>
    private static bool PhysicallyDown(int vk) => (GetAsyncKeyState(vk) & 0x8000) != 0;
}
