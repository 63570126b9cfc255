using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Rows an AutoFilter has hidden are not data in view. This gives an
    /// action the answers it needs about them.
    /// </summary>
    internal static class FilterView
    {
        /// <summary>
        /// The most rows one span is read one row at a time, on a sheet that
        /// cannot be asked for its visible cells. Past it the span is left
        /// unread rather than probed row by row.
        /// </summary>
        internal const int MaxRowReads = 20000;

        /// <summary>
        /// The sheet's filtered row ranges, each (min,max) 1-based inclusive.
        /// One AutoFilter is one range. Every one of them is reported, not the first.
        /// unread says the answer may be incomplete - a filter on the sheet could
        /// not be read.
        /// </summary>
        internal static List<(int min, int max)> Spans(Excel.Worksheet ws, out bool unread)
        {
            // Rows are 1-based and inclusive throughout; a span's max is its first row plus its
            // row count less one, so a range at row 5 of 10 rows gives (5,14).
            var spans = new List<(int min, int max)>();
            // Set only by the sheet's own AutoFilter, so that a sheet filter that was read stops
            // the used range being added for FilterMode.
            var sheetFilter = false;
            var missed = false;
            // The sheet filter is read first so that sheetFilter is known before FilterMode is
            // checked below.
            try { if (ws.AutoFilterMode) Add(ws.AutoFilter, true); }
            catch (Exception e) { missed = true; Log.Warn($"Filtered rows: the sheet filter on '{ActionScope.NameOf(ws, "a sheet")}' could not be read ({e.Message}) - hidden rows in the range are left"); }
            try
            {
                // Each table carries its own AutoFilter, separate from the sheet's, so a filtered
                // table adds its own span.
                foreach (var o in ws.ListObjects)
                    if (o is Excel.ListObject lo) Add(lo.AutoFilter);
            }
            catch (Exception e) { missed = true; Log.Warn($"Filtered rows: the tables on '{ActionScope.NameOf(ws, "a sheet")}' could not be read ({e.Message}) - hidden rows in the range are left"); }
            // FilterMode says a filter is applied, not where: without a sheet
            // filter to name the rows, the used range stands for them.
            try
            {
                if (!sheetFilter && ws.FilterMode)
                {
                    var ur = ws.UsedRange;
                    // A used range starting at row 3 with 8 rows gives the span (3,10).
                    spans.Add((ur.Row, ur.Row + ur.Rows.Count - 1));
                }
            }
            catch (Exception e) { missed = true; Log.Warn($"Filtered rows: the filter mode of '{ActionScope.NameOf(ws, "a sheet")}' could not be read ({e.Message}) - hidden rows in the range are left"); }
            // Any one failed read marks the whole answer as possibly incomplete, though the spans
            // that were read are still returned.
            unread = missed;
            // Callers walk spans in ascending order of their first row; spans may overlap, since a
            // table can sit inside the sheet filter's range.
            return spans.OrderBy(s => s.min).ToList();

            // One AutoFilter's range, when it is filtering.
            void Add(Excel.AutoFilter f, bool sheet = false)
            {
                // A filter that is present but not filtering adds no span, because every row under
                // it is in view.
                try { if (f == null || !f.FilterMode) return; var r = f.Range; spans.Add((r.Row, r.Row + r.Rows.Count - 1)); if (sheet) sheetFilter = true; }
                catch (Exception e) { missed = true; Log.Warn($"Filtered rows: a filter on '{ActionScope.NameOf(ws, "a sheet")}' could not be read ({e.Message}) - hidden rows in the range are left"); }
            }
        }

        /// <summary>
        /// The rows between r1 and r2 (1-based, inclusive) that lie under a
        /// filter and are not visible. When the filters could not be read the
        /// whole band is checked and unread is set.
        /// </summary>
        internal static HashSet<int> HiddenRows(Excel.Worksheet ws, int r1, int r2, out bool unread)
        {
            unread = false;
            var hidden = new HashSet<int>();
            // An empty or reversed band has no rows to hide and reads nothing.
            if (r2 < r1) return hidden;
            var spans = Spans(ws, out var unreadSpans);
            // Unread filters make the whole band suspect, so every row from r1 to r2 is checked
            // for visibility.
            if (unreadSpans) { unread = true; spans = new List<(int min, int max)> { (r1, r2) }; }
            foreach (var (min, max) in spans)
            {
                // Only the part of a span inside r1..r2 is checked; a span with no overlap is
                // skipped.
                int from = Math.Max(min, r1), to = Math.Min(max, r2);
                if (from > to) continue;
                // Rows are hidden unless a visible run marks them, so a run that fails to read
                // leaves all its rows counted as hidden.
                var seen = new bool[to - from + 1];
                foreach (var (vmin, vmax) in VisibleRuns(ws, from, to, ref unread, out _))
                    for (int r = vmin; r <= vmax; r++) seen[r - from] = true;
                for (int i = 0; i < seen.Length; i++)
                    if (!seen[i]) hidden.Add(from + i);
            }
            return hidden;
        }

        /// <summary>
        /// The range of an action and its count, with the hidden rows taken out.
        /// Both, because a caller that trimmed the range and kept the count
        /// still wrote the figure of the visible part into the whole range.
        /// A range with no filtered rows returns as it came.
        /// left is the number of cells that were left as they were; unread says
        /// the answer may be incomplete because a filtered range could not be read.
        /// </summary>
        internal static Excel.Range Visible(Excel.Application app, Excel.Worksheet ws, Excel.Range range,
            out long left, out bool unread)
        {
            left = 0; unread = false;
            // These start inverted, so bottom < top afterwards means no area was seen.
            int top = int.MaxValue, bottom = 0;
            // A multi-area range is measured by its outer rows; the gaps between areas are trimmed
            // later by Intersect.
            try { foreach (Excel.Range a in range.Areas) { top = Math.Min(top, a.Row); bottom = Math.Max(bottom, a.Row + a.Rows.Count - 1); } }
            catch (Exception e)
            {
                Log.Warn($"Filtered rows: the range could not be measured ({e.Message}) - it is left as it was");
                unread = true;
                // The unmeasured range is what went unread: an answer of 0
                // would say nothing was left.
                try { left = Convert.ToInt64(range.CountLarge, System.Globalization.CultureInfo.InvariantCulture); }
                catch { left = 1; }
                // null means no usable range: the caller must not act on it, and left holds the
                // cell count, or 1 when even that failed.
                return null;
            }
            // No areas means nothing to trim, so the range comes back as given.
            if (bottom < top) return range;
            var raw = Spans(ws, out var unreadSpans);
            // As in HiddenRows, unread filters make the whole measured band checked row by row for
            // visibility.
            if (unreadSpans) { unread = true; raw = new List<(int min, int max)> { (top, bottom) }; }
            var spans = raw
                .Select(s => (min: Math.Max(s.min, top), max: Math.Min(s.max, bottom)))
                .Where(s => s.min <= s.max).ToList();
            if (spans.Count == 0) return range;

            // Whole rows per filtered span, never the page as one bounding
            // band: the rows between two filtered spans are taken on their own,
            // and a span already covered takes nothing. Intersect trims the
            // selected rows back to the range.
            var pieces = new List<Excel.Range>();
            // covered is the first row not yet taken; overlapping spans are skipped so no row
            // enters the union twice.
            int covered = top;
            void Take(Excel.Range rows)
            {
                var piece = app.Intersect(range, rows);
                if (piece != null) pieces.Add(piece);
            }
            foreach (var (s0, e0) in spans)
            {
                // The gap before a span is unfiltered and is taken whole; with covered 1 and a
                // span starting at 6, rows 1 to 5 are taken.
                if (s0 > covered) Take(ws.Range[ws.Cells[covered, 1], ws.Cells[s0 - 1, 1]].EntireRow);
                if (e0 >= covered)
                {
                    // A span overlapping one already handled starts at covered, so its earlier
                    // rows are not read again.
                    int a = Math.Max(s0, covered);
                    var runs = VisibleRuns(ws, a, e0, ref unread, out var whole);
                    // The single whole-row range is used when given, so a sheet that reports
                    // visible cells adds one piece rather than one per run.
                    if (whole != null) Take(whole);
                    else foreach (var (rmin, rmax) in runs)
                        Take(ws.Range[ws.Cells[rmin, 1], ws.Cells[rmax, 1]].EntireRow);
                }
                covered = Math.Max(covered, e0 + 1);
            }
            // Rows after the last span are unfiltered and are taken whole.
            if (covered <= bottom) Take(ws.Range[ws.Cells[covered, 1], ws.Cells[bottom, 1]].EntireRow);
            var visible = UnionAll(app, pieces);
            long whole2 = 0, after = 0;
            try
            {
                whole2 = Convert.ToInt64(range.CountLarge, System.Globalization.CultureInfo.InvariantCulture);
                after = visible == null ? 0 : Convert.ToInt64(visible.CountLarge, System.Globalization.CultureInfo.InvariantCulture);
            }
            catch (Exception e) { Log.Info($"Filtered rows: the cells left could not be counted ({e.Message})"); }
            // left is the cells in the range less those that stay; 100 cells with 70 visible gives
            // 30. A failed count leaves both at 0, so 0 is reported.
            left = Math.Max(0, whole2 - after);
            return visible;
        }

        /// <summary>
        /// The contiguous visible runs over rows a-b. A sheet that allows it is
        /// asked for its visible cells; rows then holds the visible rows as one
        /// range. A protected sheet is read row by row, up to MaxRowReads rows.
        /// </summary>
        private static List<(int min, int max)> VisibleRuns(Excel.Worksheet ws, int a, int b, ref bool unread, out Excel.Range rows)
        {
            rows = null;
            var spans = new List<(int min, int max)>();
            // Where visible cells can be asked for, one call answers the whole band; otherwise
            // rows are read one at a time.
            if (!Protection.BlocksSpecialCells(ws))
            {
                var whole = ws.Range[ws.Cells[a, 1], ws.Cells[b, 1]].EntireRow;
                var all = SheetRead.Special(whole, Excel.XlCellType.xlCellTypeVisible, null, ws);
                if (!all.Is(out var visible))
                {
                    unread = true;
                    Log.Info($"Filtered rows: rows {a}:{b} could not be read ({all.Why}) - left");
                    return spans;
                }
                // A null result here means every row a..b is hidden.
                if (visible == null) return spans; // no visible rows at all
                if (a == b) { spans.Add((a, b)); rows = whole; return spans; } // one known-visible row
                // The visible cells of one column give one area per visible
                // run of rows.
                var column = visible.Areas[1].Column;
                Excel.Range col;
                try { col = ws.Range[ws.Cells[a, column], ws.Cells[b, column]]; }
                catch (Exception e) when (Com.Expected(e))
                {
                    unread = true;
                    Log.Info($"Filtered rows: rows {a}:{b} could not be addressed ({Protection.ShortReason(e)}) - left");
                    return spans;
                }
                var inColumn = SheetRead.Special(col, Excel.XlCellType.xlCellTypeVisible, null, ws);
                if (!inColumn.Is(out var vc))
                {
                    unread = true;
                    Log.Info($"Filtered rows: rows {a}:{b} could not be read ({inColumn.Why}) - left");
                    return spans;
                }
                // No visible cell in the column means no visible row.
                if (vc == null) return spans;
                foreach (Excel.Range area in vc.Areas)
                    spans.Add((area.Row, area.Row + area.Rows.Count - 1));
                // The whole-row range for the caller's union,
                // not the column the check ran on.
                rows = vc.EntireRow;
                return spans;
            }
            // A protected sheet is read one row at a time; past the cap the
            // span is left unread instead.
            if (b - a + 1 > MaxRowReads)
            {
                unread = true;
                Log.Info($"Filtered rows: '{ActionScope.NameOf(ws, "the sheet")}' is protected and its filter spans {b - a + 1:N0} rows (over {MaxRowReads:N0}) - rows {a}:{b} are left, not read");
                return spans;
            }
            int? start = null;
            // The loop runs one past b so that a run reaching b is closed and added.
            for (int r = a; r <= b + 1; r++)
            {
                // One row whose read fails must not end the reading: the rows
                // before it are already known visible and its neighbours are
                // still readable one by one.
                bool vis = false;
                // Hidden can come back as something other than a bool; such a row counts as not
                // visible.
                if (r <= b) try { vis = ((Excel.Range)ws.Rows[r]).Hidden is bool hidden && !hidden; }
                catch (Exception e) { unread = true; Log.Info($"Filtered rows: row {r} could not be read ({e.Message}) - left"); }
                if (vis) { start ??= r; }
                else if (start.HasValue) { spans.Add((start.Value, r - 1)); start = null; }
            }
            return spans;
        }

        /// <summary>
        /// The areas' union, built as a balanced tree: left to grow one area
        /// at a time, a long staircase of runs costs the square of its length.
        /// </summary>
        private static Excel.Range UnionAll(Excel.Application app, List<Excel.Range> pieces)
        {
            // No pieces means no visible cells, and the caller gets null.
            if (pieces.Count == 0) return null;
            var level = pieces;
            while (level.Count > 1)
            {
                var next = new List<Excel.Range>((level.Count + 1) / 2);
                for (int i = 0; i < level.Count; i += 2)
                    next.Add(i + 1 < level.Count ? app.Union(level[i], level[i + 1]) : level[i]);
                level = next;
            }
            return level[0];
        }

        /// <summary>The clause an action appends to its finish line.</summary>
        internal static string Clause(long left, bool unread) =>
            left <= 0 ? "" : string.Format("{0:N0} cell(s) hidden by a filter left as they were", left)
                + (unread ? " (some rows could not be read, so they were left too)" : "");
    }
}
