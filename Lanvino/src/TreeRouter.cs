using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino;

/// <summary>
/// The whole sheet's diagram, routed as ONE graph.
/// Each node is a printed card. Each edge is a reference to a place: a
/// cell (one stub) or a range (a sideways bracket over the slice it
/// covers). Both ends choose their side, so how the wires spread comes
/// out of the search rather than from a rule or a quota of ports.
///
/// Incoming wires are routed first; the outgoing ones are then routed
/// against them, paying for running over or crossing a finished line.
/// </summary>
internal static class TreeRouter
{
    /// A turn.
    internal const int Bend = 500;
    /// A bend against a wire's stated preference.
    internal const int Prefer = 150;
    /// Tie-breaker among shortest routes.
    internal const int Tie = 1;
    /// Run alongside a card, within one unit of its edge.
    internal const int AlongEdge = 200;
    /// Per edge when a wire passes through a range's box.
    internal const int ThroughRange = 100000;
    /// A crossing of a finished line of another wire.
    internal const int CrossOther = 40;
    /// A stretch over a finished line of another wire, per unit of length.
    internal const int OverOther = 6;
    /// A side a wire cannot properly land on.
    internal const int LastResort = 5000;
    /// Into a target that will get its own card, across from the card.
    internal const int Facing = 1250;

    /// One end: the field it lives on, its shape, and the bit that admits
    /// where it may land. RANGE bounds any target's concentration over a
    /// participating range; FIRST is a cell answer's own column or row.
    /// AT_TOP/AT_LEFT block the over/out ports of a card built under a
    /// confirmed neighbour — those wires never travel over it. SHAPE is how
    /// that wire must arrive: a cell's signal (Plain) or a range's
    /// concentration (Side); a range answer's line from below (Across);
    /// or a target's own target (Head). ONLY restricts the wire to one side.
    internal readonly struct End
    {
        internal End(RectangleF rect, bool isRange, float firstX, float firstY = 0, bool atTop = false,
            bool atLeft = false, Shape shape = Shape.Plain, Landing? only = null)
        {
            Rect = rect; IsRange = isRange; FirstX = firstX; FirstY = firstY;
            AtTop = atTop; AtLeft = atLeft; Shape = shape; Only = only;
        }
        internal RectangleF Rect { get; }
        internal bool IsRange { get; }
        internal float FirstX { get; }
        internal float FirstY { get; }
        internal bool AtTop { get; }
        internal bool AtLeft { get; }
        internal Shape Shape { get; }
        internal Landing? Only { get; }
    }

    internal enum Shape { Plain, Side, Across, Head }

    internal enum Landing { Top, Bottom, Left, Right }

    /// A routed wire: its points, OWNING card first, and the side of the
    /// owning card they land.
    internal sealed class Line
    {
        internal Line(PointF[] points, Landing side)
        {
            Points = points;
            Side = side;
        }

        internal PointF[] Points { get; }
        internal Landing Side { get; }
        internal bool Bottom => Side == Landing.Bottom;

        /// The wire as it runs PAST the card: last point first.
        internal PointF[] Reversed()
        {
            var p = (PointF[])Points.Clone();
            System.Array.Reverse(p);
            return p;
        }
    }

    internal static System.ValueTuple<Line[], Line[]> Plan(RectangleF origin,
        IReadOnlyList<End> ins, IReadOnlyList<End> outs, IReadOnlyList<RectangleF> others,
        float bracketGap, float turn, float lift, bool originAtTop = false, bool originAtLeft = false)
    {
        LastPops = 0;
        var g = new Grid(origin, ins, outs, others,
            System.Math.Max(1, Round(bracketGap)), System.Math.Max(2, Round(turn)),
            System.Math.Max(2, Round(lift)), originAtTop, originAtLeft);
        var inLines = g.Sweep(ins, true);
        g.Keep(inLines);
        var outLines = g.Sweep(outs, false);
        return (inLines, outLines);
    }

    /// Node pops by the last Plan's search.
    internal static long LastPops;

