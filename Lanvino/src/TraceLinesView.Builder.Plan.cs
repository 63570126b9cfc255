/*
 * Plans one settled trace's picture before it is drawn. The constructor fixes the shown area and a
 * bleed band around it, and hands both to the scene. Plan then builds the precedent and dependent
 * node lists and may force the tree router. It computes the trace ends once and feeds them either
 * to the tree planners, which store a route per end key, or to the spread and arc-lane planners,
 * which fill per-key queues. Lookups such as PlannedLine, MarkFor and ShapeOf read that stored
 * state afterwards, so Plan must run first.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using ExcelDna.Integration;

using OverlayPoint = System.Drawing.Point;   // overlay-window coordinates
using XlHAlign = Microsoft.Office.Interop.Excel.XlHAlign;

namespace Lanvino {
internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff {

    /// <summary>Plans one settle's picture - the node list, the spread
    /// placements, the routes and the lanes - for the draw to replay.</summary>
    private sealed partial class Builder {

        private readonly TraceFollow.Settled _s;
        private readonly TraceShow _show;   // the kind toggles
        private readonly OverlayRect _client;
        private readonly OverlayRect _labelClient;   // the panes' union within the client
        private readonly Scene _scene;
        private readonly float _ui;
        private readonly Func<int, int, Placement> _place;
        private readonly IReadOnlyList<PaneGeom> _panes;
        private readonly List<(Curve Opaque, TraceLinePath Part, PaneGeom Grid, PaneGeom BeginGrid)> _behindLines = new List<(Curve, TraceLinePath, PaneGeom, PaneGeom)>();
        private int _slot = -1;
        /// <summary>
        /// Filled by the precedent Nodes call; its Functions decide whether the tree router is
        /// forced and whether a bracket takes the Head shape.
        /// </summary>
        private RefSlots _refSlots = new RefSlots();
        private readonly List<(string Text, PeekRef Ref, string Tail, string TailTip)> _badges = new List<(string, PeekRef, string, string)>();
        private readonly List<string> _notes = new List<string>();
        private readonly List<string> _caveats = new List<string>();
        private readonly List<(double Score, long Reach, int Row, int Col)> _offCands = new List<(double, long, int, int)>();
        private readonly HashSet<(int Row, int Col)> _offSeen = new HashSet<(int, int)>();
        private double _offBar = double.MaxValue;
        private readonly List<(int, int, int, int)> _merged = new List<(int, int, int, int)>();
        private readonly List<(int, int, int, int)> _mergeFree = new List<(int, int, int, int)>();
        private List<Node> _precNodes = new List<Node>();
        private List<Node> _depNodes = new List<Node>();
        /// <summary>
        /// Spread positions per end key, one per occurrence of that key; PlanLanes reads the nth
        /// entry for the nth duplicate of a key.
        /// </summary>
        private readonly Dictionary<(FlowDir, int, int, int, int), Queue<(Side Side, float Pos)>> _slots = new Dictionary<(FlowDir, int, int, int, int), Queue<(Side, float)>>();
        /// <summary>
        /// One lane value per end occurrence, enqueued in the order of the ends list; an end that
        /// could not be placed still enqueues 0 so the queue stays aligned.
        /// </summary>
        private readonly Dictionary<(FlowDir, int, int, int, int), Queue<int>> _lanes = new Dictionary<(FlowDir, int, int, int, int), Queue<int>>();
        /// <summary>
        /// Any cell gets the default Placement unless this is reassigned.
        /// </summary>
        internal Func<int, int, Placement> Flat = (_, _) => default(Placement);
        private readonly Dictionary<PaneGeom, (int Lo, int Hi)> _colBand = new Dictionary<PaneGeom, (int Lo, int Hi)>();
        private readonly List<Label> _stubLabels = new List<Label>();
        private readonly List<Label> _asleepLabels = new List<Label>();
        private readonly List<string> _cmpReasons = new List<string>();
        private readonly List<CmpBox> _cmps = new List<CmpBox>();
        private HashSet<Node> _live = new HashSet<Node>();
        private List<Node> _marked = new List<Node>();
        private readonly List<(int, int, int, int)> _besideEnds = new List<(int, int, int, int)>();
        private Dictionary<int, string> _pairMarks = new Dictionary<int, string>();   // pairing marks by ordinal
        private readonly List<RectangleF> _obstacles = new List<RectangleF>();
        private readonly List<RectangleF> _rails = new List<RectangleF>();
        private readonly Dictionary<(int, int, int, int), List<Box>> _boxesOfRef = new Dictionary<(int, int, int, int), List<Box>>();
        private readonly List<(Node Node, Curve Anchor, BesideMark Beside)> _depNumbers = new List<(Node, Curve, BesideMark)>();
        private float _trunk = float.NaN;
        private float _trunkRight = float.NaN;

        internal Builder(TraceFollow.Settled s, OverlayRect client, Scene scene, float ui, Func<int, int, Placement> place, IReadOnlyList<PaneGeom> panes) {
            _s = s; _show = s.Show; _client = client; _scene = scene; _ui = ui; _place = place; _panes = panes;
            // Each pane's clip is cut to the client and empty results are dropped. The label area
            // is the bounding box of the rest, gaps between panes included. For example, clips
            // (0,0,100,50) and (0,60,100,200) give (0,0,100,200). With no pane visible it falls
            // back to the whole client.
            var clips = panes.Select(p => p.Clip.Intersect(client)).Where(r => !r.IsEmpty).ToList();
            _labelClient = clips.Count == 0 ? client : new OverlayRect(clips.Min(r => r.L), clips.Min(r => r.T),
                clips.Max(r => r.R), clips.Max(r => r.B));
            _shown = _labelClient;
            // Margins are 30% of the height and 12% of the width, truncated. A 1000×400 shown area
            // gives _mx 120 and _my 120, and the bleed grows it by that much on every side.
            _my = (int)(_shown.Height * 0.3);
            _mx = (int)(_shown.Width * 0.12);
            _bleed = new OverlayRect(_shown.L - _mx, _shown.T - _my, _shown.R + _mx, _shown.B + _my);
            scene.Shown = _shown;
            // The flow band and the bleed limit share the same rectangle.
            scene.FlowBand = _bleed;
            scene.BleedTo = _bleed;
        }

        // ---- planning ------------------------------------------------------

        internal void Plan() {
            // Nodes runs even when precedents are hidden, so _refSlots and the refused and book
            // notes are still filled. Only the node list and total are cleared afterwards.
            _precNodes = Nodes(_s.Precedents, out _precTotal, out _precRefused, out _precBooksNote, out _refSlots);
            if (!_show.Precedents) { _precNodes = new List<Node>(); _precTotal = 0; }
            // True only when precedents were not refused and some precedent node is a range with
            // no opaque curve.
            _anyRange = _precRefused == null && _precNodes.Any(n => n.IsRange && n.Opaque == null);
            if (_show.Dependents) {
                var d = _s.Dependents;
                // Dependents are built only when shown, present and not abstaining; their ref
                // slots are discarded.
                if (d != null && d.Abstain == null) _depNodes = Nodes(d.Json, out _depTotal, out _depRefused, out _depBooksNote, out _);
            }
            var style = _scene.Style;
            if (style.Route != TlRoute.Tree && _refSlots.Functions.Any(TreeFns.Contains)) {
                style.Route = TlRoute.Tree;   // a function that needs the tree router forces it
                _treeForced = true;
            }
            // With neither the tree nor the arc route nor spread attach there is nothing to
            // pre-plan. _routes then stays null, and PlannedLine answers null for every end.
            if (style.Route != TlRoute.Tree && style.Route != TlRoute.Arc && style.Attach != TlAttach.Spread) return;
            // The count can exceed ends.Count; the planners log the surplus, and those ends keep
            // plain lines.
            var ends = TraceEnds(out var trunkAt, out var trunkRightAt, out var count);
            _pairMarks = PairMarks(_precNodes);
            // The tree route plans trunks and rails and then the routes, and it returns without
            // running the spread or the lanes.
            if (style.Route == TlRoute.Tree) {
                PlanTrunk(trunkAt);
                PlanTrunkRight(trunkRightAt);
                PlanRails(ends, count);
                PlanTree(ends, count);
                return;
            }
            // Spread runs before the lanes so that PlanLanes can read the slots it leaves in
            // _slots.
            if (style.Attach == TlAttach.Spread) PlanSpread(ends, count);
            if (style.Route == TlRoute.Arc) PlanLanes(ends, count);
        }

        /// <summary>Routes every end through the tree router. The one-way
        /// route stays as the <see cref="PlannedLine"/> == null escape for
        /// any end it leaves out.</summary>
        private void PlanTree(List<(FlowDir Dir, (int R0, int C0, int R1, int C1) R, bool IsRange)> ends, long count) {
            // Without Theo or a settled rectangle, _routes is left untouched and every end falls
            // back to the one-way route.
            if (Theo == null || SettledRect is not RectangleF built) return;
            // Index 0 holds preceding ends and index 1 dependents. The key list and the router-end
            // list at each index stay parallel, so the router's output arrays map back to keys by
            // position.
            var lists = new List<(FlowDir, int, int, int, int)>?[]{
                new List<(FlowDir, int, int, int, int)>(), new List<(FlowDir, int, int, int, int)>()};
            var metas = new List<TreeRouter.End>?[] { new List<TreeRouter.End>(), new List<TreeRouter.End>() };
            var planned = new HashSet<(FlowDir, int, int, int, int)>();
            foreach (var (dir, e, bracket) in ends) {
                var key = (dir, e.R0, e.C0, e.R1, e.C1);
                if (!planned.Add(key)) continue;   // two references, one drawn end - the router sees it once
                // An unreadable or zero-size end gets no route entry, so PlannedLine returns null
                // for it without setting omit.
                if (EndWhole(e, false) is not RectangleF whole || whole.Width <= 0 || whole.Height <= 0) continue;
                var mark = Mid(whole);
                // A bracketed range aims at its bracket chip's centre when the chip has area;
                // otherwise it aims at the whole end's centre.
                if (bracket && EndWhole(e, true) is RectangleF chip && chip.Width > 0 && chip.Height > 0) mark = Mid(chip);
                var b = dir == FlowDir.Preceding ? 0 : 1;
                lists[b]!.Add(key);
                metas[b]!.Add(new TreeRouter.End(whole, bracket, mark.X, mark.Y,
                    e.R0 == 1, e.C0 == 1, ShapeOf(dir, e, bracket), OnlySide(e, bracket)));
            }
            // Whole-cell ends beside the trace are obstacles the paths keep off.
            var osc = new List<RectangleF>();
            foreach (var e in _besideEnds)
                if (EndWhole(e, false) is RectangleF w && w.Width > 0 && w.Height > 0) osc.Add(w);
            // The spacing arguments scale with _ui. The last two flags say whether the selection
            // starts in row 1 or column 1.
            var (lanesP, lanesD) = TreeRouter.Plan(
                built, metas[0]!, metas[1]!, osc, 4f * _ui, 11f * _ui, 6f * _ui, _selExt.Item1 == 1, _selExt.Item2 == 1);
            _routes = new Dictionary<(FlowDir, int, int, int, int), TreeRouter.Line>();
            // A null line returned by the router is stored too, and PlannedLine reports it as
            // omit.
            for (var i = 0; i < lanesP.Length; i++) _routes[lists[0]![i]] = lanesP[i];
            for (var i = 0; i < lanesD.Length; i++) _routes[lists[1]![i]] = lanesD[i];
            // Logged at a limited rate, keyed per sheet.
            if (count > ends.Count)
                OverlayHost.LogRated("tl-routes|" + _s.Sheet, k =>
                    $"Trace Lines: {count:N0} trace ends at {_s.Address}, over the path search's {ends.Count} - the rest keep a plain elbow (#{k})");
        }

        /// <summary>
        /// Returns null with omit false when there are no routes, no current _end, a nonzero
        /// settled shift, or no entry for the key; the caller then draws its own line. Returns null
        /// with omit true when the router stored null for that key.
        /// </summary>
        private TreeRouter.Line? PlannedLine(FlowDir dir, out bool omit) {
            omit = false;
            if (_routes == null || _end is not (int r0, int c0, int r1, int c1) || !_settledShift.IsEmpty) return null;
            if (!_routes.TryGetValue((dir, r0, c0, r1, c1), out var line)) return null;
            omit = line == null;
            return line;
        }

        /// <summary>
        /// Any landing other than Bottom, Left or Right maps to Top.
        /// </summary>
        private static Side SideOf(TreeRouter.Line line) => line.Side switch {
            TreeRouter.Landing.Bottom => Side.Bottom,
            TreeRouter.Landing.Left => Side.Left,
            TreeRouter.Landing.Right => Side.Right,
            _ => Side.Top,
        };

        /// <summary>
        /// Preceding lines reverse the router's points. The ends are trimmed at the border using
        /// the pen width scaled by _ui, and corners are rounded by the radius scaled by _ui.
        /// </summary>
        private TraceLinePath PathOf(TreeRouter.Line line, FlowDir dir) => TraceLinePath.Polyline(
            TreeRouter.EndAtBorder(dir == FlowDir.Preceding ? line.Reversed() : line.Points, OverlayScene.PixelsWide(_scene.Style.Width * _ui)), _scene.Style.CornerRadius * _ui);

        /// <summary>
        /// Non-range ends, bracket-less styles and dependents are plain. Otherwise, rows 1–3 by
        /// columns 1–10 give 2 &lt; 9, so Across, while a single column of rows 1–10 gives 9 &lt; 0
        /// false, so Side. A square range is Side.
        /// </summary>
        private TreeRouter.Shape ShapeOf(FlowDir dir, (int R0, int C0, int R1, int C1) e, bool isRange) {
            if (!isRange || !BracketOn || dir != FlowDir.Preceding) return TreeRouter.Shape.Plain;
            if (_refSlots.Functions.Any(HeadFns.Contains)) return TreeRouter.Shape.Head;
            return e.R1 - e.R0 < e.C1 - e.C0 ? TreeRouter.Shape.Across : TreeRouter.Shape.Side;   // wider than tall: across
        }

        private PointF MarkFor(RectangleF whole, bool bracket, Side side, TreeRouter.Line? planned) {
            // Without a planned route the mark comes from the geometric rule in MarkOf.
            if (planned == null) return MarkOf(whole, bracket, side);
            // A corner number landing on a side rests against that side of
            // the cell; otherwise the mark is the route's last point.
            var corner = !bracket && _scene.Style.NumberAt == TlNumberAt.Corner
                && planned.Side is TreeRouter.Landing.Left or TreeRouter.Landing.Right;
            return corner
                ? new PointF(planned.Side == TreeRouter.Landing.Left ? whole.Left : whole.Right, whole.Top)
                : planned.Points[planned.Points.Length - 1];
        }

        /// <summary>The side a single cell's corner number lands on, read
        /// from the cell's horizontal alignment; a failed read is logged and
        /// answered as right-aligned.</summary>
        private TreeRouter.Landing? OnlySide((int R0, int C0, int R1, int C1) e, bool isRange) {
            // Only single cells with corner numbering and a worksheet are read; everything else
            // leaves the side to the router.
            if (isRange || _scene.Style.NumberAt != TlNumberAt.Corner || Ws == null) return null;
            try {
                var cell = (Microsoft.Office.Interop.Excel.Range)Ws.Cells[e.R0, e.C0];
                // The alignment is converted from the COM value with an invariant culture.
                int h = Convert.ToInt32(cell.HorizontalAlignment, CultureInfo.InvariantCulture);
                // A General cell holding text renders left, like a left-aligned one.
                return h == (int)XlHAlign.xlHAlignLeft || (h == (int)XlHAlign.xlHAlignGeneral && cell.Value2 is string)
                    ? TreeRouter.Landing.Right : TreeRouter.Landing.Left;
            } catch (Exception ex) {
                OverlayHost.LogRated("tl-corner|" + _s.Sheet, k =>
                    $"Trace Lines: a cell's alignment could not be read at {_s.Address} ({ex.GetType().Name}) - its number taken as right-aligned (#{k})");
                return TreeRouter.Landing.Left;
            }
        }

        /// <summary>Where a reference's number marks. Plain numbers sit at
        /// the end's own top-right corner; a bracket's number sits beside it
        /// when the trace leaves sideways, else just above or below it.</summary>
        private PointF MarkOf(RectangleF whole, bool bracket, Side side) {
            // A plain end marks at its top-right corner, whatever the side.
            if (!bracket) return new PointF(whole.Right, whole.Top);
            if (side is Side.Left or Side.Right) {
                // A sideways-running bracket marks on the side it leaves from,
                // centred on the end.
                var x = side == Side.Left ? whole.Left - 4 * _ui : whole.Right + 4 * _ui;
                return new PointF(x, Mid(whole).Y);
            }
            var right = whole.Right;
            // For a multi-column current end, the right edge is taken from its bracket chip when
            // the chip has width.
            if (_end is (int r0, int c0, int r1, int c1) && c1 > c0 && EndWhole((r0, c0, r1, c1), true) is RectangleF slot && slot.Width > 0)
                right = slot.Right;
            var gap = 4 * _ui;
            return new PointF(right, side == Side.Bottom ? whole.Bottom + gap : whole.Top - gap);   // above or below the referenced edge
        }

        /// <summary>Pairing marks for nodes whose roles are numbered filter or
        /// criteria positions (or a lookup's entries): the ordinal that opens
        /// a school, followed by the position's letter.</summary>
        private static Dictionary<int, string> PairMarks(List<Node> nodes) {
            // Walks nodes with a positive ordinal in ordinal order, taking each node's first role
            // that yields a position: a lookup role gives 1, and "Filter n" or "Criteria n" gives
            // n.
            var marks = new Dictionary<int, string>();
            var bareOrd = 0;
            var bareSchool = new HashSet<string>(StringComparer.Ordinal);
            foreach (var n in nodes.Where(x => x.Ord > 0).OrderBy(x => x.Ord)) {
                // The school is the full role string that gave the position.
                var pos = 0; var school = "";
                foreach (var r in n.Roles) {
                    var role = r.Role ?? "";
                    if (role is "Lookup value" or "Lookup range") pos = 1;
                    else if ((role.StartsWith("Filter ", StringComparison.Ordinal) || role.StartsWith("Criteria ", StringComparison.Ordinal))
                        && int.TryParse(role.Substring(role.IndexOf(' ') + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out var p)) pos = p;
                    if (pos > 0) { school = role; break; }
                }
                // A node with no position, or one past Z, ends the current run.
                if (pos == 0 || pos > 26) { bareOrd = 0; bareSchool.Clear(); }   // no pair a letter names
                else {
                    // A school seen twice in the run starts a new run at this node. For ordinals
                    // 3–6 holding Criteria 1, Criteria 2, Criteria 1 and Criteria 2, the marks are
                    // 3A, 3B, 5A and 5B. "Lookup value" and "Lookup range" are different schools,
                    // so both take A in one run.
                    if (!bareSchool.Add(school)) { bareOrd = n.Ord; bareSchool.Clear(); bareSchool.Add(school); }
                    if (bareOrd == 0) bareOrd = n.Ord;
                    marks[n.Ord] = $"{bareOrd}{(char)('A' + pos - 1)}";
                }
            }
            return marks;
        }

        /// <summary>A node's pairing mark, or null.</summary>
        private string? PairMark(int ord) => _pairMarks.TryGetValue(ord, out var m) ? m : null;

        /// <summary>A node whose every role is a condition, filter, criteria
        /// or lookup entry.</summary>
        private static bool IsCondition(Node n) => n.Roles.Count > 0
            && n.Roles.All(r => r.Role is "Lookup value" or "Lookup range" || (r.Role ?? "").StartsWith("Condition", StringComparison.Ordinal)
                || (r.Role ?? "").StartsWith("Filter ", StringComparison.Ordinal) || (r.Role ?? "").StartsWith("Criteria ", StringComparison.Ordinal));

        /// <summary>
        /// Condition nodes hide only when the conditions toggle is off.
        /// </summary>
        private bool Hidden(Node n) => !_show.Conditions && IsCondition(n);

        /// <summary>Arc lanes: one per end, reading the spread's slots where
        /// they were planned.</summary>
        private void PlanLanes(List<(FlowDir Dir, (int R0, int C0, int R1, int C1) R, bool IsRange)> ends, long count) {
            // The surplus is measured against the total count, not against ends.Count.
            int placed = Math.Min(ends.Count, SpreadMax);
            long over = count - placed;   // an unplanned line still draws, without a lane of its own
            if (over > 0) OverlayHost.LogRated("tl-lanes|" + _s.Sheet, k =>
                $"Trace Lines: {count:N0} trace ends at {_s.Address}, over the arc's {SpreadMax} planned - {over:N0} line(s) keep no extra bow (#{k})");
            var settled = SettledRect;
            // Lanes are measured from the settled rectangle's centre, or from the scene target
            // when nothing settled.
            var o = settled is RectangleF b ? Mid(b) : _scene.Target;
            var placedEnds = new List<(PointF A, PointF B)>();   // the ends already taken
            var used = new Dictionary<(FlowDir, int, int, int, int), int>();
            int unread = 0;
            for (int i = 0; i < placed; i++) {
                var entry = ends[i];
                var (dir, e, bracket) = entry;
                var key = (dir, e.R0, e.C0, e.R1, e.C1);
                if (!_lanes.TryGetValue(key, out var lq)) _lanes[key] = lq = new Queue<int>();
                // Unreadable ends are counted for the log below; zero-size ends enqueue 0
                // silently.
                if (EndWhole(e, false) is not RectangleF whole) { unread++; lq.Enqueue(0); continue; }
                if (whole.Width <= 0 || whole.Height <= 0) { lq.Enqueue(0); continue; }
                // Bracket attachment applies only when brackets are on; both calls set side.
                var at = bracket && BracketOn ? BracketAt(whole, o, out var side, dir, e) : Attach(whole, bracket, o, out side);
                PointF edge;
                if (settled is RectangleF hub) {
                    // used counts repeats of a key, so its nth copy reads the nth spread slot.
                    // Once the slots run out, HubPoint chooses a point on the hub.
                    used.TryGetValue(key, out var n);
                    used[key] = n + 1;
                    edge = _slots.TryGetValue(key, out var q) && q.Count > n
                        ? SidePoint(hub, q.ElementAt(n).Side, q.ElementAt(n).Pos)
                        : HubPoint(hub, at, dir, out side);
                } else edge = _scene.Target;
                // Preceding lines run from the end to the hub; dependent lines run from the hub to
                // the end.
                var (a, bb) = dir == FlowDir.Preceding ? (at, edge) : (edge, at);
                // Lane sees only the ends placed before this one, and this end is added afterwards
                // for the later ones.
                lq.Enqueue(Lane(a, bb, placedEnds));
                placedEnds.Add((a, bb));
            }
            if (unread > 0) OverlayHost.LogRated("tl-lanes-read|" + _s.Sheet, k =>
                $"Trace Lines: {unread} trace end(s)' place could not be read at {_s.Address} - their arcs keep no extra bow this settle (#{k})");
        }
    }
}
}
