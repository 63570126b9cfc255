/*
 * Unhides hidden rows and columns for the active sheet, for every sheet of the active workbook, or
 * for one cell range, and reports the result in a status message. Sheet and Workbook each open a
 * WriteTx and call Run once per sheet. Run calls tx.Attempting before any write and returns an
 * Outcome; the caller then journals the Outcome's Edit if there is one and builds the status text
 * from its flags and lists. Cell does its own reading and writing and returns its message instead.
 * UnhideEdit holds the runs it unhid, so undo hides them again and redo unhides them again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // "Unhide Rows": unhides hidden rows and hidden columns so nothing stays silently hidden.
    //
    // Rows inside a live AutoFilter's range are left alone - hiding those is the filter's job,
    // and the status message says so. Hidden runs inside a collapsed outline group stay hidden
    // too; runs whose group state could not be checked are unhidden and named. A sheet whose
    // hidden runs could not be read at all is unhidden in full and not journalled.
    internal static class UnhideAll
    {
        /// <summary>
        /// Returns an empty string when both counts are zero; for example 2 and 1 give "2 hidden
        /// row block(s) and 1 hidden column block(s)".
        /// </summary>
        private static string Describe(int rowRuns, int colRuns)
        {
            var parts = new List<string>();
            if (rowRuns > 0) parts.Add(string.Format("{0:N0} hidden row block(s)", rowRuns));
            if (colRuns > 0) parts.Add(string.Format("{0:N0} hidden column block(s)", colRuns));
            return string.Join(" and ", parts);
        }

        /// <summary>
        /// Each clause starts with a space so it can be appended straight after a sentence; no
        /// skips and no failures give an empty string.
        /// </summary>
        private static string SkipClause(List<string> protectedSheets, List<string> failedSheets)
        {
            string skippedClause = "";
            if (protectedSheets.Count > 0)
                skippedClause += string.Format(" {0:N0} protected sheet(s) skipped ", protectedSheets.Count) +
                    "(" + Some(protectedSheets.Select(n => "'" + n + "'").ToList(), 3) + ").";
            if (failedSheets.Count > 0)
                skippedClause += " Not unhidden: " + Some(failedSheets, 2) + ".";
            return skippedClause;
        }

        /// <summary>
        /// The Ctrl+Z hint is added only when the caller journalled an edit, because blind sheets
        /// have nothing to undo.
        /// </summary>
        private static string UncheckedClause(List<string> blocks, List<string> blindSheets, bool undoable)
        {
            string extra = "";
            if (blocks.Count > 0)
                extra += string.Format(" {0:N0} hidden block(s) were too long to check for collapsed groups and were unhidden too ", blocks.Count) +
                    "(" + Some(blocks, 3) + ")" + (undoable ? " - Ctrl+Z hides them again." : ".");
            if (blindSheets.Count > 0)
                extra += " The hidden runs on " + Some(blindSheets.Select(n => "'" + n + "'").ToList(), 3) +
                    " could not be read, so any collapsed group there opened too.";
            return extra;
        }

        /// <summary>
        /// Lists at most the first `shown` items and counts the rest; five items with shown 3 give
        /// "a, b, c +2 more".
        /// </summary>
        private static string Some(List<string> items, int shown = 3)
        {
            return string.Join(", ", items.Take(shown)) + (items.Count > shown ? string.Format(" +{0:N0} more", items.Count - shown) : "");
        }

        /// <summary>
        /// Names a run by its first row or column only; columns are shown as letters.
        /// </summary>
        private static string Where(Excel.Worksheet ws, bool wholeRows, int from)
        {
            return "'" + ws.Name + "' " + (wholeRows ? string.Format("row {0:N0}", from) : "column " + CellGeometry.ColLetters(from));
        }

        // What one sheet's unhide amounts to, for the two entry points to fold.
        private sealed class Outcome
        {
            /// <summary>
            /// Null when nothing was written or when the sheet took the unjournalled blind path, so
            /// callers use it to tell those cases apart.
            /// </summary>
            public UnhideEdit Edit;
            public bool Wrote;
            public int RowRuns, ColRuns;
            /// <summary>
            /// SkippedProtected is true only for a Denied protection answer; other skips carry
            /// their reason in Skipped alone.
            /// </summary>
            public bool Filtered, Grouped, Blind, SkippedProtected;
            public List<string> Unchecked = new List<string>();
            public string Skipped = "", Partial = "";
        }

        /// <summary>What one sheet holds hidden, and what may be done about it.</summary>
        private static Outcome Run(WriteTx tx, Excel.Workbook wb, Excel.Worksheet ws)
        {
            var o = new Outcome();
            // Protection is checked before anything is read, so a sheet that forbids outline
            // changes is neither read nor written.
            ProtectionAnswer need = Protection.Allows(ws, SheetPermission.Outline);
            if (need != ProtectionAnswer.Allowed) { o.Skipped = Protection.Why(ws, need); o.SkippedProtected = need == ProtectionAnswer.Denied; return o; }

            var spans = FilterSpans(ws);
            o.Filtered = spans.Count > 0;
            // Hidden rows are read only inside these unfiltered spans, so rows inside a live
            // filter never reach the unhide lists.
            var unfiltered = Outside(spans, ws.Rows.Count);
            // Naming the sheet in this variable makes its hidden runs count as unreadable.
            string prove = Environment.GetEnvironmentVariable("LANVINO_UNHIDE_UNREADABLE");
            // The match is ordinal and case-sensitive; an unset or empty variable leaves the sheet
            // readable.
            bool armed = !(prove != null && prove.Length > 0 && string.Equals(prove, ws.Name, StringComparison.Ordinal));
            var probRows = new List<(int, int)>();
            if (armed)
                foreach (var span in unfiltered)
                {
                    var runs = TrimEdit.HiddenRunsOf(ws, true, span.Item1, span.Item2, out _);
                    // A null result from any span marks the whole sheet unreadable, and the row
                    // runs gathered so far are not used.
                    if (runs == null) { armed = false; break; }
                    probRows.AddRange(runs);
                }
            // Columns are read across the whole sheet, with no filter carve-out.
            var probCols = armed ? TrimEdit.HiddenRunsOf(ws, false, 1, ws.Columns.Count, out _) : null;

            if (probCols == null) armed = false;

            if (armed)
            {
                // A single budget is passed by ref to both calls, so rows spend it first and
                // columns get only what is left.
                int budget = OutlineGroups.MaxLevelReads;
                var cRow = new List<(int, int)>();
                var cCol = new List<(int, int)>();
                // Runs inside a collapsed group stay hidden; runs the budget could not check
                // come back in cRow/cCol and are unhidden unchecked, and named.
                var shutRows = OutlineGroups.Collapsed(ws, true, probRows, ref budget, cRow);
                var shutCols = OutlineGroups.Collapsed(ws, false, probCols, ref budget, cCol);
                o.Grouped = shutRows.Count + shutCols.Count > 0;
                foreach (var run in cRow) o.Unchecked.Add(Where(ws, true, run.Item1));
                foreach (var run in cCol) o.Unchecked.Add(Where(ws, false, run.Item1));
                if (o.Unchecked.Count > 0)
                    Log.Info($"Unhide Rows: unhidden with no collapsed-group check - {string.Join(", ", o.Unchecked)}");
                // The runs left after removing collapsed ones are what gets unhidden; if none
                // remain, Wrote stays false and the caller reports that nothing is hidden.
                probRows = OutlineGroups.Minus(probRows, shutRows);
                probCols = OutlineGroups.Minus(probCols, shutCols);
                o.RowRuns = probRows.Count;
                o.ColRuns = probCols.Count;
                if (probRows.Count + probCols.Count == 0) return o;

                // shutCols is passed as the columns to hide again, because Set unhides every
                // column in one write and then re-hides these.
                var rowEdit = new UnhideEdit(wb, ws, probRows, probCols, shutCols, "Unhide Rows", false);
                tx.Attempting();
                ActionResult result;
                string note;
                using (new ExcelQuiet(ws.Application, false, false, false, true, "Unhide Rows", false))
                    result = rowEdit.Set(false, out note);
                // Wrote is set even when Set fails, so a partial write is still reported and
                // journalled.
                o.Wrote = true;
                o.Edit = rowEdit;
                if (result == ActionResult.Failed)
                    o.Partial = Protection.Classify(ws, SheetPermission.Outline, rowEdit.FirstError, null).Text;
                Log.Info("Unhide Rows: " + note + (result == ActionResult.Failed ? " (partial)" : ""));
                return o;
            }

            // The hidden runs could not be read: unhide everything outside the filters, unjournalled.
            try
            {
                tx.Attempting();
                using (new ExcelQuiet(ws.Application, false, false, false, true, "Unhide Rows", false))
                {
                    // Rows are still unhidden span by span outside the filters; only the columns
                    // are cleared in a single write.
                    foreach (var run in unfiltered)
                        TrimEdit.Band(ws, true, run.Item1, run.Item2).Hidden = false;
                    ws.Columns.Hidden = false;
                }
                o.Wrote = true;
                o.Blind = true;
                Log.Info("Unhide Rows: '" + ws.Name + "' unhidden in full, NOT journalled - its hidden runs could not be read, so any collapsed group opened too");
            }
            catch (Exception ex)
            {
                Log.Error($"Unhide Rows: '{ws.Name}' could not be unhidden", ex);
                // An exception here leaves Wrote false and puts the classified reason in Skipped,
                // so callers report a skip and not a success.
                WriteFailure failure = Protection.Classify(ws, SheetPermission.Outline, ex);
                o.SkippedProtected = failure.Protected;
                o.Skipped = failure.Protected ? failure.Text + " - unprotect it first" : "'" + ws.Name + "' " + failure.Text;
            }
            return o;
        }

        internal static void Sheet()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Worksheet ws = app.ActiveSheet as Excel.Worksheet;
            Excel.Workbook wb = ws?.Parent as Excel.Workbook;
            // Both a chart sheet as the active sheet and a missing workbook end here with nothing
            // written.
            if (ws == null || wb == null) { StatusBarSafe.Set(app, "Unhide Rows: no worksheet is active."); return; }

            using (WriteTx tx = ActionHistory.Begin(app, "Unhide Rows"))
            {
                Outcome o = Run(tx, wb, ws);
                // The Skipped check comes before the Wrote check, so a protected or failed sheet
                // never gets the "nothing is hidden" text.
                if (o.Skipped.Length > 0) { StatusBarSafe.Set(app, "Unhide Rows: " + o.Skipped); return; }
                if (!o.Wrote)
                {
                    StatusBarSafe.Set(app, "Unhide Rows: nothing is hidden on '" + ws.Name + "'" + (o.Filtered ? " outside its filter" : "") + (o.Grouped ? " outside its collapsed groups - press Groups to open them." : "."));
                    return;
                }
                // Only a journalled edit can be undone; the blind path writes without adding a
                // step to the history.
                if (o.Edit != null) tx.Journal(o.Edit);
                // A null Edit here can only mean the blind path, so the message says every hidden
                // row and column was unhidden and leaves out the Ctrl+Z hint.
                StatusBarSafe.Set(app, $"Unhide Rows: {(o.Edit == null ? "every hidden row and column" : Describe(o.RowRuns, o.ColRuns))} unhidden on '{ws.Name}'" + (o.Edit == null ? "" : " - Ctrl+Z hides them again") + "." + (o.Grouped ? " Collapsed groups were left closed." : "") + UncheckedClause(o.Unchecked, o.Blind ? new List<string> { ws.Name } : new List<string>(), o.Edit != null) + (o.Filtered ? " Rows inside the live filter were left alone." : "") + (o.Partial.Length > 0 ? " Some blocks were not unhidden - " + o.Partial + "." : ""));
            }
        }

        internal static void Workbook()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Workbook wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.Set(app, "Unhide Rows: no workbook is active."); return; }

            // sheets counts only the sheets that were written; filtered and grouped count sheets
            // where that case applied.
            int sheets = 0, filtered = 0, grouped = 0;
            var unchecked_ = new List<string>();
            var blind = new List<string>();
            var protectedSheets = new List<string>();
            var failedSheets = new List<string>();

            using (WriteTx tx = ActionHistory.Begin(app, "Unhide Rows (whole workbook)"))
            {
                IAction action;
                // One ExcelQuiet spans the whole loop, and each Run opens its own ExcelQuiet
                // inside it.
                using (new ExcelQuiet(app, true, false, false, true, "Unhide Rows", false))
                {
                    action = SheetOrBook.Run(wb, "Unhide Rows", ws =>
                    {
                        Outcome r = Run(tx, wb, ws);
                        // Protected sheets are listed by name; other skips add their full reason
                        // text to failedSheets.
                        if (r.Skipped.Length > 0) { if (r.SkippedProtected) protectedSheets.Add(ws.Name); else failedSheets.Add(r.Skipped); return (false, null); }
                        if (r.Filtered) filtered++;
                        if (r.Grouped) grouped++;
                        unchecked_.AddRange(r.Unchecked);
                        if (r.Blind) blind.Add(ws.Name);
                        // A partial failure is recorded here but the sheet still counts as written
                        // below.
                        if (r.Partial.Length > 0) failedSheets.Add("part of '" + ws.Name + "' - " + r.Partial);
                        // A sheet that was written still reports true when its Edit is null, as on
                        // the blind path.
                        if (!r.Wrote) return (false, null);
                        sheets++;
                        IAction one = r.Edit;
                        return (true, one);
                    });
                }
                // With nothing written, any failure turns the message into "nothing was unhidden"
                // in place of "nothing is hidden".
                if (sheets == 0)
                    StatusBarSafe.Set(app, (failedSheets.Count > 0 ? "Unhide Rows: nothing was unhidden." : "Unhide Rows: nothing is hidden on any sheet" + (protectedSheets.Count > 0 ? " that could be looked at." : ".")) + SkipClause(protectedSheets, failedSheets));
                else
                {
                    // The combined action may be null, for example when every written sheet took
                    // the blind path; then no step is journalled and no Ctrl+Z hint is shown.
                    if (action != null) tx.Journal(action);
                    StatusBarSafe.Set(app, $"Unhide Rows: hidden rows and columns unhidden on {sheets:N0} sheet(s)" + (action == null ? "" : " - one Ctrl+Z hides them again") + "." + SkipClause(protectedSheets, failedSheets) + (grouped > 0 ? " Collapsed groups were left closed." : "") + UncheckedClause(unchecked_, blind, action != null) + (filtered > 0 ? " Rows inside a live filter were left alone." : ""));
                }
            }
        }

        /// <summary>
        /// The row spans live AutoFilters cover - the sheet's own filter and every table's -
        /// in order of their first row.
        /// </summary>
        private static List<(int, int)> FilterSpans(Excel.Worksheet ws)
        {
            var spans = new List<(int, int)>();
            // Failures to reach the sheet filter or the table list are ignored; Mark logs the ones
            // that occur while reading a filter.
            try { Mark(ws.AutoFilter); }
            catch { }
            try
            {
                foreach (object o in ws.ListObjects)
                    if (o is Excel.ListObject lo) Mark(lo.AutoFilter);
            }
            catch { }
            // Outside relies on this ordering by first row.
            return spans.OrderBy(s => s.Item1).ToList();

            void Mark(Excel.AutoFilter f)
            {
                try
                {
                    // Only a filter that is actively filtering counts; a filter with no criteria
                    // hides nothing and adds no span.
                    if (f == null || !f.FilterMode) return;
                    Excel.Range r = f.Range;
                    // The span runs from the filter range's first row to its last, header row
                    // included.
                    spans.Add((r.Row, r.Row + r.Rows.Count - 1));
                }
                catch (Exception ex)
                {
                    Log.Warn($"Unhide Rows: a filter on '{ActionScope.NameOf(ws, "a sheet")}' could not be read - rows it hides may be shown ({ex.Message})");
                }
            }
        }

        /// <summary>
        /// The spans NO filter touches.
        /// </summary>
        private static List<(int, int)> Outside(List<(int, int)> spans, int last)
        {
            var keep = new List<(int, int)>();
            int from = 1;
            // Overlapping spans are merged through Math.Max: with spans (5,10), (8,12), (20,25)
            // and last 100, the result is (1,4), (13,19), (26,100).
            foreach ((int a, int b) in spans)
            {
                if (a > from) keep.Add((from, a - 1));
                from = Math.Max(from, b + 1);
            }
            // With no spans this returns the single span (1, last).
            if (from <= last) keep.Add((from, last));
            return keep;
        }

        /// <summary>
        /// Unhides the hidden rows and columns that cross the given cells, leaving rows a live
        /// filter hides alone, and returns the message for the caller.
        /// </summary>
        internal static string Cell(string sheet, string cells, string book)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            // An empty book name means the active workbook; otherwise the workbook is looked up by
            // name.
            Excel.Workbook wb = string.IsNullOrEmpty(book) ? app.ActiveWorkbook : XBook.Find(app, book);
            Excel.Worksheet ws = null;
            try { ws = wb?.Worksheets[sheet] as Excel.Worksheet; }
            catch { }
            // A failed sheet lookup is swallowed above, so an unknown sheet name gives the same
            // "not open" message.
            if (wb == null || ws == null) return $"Unhide Cell: '{sheet}' is not open.";

            int r1, c1, r2, c2;
            try
            {
                Excel.Range r = ws.Range[cells];
                // The range is reduced to its row bounds r1..r2 and column bounds c1..c2.
                r1 = r.Row; c1 = r.Column; r2 = r1 + r.Rows.Count - 1; c2 = c1 + r.Columns.Count - 1;
            }
            catch (Exception ex)
            {
                Log.Error($"Unhide Cell: '{sheet}'!{cells} could not be read", ex);
                return $"Unhide Cell: {cells} could not be read on '{sheet}'.";
            }
            ProtectionAnswer need = Protection.Allows(ws, SheetPermission.Outline);
            if (need != ProtectionAnswer.Allowed) return $"Unhide Cell: {Protection.Why(ws, need)} - unprotect it to unhide {cells}.";

            // Rows AND columns: either can hide the cells.
            List<(int, int)> rows = TrimEdit.HiddenRunsOf(ws, true, 1, ws.Rows.Count, out string rowWhy);
            List<(int, int)> cols = TrimEdit.HiddenRunsOf(ws, false, 1, ws.Columns.Count, out string colWhy);
            // Either read failing stops the command before any write; the reason shown is the row
            // reason if there is one, otherwise the column reason.
            if (rows == null || cols == null)
                return $"Unhide Cell: the hidden rows and columns of '{sheet}' could not be read ({rowWhy ?? colWhy}) - nothing unhidden.";

            List<(int, int)> spans = FilterSpans(ws);
            // A run is kept when it overlaps the cells' rows at all; run (7,9) with cells on row 8
            // qualifies.
            var rKeep = rows.Where(run => run.Item1 <= r2 && run.Item2 >= r1).ToList();
            bool byFilter = rKeep.Any(run => spans.Any(f => run.Item1 <= f.Item2 && f.Item1 <= run.Item2));
            // A run that touches any filter span is dropped whole, even if part of it lies outside
            // the filter.
            rKeep = rKeep.Where(run => !spans.Any(f => run.Item1 <= f.Item2 && f.Item1 <= run.Item2)).ToList();
            // Columns get no filter check and no collapsed-group check.
            List<(int, int)> cKeep = cols.Where(run => run.Item1 <= c2 && run.Item2 >= c1).ToList();
            if (rKeep.Count + cKeep.Count == 0)
                return byFilter
                    ? $"Unhide Cell: {cells} is hidden by a filter - clear the filter to see it."
                    : $"Unhide Cell: nothing hides {cells} any more.";

            using (WriteTx tx = ActionHistory.Begin(app, "Unhide Cell"))
            {
                // perRun true and an empty keep list make Set unhide only these column runs, with
                // no whole-sheet column write.
                var edit = new UnhideEdit(wb, ws, rKeep, cKeep, new List<(int, int)>(), "Unhide Cell", true);
                tx.Attempting();
                ActionResult result;
                string note;
                using (new ExcelQuiet(app, false, false, false, true, "Unhide Cell", false))
                    result = edit.Set(false, out note);
                // The edit is journalled even after a failed Set, so whatever was written can
                // still be undone.
                tx.Journal(edit);
                Log.Info($"Unhide Cell: {note}" + (result == ActionResult.Failed ? " (partial)" : ""));
                return $"Unhide Cell: {note} - Ctrl+Z hides them again." + (byFilter ? " Rows hidden by a filter were left alone." : "");
            }
        }

        // The journalled unhide: the row and column runs it unhid, and how to hide them again.
        private sealed class UnhideEdit : IAction
        {
            private readonly Excel.Workbook _wb;
            private readonly Excel.Worksheet _ws;
            private readonly List<(int, int)> _rows;
            private readonly List<(int, int)> _cols;
            /// <summary>
            /// Columns hidden again after the whole-sheet column unhide; Undo never touches them.
            /// </summary>
            private readonly List<(int, int)> _keepCols;
            /// <summary>
            /// When true, columns are written run by run in both directions.
            /// </summary>
            private readonly bool _perRun;

            internal UnhideEdit(Excel.Workbook wb, Excel.Worksheet ws, List<(int, int)> rows, List<(int, int)> cols, List<(int, int)> keepCols, string label = "Unhide Rows", bool perRun = false)
            {
                _wb = wb; _ws = ws; _rows = rows; _cols = cols; _keepCols = keepCols; Label = label; _perRun = perRun;
                Where = ActionScope.Describe(wb, ws, "the sheet");
            }

            public string Label { get; }
            public string Where { get; }
            public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);
            public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);
            public ActionResult Undo(Excel.Application app, out string note) => Set(true, out note);
            public ActionResult Redo(Excel.Application app, out string note) => Set(false, out note);

            /// <summary>The first failure of the last Set, for the caller to classify.</summary>
            internal Exception FirstError { get; private set; }

            internal ActionResult Set(bool hidden, out string note)
            {
                int failed = 0;
                string first = "";
                FirstError = null;
                // Columns first on the way in: every column is unhidden in one write and the
                // columns of collapsed groups hidden again, so a failure there counts as a real one.
                if (!hidden && _cols.Count > 0 && !_perRun)
                {
                    try
                    {
                        _ws.Columns.Hidden = false;
                        // The handler rethrows, so the first failure while re-hiding stops the
                        // rest and is counted once in the catch below.
                        TrimEdit.SetHidden(_ws, false, _keepCols, true, (index, ex) => { throw ex; });
                    }
                    catch (Exception ex)
                    {
                        // failed++ == 0 is true only for the first failure, so first and
                        // FirstError keep the earliest error.
                        if (failed++ == 0) { first = ex.Message; FirstError = ex; }
                        Log.Error($"Unhide Rows on {Where}: the columns could not be unhidden", ex);
                    }
                }

                foreach (bool wholeRows in new[] { true, false })
                {
                    // Rows are always written per run; columns are written per run only when
                    // hiding again or in perRun mode, because the forward path already cleared
                    // them above.
                    if (wholeRows || hidden || _perRun)
                        TrimEdit.SetHidden(_ws, wholeRows, wholeRows ? _rows : _cols, hidden,
                            (i, ex) =>
                            {
                                if (failed++ == 0) { first = ex.Message; FirstError = ex; }
                                // The handler's index points into whichever list is being written
                                // in this pass.
                                var ru = wholeRows ? _rows : _cols;
                                Log.Error($"Unhide Rows on {Where}: {(wholeRows ? "rows" : "columns")} {ru[i].Item1}-{ru[i].Item2} " +
                                    $"could not be {(hidden ? "hidden again" : "unhidden")}", ex);
                            });
                }
                // The counts are the run counts passed in, so the note reports the same totals
                // even when some writes failed.
                note = $"{Describe(_rows.Count, _cols.Count)} {(hidden ? "hidden again" : "unhidden")} on '{_ws.Name}'";
                if (failed == 0) return ActionResult.Done;
                // failed counts failed runs, plus at most one for the whole-column write.
                note += $" - {failed} could NOT be written ({first})";
                return ActionResult.Failed;
            }
        }
    }
}