    private static int Round(float v) => (int)System.Math.Floor(v + 0.5f);

    /// The arrowhead sits at its own card's boundary: the round cap's
    /// extent back from the end of the stroke. The width is its own card's.
    internal static PointF[] EndAtBorder(PointF[] points, int w)
    {
        var p = (PointF[])points.Clone();
        if (p.Length < 2) return p;
        // For a stroke width w, back is w/2 rounded down and on is one less than w/2 rounded up;
        // for w = 5 that is back 2 and on 2, for w = 4 back 2 and on 1.
        int back = w - (w + 1) / 2, on = (w + 1) / 2 - 1;
        PointF Moved(PointF end, PointF next)
        {
            if (end.X == next.X)
            {
                int step = end.Y > next.Y ? -back : on;
                // A segment shorter than the shift keeps its end where it is rather than folding
                // back past the next point.
                return System.Math.Abs(end.Y - next.Y) > System.Math.Abs(step) ? new PointF(end.X, end.Y + step) : end;
            }
            {
            int step = end.X > next.X ? -back : on;
            return System.Math.Abs(end.X - next.X) > System.Math.Abs(step) ? new PointF(end.X + step, end.Y) : end;
            }
        }
        p[0] = Moved(points[0], points[1]);
        p[p.Length - 1] = Moved(points[points.Length - 1], points[points.Length - 2]);
        return p;
    }

    private static readonly int[] Dx = { 0, 1, 0, -1 }, Dy = { -1, 0, 1, 0 }; // up, right, down, left
    private const int Up = 0, Right = 1, Down = 2, Left = 3;

    /// The obstacle map: every card's boxes and lanes on a sparse lattice,
    /// searched per node and heading (Up/Right/Down/Left).
    private sealed class Grid
    {
        private readonly int[] _xs, _ys;
        private readonly int _nx, _ny, _bracket, _side, _lift;
        private readonly bool _originAtTop, _originAtLeft;
        private readonly (int l, int t, int r, int b) _origin;
        private readonly int[] _hEdge, _vEdge;
        private bool[] _hUsed, _vUsed;
        private readonly List<(int l, int t, int r, int b, bool range)> _obstacles = new();

        // Cached per grid line: the obstacles whose planes cover
        // that x / y, and the bracket spans over that y — priced once
        // per run orientation instead of per expansion.
        private readonly (int l, int t, int r, int b, bool range)[][] _onX, _onY;
        private readonly (int l, int r)[][] _bracketOnY;

