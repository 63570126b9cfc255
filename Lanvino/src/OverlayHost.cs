/*
 * Keeps overlay drawings over Excel's grid in step with the grid's motion, on Excel's UI thread. A
 * call-window-procedure hook watches scrollbar control messages, and a real scrollbar change bumps
 * a motion counter, hides standalone slots and hands the scroll to TraceFollow to hide or settle
 * again. A settled frame counts as current only while the grid is at rest and no motion has
 * happened since it was read. An idle timer does light work on each tick and a fuller check at
 * most every 1.5 s, which may ask for one re-settle per drawing. Small by-ref helpers pass
 * scroll-record and mirror state through to callers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Native = Lanvino.OverlayGeometry.Native;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        /// <summary>
        /// FrameCurrent compares this with _motionSeq. Because _motionSeq starts at 0 and only
        /// counts up, -1 never matches, so no frame is current until this is assigned.
        /// </summary>
        private static int _frameMotion = -1;
        private static IntPtr _activeGrid = IntPtr.Zero;
        /// <summary>
        /// Set when hiding a standalone slot throws during grid motion.
        /// </summary>
        private static bool _recover;
        private static int _logged;
        private static System.Windows.Forms.Timer _idle;
        /// <summary>
        /// Idle compares this with OverlayGeometry.Viewport of the active window. Any difference is
        /// handled as a scroll, not as a witness check.
        /// </summary>
        private static string _viewport;
        /// <summary>
        /// Re-entrancy guard shared by Idle and IdleWitnessRead, so a nested timer tick or witness
        /// callback returns at once.
        /// </summary>
        private static bool _checkingIdle;
        /// <summary>
        /// Counts re-settles started by the idle witness. It is capped by MaxIdleResettles, and it
        /// is cleared by NewDrawing for drawings the idle check did not ask for, and by a viewport
        /// change.
        /// </summary>
        private static int _idleResettles;
        private static int _idleFalseAlarms;
        /// <summary>
        /// Set when the idle witness asks for a re-settle. TakeIdleAsk reads it once and clears it.
        /// </summary>
        private static bool _idleAsked;
        private const int MaxIdleResettles = 1;

        private static TraceFollow.Settled _presenting;
        /// <summary>
        /// Incremented before every handled grid move, so any frame read earlier stops being
        /// current.
        /// </summary>
        private static int _motionSeq;
        private static IntPtr _windowHook = IntPtr.Zero;
        /// <summary>
        /// Guards the hook against re-entering itself while BeforeGridMoves runs inside it.
        /// </summary>
        private static bool _inWindowHook;

        /// <summary>
        /// With 250 ms ticks and a 1500 ms full-check gap, the full check runs at most on about
        /// every sixth tick. The ticks in between only do the size-table build.
        /// </summary>
        private const int IdleTickMs = 250;
        private const int IdleFullMs = 1500;
        private static long _idleFullAt;
        private static bool _probe;
        private const uint ProbeArgb = 0xFFFD5108u;
        internal const string NotApplicable = "n/a: ";
        /// <summary>
        /// WitnessAtRest restarts its timer on each call, so the witness fires 120 ms after the
        /// last request.
        /// </summary>
        private const int WitnessDelayMs = 120;
        private static OffGridReader _witnessDue;
        private static System.Windows.Forms.Timer _witnessTimer;
        private static int _witnessDropped;
        private static volatile bool _shutDown;
        private const double SlowBuildMs = 50.0;
        private static int _slowBuilds;
        private static bool _presentLoggedOnly;
        private static int _heldReplans;
        private const int RateEvery = 25;
        private const int MaxRateKeys = 256;
        internal static int Superseded;
        private const int QuietWarnAt = 3;
        private static long _hookDumpAt;
        private const int MaxReasons = 64;
        private const string OtherReasons = "(other reasons)";
        private const string ProbeSlot = "probe";
        private const string ShowSlot = "show";
        private static KitTestView _test;

        /// <summary>
        /// Win32 values used here: the SetWindowPos NOSIZE and NOMOVE flags, SB_CTL for a scrollbar
        /// control, SCROLLINFO mask bits (SIF_ALL adds page, range, pos and track pos), and the
        /// scrollbar control messages the hook reacts to.
        /// </summary>
        private const uint SWP_NOSIZE = 0x0001;
        private const uint SWP_NOMOVE = 0x0002;
        private const int SB_CTL = 2;
        private const uint SIF_RANGE = 0x0001;
        private const uint SIF_PAGE = 0x0002;
        private const uint SIF_POS = 0x0004;
        private const uint SIF_ALL = 0x0017;
        private const uint SBM_SETPOS = 0x00E0;
        private const uint SBM_SETRANGE = 0x00E2;
        private const uint SBM_SETRANGEREDRAW = 0x00E6;
        private const uint SBM_SETSCROLLINFO = 0x00E9;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int kind, WindowProc proc, IntPtr module, uint thread);
        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr w, IntPtr l);
        [DllImport("user32.dll")]
        private static extern bool UnhookWindowsHookEx(IntPtr hook);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr window, System.Text.StringBuilder text, int capacity);
        [DllImport("user32.dll")]
        private static extern IntPtr GetAncestor(IntPtr window, uint flags);
        [DllImport("user32.dll")]
        private static extern IntPtr GetParent(IntPtr window);
        [DllImport("user32.dll")]
        private static extern int MapWindowPoints(IntPtr from, IntPtr to, ref MirrorGpu.POINT points, uint count);
        [DllImport("user32.dll")]
        private static extern bool GetScrollInfo(IntPtr window, int bar, ref ScrollInfo info);
        [DllImport("dwmapi.dll")]
        private static extern int DwmFlush();

        /// <summary>
        /// Each owner has at most one guard: registering again replaces the earlier delegate at the
        /// same index instead of adding a second entry.
        /// </summary>
        internal static void RegisterOfferGuard(string owner, Func<int, int, bool> holdsOffAt)
        {
            lock (OfferGuards)
            {
                int at = OfferGuards.FindIndex(delegate ((string Owner, Func<int, int, bool> Held) g) { return g.Owner == owner; });
                if (at >= 0) OfferGuards[at] = (owner, holdsOffAt);
                else OfferGuards.Add((owner, holdsOffAt));
            }
        }
        internal static void UnregisterOfferGuard(string owner)
        {
            lock (OfferGuards) { OfferGuards.RemoveAll(delegate ((string Owner, Func<int, int, bool> Held) g) { return g.Owner == owner; }); }
        }
        /// <summary>
        /// The guards are copied under the lock and called outside it, so a guard callback can
        /// register or unregister without holding OfferGuards. The first guard that reports the
        /// cell ends the search.
        /// </summary>
        internal static bool OfferShowingAt(int row, int col)
        {
            (string Owner, Func<int, int, bool> Held)[] held;
            lock (OfferGuards) { held = OfferGuards.ToArray(); }
            foreach (var g in held)
            {
                if (g.Held(row, col))
                    return true;
            }
            return false;
        }
        /// <summary>
        /// True when any view has the slot visible, even if that view's layer is hidden. SlotShown
        /// below also requires the layer not to be hidden.
        /// </summary>
        internal static bool SlotVisible(string name)
        {
            return Views.Values.Any(v => { OverlaySlot s; return v.Slots.TryGetValue(name, out s) && s.Visible; });
        }
        internal static bool SlotShown(string name)
        {
            foreach (View v in Views.Values)
            {
                OverlaySlot s;
                if (!v.Layer.Hidden && v.Slots.TryGetValue(name, out s) && s.Visible)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Returns the highest Z among visible copies of the slot, or 0 when none is visible.
        /// </summary>
        internal static int SlotZ(string name)
        {
            int z = 0;
            foreach (View v in Views.Values)
            {
                OverlaySlot s;
                if (v.Slots.TryGetValue(name, out s) && s.Visible) z = Math.Max(z, s.Z);
            }
            return z;
        }
        /// <summary>
        /// Each of these adds one view to the list. Install calls them in order, which sets the
        /// order of Registered.
        /// </summary>
        private static void AddTraceLines(List<IOverlayView> views)
        {
            views.Add(new TraceLinesView());
        }

        private static void AddHoverCard(List<IOverlayView> views)
        {
            views.Add(new HoverCardView());
        }

        private static void AddSharedRef(List<IOverlayView> views)
        {
            views.Add(new SharedRefView());
        }

        private static void AddAnchorMarks(List<IOverlayView> views)
        {
            views.Add(new AnchorMarksView());
        }

        /// <summary>
        /// About 41.7 ms, the length of one frame at 24 frames per second.
        /// </summary>
        private const double LongestFrameMs = 1000.0 / 24.0;
        private static long _frameTicks;
        private static long _frameAt;
        private static bool _persistHidden;

        /// <summary>
        /// Iterates a copy of the keys, so the loop is not disturbed if Hide changes Standalone.
        /// Persistent slots mark _persistHidden so the idle check can redraw them at rest. Slots
        /// the mirror carries stay up.
        /// </summary>
        private static void GridMoving()
        {
            if (Standalone.Count == 0) return;
            foreach (string name in Standalone.Keys.ToList())
            {
                Standing st;
                if (Standalone.TryGetValue(name, out st) && st.Persist)
                    _persistHidden = true;
                if (MirrorCarries(name)) continue;
                try { Hide(name); }
                catch { _recover = true; }
            }
        }

        /// <summary>
        /// Adds every standalone slot not already in the scene list. A build that throws is logged,
        /// and the slot is still added with a null scene, so it keeps its place and Z.
        /// </summary>
        private static void PinnedSlots(GridFrame frame, List<(string Slot, int Z, OverlayScene Scene)> scenes)
        {
            foreach (var kv in Standalone)
            {
                if (scenes.Any(s => s.Slot == kv.Key)) continue;
                OverlayScene scene = null;
                try { scene = kv.Value.Build(frame); }
                catch (Exception ex) { Log.Error($"Overlay: standalone slot '{kv.Key}' could not rebuild at the settle", ex); }
                scenes.Add((kv.Key, kv.Value.Z, scene));
            }
        }
        private static void StandaloneOwnsImpl(string slot, ref bool owned) { owned = Standalone.ContainsKey(slot); }
        private static void StandaloneAnyImpl(ref bool any) { any = Standalone.Count > 0; }
        /// <summary>
        /// Works on a copy of Deferred and removes each entry before handling it. Slots already
        /// visible, or no longer standalone, are skipped. On the final pass, a slot that must still
        /// wait is dropped with the reason. Otherwise ShowStandalone is tried, and a non-empty
        /// reason is logged as a drop.
        /// </summary>
        private static void SettleDeferredImpl(string after, bool final)
        {
            if (Deferred.Count == 0) return;
            foreach (KeyValuePair<string, string> kv in Deferred.ToList())
            {
                string name = kv.Key;
                string was = kv.Value;
                Deferred.Remove(name);
                Standing st;
                if (SlotVisible(name) || !Standalone.TryGetValue(name, out st)) continue;
                if (final && StandaloneMustWait(out string still))
                {
                    LogRated("standalone-dropped|" + name,
                        delegate (int seq) { return "Overlay slot " + name + ": deferred (" + was + ") and dropped - " + after + ", and " + still + " (#" + seq + ")"; });
                    Dropped(name, still);
                    continue;
                }
                string why;
                try { why = ShowStandalone(name, st.Z, st.Build, st.Persist); }
                catch (Exception ex) { why = "its draw threw (" + ex.GetType().Name + ")"; }
                // A non-empty reason is only a drop if the slot was not put back into Deferred
                // during ShowStandalone. A re-deferred slot waits for the next pass instead.
                if (!Deferred.ContainsKey(name) && why.Length > 0)
                {
                    LogRated("standalone-dropped|" + name,
                        delegate (int seq) { return "Overlay slot " + name + ": deferred (" + was + ") and not drawn " + after + " - " + why + " (#" + seq + ")"; });
                    Dropped(name, why);
                }
            }
        }

        /// <summary>
        /// Any exception from the pass is rate-logged and swallowed, so the caller's settle goes
        /// on.
        /// </summary>
        internal static void SettleDeferred(string after, bool final = false)
        {
            try { SettleDeferredImpl(after, final); }
            catch (Exception ex)
            {
                LogRated("deferred-threw",
                    delegate (int n) { return "Overlay: drawing the deferred standalone slots threw (" + ex.GetType().Name + ": " + ex.Message + ") (#" + n + ")"; });
            }
        }

        /// <summary>
        /// These wrappers seed a local, let the Impl method fill it through ref, and return it.
        /// </summary>
        private static bool StandaloneOwns(string slot)
        {
            bool owned = false;
            StandaloneOwnsImpl(slot, ref owned);
            return owned;
        }

        private static bool StandaloneAny
        {
            get
            {
                bool any = false;
                StandaloneAnyImpl(ref any);
                return any;
            }
        }
        /// <summary>
        /// Thin forwarders to Mirror. MirrorEnd and MirrorEndQuiet differ only in the flag passed
        /// to Mirror.End.
        /// </summary>
        private static void MirrorArm(View view, GridFrame frame) { Mirror.Arm(view, frame); }
        private static void MirrorWarmShapes() { Mirror.WarmShapes(); }
        private static void MirrorEngage(ref bool engaged) { engaged = Mirror.Engage(); }
        private static void MirrorEnd(string why) { Mirror.End(why, true); }
        private static void MirrorEndQuiet(string why) { Mirror.End(why, false); }
        private static void MirrorHoldsPictures(ref bool holds) { holds = Mirror.Engaged; }
        private static void MirrorMovingImpl(ref bool moving) { moving = Mirror.Moving; }
        private static void MirrorShutdown() { Mirror.Shutdown(); }
        private static void MirrorMoreScroll() { Mirror.MoreScroll(); }
        private static void MirrorStillByRecordImpl(ref bool still, ref string why) { still = Mirror.StillByRecord(out why); }
        private static void MirrorLastChangeImpl(ref long ticks) { ticks = Mirror.LastChange; }
        private static void MirrorGridRecordImpl(IntPtr grid, ref bool has, ref double x, ref double y, ref bool moving, ref long changes) { has = Mirror.GridRecord(grid, out x, out y, out moving, out changes); }

        /// <summary>
        /// Timestamps are QPC ticks. No feed gives NoFeed. If the feed's last pass began at or
        /// before the key was handled, that pass cannot hold Excel's reply, so the result is
        /// NotRead. Otherwise Moving and Arrived pass through and anything else becomes Nothing. An
        /// Arrived result is held as Settling until a pass starts at least one frame after the
        /// newest record.
        /// </summary>
        private static void RecordRestImpl(long since, long handled, ref RecordRest rest, ref long newest, ref string why)
        {
            ScrollFeed feed = ScrollFeed.Current;
            if (feed == null)
            {
                rest = RecordRest.NoFeed;
                why = "Excel's scroll records are not read (feed not started or refused)";
                return;
            }
            feed.Nudge();
            if (feed.LastPassBeganQpc <= handled)
            {
                rest = RecordRest.NotRead;
                why = "the records Excel wrote while it handled the key are not read yet";
                return;
            }
            RecordRest read = feed.RestSince(since, out newest, out why);
            rest = read switch
            {
                RecordRest.Moving => RecordRest.Moving,
                RecordRest.Arrived => RecordRest.Arrived,
                _ => RecordRest.Nothing,
            };
            // Example: if FrameTicks() is 400000, newest is 1000000 and the last pass began at
            // 1200000, then 1200000 < 1400000, so the result is Settling and newest becomes
            // 1400000.
            if (rest == RecordRest.Arrived && feed.LastPassBeganQpc < newest + FrameTicks())
            {
                rest = RecordRest.Settling;
                newest += FrameTicks();
                why = "one frame with no newer record";
            }
        }

        private static void RecordWakerImpl(Action<int, long> waker) { ScrollFeed.Passed = waker; }
        private static void RecordNudgeImpl() { ScrollFeed.KeyNudge(); }
        private static void WarmStart() { Warm.Start(); }
        private static void WarmStop() { Warm.Stop(); }

        /// <summary>
        /// The locals are seeded because ref arguments must be definitely assigned. RecordRestImpl
        /// overwrites rest and why on every path.
        /// </summary>
        internal static RecordRest RecordsSince(long since, long handled, out long newest, out string why)
        {
            var rest = RecordRest.NoFeed;
            var n = 0L;
            var w = "Excel's scroll records are not read (the scroll mirror is not built)";
            RecordRestImpl(since, handled, ref rest, ref n, ref w);
            newest = n;
            why = w;
            return rest;
        }

        internal static void RecordWaker(Action<int, long> waker) { RecordWakerImpl(waker); }
        internal static void RecordNudge() { RecordNudgeImpl(); }

        internal static bool GridRecord(IntPtr grid, out double x, out double y, out bool moving, out long changes)
        {
            var has = false; var dx = 0.0; var dy = 0.0; var mv = false; var ch = 0L;
            MirrorGridRecordImpl(grid, ref has, ref dx, ref dy, ref mv, ref ch);
            x = dx; y = dy; moving = mv; changes = ch;
            return has;
        }

        internal static bool MirrorStillByRecord(out string why)
        {
            var still = false;
            var w = "no scroll mirror";
            MirrorStillByRecordImpl(ref still, ref w);
            why = w;
            return still;
        }

        internal static long MirrorLastChange
        {
            get { var t = 0L; MirrorLastChangeImpl(ref t); return t; }
        }

        internal static bool MirrorMoving
        {
            get { var m = false; MirrorMovingImpl(ref m); return m; }
        }

        internal static void MoreScrollInput()
        {
            MirrorMoreScroll();
        }

        /// <summary>
        /// Only a non-scroll input ends the mirror and hides everything. Scroll motions leave the
        /// drawing to the scroll handling. When a source line is given, the reason names its file
        /// and line.
        /// </summary>
        internal static void MotionGoesOn(TraceFollow.MotionKind kind, int from = 0, string fromFile = "")
        {
            if (kind == TraceFollow.MotionKind.Other)
            {
                MirrorEnd("an input other than a scroll" + (from > 0 ? " (" + Path.GetFileName(fromFile) + ":" + from + ")" : ""));
                HideAll();
            }
        }

        internal static GridFrame Frame { get; private set; }
        internal static Placement? Active { get; private set; }
        internal static int FrameSeq { get; private set; }
        internal static bool FrameCurrent()
        {
            string why;
            return FrameCurrent(out why);
        }

        /// <summary>
        /// The checks run in order: the grid must be at rest, a frame must exist, and no motion may
        /// have happened since that frame was read. Each failure sets a reason for the caller to
        /// log.
        /// </summary>
        internal static bool FrameCurrent(out string why)
        {
            if (!GridAtRest(out why)) return false;
            if (Frame == null) { why = "no settled frame (the grid moved or nothing is on)"; return false; }
            if (_motionSeq != _frameMotion) { why = "the grid moved since the settle read it - drawn again at the settle"; return false; }
            why = "";
            return true;
        }

        private static bool GridAtRest(out string why)
        {
            // A settle that is pending blocks drawing only if at least one trace way is switched
            // on.
            if (MirrorEngaged) { why = "the grid is scrolling (the scroll mirror shows it) - drawn at the settle"; return false; }
            if (TraceFollow.SettlePending && Ways.Any(TraceFollow.IsOn)) { why = "a settle is due (the grid or the selection moved) - drawn at the settle"; return false; }
            why = "";
            return true;
        }

        internal static bool TakeIdleAsk()
        {
            bool a = _idleAsked;
            _idleAsked = false;
            return a;
        }

        /// <summary>
        /// A drawing the idle check did not ask for restores the re-settle budget to zero used.
        /// </summary>
        internal static void NewDrawing(bool idleAsked)
        {
            if (!idleAsked) _idleResettles = 0;
        }

        internal static int MotionSeq { get { return _motionSeq; } }
        internal static event Action<GridFrame, string> FrameRead;

        /// <summary>
        /// The increment comes first so FrameCurrent fails from here on. When keys own the scroll,
        /// any visible drawing or frame is hidden. With nothing shown, the scroll is only noted. A
        /// ribbon move stops here. Otherwise TraceFollow starts its scroll handling.
        /// </summary>
        private static void BeforeGridMoves()
        {
            _motionSeq++;
            GridMoving();
            bool visible = Views.Values.Any(v => !v.Layer.Hidden);
            if (TraceFollow.KeysOwnScroll())
            {
                if (visible || Frame != null) HideAll();
                return;
            }
            if (!visible && Frame == null)
            {
                TraceFollow.NoteScroll(IdleTickMs);
                return;
            }
            if (TraceFollow.RibbonMoved()) return;
            TraceFollow.OnScrolled();
        }

        /// <summary>
        /// Reads the WINDOWPOS the message points to. Size counts only when NOSIZE is clear and the
        /// width or height differs. Position counts only when NOMOVE is clear and the point
        /// differs. The current corner is mapped from screen into the parent's client coordinates,
        /// which WINDOWPOS uses. A failed GetWindowRect is reported as a change.
        /// </summary>
        private static bool WindowGeometryChanges(IntPtr window, IntPtr data)
        {
            WindowPosition p = Marshal.PtrToStructure<WindowPosition>(data);
            Native.RECT rc;
            if (!Native.GetWindowRect(window, out rc)) return true;
            bool size = (p.Flags & SWP_NOSIZE) == 0u
                && (p.Width != rc.Right - rc.Left || p.Height != rc.Bottom - rc.Top);
            MirrorGpu.POINT screen = new MirrorGpu.POINT { X = rc.Left, Y = rc.Top };
            MapWindowPoints(IntPtr.Zero, GetParent(window), ref screen, 1);
            bool at = (p.Flags & SWP_NOMOVE) == 0u
                && (p.X != screen.X || p.Y != screen.Y);
            return size || at;
        }

        /// <summary>
        /// The hook runs before the scrollbar handles the message, so the live GetScrollInfo gives
        /// the state before the change. The cached copy is used if that call fails. The message's
        /// new values are applied and, once range and pos are both known, pos is clamped to [Min,
        /// Max-(Page-1)]. Example: Min 0, Max 100, Page 20 and a pos of 95 gives 81.
        /// </summary>
        private static bool ScrollbarMoves(WindowMessageData m)
        {
            ScrollInfo was;
            Scrollbars.TryGetValue(m.Window, out was);
            ScrollInfo known = new ScrollInfo { CbSize = (uint)Marshal.SizeOf<ScrollInfo>(), Mask = SIF_ALL };
            if (GetScrollInfo(m.Window, SB_CTL, ref known)) was = known;
            ScrollInfo now = was;
            if (m.Message == SBM_SETPOS) { now.Pos = (int)m.W; now.Mask |= SIF_POS; }
            else if (m.Message == SBM_SETRANGE || m.Message == SBM_SETRANGEREDRAW)
            { now.Min = (int)m.W; now.Max = (int)m.L; now.Mask |= SIF_RANGE; }
            else if (m.Message == SBM_SETSCROLLINFO && m.L != IntPtr.Zero)
            {
                ScrollInfo reported = Marshal.PtrToStructure<ScrollInfo>(m.L);
                if ((reported.Mask & SIF_RANGE) != 0u) { now.Min = reported.Min; now.Max = reported.Max; }
                if ((reported.Mask & SIF_POS) != 0u) now.Pos = reported.Pos;
                if ((reported.Mask & SIF_PAGE) != 0u) now.Page = reported.Page;
                now.Mask |= reported.Mask;
            }
            if ((now.Mask & (SIF_RANGE | SIF_POS)) == (SIF_RANGE | SIF_POS))
                now.Pos = (int)Math.Max((long)now.Min, Math.Min((long)now.Pos, now.Max - Math.Max(0L, now.Page - 1L)));
            Scrollbars[m.Window] = now;
            // Only a changed position or page counts as motion. A range change alone does not.
            return now.Pos != was.Pos || now.Page != was.Page;
        }

        /// <summary>
        /// Only the four scrollbar messages are inspected, and only while views exist and the hook
        /// is not already running. The window must have the NUIScrollbar class and share a root
        /// ancestor (GA_ROOT) with some grid. Faults hide everything instead of escaping into
        /// Excel's message loop. CallNextHookEx is reached on every path.
        /// </summary>
        private static IntPtr WindowMessage(int code, IntPtr w, IntPtr l)
        {
            try
            {
                if (code >= 0 && !_inWindowHook && Views.Count > 0)
                {
                    WindowMessageData m = Marshal.PtrToStructure<WindowMessageData>(l);
                    if (m.Message == SBM_SETPOS || m.Message == SBM_SETRANGE
                        || m.Message == SBM_SETRANGEREDRAW || m.Message == SBM_SETSCROLLINFO)
                    {
                        // The buffer capacity reuses MaxReasons (64 chars), which is enough for
                        // the class name compared here.
                        var className = new System.Text.StringBuilder(MaxReasons);
                        GetClassName(m.Window, className, className.Capacity);
                        if (className.ToString() == "NUIScrollbar"
                            && Views.Keys.Any(delegate (IntPtr grid) { return GetAncestor(grid, 2u) == GetAncestor(m.Window, 2u); }))
                        {
                            _inWindowHook = true;
                            try
                            {
                                if (ScrollbarMoves(m))
                                    BeforeGridMoves();
                            }
                            catch (Exception ex)
                            {
                                HookFault(HookSite.WindowHook, ex);
                                HideAllFromCatch();
                            }
                            finally { _inWindowHook = false; }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                HookFault(HookSite.WindowHookOuter, ex);
                HideAllFromCatch();
            }
            return CallNextHookEx(_windowHook, code, w, l);
        }

        private static void SizesIdle()
        {
            try { SheetSizes.IdleBuild(); }
            catch (Exception ex)
            {
                LogRated("sizes-idle-threw",
                    delegate (int n) { return "Overlay: the size table's idle build threw (" + ex.GetType().Name + ": " + ex.Message + ") - it is tried again at the next tick (#" + n + ")"; });
            }
        }

        /// <summary>
        /// Any COM failure reading Application.Ready is treated as not ready.
        /// </summary>
        private static bool AppReadyForIdle()
        {
            try { return ((Application)ExcelDnaUtil.Application).Ready && !ShadowRecorder.IsSelfWriting; }
            catch { return false; }
        }

        /// <summary>
        /// A timer tick inside the 1500 ms gap only runs the size-table build, and only if the grid
        /// is at rest. A full check first sweeps faults and dead windows. It then bails while
        /// moving, with nothing drawn, while a cell editor is open, or while Excel is busy. It
        /// redraws persistent slots hidden by motion, re-settles on a viewport change, and
        /// otherwise compares header pixels against the settled signature.
        /// </summary>
        private static void Idle(object sender, EventArgs e)
        {
            if (_checkingIdle || TraceFollow.IsSettling) return;
            long now = System.Diagnostics.Stopwatch.GetTimestamp();
            if ((now - _idleFullAt) * 1000L < (long)IdleFullMs * System.Diagnostics.Stopwatch.Frequency)
            {
                string quick;
                if (SheetSizes.IdleWanted && GridAtRest(out quick)) SizesIdle();
                return;
            }
            _idleFullAt = now;
            _checkingIdle = true;
            try
            {
                DumpHookFaults(true);
                SweepDeadWindows();
                CanvasFailures(true);
                string why;
                if (!GridAtRest(out why)) return;
                if (SheetSizes.IdleWanted) SizesIdle();
                if (!_persistHidden && Frame == null) return;
                if (TypingWatch.EditorOpen()) return;
                if (_persistHidden && AppReadyForIdle())
                    RedrawAtRest();
                GridFrame shown = Frame;
                if (shown == null) return;
                var app = (Application)ExcelDnaUtil.Application;
                // A running calculation is reported as a content change instead of being checked
                // for motion.
                if (app.CalculationState == XlCalculationState.xlCalculating)
                {
                    TraceFollow.OnContentChange(true);
                    return;
                }
                if (!app.Ready || ShadowRecorder.IsSelfWriting) return;
                Window win = app.ActiveWindow;
                if (!string.Equals(OverlayGeometry.Viewport(win, shown.Grid), _viewport, StringComparison.Ordinal))
                {
                    _idleResettles = 0;
                    _idleAsked = false;
                    TraceFollow.OnScrolled();
                    return;
                }
                if (TraceFollow.PaneSigValid && !GridWitness.Busy)
                {
                    if (Views.Values.Any(delegate (View v) { return !v.Layer.Hidden; }))
                        GridStill.ReadPaneSig(TraceFollow.PaneGrid, true, TraceFollow.PaneStrips, IdleWitnessRead);
                }
            }
            catch { TraceFollow.OnScrolled(); }
            finally { _checkingIdle = false; }
        }

        /// <summary>
        /// Called with the header pixel read. A covered strip is only logged. If the pixels match
        /// the settled signature, nothing happens. If they differ but TraceFollow says the grid has
        /// not moved, the baseline is taken again and the drawing stays. A real move re-settles
        /// once per drawing. After that, the mismatch is logged once and left alone, so it cannot
        /// loop.
        /// </summary>
        private static void IdleWitnessRead(WitnessRead r)
        {
            if (!r.Ok)
            {
                if (r.Covered)
                    LogRated("idle-covered|" + r.Why, delegate (int n) { return "Overlay: the idle witness skipped its compare - the header strips are " + r.Why + " (#" + n + ")"; });
                return;
            }
            if (_checkingIdle || TraceFollow.IsSettling) return;
            _checkingIdle = true;
            try
            {
                if (!TraceFollow.PaneSigValid || r.Sig == TraceFollow.PaneSig) return;
                if (!Views.Values.Any(delegate (View v) { return !v.Layer.Hidden; })) return;
                string why;
                if (!GridAtRest(out why) || TypingWatch.EditorOpen() || ShadowRecorder.IsSelfWriting) return;
                var app = (Application)ExcelDnaUtil.Application;
                if (!app.Ready || app.CalculationState == XlCalculationState.xlCalculating) return;
                string how;
                bool? actuallyMoved = TraceFollow.MovedSinceSettle(out how, true);
                // A null answer means the move could not be decided, so nothing is done this time.
                if (!actuallyMoved.HasValue) return;
                if (actuallyMoved.Value == false)
                {
                    int n = ++_idleFalseAlarms;
                    LogRated("idle-false", delegate (int k) { return "Overlay: the header pixels changed but Excel's grid position has not (" + how + ") - the drawing stays up and the pixel baseline is taken again (#" + k + ", " + n + " this session)"; });
                    TraceFollow.RetakePaneBaseline(r.Sig);
                    return;
                }
                if (_idleResettles >= MaxIdleResettles)
                {
                    // The post-increment lets the log line run only on the first refusal. Later
                    // refusals push the counter past the cap and stay quiet.
                    if (_idleResettles++ == MaxIdleResettles)
                        Log.Info($"Overlay: the grid's position still differs from the drawing after one re-settle ({how}) - leaving the drawing (no loop)");
                    return;
                }
                _idleResettles++;
                _idleAsked = true;
                Log.Info($"Overlay: the grid moved under the drawing since its settle ({how}) - hiding and settling again");
                TraceFollow.ResettleMoved();
            }
            catch (Exception ex)
            {
                LogRated("overlay|screen check threw", delegate (int n) { return "Overlay: the screen check threw " + ex.GetType().Name + " (" + ex.Message + ") - hiding until a new settle (#" + n + ")"; });
                TraceFollow.OnScrolled();
            }
            finally { _checkingIdle = false; }
        }

        /// <summary>
        /// Can run more than once. The hook is created only if absent; a refused hook is logged,
        /// and idle checks remain. The Tick handler is removed before being added, so it is never
        /// attached twice. Registered is cleared and filled again, and every trace way is
        /// registered with TheFollower.
        /// </summary>
        internal static void Install()
        {
            _shutDown = false;
            WarmStart();
            SheetCanvas.AllowFill();
            if (_windowHook == IntPtr.Zero)
            {
                // Hook type 4 is WH_CALLWNDPROC, installed for this thread only, so it sees
                // messages sent to Excel's windows before they are handled.
                _windowHook = SetWindowsHookEx(4, WindowCallback, IntPtr.Zero, GetCurrentThreadId());
                if (_windowHook == IntPtr.Zero)
                    Log.Error($"Overlay: window hook refused (win32 {Marshal.GetLastWin32Error()}); idle hiding only", null);
            }
            if (_idle == null) _idle = new System.Windows.Forms.Timer { Interval = IdleTickMs };
            _idle.Tick -= Idle;
            _idle.Tick += Idle;
            _idle.Start();
            Registered.Clear();
            AddTraceLines(Registered);
            AddHoverCard(Registered);
            AddSharedRef(Registered);
            AddAnchorMarks(Registered);
            foreach (TraceWay w in Ways)
                TraceFollow.Register(w, TheFollower);
            if (Registered.Count > 0)
                Log.Info($"Overlay views: {string.Join(", ", Registered.Select(v => v.Name + "(" + v.Way + ")"))}");
        }

        /// <summary>
        /// The latest reader replaces any earlier one. Stop then Start restarts the 120 ms delay,
        /// so a burst of calls gives one witness tick.
        /// </summary>
        internal static void WitnessAtRest(OffGridReader reader)
        {
            _witnessDue = reader;
            if (_witnessTimer == null)
            {
                _witnessTimer = new System.Windows.Forms.Timer { Interval = WitnessDelayMs };
                _witnessTimer.Tick += WitnessTick;
            }
            _witnessTimer.Stop();
            _witnessTimer.Start();
        }
    }
}
