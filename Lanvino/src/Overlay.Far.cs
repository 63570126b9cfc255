/*
 * Places cells outside a sheet window's visible panes in screen pixels: where a pane shows a row
 * or column its own edges are used, and otherwise a SheetSizes table supplies the pixel sizes to
 * add outward from a pane edge. TryPoint, Rect and the two RectIn overloads each start a table
 * query, resolve lines through RowPx, ColPx or FarPx, and report any failure to Miss, which counts
 * and logs it. Verify samples visible cells of the main pane and compares the table's sums with
 * both the pane's edges and Excel's hit test. It records the result in static collections that
 * every reader shares, keyed by table, zoom, DPI and pane layout, which ForgetWitness clears for
 * one table. Counters and timings gathered along the way feed Summary.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Geometry for far cells: where the size table says a column or row is,
    // relative to the visible pane's edges.
    //
    // The table's sizes are checked against Excel: Verify reads its spans
    // against Excel's hit test once per sheet, zoom, DPI and pane layout; a
    // span that misses is logged, and the view's lines then take their places
    // from Excel's hit test.
    internal sealed class OffGridReader
    {
        // A column out past where anything has been used.
        internal const int PastUsed = 256;
        private readonly GridFrame _f;
        private readonly SheetSizes _t;
        /// <summary>
        /// Counts far lines that FarPx placed successfully; lines taken from a pane's own edges are
        /// not counted.
        /// </summary>
        internal int RunPlaced;
        /// <summary>
        /// Counts calls to Miss, so one per failed query, not one per failed line.
        /// </summary>
        internal int Unplaced;
        /// <summary>
        /// Accumulated milliseconds spent building the table in the constructor and inside FarPx.
        /// </summary>
        internal double Ms;
        /// <summary>
        /// COM call count from the most recent Verify run, copied from the hit-test tally.
        /// </summary>
        internal int VerifyCom;
        /// <summary>
        /// Set by Verify after a miss whose hit test was not refused; it holds what UseHitEdges
        /// returned.
        /// </summary>
        internal bool SettleAgain;

        // The check waits this many settles after a miss.
        private const int MissBackoff = 10;

        // The span reads this settle; the table's horizons.
        internal int Spans { get { return _t.Reads; } }
        internal int RowHorizon { get { return _t.RowHorizon; } }
        internal int ColHorizon { get { return _t.ColHorizon; } }

        internal OffGridReader(GridFrame f, string key, string version = null)
            : this(f, key, version, null, null, null) { }

        /// <summary>
        /// Results per (row, col), with null stored for a miss, so a failed cell is answered from
        /// here and not retried or logged again for as long as this reader lives.
        /// </summary>
        private readonly Dictionary<(int, int), PointF?> _cells =
            new Dictionary<(int, int), PointF?>();

        internal OffGridReader(GridFrame f, string key, string version,
            AxisRuns.SpanReader rows, AxisRuns.SpanReader cols, UsedReader used)
        {
            _f = f;
            // Table construction time is charged to Ms, so Summary's timing includes it.
            long t = Stopwatch.GetTimestamp();
            _t = SheetSizes.For(f, key, version, rows, cols, used);
            Ms += (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
        }

        // A cell's centre in screen pixels, remembered per cell
        internal bool TryPoint(int row, int col, out PointF pt)
        {
            PointF? cached;
            if (_cells.TryGetValue((row, col), out cached))
            {
                // A cached null gives a default point and false, matching the first miss.
                pt = cached.GetValueOrDefault();
                return cached.HasValue;
            }
            pt = default(PointF);
            // Each query opens a new table query before any reads.
            _t.BeginQuery();
            PointF? found = null;
            // The column is read first, and the row is read only if the column resolved, so a
            // missing column costs no row read.
            var x = ColPx(col);
            if (x.HasValue)
            {
                var y = RowPx(row);
                if (y.HasValue)
                    found = new PointF(
                        (float)((x.Value.Item1 + x.Value.Item2) / 2.0),
                        (float)((y.Value.Item1 + y.Value.Item2) / 2.0));
            }
            // The result is cached before Miss runs, so the log fires once per cell.
            _cells[(row, col)] = found;
            if (found.HasValue) { pt = found.Value; return true; }
            Miss(row, col);
            return false;
        }

        // The rectangle covering the block of cells from (r1,c1) to (r2,c2)
        internal bool Rect(int r1, int c1, int r2, int c2, out RectangleF rect)
        {
            rect = default(RectangleF);
            PaneGeom main = _f.Main;
            // The range is cut back to the table's horizons or the main
            // pane's last line, whichever is further
            int rh = Math.Max(RowHorizon, main.Row + main.NRows - 1);
            int ch = Math.Max(ColHorizon, main.Col + main.NCols - 1);
            r2 = Math.Max(r1, Math.Min(r2, rh));
            c2 = Math.Max(c1, Math.Min(c2, ch));
            _t.BeginQuery();
            // Each read runs only if the one before it succeeded; the first null stops the chain
            // and is reported as a miss at the top-left cell.
            var a = RowPx(r1);
            var b = a.HasValue ? RowPx(r2) : null;
            var l = b.HasValue ? ColPx(c1) : null;
            var r = l.HasValue ? ColPx(c2) : null;
            if (!r.HasValue) { Miss(r1, c1); return false; }
            // Left and top come from the starting cell's leading edges, and right and bottom from
            // the ending cell's trailing edges.
            rect = RectangleF.FromLTRB(
                (float)l.Value.Item1, (float)a.Value.Item1,
                (float)r.Value.Item2, (float)b.Value.Item2);
            return true;
        }

        // A cell's rectangle in a given pane: the pane's own edges where it
        // holds the row or column, the size table where it does not.
        internal bool RectIn(PaneGeom g, int row, int col, out RectangleF rect)
        {
            rect = default(RectangleF);
            _t.BeginQuery();
            // A pane's own edges are used only when it holds the row and has edges; otherwise the
            // far read is measured from this pane, not from the main pane.
            var ys = g.HasRow(row) && g.RowEdge.Length > 0
                ? new ValueTuple<double, double>(
                    g.RowEdge[row - g.Row], g.RowEdge[row - g.Row + 1])
                : (ValueTuple<double, double>?)FarPx(true, row, g);
            var xs = g.HasCol(col) && g.ColEdge.Length > 0
                ? new ValueTuple<double, double>(
                    g.ColEdge[col - g.Col], g.ColEdge[col - g.Col + 1])
                : (ValueTuple<double, double>?)FarPx(false, col, g);
            // null is a refused read
            if (!ys.HasValue || !xs.HasValue) { Miss(row, col); return false; }
            rect = RectangleF.FromLTRB((float)xs.Value.Item1, (float)ys.Value.Item1,
                (float)xs.Value.Item2, (float)ys.Value.Item2);
            return true;
        }

        internal bool RectIn(PaneGeom g, int r1, int c1, int r2, int c2,
            out RectangleF rect)
        {
            rect = default(RectangleF);
            PaneGeom main = _f.Main;
            // Same clamping as Rect, always against the main pane even when g is another pane.
            int rh = Math.Max(RowHorizon, main.Row + main.NRows - 1);
            int ch = Math.Max(ColHorizon, main.Col + main.NCols - 1);
            r2 = Math.Max(r1, Math.Min(r2, rh));
            c2 = Math.Max(c1, Math.Min(c2, ch));
            RectangleF a, b;
            // Each corner opens its own query through RectIn; if either corner fails, that corner
            // has already been reported to Miss.
            if (!RectIn(g, r1, c1, out a) || !RectIn(g, r2, c2, out b)) return false;
            rect = RectangleF.FromLTRB(a.Left, a.Top, b.Right, b.Bottom);
            return true;
        }

        private void Miss(int row, int col)
        {
            ++Unplaced;
            _t.NoteUnplaced();
            // The reason depends on whether the table's last read ran out of time, as opposed to a
            // refused read.
            string why = _t.LastTimedOut
                ? "this settle's size-read time was spent"
                  + " - the idle build finishes the table and settles again"
                : "a size read was refused";
            string sheet = _f.Sheet;
            // Logging is rated under one key per sheet, so many misses on a sheet share a single
            // rate and carry a running number n.
            OverlayHost.LogRated("far-unplaced|" + sheet, n =>
                "Overlay geometry: a far cell (r" + row + "c" + col + " on '" + sheet
                + "') is not placed - the size table does not have its rows or columns yet ("
                + why + ") (#" + n + ")");
        }

        private (double, double)? RowPx(int row)
        {
            // The first pane that holds the row and has edges wins; if none does, FarPx measures
            // from the main pane.
            PaneGeom g = _f.Panes.FirstOrDefault(
                p => p.HasRow(row) && p.RowEdge.Length > 0);
            if (g != null) return new ValueTuple<double, double>(
                g.RowEdge[row - g.Row], g.RowEdge[row - g.Row + 1]);
            return FarPx(true, row);
        }

        private (double, double)? ColPx(int col)
        {
            PaneGeom g = _f.Panes.FirstOrDefault(
                p => p.HasCol(col) && p.ColEdge.Length > 0);
            if (g != null)
                return new ValueTuple<double, double>(
                    g.ColEdge[col - g.Col], g.ColEdge[col - g.Col + 1]);
            return FarPx(false, col);
        }

        // One far line, placed by the size table: the span between the pane's
        // visible end and the line, added outward from the pane's edge, then
        // the line's own size. A line inside the pane is not a far line.
        private (double, double)? FarPx(bool rows, int n, PaneGeom from = null)
        {
            from = from ?? _f.Main;
            int[] edge = rows ? from.RowEdge : from.ColEdge;
            int first = rows ? from.Row : from.Col;
            int count = rows ? from.NRows : from.NCols;
            // The edge array must have one more entry than the visible line count; anything else
            // is treated as a refused read.
            if (edge.Length != count + 1) return null;
            long t = Stopwatch.GetTimestamp();
            try
            {
                double lead;
                long size;
                // Past the pane's end, the gap is the summed size of the lines between the last
                // visible line and n. For example, with first = 10, count = 30 and edge[30] = 600,
                // n = 45 reads rows 40..44; if they total 100, then lead = 700, and a row size of
                // 20 gives (700, 720).
                if (n >= first + count)
                {
                    long gap;
                    if (!_t.Px(rows, first + count, n - 1, _f.Scale, out gap)) return null;
                    lead = edge[count] + gap;
                }
                else if (n < first)
                {
                    long gap;
                    if (!_t.Px(rows, n, first - 1, _f.Scale, out gap)) return null;
                    lead = edge[0] - gap;
                }
                else return null;
                if (!_t.Px(rows, n, n, _f.Scale, out size)) return null;
                ++RunPlaced;
                return new ValueTuple<double, double>(lead, lead + size);
            }
            finally
            {
                // Timing is added in finally, so failed and early returns are charged too.
                Ms += (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
            }
        }

        internal string ReadTally()
        {
            return _t.ReadTally();
        }

        // The settle's far-geometry summary
        internal string Summary()
        {
            // The trailing note explains misses only when there were any, choosing the reason by
            // whether the table's read time was cut.
            return "far geometry " + Ms.ToString("F1") + " ms: " + RunPlaced
                + " line(s) placed by the size table (" + _t.Reads
                + " span read(s) this settle, " + _t.RowRuns + " row run(s) cached, "
                + "columns " + (_t.ColsLoaded ? "read" : "not read yet")
                + (_t.Repaired > 0 ? ", " + _t.Repaired + " repaired" : "") + "), "
                + Unplaced + " not placed"
                + (Unplaced > 0 ? _t.Cut
                    ? " (size-read time spent: the idle build finishes the table and settles again)"
                    : " (a size read was refused, or read time spent outside a settle)"
                    : "");
        }

        /// <summary>
        /// The frame this reader was built on, exposed as-is.
        /// </summary>
        internal GridFrame FrameRead { get { return _f; } }

        // Forgets the checks passed and the waits after a miss for one table
        internal static void ForgetWitness(string tableKey)
        {
            // Witness keys begin with the table key and a bar, so this prefix matches exactly that
            // table's entries.
            string prefix = tableKey + "|";
            Witnessed.RemoveWhere(k => k.StartsWith(prefix, StringComparison.Ordinal));
            // The keys are copied with ToList first, because removing from a Dictionary while
            // enumerating it throws.
            foreach (string k in MissWait.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                MissWait.Remove(k);
        }

        // The views whose table sizes agreed with Excel's hit test, and the
        // settles left to wait after a miss
        private static readonly HashSet<string> Witnessed = new HashSet<string>();
        private static readonly Dictionary<string, int> MissWait = new Dictionary<string, int>();

        internal string Verify()
        {
            PaneGeom g = _f.Main;
            Window win = _f.Win;
            // The check needs a window and full edge arrays for the main pane; otherwise it
            // returns an empty line and records nothing.
            if (win == null || g.RowEdge.Length != g.NRows + 1 || g.ColEdge.Length != g.NCols + 1) return "";
            // One key per table, zoom, DPI, pane count and frozen state, so a view passes the
            // check once.
            string wtag = _t.Key + "|" + _f.Zoom + "|" + _f.Dpi + "|"
                + _f.Panes.Count + "|" + _f.IsFrozen;
            if (Witnessed.Contains(wtag)) return "";
            // After a miss the check waits before judging again
            int wait;
            // A miss stores 9; the next nine calls count it down and return, and the tenth runs
            // the check again.
            if (MissWait.TryGetValue(wtag, out wait) && wait > 0)
            {
                MissWait[wtag] = wait - 1;
                return "";
            }
            List<int> rows = Shown(g.RowPts, g.RowEdge, g.Clip.T, g.Clip.B);
            List<int> cols = Shown(g.ColPts, g.ColEdge, g.Clip.L, g.Clip.R);
            if (rows.Count == 0 || cols.Count == 0) return "";
            var t = Stopwatch.GetTimestamp();
            int com = 0, checkd = 0, mismatch = 0, lost = 0;
            var bad = new List<string>();
            bool refused = false;
            var spots = new HashSet<(int, int)>();

            // The hit test runs in a per-monitor-v2 DPI context
            IntPtr dpi = OverlayGeometry.Native.SetThreadDpiPmV2();
            try
            {
                // The pairs are quarter positions within the shown rows and columns (corners,
                // centre and one off-centre cell). With 21 shown rows, the row picks are indices
                // 0, 10, 20 and, for the pair (1, 3), 5.
                foreach (var c in new[] { Tuple.Create(0, 0), Tuple.Create(2, 2),
                    Tuple.Create(4, 4), Tuple.Create(0, 4), Tuple.Create(4, 0),
                    Tuple.Create(1, 3) })
                {
                    int ri = rows[Math.Min(rows.Count - 1, c.Item1 * (rows.Count - 1) / 4)];
                    int ci = cols[Math.Min(cols.Count - 1, c.Item2 * (cols.Count - 1) / 4)];
                    // With few shown lines, several picks land on the same cell; the set skips
                    // repeats.
                    if (!spots.Add((ri, ci))) continue;
                    int row = g.Row + ri, col = g.Col + ci;
                    long rows0, rheight, cols0, cwidth;
                    // The table sums from the pane's first line up to the cell to predict its
                    // leading edge. If any read fails, the cell is counted as lost.
                    if (!_t.Px(true, g.Row, row - 1, _f.Scale, out rows0)
                        || !_t.Px(true, row, row, _f.Scale, out rheight)
                        || !_t.Px(false, g.Col, col - 1, _f.Scale, out cols0)
                        || !_t.Px(false, col, col, _f.Scale, out cwidth))
                    { lost++; continue; }
                    int fx = g.ColEdge[0] + (int)cols0, fy = g.RowEdge[0] + (int)rows0;
                    int tx = fx + (int)cwidth, ty = fy + (int)rheight;
                    // A disagreement with the pane's edges is recorded, but the cell still goes on
                    // to the hit test.
                    if (fx != g.ColEdge[ci] || fy != g.RowEdge[ri]
                        || tx != g.ColEdge[ci + 1] || ty != g.RowEdge[ri + 1])
                        bad.Add("r" + row + "c" + col + ": table [" + fx + "," + fy + "," + tx + "," + ty
                            + "] vs the pane's edges [" + g.ColEdge[ci] + "," + g.RowEdge[ri] + ","
                            + g.ColEdge[ci + 1] + "," + g.RowEdge[ri + 1] + "]");
                    // Cells under 7 pixels on either axis are passed over, since the two inset
                    // points need room.
                    if (tx - fx < 7 || ty - fy < 7) { lost++; continue; }
                    // Two points inside the cell, near its corners
                    var pts = new[] { new KeyValuePair<int, int>(fx + 2, fy + 2),
                        new KeyValuePair<int, int>(tx - 3, ty - 3) };
                    bool inpane = true;
                    foreach (var pt in pts)
                        if (!g.Clip.Contains(pt.Key, pt.Value)) inpane = false;
                    if (!inpane) { lost++; continue; }
                    string wrong = null; bool cut = false;
                    foreach (var pt in pts)
                    {
                        int hrow, hcol, hlastRow, hlastCol;
                        // Screen points are formed by adding the frame's screen origin to
                        // pane-relative pixels; com accumulates the call count.
                        string there = OverlayGeometry.HitCell(win,
                            _f.ScreenX + pt.Key, _f.ScreenY + pt.Value,
                            ref com, out hrow, out hcol, out hlastRow, out hlastCol);
                        // A negative row from the hit test ends this cell as lost rather than
                        // judging it.
                        if (hrow < 0) { cut = true; break; }
                        // The hit result is a block from (hrow, hcol) to (hlastRow, hlastCol); the
                        // expected cell must lie inside it.
                        if (hrow > row || row > hlastRow || hcol > col || col > hlastCol)
                        {
                            wrong = "r" + row + "c" + col + " at (" + pt.Key + "," + pt.Value
                                + ") Excel says " + there;
                            break;
                        }
                    }
                    if (cut) { lost++; continue; }
                    ++checkd;
                    if (wrong != null) bad.Add(wrong);
                    else ++mismatch;
                }
            }
            catch (Exception e)
            {
                // Any exception ends the sampling; refused keeps the outcome to logging only.
                bad.Add("Excel's hit test refused (" + e.GetType().Name + ")");
                refused = true;
            }
            finally
            {
                // The thread's earlier DPI context is restored even after a throw.
                OverlayGeometry.Native.RestoreThreadDpi(dpi);
            }
            double ms = (Stopwatch.GetTimestamp() - t) * 1000.0 / Stopwatch.Frequency;
            VerifyCom = com;
            string line = "Overlay geometry: size-table witness on '" + _f.Sheet + "' at zoom "
                + _f.Zoom + " dpi " + _f.Dpi + " (scale " + _f.Scale.ToString("F4") + ", "
                + (_f.IsFrozen ? "frozen" : _f.IsSplit ? "split" : "unfrozen") + ") - "
                + mismatch + " of " + checkd + " cell(s) across the view where Excel's hit test"
                + " puts them, " + lost + " passed over (a shape, tiny, cut, or sizes not read yet)"
                + " (" + ms.ToString("F1") + " ms, about " + com + " COM calls)";
            // A pass needs at least one checked cell and no recorded disagreement; only then is
            // the view added to Witnessed.
            if (bad.Count == 0 && checkd > 0)
            {
                if (Witnessed.Count > 512) Witnessed.Clear();
                Witnessed.Add(wtag);
                Log.Info(line + "; once per sheet, zoom, dpi and pane layout");
                return line;
            }
            if (MissWait.Count > 512) MissWait.Clear();
            // Any other outcome, including when every cell was passed over, starts the wait.
            MissWait[wtag] = MissBackoff - 1;
            if (bad.Count > 0)
            {
                // Short-circuiting means UseHitEdges is not called when the hit test was refused.
                SettleAgain = !refused && OverlayGeometry.UseHitEdges(_f);
                line += " - MISSED: " + string.Join("; ", bad)
                    + " (" + (refused ? "logged only"
                        : "this view's lines now take their places from Excel's hit test")
                    + "; judged again in " + MissBackoff + " settles)";
                OverlayHost.LogRated("geo-witness-miss|" + _f.Sheet, n =>
                    line + " (#" + n + ")");
            }
            return line;
        }

        // Where the screen shows cells: the pane's own points that land
        // between its visible edges (a hidden column or row has a zero point)
        private static List<int> Shown(double[] pts, int[] edge, int lo, int hi)
        {
            var shown = new List<int>();
            for (int a = 0; a < pts.Length; a++)
                if (pts[a] > 0 && edge[a] >= lo && edge[a + 1] <= hi) shown.Add(a);
            return shown;
        }

        /// <summary>
        /// Returns the last used row and column through out parameters, with a bool for success.
        /// </summary>
        internal delegate bool UsedReader(out int lastRow, out int lastCol);
    }
}