        internal Grid(RectangleF origin, IReadOnlyList<End> ins, IReadOnlyList<End> outs,
            IReadOnlyList<RectangleF> others, int bracket, int turn, int lift, bool originAtTop, bool originAtLeft)
        {
            _bracket = bracket; _side = bracket + turn; _originAtTop = originAtTop; _originAtLeft = originAtLeft;
            _origin = (Round(origin.Left), Round(origin.Top), Round(origin.Right), Round(origin.Bottom));
            // The lift never exceeds half the origin card's height, and is at least 1.
            _lift = System.Math.Max(1, System.Math.Min(lift, (_origin.b - _origin.t) / 2));
            var xs = new SortedSet<int>(); var ys = new SortedSet<int>();

            bool atTop = originAtTop, atLeft = originAtLeft;

            // The bracket spans an enclosing wire has promised: above a card
            // for Across and Head ends, below it for Across ends.
            var bracketCrossings = new List<(int l, int t, int r, int b)>();
            _obstacles.Add((_origin.l, _origin.t, _origin.r, _origin.b, false));
            Box(_origin.l, _origin.t, _origin.r, _origin.b, originAtTop, originAtLeft, xs, ys);
            foreach (var group in new[] { ins, outs })
                foreach (var e in group)
                {
                    int l = Round(e.Rect.Left), t = Round(e.Rect.Top), r = Round(e.Rect.Right), b = Round(e.Rect.Bottom);
                    _obstacles.Add((l, t, r, b, e.IsRange));
                    atTop |= e.AtTop; atLeft |= e.AtLeft;
                    Box(l, t, r, b, e.AtTop, e.AtLeft, xs, ys);
                    ys.Add(MeetY(e));
                    xs.Add(MeetX(e));
                    // A head lands on its own row.
                    if (e.Shape == Shape.Head) ys.Add(Round(e.FirstY));
                    // Across and Head ends get a lattice line a bracket plus a lift above the
                    // card, and Across ends one below, so the bracket ports have points to land
                    // from; those spans are recorded so horizontal runs through them are priced
                    // like running along an edge.
                    if (e.Shape is Shape.Across or Shape.Head && !e.AtTop)
                    { ys.Add(t - _bracket - _lift); bracketCrossings.Add((l, t - _bracket - _lift, r, t)); }
                    if (e.Shape == Shape.Across)
                    { ys.Add(b + _bracket + _lift); bracketCrossings.Add((l, b, r, b + _bracket + _lift)); }
                }
            foreach (var r in others)
            {
                int l = Round(r.Left), t = Round(r.Top), rr = Round(r.Right), b = Round(r.Bottom);
                _obstacles.Add((l, t, rr, b, false));
                Box(l, t, rr, b, false, false, xs, ys);
            }

            // An extra line beyond the outermost card on every open side lets wires go round the
            // whole diagram; sides blocked by AtTop or AtLeft anywhere get none.
            xs.Add(xs.Max + _side); ys.Add(ys.Max + _side);
            if (!atLeft) xs.Add(xs.Min - _side);
            if (!atTop) ys.Add(ys.Min - _side);

            _xs = xs.ToArray(); _ys = ys.ToArray();
            _nx = _xs.Length; _ny = _ys.Length;
            _hEdge = new int[_nx * _ny]; _vEdge = new int[_nx * _ny];
            // Every edge starts unpriced; Price fills them lazily.
            for (int i = 0; i < _hEdge.Length; i++) _hEdge[i] = _vEdge[i] = int.MinValue;
            _onX = new (int, int, int, int, bool)[_nx][];
            _onY = new (int, int, int, int, bool)[_ny][];
            _bracketOnY = new (int, int)[_ny][];
            var hits = new List<(int, int, int, int, bool)>();
            for (int xi = 0; xi < _nx; xi++)
            {
                hits.Clear();
                foreach (var o in _obstacles) if (_xs[xi] >= o.l && _xs[xi] <= o.r) hits.Add(o);
                _onX[xi] = hits.ToArray();
            }
            {
                for (int yi = 0; yi < _ny; yi++)
                {
                    hits.Clear();
                    foreach (var o in _obstacles) if (_ys[yi] >= o.t && _ys[yi] <= o.b) hits.Add(o);
                    _onY[yi] = hits.ToArray();
                    _bracketOnY[yi] = bracketCrossings.Where(k => _ys[yi] > k.t && _ys[yi] < k.b)
                        .Select(k => (k.l, k.r)).ToArray();
                }
            }
        }

        private static int CentreOf(int a, int b) => a + (b - a) / 2;
        private int Node(int xi, int yi) => xi * _ny + yi;

        /// Where a wire enters its target vertically: a cell's centre; a
        /// range's centre, drawn toward the origin when the range lies
        /// above or below it, or the origin's centre clamped into the range
        /// when they overlap.
        private int MeetY(End e)
        {
            int t = Round(e.Rect.Top), b = Round(e.Rect.Bottom);
            // Ranges are entered nearer their edge facing the origin: for example with a bracket
            // of 2, a range ending 400 above the origin is entered no more than 100 above its
            // bottom rather than at its centre. MeetX uses a gap of bracket times 8.
            int c = CentreOf(t, b), gap = _bracket * 50;
            if (!e.IsRange) return c;
            if (b <= _origin.t) return System.Math.Max(c, b - gap);
            if (t >= _origin.b) return System.Math.Min(c, t + gap);
            // A range overlapping the origin vertically is entered level with the origin's centre,
            // clamped into the range's span.
            return System.Math.Max(t, System.Math.Min(b, CentreOf(_origin.t, _origin.b)));
        }

