using ExcelDna.Integration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The two deliberate cleaning actions. Each returns quietly when there is nothing to do.
    internal static class TextClean
    {
        // The shared walker (Clear Deadspace and Clean Numbers): every cell of the sheet's used range - or of the live selection when
        // more than one cell is selected - whose value Excel holds as text.
        //
        // The workbook is read in areas, a band of rows at a time, so that no single Range.Value2 read holds the entire used range's
        // SAFEARRAY live.

        // Cells read per Value2 hold.
        private const long BandCells = 100_000;

        internal static void ClearDeadspace() => Run(Mode.Deadspace);
        internal static void CleanNumbers() => Run(Mode.Numbers);

        private enum Mode { Deadspace, Numbers }

        private static void Run(Mode mode)
        {
            Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
            string verb = mode == Mode.Deadspace ? "Clear Spaces" : "Clean Numbers";
            Excel.Workbook wb = app.ActiveWorkbook;

            if (wb == null || !(app.ActiveSheet is Excel.Worksheet ws))
            {
                StatusBarSafe.SetAndLog(app, "cymelor: " + verb + " needs an active worksheet");
                return;
            }

            // The name of the sheet being cleaned, read straight off the Worksheet.
            string wsName = ActionScope.NameOf(ws, "the sheet");
            Excel.Range selection = app.Selection as Excel.Range;
            Excel.Range target;
            string scope;
            try
            {
                // One selected cell means the whole sheet - "select a cell and run" must not silently clean one cell; anything wider
                // is deliberate.
                bool wholeSheet = selection is null || Convert.ToInt64(selection.CountLarge, CultureInfo.InvariantCulture) == 1;
                if (mode == Mode.Deadspace && wholeSheet)
                {
                    target = ws.UsedRange;
                    scope = "'" + wsName + "'";
                }
                else
                {
                    // CleanNumbers stays selection-only: pasted text is usually a deliberate region, not the whole sheet.
                    if (selection is null)
                    {
                        StatusBarSafe.SetAndLog(app, "cymelor: select the cells to clean first");
                        return;
                    }
                    // Intersect returns null when the selection lies outside the used range. That
                    // null is reported below as no content.
                    target = app.Intersect(selection, ws.UsedRange);
                    scope = "the selection";
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{verb}: the scope could not be read", ex);
                StatusBarSafe.SetAndLog(app, $"cymelor: {verb} could not read the selection (" + Protection.ShortReason(ex) + ") · nothing was changed");
                return;
            }

            string filterNote = "";
            if (target is not null && scope == "the selection")
            {
                // Filter-hidden rows are dropped only from a selection. A whole-sheet run keeps
                // its full used range.
                target = FilterView.Visible(app, ws, target, out long hiddenByFilter, out bool straddle);
                if (hiddenByFilter > 0)
                {
                    filterNote = " · " + FilterView.Clause(hiddenByFilter, straddle);
                    Log.Info($"{verb}: {FilterView.Clause(hiddenByFilter, straddle)}");
                }
            }
            if (target is null)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: nothing to clean in {scope} (no content there)" + filterNote);
                return;
            }

            // The cheap filter: only cells Excel holds as text are candidates; a formula whose value is text is never touched.
            var cands = new List<Cand>();
            try
            {
                foreach (Excel.Range area in target.Areas)
                    ScanArea(ws, area, cands);
            }
            catch (Exception ex)
            {
                Log.Error($"{verb}: the scan failed", ex);
                StatusBarSafe.SetAndLog(app, $"cymelor: {verb} could not read " + scope + " (" + Protection.ShortReason(ex) + ") · nothing was changed");
                return;
            }
            if (cands.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: no text to clean in {scope}" + filterNote);
                return;
            }

            // Decide every candidate, and choose what gets written. In Clear Deadspace numeric parts are only edited inside a
            // total range the engine's text_numbers findings name for this sheet.
            var decided = new Dictionary<(int, int), CleanDecision>();
            var ambiguous = new List<(Cand c, string why)>();
            string skipWhy = null;
            var numberReads = new Dictionary<(int, int), NumberRead>();
            if (mode == Mode.Deadspace)
            {
                List<(int r1, int c1, int r2, int c2)> skipped = null;
                try
                {
                    numberReads = ReadAlone(cands);
                }
                catch (Exception ex)
                {
                    Log.Error($"{verb}: the engine could not read the texts", ex);
                    StatusBarSafe.SetAndLog(app, $"cymelor: {verb} could not read the text (" + Protection.ShortReason(ex) + ") · nothing was changed");
                    return;
                }
                // The totals query is only made when some text reads as a number other than a lone
                // dash. Otherwise skipped stays null and no cell counts as contained.
                if (numberReads.Values.Any(r => r.Outcome == NumberOutcome.Number && !r.LoneDash))
                    skipped = SkippedByTotals(wb, ws, out skipWhy);

                // The total ranges, by column: row spans per column.
                var spansByCol = new Dictionary<int, List<(int, int)>>();
                foreach ((int r1, int c1, int r2, int c2) s in skipped ?? new List<(int r1, int c1, int r2, int c2)>())
                    for (int col = s.c1; col <= s.c2; col++)
                    {
                        if (!spansByCol.TryGetValue(col, out List<(int, int)> spans))
                            spansByCol[col] = spans = new List<(int, int)>();
                        spans.Add((s.r1, s.r2));
                    }

                foreach (Cand c in cands)
                {
                    // Containment is a row-span test within the cell's column, using the spans
                    // built above from each total rectangle.
                    bool contained = spansByCol.TryGetValue(c.Col, out List<(int, int)> colSpans) && colSpans.Any(x => c.Row >= x.Item1 && c.Row <= x.Item2);
                    CleanDecision d = CleanRules.ForDeadspace(c.Text, contained, numberReads[(c.Row, c.Col)]);
                    if (d.Writes) decided[(c.Row, c.Col)] = d;
                }
            }
            else
            {
                // The texts are read column by column.
                List<List<Cand>> cols = cands.GroupBy(c => c.Col).Select(g => g.ToList()).ToList();
                NumberRead[][] reads;
                try
                {
                    // Each column goes to the engine as its own group, so reads[g][k] lines up
                    // with cols[g][k].
                    reads = TextReads.Numbers(cols.Select(g => ((IReadOnlyList<string>)g.Select(c => c.Text).ToList(), false)).ToList(), true);
                }
                catch (Exception ex)
                {
                    Log.Error($"{verb}: the engine could not read the texts", ex);
                    StatusBarSafe.SetAndLog(app, $"cymelor: {verb} could not read the text (" + Protection.ShortReason(ex) + ") · nothing was changed");
                    return;
                }
                for (int g = 0; g < cols.Count; g++)
                    for (int k = 0; k < cols[g].Count; k++)
                    {
                        Cand c = cols[g][k];
                        CleanDecision d = CleanRules.ForNumbers(c.Text, reads[g][k]);
                        if (d.Writes) decided[(c.Row, c.Col)] = d;
                        else if (d.Action == CleanAction.Ambiguous) ambiguous.Add((c, d.Why ?? "ambiguous"));
                    }
            }

            // Nothing decided a write at all: the calm, non-recorded no-op.
            var tally = new Tally();
            if (decided.Count == 0)
            {
                // The skip reason is logged only; the status bar keeps the calm no-op message.
                if (mode == Mode.Deadspace && skipWhy != null) Log.Info($"{verb}: text-numbers were not checked ({skipWhy})");
                StatusBarSafe.SetAndLog(app, (mode == Mode.Deadspace
                        ? $"cymelor: no extra spaces found in {scope}"
                        : $"cymelor: no pasted numbers to convert in {scope}" + AmbiguousNote(ambiguous)) + filterNote);
                return;
            }

            // Rich text: a cell whose formatting changes inside its string would be flattened by a rewrite - those cells are left out.
            foreach ((int, int) off in FindRich(ws, CellGeometry.Rectangles(decided.Keys))) if (decided.Remove(off)) tally.Rich++;
            if (decided.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: {verb} left {tally.Rich:N0} cell(s) alone - they have formatting inside the text, which a rewrite would flatten · nothing was changed" + filterNote);
                return;
            }

            // The written cells, in rectangles (shared by the journal and the write).
            var rects = CellGeometry.Rectangles(decided.Keys);

            // Clear Deadspace only: stripped cells that would convert to a number if they sat inside a proven total range.
            var conv = new Dictionary<(int, int), CleanDecision>();
            if (mode == Mode.Deadspace)
            {
                foreach (Cand c in cands)
                    if (decided.TryGetValue((c.Row, c.Col), out CleanDecision cd) && cd.Action == CleanAction.Strip)
                    {
                        // This re-asks the rule as if the cell were inside a total range,
                        // collecting the stripped cells that could become numbers. Whether they
                        // really do is decided after the strip.
                        CleanDecision hand = CleanRules.ForDeadspace(c.Text, true, numberReads[(c.Row, c.Col)]);
                        if (hand.Action == CleanAction.ToNumber) conv[(c.Row, c.Col)] = hand;
                    }
            }

            // The convert edit joins the same journal entry as the strip edit - one row, one revert.
            IAction action = null;
            string captureNote = null;
            // Past the area cap the write still runs, only without an undo entry.
            if (rects.Count > JournalCaps.Formulas.MaxAreas)
            {
                Log.Info($"{verb}: {rects.Count:N0} areas is past the {JournalCaps.Formulas.MaxAreas:N0}-area journal cap - the write runs unjournalled");
            }
            else
            {
                Excel.Range union = Union(app, ws, rects);
                if (union == null)
                    Log.Info($"{verb}: the changed cells could not be joined for the journal - the write runs unjournalled");
                else
                {
                    CaptureOutcome outcome = CellEdit.TryCapture(wb, ws, union, EditKind.Formulas, verb, out CellEdit edit, out captureNote, null, CellEdit.DirectFormats.None);
                    // A refused capture returns before any write, so nothing changes.
                    if (outcome == CaptureOutcome.Refused)
                    {
                        StatusBarSafe.SetAndLog(app, $"cymelor: {verb} refused - {captureNote} · nothing was changed");
                        return;
                    }
                    if (outcome == CaptureOutcome.Ok && edit != null)
                    {
                        action = edit;
                        // The number-format part joins the cell edit in a composite, so one undo restores both.
                        List<(int r1, int c1, int r2, int c2)> numRects = rects.Where(r => RectHasNumber(decided, r))
                            .Concat(CellGeometry.Rectangles(conv.Keys)).Where(r => NeedsFormatCapture(ws, r)).ToList();
                        if (numRects.Count > 0)
                        {
                            var capture = new CaptureSet(verb, true);
                            Excel.Range fmtUnion = Union(app, ws, numRects);
                            var fmt = fmtUnion != null ? capture.NumberFormats(wb, ws, fmtUnion, FormatEdit.Kind.NumberFormat) : null;
                            CapturedEdit convEdit = fmt != null ? capture.Entry(verb, ActionScope.Describe(wb, ws, "sheet"), null) : null;
                            // If the number-format capture fails, action becomes null and the
                            // whole write runs unjournalled. A journal entry that restored values
                            // but not formats is never recorded.
                            action = convEdit != null ? new CompositeAction(verb, ActionScope.Describe(wb, ws, "sheet"), new List<IAction> { edit, convEdit }, false, true) : null;
                            if (action is null) Log.Info($"{verb}: number formats could not be captured, so the whole gesture runs unjournalled");
                        }
                    }
                }
            }

            using (WriteTx tx = ActionHistory.Begin(app, verb))
            {
                if (action != null) tx.Journal(action);
                using (new ExcelQuiet(app, true, false, false, true, verb, false))
                {
                    foreach ((int r1, int c1, int r2, int c2) rect in rects)
                        WriteRect(ws, rect, decided, tx, tally);

                    // The convert part's cells: converted only where the engine, asked again after the strip, names them inside a total
                    // range and the cell still holds exactly the stripped text.
                    if (conv.Count > 0 && tx.Attempted)
                    {
                        // The sheet is marked dirty before the second ask so the engine reads the
                        // stripped texts rather than its earlier snapshot.
                        SnapshotBuilder.Instance.MarkDirty(wb, wsName);
                        List<(int r1, int c1, int r2, int c2)> suspended = SkippedByTotals(wb, ws, out skipWhy);
                        var convDecided = new Dictionary<(int, int), CleanDecision>();
                        // A null from the re-ask leaves convDecided empty, so no cell is
                        // converted.
                        if (suspended != null)
                            foreach (var kv in conv)
                            {
                                (int row, int col) = kv.Key;
                                // A convert is written only when three things hold. The cell must
                                // sit in a total range the engine names after the strip. The strip
                                // pass must have actually landed it (it is in tally.Done). The
                                // live value must still equal the stripped text. Otherwise a cell
                                // that failed to strip, or changed meanwhile, would be converted
                                // from stale text.
                                if (suspended.Any(s => row >= s.r1 && row <= s.r2 && col >= s.c1 && col <= s.c2) && tally.Done.ContainsKey(kv.Key)
                                    && ((Excel.Range)ws.Cells[row, col]).Value2 is string live && live == decided[kv.Key].Text)
                                    convDecided[kv.Key] = kv.Value;
                            }
                        foreach ((int r1, int c1, int r2, int c2) rect in CellGeometry.Rectangles(convDecided.Keys))
                            WriteRect(ws, rect, convDecided, tx, tally);
                    }
                }

                string summary = Say(mode, verb, wsName, tally, ambiguous, skipWhy);
                Log.Info(summary);
                // The undo tail is shown only when a write was attempted.
                StatusBarSafe.SetWithTail(app, summary, tx.Attempted ? tx.UndoClause(" · Ctrl+Z undoes it") : " · nothing was changed");
            }
        }

        // The run-log / status-bar summary - a comma list built from what actually changed this pass.
        private static string Say(Mode mode, string label, string wsName, Tally t, List<(Cand c, string why)> amb, string engineNote)
        {
            var bits = new List<string>();
            if (t.Hidden > 0) bits.Add($"{t.Hidden:N0} had hidden spaces");
            if (mode == Mode.Deadspace)
            {
                if (t.Converted > 0) bits.Add($"{t.Converted:N0} text-numbers converted");
                if (t.Cleared > 0) bits.Add($"{t.Cleared:N0} blank-looking cleared");
            }
            if (t.Percent > 0) bits.Add($"{t.Percent:N0} percent as fractions - format them as %");
            if (t.Scaled > 0) bits.Add($"{t.Scaled:N0} scaled from k, m, bn or t to the full amount");
            string head = mode == Mode.Deadspace
                ? $"cymelor: Cleaned {t.Written:N0} cell{(t.Written == 1 ? "" : "s")} on '{wsName}'"
                : $"cymelor: Converted {t.Written:N0} pasted number{(t.Written == 1 ? "" : "s")} on '{wsName}'";
            var sb = new System.Text.StringBuilder(head);
            if (bits.Count > 0) sb.Append(" (").Append(string.Join(", ", bits)).Append(')');
            // At most three failed cells are listed, followed by an ellipsis when there are more.
            if (t.Failed.Count > 0)
                sb.Append($" · {t.Failed.Count:N0} could not be written ({t.FailReason ?? "see the log"}): "
                    + string.Join(", ", t.Failed.Take(3)) + (t.Failed.Count > 3 ? "..." : ""));
            if (t.Rich > 0) Log.Info($"{label}: {t.Rich:N0} cell(s) left alone (formatting inside the text)");
            // The status-bar separator is turned into a space for the log line.
            if (amb.Count > 0) Log.Info($"{label}:" + AmbiguousNote(amb).Replace(" · ", " "));
            if (engineNote != null) Log.Info($"{label}: text-numbers were not checked ({engineNote})");
            return sb.ToString();
        }

        // Every candidate's text read by the engine on its own, keyed by cell.
        private static Dictionary<(int, int), NumberRead> ReadAlone(List<Cand> cands)
        {
            // All candidates go as a single group, so the result's first array lines up index for
            // index with cands.
            NumberRead[] reads = TextReads.Numbers(new[] { ((IReadOnlyList<string>)cands.Select(c => c.Text).ToList(), true) }, false)[0];
            var byCell = new Dictionary<(int, int), NumberRead>();
            for (int i = 0; i < cands.Count; i++)
                byCell[(cands[i].Row, cands[i].Col)] = reads[i];
            return byCell;
        }

        // The ambiguous cells' note: how many, and the first of them with its reason.
        private static string AmbiguousNote(List<(Cand c, string why)> amb)
        {
            if (amb.Count == 0)
                return "";
            (Cand c, string why) first = amb[0];
            return $" · left {amb.Count:N0} ambiguous: {CellGeometry.ColLetters(first.c.Col)}{first.c.Row} {first.why}";
        }

        // ONE scan band (rows): the Value2 read and the formula read both run inside it, so only the band's two arrays are ever live.
        private static void ScanArea(Excel.Worksheet ws, Excel.Range area, List<Cand> into)
        {
            int row1 = area.Row, col1 = area.Column;
            int rows = area.Rows.Count, cols = area.Columns.Count;
            // Band height is the number of rows that keeps one read near BandCells. For example,
            // 300 columns give 100_000 / 300 = 333 rows, which is 99,900 cells per read. With more
            // than 100,000 columns the band is floored at 1 row, and a zero column count is
            // guarded against by Math.Max.
            int band = (int)Math.Max(1, BandCells / Math.Max(1, cols));
            for (int r0 = 0; r0 < rows; r0 += band)
            {
                // The last band may be shorter. With 1,000 rows and a band of 333 the bands are
                // 333, 333, 333 and then 1 row.
                int n = Math.Min(band, rows - r0);
                Excel.Range bandRange = ws.Range[ws.Cells[row1 + r0, col1], ws.Cells[row1 + r0 + n - 1, col1 + cols - 1]];
                object texts = bandRange.Value2;
                object formulas = FormulaAccessor.Read(bandRange);
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        // Only non-empty string values are candidates. Numbers, booleans, errors
                        // and empty cells are skipped.
                        if (CellValues.At(texts, i, j) is not string s || s.Length == 0)
                            continue;          // non-text
                        string f = Convert.ToString(CellValues.At(formulas, i, j), CultureInfo.InvariantCulture) ?? "";
                        // A formula is recognised by the leading '=' of the formula read, not by
                        // its value.
                        if (f.Length > 0 && f[0] == '=')
                            continue;          // a formula whose value happens to be text - never touched
                        into.Add(new Cand(row1 + r0 + i, col1 + j, s));
                    }
            }
        }

        // The cells on the sheet the engine has found to be totals - Clear Deadspace's containment scope, read through the engine's
        // text_numbers findings for this sheet. Null (with the reason in why) when the engine could not be asked or refused.
        private static List<(int r1, int c1, int r2, int c2)> SkippedByTotals(Excel.Workbook wb, Excel.Worksheet ws, out string why)
        {
            why = null;
            try
            {
                SnapshotBuilder.Instance.Sync(wb);
                string line = FindingsRegistry.Ask(wb.Application, wb, "text_numbers", ws.Name);
                using System.Text.Json.JsonDocument doc = System.Text.Json.JsonDocument.Parse(line);
                var root = doc.RootElement;
                if (!root.TryGetProperty("ok", out var okEl) || okEl.ValueKind != System.Text.Json.JsonValueKind.True)
                {
                    // The engine's own error text is used when it gives one as a string.
                    why = root.TryGetProperty("error", out var er) && er.ValueKind == System.Text.Json.JsonValueKind.String ? er.GetString() : "the engine refused";
                    return null;
                }
                // `findings` is absent when the engine had nothing - the result is then an empty list.
                var s = new List<(int r1, int c1, int r2, int c2)>();
                if (root.TryGetProperty("findings", out var arr) && arr.ValueKind == System.Text.Json.JsonValueKind.Array)
                    foreach (var f in arr.EnumerateArray())
                    {
                        // Findings for other sheets, or without a cell address, are ignored.
                        if (!f.TryGetProperty("sheet", out var sh) || sh.GetString() != ws.Name) continue;
                        if (!f.TryGetProperty("cell", out var cl) || cl.GetString() is not { } cell) continue;
                        Excel.Range r = ws.Range[cell];
                        // The bottom-right corner is derived from the range's size. For example, a
                        // 3-row, 2-column range at row 5, column 2 gives (5, 2, 7, 3).
                        s.Add((r.Row, r.Column, r.Row + r.Rows.Count - 1, r.Column + r.Columns.Count - 1));
                    }
                return s;
            }
            catch (Exception ex) { Log.Error("Clear Deadspace: the text-numbers check could not be asked", ex); why = Protection.ShortReason(ex); return null; }
        }

        /// <summary>
        /// Excel reports a font property that differs within a range as null.
        /// </summary>
        private static bool Mixed(object v) => v is null || v is DBNull;

        // A cell whose font varies inside its own string (two colours, two sizes...) - a whole-value rewrite would flatten it
        private static bool MixedFont(Excel.Range r)
        {
            try
            {
                Excel.Font f = r.Font;
                return Mixed(f.Bold) || Mixed(f.Italic) || Mixed(f.Color) || Mixed(f.Size) || Mixed(f.Name) || Mixed(f.Underline)
                    || Mixed(f.Strikethrough) || Mixed(f.Subscript) || Mixed(f.Superscript) || Mixed(f.ColorIndex) || Mixed(f.TintAndShade);
            }
            catch { return true; }   // a probe that cannot run says "mixed or unknown"
        }

        // The rich cells of the written rectangles: the font probe splits mixed regions down to single cells, and the rectangle's
        // XML Spreadsheet value names the cells with rich runs.
        private static HashSet<(int, int)> FindRich(Excel.Worksheet ws, List<(int r1, int c1, int r2, int c2)> rects)
        {
            var rich = new HashSet<(int, int)>();
            foreach ((int r1, int c1, int r2, int c2) in rects)
            {
                Halve(ws, r1, c1, r2, c2, rich);
                try
                {
                    Excel.Range rangeFormat = Rect(ws, (r1, c1, r2, c2));
                    string xml = Convert.ToString(rangeFormat.get_Value(Excel.XlRangeValueDataType.xlRangeValueXMLSpreadsheet), CultureInfo.InvariantCulture) ?? "";
                    int height = r2 - r1 + 1, width = c2 - c1 + 1;
                    rich.UnionWith(RichText.Cells(xml, r1, c1, XmlssMerges.Outside(rangeFormat, height, width)));
                }
                catch
                {
                    // If the region's XML cannot be read, every cell in it is treated as rich, so
                    // the region is never flattened silently.
                    for (int rr = r1; rr <= r2; rr++) for (int cc = c1; cc <= c2; cc++) rich.Add((rr, cc));   // unreadable region: name all, never flatten silently
                }
            }
            return rich;
        }

        // Uniform regions are cleared by the font call itself; mixed regions are halved along their longer side down to single cells.
        private static void Halve(Excel.Worksheet ws, int r1, int c1, int r2, int c2, HashSet<(int, int)> rich)
        {
            // A region with a uniform font ends the recursion at once, so only mixed regions cost
            // further probes.
            if (!MixedFont(ws.Range[ws.Cells[r1, c1], ws.Cells[r2, c2]]))
                return;
            if (r1 == r2 && c1 == c2)
            {
                rich.Add((r1, c1));
                return;
            }
            // The region splits along its longer side. Rows 1 to 10 split into 1 to 5 and 6 to 10.
            // A square region splits by rows.
            if (r2 - r1 >= c2 - c1)
            {
                int m = (r1 + r2) / 2;
                Halve(ws, r1, c1, m, c2, rich);
                Halve(ws, m + 1, c1, r2, c2, rich);
            }
            else
            {
                int m = (c1 + c2) / 2;
                Halve(ws, r1, c1, r2, m, rich);
                Halve(ws, r1, m + 1, r2, c2, rich);
            }
        }

        // One block range, from its top-left to its bottom-right cell
        private static Excel.Range Rect(Excel.Worksheet ws, (int r1, int c1, int r2, int c2) r) => ws.Range[ws.Cells[r.r1, r.c1], ws.Cells[r.r2, r.c2]];

        // The changed cells joined into one range; a failing union degrades to "unjournalled", never wrong.
        private static Excel.Range Union(Excel.Application app, Excel.Worksheet ws, List<(int r1, int c1, int r2, int c2)> rects)
        {
            try
            {
                // No rectangles means no union; null sends the write unjournalled.
                return rects.Count == 0 ? null : Painting.UnionOf(app, ws, rects);
            }
            catch (Exception ex)
            {
                Log.Info("Text clean: the changed cells could not be joined - " + ex.Message);
                return null;
            }
        }

        // Whether a written block holds at least one cell converted to a number
        private static bool RectHasNumber(Dictionary<(int, int), CleanDecision> decided, (int r1, int c1, int r2, int c2) r)
        {
            for (int rr = r.r1; rr <= r.r2; rr++) for (int cc = r.c1; cc <= r.c2; cc++) if (decided[(rr, cc)].Action == CleanAction.ToNumber) return true;
            return false;
        }

        // A block still formatted as text (or of mixed format) - its number formats must be captured for the journal
        private static bool NeedsFormatCapture(Excel.Worksheet ws, (int r1, int c1, int r2, int c2) r)
        {
            try
            {
                // A non-string NumberFormat means the block mixes formats, so it is captured. So
                // is a failed probe.
                return Rect(ws, r).NumberFormat is not string fmt || fmt == "@";
            }
            catch { return true; }
        }

        // One block's write: a single Value2 assignment, then every cell is read back; a cell that did not land is repaired once,
        // and a refused block counts whatever did land before the refusal
        private static void WriteRect(Excel.Worksheet ws, (int r1, int c1, int r2, int c2) rect, Dictionary<(int, int), CleanDecision> decided, WriteTx tx, Tally t)
        {
            int rows = rect.r2 - rect.r1 + 1, cols = rect.c2 - rect.c1 + 1;
            Excel.Range cell = Rect(ws, rect);
            try
            {
                object prefix = null;
                try { prefix = (object)cell.PrefixCharacter; } catch { }
                // This builds a 1-based two-dimensional array, the shape a multi-cell Value2
                // assignment takes. A single cell is assigned its scalar instead.
                object[,] vals = (object[,])(object)System.Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        CleanDecision d = decided[(rect.r1 + i, rect.c1 + j)];
                        vals[i + 1, j + 1] = d.Action switch
                        {
                            CleanAction.Clear => null,
                            CleanAction.ToNumber => d.Number,
                            // The stored value comes from the edit model
                            _ => (object)CellValues.Slot(CellRecord.OfText(d.Text, PrefixFor(prefix, cell, i, j, d.Text)))
                        };
                    }
                // The transaction is marked attempted before the assignment, so a write that
                // throws part-way still counts as an attempt for the undo tail.
                tx.Attempting();
                cell.Value2 = rows == 1 && cols == 1 ? vals[1, 1] : (object)vals;
                object after = cell.Value2;
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        int row = rect.r1 + i, col = rect.c1 + j;
                        CleanDecision d = decided[(row, col)];
                        // A cell that does not read back as decided gets one repair attempt and a
                        // second read-back.
                        if (Matches(d, CellValues.At(after, i, j)))
                            Count(t, d, row, col);
                        else
                        {
                            Excel.Range one = (Excel.Range)ws.Cells[row, col];
                            if (Repair(one, d) && Matches(d, one.Value2))
                                Count(t, d, row, col);
                            else
                            {
                                t.Failed.Add($"{CellGeometry.ColLetters(col)}{row}");
                                Log.Info($"Text clean: {CellGeometry.ColLetters(col)}{row} did not read back as {Describe(d)}");
                            }
                        }
                    }
            }
            catch (Exception ex)
            {
                WriteFailure wall = Protection.Classify(ws, SheetPermission.Contents, ex, cell);
                // The first failure's reason is kept, and a protection reason takes precedence
                // over the exception's.
                if (t.FailReason == null) t.FailReason = wall.Protected ? wall.Reason : Protection.ShortReason(ex);
                Log.Error($"Text clean: the block {rect.r1},{rect.c1}:{rect.r2},{rect.c2} could not be written", ex);
                // Count whatever did land before the refusal
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        CleanDecision d = decided[(rect.r1 + i, rect.c1 + j)];
                        object back = null;
                        try { back = ((Excel.Range)ws.Cells[rect.r1 + i, rect.c1 + j]).Value2; } catch { }   // null here means "unknown", not a write
                        if (Matches(d, back)) Count(t, d, rect.r1 + i, rect.c1 + j);
                        else t.Failed.Add($"{CellGeometry.ColLetters(rect.c1 + j)}{rect.r1 + i}");
                    }
            }
        }

        // The apostrophe the written text must carry: text with a leading '=' or apostrophe needs one to stay text; otherwise the
        // range's own prefix decides, then the cell's own.
        private static TextPrefix PrefixFor(object rangePrefix, Excel.Range area, int i, int j, string text)
        {
            // Text beginning with '=' or an apostrophe gets a quote prefix, so Excel stores it as
            // text instead of reading a formula or eating the apostrophe.
            if (text.Length > 0 && (text[0] == '=' || text[0] == '\''))
                return TextPrefix.Quote;
            // A string prefix here means the whole block shares one prefix. Any other value sends
            // the lookup to the individual cell.
            if (rangePrefix is string p)
                return p == "'" ? TextPrefix.Quote : TextPrefix.None;
            try
            {
                if (((Excel.Range)area.Cells[i + 1, j + 1]).PrefixCharacter is string c)
                    return c == "'" ? TextPrefix.Quote : TextPrefix.None;
            }
            catch { }
            return TextPrefix.None;
        }

        // Value round-trip: a stripped cell reads back as exactly the trimmed string, a written number as exactly that number, a
        // cleared cell as empty. Strings compare ordinally
        private static bool Matches(CleanDecision d, object v) => d.Action switch
        {
            CleanAction.Clear => v is null || v is System.DBNull,
            CleanAction.ToNumber => v is double read && read == d.Number,
            _ => v is string s && string.Equals(s, d.Text, StringComparison.Ordinal)
        };

        // A Value2 write that did not read back is rewritten once per shape. One attempt only (no retry loop).
        private static bool Repair(Excel.Range cell, CleanDecision d)
        {
            try
            {
                switch (d.Action)
                {
                    case CleanAction.Strip:
                        // The leading apostrophe makes Excel keep the repaired value as text
                        // rather than parse it.
                        cell.Value2 = "'" + d.Text;
                        return true;
                    case CleanAction.Clear:
                        cell.ClearContents();
                        return true;
                    case CleanAction.ToNumber:
                        // The format is reset to General first. Under a text format the number
                        // would be stored back as text and fail the read-back.
                        cell.NumberFormat = "General";
                        cell.Value2 = d.Number;
                        return true;
                }
            }
            catch (Exception ex) { Log.Info("Text clean: a repair was refused - " + ex.Message); }
            return false;
        }

        private static void Count(Tally t, CleanDecision d, int row, int col)
        {
            // A cell written again - take its old tally first, so none count twice
            if (t.Done.TryGetValue((row, col), out CleanDecision old))
            {
                // The convert pass writes cells the strip pass already counted. Their earlier
                // tally is backed out first, so a stripped-then-converted cell counts once, as
                // converted.
                t.Written--;
                if (old.Hidden) t.Hidden--;
                if (old.Action == CleanAction.ToNumber) { t.Converted--;  if (old.Percent) t.Percent--;  if (old.Scaled) t.Scaled--; }
                else if (old.Action == CleanAction.Clear) t.Cleared--;
                else t.Stripped--;
            }
            t.Done[(row, col)] = d;
            t.Written++;
            if (d.Hidden) t.Hidden++;
            switch (d.Action)
            {
                case CleanAction.Clear: t.Cleared++; break;
                case CleanAction.ToNumber:
                    t.Converted++;
                    if (d.Percent) t.Percent++;
                    if (d.Scaled) t.Scaled++;
                    break;
                default: t.Stripped++; break;
            }
        }

        private static string Describe(CleanDecision d) => d.Action switch
        {
            CleanAction.Clear => "blank",
            CleanAction.ToNumber => d.Number.ToString("R", CultureInfo.InvariantCulture),
            _ => "\"" + d.Text + "\""
        };

        private readonly struct Cand
        {
            internal Cand(int row, int col, string text) { Row = row; Col = col; Text = text; }
            internal int Row { get; }
            internal int Col { get; }
            internal string Text { get; }
        }

        private sealed class Tally
        {
            internal int Written;
            internal int Hidden;
            internal int Converted;
            internal int Percent;
            internal int Scaled;
            internal int Cleared;
            internal int Stripped;
            internal int Rich;
            internal string FailReason;
            internal readonly List<string> Failed = new List<string>();
            internal readonly Dictionary<(int, int), CleanDecision> Done = new Dictionary<(int, int), CleanDecision>();
        }
    }
}
