using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Automation;
using System.Windows.Forms;

namespace Lanvino
{
    internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
    {
        // --- off-grid work -----------------------------------------------------------------------

        private sealed partial class Builder
        {
            /// <summary>
            /// Lays one line between the settled cell and the off-screen point: the off-screen end
            /// is projected onto the boundary of the pane it reads in
            /// (<see cref="Project"/>), aimed at the point, so the line ends where the grid ends
            /// and the marker there says in which direction that chosen point lies. The settled
            /// end of a dependent on a grid edge is a bracketing corner; the far end is data.
            /// </summary>
            private bool EdgeLine(Placement p, int row, int col, string a1,
                Color colour, Tag tag, FlowDir dir, RectangleF? farRect = null)
            {
                // The target is the drawn target while shown, the projected selection point while
                // hidden, and absent otherwise; each absence is counted under its own reason
                // before giving up.
                var shown = TargetShown ? _scene.Target : TargetHidden ? _selTheo : (PointF?)null;
                // Set before any early return so the direction is current for every helper called
                // below, including the counting ones.
                _dirNow = dir;
                if (shown is not PointF target)
                {
                    if (TargetHidden)
                    {
                        // Both ends are off screen; the counter is chosen by direction, with In
                        // counted as a precedent and anything else as a dependent.
                        if (dir == FlowDir.In) _bothOffPrec++; else _bothOffDep++;
                    }
                    else _selUnplaced++;
                    return false;
                }
                var shownPane = TargetShown ? PaneAt(target) : null;
                // A null shift means the cell has no placement relative to the shown pane, so no
                // line can be laid.
                var shift = SplitShift(shownPane, row, col);
                if (shift is not PointF at) { _unplaced++; return false; }
                // A reference's own data rectangle is a cell far map outside the grid a frozen pane
                // shows, so its grid place is measured in the grid atom's own coordinate space (a
                // fourth argument below). What is the case the selected cell's grid rectangle is not
                // because the line still ends there (TargetShown), and the off-screen selection's own
                // settled extent resolves here otherwise.
                farRect = Shifted(farRect, at);
                // When no far rectangle is given, the single cell row..row, col..col stands in for
                // it, shifted the same way.
                var cell = farRect ?? (WholeIn(null, row, col, row, col) is RectangleF wc ? Shifted(wc, at) : null);
                // A zero-width or zero-height cell is a hidden row or column; it gets an away note
                // instead of a line. This check is skipped when a far rectangle was given.
                if (farRect == null && cell is RectangleF hc && (hc.Width <= 0f || hc.Height <= 0f))
                {
                    _hidden++;
                    Away($"hidden: {a1}", true, null, false, a1);
                    return false;
                }
                // An empty shift places the far end by its own cell's pane; otherwise it shares
                // the pane that holds the target.
                var farPane = at.IsEmpty ? PaneOfCellGeom(row, col) : shownPane;
                void FarBox()
                {
                    // With nothing measured there is no box to draw.
                    if (cell is not RectangleF whole) return;
                    // A referenced range is drawn through BleedFill, one strip per pane it
                    // crosses; with _bare set, no fill is drawn at all.
                    if (farRect != null) { if (!_bare) BleedFill(whole, colour, tag, BoxKind.Ref); return; }
                    // A single cell is cut to its pane's allowed area, and nothing is added when
                    // that cut is empty.
                    var rect = ToRect(whole).Intersect(Allowed(farPane));
                    if (!rect.IsEmpty) _scene.Boxes.Add(new Box
                    { Rect = rect, Colour = colour, Dashed = tag == Tag.Inferred, Kind = BoxKind.Cell });
                }
                // An end reachable without leaving the sheet needs no arc at all, and none but this
                // gate asks whether it is reachable: the whole grid for an end on screen, and that
                // end's own pane for one off it — only a cell further still means routing the way
                // around.
                if (Beside(colour, tag, dir, a1, farRect ?? cell, false))
                {
                    // The box is drawn on this path too, so a reachable end still shows its cell.
                    FarBox();
                    return true;
                }
                // Only the picture's eight cells named things, so a third end off screen stopped
                // drawing: the nearest probe ring settles its own pane's edge, and with it the
                // reception below.
                PointF to;
                // A range end takes the point on the range nearest the target, or the range's
                // centre when the target lies inside it; a single cell takes its own centre.
                if (farRect is RectangleF fr) to = NearestF(fr, target);
                else if (cell is RectangleF cc) to = new PointF(cc.X + cc.Width / 2f, cc.Y + cc.Height / 2f);
                else if (Theo != null)
                {
                    // This is the theoretical position used when the cell has no measured
                    // rectangle; if it fails, nothing is drawn and nothing is counted.
                    if (!Theo.TryPoint(row, col, out to)) return false;
                    // A theoretical point is unshifted, so the pane shift is added here. For
                    // example, (100, 40) plus a shift of (0, 25) gives (100, 65).
                    to = new PointF(to.X + at.X, to.Y + at.Y);
                }
                else { _unplaced++; return false; }
                // The settled end's pane is found the same way as the far pane, from the
                // selection's own row and column.
                var pane = at.IsEmpty ? PaneOfCellGeom(_s.Row, _s.Col) : shownPane;
                // Different panes at the two ends mark the curve as elastic, further below.
                var farInFrozen = farPane != null && pane != null && !ReferenceEquals(farPane, pane);
                var othCells = farRect ?? cell;
                // The settled cell's own line attaches where that pane is drawn: in the live grid
                // while it still shows the cell (the arriving frame, before the view catches up),
                // and in the frozen pane once it does not.
                var shownWhole = SettledRect;
                var side = Side.None;
                var settledOut = Side.None;
                // Brackets apply only to range ends, and only while BracketOn holds.
                bool bracket = farRect != null && BracketOn;
                // The reference point is the middle of the settled cell when its rectangle is
                // known, and the target point otherwise.
                var r = shownWhole is RectangleF mw ? Mid(mw) : target;
                if (othCells is RectangleF owr)
                    to = bracket ? BracketAt(owr, r, out side, dir, _end) : Attach(owr, farRect != null, r, out side);
                // With no settled rectangle, the line ends exactly on the target point and
                // settledOut stays None.
                var attach = shownWhole is RectangleF sw ? SettledEnd(sw, to, dir, out settledOut) : target;
                // The landing marker is used only for incoming bracketed lines in tree routing.
                bool marker = bracket && dir == FlowDir.In && _scene.Style.Route == TlRoute.Tree;
                if (marker && shownWhole is RectangleF mr)
                {
                    (attach, settledOut) = MarkerLanding(mr, to);
                }
                // Endpoints are ordered by flow: an incoming line starts at the far end, and an
                // outgoing one starts at the settled end.
                var stayPts = dir == FlowDir.In ? (attach: to, other: attach) : (attach: attach, other: to);
                var bow = PlannedBow(dir);
                bool noRoute = false;
                // A planned route is looked up only when there is no pane shift; if the plan
                // reports no route, the line is dropped.
                var routed = at.IsEmpty ? PlannedLine(dir, out noRoute) : null;
                if (noRoute) { _noRoute++; return false; }
                // A term of either direction picks its own lane, and a packed bow means another run's term
                // claimed this atom first, so both lines share the carrier's lane rather than spreading to
                // fans.
                if (routed != null && bracket) side = SideOf(routed);
                var c = NewCurve(routed != null ? PathOf(routed, dir)
                    : marker ? MarkerPath(stayPts.attach, stayPts.other)
                    : Route(stayPts.attach, stayPts.other,
                            dir == FlowDir.In ? side : settledOut,
                            dir == FlowDir.In ? settledOut : side,
                            bow, dir != FlowDir.In));
                c.Bulge = bow;
                if (dir == FlowDir.In || routed != null)
                    if (othCells is RectangleF mrr)
                        c.MarkAt = MarkFor(mrr, bracket, side, routed);
                c.Colour = colour; c.Tag = tag; c.Flow = dir;
                c.What = $"edge {a1}";
                // Elastic is set here from the frozen-pane split; MarkLeftItsPanes and KeepInPane
                // may only turn it on later, never off.
                c.Elastic = farInFrozen;
                // Only incoming lines carry a pair order and slot; outgoing ones use 0 and -1.
                c.Order = dir == FlowDir.In ? _order : 0;
                c.Slot = dir == FlowDir.In ? _slot : -1;
                c.OrderText = PairMark(c.Order);
                c.Dotted = _dotted && dir == FlowDir.In;
                if (dir == FlowDir.Out) c.RectB = othCells;
                if (bracket && dir == FlowDir.In && farRect is RectangleF f)
                {
                    c.RectA = f; c.BracketOf = ToRect(f); c.BracketSide = side; ClipBracket(c, farPane);
                }
                // The span on screen: the pane each end drew in, and every other pane its own span
                // crosses between them. An off-screen `Out` runs between the same two panes as an
                // `On` one, so both trim where they stop being shown. Its own later pane is not ended
                // — the measure keeps its report there — but a curve that outlived it is run past
                // what this view can hold (the catching return's exit run), where it must not hold
                // boxes at read-time spans the way an ending line may: the Arriving box's step-back
                // there would overwrite the catcher's.
                var path = c.Path;
                // wP is the path parameter of the settled end: 1 for an incoming line, whose path
                // ends there, and 0 otherwise. wD is the far end.
                double wP = dir == FlowDir.In ? 1 : 0, wD = 1 - wP;
                NoteBehind(c, path, farPane, pane);
                var panes = LinePanes(path, farPane, pane, TargetShown);
                // shown2 holds the parameter intervals inside the visible panes. reach holds the
                // intervals inside those panes widened by Reach at the screen edges.
                var shown2 = path.Inside(panes.Select(Vis).ToList());
                var reach = path.Inside(panes.Select(Allowed).ToList());
                // With the target shown, the visible piece must be the one touching the settled
                // end, and the longest piece is used only when none does.
                var piece = TargetShown
                    ? Holding(shown2, wP) ?? Longest(shown2)
                    : Longest(shown2);
                // The kept span is the reach interval that contains the visible piece's midpoint.
                // With no visible piece, it is the reach interval at the settled end, or the
                // longest one.
                var view = piece is (double pa, double va)
                    ? Holding(reach, (pa + va) / 2)
                    : TargetShown ? Holding(reach, wP) : Longest(reach);
                if (view is not (double u, double v))
                {
                    if (dir == FlowDir.In) _unseenPrec++; else _unseenDep++;
                    return false;
                }
                c.Path = path.Sub(u, v);
                // CutFar says whether the far end was trimmed: for an outgoing line (wD 0) that is
                // the start u, and for an incoming one it is the end v. The 1e-6 tolerance absorbs
                // float noise.
                c.CutFar = wD == 0 ? u > 1e-6 : v < 1 - 1e-6;
                // Brackets come from measured position, not from path sampling: after peeling earlier
                // effects the two side flags still decide which end bitmap to keep.
                c.CutA = u > 1e-6;
                c.CutB = v < 1 - 1e-6;
                // The run length sizes the feed: a short run draws its own sweep and no hold, so its
                // dot count is what speaks instead of the grey.
                Retune(c);
                MarkLeftItsPanes(c, panes);
                _scene.Curves.Add(c);
                FarBox();
                // A curve with no visible piece is still added, since it may reach just past the
                // grid, but it counts as unseen and returns false.
                if (piece == null)
                {
                    _caseD++;
                    if (dir == FlowDir.In) _unseenPrec++; else _unseenDep++;
                    return false;
                }
                if (TargetShown) { _caseB++; }
                else { _caseC++; if (dir == FlowDir.In) _bothDrawnPrec++; else _bothDrawnDep++; }
                return true;
            }

            // --- per-pane bookkeeping ---------------------------------------------------------

            /// <summary>The placed rectangle as a whole box.</summary>
            private OverlayRect WholeBox(Placement p)
            {
                // A measured rectangle is cut to the allowed area of the pane under its clipped
                // centre. A pixel placement keeps its clip.
                if (!p.Rect.IsEmpty)
                    return p.Rect.Intersect(Allowed(PaneAt(new PointF(p.Clipped.CX, p.Clipped.CY))));
                return p.Clipped;
            }

            /// <summary>The packed-cell centre of a placed rectangle: for a pixel placement the
            /// fractions are already screen positions, so the value passed through unread.</summary>
            private static PointF WholeCentre(Placement p)
                => p.Rect.IsEmpty ? new PointF(p.X, p.Y) : new PointF(p.Rect.CX, p.Rect.CY);

            /// <summary>
            /// Which pane a grid cell is drawn in: a frozen cell in its own band, anything else in
            /// the main grid. Geometry only — whether the cell is <i>shown</i> is the caller's
            /// (<see cref="_shown"/>).
            /// </summary>
            private PaneGeom PaneOfCellGeom(int row, int col)
            {
                // With fewer than two panes nothing is frozen, and null means the whole grid.
                if (_panes.Count < 2) return null;
                var main = _panes[_panes.Count - 1]; // horizontal first, vertical last (see Paint's comment)
                var minRow = _panes.Min(q => q.Row);
                var minCol = _panes.Min(q => q.Col);
                var rowBand = _panes.FirstOrDefault(q => q.Row == minRow);
                var colBand = _panes.FirstOrDefault(q => q.Col == minCol);
                // A row is frozen only when the main pane starts lower than the top band and the
                // row falls within that band's NRows. For example, a band at row 1 with 3 rows
                // freezes rows 1 to 3.
                bool rowFrozen = main.Row != minRow && rowBand != null &&
                    row >= minRow && row < minRow + rowBand.NRows;
                bool colFrozen = main.Col != minCol && colBand != null &&
                    col >= minCol && col < minCol + colBand.NCols;
                return _panes.FirstOrDefault(q => q.Row == (rowFrozen ? minRow : main.Row) &&
                                                  q.Col == (colFrozen ? minCol : main.Col));
            }

            /// <summary>
            /// The pane a screen point is drawn in: the one whose clipped rect holds it (±1, for a
            /// point that sits on a seam), or null in plain vertical view.
            /// </summary>
            private PaneGeom PaneAt(PointF pt)
            {
                if (_panes.Count < 2) return null;
                foreach (var g in _panes)
                {
                    var q = g.Clip.Intersect(_client);
                    // The one-pixel slack lets a point lying on a seam still find a pane; the
                    // first pane in list order wins.
                    if (!q.IsEmpty && pt.X >= q.L - 1 && pt.X <= q.R + 1 && pt.Y >= q.T - 1 && pt.Y <= q.B + 1)
                        return g;
                }
                return null;
            }

            /// <summary>The pane's clip within the client — never empty while the pane is live:
            /// <see cref="TlOverlay.Pane"/> falls back to the client as each clip.</summary>
            private OverlayRect Vis(PaneGeom g)
                => g != null && _panes.Count >= 2 ? g.Clip.Intersect(_client) : _shown;

            /// <summary>
            /// A span's own clip plus <see cref="Reach"/> past every edge it came to within a
            /// quarter of a pixel of: a line the way between its two passes only counts as held
            /// here if it would not clear the grid's slab by reaching this far. The grid's pane
            /// is read with <see cref="_shown"/>'s bounds — one geometric fact, not two rounding
            /// views of it — and the end that matched is then known to be the buffer's own edge
            /// rather than the pane's, so an ordinary cell's line is not pushed through a vast
            /// slack at 100%.
            /// </summary>
            private OverlayRect Allowed(PaneGeom g)
            {
                if (g == null || _panes.Count < 2)
                    return new OverlayRect(_shown.L - Reach, _shown.T - Reach, _shown.R + Reach, _shown.B + Reach);
                var c = g.Clip.Intersect(_client);
                // An empty clip is returned as is, so callers intersect with an empty area.
                if (c.IsEmpty) return c;
                return new OverlayRect(
                    Math.Abs(c.L - _shown.L) <= 1 ? c.L - Reach : c.L,
                    Math.Abs(c.T - _shown.T) <= 1 ? c.T - Reach : c.T,
                    Math.Abs(c.R - _shown.R) <= 1 ? c.R + Reach : c.R,
                    Math.Abs(c.B - _shown.B) <= 1 ? c.B + Reach : c.B);
            }

            /// <summary>
            /// Draws a referenced cell's whole data range: one rectangle per pane it crosses, each
            /// cut opposite the seam where the view went on, so a range half off the grid reads as
            /// half while its whole shows. Each strip's own clip — a band row's own columns — bounds
            /// its part before the cut, so a range at the main seam runs only as far as the band's
            /// columns and a one far map does not run into the band's.
            /// </summary>
            private void BleedFill(RectangleF whole, Color colour, Tag tag, BoxKind kind = BoxKind.Ref)
            {
                var wr = ToRect(whole);
                // A single null pane stands for the unfrozen grid, so the loop still runs once.
                var panes = _panes.Count >= 2 ? _panes.Select(x => x) : new[] { (PaneGeom)null };
                void Strip(int l, int t, int rr, int bb, Side inner)
                {
                    var sr = new OverlayRect(l, t, rr, bb);
                    if (!sr.IsEmpty)
                        _scene.Boxes.Add(new Box { Rect = sr, Colour = colour, Dashed = tag == Tag.Inferred,
                                                   Kind = kind, Cut = inner });
                }
                foreach (var g in panes)
                {
                    var part = wr.Intersect(Allowed(g));
                    var c = Vis(g);
                    if (part.IsEmpty) continue;
                    // An empty visible clip draws the part whole, with no cut.
                    if (c.IsEmpty) { Strip(part.L, part.T, part.R, part.B, Side.None); continue; }
                    // The range is split into up to four strips around the visible clip, above,
                    // below, left and right, each marked with the side facing inward. The middle
                    // strips also carry Top (2) or Bottom (8) flags when the range spills past
                    // that edge.
                    Strip(part.L, part.T, part.R, Math.Min(part.B, c.T), Side.Bottom);
                    Strip(part.L, Math.Max(part.T, c.B), part.R, part.B, Side.Top);
                    int ml = Math.Max(part.T, c.T), mr = Math.Min(part.B, c.B);
                    // The flag values follow CutSides: 1 is left, 2 is top, 4 is right and 8 is
                    // bottom.
                    var ends = (Side)((part.T < c.T ? 2 : 0) | (part.B > c.B ? 8 : 0));
                    Strip(part.L, ml, Math.Min(part.R, c.L), mr, Side.Right | ends);
                    Strip(Math.Max(part.L, c.R), ml, part.R, mr, Side.Left | ends);
                }
            }

            /// <summary>Every edge the need run ends on, from one shown hull to another.</summary>
            private static Side CutSides(OverlayRect whole, OverlayRect shown)
                => (Side)((shown.T > whole.T ? 2 : 0) | (shown.B < whole.B ? 8 : 0)
                        | (shown.L > whole.L ? 1 : 0) | (shown.R < whole.R ? 4 : 0));

            private static OverlayRect ToRect(RectangleF r)
                => new((int)Math.Floor((double)r.Left), (int)Math.Floor((double)r.Top), (int)Math.Ceiling((double)r.Right),
                       (int)Math.Ceiling((double)r.Bottom));

            /// <summary>The off-grid end of a line: centred on the cell it names.</summary>
            private static PointF NearestF(RectangleF r, PointF p)
            {
                // The point is clamped into the rectangle; a point strictly inside maps to the
                // centre, and one on or outside the border maps to the nearest border point.
                float x = Math.Max(r.Left, Math.Min(r.Right, p.X));
                float y = Math.Max(r.Top, Math.Min(r.Bottom, p.Y));
                return x > r.Left && x < r.Right && y > r.Top && y < r.Bottom
                    ? new PointF(r.Left + r.Width / 2f, r.Top + r.Height / 2f) : new PointF(x, y);
            }

            /// <summary>
            /// The interval one curve's overlap with a band of views produces, that band's own
            /// pixels as gain holds over — non-null only while the curve still stands on one of
            /// them at <paramref name="u"/>, which <see cref="Reach"/> only the way back could have
            /// let it forfeit on a thumb.
            /// </summary>
            private static (double, double)? Holding(List<(double, double)> ivs, double u)
            {
                foreach (var iv in ivs)
                    if (iv.Item1 - 1e-9 <= u && u <= iv.Item2 + 1e-9) return iv;
                return null;
            }

            private static (double, double)? Longest(List<(double, double)> ivs)
                => ivs.Count == 0 ? null : ivs.OrderByDescending(iv => iv.Item2 - iv.Item1).First();

            /// <summary>A line redrawn short must not keep a count that is more dots than fit.</summary>
            private void Retune(Curve c)
            {
                c.Length = c.Path.Length();
                // The dot count is capped to the range 1 to 6 and scales with length divided by
                // DotSpeed times the UI scale.
                c.Dots = Math.Max(1, Math.Min(6, (int)(c.Length / (DotSpeed * _ui))));
            }

            /// <summary>
            /// The panes a curve's ending is measured against: the two its words live in, plus
            /// every grid pane its span actually crosses when the off-screen selection forces both
            /// ends down — a span only as long as the panes it feeds through would trim to its own
            /// piece under the old rule, which is the gain a "measure, not decay" sweep lost.
            /// Main and frozen columns are geometrically far apart, the frozen row explicitly, and a
            /// curve that also feeds some other frozen band or far map is where a target settles but
            /// a catcher from elsewhere keeps moving. A curve whose end is in view is bound by that
            /// pane alone (its own span now ends at its edge as the view does).
            /// </summary>
            private List<PaneGeom> LinePanes(TraceLinePath path, PaneGeom a, PaneGeom b, bool endShows)
            {
                var s = new List<PaneGeom> { a, b };
                // Unfrozen views and single panes need only the two end panes; one or both may be
                // null.
                if (!Frozen || _panes.Count < 2) return s;
                if (_scene.Style.Route == TlRoute.Route)
                {
                    // The frozen row (its own grid's bands are never where an atom sits): the class
                    // of `cell` beside the selection.
                    foreach (var g in _panes)
                        if (!s.Contains(g) && (g.Row == a?.Row || g.Row == b?.Row))
                            s.Add(g);
                }
                // If the path shows in none of the panes collected so far while its end is shown,
                // every pane is added, so a crossing through another band still counts.
                if (endShows
                    && path.Inside(s.Select(Vis).ToList()).Count == 0)
                    foreach (var g in _panes)
                        if (!s.Contains(g)) s.Add(g); // passes over some other frozen band or far map
                return s;
            }

            /// <summary>
            /// A curve the view is in no state to hold is not the incoming select's: the
            /// breath's own carrier that fixes it is still walking, before the thumb has reached a
            /// settled view at the cell either it or <paramref name="panes"/> can see — the grey
            /// left by the Return having the thumb catch up, not a new selection walking in. The
            /// line stays settled at what its colour looked at ("the last select in play"); a
            /// spectre there would call at the cell that has been cut off for a full step, and on
            /// the next frame re-answers the reading that made its own carrier walk before
            /// either could show it.
            /// </summary>
            private void MarkLeftItsPanes(Curve c, List<PaneGeom> panes)
            {
                // The first two panes are the ends' own panes; any use of a further pane marks the
                // curve as elastic.
                if (panes.Skip(2).Any(g => c.Path.Inside(new[] { Allowed(g) }).Count > 0)) c.Elastic = true;
            }

            /// <summary>
            /// The fictitious pane a cell is drawn in: a frozen cell in its own band, anything
            /// else in the main grid. Which pane a coordinate is <i>currently drawn</i> in is
            /// read from the pane rects under the cursor instead, never from this.
            /// </summary>
            private OverlayRect? PaneOfCell(int row, int col)
            {
                if (_panes.Count < 2) return null;
                var main = _panes[_panes.Count - 1]; // horizontal first, vertical last (see Paint's comment)
                var minRow = _panes.Min(q => q.Row);
                var minCol = _panes.Min(q => q.Col);
                var rowBand = _panes.FirstOrDefault(q => q.Row == minRow);
                var colBand = _panes.FirstOrDefault(q => q.Col == minCol);
                bool rowFrozen = main.Row != minRow && rowBand != null &&
                    row >= minRow && row < minRow + rowBand.NRows;
                bool colFrozen = main.Col != minCol && colBand != null &&
                    col >= minCol && col < minCol + colBand.NCols;
                var g = _panes.FirstOrDefault(q => q.Row == (rowFrozen ? minRow : main.Row) &&
                    q.Col == (colFrozen ? minCol : main.Col));
                if (g == null) return null;
                var rr = g.Clip.Intersect(_client);
                return rr.IsEmpty ? null : rr;
            }

            /// <summary>
            /// The rect an exotic off-grid endpoint is projected onto and clamped within: only
            /// ever the drawn pane under the cursor, or the grid as a whole where the view is
            /// not frozen (the two coincide there).
            /// </summary>
            private OverlayRect PaneRect()
            {
                // The last pane is the main one. With no panes, or an empty clip, the whole client
                // area is used.
                if (_panes.Count == 0) return _client;
                var r = _panes[_panes.Count - 1].Clip.Intersect(_client);
                return r.IsEmpty ? _client : r;
            }

            /// <summary>
            /// An off-screen point's proxy endpoint on the pane's boundary, along the outward
            /// direction from the pane's centre — with two fixes: an end outside the pane on
            /// both sides settles at the <i>nearest corner</i>, not at where that straight
            /// centre-ray crosses the boundary (which on a wide pane picks the top or bottom
            /// edge for anything just above or below the row and never comes near the corner the
            /// end actually lies over); and the settled end is clamped to a band about the edge,
            /// where <see cref="EdgeCross"/> reports the crossing. The outward unit and the axis
            /// the lane selection rides are found first, independent of where the proxy is: a
            /// corner's diagonal takes its axis from the component it leaves the pane along, so
            /// the two lanes through a corner cell stay its near and far instead of collapsing
            /// onto one edge line that carries itself twice.
            /// </summary>
            private PointF Project(PointF t, OverlayRect r, out PointF outward, out bool vertical)
            {
                int dcx = t.X < r.L ? -1 : (t.X >= r.R ? 1 : 0), dcy = t.Y < r.T ? -1 : (t.Y >= r.B ? 1 : 0);
                // Corner projections keep Cap away from each edge and edge projections keep 8,
                // both scaled by the UI, so markers are not cut off. On a small pane the inset
                // stops at half its size.
                float cap = (dcx != 0 && dcy != 0 ? Cap : 8) * _ui; // a corner mark sits in a square cap
                float cl = r.L + Math.Min(cap, r.Width / 2f), cr = r.R - Math.Min(cap, r.Width / 2f);
                float ct = r.T + Math.Min(cap, r.Height / 2f), cb = r.B - Math.Min(cap, r.Height / 2f);
                int dx = t.X < r.L ? -1 : (t.X >= r.R ? 1 : 0), dy = t.Y < r.T ? -1 : (t.Y >= r.B ? 1 : 0);
                var cl2 = new PointF(Math.Max(cl, Math.Min(cr, t.X)), Math.Max(ct, Math.Min(cb, t.Y)));
                if (dx == 0 && dy == 0)
                {
                    // A point at the very centre is taken as pointing down.
                    float ox = t.X - r.CX, oy = t.Y - r.CY;
                    // A zero offset would divide by zero, so it is taken as pointing down.
                    if (Math.Abs(ox) < 1e-3f && Math.Abs(oy) < 1e-3f) oy = 1f;
                    float g = (float)Math.Sqrt(ox * ox + oy * oy);
                    outward = new PointF(ox / g, oy / g);
                    vertical = Math.Abs(ox) >= Math.Abs(oy); // read along x into left/right edges
                    return cl2;
                }
                float mag = (float)Math.Sqrt(dx * dx + dy * dy);
                outward = new PointF(dx / mag, dy / mag);
                // For a corner, the axis is the one along which the point lies further beyond the
                // clamped proxy.
                vertical = dx != 0 && (dy == 0 || Math.Abs(t.X - cl2.X) >= Math.Abs(t.Y - cl2.Y));
                return cl2;
            }

            /// <summary>
            /// The point's direction as its exit axis: a corner's own diagonal takes the axis of
            /// the component that left the drawn pane, which is the edge any lane about it rides.
            /// </summary>
            private static void DirOf(PointF u, Placement fallback, out int dRow, out int dCol)
            {
                // The 0.38 threshold sits below the 0.707 component of a diagonal unit, so a
                // diagonal sets both row and column while a near-axis unit sets one.
                dRow = u.Y < -0.38f ? -1 : u.Y > 0.38f ? 1 : 0;
                dCol = u.X < -0.38f ? -1 : u.X > 0.38f ? 1 : 0;
                // The axis was chosen along whichever coordinate left the drawn band; one that left
                // it along neither reads as no exit from anywhere, which it was not.
                if (dRow == 0 && dCol == 0) { dRow = fallback.DRow; dCol = fallback.DCol; }
            }

            // --- targets ---------------------------------------------------------------------

            internal void InitTarget()
            {
                _selExt = SettledExtent();
                if (!TargetHidden)
                {
                    var selTrue = EndWhole(_selExt, false);
                    // Only a selection extent with positive size is kept; otherwise the earlier
                    // _selTrue is left as it is.
                    if (selTrue is RectangleF sr && sr.Width > 0f && sr.Height > 0f)
                        _selTrue = sr;
                }
                if (_scene.TargetKind != PlaceKind.OffScreen || Theo == null) return;
                // If the theoretical point fails, _selTheo is cleared, so EdgeLine later counts
                // these lines as unplaced.
                if (!Theo.TryPoint(_s.Row, _s.Col, out var sel)) { _selTheo = null; return; }
                _selTheo = sel;
                _targetPane = PaneOfCell(_s.Row, _s.Col) ?? PaneRect();
                var t = Project(sel, _targetPane, out var u, out var _);
                _scene.Target = sel;
                _scene.TargetEdge = t;
                DirOf(u, new Placement(PlaceKind.OffScreen, default, default, 0, 0,
                                       _scene.TargetDRow, _scene.TargetDCol, -1), out var dRow, out var dCol);
                _scene.TargetDRow = dRow;
                _scene.TargetDCol = dCol;
            }

            /// <summary>
            /// Pulls an exotic line back before it is placed: if both its ends lie within the
            /// pane, but the whole curve does not, the controls are clamped inside. Any 0/0 line
            /// is laid there, and a line that lay outside could not draw that hold — a 0/0 hold is
            /// a whole second of sweep.
            /// </summary>
            private void KeepInPane(Curve c)
            {
                if (_panes.Count < 2) return;
                var r = PaneRect();
                float mg = 5f * _ui;
                // A pane smaller than four margins wide or high is left unclamped.
                if (r.Width < 4 * mg || r.Height < 4 * mg) return; // cannot draw any margin inside the pane
                float l = r.L + mg, t = r.T + mg, rr = r.R - mg, b = r.B - mg;
                bool In(PointF q) => q.X >= l - 0.5f && q.X <= rr + 0.5f && q.Y >= t - 0.5f && q.Y <= b + 0.5f;
                PointF Cl(PointF q) => new(Math.Max(l, Math.Min(rr, q.X)), Math.Max(t, Math.Min(b, q.Y)));
                // Only a single curved bezier is clamped; straight or multi-piece paths are left
                // as they are.
                if (c.Path.Count != 1 || c.Path.Straight[0]) return;
                var pc = c.Path.Pieces[0];
                var p1 = pc.P0; var p4 = pc.P3;
                // Clamping applies only when both ends are already inside the margin; then only
                // the control points move.
                if (!In(p1) || !In(p4)) return; // the ends settle inside; only a fan's own outgoing control may cross outside
                var p2 = Cl(pc.P1); var p3 = Cl(pc.P2);
                if (p2 == pc.P1 && p3 == pc.P2) return; // nothing for the clamp to move
                c.Elastic = true; // kept in (so drawn over whole, without its charge), but the
                                  // clamp moved a control the equivariant response advertised and
                                  // a live selection answers at the real one a line later, so the
                                  // motion reads exactly as the soft hold it is
                c.Path = TraceLinePath.One(new OverlayBezier(p1, p2, p3, p4));
                Retune(c);
            }

            // --- the bundle lanes --------------------------------------------------------

            /// <summary>
            /// How many of the already-placed outgoing lines leave this end travelling the same
            /// way: packed side by side they read as one line with a count, and only a fan that
            /// has to cross its line outruns its own controls — a third proxy end, whose aim is
            /// over the same atom and still reads as being with the line.
            /// </summary>
            private int Lane(PointF a, PointF b, List<(PointF, PointF)> before)
            {
                float ux = b.X - a.X, uy = b.Y - a.Y;
                float ul = (float)Math.Sqrt(ux * ux + uy * uy);
                // A segment shorter than a pixel has no direction, so it takes lane 0.
                if (ul < 1f) return 0;
                int lane = 0;
                foreach (var (pa, pb) in before)
                {
                    if (Dist(pb, b) > 4 * _ui && Dist(pa, a) > 4 * _ui) continue; // shares neither end
                    float vx = pb.X - pa.X, vy = pb.Y - pa.Y;
                    float vl = (float)Math.Sqrt(vx * vx + vy * vy);
                    if (vl < 1f) continue;
                    float cross = Math.Abs(ux * vy - uy * vx) / (ul * vl);
                    float along = (ux * vx + uy * vy) / (ul * vl);
                    // Lines sharing an end count as the same lane when they are nearly parallel
                    // (normalised cross product under 0.14) and point the same way (positive dot
                    // product).
                    if (cross < 0.14f && along > 0f) lane++;
                }
                return lane;
            }

            /// <summary>
            /// This line's first unspent lane from the breath that seeded it: packed siblings
            /// already placed in <see cref="_lanes"/> shift this term's bow by one lane each, with
            /// the alternating sign this method carries — the same lane always draws the same way.
            /// First calls, returning lines, and every other source keep a zero lane and their
            /// line's own unchanged bow exactly.
            /// </summary>
            private float PlannedBow(FlowDir dir)
            {
                // Lanes apply only in Arc routing and only with a known end.
                if (_scene.Style.Route != TlRoute.Arc || _end is not (int eRow, int eCol, int eLeft, int eRight))
                    return 0f;
                var key = (dir, eRow, eCol, eLeft, eRight);
                // Each call dequeues one lane per key, so repeated lines get the following lanes
                // in turn. A lane is worth 8 scaled pixels of bow, and an exhausted queue gives 0.
                return _lanes.TryGetValue(key, out var q) && q.Count > 0 ? q.Dequeue() * 8 * _ui : 0f;
            }
        }
    }
}