        /// Where a wire enters its target horizontally: a head's own column;
        /// otherwise as MeetY, across the other axis.
        private int MeetX(End e)
        {
            if (e.Shape == Shape.Head) return Round(e.FirstX);
            int l = Round(e.Rect.Left), r = Round(e.Rect.Right);
            int c = CentreOf(l, r), gap = _bracket * 8;
            if (!e.IsRange) return c;
            if (r <= _origin.l) return System.Math.Max(c, r - gap);
            if (l >= _origin.r) return System.Math.Min(c, l + gap);
            return System.Math.Max(l, System.Math.Min(r, CentreOf(_origin.l, _origin.r)));
        }

        /// A unit of travel between two adjacent grid points. Travel across
        /// a cell's box is barred (-1); across a range's box it costs
        /// ThroughRange; along an obstacle's edge it costs AlongEdge plus
        /// its length again. Cached per edge.
        private int Price(int xi, int yi, bool horizontal)
        {
            var edge = horizontal ? _hEdge : _vEdge;
            int i = Node(xi, yi);
            // int.MinValue marks an edge not yet priced; -1 is a valid cached result meaning
            // barred.
            if (edge[i] != int.MinValue) return edge[i];
            int x0 = _xs[xi], y0 = _ys[yi];
            int x1 = horizontal ? _xs[xi + 1] : x0, y1 = horizontal ? y0 : _ys[yi + 1];
            int length = (x1 - x0) + (y1 - y0);
            int cost = length;
            var crossings = horizontal ? _onY[yi] : _onX[xi];
            for (int k = 0; k < crossings.Length; k++)
            {
                var o = crossings[k];
                bool overlaps = horizontal ? (x1 > o.l && x0 < o.r) : (y1 > o.t && y0 < o.b);
                if (!overlaps) continue;
                int across = horizontal ? y0 : x0;
                int lo = horizontal ? o.t : o.l, hi = horizontal ? o.b : o.r;
                // Strictly between the obstacle's far edges means the move runs through the box;
                // sitting on an edge counts as running along it.
                if (across > lo && across < hi)
                {
                    // A cell's box is barred outright; a range's is only expensive.
                    if (!o.range) return edge[i] = -1;
                    cost += ThroughRange;
                }
                else cost += AlongEdge + length;
            }
            // A horizontal stretch over a promised bracket span is priced
            // like a run along an edge.
            if (horizontal)
            {
                var ticks = _bracketOnY[yi];
                for (int k = 0; k < ticks.Length; k++)
                {
                    var (l, r) = ticks[k];
                    if (x1 > l && x0 < r) cost += AlongEdge + length;
                }
            }
            return edge[i] = cost;
        }

        /// A port's arm, from its grid point to the border it touches:
        /// barred if it passes strictly inside a cell's box, ThroughRange
        /// per range box it passes through. The end's own box is skipped.
        private int Run(int x0, int y0, int x1, int y1, (int l, int t, int r, int b)? self = null)
        {
            int extra = 0;
            int minX = System.Math.Min(x0, x1), maxX = System.Math.Max(x0, x1);
            int minY = System.Math.Min(y0, y1), maxY = System.Math.Max(y0, y1);
            foreach (var o in _obstacles)
            {
                // The end's own box is matched by coordinates, so any other obstacle with an
                // identical rectangle is skipped too.
                if (self is { } s && o.l == s.l && o.t == s.t && o.r == s.r && o.b == s.b) continue;
                bool overlaps = x0 == x1
                    ? (minX > o.l && minX < o.r && maxY > o.t && minY < o.b)   // strictly inside the card
                    : (minY > o.t && minY < o.b && maxX > o.l && minX < o.r);
                if (!overlaps) continue;
                if (o.range) { extra += ThroughRange; continue; }
                return -1; // strictly inside the card: not a road
            }
            return extra;
        }

