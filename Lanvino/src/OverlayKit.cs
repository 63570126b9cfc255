using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The overlay layer's shared parts: where a cell or range lies on each pane of the view,
    /// including what is scrolled off it, how a part is framed in a scene, label placement and
    /// the rated log lines that say why something was not drawn.
    /// </summary>
    internal static class OverlayKit
    {
        /// <summary>
        /// The reader for geometry past the view's edges, keyed by the book and the sheet.
        /// Null when the frame has no sheet.
        /// </summary>
        internal static OffGridReader FarGeometry(GridFrame frame, string bookKey, string version)
        {
            if (frame.Ws == null) return null;
            return new OffGridReader(frame, bookKey + "|" + frame.Sheet, version);
        }

        internal static OffGridReader FarGeometry(GridFrame frame)
        {
            try
            {
                var wb = (frame.Ws as Excel._Worksheet)?.Parent as Excel.Workbook;
                return wb == null ? null : FarGeometry(frame, XBook.IdOf(wb), null);
            }
            catch (Exception ex)
            {
                OverlayHost.LogRated("kit|far|" + ex.GetType().Name,
                    k => string.Format("Overlay: the far geometry could not be made for '{0}' ({1}) - what needs it is left out (#{2})",
                        frame.Sheet, ex.GetType().Name, k));
                return null;
            }
        }

        /// <summary>
        /// A range's part on every pane it touches: the visible rectangle, which range ends each
        /// part really reaches and, when asked for, the part's whole rectangle — from the pane's
        /// own ladder when the range lies inside the pane, else from the far reader for the pane
        /// that owns it.
        /// </summary>
        internal static List<PanePart> PaneParts(GridFrame frame, int r1, int c1, int r2, int c2, bool wantFull = false, Func<OffGridReader> far = null)
        {
            var parts = new List<PanePart>();
            // An inverted range has no parts; an empty list, not null, lets callers iterate
            // without a check.
            if (r2 < r1 || c2 < c1) return parts;
            for (int i = 0; i < frame.Panes.Count; i++)
            {
                var g = frame.Panes[i];
                int lastRow = g.Row + g.NRows - 1, lastCol = g.Col + g.NCols - 1;
                int top = Math.Max(r1, g.Row), bottom = Math.Min(r2, lastRow);
                int left = Math.Max(c1, g.Col), right = Math.Min(c2, lastCol);
                // A pane whose edge ladders are shorter than its rows or columns plus one cannot
                // be indexed for the far edge, so it is skipped rather than read out of bounds.
                if (top > bottom || left > right || g.RowEdge.Length < g.NRows + 1 || g.ColEdge.Length < g.NCols + 1) continue;
                // Edge ladders hold one more entry than cells: cell k's left edge is ColEdge[k -
                // Col] and its right edge ColEdge[k - Col + 1]. For a pane starting at column 5,
                // columns 6..7 span ColEdge[1] to ColEdge[3].
                var rect = new OverlayRect(g.ColEdge[left - g.Col], g.RowEdge[top - g.Row],
                                           g.ColEdge[right - g.Col + 1], g.RowEdge[bottom - g.Row + 1]);
                var area = g.Clip.Intersect(frame.Cells);
                var vis = rect.Intersect(area);
                if (vis.IsEmpty) continue;
                var part = new PanePart
                {
                    Pane = i, Visible = vis, Clip = area,
                    Left = left == c1 && vis.L == rect.L, Top = top == r1 && vis.T == rect.T,
                    Right = right == c2 && vis.R == rect.R, Bottom = bottom == r2 && vis.B == rect.B
                };
                // Drawn and its edge flags start as the visible part; Shapes.Bled may later grow
                // them toward the whole rectangle.
                part.Drawn = vis;
                part.DLeft = part.Left;
                part.DTop = part.Top;
                part.DRight = part.Right;
                part.DBottom = part.Bottom;
                if (wantFull)
                {
                    // A range wholly inside this pane is measured from the pane's own ladder; only
                    // a range reaching past it needs the far reader, and only on the pane that
                    // owns it, so one range is not grown on several panes.
                    if (r1 >= g.Row && r2 <= lastRow && c1 >= g.Col && c2 <= lastCol)
                        part.Full = new RectangleF(rect.L, rect.T, rect.Width, rect.Height);
                    else if (Owns(frame, i, r1, c1, r2, c2))
                    {
                        // The caller's far supplier is preferred so one reader can serve many
                        // calls; without it a new reader is made per call.
                        var reader = far == null ? FarGeometry(frame) : far();
                        // Ends past the reader's horizon cannot be measured, so Full stays null
                        // and the part is drawn only as far as it is visible.
                        if (reader != null && r2 <= reader.RowHorizon && c2 <= reader.ColHorizon
                            && reader.RectIn(g, r1, c1, r2, c2, out RectangleF whole))
                            part.Full = whole;
                    }
                }
                parts.Add(part);
            }
            return parts;
        }

        /// <summary>
        /// Whether pane `i` owns the range: a single pane owns everything; in a split view the
        /// main (last) pane does; in a frozen view the pane whose frozen or scrolling rows and
        /// columns hold the range.
        /// </summary>
        internal static bool Owns(GridFrame frame, int i, int r1, int c1, int r2, int c2)
        {
            int count = frame.Panes.Count;
            // With one pane there is nothing to share, so any range belongs to it.
            if (count == 1) return true;
            var g = frame.Panes[i];
            var main = frame.Main;
            // In a split view every pane shows the same sheet, so only the last pane may own a
            // range, and only one that starts at or past that pane's first row and column.
            if (!frame.IsFrozen) return i == count - 1 && r1 >= g.Row && c1 >= g.Col;
            int minRow = frame.Panes.Min(q => q.Row);
            int minCol = frame.Panes.Min(q => q.Col);
            // A frozen axis shows up as the main pane starting after the lowest row or column of
            // any pane.
            bool frozenRows = main.Row != minRow;
            bool frozenCols = main.Col != minCol;
            int lastFrozenRow = 0, lastFrozenCol = 0;
            if (frozenRows)
            {
                var topPane = frame.Panes.First(q => q.Row == minRow);
                lastFrozenRow = topPane.Row + topPane.NRows - 1;
            }
            if (frozenCols)
            {
                var leftPane = frame.Panes.First(q => q.Col == minCol);
                lastFrozenCol = leftPane.Col + leftPane.NCols - 1;
            }
            // The frozen pane owns a range lying wholly in the frozen rows; a scrolling pane owns
            // one starting after them. A range straddling the freeze line is owned by neither on
            // that axis.
            bool rowsOk = !frozenRows || (g.Row == minRow ? r1 >= g.Row && r2 <= lastFrozenRow : r1 > lastFrozenRow);
            bool colsOk = !frozenCols || (g.Col == minCol ? c1 >= g.Col && c2 <= lastFrozenCol : c1 > lastFrozenCol);
            return rowsOk && colsOk;
        }

        /// <summary>
        /// A visible placement's part on its pane: the placement clipped to the pane's window,
        /// each end flagged when the part really reaches it. When the placement was clamped, an
        /// end that lies on the pane's own first or last edge is not a range end, and no whole
        /// rectangle is given.
        /// </summary>
        internal static PanePart PartOf(Placement pl, GridFrame frame, bool clamped = false)
        {
            if (!pl.IsVisible || pl.Clipped.IsEmpty || pl.Pane < 0 || pl.Pane >= frame.Panes.Count) return null;
            var g = frame.Panes[pl.Pane];
            var area = g.Clip.Intersect(frame.Cells);
            var vis = pl.Clipped.Intersect(area);
            if (vis.IsEmpty) return null;
            // the clamp: an edge of the placement that sits on the pane's own outer edge is not a range end
            bool okL = false, okT = false, okR = false, okB = false;
            // The pane's own edges are checked only when its ladders have exactly one entry more
            // than its cells; otherwise no end is treated as clamped.
            if (clamped && g.ColEdge.Length == g.NCols + 1 && g.RowEdge.Length == g.NRows + 1)
            {
                okL = pl.Rect.L == g.ColEdge[0]; okR = pl.Rect.R == g.ColEdge[g.NCols];
                okT = pl.Rect.T == g.RowEdge[0]; okB = pl.Rect.B == g.RowEdge[g.NRows];
            }
            return new PanePart
            {
                Pane = pl.Pane, Visible = vis, Clip = area,
                Full = clamped ? (RectangleF?)null : RectangleF.FromLTRB(pl.Rect.L, pl.Rect.T, pl.Rect.R, pl.Rect.B),
                Left = !okL && vis.L == pl.Rect.L, Top = !okT && vis.T == pl.Rect.T,
                Right = !okR && vis.R == pl.Rect.R, Bottom = !okB && vis.B == pl.Rect.B, Drawn = vis,
                DLeft = !okL && vis.L == pl.Rect.L, DTop = !okT && vis.T == pl.Rect.T,
                DRight = !okR && vis.R == pl.Rect.R, DBottom = !okB && vis.B == pl.Rect.B
            };
        }

        /// <summary>
        /// Frame a part's drawn rectangle: a part whose every edge is its own gets a plain
        /// rectangle; otherwise the fill is drawn first and only the part's own edges are stroked,
        /// leaving the edges the view cut open.
        /// </summary>
        internal static void Frame(OverlayScene scene, PanePart part, Color? stroke, float width, Color? fill,
                                   bool dashed = false, float radius = 0f)
        {
            var r = part.Drawn;
            if (r.IsEmpty) return;
            scene = part.On(scene);
            // With no stroke, or with every drawn edge its own, one plain rectangle is enough, and
            // the radius and dash apply only there.
            if (!stroke.HasValue || part.DAllReal)
                { scene.Rect(r, stroke, width, fill, radius, dashed); return; }
            // The fill is laid down before the sides so the sides are drawn over it and not hidden
            // by it.
            if (fill.HasValue) scene.Rect(r, null, 0, fill, 0, false);     // shade first, line over it
            if (width <= 0f) return;
            // Each side is stroked on its own, so an edge the view cut is left open rather than
            // closed by a line that is not the range's end.
            float[] pat = dashed ? new[] { 3f, 2f } : null;
            var ink = stroke.Value;
            void Side(PointF a, PointF b)
                => scene.Curve(OverlayBezier.Arc(a, b, 0), ink, Ink.Parsed, width, false, pat, true);
            if (part.DTop) Side(new PointF(r.L, r.T), new PointF(r.R, r.T));
            if (part.DBottom) Side(new PointF(r.L, r.B), new PointF(r.R, r.B));
            if (part.DLeft) Side(new PointF(r.L, r.T), new PointF(r.L, r.B));
            if (part.DRight) Side(new PointF(r.R, r.T), new PointF(r.R, r.B));
        }

        /// <summary>The pane's scroll axes: bit 1 columns/X, bit 2 rows/Y — measured against the last (main) pane's clip.</summary>
        internal static int PaneAxes(IReadOnlyList<PaneGeom> panes, PaneGeom g)
        {
            var view = panes[panes.Count - 1];
            // A pane whose clip starts at or past the main pane's left edge scrolls in columns,
            // and one at or past its top scrolls in rows; the main pane always gets both bits, 3.
            return (g.Clip.L >= view.Clip.L ? 1 : 0) | (g.Clip.T >= view.Clip.T ? 2 : 0);
        }

        /// <summary>
        /// The bands behind a scrolling pane: above it when it scrolls in rows and does not start
        /// at the shown area's top, beside it when it scrolls in columns and does not start at the
        /// shown area's left — each stretched by Shapes.Reach on the shown area's outer edges.
        /// </summary>
        internal static List<OverlayRect> BehindBands(IReadOnlyList<PaneGeom> panes, OverlayRect shown, OverlayRect area, PaneGeom g)
        {
            var bands = new List<OverlayRect>(2);
            if (panes.Count < 2) return bands;
            var c = g.Clip.Intersect(area);
            if (c.IsEmpty) return bands;
            int axes = PaneAxes(panes, g);
            // Edges within one pixel of the shown area's edge count as that edge, so rounding does
            // not add or drop a band.
            bool above = (axes & 2) != 0 && Math.Abs(c.T - shown.T) > 1;
            bool beside = (axes & 1) != 0 && Math.Abs(c.L - shown.L) > 1;
            // Where the pane meets the shown area's right or bottom edge the band runs on by Reach
            // past it; inside the view it stops at the pane.
            int right = Math.Abs(c.R - shown.R) <= 1 ? c.R + Shapes.Reach : c.R;
            int bottom = Math.Abs(c.B - shown.B) <= 1 ? c.B + Shapes.Reach : c.B;
            if (above)
                bands.Add(new OverlayRect(beside || Math.Abs(c.L - shown.L) <= 1 ? c.L - Shapes.Reach : c.L,
                                          c.T - Shapes.Reach, right, c.T));
            if (beside)
                bands.Add(new OverlayRect(c.L - Shapes.Reach,
                                          above || Math.Abs(c.T - shown.T) > 1 ? c.T : c.T - Shapes.Reach, c.L, bottom));
            return bands;
        }

        /// <summary>
        /// The range's parts behind each scrolling pane: the rows and columns the pane scrolls,
        /// read through the far reader, clipped to each of the pane's behind bands.
        /// </summary>
        internal static List<(PaneGeom Pane, int Axes, OverlayRect Rect, OverlayRect Area)> BehindParts(
            IReadOnlyList<PaneGeom> panes, OverlayRect shown, OverlayRect area, OffGridReader theo, int r1, int c1, int r2, int c2)
        {
            var parts = new List<(PaneGeom Pane, int Axes, OverlayRect Rect, OverlayRect Area)>();
            if (panes.Count < 2) return parts;
            var main = panes[panes.Count - 1];
            int minRow = panes.Min(q => q.Row);
            int minCol = panes.Min(q => q.Col);
            var topPane = panes.FirstOrDefault(q => q.Row == minRow);
            var leftPane = panes.FirstOrDefault(q => q.Col == minCol);
            // The first scrolling row is the one just after the frozen top pane's rows; with no
            // frozen rows it is the lowest row.
            int firstScrollRow = main.Row != minRow && topPane != null ? minRow + topPane.NRows : minRow;
            int firstScrollCol = main.Col != minCol && leftPane != null ? minCol + leftPane.NCols : minCol;
            // Rows and columns are read as far as the far reader or the main pane reaches,
            // whichever is further.
            int rowEnd = Math.Max(theo.RowHorizon, main.Row + main.NRows - 1);
            int colEnd = Math.Max(theo.ColHorizon, main.Col + main.NCols - 1);
            foreach (var g in panes)
            {
                int axes = PaneAxes(panes, g);
                if (axes == 0) continue;
                var bands = BehindBands(panes, shown, area, g);
                if (bands.Count == 0) continue;
                bool rows = (axes & 2) != 0;
                bool cols = (axes & 1) != 0;
                // A pane that scrolls on an axis covers the scrolling rows or columns on it;
                // otherwise only the frozen ones, so each part is read once per pane.
                int top = Math.Max(r1, rows ? firstScrollRow : minRow);
                int bottom = Math.Min(Math.Min(r2, rowEnd), rows ? rowEnd : firstScrollRow - 1);
                int left = Math.Max(c1, cols ? firstScrollCol : minCol);
                int right = Math.Min(Math.Min(c2, colEnd), cols ? colEnd : firstScrollCol - 1);
                if (top > bottom || left > right) continue;
                // The whole rectangle is found from its first and last cells; if either cannot be
                // placed, the pane gets no behind part.
                if (!theo.RectIn(g, top, left, out RectangleF first) || !theo.RectIn(g, bottom, right, out RectangleF last)) continue;
                // Floor and ceiling round outward so the rectangle covers every pixel of the cells
                // it holds.
                var rect = new OverlayRect((int)Math.Floor(first.Left), (int)Math.Floor(first.Top),
                                           (int)Math.Ceiling(last.Right), (int)Math.Ceiling(last.Bottom));
                foreach (var band in bands)
                {
                    var drawn = rect.Intersect(band);
                    if (!drawn.IsEmpty) parts.Add((g, axes, rect, drawn));
                }
            }
            return parts;
        }

        /// <summary>
        /// Add a label, moved inside `within` when its box would stick out; a moved (or forced)
        /// label is pinned. Returns whether it was pinned.
        /// </summary>
        internal static bool LabelOrPin(OverlayScene scene, OverlayRect within, PointF at, string text, Color fg, Color bg,
                                        LabelAnchor anchor, float size, bool forcePin = false)
        {
            var label = new OverlayScene.LabelItem { At = at, Text = text ?? "", Fg = fg, Bg = bg, Size = size, Anchor = anchor };
            var box = label.Box();
            float dx = 0f, dy = 0f;
            if (box.Right > within.R) dx = within.R - box.Right;
            // The left test comes after the right shift, so a label wider than `within` keeps its
            // left edge inside; the same holds for the top.
            if (box.Left + dx < within.L) dx = within.L - box.Left;
            if (box.Bottom > within.B) dy = within.B - box.Bottom;
            if (box.Top + dy < within.T) dy = within.T - box.Top;
            bool moved = dx != 0f || dy != 0f;
            if (moved) label.At = new PointF(at.X + dx, at.Y + dy);
            // A label that was moved no longer sits at its point, so it is pinned.
            if (moved || forcePin) label.Pinned = true;
            scene.Items.Add(label);
            return moved || forcePin;
        }

        /// <summary>One rated log line saying why a view drew nothing. Repeats of the reason drop to a count.</summary>
        internal static void Abstain(string view, GridFrame frame, string reason)
        {
            string sheet = frame?.Sheet ?? "";
            // The reason and the sheet are part of the rating key, so each reason on each sheet is
            // rated on its own.
            OverlayHost.LogRated("standalone-why|" + view + "|" + reason + "|" + sheet,
                k => string.Format("{0}: nothing drawn{1} - {2} (#{3})",
                    view, sheet.Length > 0 ? " on '" + sheet + "'" : "", reason, k));
        }

        /// <summary>
        /// One pane's part of a range: its visible rectangle, the pane's window, the part's whole
        /// rectangle when known, which range ends it really reaches, and the rectangle it is
        /// drawn at with the edges of that rectangle that are the part's own.
        /// </summary>
        internal sealed class PanePart
        {
            internal int Pane;                       // index in GridFrame.Panes
            internal OverlayRect Visible;            // the drawn rectangle — the shape clipped to the pane's window
            internal OverlayRect Clip;               // the pane's window (within the cell area): its shapes clip to it
            internal RectangleF? Full;               // the part's whole rectangle, unclamped to the view
            internal bool Left, Top, Right, Bottom;  // each range end really reached, not cut by the view
            internal OverlayRect Drawn;              // the rectangle the part is drawn at this frame
            internal int BehindAxes;                 // 0: drawn in the module's own scene; bit 1 columns/X, bit 2 rows/Y: drawn in
                                                     // the behind scene for those scroll axes (OverlayScene.BehindScene)
            internal bool DLeft, DTop, DRight, DBottom; // Drawn's edges that are the part's own end, not a cut

            internal bool AllReal => Left && Top && Right && Bottom;

            /// <summary>The scene this part draws in: the module's own, or its behind scene for the part's scroll axes.</summary>
            internal OverlayScene On(OverlayScene scene) => BehindAxes == 0 ? scene : scene.BehindScene(BehindAxes);

            internal bool DAllReal => DLeft && DTop && DRight && DBottom;

            internal bool OnScreen => !Visible.IsEmpty;

            /// <summary>The part's visible rectangle, float.</summary>
            internal RectangleF Shown => RectangleF.FromLTRB(Visible.L, Visible.T, Visible.R, Visible.B);

            /// <summary>The part's whole rectangle, float: Full when measured, else the visible rectangle.</summary>
            internal RectangleF Whole => Full ?? Shown;
        }

        /// <summary>
        /// A view's shapes layer: the parts of cells and ranges on every pane, grown past the view
        /// where their whole rectangle is known, and the count of those that could not be.
        /// </summary>
        internal sealed class Shapes
        {
            /// <summary>How far, in pixels, a pane at an outer edge of the shown area may draw past it.</summary>
            internal const int Reach = 516096;
            internal const int MaxFarMergeReads = 64;                  // far-merge reads per Shapes instance
            private readonly GridFrame _f;
            private readonly System.Func<OffGridReader> _far;
            private readonly OverlayRect _shown;                       // the union of the panes' visible cell areas
            private readonly OverlayRect[] _allowed;                   // per-pane draw areas: the pane's visible area, with the reach above
                                                                       // on each outer edge of the shown area
            private int _mergeReads;
            internal int NotPreDrawn;                                   // parts with nothing known to draw — the caller logs this count

            internal Shapes(GridFrame frame, System.Func<OffGridReader> far)
            {
                _f = frame;
                _far = far;
                var visPanes = frame.Panes.Select(p => p.Clip.Intersect(frame.Cells)).ToArray();
                // Empty panes are left out of the union, and with no visible pane the shown area
                // stays empty.
                _shown = visPanes.Where(c => !c.IsEmpty).Aggregate(default(OverlayRect), (u, c) => u.Union(c));
                // a single pane or a frozen view may draw past the shown area's outer edges by Reach;
                // a split view's panes stay within their own visible area
                _allowed = new OverlayRect[visPanes.Length];
                for (int i = 0; i < visPanes.Length; i++)
                {
                    var c = visPanes[i];
                    // An empty pane gets no reach, and its draw area stays empty.
                    bool reach = !c.IsEmpty && (frame.Panes.Count == 1 || frame.IsFrozen);
                    _allowed[i] = !reach ? c :
                        new OverlayRect(Math.Abs(c.L - _shown.L) <= 1 ? c.L - Reach : c.L,
                                        Math.Abs(c.T - _shown.T) <= 1 ? c.T - Reach : c.T,
                                        Math.Abs(c.R - _shown.R) <= 1 ? c.R + Reach : c.R,
                                        Math.Abs(c.B - _shown.B) <= 1 ? c.B + Reach : c.B);
                }
            }

            /// <summary>The shapes layer's shown area.</summary>
            internal OverlayRect Shown => _shown;

            /// <summary>
            /// One range's parts on every pane it touches: the visible parts, grown to their whole
            /// rectangle where known; then, for each owning pane the range is not visible on, its
            /// part from the far reader; then the parts behind the scrolling panes.
            /// </summary>
            internal List<PanePart> Range(int r1, int c1, int r2, int c2)
            {
                var parts = OverlayKit.PaneParts(_f, r1, c1, r2, c2, wantFull: true, far: _far);
                var drawn = new HashSet<int>();
                foreach (var p in parts)
                {
                    drawn.Add(p.Pane);
                    // A part with a measured whole rectangle is grown to it; one without, that is
                    // still cut on some side, is counted as not drawn past the view.
                    if (p.Full is RectangleF full)
                        Bled(p, full, ClampedEnds(r2, c2));
                    else if (!p.AllReal) NotPreDrawn++;       // unmeasured: the bare part and this count say it
                }
                for (int i = 0; i < _f.Panes.Count; i++)
                {
                    // A pane that already has a visible part, or does not own the range, gets no
                    // far part; only one pane grows the range.
                    if (drawn.Contains(i) || !OverlayKit.Owns(_f, i, r1, c1, r2, c2)) continue;
                    // The supplier is called once per pane and may return null.
                    var far = _far();
                    RectangleF part;
                    if (far == null || !far.RectIn(_f.Panes[i], r1, c1, r2, c2, out part))
                        { NotPreDrawn++; continue; }            // the far reader could not place the range on this pane
                    var owner = _f.Panes[i].Clip.Intersect(_f.Cells);
                    var q = new PanePart { Pane = i, Visible = default, Clip = owner, Full = part };
                    // An empty bleed means nothing of the part lies in the pane's draw area, so
                    // the part is dropped rather than added.
                    if (Bled(q, part, ClampedEnds(r2, c2))) parts.Add(q);       // an empty bleed: nothing of the part in the pane's draw area
                }
                AddBehind(parts, r1, c1, r2, c2);
                return parts;
            }

            /// <summary>
            /// The parts behind the scrolling panes of a frozen view (OverlayKit.BehindParts),
            /// each drawn in the behind scene for its pane's scroll axes.
            /// </summary>
            private void AddBehind(List<PanePart> parts, int r1, int c1, int r2, int c2)
            {
                // Behind parts exist only in frozen views with more than one pane.
                if (!_f.IsFrozen || _f.Panes.Count < 2) return;
                var far = _far();
                if (far == null) return;
                foreach (var b in OverlayKit.BehindParts(_f.Panes, _shown, _f.Cells, far, r1, c1, r2, c2))
                    parts.Add(new PanePart { Pane = _f.Panes.ToList().IndexOf(b.Pane), Visible = default,
                        Clip = b.Pane.Clip.Intersect(_f.Cells),
                        Full = RectangleF.FromLTRB(b.Rect.L, b.Rect.T, b.Rect.R, b.Rect.B), Drawn = b.Area,
                        BehindAxes = b.Axes, DLeft = b.Area.L == b.Rect.L, DTop = b.Area.T == b.Rect.T,
                        DRight = b.Area.R == b.Rect.R, DBottom = b.Area.B == b.Rect.B });
            }

            /// <summary>
            /// One cell's parts: a visible cell's part (grown to its whole rectangle where known)
            /// plus its behind parts; an off-screen cell's merged area as a range.
            /// </summary>
            internal List<PanePart> Cell(int row, int col)
            {
                // A change in MergeClamps across Place shows that this placement was clamped.
                int clampsBefore = OverlayGeometry.MergeClamps;
                var pl = OverlayGeometry.Place(_f, row, col, true);
                bool clamped = OverlayGeometry.MergeClamps != clampsBefore;
                if (pl.IsVisible)
                {
                    var q = PartOf(pl, _f, clamped);
                    if (q == null) return new List<PanePart>();
                    if (q.Full is RectangleF full)
                        Bled(q, full, default);
                    else NotPreDrawn++;
                    var parts = new List<PanePart> { q };
                    AddBehind(parts, row, col, row, col);
                    return parts;
                }
                // A cell that is neither visible nor off-screen gets no parts.
                if (pl.Kind != PlaceKind.OffScreen) return new List<PanePart>();
                if (!FarMerge(row, col, out int r1, out int c1, out int r2, out int c2)) { NotPreDrawn++; return new List<PanePart>(); }
                return Range(r1, c1, r2, c2);
            }

            /// <summary>Whether the range's last row and column lie past what the far reader and the main pane reach.</summary>
            private (bool row, bool col) ClampedEnds(int r2, int c2)
            {
                var far = _far();
                return far == null ? (false, false) :
                    (r2 > Math.Max(far.RowHorizon, _f.Main.Row + _f.Main.NRows - 1),
                     c2 > Math.Max(far.ColHorizon, _f.Main.Col + _f.Main.NCols - 1));
            }

            /// <summary>Grow a pane's part to its whole rectangle within the pane's draw area. Returns false
            /// when nothing of the part is left to draw.</summary>
            private bool Bled(PanePart part, RectangleF full, (bool row, bool col) clampedEnd)
            {
                // Floor and ceiling round outward, so the target covers every pixel of the whole
                // rectangle.
                var target = new OverlayRect((int)Math.Floor(full.Left), (int)Math.Floor(full.Top),
                                             (int)Math.Ceiling(full.Right), (int)Math.Ceiling(full.Bottom));
                var allowed = _allowed[part.Pane];
                var d = target.Intersect(allowed);
                if (d.IsEmpty) return false;
                part.Drawn = d;
                part.DLeft = d.L == target.L;
                part.DTop = d.T == target.T;
                // A clamped last column or row is not the range's own end, so its edge is left
                // open even when the drawn edge matches.
                part.DRight = d.R == target.R && !clampedEnd.col;
                part.DBottom = d.B == target.B && !clampedEnd.row;
                return true;
            }

            /// <summary>
            /// An off-view cell's merged area: the cell itself when there is no sheet or it is not
            /// merged, else its MergeArea. At most MaxFarMergeReads reads; a failed read is logged
            /// and the cell is not drawn.
            /// </summary>
            private bool FarMerge(int row, int col, out int r1, out int c1, out int r2, out int c2)
            {
                r1 = r2 = row; c1 = c2 = col;
                if (_f.Ws == null) return true;                         // no sheet: the cell alone
                // The merge reads are capped per instance; once spent, off-view cells are not
                // drawn and count as not drawn past the view.
                if (_mergeReads >= MaxFarMergeReads) return false;
                _mergeReads++;
                try
                {
                    Excel.Range cell = ((Excel._Worksheet)_f.Ws).Cells[row, col];
                    // MergeCells may be other than a bool, such as null; anything but true leaves
                    // the cell alone.
                    if (cell.MergeCells is bool merged && merged)
                    {
                        Excel.Range area = cell.MergeArea;
                        r1 = area.Row; c1 = area.Column;
                        // A merge area at row 4 spanning 3 rows ends at row 6.
                        r2 = r1 + area.Rows.Count - 1; c2 = c1 + area.Columns.Count - 1;
                    }
                    return true;
                }
                catch (Exception ex)
                {
                    var sheet = _f.Sheet;
                    OverlayHost.LogRated("kit|far-merge|" + ex.GetType().Name,
                        k => string.Format("Overlay: whether r{0}c{1} on '{2}' is merged could not be read ({3}) - it is not drawn past the view (#{4})",
                            row, col, sheet, ex.GetType().Name, k));
                    return false;
                }
            }

            /// <summary>
            /// The shapes layer's finish: the count line, then the bleed areas — each behind scene
            /// grows over its own static bounds, and the main scene, when its shapes reach past the
            /// shown area, over an extension of it.
            /// </summary>
            internal void Finish(OverlayScene scene, string view)
            {
                if (NotPreDrawn > 0)
                {
                    int n = NotPreDrawn;
                    var sheet = _f.Sheet;
                    OverlayHost.LogRated("kit|not-predrawn|" + view + "|" + sheet,
                        k => string.Format("{0}: {1} shape(s) on '{2}' not drawn past the view - their whole rectangle could not be read exactly (or the merge-read cap was spent); each shows when a settle brings it on screen (#{3})",
                            view, n, sheet, k));
                }
                // With no shown area there is nothing to bleed from.
                if (_shown.IsEmpty) return;
                if (scene.Behind != null)
                    foreach (var bs in scene.Behind.Values)
                    {
                        if (bs.IsEmpty) continue;
                        var bb = bs.StaticBounds();
                        bs.Bleed(_shown, _shown, new OverlayRect((int)Math.Floor(bb.Left), (int)Math.Floor(bb.Top),
                                                                 (int)Math.Ceiling(bb.Right), (int)Math.Ceiling(bb.Bottom)).Union(_shown));
                    }
                if (scene.IsEmpty) return;
                var sb = scene.StaticBounds();
                var shapes = new OverlayRect((int)Math.Floor(sb.Left), (int)Math.Floor(sb.Top),
                                             (int)Math.Ceiling(sb.Right), (int)Math.Ceiling(sb.Bottom));
                // Shapes that stay inside the shown area need no bleed.
                if (shapes.L >= _shown.L && shapes.T >= _shown.T && shapes.R <= _shown.R && shapes.B <= _shown.B) return;
                // The bleed grows the shown area by 30% of its height and 12% of its width on each
                // side: a 1000 by 600 area grows by 120 and 180.
                int eh = (int)(_shown.Height * 0.30), ew = (int)(_shown.Width * 0.12);
                var extension = new OverlayRect(_shown.L - ew, _shown.T - eh, _shown.R + ew, _shown.B + eh);
                scene.Bleed(_shown, extension, shapes.Union(extension).Union(_shown));
            }
        }
    }

    /// <summary>Helpers for colours as Excel hands them over.</summary>
    internal static class ExcelLook
    {
        /// <summary>Whether Excel's value is known: neither null nor DBNull.</summary>
        internal static bool Known(object o) => o != null && !(o is DBNull);

        /// <summary>Excel's colour value as a System.Drawing.Color.</summary>
        internal static Color Bgr(double v) => ExcelColor.ToColor((int)v);

        /// <summary>A cell's fill value, with 0 read as "no fill" (null).</summary>
        internal static object UniformFill(object color)
            => color is double v && v == 0 ? null : color;

        /// <summary>The background blended 30% toward the pen colour; grey when the pen colour is missing, zero or out of range.</summary>
        internal static System.Drawing.Color Blend(System.Drawing.Color bg, object pc)
        {
            // A pen colour outside 0..0xFFFFFF, zero or not a double falls back to grey 96,96,96.
            var pen = pc is double pv && pv >= 0 && pv <= 0xFFFFFF && pv != 0 ? Bgr(pv) : System.Drawing.Color.FromArgb(96, 96, 96);
            const float k = 0.3f;
            // Each channel moves 30% toward the pen and is truncated toward the background: bg 200
            // and pen 100 give 200 + (int)(-30.0) = 170.
            return System.Drawing.Color.FromArgb(bg.R + (int)((pen.R - bg.R) * k), bg.G + (int)((pen.G - bg.G) * k), bg.B + (int)((pen.B - bg.B) * k));
        }
    }
}
