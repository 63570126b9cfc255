using System;
using System.Collections.Generic;
using System.Diagnostics;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Bulk-read a large worksheet without building a cell-by-cell picture.
    ///
    /// This walks the used rectangle in fixed bands, and a formula that repeats
    /// down a column is fetched once and parsed once. A read the budget cuts off
    /// part-way still tells the caller everything it managed to find.</summary>
    internal static class LargeSheets
    {
        /// <summary>Cells per band - the walk's working set, so its memory does not
        /// grow with the sheet.</summary>
        internal const int BandCells = 49152;
        /// <summary>The wall-clock ceiling for one sheet's walk - a large sheet is a
        /// long task, and a read that stops says so instead of going silent.</summary>
        internal const long BudgetMs = 5000;

        /// <summary>One distinct formula across the whole walk - formulas repeat
        /// down columns, and the parser is the expensive half of a read, so the
        /// walk parses each distinct formula once.</summary>
        internal sealed class Formula
        {
            internal string Text = "";
            internal RefTokens.Answer Answer;
            internal List<(int R, int C)> Cells;
        }

        /// <summary>What one sheet's walk found.</summary>
        internal sealed class Read
        {
            internal readonly List<Formula> Unique = new List<Formula>();
            internal int FormulaCells;
            internal int UnreadCells;
            internal string Sheet = "";
            /// <summary>False when the read stopped early - <see cref="Why"/> names where.</summary>
            internal bool Complete = true;
            internal string Why;
        }

        /// <summary>Reads one worksheet's used range in bands. Always returns what it
        /// gathered; <see cref="Read.Complete"/> says whether the whole sheet was
        /// reached.</summary>
        internal static Read Scan(Excel.Worksheet ws, ICollection<string> sheets = null, string book = null,
                                  Func<RefTokens.Answer, bool> track = null)
        {
            var sw = Stopwatch.StartNew();
            var read = new Read { Sheet = ActionScope.NameOf(ws, "a sheet") };
            var atBody = new Dictionary<string, Formula>(StringComparer.Ordinal);
            int row0, col0, rowN, colN;
            try
            {
                var used = ws.UsedRange;
                row0 = used.Row; col0 = used.Column;
                rowN = used.Rows.Count; colN = used.Columns.Count;
            }
            catch (Exception ex)
            {
                read.Complete = false;
                read.Why = "its used range could not be read (" + NameDelete.FirstLine(ex.Message) + ")";
                return read;
            }
            // Above 250,000 cells the used range may run far past the real content, so the walk is
            // trimmed to the content end. No end found leaves 0 rows to walk.
            if ((long)rowN * colN > 250000)
            {
                try
                {
                    var end = SnapshotBuilder.CountAEnd(ws.Application, ws, row0, col0, row0 + rowN - 1, col0 + colN - 1, out string endWhy);
                    // Both coordinates come from one call; Item1 is the last row and Item2 the
                    // last column.
                    rowN = end.HasValue ? end.GetValueOrDefault().Item1 - row0 + 1 : 0;
                    if (end.HasValue) colN = end.GetValueOrDefault().Item2 - col0 + 1;
                }
                catch (Exception ex) { Log.Info($"Large sheets: '{read.Sheet}' reads its whole used range, its content end did not come back ({NameDelete.FirstLine(ex.Message)})"); }
            }
            // A band holds about BandCells cells whatever the width: 12 columns give 4,096 rows
            // per band. A sheet wider than BandCells still walks one row at a time.
            int band = Math.Max(1, BandCells / Math.Max(1, colN));
            for (int start = 0; start < rowN; start += band)
            {
                // The budget is checked between bands and again between rows, so one slow band can
                // overrun it by at most a row's work.
                if (sw.ElapsedMilliseconds > BudgetMs)
                {
                    read.Complete = false;
                    read.Why = string.Format("the read ran out of time at row {0:N0} of {1:N0}", row0 + start, row0 + rowN - 1);
                    break;
                }
                int n = Math.Min(band, rowN - start);
                Excel.Range band0;
                object[,] r1c1, body;
                bool[,] isFormula;
                var continuations = new List<(int Col, int R1, int R2)>();
                try
                {
                    // Excel positions are 1-based; start is an offset into the used range, not a
                    // row number.
                    band0 = ((Excel.Range)ws.Cells[row0 + start, col0]).Resize[n, colN];
                    // HasFormula answers false for a band with no formula at all,
                    // true when every cell holds one, and anything else for a mix -
                    // only a mix is classified cell by cell.
                    object hf = band0.HasFormula;
                    // This skip happens before any formula text is fetched, so a band with no
                    // formulas costs a single COM call.
                    if (hf is bool && !(bool)hf) continue;
                    r1c1 = Grid(band0.FormulaR1C1);
                    body = Grid(FormulaAccessor.Read(band0));
                    // Sized n+1 by colN+1 so it can be indexed 1-based like the grids Excel
                    // returns; row 0 and column 0 are never used.
                    isFormula = new bool[n + 1, colN + 1];
                    if (hf is bool && (bool)hf)
                    {
                        for (int rr = 1; rr <= n; rr++)
                            for (int cc = 1; cc <= colN; cc++) isFormula[rr, cc] = true;
                    }
                    else SnapshotBuilder.ClassifyFormulas(body, Grid(band0.Value2), isFormula, n, colN,
                        (c, r1, r2) => ((Excel.Range)band0.Cells[r1, c]).Resize[r2 - r1 + 1, 1].HasFormula, out string whyFlags, continuations);
                }
                catch (Exception ex)
                {
                    read.Complete = false;
                    read.Why = string.Format("rows {0:N0}-{1:N0} could not be read ({2})", row0 + start, row0 + start + n - 1, NameDelete.FirstLine(ex.Message));
                    break;
                }
                foreach (var seg in continuations)
                {
                    // Continuation segments are counted as formula cells with no text read, so
                    // they raise both totals by their length.
                    read.FormulaCells += (seg.R2 - seg.R1 + 1);
                    read.UnreadCells += seg.R2 - seg.R1 + 1;
                }
                // The band's new distinct formulas are collected first and handed
                // to the parser together, in one batch.
                var fresh = new List<Formula>();
                var cellsByKey = track == null ? null
                    : new Dictionary<Formula, List<(int R, int C)>>();
                bool stop = false;
                for (int rr = 0; rr < n && !stop; rr++)
                {
                    if (sw.ElapsedMilliseconds > BudgetMs)
                    {
                        stop = true;
                        read.Complete = false;
                        read.Why = string.Format("the read ran out of time at row {0:N0} of {1:N0}", row0 + start + rr, row0 + rowN - 1);
                        break;
                    }
                    for (int cc = 0; cc < colN; cc++)
                    {
                        if (!isFormula[rr + 1, cc + 1]) continue;
                        read.FormulaCells++;
                        // The R1C1 text is the dedup key because a formula copied down a column
                        // has the same R1C1 text in every cell while its A1 text changes.
                        if (!(r1c1[rr + 1, cc + 1] is string key)) { read.UnreadCells++; continue; }
                        if (!atBody.TryGetValue(key, out var occurrence))
                        {
                            // The displayed text is taken from the first cell that has that R1C1
                            // key; later copies share this entry and its parse.
                            if (!(body[rr + 1, cc + 1] is string text)) { read.UnreadCells++; continue; }
                            occurrence = new Formula { Text = text };
                            atBody[key] = occurrence;
                            read.Unique.Add(occurrence);
                            fresh.Add(occurrence);
                        }
                        if (cellsByKey != null)
                        {
                            if (!cellsByKey.TryGetValue(occurrence, out var cells))
                                cellsByKey[occurrence] = cells = new List<(int R, int C)>();
                            cells.Add((row0 + start + rr, col0 + cc));
                        }
                    }
                }
                if (track != null)
                {
                    if (fresh.Count > 0)
                    {
                        Dictionary<string, RefTokens.Answer> answers;
                        try { answers = RefTokens.Batch(fresh.ConvertAll(f => f.Text), sheets, book, read.Sheet); }
                        catch (Exception ex)
                        {
                            read.Complete = false;
                            read.Why = "the parser could not read its formulas (" + NameDelete.FirstLine(ex.Message) + ")";
                            // Leaving here skips the cell attachment, so this band's cells are
                            // never recorded, even against formulas seen in earlier bands.
                            break;
                        }
                        foreach (var f in fresh)
                        {
                            // Batch is assumed to answer every text it was given; a missing one
                            // throws here, outside the try.
                            f.Answer = answers[f.Text];
                            if (track(f.Answer)) f.Cells = new List<(int R, int C)>();
                        }
                    }
                    // Only formulas the track callback accepted get a Cells list; cells of
                    // rejected formulas are dropped.
                    foreach (var kv in cellsByKey) if (kv.Key.Cells != null) kv.Key.Cells.AddRange(kv.Value);
                }
                if (stop) break;
            }
            Log.Info($"Large sheets: '{read.Sheet}' read in {sw.ElapsedMilliseconds} ms - {read.FormulaCells:N0} formula cell(s), "
                   + $"{read.Unique.Count:N0} distinct, {read.UnreadCells:N0} with no formula text"
                   + (read.Complete ? "" : " - INCOMPLETE: " + read.Why));
            return read;
        }

        /// <summary>A band read either way: several cells come back as a cell grid, one
        /// cell as the bare scalar.</summary>
        private static object[,] Grid(object payload)
            => payload as object[,] ?? new object[2, 2] { { null, null }, { null, payload } };
    }
}