        /// All ends at once, in one search from the origin card: each end
        /// offers ports on its sides, and the cheapest landing per end wins.
        internal Line[] Sweep(IReadOnlyList<End> ends, bool topFirst)
        {
            var lines = new Line[ends.Count];
            if (ends.Count == 0) return lines;
            const int inf = int.MaxValue;
            var ports = new List<Port>[_nx * _ny];
            int centreX = CentreOf(_origin.l, _origin.r), centreY = CentreOf(_origin.t, _origin.b);
            int goals = 0;
            for (int e = 0; e < ends.Count; e++)
            {
                var end = ends[e];
                int l = Round(end.Rect.Left), t = Round(end.Rect.Top), r = Round(end.Rect.Right), b = Round(end.Rect.Bottom);
                var self = (l, t, r, b);
                goals++;
                // Non-Plain ends stop a bracket gap short of the card, leaving room for the
                // bracket; Plain ends touch the border.
                int pull = end.Shape == Shape.Plain ? 0 : _bracket;

                int meetY = end.Shape == Shape.Head ? Round(end.FirstY) : MeetY(end), meetX = MeetX(end);
                bool landsHoriz = end.Shape is Shape.Plain or Shape.Side || (end.Shape == Shape.Head && end.AtTop);
                bool landsVert = end.Shape is Shape.Plain or Shape.Across || end.Shape == Shape.Head;

                // Sides a wire's shape cannot land on pay LastResort; a wire
                // restricted to one side pays it on the others.
                int sides = landsHoriz ? 0 : LastResort;
                int lost = landsVert ? 0 : LastResort;
                // Head ends always pay LastResort to arrive from below, whatever else applies.
                int otherLost = end.Shape == Shape.Head || !landsVert ? LastResort : 0;
                int leftSurcharge = sides + (end.Only == Landing.Right ? LastResort : 0);
                int rightSurcharge = sides + (end.Only == Landing.Left ? LastResort : 0);
                // A one-sided end pays LastResort on both vertical sides and, through the
                // surcharges above, on the opposite horizontal side, so the named side is normally
                // cheapest.
                if (end.Only is not null) { lost += LastResort; otherLost += LastResort; }
                if (end.Shape == Shape.Plain)
                {
                    bool hCols = r > _origin.l && l < _origin.r, vRows = b > _origin.t && t < _origin.b;
                    // A Plain target sharing columns with the origin pays Facing for landing on
                    // the side away from the origin, so wires normally reach the near side; 1250
                    // is 2.5 bends.
                    if (hCols && b <= _origin.t) otherLost += Facing;
                    if (hCols && t >= _origin.b) lost += Facing;
                    if (vRows && r <= _origin.l) rightSurcharge += Facing;
                    if (vRows && l >= _origin.r) leftSurcharge += Facing;
                }

                if (!end.AtLeft)
                    AddPort(l - _side, meetY, l - pull, meetY, e, Landing.Left, Right, leftSurcharge, self);
                AddPort(r + _side, meetY, r + pull, meetY, e, Landing.Right, Left, rightSurcharge, self);
                if (!end.AtTop)
                    AddPort(meetX, t - _lift, meetX, t - pull, e, Landing.Top, Down, lost, self);
                AddPort(meetX, b + _lift, meetX, b + pull, e, Landing.Bottom, Up, otherLost, self);
                if (end.Shape is Shape.Across or Shape.Head && !end.AtTop)
                    AddPort(meetX, t - pull - _lift, meetX, t - pull, e, Landing.Top, Down, lost, self);
                if (end.Shape == Shape.Across)
                    AddPort(meetX, b + pull + _lift, meetX, b + pull, e, Landing.Bottom, Up,
                        otherLost, self);
            }
            if (goals == 0) return lines;

            int states = _nx * _ny * 4;
            var dist = new int[states];
            var prevState = new int[states];
            for (int i = 0; i < states; i++) { dist[i] = inf; prevState[i] = -1; }
            var from = new Dictionary<int, PointF>();

            var heap = new Heap();
            // The origin's four arms seed the search; which side leads
            // depends on whether incoming or outgoing wires are routed.
            if (!_originAtLeft) Seed(_origin.l - _side, centreY, _origin.l, centreY, Left, topFirst ? 0 : 151);
            if (!_originAtTop) Seed(centreX, _origin.t - _lift, centreX, _origin.t, Up, topFirst ? 1 : Prefer);
            Seed(centreX, _origin.b + _lift, centreX, _origin.b, Down, topFirst ? Prefer : 1);
            if (topFirst) Seed(_origin.r + _side, centreY, _origin.r, centreY, Right, 151);
            else Seed(_origin.r + _side, centreY, _origin.r, centreY, Right, 0);

            var landingPort = new int[ends.Count];
            var landingPrev = new int[ends.Count];
            var landingEnd = new Port[ends.Count];
            for (int i = 0; i < landingPort.Length; i++)
            {
                landingPort[i] = inf;
                landingPrev[i] = -1;
            }

            int settled = 0;
            while (heap.Count > 0)
            {
                var (cost, state) = heap.Pop();
                // A stale heap entry: a cheaper path to this state was already found after it was
                // pushed.
                if (cost > dist[state]) continue;
                LastPops++;
                // Every wire has a landing and no cheaper one can follow:
                // the popped cost only rises.
                if (goals == 0 && cost >= settled) break;
                int stop = state & 3;
                int node = state >> 2, xi = node / _ny, yi = node % _ny;
                var here = ports[node];
                if (here != null) foreach (var p in here)
                {
                    // A port whose required heading is opposite to the arrival heading would need
                    // a U-turn onto the same line, which would draw the arrowhead back over its
                    // own wire.
                    if (stop == (p.Way + 2) % 4) continue; // an arrowhead echoing its own line is a dot
                    // Landing costs the path so far, the port's own surcharge (side penalties plus
                    // the arm), and one Bend unless the wire already arrives heading the way the
                    // port expects.
                    int used = cost + p.Surcharge + (stop == p.Way ? 0 : Bend);
                    if (used < landingPort[p.End])
                    {
                        // The first landing found for an end counts it off; later, cheaper
                        // landings replace it without touching the count.
                        if (landingPort[p.End] == inf) goals--;
                        landingPort[p.End] = used;
                        landingPrev[p.End] = state;
                        landingEnd[p.End] = p;
                        // Tracks the dearest landing so far, the bound the loop-exit test compares
                        // against.
                        settled = System.Math.Max(settled, used);
                    }
                }
                // Straight on, then a right turn, then a left turn.
                for (int k = 0; k < 3; k++)
                {
                    // Only three of the four headings are tried: reversing on the spot is never
                    // allowed.
                    int ns = k == 1 ? (stop + 1) % 4 : k == 0 ? stop : (stop + 3) % 4;
                    int nxi = xi + Dx[ns], nyi = yi + Dy[ns];
                    if (nxi < 0 || nyi < 0 || nxi >= _nx || nyi >= _ny) continue;
                    bool horizontal = ns == Right || ns == Left;
                    // Edge prices are stored at the lower-indexed node of each edge, so a left or
                    // upward move looks up the edge from its neighbour.
                    int mx = horizontal ? System.Math.Min(xi, nxi) : xi;
                    int my = horizontal ? yi : System.Math.Min(yi, nyi);
                    int stepCost = Price(mx, my, horizontal);
                    if (stepCost < 0) continue;
                    // Other only costs something after Keep has run, so incoming wires ignore each
                    // other and outgoing wires pay for the incoming ones.
                    int nc = cost + stepCost + (ns == stop ? 0 : Bend) + Other(mx, my, horizontal, xi, yi);
                    // A state is a node times four plus the heading it was reached with, so the
                    // same point reached along different headings is searched separately and bends
                    // can be priced.
                    int nstate = Node(nxi, nyi) * 4 + ns;
                    if (nc < dist[nstate])
                    {
                        dist[nstate] = nc;
                        prevState[nstate] = state;
                        heap.Push(nc, nstate);
                    }
                }
            }

            for (int e = 0; e < ends.Count; e++)
            {
                // An end with no reachable port gets a null entry; callers and Keep must allow for
                // nulls.
                if (landingPort[e] == inf) continue; // nowhere to go: left unwritten
                var pts = new List<PointF>();
                // The path is rebuilt backwards from the border point through the grid points to
                // the origin's border point, then reversed, so the points start at the origin
                // card.
                PushPoint(landingEnd[e].Last, pts);
                int s = landingPrev[e];
                int last = landingPrev[e];
                while (s >= 0)
                {
                    int node = s >> 2;
                    PushPoint(new PointF(_xs[node / _ny], _ys[node % _ny]), pts);
                    last = s;
                    s = prevState[s];
                }
                // The walk ends at a seed state, and every seed has its arm's border point
                // recorded in from.
                PushPoint(from[last], pts);
                pts.Reverse();
                // PushPoint folds collinear and repeated points, so a very short route can shrink
                // below two points and is dropped.
                if (pts.Count >= 2) lines[e] = new Line(pts.ToArray(), landingEnd[e].Side);
            }
            return lines;

            // A landing for one end: the grid point a wire reaches it from,
            // the border point its arrow ends on, the heading it must arrive
            // with, and what landing there costs.
            void AddPort(int x, int y, int lastX, int lastY, int endIndex, Landing side, int way, int extra,
                (int l, int t, int r, int b) box)
            {
                // Ports and seeds only exist where their point is exactly on the lattice; an arm
                // whose point was never added to xs or ys is skipped without a trace.
                int pxi = System.Array.BinarySearch(_xs, x), pyi = System.Array.BinarySearch(_ys, y);
                if (pxi < 0 || pyi < 0) return;
                int armCost = Run(x, y, lastX, lastY, box);
                if (armCost < 0) return;
                int at = Node(pxi, pyi);
                // The arm length is added so that landings reached by a longer arm compare fairly
                // with direct ones.
                int surcharge = extra + armCost + System.Math.Abs(x - lastX) + System.Math.Abs(y - lastY);
                (ports[at] ??= new List<Port>()).Add(new Port(endIndex, side, new PointF(lastX, lastY), way, surcharge));
            }

            // A start state: one of the origin's arms, heading away from it.
            void Seed(int x, int y, int ax, int ay, int dir, int startCost)
            {
                int sxi = System.Array.BinarySearch(_xs, x), syi = System.Array.BinarySearch(_ys, y);
                if (sxi < 0 || syi < 0) return;
                int armCost = Run(x, y, ax, ay, _origin);
                if (armCost < 0) return;
                int start = Node(sxi, syi) * 4 + dir;
                int c = startCost + armCost + System.Math.Abs(x - ax) + System.Math.Abs(y - ay);
                if (c < dist[start])
                {
                    dist[start] = c;
                    from[start] = new PointF(ax, ay);
                    heap.Push(c, start);
                }
            }
        }

