/*
 * Holds the nested types that TraceFollow uses to watch input and decide when motion has stopped.
 * StillPort is the abstract set of clock, record, mirror, input and Excel queries plus the effects
 * that act on them, and RecordingPort forwards each one to LiveIo and logs what came back. Three
 * thread-local Windows hooks (keyboard, mouse and get-message) turn raw input into calls such as
 * KeyMoved, OnInput, NoteScroll and ClickPressed. Those calls are stamped into the shared
 * FollowSession read through _session. The keyboard and message hooks both see navigation keys, so
 * they share a vk-and-timestamp pair to count each press once. Waker runs posted wake-ups on the
 * thread that created it.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using Rest = Lanvino.OverlayHost.RecordRest;

namespace Lanvino
{
    internal static partial class TraceFollow
    {
        /// Everything that decides when motion is over.
        private abstract class StillPort
        {
            /// <summary>
            /// Queries come first, and the members from Arm down act as well as answer; CalcMotion
            /// both acts and returns a flag.
            /// </summary>
            internal abstract long Qpc();
            internal abstract long ClockMs();
            /// <summary>
            /// Returns a Rest verdict about records after since, with handled passed alongside, and
            /// gives back the newest record stamp and a reason text.
            /// </summary>
            internal abstract Rest RecordsSince(long since, long handled, out long newest, out string why);
            internal abstract string ScrollKey();
            internal abstract string DrawnScroll();
            internal abstract bool MirrorMoving();
            internal abstract long MirrorLastChange();
            internal abstract bool MirrorStillByRecord();
            internal abstract bool MirrorEngaged();
            internal abstract bool ButtonHeld();
            /// <summary>
            /// Takes a sample at the start (begin true) or later of a run, giving a signature and a
            /// blank flag alongside the success result.
            /// </summary>
            internal abstract bool Sample(bool begin, out long sig, out bool blank);
            internal abstract bool EditorOpen();
            internal abstract bool EditSettled();
            internal abstract short KeyState(int vk);
            internal abstract int SwapButtons();
            internal abstract bool SelfWriting();
            internal abstract int ExcelReady();
            internal abstract bool NotOnlyEveryMove();
            internal abstract string CellKey();
            internal abstract void Arm(int ms);
            internal abstract void Kick();
            internal abstract bool CalcMotion();
            internal abstract void Rated(string key, Func<int, string> make);
            internal abstract void Info(string kind, string line);
            internal abstract void Stats();
        }
        /// <summary>
        /// Each override first calls the matching LiveIo member and then records its result under a
        /// short tag, and it returns the live value unchanged. Rated, Info and Stats record before
        /// they call LiveIo.
        /// </summary>
        private sealed class RecordingPort : StillPort
        {
            internal override long Qpc() { var v = LiveIo.Qpc(); RecLong("q", v); return v; }
            internal override long ClockMs() { var v = LiveIo.ClockMs(); RecLong("c", v); return v; }
            /// <summary>
            /// Records both inputs, the Rest verdict cast to int, the newest stamp and the reason,
            /// so one call can be matched to its arguments.
            /// </summary>
            internal override Rest RecordsSince(long since, long handled, out long newest, out string why)
            { Rest r = LiveIo.RecordsSince(since, handled, out newest, out why); RecRS(since, handled, (int)r, newest, why); return r; }
            internal override string ScrollKey() { string v = LiveIo.ScrollKey(); RecText("sk", v); return v; }
            internal override string DrawnScroll() { string v = LiveIo.DrawnScroll(); RecText("ds", v); return v; }
            internal override bool MirrorMoving() { bool v = LiveIo.MirrorMoving(); RecBool("mm", v); return v; }
            internal override long MirrorLastChange() { long v = LiveIo.MirrorLastChange(); RecLong("ml", v); return v; }
            internal override bool MirrorStillByRecord() { bool v = LiveIo.MirrorStillByRecord(); RecBool("mr", v); return v; }
            internal override bool MirrorEngaged() { bool v = LiveIo.MirrorEngaged(); RecBool("me", v); return v; }
            internal override bool ButtonHeld() { bool v = LiveIo.ButtonHeld(); RecBool("bh", v); return v; }
            /// <summary>
            /// Records the begin flag with all three results in one entry, so the out values are
            /// logged together with the return.
            /// </summary>
            internal override bool Sample(bool begin, out long sig, out bool blank)
            { bool v = LiveIo.Sample(begin, out sig, out blank); RecGS(begin, v, sig, blank); return v; }
            internal override bool EditorOpen() { bool v = LiveIo.EditorOpen(); RecBool("eo", v); return v; }
            internal override bool EditSettled() { bool v = LiveIo.EditSettled(); RecBool("es", v); return v; }
            /// <summary>
            /// The short key state is widened and recorded with RecLong under "ka".
            /// </summary>
            internal override short KeyState(int vk) { short v = LiveIo.KeyState(vk); RecLong("ka", v); return v; }
            internal override int SwapButtons() { int v = LiveIo.SwapButtons(); RecLong("sm", v); return v; }
            internal override bool SelfWriting() { bool v = LiveIo.SelfWriting(); RecBool("sw", v); return v; }
            internal override int ExcelReady() { int v = LiveIo.ExcelReady(); RecLong("rd", v); return v; }
            internal override bool NotOnlyEveryMove() { bool v = LiveIo.NotOnlyEveryMove(); RecBool("ev", v); return v; }
            internal override string CellKey() { string v = LiveIo.CellKey(); RecText("ck", v); return v; }
            internal override void Arm(int ms) { LiveIo.Arm(ms); RecEffect("a", ms); }
            internal override void Kick() { LiveIo.Kick(); RecEffect("k", null); }
            /// <summary>
            /// The motion flag is logged as an effect, 1 or 0, not as a query value.
            /// </summary>
            internal override bool CalcMotion() { bool v = LiveIo.CalcMotion(); RecEffect("m", v ? 1 : 0); return v; }
            /// <summary>
            /// Only the key up to its first '|' is recorded, so "scroll|12" logs as "scroll" and a
            /// key with no bar logs whole. The make callback is passed through and never recorded,
            /// and a null key throws here.
            /// </summary>
            internal override void Rated(string key, Func<int, string> make)
            { int bar = key.IndexOf('|'); RecText("lr", bar < 0 ? key : key.Substring(0, bar)); LiveIo.Rated(key, make); }
            internal override void Info(string kind, string line) { RecText("li", kind); LiveIo.Info(kind, line); }
            /// <summary>
            /// RecOp may return null. When it does not, a closing ']' goes onto its builder before
            /// the live stats are written.
            /// </summary>
            internal override void Stats()
            { var c = RecOp("st"); if (c != null) { c.Append(']'); } LiveIo.Stats(); }
        }
        /// <summary>
        /// Bookkeeping for one motion run: three tick stamps, the calc-wait state with its own
        /// scroll run, and text saying what ended it. StillBy starts as "quiet" and TimingKind
        /// starts as Other.
        /// </summary>
        private sealed class MotionRun
        {
            internal long InputTicks, StoppedTicks, StillTicks;
            internal bool CalcWait; internal int CalcWaitMs; internal ScrollRun CalcLook;
            internal string StillBy = "quiet", StillSaw = "", RunNote = "";
            internal MotionKind TimingKind = MotionKind.Other;
        }
        /// <summary>
        /// Wraps a parsed JSON root and caches values derived from it, one per delegate, so
        /// repeated lookups on the same trace run the maker once.
        /// </summary>
        internal sealed class ParsedTrace
        {
            private readonly Dictionary<Delegate, object> _memo = new Dictionary<Delegate, object>();
            internal ParsedTrace(System.Text.Json.JsonElement root) { Root = root; }
            internal System.Text.Json.JsonElement Root { get; }
            internal T Memo<T>(Func<System.Text.Json.JsonElement, T> make) where T : class
            {
                object v;
                // The key is the delegate, and delegate equality compares method and target. A
                // lambda that captures locals gets a new target on each call of its enclosing
                // method and so misses the cache. A null result is stored and returned later
                // without calling make again.
                if (_memo.TryGetValue(make, out v)) { return (T)v; }
                var fresh = make(Root); _memo[make] = fresh; return fresh;
            }
        }
        internal sealed partial class Settled
        {
            /// <summary>
            /// Compares workbook ids, not references. The result is false when Excel has no active
            /// workbook, and any exception counts as active, so a failing COM call does not mark
            /// the answer as off-book.
            /// </summary>
            private bool IsActiveBook()
            { try { var ab = ((Excel.Application)ExcelDnaUtil.Application).ActiveWorkbook; return ab != null && XBook.IdOf(ab) == XBook.IdOf(Book); } catch { return true; } }
            internal string Abstain { get; }
            internal string Precedents { get; }
            /// <summary>
            /// Null when there are no precedents. Otherwise ParsePrecedents runs on each access to
            /// this property.
            /// </summary>
            internal ParsedTrace Parsed => Precedents == null ? null : ParsePrecedents(Precedents);
            internal EngineAsk.Answer Answer { get; }
            internal string Note { get; }
            /// <summary>
            /// Current only while both counters still match: the generation moved by selection,
            /// scroll and window events, and the answer sequence moved by settles, edits and
            /// recalcs.
            /// </summary>
            internal bool IsCurrent => _generation == _gen && Seq == _seq;
            /// <summary>
            /// The generation is checked first. With _generation 4 and _gen 5 the text is
            /// "generation 4-&gt;5 (...)" whatever Seq holds, and only with equal generations does
            /// the sequence pair get reported.
            /// </summary>
            internal string StaleWhy => _generation != _gen
                ? "generation " + _generation + "->" + _gen + " (selection/scroll/window event)"
                : Seq == _seq ? "current" : "answer seq " + Seq + "->" + _seq + " (new settle, edit or recalc)";
            /// <summary>
            /// Asked on first use and kept afterwards. A null answer is not kept, so the next
            /// access asks again.
            /// </summary>
            internal TracePart Dependents => _dependents ?? (_dependents = AskDependents(this));
            /// <summary>
            /// Same lazy pattern as Dependents, via AskContributes.
            /// </summary>
            internal FocusHighlight.Narrowing Contributes => _contributes ?? (_contributes = AskContributes(this));
        }

        /// <summary>
        /// Per-settle timings in milliseconds, where -1 means the phase was not measured this time.
        /// </summary>
        internal sealed class SettleTimes
        {
            internal double Geometry = -1, Build = -1, Commit = -1, Head = -1, Bind = -1;
            internal double Arm = -1, ArmWindow = -1, ArmFeed = -1, ArmThreads = -1, ArmRows = -1, Overlay = -1;
            internal string Outcome = "";
            internal readonly List<string> Slots = new List<string>();
            internal string Phases = "";
            internal readonly List<(string Name, double Ms)> PhaseMs = new List<(string, double)>();
            internal double SlotSum;
            internal bool BindNew, BindDevice;
            /// <summary>
            /// Puts every field back to its initializer value, so a reused instance reads like a
            /// fresh one.
            /// </summary>
            internal void Reset()
            { Geometry = Build = Commit = -1; Outcome = ""; Slots.Clear(); Phases = ""; PhaseMs.Clear();
              Head = Bind = Arm = ArmWindow = ArmFeed = ArmThreads = ArmRows = Overlay = -1; SlotSum = 0; BindNew = BindDevice = false; }
            /// <summary>
            /// Adds one named slot timing, and its box size when the last text has one, to the
            /// list. last must not be null.
            /// </summary>
            internal void Slot(string name, double ms, string last)
            {
                // Summed before the cap below, so SlotSum counts every slot even after the list
                // stops growing.
                SlotSum += ms;
                string size = "";
                // Looks for "box=[x,y,r,b]". Without the marker or a closing bracket after it,
                // size stays empty.
                int at = last.IndexOf("box=[", StringComparison.Ordinal);
                int end = at < 0 ? -1 : last.IndexOf(']', at);
                if (at >= 0 && end > at)
                {
                    // Skips the five characters of "box=[" and stops before ']'. For
                    // "box=[10,20,110,70]" this gives the four parts 10, 20, 110 and 70, so size
                    // becomes " 100x50px".
                    string[] part = last.Substring(at + 5, end - at - 5).Split(',');
                    if (part.Length == 4 && int.TryParse(part[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int x)
                        && int.TryParse(part[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int y)
                        && int.TryParse(part[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out int r)
                        && int.TryParse(part[3], NumberStyles.Integer, CultureInfo.InvariantCulture, out int b))
                    { size = " " + Math.Max(0, r - x) + "x" + Math.Max(0, b - y) + "px"; }
                }
                // Keeps at most 12 entries, such as "grid 3.2 100x50px". The "0.0" format follows
                // the current culture's decimal separator.
                if (Slots.Count < 12) { Slots.Add(name + " " + ms.ToString("0.0") + size); }
            }
        }
        /// <summary>
        /// What was last drawn: witness and scroll text, grid handle, the recorded position and
        /// change count, the base grid and header state used to check it, and timing text. TotalMs
        /// of -1 means no total yet.
        /// </summary>
        private sealed class Drawing
        {
            internal string Witness; internal IntPtr Grid; internal string Scroll;
            internal bool RecHas; internal double RecX, RecY; internal long RecChanges;
            internal IntPtr BaseGrid; internal bool BaseHeadings, BaseVerify; internal GridStill.HeaderStrips? BaseStrips;
            internal double TotalMs = -1; internal string Timing, Tail; internal long At;
        }
        /// <summary>
        /// Any is true while Shift, a key (Vk non-zero) or a mouse button (Button non-zero) is
        /// held.
        /// </summary>
        private sealed class Hold { internal bool Shift; internal int Vk, Button; internal bool Any => Shift || Vk != 0 || Button != 0; }
        /// <summary>
        /// State of one scroll run: first, last and handled QPC stamps, the wait count, a lateness
        /// limit that starts at 250 ms, and the previous sample signature with how many samples in
        /// a row matched it.
        /// </summary>
        private sealed class ScrollRun { internal long FirstQpc, LastQpc, HandledQpc; internal int Waits, LateMs = 250; internal bool GridReady, HavePrev; internal long PrevSig, PrevAt; internal int SameCount; internal string WaitWhy = ""; }
        /// <summary>
        /// State of one key or click run. StartQpc is fixed when the run is made, and the other
        /// fields are filled in as the run goes on.
        /// </summary>
        private sealed class KeyRun
        {
            internal readonly long StartQpc;
            internal long HandledQpc;
            internal bool Soft;
            internal bool Chord;
            internal bool Scrolled;
            internal bool Click;
            internal bool ClickSelChanged;
            internal long ClickUpTicks;
            internal long SelEventTicks;
            internal int Waits;
            internal string Route = "key";
            internal string WaitWhy = "";
            internal KeyRun(long startQpc) { StartQpc = startQpc; }
            /// <summary>
            /// Word is "click" for click runs and "key" otherwise, for text that names the run.
            /// </summary>
            internal string Word => Click ? "click" : "key";
        }
        /// <summary>
        /// Thread keyboard hook on Excel's thread. It sees key presses and releases before Excel
        /// handles them, and it never swallows any.
        /// </summary>
        private static class KeyHook
        {
            private const int WH_KEYBOARD = 2;
            /// <summary>
            /// The delegate handed to SetWindowsHookEx is kept in this field while the hook is
            /// installed, so the garbage collector cannot free it under the native callback.
            /// </summary>
            private static HookProc _proc;

            internal static void Install()
            {
                // Install is idempotent: a second call while hooked does nothing.
                if (_hook != IntPtr.Zero) { return; }
                _proc = Proc;
                // A thread hook on the calling thread needs no module handle. It only sees input
                // for that thread.
                _hook = SetWindowsHookEx(WH_KEYBOARD, _proc, IntPtr.Zero, GetCurrentThreadId());
                // On failure the reason is logged and following falls back to selection changes
                // alone. The delegate is released.
                if (_hook == IntPtr.Zero)
                {
                    Log.Error($"Trace follow: keyboard hook refused (win32 {Marshal.GetLastWin32Error()}) - views hide on selection changes only");
                    _proc = null;
                }
            }
            internal static void Remove()
            {
                if (_hook == IntPtr.Zero) { return; }
                // Unhook errors are ignored, and the handle and delegate are cleared either way so
                // Install can run again.
                try { UnhookWindowsHookEx(_hook); } catch { }
                _hook = IntPtr.Zero;
                _proc = null;
            }
            private static IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
            {
                if (code == HC_ACTION)
                {
                    try
                    {
                        long lp = lParam.ToInt64();
                        // For WH_KEYBOARD, lParam bit 31 is set on release and bit 30 is set when
                        // the key was already down, which marks auto-repeat.
                        bool up = (lp & (1L << 31)) != 0;
                        bool repeat = (lp & (1L << 30)) != 0;
                        int vk = (int)wParam;
                        // Releases are reported whatever has focus, so held-key state clears even
                        // after focus leaves Excel. Presses count only when focus is inside Excel.
                        if (up)
                        {
                            KeyReleased(vk);
                        }
                        else if (InExcelWindow(GetFocus()))
                        {
                            if (IsShift(vk))
                            {
                                // Only the first Shift press is reported; auto-repeats are
                                // ignored.
                                if (!repeat) { ShiftPressed(); }
                            }
                            else if (!Modifier(vk))
                            {
                                if (NavKey(vk))
                                {
                                    // The same key also reaches the message hook: mark it there so it is not counted twice.
                                    FollowSession hs = _session;
                                    // Stamps the key and the time so PointerHook can skip the same
                                    // press when it leaves the queue.
                                    if (hs != null) { hs.KeyHookVk = vk; hs.KeyHookAt = Stopwatch.GetTimestamp(); }
                                    KeyMoved(vk, repeat);
                                }
                                else if (ChordKey(vk))
                                {
                                    ChordMoved(vk, repeat);
                                }
                                else
                                {
                                    FollowSession s = _session;
                                    // Any other non-modifier key ends a soft key run and reports
                                    // general input.
                                    if (s != null && s.Key != null && s.Key.Soft) { EndKeyRun(s); }
                                    OnInput(MotionKind.Other);
                                }
                            }
                        }
                    }
                    catch (Exception ex) { OverlayHost.HookFault(OverlayHost.HookSite.KeyHook, ex); }
                }
                // The key always goes on to the next hook, so Excel still receives it.
                return CallNextHookEx(_hook, code, wParam, lParam);
            }
            private static IntPtr _hook = IntPtr.Zero;
        }

        /// <summary>
        /// Thread mouse hook. It gives the overlay's hit targets first claim on left-button
        /// messages, then sorts wheel, scrollbar, grid, ribbon and other presses into motion kinds.
        /// </summary>
        private static class MouseHook
        {
            private const int WH_MOUSE = 7;
            private const int WM_LBUTTONDOWN = 0x0201, WM_RBUTTONDOWN = 0x0204, WM_MBUTTONDOWN = 0x0207;
            private const int WM_LBUTTONUP = 0x0202, WM_LBUTTONDBLCLK = 0x0203;
            private const int WM_MOUSEWHEEL = 0x020A, WM_MOUSEHWHEEL = 0x020E;
            private const int WM_RBUTTONUP = 0x0205, WM_RBUTTONDBLCLK = 0x0206;
            /// Non-client presses: the title bar, borders and caption buttons.
            private const int WM_NCLBUTTONDOWN = 0x00A1, WM_NCLBUTTONDBLCLK = 0x00A3, WM_NCRBUTTONDOWN = 0x00A4;
            private const int VK_SHIFT = 0x10, VK_CONTROL = 0x11;
            private static HookProc _proc;

            internal static void Install()
            {
                if (_hook != IntPtr.Zero) { return; }
                _proc = Proc;
                _hook = SetWindowsHookEx(WH_MOUSE, _proc, IntPtr.Zero, GetCurrentThreadId());
                if (_hook == IntPtr.Zero)
                {
                    Log.Error($"Trace follow: mouse hook refused (win32 {Marshal.GetLastWin32Error()}) - views do not hide on scroll");
                    _proc = null;
                }
            }
            internal static void Remove()
            {
                if (_hook == IntPtr.Zero) { return; }
                try { UnhookWindowsHookEx(_hook); } catch { }
                _hook = IntPtr.Zero;
                _proc = null;
            }
            private static IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
            {
                if (code == HC_ACTION)
                {
                    try
                    {
                        int msg = (int)wParam;
                        // This range covers left down, left up and left double-click. A left
                        // release swallowed here never reaches the release branch below.
                        if (msg >= WM_LBUTTONDOWN && msg <= WM_LBUTTONDBLCLK)
                        {
                            // The overlay's own hit targets own the click; Excel's grid never sees it.
                            MOUSEHOOKSTRUCT ms = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);
                            if (OverlayHitTargets.HandleMouse(msg, ms.hwnd, ms.pt.X, ms.pt.Y))
                            {
                                // A non-zero return from a mouse hook stops the message from
                                // reaching its window.
                                return (IntPtr)1; // swallow: no forward to Excel
                            }
                        }
                        if (msg == WM_MOUSEWHEEL || msg == WM_MOUSEHWHEEL)
                        {
                            // Wheel messages read the extended hook struct to get the window under
                            // the pointer.
                            if (AnyOn && InExcelWindow(Marshal.PtrToStructure<MOUSEHOOKSTRUCTEX>(lParam).hwnd))
                            {
                                bool ctrl = (GetKeyState(VK_CONTROL) & 0x8000) != 0;
                                bool shift = (GetKeyState(VK_SHIFT) & 0x8000) != 0;
                                // A Ctrl or Shift wheel step waits 250 ms and a plain step 100 ms.
                                // Ctrl also changes the motion kind to WheelBoundary.
                                NoteScroll(ctrl || shift ? 250 : 100);
                                OnInput(ctrl ? MotionKind.WheelBoundary : MotionKind.Scroll);
                            }
                        }
                        else if (msg == WM_LBUTTONDOWN || msg == WM_LBUTTONDBLCLK || msg == WM_RBUTTONDOWN
                            || msg == WM_RBUTTONDBLCLK || msg == WM_MBUTTONDOWN
                            || msg == WM_NCLBUTTONDOWN || msg == WM_NCRBUTTONDOWN || msg == WM_NCLBUTTONDBLCLK)
                        {
                            MOUSEHOOKSTRUCT ms = Marshal.PtrToStructure<MOUSEHOOKSTRUCT>(lParam);
                            if (InExcelWindow(ms.hwnd))
                            {
                                // A middle press or a press on a scrollbar counts as scrolling,
                                // whatever the rest of the click logic would say.
                                if (AnyOn && (msg == WM_MBUTTONDOWN || OnScrollbar(ms.hwnd, ms.pt)))
                                {
                                    NoteScroll(250);
                                    OnInput(MotionKind.Scroll);
                                }
                                else
                                {
                                    // Only left or right presses on a window of class "EXCEL7"
                                    // count as grid clicks.
                                    bool gridClick = AnyOn
                                        && (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN || msg == WM_LBUTTONDBLCLK || msg == WM_RBUTTONDBLCLK)
                                        && ClassIs(ms.hwnd, "EXCEL7");
                                    // Each window class is logged once, and only the first 16
                                    // distinct classes are logged at all.
                                    if (AnyOn && PressLogged.Count < 16)
                                    {
                                        StringBuilder cls = new StringBuilder(64);
                                        GetClassName(ms.hwnd, cls, cls.Capacity);
                                        if (PressLogged.Add(cls.ToString()))
                                        {
                                            Log.Info((msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN) && OnRibbon(ms.hwnd, ms.pt)
                                                ? "Trace follow: a press on the ribbon keeps the drawing up and settles again once the button is let go"
                                                : gridClick
                                                    ? $"Trace follow: a press on the grid ('{cls}') is a click - the drawing hides and comes back once the button is let go and Excel's records say the grid stands"
                                                    : $"Trace follow: a press on a '{cls}' window is not a scroll (the drawing hides)");
                                        }
                                    }
                                    if (gridClick)
                                    {
                                        // Right presses pass button 2 and left presses pass 1, the
                                        // same numbering ButtonReleased gets below.
                                        ClickPressed(msg == WM_RBUTTONDOWN || msg == WM_RBUTTONDBLCLK ? 2 : 1);
                                    }
                                    else if (AnyOn && (msg == WM_LBUTTONDOWN || msg == WM_RBUTTONDOWN) && OnRibbon(ms.hwnd, ms.pt))
                                    {
                                        // A ribbon press only marks the session, so the drawing
                                        // stays up until the release.
                                        FollowSession s = _session;
                                        if (s != null) { s.RibbonPress = true; }
                                    }
                                    else
                                    {
                                        OnInput(MotionKind.Other);
                                    }
                                }
                            }
                        }
                        else if (msg == WM_LBUTTONUP || msg == WM_RBUTTONUP)
                        {
                            if (AnyOn)
                            {
                                FollowSession us = _session;
                                // A pending ribbon press becomes a ribbon look, and the view
                                // settles again before the release itself is handled.
                                if (us != null && us.RibbonPress) { us.RibbonPress = false; us.RibbonLook = true; Resettle(); }
                                ButtonReleased(msg == WM_RBUTTONUP ? 2 : 1);
                            }
                        }
                    }
                    catch (Exception ex) { OverlayHost.HookFault(OverlayHost.HookSite.MouseHook, ex); }
                }
                return CallNextHookEx(_hook, code, wParam, lParam);
            }
            private static IntPtr _hook = IntPtr.Zero;
            /// Window classes already named in the log, one line each.
            private static readonly HashSet<string> PressLogged = new HashSet<string>();
        }
        /// Keystrokes and touch or pen messages as they leave Excel's message queue.
        private static class PointerHook
        {
            private const int WH_GETMESSAGE = 3, PM_REMOVE = 1;
            private const int WM_GESTURE = 0x0119, WM_TOUCH = 0x0240;
            private const int WM_POINTERUPDATE = 0x0245, WM_POINTERDOWN = 0x0246, WM_POINTERWHEEL = 0x024E,
                              WM_POINTERHWHEEL = 0x024F, DM_POINTERHITTEST = 0x0250;
            private const int POINTER_MESSAGE_FLAG_INCONTACT = 0x00000004;
            private const int WM_KEYDOWN = 0x0100, WM_CHAR = 0x0102, WM_SYSKEYDOWN = 0x0104, WM_SYSCHAR = 0x0106;
            private const int VK_TAB = 0x09, VK_RETURN = 0x0D;
            private static HookProc _proc;
            internal static void Install()
            {
                if (_hook != IntPtr.Zero) { return; }
                _proc = Proc;
                _hook = SetWindowsHookEx(WH_GETMESSAGE, _proc, IntPtr.Zero, GetCurrentThreadId());
                if (_hook == IntPtr.Zero)
                {
                    Log.Info($"Trace follow: pointer hook refused (win32 {Marshal.GetLastWin32Error()}) - views hide on touch and pen through the mouse and keyboard only");
                    _proc = null;
                }
            }
            internal static void Remove()
            {
                if (_hook == IntPtr.Zero) { return; }
                try { UnhookWindowsHookEx(_hook); } catch { }
                _hook = IntPtr.Zero;
                _proc = null;
            }
            private static IntPtr Proc(int code, IntPtr wParam, IntPtr lParam)
            {
                if (code == HC_ACTION && (long)wParam == PM_REMOVE && lParam != IntPtr.Zero)
                {
                    try
                    {
                        // Reads the MSG struct by offset: hwnd at 0, the message at IntPtr.Size,
                        // wParam at twice that and lParam at three times, which fits both 32- and
                        // 64-bit layouts.
                        int msg = Marshal.ReadInt32(lParam, IntPtr.Size);
                        if (msg == WM_KEYDOWN || msg == WM_CHAR || msg == WM_SYSKEYDOWN || msg == WM_SYSCHAR)
                        {
                            // For key-down messages wParam is the virtual key; for WM_CHAR and
                            // WM_SYSCHAR it is the character code.
                            int vk = (int)Marshal.ReadIntPtr(lParam, IntPtr.Size * 2);
                            // Character messages pass even when their code would test as a
                            // modifier, and only messages for Excel's windows go on.
                            if ((msg == WM_CHAR || msg == WM_SYSCHAR || !Modifier(vk))
                                && InExcelWindow(Marshal.ReadIntPtr(lParam)))
                            {
                                if ((msg == WM_KEYDOWN || msg == WM_SYSKEYDOWN) && NavKey(vk))
                                {
                                    // The keyboard hook already met this press: do not count it twice.
                                    FollowSession ks = _session;
                                    // A press counts as the same one when the keyboard hook saw
                                    // this key under 1/20 s ago. Clearing the mark lets the next
                                    // real press of that key count.
                                    if (ks != null && vk == ks.KeyHookVk
                                        && Stopwatch.GetTimestamp() - ks.KeyHookAt < Stopwatch.Frequency / 20 && ks != null)
                                    {
                                        ks.KeyHookVk = 0;
                                    }
                                    else
                                    {
                                        // lParam bit 30 marks auto-repeat here too.
                                        bool rept = ((long)Marshal.ReadIntPtr(lParam, IntPtr.Size * 3) & (1L << 30)) != 0;
                                        KeyMoved(vk, rept);
                                    }
                                }
                                else if (!(msg == WM_CHAR && (vk == VK_TAB || vk == VK_RETURN)))
                                {
                                    FollowSession s = _session;
                                    // Unlike the keyboard hook, this path leaves chord runs
                                    // running and ends only soft runs that are not chords.
                                    if (s != null && s.Key != null && s.Key.Soft && !s.Key.Chord) { EndKeyRun(s); }
                                    OnInput(MotionKind.Other);
                                }
                            }
                        }
                        else if (msg >= WM_POINTERUPDATE && msg <= DM_POINTERHITTEST || msg == WM_GESTURE || msg == WM_TOUCH)
                        {
                            // Hover without contact is ordinary mouse movement: the mouse hook owns it.
                            bool contact = msg == WM_POINTERUPDATE
                                ? (((long)Marshal.ReadIntPtr(lParam, IntPtr.Size * 2) >> 16) & POINTER_MESSAGE_FLAG_INCONTACT) != 0
                                : msg == WM_GESTURE || msg == WM_TOUCH || msg == WM_POINTERDOWN
                                  || msg == WM_POINTERWHEEL || msg == WM_POINTERHWHEEL || msg == DM_POINTERHITTEST;
                            if (contact && InExcelWindow(Marshal.ReadIntPtr(lParam)))
                            {
                                // The scroll wait is noted only while following is on, but the
                                // scroll input is reported either way, unlike in the mouse hook.
                                if (AnyOn) { NoteScroll(250); }
                                OnInput(MotionKind.Scroll);
                            }
                        }
                    }
                    catch (Exception ex) { OverlayHost.HookFault(OverlayHost.HookSite.PointerHook, ex); }
                }
                return CallNextHookEx(_hook, code, wParam, lParam);
            }
            private static IntPtr _hook = IntPtr.Zero;
        }

        /// <summary>
        /// Immutable result of one trace query: its JSON, an abstain text and an optional engine
        /// answer.
        /// </summary>
        internal sealed class TracePart
        {
            internal TracePart(string json, string abstain, EngineAsk.Answer answer = null)
            {
                Json = json;
                Abstain = abstain;
                Answer = answer;
            }
            internal EngineAsk.Answer Answer { get; }
            internal string Json { get; }
            internal string Abstain { get; }
        }

        /// <summary>
        /// Mutable state of one follow session. The hooks reach it through _session and read it
        /// once into a local, so a session swapped mid-callback is not seen half-way.
        /// </summary>
        private sealed class FollowSession
        {
            internal bool ViewsHidden;
            internal KeyRun Key;
            internal Hold Held;
            internal ScrollRun Scroll;
            internal int VerifyBudget;
            internal MotionRun Motion;
            internal long LastMotionMs;
            internal string EveryKey;
            internal Settled Last;
            internal Settled Rejected;
            internal int PresentationRetries;
            internal bool KeepSwitchOnLine;
            internal int MovedResettles;
            internal bool SelfResettling;
            /// <summary>
            /// KeyHookVk and KeyHookAt are set by the keyboard hook and cleared by the message hook
            /// when it skips the same press.
            /// </summary>
            internal int KeyHookVk;
            internal long KeyHookAt;
            /// <summary>
            /// RibbonPress is set on a ribbon press and turned into RibbonLook on the button
            /// release, which also triggers a resettle.
            /// </summary>
            internal bool RibbonPress;
            internal bool RibbonLook;
            internal List<(Part, string)> EveryParts;
            internal bool EveryWrote;
            internal int ArmedMs = 120;
            internal long ContentAtMs = -120;
            internal long CalcEndedAtMs = -17;
        }

        /// A message-only window that brings the hooks' wake-ups onto Excel's thread.
        private sealed class Waker : NativeWindow
        {
            internal Waker()
            {
                // A parent of -3 is HWND_MESSAGE, which makes a message-only window with no
                // visible surface. Its messages are handled on the thread that creates it.
                CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
                _wakerHwnd = Handle;
            }
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_KEYWAKE)
                {
                    // The posted flag is reset before the handler runs, so a wake asked for while
                    // OnKeyWake runs finds the flag clear.
                    Interlocked.Exchange(ref _keyPosted, 0);
                    OnKeyWake();
                    return;
                }
                if (m.Msg == WM_EVERYWAKE)
                {
                    // Same reset-then-handle order for the every-move wake.
                    Interlocked.Exchange(ref _everyPosted, 0);
                    OnEvery();
                    return;
                }
                base.WndProc(ref m);
            }
        }

        private static partial class Summary
        {
            private const int Cap = 4096;
            private static int _n;
        }
    }
}
