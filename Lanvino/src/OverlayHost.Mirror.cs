/*
 * Keeps the static state of the scroll mirror and the statistics for each engage and each session.
 * During an engage, EngageDrawn and EngageWithheld tally frames into the shared E* collections,
 * which BeginEngageStats clears at its start. At the end, EngageSummary turns those tallies into
 * one line and folds them into the S* session totals, which SessionFrames reports and then resets.
 * Moving, LastChange, GridRecord and StillByRecord read the current engagement or grid record
 * under DCompLayer.Gate and test it against ScrollFeed's newest record. Arm runs ArmOnce and
 * leaves the mirror unarmed on any refusal or exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Pt = Lanvino.MirrorGpu.POINT;
using BitmapInfoHeader = Lanvino.GridWitness.BitmapInfoHeader;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Mirror
        {
            private static Arming _arm;
            private static nint _xlmain;
            private static nint _stRows;
            private static nint _stCols;
            private static int _stRowsW;
            private static int _stRowsH;
            private static int _stColsW;
            private static int _stColsH;
            private static bool _calibrated;
            private static int _calDx;
            private static int _calDy;
            private static int _calTries;
            private static long _calTriedQpc;
            private static long _calTriedAt;
            private static int _slotDrops;
            private static MirrorWindow _window;
            private static nint _target;
            private static nint _root;
            private static nint _mir;
            private static nint _pic;
            private static nint _surface;
            private static int _surfW;
            private static int _surfH;
            private static nint _newest;
            private static long _newestQpc;
            private static int _newestX;
            private static int _newestY;
            private static int _newestW;
            private static int _newestH;
            private static int _capPoolW;
            private static int _capPoolH;
            private static int _capW;
            private static int _capH;
            private static int _capRecreated;
            private static bool _feedTold;
            private static Thread _capThread;
            private static CancellationTokenSource _capStop;
            private static volatile bool _restartCapture;
            private static int _engages;
            private static int _refusals;
            private static int _frames;
            private static int _placed;
            private static int _etwHeld;
            private static int _unplaced;
            private static int _dirtySkipped;
            private static int _early;
            private static int _dropped;
            /// <summary>
            /// The grid record that GridRecord matches against; only its Grid and Handle are read
            /// here, and only under DCompLayer.Gate.
            /// </summary>
            private static GridLayer _rec;
            private static int _pictureChecked;
            private static int _pictureOwn;
            private static int _pictureEarlier;
            private static int _pictureNext;
            private static int _pictureNone;
            private static int _pictureUncomparable;
            private static int _pictureUnread;
            private static int _nextWaits;
            private static int _drawFailed;
            private static int _commitFailed;
            private static int _sLongest;
            private static int _engageLogs;
            private static int _sWidthDrawn;
            private static int _sWidthNotOwn;
            /// <summary>
            /// Per session, the first EngageLogFull engage summaries are logged in full, then one
            /// in EngageLogEvery: summaries 201 to 224 are skipped and 225 is logged, since 225 %
            /// 25 == 0.
            /// </summary>
            private const int EngageLogFull = 200;
            private const int EngageLogEvery = 25;
            /// <summary>
            /// Matches text that starts with a number (group 1), then a first field ending in '|',
            /// a second field and '|', then a WxH pair (groups 2 and 3) and '|'. For example,
            /// "12|a|640x480|" gives 12, 640 and 480.
            /// </summary>
            private const string SeedShape = "^(\\d+)[^|]*\\|[^|]*\\|(\\d+)x(\\d+)\\|";
            private static int _engagesEver;
            private static int _splitSlowLogs;
            /// <summary>
            /// The first SplitLogFirst engages are always split-logged. After them, only engages
            /// slower than SplitLogSlowMs are logged, and at most SplitLogMax of those, counted in
            /// _splitSlowLogs.
            /// </summary>
            private const int SplitLogFirst = 8;
            private const int SplitLogMax = 50;
            private const double SplitLogSlowMs = 10.0;
            /// <summary>
            /// The engagement in progress, or null. The readers below copy it under
            /// DCompLayer.Gate, while EngageWithheld compares against it without the lock, relying
            /// on the volatile read.
            /// </summary>
            private static volatile Engagement _eng;
            private const int RestMs = 50;
            private const int IdleEndMs = 1500;
            private const double LabelAfterMs = 25.0;
            private const int MaxLabels = 10;
            private static int _labelPrimary;
            private static int _labelOther;
            private static int _reseeds;
            private static int _reseedNone;
            private static int _noRecordAfterNext;
            private static bool _wantNext;
            private const double CandidateMs = 30.0;
            private const double NextWaitMs = 25.0;
            private const double FitRatio = 0.5;
            private const double FitGood = 4.0;
            private const double FitFloor = 2.0;
            private const double RefMax = 2.0;
            private const double BeforeJumpMs = 1000.0;
            private const int ShiftProbePx = 64;
            private const int MaxShiftProbes = 4;
            private static int _pictureBeforeJump;
            private static int _unrecordedShifts;
            private const double CalRetryMs = 250.0;
            private const double RowBackMs = 1000.0;
            private const double RowAfterMs = 25.0;
            private const int MaxRowPlaces = 40;
            private const int RowOff = 0;
            private const int RowDrawn = 1;
            private const int RowNone = 2;
            private const int RowAmbiguous = 3;
            private static MirrorRowCheck _rowCheck;
            private static double _rowCheckScale;
            private static int _sRowDrawn;
            private static int _sRowNone;
            private static int _sRowAmbiguous;
            private static int _sRowRefuted;
            private static int _sRowNoColumn;
            private static int _sRowUnknown;
            private static int _sRowOffEngages;
            private static double _sRowMs;
            private static PaneVis _livePV;
            private const float Away = -100000f;

            [DllImport("user32.dll")]
            private static extern nint GetAncestor(nint h, uint flags);
            [DllImport("user32.dll")]
            private static extern nint WindowFromPoint(Pt p);
            [DllImport("user32.dll", CharSet = CharSet.Unicode)]
            private static extern int GetClassName(nint h, StringBuilder s, int n);
            [DllImport("user32.dll")]
            private static extern uint GetWindowThreadProcessId(nint h, out uint pid);
            [DllImport("user32.dll")]
            private static extern nint GetForegroundWindow();
            [DllImport("user32.dll")]
            private static extern bool IsIconic(nint h);
            [DllImport("user32.dll")]
            private static extern bool IsZoomed(nint h);
            [DllImport("user32.dll")]
            private static extern uint GetDpiForWindow(nint h);
            [DllImport("user32.dll")]
            private static extern bool IsWindow(nint h);
            [DllImport("user32.dll")]
            private static extern bool GetWindowRect(nint h, out MirrorGpu.RECT r);
            [DllImport("user32.dll")]
            private static extern bool SetWindowPos(nint h, nint after, int x, int y, int cx, int cy, uint flags);
            [DllImport("user32.dll")]
            private static extern short GetAsyncKeyState(int vk);
            [DllImport("user32.dll")]
            private static extern nint SetThreadDpiAwarenessContext(nint c);
            [DllImport("user32.dll")]
            private static extern nint GetDC(nint h);
            [DllImport("user32.dll")]
            private static extern int ReleaseDC(nint h, nint dc);
            [DllImport("dwmapi.dll")]
            private static extern int DwmFlush();
            [DllImport("dwmapi.dll")]
            private static extern int DwmGetWindowAttribute(nint h, int attr, out MirrorGpu.RECT r, int size);
            [DllImport("avrt.dll", CharSet = CharSet.Unicode, SetLastError = true)]
            private static extern nint AvSetMmThreadCharacteristicsW(string task, ref uint index);
            [DllImport("gdi32.dll")]
            private static extern nint CreateCompatibleDC(nint dc);
            [DllImport("gdi32.dll")]
            private static extern nint CreateDIBSection(nint dc, ref BitmapInfoHeader bi, uint usage, out nint bits, nint section, uint offset);
            [DllImport("gdi32.dll")]
            private static extern nint SelectObject(nint dc, nint obj);
            [DllImport("gdi32.dll")]
            private static extern bool DeleteObject(nint obj);
            [DllImport("gdi32.dll")]
            private static extern bool DeleteDC(nint dc);
            [DllImport("gdi32.dll")]
            private static extern bool BitBlt(nint dst, int x, int y, int w, int h, nint src, int sx, int sy, int rop);

            /// <summary>
            /// Adds one to key k's count, starting a missing key at 1.
            /// </summary>
            private static void Bump(Dictionary<string, int> d, string k)
            {
                d[k] = d.TryGetValue(k, out int c) ? c + 1 : 1;
            }

            /// <summary>
            /// Must run at the start of each engage. The E* collections are shared statics, so
            /// without these clears one engage's frames would carry into the next summary. StartQpc
            /// becomes the base for WidthChange's offsets and the summary's ms.
            /// </summary>
            private static void BeginEngageStats(Engagement eng)
            {
                EDrawnY.Clear(); EDrawnX.Clear(); EWithY.Clear(); EWithX.Clear();
                EDrawn.Clear(); EWithheld.Clear(); EAfterReseed.Clear(); EWidthShifts.Clear();
                eng.Stats.StartQpc = Stopwatch.GetTimestamp();
            }

            private static string SplitText(Engagement eng)
            {
                // Invariant formatting keeps the decimal point a dot in any culture. SplitLog
                // turns the '/' and ':' separators into spaces, while the summary line keeps them.
                return FormattableString.Invariant(
                    $"wait:{eng.SplitWait:0.0}/seed:{eng.SplitSeed:0.0}/strips:{eng.SplitStrips:0.0}/copies:{eng.SplitCopies:0.0}/draw:{eng.SplitDraw:0.0}/place:{eng.SplitPlace:0.0}/commit:{eng.SplitCommit:0.0}/after:{eng.SplitAfter:0.0}/flush:{eng.SplitFlush:0.0}");
            }

            // The first engages are always logged; after that only slow ones, up to a limit.
            private static void SplitLog(Engagement eng)
            {
                // Wait and flush are left out of the sum, so only the other steps can make an
                // engage slow. For example, seed 2 + draw 6 + commit 3 = 11 ms, which exceeds 10.
                bool slow = eng.SplitSeed + eng.SplitStrips + eng.SplitCopies + eng.SplitDraw
                            + eng.SplitPlace + eng.SplitCommit + eng.SplitAfter > SplitLogSlowMs;
                // Engages 1 to 8 log whether slow or not. After that, the post-increment raises
                // _splitSlowLogs only for slow engages, so once 50 have logged, the next slow one
                // reads 50 and returns.
                if (_engagesEver > SplitLogFirst && (!slow || _splitSlowLogs++ >= SplitLogMax))
                    return;
                // The "(slow)" tag marks lines that were logged only because of their time.
                Log.Info($"Scroll mirror engage split #{_engagesEver}{(_engagesEver > SplitLogFirst ? " (slow)" : "")}: {SplitText(eng).Replace('/', ' ').Replace(':', ' ')} (ms)");
            }

            // The first record since the engage began whose size differs from the size at arm time.
            private static string WidthChange(Engagement eng)
            {
                EngageStats s = eng.Stats;
                // Prefers the seed's handle and falls back to the last drawn handle. A NaN ArmW
                // means no size was known at arm time, so no change can be judged and "?" is
                // returned.
                uint h = s.SeedHandle != 0 ? s.SeedHandle : s.Handle;
                ScrollFeed f = h != 0 && !double.IsNaN(s.ArmW) ? ScrollFeed.Current : null;
                if (f == null)
                    return "?";
                ERecs.Clear();
                // ERecs is a shared scratch list, cleared first, then filled with the handle's
                // records from StartQpc on.
                f.Recent(h, s.StartQpc, long.MaxValue, ERecs);
                if (ERecs.Count == 0)
                    return "no-records";
                EtwSample? first = null;
                long oldest = long.MaxValue;
                foreach (EtwSample r in ERecs)
                {
                    if (r.EventQpc < oldest)
                        oldest = r.EventQpc;
                    // A change needs more than half a pixel in either dimension, which absorbs
                    // rounding. The earliest record by EventQpc is kept rather than the first in
                    // the list, so list order does not matter. For example, with ArmW 800, records
                    // of 800.3 and then 812 make 812 the change.
                    if ((Math.Abs(r.W - s.ArmW) > 0.5 || Math.Abs(r.H - s.ArmH) > 0.5)
                        && (first == null || r.EventQpc < first.Value.EventQpc))
                        first = r;
                }
                // A count reaching MaxRateKeys is treated as a full ring: older records may be
                // gone, so the result covers only what came after the oldest record kept.
                string full = ERecs.Count >= MaxRateKeys
                    ? FormattableString.Invariant($" (ring full: records from +{Ms(oldest - s.StartQpc):0} ms only)")
                    : "";
                // Records exist, but none differs from the size at arm time.
                if (first == null)
                    return FormattableString.Invariant($"none-in-{ERecs.Count}-records") + full;
                EtwSample w = first.Value;
                // Offsets are from the engage start, as in "812x600@+37ms". When a shifted frame
                // exists, the signed gap to it follows: "-4ms" means the record came 4 ms before
                // the shift.
                return FormattableString.Invariant($"{w.W:0.##}x{w.H:0.##}@+{Ms(w.EventQpc - s.StartQpc):0.#}ms")
                       + (s.ShiftQpc != 0
                              ? FormattableString.Invariant($" vs-shifted-frame {Ms(w.EventQpc - s.ShiftQpc):+0.#;-0.#}ms")
                              : "")
                       + full;
            }

            private static void EngageDrawn(Engagement eng, string source, double fy, double fx, uint handle)
            {
                EngageStats s = eng.Stats;
                s.Frames++;
                Bump(EDrawn, source);
                EDrawnY.Add(fy);
                EDrawnX.Add(fx);
                // A drawn frame ends the current run of withheld frames, while Longest keeps the
                // best run. For example, withheld, withheld, drawn, withheld gives Longest 2.
                s.Run = 0;
                // A zero handle keeps the previous one, so WidthChange and the summary still have
                // a grid to ask about.
                if (handle != 0)
                    s.Handle = handle;
                // Only the first frame after a re-seed is tallied, whether drawn or withheld, and
                // the flag is then cleared.
                if (s.AfterReseed)
                {
                    Bump(EAfterReseed, "drawn-" + source);
                    s.AfterReseed = false;
                }
            }

            private static void EngageWithheld(Engagement eng, string code, double fy, double fx)
            {
                // Frames reported for an engagement that is no longer current are dropped, so a
                // late call cannot add to the next engage's shared tallies.
                if (!ReferenceEquals(_eng, eng))
                    return;
                EngageStats s = eng.Stats;
                s.Frames++;
                Bump(EWithheld, code);
                EWithY.Add(fy);
                EWithX.Add(fx);
                s.Run++;
                if (s.Run > s.Longest)
                    s.Longest = s.Run;
                if (s.AfterReseed)
                {
                    Bump(EAfterReseed, "withheld-" + code);
                    s.AfterReseed = false;
                }
            }

            private static void EngageSummary(Engagement eng, string why)
            {
                // Formats a tally as "key:count" pairs, largest count first, or "-" when empty.
                Func<Dictionary<string, int>, string> d = (o) =>
                {
                    return o.Count == 0 ? "-"
                        : string.Join(" ", o.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + ":" + kv.Value));
                };
                var s = eng.Stats;
                // Any exception while building the line or folding totals is reported through Rate
                // and swallowed, so ending an engage never throws because of its log. The session
                // fold below is then skipped for that engage.
                try
                {
                    // A re-seed that no frame followed is still counted, under its own key.
                    if (s.AfterReseed)
                        Bump(EAfterReseed, "none-the-engage-ended");
                    int dn = EDrawn.Values.Sum(), wh = EWithheld.Values.Sum();
                    // viewport-end asks the last drawn handle, else the seed's handle, else
                    // reports "?".
                    string line = FormattableString.Invariant(
                        $"frames={s.Frames};drawn={dn};withheld={wh};taken-before-swap={s.Dirty};by-source={d(EDrawn)};by-reason={d(EWithheld)};longest-withheld={s.Longest};reseeds={s.Reseeds};reseed-settled=own:{s.LabelPrimary}/other:{s.LabelOther};after-reseed={d(EAfterReseed)};drawn-y={EDrawnY.Describe()};drawn-x={EDrawnX.Describe()};withheld-y={EWithY.Describe()};withheld-x={EWithX.Describe()}")
                        + FormattableString.Invariant(
                        $";viewport-engage={s.ArmVp};viewport-end={(s.Handle != 0 ? ViewportNow(s.Handle) : s.SeedHandle != 0 ? ViewportNow(s.SeedHandle) : "?")};width-change={WidthChange(eng)};held={s.Held};ms={Ms(Stopwatch.GetTimestamp() - s.StartQpc):0}")
                        + FormattableString.Invariant(
                        $";shift={(s.ShiftDetail.Length > 0 ? s.ShiftDetail : "-")};width-drawn={s.WidthDrawn};width-shifts={d(EWidthShifts)};width-not-own={s.WidthNotOwn};width-unexplained={s.WidthUnexplained}")
                        + FormattableString.Invariant(
                        $";zl-width={(s.ZlWidth ? "stood-down" : "-")};{RowCheckToken(s, eng.Arm.RowLayout)};split={SplitText(eng)};engage-ever={_engagesEver};end={why}");
                    RowCheckSum(s);
                    SplitLog(eng);
                    if (MirrorTrace.On)
                        MirrorTrace.Line("engage", Stopwatch.GetTimestamp(), 0, "none", TraceSx(eng), eng.Sy, 0, 0, 0, 0, line);
                    // Only an engage that withheld a frame or met a width change is logged; a quiet one
                    // would otherwise log a full summary per click.
                    if (wh > 0 || s.ShiftDetail.Length > 0 || s.WidthDrawn > 0)
                    {
                        _engageLogs++;
                        // The count covers only logged-worthy engages, so the one-in-25 thinning
                        // applies to them and not to all clicks.
                        if (_engageLogs <= EngageLogFull || _engageLogs % EngageLogEvery == 0)
                            Log.Info("Scroll mirror engage: " + line.Replace(';', ' ')
                                         + (_engageLogs > EngageLogFull
                                                ? $" (#{_engageLogs}, 1 in {EngageLogEvery} logged)"
                                                : ""));
                    }
                    // Folds this engage into the session totals that SessionFrames reports. The
                    // strip scores pass into the S* collections, and the dictionaries are summed
                    // key by key.
                    EDrawnY.Into(SDrawnY);
                    EDrawnX.Into(SDrawnX);
                    EWithY.Into(SWithY);
                    EWithX.Into(SWithX);
                    foreach (var kv in EDrawn) { SDrawn.TryGetValue(kv.Key, out int c); SDrawn[kv.Key] = c + kv.Value; }
                    foreach (var kv in EWithheld) { SWithheld.TryGetValue(kv.Key, out int c); SWithheld[kv.Key] = c + kv.Value; }
                    foreach (var kv in EAfterReseed) { SAfterReseed.TryGetValue(kv.Key, out int c); SAfterReseed[kv.Key] = c + kv.Value; }
                    // The session's longest withheld run is a maximum, whereas the width counts
                    // are sums.
                    if (s.Longest > _sLongest) _sLongest = s.Longest;
                    _sWidthDrawn += s.WidthDrawn;
                    _sWidthNotOwn += s.WidthNotOwn;
                    foreach (var kv in EWidthShifts) { SWidthShifts.TryGetValue(kv.Key, out int c); SWidthShifts[kv.Key] = c + kv.Value; }
                }
                catch (Exception e)
                {
                    // The rate key carries the exception's type name, so each kind of failure has
                    // its own key.
                    Rate("engage-log|" + e.GetType().Name,
                         $"Scroll mirror: the engage's log line failed ({e.GetType().Name}: {e.Message})");
                }
            }

            private static string SessionFrames()
            {
                Func<Dictionary<string, int>, string> d = (o) =>
                {
                    return o.Count == 0 ? "-"
                        : string.Join(" ", o.OrderByDescending(kv => kv.Value).Select(kv => kv.Key + ":" + kv.Value));
                };
                // The text begins with "; " so it can be appended to another line. It is built
                // before any clear below, since clearing first would report empty totals.
                string r = FormattableString.Invariant($"; by engage: drawn by source {d(SDrawn)}; withheld by reason {d(SWithheld)}; longest withheld run {_sLongest}; after a re-seed {d(SAfterReseed)}; before-jump draws {_pictureBeforeJump}; drawn at a row-header growth {_sWidthDrawn} (by growth px {d(SWidthShifts)}; at a width other than their own record's {_sWidthNotOwn}); shifts no record explained (mirror ended) {_unrecordedShifts}; strip scores drawn y {SDrawnY.Describe()} x {SDrawnX.Describe()}, withheld y {SWithY.Describe()} x {SWithX.Describe()}");
                SDrawnY.Clear(); SDrawnX.Clear(); SWithY.Clear(); SWithX.Clear();
                r += RowCheckSession();
                // Resetting _engageLogs lets the next session log its first EngageLogFull
                // summaries in full again.
                SDrawn.Clear(); SWithheld.Clear(); SAfterReseed.Clear(); _sLongest = 0; _engageLogs = 0;
                _pictureBeforeJump = 0;
                _unrecordedShifts = 0;
                _sWidthDrawn = _sWidthNotOwn = 0;
                SWidthShifts.Clear();
                return r;
            }

            // `Moving`: whether the engaged mirror changed within the last SlowBuildMs. `LastChange`:
            // the timestamp of that change. Both are read under Gate.
            internal static bool Moving
            {
                // _eng is copied to a local once inside the lock, so the null check and the
                // LastChange read see the same engagement.
                get { lock (DCompLayer.Gate) { Engagement e = _eng; return e != null && Ms(Stopwatch.GetTimestamp() - e.LastChange) < SlowBuildMs; } }
            }
            internal static long LastChange
            {
                // Returns 0 when nothing is engaged.
                get { lock (DCompLayer.Gate) { Engagement e = _eng; return e != null ? e.LastChange : 0; } }
            }

            // The newest record X/Y for the mirror's own grid and whether it says moving. The grid's
            // record handle is read under Gate.
            internal static bool GridRecord(nint grid, out double x, out double y, out bool moving, out long changes)
            {
                // Outputs are zeroed first, so every false return before TryLast leaves them at
                // zero and false.
                x = y = 0;
                moving = false;
                changes = 0;
                uint h;
                lock (DCompLayer.Gate)
                {
                    var rec = _rec;
                    // Refuses unless the grid asked about is the recorded grid and that record has
                    // a handle.
                    if (grid == 0 || rec == null || grid != rec.Grid || rec.Handle == 0)
                        return false;
                    h = rec.Handle;
                }
                // Only the handle is taken under the lock; the feed is queried outside it.
                var f = ScrollFeed.Current;
                if (f == null) return false;
                // A feed that is mid-flush or has not flushed for 60 ms is nudged and not trusted.
                if (f.FlushInFlightMs > 8 || Ms(Stopwatch.GetTimestamp() - f.LastFlushEndQpc) > 60)
                { f.Nudge(); return false; }
                // TryLast supplies the handle's newest record and its change count.
                if (!f.TryLast(h, out EtwSample rr, out changes))
                    return false;
                x = rr.X;
                y = rr.Y;
                moving = rr.IsMoving;
                return true;
            }

            // Whether the engaged mirror is still by the feed's newest record: the frame on screen was
            // placed by that record, the record says not moving, and it is older than SlowBuildMs.
            internal static bool StillByRecord(out string why)
            {
                Engagement e;
                long now;
                ScrollFeed f;
                // Every check runs under one lock, so _eng, its placed handle and the placed
                // record time are read consistently with each other.
                lock (DCompLayer.Gate)
                {
                    e = _eng;
                    if (e == null) { why = "the mirror is not engaged"; return false; }
                    if (e.Arm.Frozen) { why = "frozen panes"; return false; }
                    if (!e.LastPlacedByRecord)
                    {
                        why = "the last frame shown was not placed by a record";
                        return false;
                    }
                    now = Stopwatch.GetTimestamp();
                    if (Ms(now - e.LastChange) < SlowBuildMs) { why = "moving"; return false; }
                    f = ScrollFeed.Current;
                    if (f == null) { why = "the feed stopped"; return false; }
                    // The feed is nudged before the freshness test. This test allows 25 ms since
                    // the last flush, tighter than GridRecord's 60.
                    f.Nudge();
                    if (f.FlushInFlightMs > 8 || Ms(now - f.LastFlushEndQpc) > 25)
                    {
                        why = "the feed has not been read in the last 25 ms";
                        return false;
                    }
                    if (!f.TryLast(e.PlacedHandle, out EtwSample s, out long n))
                    {
                        why = "no record for the grid";
                        return false;
                    }
                    // Event timestamps must match exactly: any newer record for the handle means
                    // the frame on screen may lag it.
                    if (s.EventQpc != e.PlacedEtwQpc) { why = "a newer record than the one on screen"; return false; }
                    if (s.IsMoving) { why = "the newest record says moving"; return false; }
                    if (Ms(now - s.EventQpc) < SlowBuildMs) { why = "a record in the last 50 ms"; return false; }
                    why = "";
                    return true;
                }
            }

            // Arms the mirror for a view's grid frame. A refusal or a failure leaves it unarmed; a
            // successful arm also reads the row layout.
            internal static void Arm(View view, GridFrame frame)
            {
                try
                {
                    // An empty reason means the arm succeeded; any text is the refusal reason.
                    string why = ArmOnce(view, frame);
                    if (why.Length > 0)
                    {
                        // _arm is read once into a local. With no Arming there is nothing to
                        // unarm, but the refusal is still reported.
                        Arming _a = _arm;
                        if (_a != null)
                            _a.Armed = false;
                        Refuse("arm: " + why, "");
                    }
                    else
                    {
                        Arming _a = _arm;
                        if (_a != null)
                        {
                            long t = Stopwatch.GetTimestamp();
                            // The row layout is read only after a successful arm, and the time it
                            // takes goes to TraceFollow.Times.ArmRows.
                            RowLayoutAtArm(_a, frame);
                            TraceFollow.Times.ArmRows = TraceFollow.MsSince(t);
                        }
                    }
                }
                catch (Exception e)
                {
                    Arming _a = _arm;
                    if (_a != null)
                        _a.Armed = false;
                    // The refusal uses the exception's type name as its reason, and the full
                    // exception goes to the error log.
                    Refuse("arm: " + e.GetType().Name, "");
                    Log.Error("Scroll mirror: arming failed", e);
                }
            }
        }
    }
}
