/*
 * Builds the Trace Lines scene for each settled selection and shows it, then shows that same
 * stored scene again for two later events: the rest timer and pointer hovers. Build times the far
 * reader, runs the staged builder in Make, drops the scene if the settle went stale, and otherwise
 * stores it in Last with its LastSeq. It then publishes reference marks, reports the summary, arms
 * the rest timer, registers label hit targets and arms the hover. Rest and OnHoverPosted reuse
 * Last, Last's high-contrast flag (_hc) and _focus, and show only while the host's FrameSeq equals
 * LastSeq. A hover that finds an older picture is owed, and ArmHover replays it at the next build.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    // The Trace Lines overlay: lines run from each precedent into the selected cell and on to
    // its dependents. The frame is the kit's; this overlay builds its scene on each settle,
    // brings the dots to rest once, dims the other lines on a pointer hover and registers the
    // jump, peek and reveal targets over its labels.
    internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
    {
        private static string _focus;            // the pointed-at line's key, or null
        private static bool _restedNow;          // Rest() has run for the drawn scene
        private static Control _hoverPoster;     // the control the hover's show is marshalled through
        private static bool _hoverPosted;        // one hop at a time
        private static bool _hoverDeferred;      // a move that found the picture stale, owed at the settle
        /// <summary>
        /// Counts hover deferrals this session; it is used only in the deferral log message.
        /// </summary>
        private static int _hoverDeferrals;

        internal const int Cap = 12;
        internal const int OffCap = 30;
        internal const int CmpCap = 6;
        internal const int MarkCap = 250;
        internal const int BlockAt = 100;
        internal const int VisibleLineMax = 250;
        private const float StubLength = 28f;
        private const float StubText = 11f;
        internal const int BadgeCap = 4;
        private const float DotRadius = 3.25f;
        private const float DotSpeed = 70f;
        private const string SlotName = "lines";
        private const int SlotZ = 10;
        /// <summary>
        /// Set on the first build that gets past the stale check, so the animation settings are
        /// logged once per session.
        /// </summary>
        private static bool _loggedAnim;
        /// <summary>
        /// The high-contrast flag of the last shown build, reused by the rest and hover shows,
        /// which have no context of their own.
        /// </summary>
        private static bool _hc;
        /// <summary>
        /// Counts geometry log lines: the first 20 builds that placed or missed cells are logged in
        /// full, and after that only rated lines for builds with unplaced cells.
        /// </summary>
        private static int _geoLogged;
        private const float MarchDash = 7f;
        private const float MarchGap = 5f;
        private const int MarchBudget = 900;

        /// <summary>
        /// The hover key of a curve: a numbered reference line (Order above 0) is keyed "ref" plus
        /// its number, so Order 3 gives "ref3", and any other curve by its What. Curves sharing a
        /// What share one key and are lit or dimmed together.
        /// </summary>
        private static string KeyOf(Curve c)
        {
            if (c.Order <= 0)
            {
                return c.What;
            }

            return "ref" + c.Order;
        }

        /// <summary>
        /// Runs on every build. It clears the focus and the rested flag because the new scene
        /// starts over. The deferred flag is read before it is cleared, so a move owed from an
        /// older settle is replayed once, after the hook is back.
        /// </summary>
        private static void ArmHover(Scene scene)
        {
            _focus = null;
            _restedNow = false;
            var wasDeferred = _hoverDeferred;
            _hoverDeferred = false;
            // Dim-on-hover off, or fewer than two lines: no hook.
            if (!scene.Style.DimOnHover || scene.Curves.Count < 2)
            {
                HoverHook.Remove();
                return;
            }
            PointF p;
            // The first focus comes from where the cursor is now, so the build's first show
            // already dims the other lines if the pointer rests on one.
            _focus = OverlayHost.CursorInGrid(out p) ? HitLine(scene, p) : null;
            if (_hoverPoster == null)
            {
                // A control that is never shown; reading Handle forces its window to exist so
                // BeginInvoke has a queue to post to. It is made once and kept.
                _hoverPoster = new Control();
                _ = _hoverPoster.Handle;
            }
            HoverHook.Install();
            if (wasDeferred)
            {
                // The owed move goes through the normal post, so it is checked against this
                // settle's picture.
                OnHoverMove();
            }
        }

        private static void DisarmHover()
        {
            // The hook is removed before the focus is cleared; the next build's ArmHover decides
            // again whether to install it.
            HoverHook.Remove();
            _focus = null;
        }

        // Marshalled, like Rest: the hook's callback never draws.
        private static void OnHoverMove()
        {
            // While one posted call is pending, further moves are dropped. The posted call reads
            // the cursor afresh, so the latest position still wins.
            if (_hoverPosted || _hoverPoster == null || Last == null)
            {
                return;
            }
            _hoverPosted = true;
            try
            {
                // Queues OnHoverPosted on the poster control's thread; the hook callback itself
                // only sets the flag and posts.
                _hoverPoster.BeginInvoke(HoverPosted);
            }
            catch (Exception e)
            {
                // The flag is cleared on a failed post so the next move can try again; the failure
                // goes to the host's hook-fault report.
                _hoverPosted = false;
                OverlayHost.HookFault(OverlayHost.HookSite.HoverHook, e);
            }
        }

        private static void OnHoverPosted()
        {
            // Cleared first, so a move that arrives while this call works can post again.
            _hoverPosted = false;
            try
            {
                var sc = Last;
                if (sc == null || !TraceFollow.IsOn(TraceWay.TraceLines))
                {
                    return;
                }
                // The picture must be current: a move against an older settle is owed at the next one.
                if (!OverlayHost.FrameCurrent(out var notNow) || OverlayHost.FrameSeq != LastSeq)
                {
                    _hoverDeferred = true;
                    // Each deferral bumps the session count shown in the rated log; the owed move
                    // is replayed by ArmHover.
                    var n = ++_hoverDeferrals;
                    OverlayHost.LogRated("tl-hover-deferred", k =>
                        "Trace Lines: a pointer move waits for the settle - " + (notNow.Length > 0
                            ? notNow
                            : "the picture is from an older settle")
                        + " (#" + k + ", " + n + " this session)");
                    return;
                }
                var now = OverlayHost.CursorInGrid(out var p) ? HitLine(sc, p) : null;
                // No change of line, including null to null, means nothing is shown again.
                if (now == _focus)
                {
                    return;
                }
                _focus = now;
                // Passes the rest state: after Rest has run, or for a scene that never animates,
                // the dots stay still while the dimming changes.
                var sceneKit = ToKit(sc, _hc, _restedNow || !sc.Animate, _focus);
                BehindKits(sceneKit, sc, _hc);
                var err = OverlayHost.Show(SlotName, SlotZ, sceneKit);
                if (err.Length > 0)
                {
                    Log.Info($"Trace Lines: the pointed-at line could not be shown - {err}");
                }
            }
            catch (Exception e)
            {
                Log.Error("Trace Lines: dimming the other lines failed", e);
            }
        }

        /// <summary>
        /// Returns the key of the line nearest the point within a tolerance of 6 pixels scaled by
        /// Ui. Squared distances are compared, and best starts at the squared tolerance, so only
        /// samples inside it can win; with Ui 1.5 the tolerance is 9 and best starts at 81.
        /// </summary>
        private static string HitLine(Scene sc, PointF p)
        {
            var tol = 6f * sc.Ui;                      // a few pixels of tolerance
            var best = tol * tol;
            string bestWhat = null;
            foreach (var curve in sc.Curves)
            {
                // Faded lines and zero-length lines cannot be pointed at.
                if (curve.Faded || curve.Length <= 0)
                {
                    continue;
                }

                var box = curve.Path.Bounds();          // cheap reject before the walk
                if (p.X < box.Left - tol || p.X > box.Right + tol || p.Y < box.Top - tol || p.Y > box.Bottom + tol)
                {
                    continue;
                }

                // Samples are spaced about 3*Ui pixels apart, clamped to 2..400 steps. With Ui 1,
                // a length of 300 gives 100 steps (101 samples), 5 gives 1 and is raised to 2, and
                // 3000 gives 1000 and is cut to 400.
                var steps = Math.Max(2, Math.Min(400, (int)(curve.Length / (3f * sc.Ui))));
                for (var i = 0; i <= steps; i++)
                {
                    var q = curve.Path.At(curve.Path.AtLength(curve.Length * i / steps));
                    var d = (q.X - p.X) * (q.X - p.X) + (q.Y - p.Y) * (q.Y - p.Y);
                    if (d < best)
                    {
                        best = d;
                        bestWhat = KeyOf(curve);
                    }
                }
            }
            // Nothing near a line: a pointer inside an incoming line's box picks that line.
            if (bestWhat != null)
            {
                return bestWhat;
            }

            // The fallback takes the first incoming curve, in Curves order, whose RectA box holds
            // the point; the line-distance pass above always wins over it.
            foreach (var curve in sc.Curves)
            {
                if (curve.Faded || curve.Flow != FlowDir.In || !(curve.RectA is { } rectA) || !rectA.Contains(p))
                {
                    continue;
                }

                return KeyOf(curve);
            }

            return null;
        }

        // The numbered reference badges' boxes, by slot, for the kit's reference marks.
        private static List<(RectangleF, int)> RefMarks(Scene sc)
        {
            // Three sources feed the marks: beside markers' bubbles, numbered incoming curves'
            // source points unless that end is cut, and every numbered incoming curve's RectA box.
            // Each entry needs a slot of 0 or more.
            var marks = new List<(RectangleF, int)>();
            var half = 8f * sc.Ui;                     // the badge's half-size
            void At(PointF c, int slot)
            {
                // A square of 16*Ui centred on the point: with Ui 1 and centre (100,50) the box is
                // (92,42) sized 16 by 16.
                marks.Add((new RectangleF(c.X - half, c.Y - half, 2 * half, 2 * half), slot));
            }
            foreach (var mk in sc.Beside)
            {
                if (mk.Order > 0 && mk.Slot >= 0 && mk.Flow == FlowDir.In)
                {
                    At(mk.Bubble, mk.Slot);
                }
            }

            foreach (var l in sc.Curves)
            {
                if (l.Order > 0 && l.Slot >= 0 && l.Flow == FlowDir.In && !l.CutA)
                {
                    At(l.SourceAt, l.Slot);
                }
            }

            foreach (var s in sc.Curves)
            {
                if (s.Order <= 0 || s.Slot < 0 || s.Flow != FlowDir.In || s.RectA is not { } cap)
                {
                    continue;
                }

                marks.Add((cap, s.Slot));
            }

            return marks;
        }

        internal static int BranchAbstentions { get; private set; }

        public TraceWay Way => TraceWay.TraceLines;
        public string Name => SlotName;
        public int Z => SlotZ;
        /// <summary>
        /// False when the ribbon has both Precedents and Dependents unticked.
        /// </summary>
        public bool WantsTrace => !TraceShow.Current.NoCells;

        public string OnSwitchedOn()
        {
            return "cymelor: Trace Lines on - lines run from each precedent into the selected cell, dots flowing in, and on to its dependents, dots flowing out. It follows the selection, never moves it, and writes nothing.";
        }
        public OverlayScene Build(OverlayContext ctx)
        {
            var s = ctx.Settled;
            // An abstaining settle clears this overlay's hit targets and logs its reason once
            // through NoDraw. Last is left as it was.
            if (s.Abstain != null)
            {
                OverlayHitTargets.Clear(Name);
                NoDraw(s.Address + ": abstained - " + s.Abstain);
                ctx.Empty("the settle abstained");
                return null;
            }
            var sw = Stopwatch.StartNew();
            GridFrame frame = ctx.Frame;

            // The far reader is timed here only when this build is the one that made it.
            var farMadeHere = !ctx.FarMade;
            // The timestamp is taken before ctx.Far is read, because when FarMade was false that
            // read is what makes the reader, and its cost is what gets clocked.
            var tmAt = Stopwatch.GetTimestamp();
            var far = ctx.Far;
            if (farMadeHere)
            {
                ctx.Clock.Add("lines.far-make", TraceFollow.MsSince(tmAt), far.Spans, "");
            }
            // Snapshots before the build so the placed and unplaced deltas and LastGeoMs count
            // only this build. farMs is 0 when the reader was made here, so its whole time counts;
            // otherwise an earlier 12 ms against a later 20 ms leaves 8.
            var rr0 = far.RunPlaced;
            var un0 = far.Unplaced;
            double farMs = farMadeHere ? 0 : far.Ms;
            var t0 = Stopwatch.GetTimestamp();
            try
            {
                // A failed far-geometry check is logged and the build goes on without it.
                ctx.WitnessFar();
            }
            catch (Exception fe)
            {
                Log.Info($"Trace Lines: the far-geometry check failed ({fe.GetType().Name}: {fe.Message})");
            }
            var ts = TraceFollow.MsSince(t0);
            // The witness is clocked only when it made verifying COM calls or took at least 1 ms.
            if (far.VerifyCom > 0 || ts >= 1.0)
            {
                ctx.Clock.Add("lines.witness", ts, far.VerifyCom, "");
            }

            double evalMs = 0;
            var evalItems = 0;
            var evalCalls = 0;
            var settled = s;
            var active = ctx.Active;
            var clientR = ctx.Client;
            var unit = ctx.ZoomPx(1f);
            var sceneAnim = ctx.Animate;
            // Two placement paths: place goes through the context, and flat places straight from
            // the frame's geometry.
            Func<int, int, Placement> placeDelegate = (r, c) => ctx.Place(r, c);
            var panesList = frame.Panes;
            Func<int, int, Placement> flatDelegate = (r, c) => OverlayGeometry.Place(frame, r, c);
            // The card body is only read for an off-screen target; otherwise no card is passed.
            var cardNullable = ctx.Active.Kind != PlaceKind.OffScreen ? (RectangleF?)null : ctx.CardBody();
            var render = Make(settled, active, clientR, unit, sceneAnim, placeDelegate, panesList, flatDelegate, cardNullable,
                items =>
                {
                    var tCmp = Stopwatch.GetTimestamp();
                    try
                    {
                        return CheckConditions(s, items);
                    }
                    finally
                    {
                        evalMs += TraceFollow.MsSince(tCmp);
                        evalItems += items.Count;
                        evalCalls++;
                    }
                }, far, frame.IsFrozen, frame.Ws, ctx.Clock);
            if (evalCalls > 0)
            {
                ctx.Clock.Add("lines.eval", evalMs, evalCalls, $"{evalItems} item(s); a repeat answer is cached");
            }
            if (render.MergeReads > 0 || render.MergeUnread > 0)
            {
                ctx.Clock.Add("lines.merges", render.MergeMs, render.MergeReads, render.MergeUnread > 0 ? $"{render.MergeUnread} cell(s) past the cap" : "");
            }

            // Measured before the stale check, so the build time and geometry summary stay set
            // even when the scene is dropped.
            LastBuildMs = sw.Elapsed.TotalMilliseconds;
            LastGeo = far.Summary();
            LastGeoMs = far.Ms - farMs;
            var rr1 = far.RunPlaced - rr0;
            var un1 = far.Unplaced - un0;
            // The sheet origin: the main pane's origin minus its anchor, scaled.
            if (frame.Panes.Count > 0)
            {
                var pw = frame.Main;
                // Example: OriginX 40, AnchorL 100 and Scale 1.25 give 40 - 125 = -85. Describe
                // subtracts this origin to print sheet-relative points.
                render.SheetOrigin = new PointF(
                    (float)(pw.OriginX - pw.AnchorL * frame.Scale),
                    (float)(pw.OriginY - pw.AnchorT * frame.Scale));
            }

            // Geometry is logged only when this build placed or failed to place cells through the
            // far reader.
            if (rr1 + un1 > 0)
            {
                if (_geoLogged++ < 20)
                {
                    Log.Info($"Trace Lines: {s.Address} {LastGeo} (build {LastBuildMs:F1} ms)");
                }
                else if (un1 > 0)
                {
                    OverlayHost.LogRated("tl-geo|" + frame.Sheet,
                        k => $"Trace Lines: {s.Address} {LastGeo} (#{k}; build {LastBuildMs:F1} ms)");
                }
            }

            // A scene built for a settle that has gone stale is abandoned whole: nothing shown,
            // nothing published; the next settle builds the right one.
            if (!s.IsCurrent)
            {
                OverlayHitTargets.Clear(Name);
                Last = null;
                NoDraw(s.Address + ": scene built but the settle is stale (" + s.StaleWhy + ") - not shown");
                ctx.Empty("the settle went stale before the scene was shown");
                return null;
            }

            // Latched once, so a session's log shows which animation knobs were in force.
            if (!_loggedAnim)
            {
                _loggedAnim = true;
                var anim = Settings.Current;
                Log.Info($"Trace Lines: effective animation - restSeconds={anim.TraceLinesRestSeconds} (0 = never rest), fps={anim.TraceLinesFps}, dotsPerLine={anim.TraceLinesDotsPerLine}, animate={ctx.Animate}");
            }

            // Last, LastSeq and _hc are set together here, before any timer or hover can read
            // them, and both Rest and OnHoverPosted compare LastSeq with the host's FrameSeq.
            Last = render;
            LastSeq = s.Seq;
            OverlayRefMarks.Publish(s.Seq, RefMarks(render));
            _hc = ctx.HighContrast;

            TraceFollow.Say(
                $"cymelor: {render.Sentence}",
                wrote: false, kind: TraceFollow.Part.Summary);
            // A lost back-jump note is reported as a problem only when it has text.
            var backLost = GridJump.BackNote();
            if (backLost is { Length: > 0 })
            {
                TraceFollow.Say("cymelor: " + backLost, wrote: false, kind: TraceFollow.Part.Problem);
            }

            if (render.Caveat.Length > 0)
            {
                TraceFollow.Say($"cymelor: Trace Lines [{s.Address}]: {render.Caveat}",
                    wrote: false, kind: TraceFollow.Part.Problem);
            }

            // Stops any earlier rest countdown and starts one for this scene. ArmHover afterwards
            // clears _restedNow, so the first frame is the moving one.
            ArmRest(render);

            // Sets scene.Jumps, which Describe reports.
            RegisterJumps(render, frame, s.Sheet, s.BookName);
            // Must run before the kit is made: it sets _focus from the cursor, and the first show
            // uses it.
            ArmHover(render);
            // The ribbon says no: said, not silently lost.
            if (s.Show.NoCells)
            {
                ctx.Empty("Precedents and Dependents are both unticked on the ribbon");
            }
            // The build's own show treats only a non-animating scene as at rest; the dots move
            // until Rest runs.
            var sceneKit = ToKit(render, ctx.HighContrast, !render.Animate, _focus);
            BehindKits(sceneKit, render, ctx.HighContrast);
            if (sceneKit.IsEmpty)
            {
                // When the ribbon unticked both directions that reason was already given above, so
                // the generic empty reason is not added.
                if (!s.Show.NoCells)
                {
                    ctx.Empty("no lines to draw; the status line says why");
                }
            }
            OverlayRefMarks.PublishBoxed(ctx, render.Boxed);

            return sceneKit;
        }

        // Switched off: the rest timer, the hit targets and the hover go.
        public void Off()
        {
            _rest?.Stop();
            OverlayHitTargets.Clear(Name);
            DisarmHover();
        }

        // Every label with a cell is a jump target, with a peek a peek target, with hidden
        // cells a reveal target; each target is the label's own rectangle.
        private void RegisterJumps(Scene scene, GridFrame frame, string sheet, string book)
        {
            var raw = new List<(string, OverlayRect, Action, Action)>();
            foreach (var lab in scene.Labels)
            {
                if (lab.Jump is not { } dest)
                {
                    continue;
                }

                var b = lab.Bounds;
                // Bounds are rounded outward so the whole fractional label is hit: Left 10.4 and
                // Right 30.2 become 10 and 31.
                var r = new OverlayRect((int)Math.Floor(b.Left), (int)Math.Floor(b.Top), (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom));
                // The target id carries the sheet and destination; the second action is left
                // empty.
                raw.Add(("jump:" + sheet + "!" + dest, r,
                    () => Jump(sheet, dest, book),
                    () => { }));
            }

            foreach (var lab in scene.Labels)
            {
                if (lab.Peek is not { } peek)
                {
                    continue;
                }

                var b = lab.Bounds;
                var rect = new OverlayRect((int)Math.Floor(b.Left), (int)Math.Floor(b.Top), (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom));
                // The rounded rectangle is captured so the peek opens at the label it came from.
                raw.Add(("peek:" + peek.Describe(), rect,
                    () => PeekView.Open(peek, rect),
                    () => { }));
            }

            foreach (var lab in scene.Labels)
            {
                if (lab.Reveal is not { } hidden)
                {
                    continue;
                }

                var b = lab.Bounds;
                var rect = new OverlayRect((int)Math.Floor(b.Left), (int)Math.Floor(b.Top), (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom));
                raw.Add(("reveal:" + sheet + "!" + hidden, rect,
                    () => Reveal(sheet, hidden, book),
                    () => { }));
            }

            // Counts targets of all three kinds, so a label with both a jump and a peek counts
            // twice.
            scene.Jumps = raw.Count;
            OverlayHitTargets.Set(Name, frame, raw);
        }

        /// <summary>
        /// Used by Reveal below: when set it is called instead of the grid jump.
        /// </summary>
        internal static Action<string, string, string> RevealHidden { get; set; }   // when set, takes the reveal over

        /// <summary>
        /// Runs from a hit-target click. A refusal is logged as info and an exception as an error;
        /// nothing is thrown back to the caller.
        /// </summary>
        private static void Reveal(string sheet, string cells, string book)
        {
            try
            {
                var test = RevealHidden;
                if (test != null)
                {
                    test(sheet, cells, book);
                    return;
                }

                if (!GridJump.To(sheet, cells, book))
                {
                    Log.Info($"Trace Lines: the jump to hidden {sheet}!{cells} was refused");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Trace Lines: going to hidden {sheet}!{cells} failed", e);
            }
        }

        /// <summary>
        /// Same handling as Reveal without the override: a refused jump is logged, and an exception
        /// is caught and logged.
        /// </summary>
        private static void Jump(string sheet, string cell, string book)
        {
            try
            {
                if (!GridJump.To(sheet, cell, book))
                {
                    Log.Info($"Trace Lines: the jump to {sheet}!{cell} was refused");
                }
            }
            catch (Exception e)
            {
                Log.Error($"Trace Lines: the jump to {sheet}!{cell} failed", e);
            }
        }

        // The conditions' answers, evaluated in one batch for the settle's workbook.
        private static string[] CheckConditions(TraceFollow.Settled s, IReadOnlyList<Evaluator.EvalItem> items)
        {
            // Without the workbook every item gets the same refusal, and the answer keeps the
            // items' count and order.
            if (s.Book == null)
            {
                return items.Select(_ => Evaluator.Refused("the workbook this cell is in could not be held")).ToArray();
            }

            // A repeat of the same items for the same settle is answered from the cache.
            var key = $"{s.Seq}\u0001{s.BookName}\u0001{string.Join("\u0002", items.Select(i => i.Token))}";
            // A stale settle skips the cache and goes to the evaluator.
            if (s.IsCurrent && _evalCache.TryGetValue(key, out var hit))
            {
                return hit;
            }

            // The settle's currency is passed as a callback alongside the items and the workbook.
            var com = Evaluator.EvaluateBatch((Excel.Application)ExcelDnaUtil.Application, items, null, () => s.IsCurrent, s.Book);
            // Only a non-null answer for a still-current settle is stored. The cache is emptied
            // whole once it holds 8 entries, so it never holds more than 8.
            if (com != null && s.IsCurrent)
            {
                if (_evalCache.Count >= 8)
                {
                    _evalCache.Clear();
                }

                _evalCache[key] = com;
            }

            return com;
        }

        // The last reason logged, so a repeat is not logged again.
        private static string _lastNoDraw;

        private static void NoDraw(string why)
        {
            // Only a change of reason is logged: the sequence A, A, B, A logs A, B, A.
            if (_lastNoDraw == why)
            {
                return;
            }

            _lastNoDraw = why;
            Log.Info("Trace Lines: nothing drawn - " + why);
        }

        // The at-rest frame: some seconds after the picture is shown the dots are brought to
        // rest - one show of the same scene, not a build. A new settle re-arms it.
        private static System.Windows.Forms.Timer _rest;

        /// <summary>
        /// The seconds are clamped to 0..600, so 900 becomes 600 and -5 becomes 0, which turns the
        /// rest off. Nothing is armed for a still scene or one with no curves or rungs.
        /// </summary>
        private void ArmRest(Scene scene)
        {
            // Stopping first makes each new settle restart the countdown.
            _rest?.Stop();
            var sec = Math.Max(0, Math.Min(600, Settings.Current.TraceLinesRestSeconds));
            if (sec == 0 || !scene.Animate || scene.Curves.Count + scene.Rungs.Count == 0)
            {
                return;
            }

            if (_rest == null)
            {
                // Made once with one Tick handler. A WinForms timer ticks on the UI thread, so
                // Rest may show directly.
                _rest = new System.Windows.Forms.Timer();
                _rest.Tick += delegate { Rest(); };
            }
            // Example: 8 seconds gives an interval of 8000 ms.
            _rest.Interval = sec * 1000;
            _rest.Start();
        }

        private void Rest()
        {
            // Stopping on the first tick makes the timer fire once per arming.
            _rest?.Stop();
            try
            {
                var sc = Last;
                if (sc == null || !TraceFollow.IsOn(Way))
                {
                    return;
                }

                // Only while the surface shows the settle this scene was built for.
                if (!OverlayHost.FrameCurrent(out var notNow) || OverlayHost.FrameSeq != LastSeq)
                {
                    OverlayHost.LogRated("tl-rest-deferred", k =>
                        "Trace Lines: the dots' rest waits for the next settle, which re-arms it - " + (notNow.Length > 0
                            ? notNow
                            : "the picture is from an older settle") + $" (#{k})");
                    return;
                }

                // Set before the show so later hover shows keep the dots still.
                _restedNow = true;
                var sceneKit = ToKit(sc, _hc, true, _focus);
                BehindKits(sceneKit, sc, _hc);
                var err = OverlayHost.Show(Name, Z, sceneKit);
                if (err.Length > 0)
                {
                    Log.Info($"Trace Lines: dots not brought to rest - {err}");
                }
            }
            catch (Exception e)
            {
                Log.Error("Trace Lines: bringing the dots to rest failed", e);
            }
        }

        internal static Scene Make(
            TraceFollow.Settled s, Placement target, OverlayRect client, float ui, bool animate,
            Func<int, int, Placement> place, IReadOnlyList<PaneGeom> panes, Func<int, int, Placement> flat = null,
            RectangleF? card = null, Func<IReadOnlyList<Evaluator.EvalItem>, string[]> evaluate = null, OffGridReader theo = null,
            bool frozen = false, Excel.Worksheet ws = null, BuildClock clock = null)
        {
            // Each stage is timed on the build's clock when there is one.
            void Step(string name, Action run)
            {
                var sp = Stopwatch.GetTimestamp();
                run();
                clock?.Add(name, TraceFollow.MsSince(sp));
            }

            // A visible target with a rectangle is anchored at its centre; any other target at its
            // placement point.
            var anchor = target.Kind == PlaceKind.Visible && !target.Rect.IsEmpty
                ? new PointF(target.Rect.CX, target.Rect.CY)
                : new PointF(target.X, target.Y);
            var scene = new Scene
            {
                Target = anchor,
                TargetEdge = anchor,
                TargetKind = target.Kind,
                TargetDRow = target.DRow,
                TargetDCol = target.DCol,
                TargetRect = target.Kind == PlaceKind.Visible ? target.Clipped : default,
                TargetWhole = target.Kind == PlaceKind.Visible
                    ? (target.Rect.IsEmpty ? target.Clipped : target.Rect)
                    : default,
                Client = client,
                Ui = ui,
                Animate = animate,
            };
            var b = new Builder(s, client, scene, ui, place, panes)
            {
                Flat = flat ?? place,
                Card = card,
                Evaluate = evaluate,
                Theo = theo,
                Frozen = frozen,
                Ws = ws,
            };
            // The stages share the builder's state and run in this fixed order: target, plan,
            // precedents, dependents, conditions and finish.
            Step("lines.target", b.InitTarget);
            Step("lines.plan", b.Plan);
            Step("lines.prec", b.Precedents);
            Step("lines.dep", b.Dependents);
            Step("lines.cond", b.Conditions);
            Step("lines.finish", b.Finish);
            return scene;
        }

        // The last scene shown, for Describe().
        internal static Scene Last { get; private set; }
        /// <summary>
        /// The settle number Last was built for, matched against the host's frame number before a
        /// rest or hover show.
        /// </summary>
        internal static int LastSeq { get; private set; }
        internal static double LastBuildMs { get; private set; }

        // The far reader's time in the last build.
        internal static double LastGeoMs { get; private set; }

        /// <summary>
        /// A single-line dump of the last scene. Positions marked _sheet subtract SheetOrigin to
        /// give sheet-relative coordinates, and other points stay in client pixels.
        /// </summary>
        internal static string Describe()
        {
            var sc = Last;
            if (sc == null)
            {
                return "scene=none";
            }

            var sb = new StringBuilder();
            sb.Append($"seq={LastSeq} build_ms={LastBuildMs:F2} animate={sc.Animate} ui={sc.Ui:F2} target=({sc.Target.X:F1},{sc.Target.Y:F1}) ");
            sb.Append($"target_kind={sc.TargetKind} target_rect=[{sc.TargetRect}] client=[{sc.Client}] shown=[{sc.Shown}] bleed=[{sc.BleedTo}] full=[{sc.FullTo}] flow_band=[{sc.FlowBand}] elastic={sc.Elastic} geo=[{LastGeo}] sheet_origin=({sc.SheetOrigin.X:F1},{sc.SheetOrigin.Y:F1}) curves={sc.Curves.Count} boxes={sc.Boxes.Count} labels={sc.Labels.Count} stubs={sc.Stubs.Count}");
            var originX = sc.SheetOrigin.X;
            var originY = sc.SheetOrigin.Y;
            foreach (var c in sc.Curves)
            {
                sb.Append($" | {c.What} {c.Flow} {c.Tag} argb={c.Colour.ToArgb():X8} a=({c.Path.P0.X:F1},{c.Path.P0.Y:F1}) b=({c.Path.P3.X:F1},{c.Path.P3.Y:F1}) dots={c.Dots} c1=({c.Path.Pieces[0].P1.X:F1},{c.Path.Pieces[0].P1.Y:F1}) c2=({c.Path.Pieces[0].P2.X:F1},{c.Path.Pieces[0].P2.Y:F1}) pieces={c.Path.Count}" +
                          $" full_a_sheet=({c.Full.P0.X - originX:F1},{c.Full.P0.Y - originY:F1}) full_b_sheet=({c.Full.P3.X - originX:F1},{c.Full.P3.Y - originY:F1}) cut_far={c.CutFar}" +
                          (c.DepNumber > 0 ? $" number={c.DepNumber} bubble_sheet=({c.DepBubble.X - originX:F1},{c.DepBubble.Y - originY:F1})" : ""));
            }

            foreach (var box in sc.Boxes)
            {
                sb.Append($" | box {box.Kind} [{box.Rect}]" + (box.Cut == default ? "" : $" cut={box.Cut}"));
            }

            foreach (var r in sc.Rungs)
            {
                sb.Append($" | {r.What} a=({r.Path.P0.X:F1},{r.Path.P0.Y:F1}) b=({r.Path.P3.X:F1},{r.Path.P3.Y:F1})");
            }

            foreach (var z in sc.Beside)
            {
                sb.Append($" | beside {z.What} {z.Flow} at_sheet=({z.At.X - originX:F1},{z.At.Y - originY:F1}) dir=({z.Dir.X:F0},{z.Dir.Y:F0})" + (z.Faded ? " faded" : "") + (z.Elastic ? " elastic" : "") + (z.Order > 0 ? $" number={z.Order} bubble_sheet=({z.Bubble.X - originX:F1},{z.Bubble.Y - originY:F1})" : ""));
            }

            // A trunk of NaN prints as "none"; otherwise it is formatted with the invariant
            // culture.
            sb.Append($" | route={sc.Route}{(sc.TreeForced ? " (forced: SUMIFS family)" : "")} trunk_sheet={(float.IsNaN(sc.Trunk) ? "none" : (sc.Trunk - originX).ToString("F1", CultureInfo.InvariantCulture))} " +
                      $"spread_over={sc.SpreadOver} merge_reads={sc.MergeReads} merge_unread={sc.MergeUnread}");
            foreach (var cm in sc.Cmps)
            {
                sb.Append($" | condition '{cm.Expr}' = {cm.Result} state={cm.State} bounds=({cm.Bounds.Left:F1},{cm.Bounds.Top:F1},{cm.Bounds.Right:F1},{cm.Bounds.Bottom:F1})" + (cm.Pinned ? " pinned" : ""));
            }

            sb.Append($" | rungs={sc.Rungs.Count} conditions={sc.Cmps.Count} jumps={sc.Jumps} branch_abstentions={TraceLinesView.BranchAbstentions}");
            foreach (var l in sc.Labels)
            {
                sb.Append($" | label '{l.Text}' argb={l.Colour.ToArgb():X8} at ({l.At.X:F0},{l.At.Y:F0}) bounds=({l.Bounds.Left:F1},{l.Bounds.Top:F1},{l.Bounds.Right:F1},{l.Bounds.Bottom:F1}) attach=({l.Attach.X:F1},{l.Attach.Y:F1})" + (l.Jump == null ? "" : " jump=" + l.Jump) + (l.Pinned ? " pinned" : ""));
            }

            foreach (var st in sc.Stubs)
            {
                sb.Append($" | stub '{st.Reason}'");
            }

            sb.Append($" | sentence: {sc.Sentence}");
            if (sc.Caveat.Length > 0)
            {
                sb.Append($" | caveat: {sc.Caveat}");
            }
            // The contributor line is added only when the scene has one; a star marks a primary
            // target.
            var co = sc.Contrib;
            if (co != null)
            {
                sb.Append($" | contrib fn={co.Function} supported={co.Supported} inferred={co.Inferred} targets=[{string.Join("; ", co.Targets.Select(t => (t.Primary ? "*" : "") + t.Role + " " + t.Address))}]");
            }
            return sb.ToString();
        }
    }
}