        private static bool Collinear(PointF a, PointF b, PointF c) =>
            (a.X == b.X && b.X == c.X) || (a.Y == b.Y && b.Y == c.Y);

        /// Penalty of a run ON a finished line of another wire (OverOther
        /// per unit of length), plus CrossOther where the move starts on
        /// a finished line running the other way.
        private int Other(int ex, int ey, bool horizontal, int xi, int yi)
        {
            if (_hUsed == null) return 0;
            int extra = 0;
            int edgeNode = Node(ex, ey);
            if ((horizontal ? _hUsed : _vUsed)[edgeNode])
                extra += OverOther * (horizontal ? _xs[ex + 1] - _xs[ex] : _ys[ey + 1] - _ys[ey]);
            if ((horizontal ? _vUsed : _hUsed)[Node(xi, yi)]) extra += CrossOther;
            return extra;
        }

        /// Records routed wires into the used-edge set so later wires
        /// pay for running over or crossing them.
        internal void Keep(Line[] lines)
        {
            _hUsed = new bool[_nx * _ny];
            _vUsed = new bool[_nx * _ny];
            foreach (var line in lines)
            {
                if (line is null) continue;
                for (int i = 0; i + 1 < line.Points.Length; i++)
                {
                    var a = line.Points[i]; var b = line.Points[i + 1];
                    // Points are cut to integers here, which matches the lattice because every
                    // routed point was built from integer coordinates.
                    int x0 = System.Array.BinarySearch(_xs, (int)System.Math.Min(a.X, b.X));
                    int x1 = System.Array.BinarySearch(_xs, (int)System.Math.Max(a.X, b.X));
                    int y0 = System.Array.BinarySearch(_ys, (int)System.Math.Min(a.Y, b.Y));
                    int y1 = System.Array.BinarySearch(_ys, (int)System.Math.Max(a.Y, b.Y));
                    if (x0 < 0 || x1 < 0 || y0 < 0 || y1 < 0) continue;
                    // Each segment is either horizontal or vertical, so one of these two loops
                    // runs zero times.
                    for (int xi = x0; xi < x1; xi++) _hUsed[Node(xi, y0)] = true;
                    for (int yi = y0; yi < y1; yi++) _vUsed[Node(x0, yi)] = true;
                }
            }
        }

