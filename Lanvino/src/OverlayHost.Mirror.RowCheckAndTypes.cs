/*
 * Checks the row labels once per engagement, keeps the session's row-check totals, hands scrolling
 * over between the mirror and a live visual on zero-lag plans, and declares the state these share.
 * RowCheckBegin reuses a cached MirrorRowCheck while the arming scale holds and otherwise learns
 * one, leaving its verdict in the engagement's EngageStats. RowCheckToken formats those stats,
 * RowCheckSum folds them into the static totals, and RowCheckSession reports the totals and zeroes
 * them. Sink.Go and Sink.Stop take DCompLayer.Gate and call GoLocked or StopLocked only while
 * their engagement is still _eng. ZlGen orders plans and stops so that an older generation is
 * refused.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace Lanvino
{
    public static partial class OverlayHost
    {
        private static partial class Mirror
        {
            /// <summary>
            /// Checks the row labels of the record the mirror was engaged at, at the drawn pane's whole-pixel rest, learning the
            /// digit pictures the first time. A rest that does not fit leaves the row check <c>off</c> with the reason.
            /// </summary>
            private static void RowCheckBegin(Engagement eng, EtwPlacement seed, EtwResult r)
            {
                EngageStats st = eng.Stats;
                Arming arm = eng.Arm;
                // Runs at most once per engagement: RowBegun is set before any outcome, so an
                // early "off" is final, and a result with a negative Layer never starts the check.
                if (st.RowBegun || r.Layer < 0) return;
                st.RowBegun = true;
                // t0 feeds RowMs on every exit but the early ones; RowMs keeps the largest time
                // seen, not a sum.
                long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
                RowLayout rl = arm.RowLayout;
                if (rl == null) { st.RowOff = "no row layout"; _sRowOffEngages++; return; }
                // The rest is the reference scroll y plus the seed's rest for this layer, and can
                // be NaN, which the next test refuses.
                double rest = eng.RefSy + seed.RestYPx(r.Layer);
                // Only a rest whose MirrorStrip.Phase is 0, taken off a reference that is not
                // fresh, is checked; anything else turns the check off with the reason.
                if (eng.RefFreshY || double.IsNaN(rest) || MirrorStrip.Phase(rest) != 0)
                { st.RowOff = "the reference is not a whole-pixel rest"; _sRowOffEngages++; return; }
                // Pictures learned at another arming scale are dropped; within 1e-6 counts as the
                // same, so 1.25 against 1.25 keeps the cache while 1.25 against 1.5 drops it.
                if (_rowCheck != null && Math.Abs(_rowCheckScale - arm.Scale) > 1e-6) _rowCheck = null;
                // why gathers every reason the check fails, starting with the reason that holds
                // when nothing is cached.
                string why = "no digit pictures yet";
                if (_rowCheck != null)
                {
                    // Begin is called before each Check, with the reference rows and the row
                    // strip's Lo..Hi range.
                    _rowCheck.Begin(_refRows, arm.RowW, arm.Rows.Lo, arm.Rows.Hi);
                    MirrorRowCheck.Verdict v = _rowCheck.Check(rest, rl);
                    if (v.Fits)
                    { st.RowOn = true; st.RowMs = Math.Max(st.RowMs, Ms(System.Diagnostics.Stopwatch.GetTimestamp() - t0)); return; }
                    // A cached check that does not fit is not final: the reason is kept and fresh
                    // pictures are learned below from this same rest.
                    why = FormattableString.Invariant($"the rest does not fit its record (lines {v.Line:0.###} digits {v.Digits:0.###} rows {v.Rows} wrong {v.Bad}{(v.Unknown ? "; the layout does not reach it" : "")})");
                }
                // The fresh check replaces the cache only if it fits the very rest it learned
                // from; otherwise the old cache stays.
                var rc = new MirrorRowCheck();
                // Math.Round turns the rest into the long that Learn takes; on failure lwhy says
                // why.
                if (rc.Learn(_refRows, arm.RowW, arm.Rows.Lo, arm.Rows.Hi, (long)Math.Round(rest), rl, out string lwhy))
                {
                    rc.Begin(_refRows, arm.RowW, arm.Rows.Lo, arm.Rows.Hi);
                    MirrorRowCheck.Verdict v = rc.Check(rest, rl);
                    if (v.Fits) { _rowCheck = rc; _rowCheckScale = arm.Scale; st.RowOn = true; st.RowMs = Math.Max(st.RowMs, Ms(System.Diagnostics.Stopwatch.GetTimestamp() - t0)); return; }
                    // Appended to the earlier reason, for example "no digit pictures yet; the
                    // pictures learned here do not fit their own rest (...)".
                    why += FormattableString.Invariant($"; the pictures learned here do not fit their own rest (lines {v.Line:0.###} digits {v.Digits:0.###} wrong rows {v.Bad})");
                }
                else why += "; " + lwhy;
                // The failure path: store the reason, count one more engagement with the check
                // off, and keep the slowest time.
                st.RowOff = why;
                _sRowOffEngages++;
                st.RowMs = Math.Max(st.RowMs, Ms(System.Diagnostics.Stopwatch.GetTimestamp() - t0));
            }
            /// <summary>
            /// Builds one semicolon-separated key=value token: rowline is "on", "off:" plus the
            /// reason, or "off:not reached" while RowOff is still empty, and a null layout gives
            /// rows 0.
            /// </summary>
            private static string RowCheckToken(EngageStats stats, RowLayout lay)
                => FormattableString.Invariant($"rowline={(stats.RowOn ? "on" : "off:" + (stats.RowOff.Length > 0 ? stats.RowOff : "not reached"))};rowline-drawn={stats.RowDrawn};rowline-none={stats.RowNone};rowline-ambiguous={stats.RowAmbiguous};rowline-refuted={stats.RowRefuted};rowline-no-column={stats.RowNoColumn};rowline-no-layout={stats.RowUnknown};rowline-ms={stats.RowMs:0.##};rowline-rows={lay?.KnownTo ?? 0}");
            /// <summary>
            /// Counters are added to the session totals, while the time is kept as the largest
            /// single engagement's.
            /// </summary>
            private static void RowCheckSum(EngageStats stats)
            {
                _sRowDrawn += stats.RowDrawn; _sRowNone += stats.RowNone; _sRowAmbiguous += stats.RowAmbiguous;
                _sRowRefuted += stats.RowRefuted; _sRowNoColumn += stats.RowNoColumn; _sRowUnknown += stats.RowUnknown;
                _sRowMs = Math.Max(_sRowMs, stats.RowMs);
            }
            private static string RowCheckSession()
            {
                // The line is formatted before the totals are zeroed, so each call reports exactly
                // what was counted since the previous call.
                string s = FormattableString.Invariant($"; row check: drew {_sRowDrawn}, at no record {_sRowNone}, more than one record {_sRowAmbiguous}, refuted a label's draw {_sRowRefuted}, no column fit {_sRowNoColumn}, layout short {_sRowUnknown}, engages with it off {_sRowOffEngages}, slowest {_sRowMs:0.##} ms");
                _sRowOffEngages = _sRowUnknown = _sRowNoColumn = _sRowRefuted = _sRowAmbiguous = _sRowNone = _sRowDrawn = 0;
                _sRowMs = 0;
                return s;
            }
            /// <summary>
            /// Detaches the live visual from the root, clears its children, releases it and puts
            /// the mirror back at offset 0,0. Each call has its own try so one failure cannot skip
            /// the release or the offset reset; nothing happens when there is no live visual.
            /// </summary>
            private static void DropLive(Engagement eng)
            {
                if (eng.Live == IntPtr.Zero) return;
                try { if (_root != IntPtr.Zero) MirrorGpu.VRemove(_root, eng.Live); }
                catch { }
                try { MirrorGpu.VRemoveAll(eng.Live); }
                catch { }
                MirrorGpu.Release(ref eng.Live);
                try { if (_mir != IntPtr.Zero) MirrorGpu.VOffset(_mir, 0, 0); }
                catch { }
            }

            // Glides the mirror's panes on the plan's frames and hands over from the mirror to the live lines at the plan's switch.
            private static void GoLocked(Engagement eng, ZeroLag.Plan p)
            {
                PaneVis pv = _livePV;
                // Refuses a plan when there is no live visual, no live pane set, or a generation
                // no newer than the last one handled, and tells Zl the plan was dropped.
                if (eng.Live == IntPtr.Zero || pv == null || p.Gen <= eng.ZlGen) { eng.Zl?.Dropped(p); return; }

                // The generation is stamped before any work, so the same plan arriving again is
                // refused even if this attempt fails.
                eng.ZlGen = p.Gen;
                nint dev = DCompLayer.RawDevice;
                long now = System.Diagnostics.Stopwatch.GetTimestamp();
                long glass = p.P;
                // anchor = Switch + P - P/2 with integer division, that is half a period past the
                // switch rounded up: P 1000 and Switch 50000 give 50500, and P 1001 gives 50501.
                long anchor = p.Switch - glass / 2 + glass;
                // The anchor must be more than Frequency/2000 ticks, half a millisecond, ahead of
                // now; otherwise the mirror is restored with a stop that leaves ZlGen alone and
                // the plan is dropped.
                if (anchor <= now + System.Diagnostics.Stopwatch.Frequency / 2000) { StopLocked(eng, long.MaxValue, "the switch had passed"); eng.Zl?.Dropped(p); return; }
                // The first frame keyed is the one at the switch, clamped to 0.
                int k0 = Math.Max(0, p.FrameAt(p.Switch));
                int n = p.S.Length;
                // made collects every animation created so the finally block releases each one,
                // whatever failed.
                var made = new List<nint>();
                // hr is shared with the local functions: the first nonzero result stops every
                // later call and ends the key loop.
                int hr = 0;

                nint Anim()
                {
                    nint a = DCompLayer.CreateAnimation();
                    made.Add(a);
                    return a;
                }
                // Animation time is seconds measured from now, the timestamp taken above.
                double Secs(long qpc) => (qpc - now) / (double)System.Diagnostics.Stopwatch.Frequency;
                // Adds one key per frame from k0 to the plan's end, at T0 + P*i, easing every key
                // but the first.
                void Keys(nint a, Func<int, float> y)
                {
                    for (int i = k0; i < n && hr == 0; i++)
                        hr = MirrorGpu.AKey(a, Secs(p.T0 + p.P * i), y(i), p.Eased && i > k0 ? 1 : 0);
                }

                try
                {
                    // The mirror's x steps from 0 to Away at the anchor while the live visual's x
                    // steps from Away to 0, so both swap places at the same instant.
                    nint mx = Anim();
                    if (hr == 0) hr = MirrorGpu.AStep(mx, 0d, 0f);
                    if (hr == 0) hr = MirrorGpu.AEnd(mx, Secs(anchor), Away);
                    nint lx = Anim();
                    if (hr == 0) hr = MirrorGpu.AStep(lx, 0d, Away);
                    if (hr == 0) hr = MirrorGpu.AEnd(lx, Secs(anchor), 0f);
                    nint to = Anim();
                    // The mover follows minus the plan's offset while each pin follows its top
                    // plus the offset, so the two move in opposite directions.
                    Keys(to, i => -(float)p.At(i));
                    var bodies = new List<(nint Body, int Left, nint Y)>();
                    // Each pin gets its own y animation, started from its own top and later bound
                    // with its own left.
                    foreach ((_, nint pin, int left, int top) in pv.Pins)
                    {
                        nint y = Anim();
                        Keys(y, i => top + (float)p.At(i));
                        bodies.Add((pin, left, y));
                    }

                    // The mover is shifted by -Sx and each pin by left + Sx, the same horizontal
                    // split as the y animations.
                    if (hr == 0) hr = MirrorGpu.VOffsetX(pv.Mover, -(float)p.Sx);
                    if (hr == 0) hr = MirrorGpu.VOffsetYAnim(pv.Mover, to);
                    foreach ((nint body, int left, nint y) in bodies)
                    {
                        if (hr == 0) hr = MirrorGpu.VOffsetX(body, left + (float)p.Sx);
                        if (hr == 0) hr = MirrorGpu.VOffsetYAnim(body, y);
                    }

                    // The live and mirror x animations are bound last, and only if every earlier
                    // step returned 0.
                    if (hr == 0) hr = MirrorGpu.VOffsetXAnim(eng.Live, lx);
                    if (hr == 0) hr = MirrorGpu.VOffsetXAnim(_mir, mx);
                    // Any failure ends the handover with the code in the reason and drops the plan
                    // before the commit.
                    if (hr != 0)
                    {
                        StopLocked(eng, long.MaxValue, $"the plan's animations 0x{hr:X8}");
                        eng.Zl?.Dropped(p);
                        return;
                    }
                    // On a failed commit the log key carries the code, so LogRated counts each
                    // distinct code separately; the trace below still runs and records hr.
                    hr = MirrorGpu.DCommit(dev);
                    if (hr != 0)
                    {
                        LogRated($"mirror|zl-commit|{hr.ToString("X8", CultureInfo.InvariantCulture)}",
                            nn => $"Scroll mirror: zero lag's glide did not commit (0x{hr:X8}{DCompLayer.Explain(hr)}) - the lines did not move this time (#{nn})");
                        StopLocked(eng, long.MaxValue, $"the plan's commit 0x{hr:X8}");
                        eng.Zl?.Dropped(p);
                    }
                    if (MirrorTrace.On)
                        MirrorTrace.Line("zl", System.Diagnostics.Stopwatch.GetTimestamp(), p.T0, "go", p.Sx, p.At(k0), p.T509, 0, 0, 0, $"gen={p.Gen};switch={p.Switch};period={p.P};k0={k0};hr={hr}");
                }
                finally
                {
                    // Releases this method's own references; the copy x exists because Release
                    // takes a ref and a foreach variable cannot be passed by ref.
                    foreach (nint a in made) { nint x = a; MirrorGpu.Release(ref x); }
                }
            }

            private static void StopLocked(Engagement eng, long gen, string why)
            {
                // Acts only for the current engagement and a generation newer than ZlGen.
                // long.MaxValue always passes but leaves ZlGen unchanged, so later plans are still
                // taken: with ZlGen 7, Stop(5) is ignored, while Stop(9) makes 9 the floor
                // GoLocked refuses at or below.
                if (!ReferenceEquals(_eng, eng) || gen <= eng.ZlGen) return;
                eng.ZlGen = gen == long.MaxValue ? eng.ZlGen : gen;
                if (eng.Live == IntPtr.Zero) return;
                // Fixed offsets put the mirror back in place and move the live visual away again.
                MirrorGpu.VOffset(_mir, 0, 0);
                MirrorGpu.VOffset(eng.Live, Away, 0);
                int hr = MirrorGpu.DCommit(DCompLayer.RawDevice);
                // A failed commit is only logged, with the stop's reason; nothing is retried here.
                if (hr != 0)
                    LogRated($"mirror|zl-stop-commit|{hr.ToString("X8", CultureInfo.InvariantCulture)}",
                        n => $"Scroll mirror: zero lag's switch back to the mirror did not commit (0x{hr:X8}{DCompLayer.Explain(hr)}) - the live lines"
                            + $" stand until the mirror's next frame commits ({why}) (#{n})");
                if (MirrorTrace.On) MirrorTrace.Line("zl", System.Diagnostics.Stopwatch.GetTimestamp(), 0, "mirror", eng.Sx, eng.Sy, 0, 0, 0, 0, why + (hr != 0 ? $" commit 0x{hr:X8}" : ""));
            }

            /// <summary>
            /// Starts at 1; nothing in the code shown here reads or changes it.
            /// </summary>
            private static int _copyInterp = 1;
            private static readonly List<Pane> Panes = new List<Pane>();
            private static readonly List<List<PaneVis>> Groups = new List<List<PaneVis>>();
            private static readonly List<nint> Tops = new List<nint>();

            /// <summary>
            /// The captured slots the world has since carried - the visual under them is now the real pane's again, so a copy of one may not be
            /// shown, whatever is appended to a record.
            /// </summary>
            private static readonly HashSet<string> CarriedSlots = new HashSet<string>(StringComparer.Ordinal);
            /// <summary>
            /// An AutoResetEvent releases one waiter per Set and then resets itself.
            /// </summary>
            private static readonly AutoResetEvent Arrived = new AutoResetEvent(false);
            private static readonly Dictionary<string, int> Ends = new Dictionary<string, int>();

            /// <summary>
            /// Stopped and why, counted since the session's last line - one reason an engagement could not be opened should not say the same sentence
            /// each time while the reason stands.
            /// </summary>
            private static readonly Dictionary<string, int> Refused = new Dictionary<string, int>();
            /// <summary>
            /// Counts per reason, as Refused does.
            /// </summary>
            private static readonly Dictionary<string, int> Unplaced = new Dictionary<string, int>();

            /// <summary>
            /// The two pane records' latency and what they placed this session, where an engagement's own lines cannot see - whether a slow pair only ever
            /// placed one pane, or only ever saw one.
            /// </summary>
            private static readonly Timing EngageWait = new Timing(), EngageWork = new Timing(), EngageFlush = new Timing();
            /// <summary>
            /// The E sets and the S sets are paired by name; Scores.Into can fold one set into
            /// another.
            /// </summary>
            private static readonly Scores EDrawnY = new Scores(), EDrawnX = new Scores(), EWithY = new Scores(), EWithX = new Scores();
            private static readonly Scores SDrawnY = new Scores(), SDrawnX = new Scores(), SWithY = new Scores(), SWithX = new Scores();
            private static readonly Dictionary<string, int> EDrawn = new Dictionary<string, int>(), EWithheld = new Dictionary<string, int>(), EAfterReseed = new Dictionary<string, int>();
            private static readonly Dictionary<string, int> SDrawn = new Dictionary<string, int>(), SWithheld = new Dictionary<string, int>(), SAfterReseed = new Dictionary<string, int>();

            /// <summary>
            /// Records whose chrome is narrower than the held drawing's - where a copy's head would stop a pane's width short
            /// of the pane: gone left and showing the body again from that pane's own edge.
            /// </summary>
            private static readonly Dictionary<string, int> EWidthShifts = new Dictionary<string, int>();
            private static readonly Dictionary<string, int> SWidthShifts = new Dictionary<string, int>();

            /// <summary>
            /// These static lists and buffers are shared scratch space, reused from call to call
            /// rather than reallocated.
            /// </summary>
            private static readonly List<EtwSample> ERecs = new List<EtwSample>();
            private static readonly List<(double y, double x, double chromeW)> Older = new List<(double, double, double)>();
            private static readonly List<(double y, double x, double chromeW)> Labels = new List<(double, double, double)>();
            private static readonly List<(double y, double x, double chromeW, long qpc)> NextBurst = new List<(double, double, double, long)>();
            private static readonly List<(double px, double py, double chromeW, string slot)> Places = new List<(double, double, double, string)>();
            private static readonly List<(int ai, int bi, double py, double px, double chromeW, double spread)> Pairs = new List<(int, int, double, double, double, double)>();
            private static readonly List<(double px, double py, double chromeW)> Cands = new List<(double, double, double)>();
            private static readonly List<double> Hs = new List<double>();
            private static readonly List<(double y, double x, double chromeW)> RowMemo = new List<(double, double, double)>();
            private static readonly List<(double y, double x, double chromeW)> RowRecs = new List<(double, double, double)>();
            private static readonly List<(double x, double y, double w)> RowPlaces = new List<(double, double, double)>();
            private static float[] _calBuf = Array.Empty<float>();
            private static string _liveWhy = "";
            /// <summary>
            /// _refRows is what RowCheckBegin hands to both Learn and Begin.
            /// </summary>
            private static float[] _bufRows = Array.Empty<float>(), _bufCols = Array.Empty<float>(), _tmpCols = Array.Empty<float>(), _refRows = Array.Empty<float>(), _refCols = Array.Empty<float>();
            private static float[] _armRefRows = Array.Empty<float>(), _armRefCols = Array.Empty<float>();
            private static string _geomKey = "";

            /// <summary>
            /// Holds one pane's geometry fixed at arming, together with the mutable readiness and
            /// reference state read while engaged.
            /// </summary>
            private sealed class Arming
            {
                internal readonly OverlayHost.View View;
                internal readonly nint Grid;
                /// <summary>Truncated to device pixels - the one reduce, every edge and the pane's size come from it.</summary>
                internal readonly int Gx, Gy, Pw, Ph, Cl, Ct, CellsR;

                /// <summary>The row label column, device px, whole x -> its axis strip holds a digit where a row drew one.</summary>
                internal readonly int RowX, RowW;

                /// <summary>The column labels' band (device px) and its axis strip.</summary>
                internal readonly int ColY, ColH;
                internal readonly MirrorStrip Rows, Cols;
                /// <summary>
                /// Rest, Scale, Zoom and the flags below stay writable after construction; only the
                /// geometry above is readonly.
                /// </summary>
                internal EtwPlacement.GridRest Rest;
                internal double Scale;
                internal double Zoom;
                internal uint Dpi;
                internal bool Frozen;
                internal bool RefOk;
                internal long RefQpc;
                internal long Qpc;
                internal bool Armed;
                /// <summary>The engagement's row check is made off it, so the readiness of the layout is published.</summary>
                internal volatile RowLayout RowLayout;
                /// <summary>
                /// Both strings start empty rather than null.
                /// </summary>
                internal string NoEtw = "";
                internal string Layout = "";

                internal Arming(OverlayHost.View view, nint grid, int gx, int gy, int pw, int ph, int cl, int ct, int cellsR, int rowX, int rowW, int colY, int colH, MirrorStrip rows, MirrorStrip cols)
                {
                    View = view; Grid = grid; Gx = gx; Gy = gy; Pw = pw; Ph = ph; Cl = cl; Ct = ct; CellsR = cellsR;
                    RowX = rowX; RowW = rowW; ColY = colY; ColH = colH; Rows = rows; Cols = cols;
                }
            }

            /// <summary>What a pane scrolls, and its clip - from its pair seed.</summary>
            private sealed class Pane
            {
                internal OverlayRect Clip;
                internal bool ScrollsX, ScrollsY, CutL, CutT;
                /// <summary>
                /// Bit 1 means the pane scrolls in x and bit 2 in y, so a pane scrolling both ways
                /// gives 3.
                /// </summary>
                internal int Axes => (ScrollsX ? 1 : 0) | (ScrollsY ? 2 : 0);
            }

            /// <summary>A pane's animations, and what is allowed to be replaced outright.</summary>
            private sealed class PaneVis
            {
                /// <summary>Which pane, by its clip - matched against the next placement before anything is replaced.</summary>
                internal required Pane P;
                internal nint Holder, Mover;

                /// <summary>This composition's bodies.</summary>
                internal readonly List<nint> Bodies = new List<nint>();

                /// <summary>Each drawn square and its uncut source.</summary>
                internal readonly Dictionary<nint, nint> Under = new Dictionary<nint, nint>();

                /// <summary>The copies shown, by the full field context they agree with.</summary>
                internal readonly Dictionary<string, List<nint>> Copies = new Dictionary<string, List<nint>>(StringComparer.Ordinal);

                /// <summary>
                /// The copies showing, by the captured slot holding each - one held wearer's context changing is
                /// replaced, not stacked behind its own copy.
                /// </summary>
                internal readonly Dictionary<string, List<nint>> Taken = new Dictionary<string, List<nint>>(StringComparer.Ordinal);
                /// <summary>
                /// GoLocked reads each pin's handle, left and top to build its y animation and x
                /// offset; the slot is not read there.
                /// </summary>
                internal readonly List<(string Slot, nint Pin, int Left, int Top)> Pins = new List<(string, nint, int, int)>();

                /// <summary>Copies the swapchain put where its reduce's own scale put them.</summary>
                internal readonly HashSet<nint> Sharp = new HashSet<nint>();
            }

            /// <summary>
            /// Holds a grid handle together with its pane size, all fixed at construction.
            /// </summary>
            private sealed class GridLayer
            {
                internal readonly nint Grid;
                internal readonly uint Handle;
                internal readonly double PaneW, PaneH;
                internal GridLayer(nint grid, uint handle, double paneW, double paneH)
                { Grid = grid; Handle = handle; PaneW = paneW; PaneH = paneH; }
            }

            private sealed class Timing
            {
                /// <summary>
                /// A ring of 2048 slots: _n counts every sample ever added, so after wrapping the
                /// slots hold the newest 2048.
                /// </summary>
                private readonly double[] _s = new double[2048];
                private int _n;
                internal void Add(double ms) { _s[_n % _s.Length] = ms; _n++; }
                /// <summary>
                /// Clear only zeroes the count; stale values are overwritten as new samples arrive.
                /// </summary>
                internal void Clear() { _n = 0; }
                internal string Describe(string what)
                {
                    int n = Math.Min(_n, _s.Length);
                    if (n == 0) return "";
                    double[] a = new double[n];
                    Array.Copy(_s, a, n);
                    Array.Sort(a);
                    // The percentile index is ceil(q*n)-1, clamped to the array; with n 10, p50 is
                    // the 5th smallest and p95 is the 10th, the max.
                    double At(double q) => a[Math.Max(0, Math.Min(n - 1, (int)Math.Ceiling(q * n) - 1))];
                    // The percentiles come from the stored window, while the count shown is _n,
                    // every sample ever added.
                    return FormattableString.Invariant($"{what} max {a[n - 1]:0.00} / p50 {At(.5):0.00} / p95 {At(.95):0.00} ms ({_n})");
                }
            }

            private sealed class Scores
            {
                private readonly float[] _s = new float[4096];
                private int _n;
                internal void Add(double v)
                {
                    // NaN and infinities are dropped and not counted; values are stored as float.
                    if (double.IsNaN(v) || double.IsInfinity(v)) return;
                    _s[_n % _s.Length] = (float)v;
                    _n++;
                }

                internal void Clear() { _n = 0; }
                internal int Count => _n;
                /// <summary>
                /// Copies the stored slots in slot order, which after wrapping is not arrival
                /// order.
                /// </summary>
                internal void Into(Scores o) { for (int i = 0, n = Math.Min(_n, _s.Length); i < n; i++) o.Add(_s[i]); }
                internal string Describe()
                {
                    int n = Math.Min(_n, _s.Length);
                    // An empty set describes as "-", where Timing gives an empty string.
                    if (n == 0) return "-";
                    float[] a = new float[n];
                    Array.Copy(_s, a, n);
                    Array.Sort(a);
                    float At(double q) => a[Math.Max(0, Math.Min(n - 1, (int)Math.Ceiling(q * n) - 1))];
                    return FormattableString.Invariant($"p50 {At(.5):0.##} p95 {At(.95):0.##} max {a[n - 1]:0.##} (n {_n})");
                }
            }

            private sealed class EngageStats
            {
                internal readonly string Held;
                internal readonly string ArmVp;
                internal readonly double ArmW, ArmH;
                internal readonly uint SeedHandle;
                internal long StartQpc, ShiftQpc;
                internal int Frames, Run, Longest, Reseeds, Dirty, Probes;
                internal int LabelPrimary, LabelOther;
                internal int WidthDrawn, WidthNotOwn, WidthUnexplained;
                internal bool ZlWidth;
                internal bool AfterReseed;
                internal uint Handle;
                internal bool RowBegun, RowOn;
                internal int RowDrawn, RowNone, RowAmbiguous, RowRefuted, RowNoColumn, RowUnknown;
                internal double RowMs;
                internal string ShiftDetail = "";
                internal string RowOff = "";

                internal EngageStats(EtwPlacement seed, string held)
                {
                    Held = held;
                    // The seed's shape is parsed with SeedShape: group 1 gives the handle, groups
                    // 2 and 3 the width and height. Without a match these become "?", 0 and NaN.
                    Match m = Regex.Match(seed.Shape, SeedShape);
                    ArmVp = m.Success ? m.Groups[2].Value + "x" + m.Groups[3].Value : "?";
                    SeedHandle = m.Success ? uint.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) : 0;
                    ArmW = m.Success ? double.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) : double.NaN;
                    ArmH = m.Success ? double.Parse(m.Groups[3].Value, CultureInfo.InvariantCulture) : double.NaN;
                }
            }

            /// <summary>
            /// Holds one engagement's arming, seed, stats, reference and zero-lag state; GoLocked
            /// and StopLocked act only while it is _eng.
            /// </summary>
            private sealed class Engagement
            {
                internal readonly Arming Arm;
                internal readonly EtwPlacement Seed;
                internal readonly EngageStats Stats;
                internal double Sx, Sy, Sh;
                internal long LastChange;
                internal bool OverShown;
                internal bool RefOk;
                internal double RefSy, RefSx;
                internal double RefHRows, RefHCols;
                internal bool RefFreshY, RefFreshX;
                internal long RefLabLo, RefLabHi;
                internal bool LastPlacedByRecord;
                internal uint PlacedHandle;
                internal long PlacedEtwQpc;
                internal int CopyPics, CopyDots, CopyPins;
                internal double SplitWait, SplitSeed, SplitStrips, SplitCopies, SplitDraw, SplitPlace, SplitCommit, SplitAfter, SplitFlush;
                internal nint Live;
                /// <summary>
                /// volatile, so a read on any thread sees the latest write.
                /// </summary>
                internal volatile ZeroLag Zl;
                internal long ZlGen;
                /// <summary>
                /// Starts at long.MaxValue.
                /// </summary>
                internal long SwapDone = long.MaxValue;

                internal Engagement(Arming arm, EtwPlacement seed, string held)
                {
                    Arm = arm;
                    Seed = seed;
                    Stats = new EngageStats(seed, held);
                }
            }

            private sealed class MirrorWindow : NativeWindow
            {
                private const int WM_NCHITTEST = 0x84, WM_MOUSEACTIVATE = 0x21, HTTRANSPARENT = -1, MA_NOACTIVATE = 3;

                internal nint Owner;

                internal static MirrorWindow Create(nint owner)
                {
                    var w = new MirrorWindow { Owner = owner };
                    // The thread's DPI setting is switched only around CreateHandle and restored
                    // in finally, even when creation throws.
                    nint dpi = OverlayGeometry.Native.SetThreadDpiPmV2();
                    try
                    {
                        w.CreateHandle(new CreateParams
                        {
                            Caption = "", Parent = owner, X = 0, Y = 0, Width = 1, Height = 1,
                            Style = unchecked((int)0x80000000),   // WS_POPUP
                            ExStyle = 0x082800A0                  // WS_EX_NOACTIVATE | WS_EX_NOREDIRECTIONBITMAP | WS_EX_LAYERED | WS_EX_TOOLWINDOW | WS_EX_TRANSPARENT
                        });
                    }
                    catch (Exception e)
                    {
                        Log.Error("Scroll mirror: the window could not be made", e);
                        return null;
                    }
                    finally
                    {
                        OverlayGeometry.Native.RestoreThreadDpi(dpi);
                    }
                    // Returns null both on an exception and on a zero handle, so callers only need
                    // a null check.
                    return w.Handle == IntPtr.Zero ? null : w;
                }

                protected override void WndProc(ref Message m)
                {
                    // HTTRANSPARENT sends hit tests to the windows beneath, and MA_NOACTIVATE
                    // keeps a click from activating the window.
                    if (m.Msg == WM_NCHITTEST) { m.Result = new IntPtr(HTTRANSPARENT); return; }
                    if (m.Msg == WM_MOUSEACTIVATE) { m.Result = new IntPtr(MA_NOACTIVATE); return; }
                    base.WndProc(ref m);
                }
            }

            private sealed class Sink : IZeroLagSink
            {
                private readonly Engagement _engage;
                internal volatile ZeroLag Owner;

                internal Sink(Engagement engage) { _engage = engage; }

                /// <summary>
                /// Takes DCompLayer.Gate and draws only for the engagement it was made for; once
                /// another engagement is current, the plan is reported as dropped.
                /// </summary>
                public void Go(ZeroLag.Plan plan)
                {
                    try
                    {
                        lock (DCompLayer.Gate)
                        {
                            if (ReferenceEquals(_eng, _engage)) GoLocked(_engage, plan);
                            else Owner?.Dropped(plan);
                        }
                    }
                    catch (Exception e)
                    {
                        // The catch runs after the lock is released, so Stop can take the gate
                        // again; anything it throws is swallowed so the error path cannot itself
                        // throw.
                        Log.Error("Scroll mirror: a zero-lag glide could not be drawn", e);
                        try
                        {
                            Stop(long.MaxValue, "the plan threw");
                            Owner?.Dropped(plan);
                        }
                        catch { }
                    }
                }

                /// <summary>
                /// Stops only while its own engagement is current; errors are logged, not rethrown.
                /// </summary>
                public void Stop(long gen, string why)
                {
                    try
                    {
                        lock (DCompLayer.Gate)
                        {
                            if (ReferenceEquals(_eng, _engage)) StopLocked(_engage, gen, why);
                        }
                    }
                    catch (Exception e)
                    {
                        Log.Error("Scroll mirror: showing the mirror again failed", e);
                    }
                }
            }

            /// <summary>
            /// Keeps distinct header heights within half a pixel: 24.0 and then 24.3 keeps one,
            /// while 24.6 is added.
            /// </summary>
            internal static void NoteHeader(double h) { foreach (double q in Hs) if (Math.Abs(q - h) < .5) return; Hs.Add(h); }
            /// <summary>
            /// True when fc is false and both qd and rl are at most lim; ow is not weighed.
            /// </summary>
            internal static bool Fits((double ow, double qd, double rl, bool fc) c, double lim) => !c.fc && c.qd <= lim && c.rl <= lim;
            /// <summary>
            /// Drops the fifth element, bw, to give the tuple shape that Fits takes.
            /// </summary>
            internal static (double ow, double qd, double rl, bool fc) ToSettle((double ow, double qd, double rl, bool fc, double bw) t) => (t.ow, t.qd, t.rl, t.fc);
            /// <summary>
            /// Skips a place within half a pixel of one already held on both x and y, keeping the
            /// first one's width.
            /// </summary>
            internal static void AddRowPlace(double x, double y, double w) { foreach ((double qx, double qy, _) in RowPlaces) if (Math.Abs(qy - y) < .5 && Math.Abs(qx - x) < .5) return; RowPlaces.Add((x, y, w)); }
        }
    }
}
