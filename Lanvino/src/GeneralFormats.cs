using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;
using Point = System.Windows.Point;

namespace Lanvino
{
    /// <summary>The General-formatted cells inside a restore's write area, found before the write so that
    /// their format can be put back to General after it. Each area is asked for its format whole first,
    /// and only an area that comes back mixed is walked in uniform pieces, within a budget of probes.</summary>
    internal sealed class GeneralFormats
    {
        /// <summary>Format probes a restore may spend.</summary>
        internal const int ReadBudget = 20_000;

        /// <summary>Areas whose format could not be read, and cells whose format could not be put back.</summary>
        internal int Unchecked { get; private set; }

        private readonly List<Excel.Range> _general = new List<Excel.Range>();

        /// <summary>
        /// The budget is shared across calls by ref, so one restore can spend it over several
        /// targets. A failure anywhere only adds to Unchecked; the cells found so far are still
        /// returned.
        /// </summary>
        internal static GeneralFormats Before(Excel.Range target, ref int budget)
        {
            var found = new GeneralFormats();
            Excel.Areas areas;
            int n;
            try { areas = target.Areas; }
            catch (Exception ex) { Log.Error("General formats: the restore's areas could not be listed", ex); found.Unchecked++; return found; }
            try { n = areas.Count; }
            catch { found.Unchecked++; return found; }
            for (var a = 1; a <= n; a++)
            {
                Excel.Range area;
                int rows, cols;
                try { area = areas[a]; rows = area.Rows.Count; cols = area.Columns.Count; }
                catch { found.Unchecked++; continue; }
                // A false Scan means the area was only partly read or not read at all, and it
                // counts once toward Unchecked.
                if (!found.Scan(area, rows, cols, ref budget)) found.Unchecked++;
            }
            return found;
        }

        /// <param name="budget">Decremented per probe; at zero the area is left unread.</param>
        private bool Scan(Excel.Range area, int rows, int cols, ref int budget)
        {
            if (budget <= 0) return false;
            budget--;
            object first;
            try { first = area.NumberFormat; }
            catch { return false; }
            // A string answer means the whole area has one format, so one probe settles it; a
            // mixed area answers with a non-string.
            if (first is string nf) { if (IsGeneral(nf)) _general.Add(area); return true; }

            // The budget is copied into a local for the delegates and written back after the walk.
            var left = budget;                  // a ref local cannot be captured
            var ok = true;
            var found = new List<Excel.Range>();
            var settled = UniformScan.Walk(1, 1, rows, cols, rows >= cols,
                delegate (int r1, int c1, int r2, int c2, out string v)
                {
                    v = null;
                    if (left <= 0) return UniformScan.Answer.Stop;
                    // Each sub-range probe costs one unit; once the budget runs out the walk stops
                    // and the area is reported unsettled.
                    left--;
                    try
                    {
                        var got = Sub(area, r1, c1, r2, c2).NumberFormat;
                        if (!(got is string s)) return UniformScan.Answer.Mixed;
                        v = s;
                        return UniformScan.Answer.Uniform;
                    }
                    catch { ok = false; return UniformScan.Answer.Stop; }
                },
                delegate (int r1, int c1, int r2, int c2, string nf)
                { if (IsGeneral(nf)) found.Add(Sub(area, r1, c1, r2, c2)); },
                null, false, true);
            // The budget is written back even when the walk stopped early, so later areas see what
            // was actually spent.
            budget = left;
            _general.AddRange(found);
            return settled && ok;
        }

        /// <returns>Cells put back to General.</returns>
        internal int PutBack()
        {
            var putBack = 0;
            foreach (var g in _general)
            {
                try
                {
                    // Cells already General are skipped and not counted, so the return value
                    // counts only actual writes.
                    if (g.NumberFormat is string nf && IsGeneral(nf)) continue; // still General
                    g.NumberFormat = "General";
                    putBack++;
                }
                catch (Exception ex)
                {
                    Unchecked++;
                    Log.Error($"General formats: {TypedCells.SafeAddr(g)} could not be put back to General", ex);
                }
            }
            return putBack;
        }

        private static bool IsGeneral(string nf) => string.Equals(nf, "General", StringComparison.OrdinalIgnoreCase);

        private static Excel.Range Sub(Excel.Range area, int r1, int c1, int r2, int c2)
            => ((Excel.Range)area.Cells[r1, c1]).Resize[r2 - r1 + 1, c2 - c1 + 1];
    }

    /// <summary>Writes a grid of number formats back as ranges: the rectangles are grouped by their format
    /// string and each group is written in chunks of at most MaxRectsPerWrite rectangles.</summary>
    internal static class GroupedRestore
    {
        internal const int MaxRectsPerWrite = 1000;

        /// <param name="put">The writer: a range and the number format to put on it.</param>
        /// <param name="failed">Optional: a chunk whose write threw. Left null, the exception
        /// propagates.</param>
        /// <param name="only">Optional: which formats are written at all.</param>
        internal static void Write(Excel.Application app, Excel.Worksheet ws, string[,] grid, int baseRow,
                                   int baseCol, Action<Excel.Range, string> put,
                                   Action<List<(int r1, int c1, int r2, int c2)>, string, Exception> failed = null,
                                   Func<string, bool> only = null)
        {
            foreach (var group in FormatRestorePlan.Group(grid, baseRow, baseCol))
            {
                if (only != null && !only(group.Format)) continue;
                // For example, 2,500 rectangles in one format are written in three chunks of
                // 1,000, 1,000 and 500.
                for (var i = 0; i < group.Rects.Count; i += MaxRectsPerWrite)
                {
                    var chunk = group.Rects.GetRange(i, Math.Min(MaxRectsPerWrite, group.Rects.Count - i));
                    // With no failure handler, the first failing chunk ends the whole write; with
                    // one, the remaining chunks and groups still run.
                    if (failed == null)
                        put(Painting.UnionOf(app, ws, chunk), group.Format);
                    else
                        try { put(Painting.UnionOf(app, ws, chunk), group.Format); }
                        catch (Exception ex) { failed(chunk, group.Format, ex); }
                }
            }
        }
    }
}