        private void Box(int l, int t, int r, int b, bool atTop, bool atLeft, SortedSet<int> xs, SortedSet<int> ys)
        {
            xs.Add(l); xs.Add(CentreOf(l, r)); xs.Add(r); xs.Add(r + _side);
            if (!atLeft) xs.Add(l - _side);
            ys.Add(t); ys.Add(CentreOf(t, b)); ys.Add(b); ys.Add(b + _lift);
            if (!atTop) ys.Add(t - _lift);
        }

        /// One landing port of an end.
        private readonly struct Port
        {
            internal Port(int end, Landing side, PointF last, int way, int surcharge)
            {
                End = end; Side = side; Last = last; Way = way; Surcharge = surcharge;
            }
            internal int End { get; }
            internal Landing Side { get; }
            internal int Surcharge { get; }
            internal PointF Last { get; }
            internal int Way { get; }
        }

        private void PushPoint(PointF pt, List<PointF> chain)
        {
            int n = chain.Count;
            // A third collinear point replaces the second, so straight runs stay one segment; an
            // exact repeat is dropped.
            if (n >= 2 && Collinear(chain[n - 2], chain[n - 1], pt)) // straight again: fold this into the segment before
                chain[n - 1] = pt;
            else if (n == 0 || chain[n - 1] != pt)
                chain.Add(pt);
        }
    }

    // -- the search's own binary min-heap, keyed by cost then a monotonic
    // sequence: among equal costs, the state pushed first pops first.
    private sealed class Heap
    {
        private (long cs, int s)[] _a = new (long cs, int s)[256];
        private long _seq;
        internal int Count { get; private set; }
        internal void Push(int cost, int state)
        {
            if (Count == _a.Length) System.Array.Resize(ref _a, _a.Length * 2);
            // The sequence fills the low 32 bits and the cost the high 32, so equal costs pop in
            // push order; costs must stay non-negative for the ordering to hold, and after 2^32
            // pushes the sequence wraps and ties lose their order.
            long cs = ((long)cost << 32) | (uint)_seq++;
            int i = Count++;
            // Sift up: a parent equal to the new key stays above it, which the sequence number
            // already makes impossible except for identical keys.
            while (i > 0) { int parent = (i - 1) / 2; if (_a[parent].cs <= cs) break; _a[i] = _a[parent]; i = parent; }
            _a[i] = (cs, state);
        }
        internal (int cost, int state) Pop()
        {
            var top = _a[0];
            var last = _a[--Count];
            int i = 0;
            while (true)
            {
                int child = i * 2 + 1;
                if (child >= Count) break;
                if (child + 1 < Count && _a[child + 1].cs < _a[child].cs) child++;
                // Sift the former last element down from the root until no child is smaller.
                if (_a[child].cs >= last.cs) break;
                _a[i] = _a[child];
                i = child;
            }
            _a[i] = last;
            return ((int)(top.cs >> 32), top.s);
        }
    }
}
