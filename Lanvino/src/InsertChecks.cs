/*
 * Inserts check formulas around a selected table on the active Excel worksheet. Run reads the
 * selected block into a CheckGrid, stretching it back over the body when a single total row or
 * column is selected. It lets TextReads mark total labels, installs a cached trace lookup as the
 * grid's SumRange, and hands the grid to CheckRules.Plan. If a plan is found and none of its check
 * cells is occupied, Run journals the cells, direct formats and colours for undo. It then writes
 * the checks rectangle by rectangle with the check number format and two conditional formats,
 * writes the free labels, and reports how many landed as formulas and what they calculate to.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The Insert Checks ribbon button: select one table and a check row and a
    // check column appear under and to the right of it, with the number format and
    // the colours.
    internal static class InsertChecks
    {
        /// <summary>
        /// Shared by the status messages, the capture set, the journal entries and ColourEntry's
        /// label, so they all name the action the same way.
        /// </summary>
        private const string Label = "Insert Checks";

        /// <summary>
        /// Set on each check rectangle after its formulas are written.
        /// </summary>
        private const string CheckFormat = "_(* #,##0.00_);_(* \\(#,##0.00\\);_(* \"-\"??_);@_)";
        /// <summary>
        /// Upper bound on the selected cell count, checked before anything is read so a
        /// whole-column or whole-sheet selection is refused rather than pulled into arrays.
        /// </summary>
        private const int MaxTableCells = 200000;
        // How far a selected total row or column reaches back for the body it totals.
        private const int ExtendRows = 300;
        /// <summary>
        /// Example: selecting the one-wide column M5:M40 reads from column max(1, 13-60) = 1, so
        /// A5:M40.
        /// </summary>
        private const int ExtendCols = 60;

        internal static void Run()
        {
            var app = ((Application)ExcelDnaUtil.Application);
            var wb = app.ActiveWorkbook;
            // A chart sheet or no open workbook stops here, because everything below needs a
            // Worksheet.
            if (wb == null || !(app.ActiveSheet is Worksheet ws))
            {
                StatusBarSafe.SetAndLog(app, "cymelor: Insert Checks needs an active worksheet");
                return;
            }

            // CountLarge is converted to Int64 because a large selection can exceed the int range.
            // A single cell, or a multi-area selection made with Ctrl, is refused since it cannot
            // be one table.
            if (!(app.Selection is Range sel) || Convert.ToInt64(sel.CountLarge, CultureInfo.InvariantCulture) < 2
                || sel.Areas.Count != 1)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: select the table first (one block, with its total row and column) · nothing was changed");
                return;
            }
            if (Convert.ToInt64(sel.CountLarge, CultureInfo.InvariantCulture) > MaxTableCells)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: that selection is too large to be one table - select just the table · nothing was changed");
                return;
            }

            // Example: selecting B2:F10 gives row0=2, col0=2, nRows=9, nCols=5, r1=10, c1=6. It is
            // neither one-high nor one-wide, so the hint is None and the grid is read from B2.
            int row0 = sel.Row;                            // 1-based, what Cells[] takes
            int col0 = sel.Column;
            int nRows = sel.Rows.Count;
            int nCols = sel.Columns.Count;
            int r1 = row0 + nRows - 1;
            int c1 = col0 + nCols - 1;

            // The SELECTION is the table: the range the user selected, 1-based,
            // inclusive. One-high is a total row, one-wide is a total column.
            TotalHint hint = nRows == 1 ? TotalHint.SelectionIsTotalRow
                           : nCols == 1 ? TotalHint.SelectionIsTotalColumn
                           : TotalHint.None;
            // A selected total row or column is read together with the body above
            // or left of it.
            int top = hint == TotalHint.SelectionIsTotalRow ? Math.Max(1, row0 - ExtendRows) : row0;
            // Example: a total row F320:K320 is one-high, so top = max(1, 320-300) = 20 and the
            // grid covers F20:K320. The far corner stays at the selection's r1 and c1.
            int left = hint == TotalHint.SelectionIsTotalColumn ? Math.Max(1, col0 - ExtendCols) : col0;

            CheckPlan plan;
            try
            {
                // Grid index (0,0) is sheet cell (top,left). Every later conversion adds top and
                // left back.
                CheckGrid grid = ReadGrid((Range)ws.Range[ws.Cells[top, left], ws.Cells[r1, c1]], top, left);
                // Must run before Plan so the grid's TotalLabel marks are there when the rules
                // look for total rows and columns.
                TextReads.MarkTotals(grid);

                // The trace feed: one query per cell asked, cached, with the
                // snapshot synced once before the first.
                bool synced = false;
                // Keyed by grid coordinates. A stored null is a real answer, so a cell with no
                // reported sum is not queried twice.
                Dictionary<(int, int), (int r0, int c0, int r1, int c1)?> sums
                    = new Dictionary<(int, int), (int r0, int c0, int r1, int c1)?>();
                grid.SumRange = (i, j) =>
                {
                    // Only a cache miss queries the native core. Repeated questions about the same
                    // cell cost nothing.
                    if (!sums.TryGetValue((i, j), out (int r0, int c0, int r1, int c1)? hit))
                    {
                        // The snapshot is synced at most once per Run, and only if some decision
                        // asks for a sum. A table the rules settle from the grid alone never
                        // syncs.
                        if (!synced) { SnapshotBuilder.Instance.Sync(wb); synced = true; }
                        // The trace is asked at the sheet's own position, top+i and left+j, while
                        // the cache key stays in grid coordinates.
                        hit = CheckRules.SumFromTrace(
                            NativeCore.QueryBook(
                                SnapshotBuilder.BookId(wb, true),
                                System.Text.Json.JsonSerializer.Serialize(new
                                {
                                    op = "trace", sheet = ws.Name,
                                    row = top + i, col = left + j, direction = 1
                                })),
                            ws.Name);
                        sums[(i, j)] = hit;
                    }
                    return hit;
                };
                // Any exception from reading, marking, tracing or planning lands in the catch
                // below, before any cell has been touched.
                plan = CheckRules.Plan(grid, hint);
            }
            catch (Exception ex)
            {
                Log.Error("Insert Checks: the table could not be read", ex);
                StatusBarSafe.SetAndLog(app, "cymelor: Insert Checks could not read the table (" + Protection.ShortReason(ex) + ") · nothing was changed");
                return;
            }

            // A plan that found no shape writes nothing and reports the rules' own reason.
            if (!plan.Found)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: Insert Checks wrote nothing - " + plan.Why);
                return;
            }

            // Decided for EVERY cell before the first is written: a table that
            // already has something where a check goes is refused outright
            // rather than half-rewritten.
            List<string> taken = new List<string>();
            // Checking every check cell before writing makes the refusal all-or-nothing: nothing
            // is written unless all of them are free.
            foreach (PlannedCell c in plan.Checks)
            {
                if (!IsFree(ws, c.Row, c.Col, out string why))
                {
                    // A cell that only holds a value gets an empty why, so it is listed without a
                    // parenthesis, e.g. "G21" versus "H21 (merged)".
                    taken.Add(CellGeometry.ColLetters(c.Col) + c.Row
                        + (why.Length > 0 ? " (" + why + ")" : ""));
                }
            }
            if (taken.Count > 0)
            {
                // Only the first three addresses are shown and ", ..." marks more. Example: five
                // taken cells read "5 are not: G21, H21, I21, ...".
                StatusBarSafe.SetAndLog(app, "cymelor: " + Label + " wrote nothing - the check cells must be empty and "
                    + taken.Count + (taken.Count == 1 ? " is not: " : " are not: ")
                    + string.Join(", ", taken.Take(3)) + (taken.Count > 3 ? ", ..." : "")
                    + " (the checks go directly under the total row and right of the total column)");
                return;
            }

            // A label cell that is not free is dropped from the label set rather
            // than overwritten.
            List<PlannedCell> labels = plan.Labels.Where(l => IsFree(ws, l.Row, l.Col, out string why)).ToList();

            // The planned check cells grouped into rectangles. Each rectangle becomes one write,
            // one format call and one pair of conditional formats below.
            List<(int r0, int c0, int r1, int c1)> rects = CellGeometry.Rectangles(
                plan.Checks.Select(c => (c.Row, c.Col))).ToList();
            List<(int r0, int c0, int r1, int c1)> labelRects = CellGeometry.Rectangles(
                labels.Select(l => (l.Row, l.Col))).ToList();
            // The runs the write touches: each check rectangle and each label rectangle.
            List<(int r0, int c0, int r1, int c1)> runs = rects
                .Concat(labelRects).ToList();
            // Collects the before-state of each run for undo.
            CaptureSet set = new CaptureSet(Label, true);
            Range region = null;
            // If the union cannot be built, region stays null. The capture block is then skipped
            // and the write goes ahead without a journal entry.
            try { region = Painting.UnionOf(app, ws, runs); }
            catch (Exception footprintEx)
            {
                Log.Info("Insert Checks: the check cells could not be joined for the journal - the write runs unjournalled: " + footprintEx.Message);
            }
            CellEdit formatBefore = null;
            // Captures are taken only when the set accepts this many cells and runs. Otherwise
            // set.Entry decides from a set with no captures.
            if (region != null && set.Fits(JournalCaps.Formulas,
                                           plan.Checks.Count + labels.Count, runs.Count))
            {
                foreach (var r in runs)
                    set.Take($"cells {r.r0},{r.c0}",
                        () => CellsCapture.Of(Rect(ws, r)));
                // A styles capture that fails is recorded as a loss on the set rather than
                // stopping the write.
                if (CellEdit.TryCapture(wb, ws, region, EditKind.Styles, Label, out formatBefore,
                                        out string formatLost, null, CellEdit.DirectFormats.Checks) != CaptureOutcome.Ok)
                    set.Lose("the direct check formatting could not be captured");
            }
            IAction action = set.Entry(Label, ActionScope.Describe(wb, ws, "sheet"));
            // The colour entry is added only inside this composite, so without a captured format
            // there is no undo for the conditional formats.
            if (action != null && formatBefore != null)
                action = new CompositeAction(Label, ActionScope.Describe(wb, ws, "sheet"),
                    new List<IAction> { action, formatBefore, new ColourEntry(wb, ws, rects) }, false, true);
            // history.Attempted, read at the end, tells whether any write was tried, and that
            // chooses between the undo hint and "nothing was changed".
            using var history = ActionHistory.Begin(app, Label);
            if (action != null)
                history.Journal(action);

            // Every check rectangle is written with its own number format, and the
            // format is applied after the write so a check cell takes the check
            // format rather than inheriting a neighbour's.
            int notFormula = 0;              // cells that did not land as formulas
            // Stays null unless the catch runs. A non-null value switches the final note to the
            // stopped wording.
            string cancelled = null;         // why the write stopped
            using (var quiet = new ExcelQuiet(app, true, false, false, true, Label, false))
            {
                try
                {
                    foreach (var rect in rects)
                    {
                        int hh = rect.r1 - rect.r0 + 1;
                        int ww = rect.c1 - rect.c0 + 1;
                        // Built with lower bounds of 1 so array indices match the rectangle's
                        // 1-based offsets in the SetValue call below.
                        var arr = Array.CreateInstance(typeof(object), new[] { hh, ww },
                            new[] { 1, 1 });
                        // Each rectangle scans the whole check list and places the cells that fall
                        // inside it at their offset from the rectangle's corner.
                        foreach (var c in plan.Checks)
                        {
                            if (c.Row >= rect.r0 && c.Row <= rect.r1
                                && c.Col >= rect.c0 && c.Col <= rect.c1)
                                arr.SetValue(c.Text, c.Row - rect.r0 + 1, c.Col - rect.c0 + 1);
                        }
                        // Marks the history before each write, so a failure part-way still counts
                        // as attempted.
                        history.Attempting();
                        Range area = Rect(ws, rect);
                        // A one-cell rectangle is written as a plain value rather than a 1x1
                        // array.
                        if (hh == 1 && ww == 1) FormulaAccessor.Write(area, arr.GetValue(1, 1));
                        else FormulaAccessor.Write(area, arr);
                        // HasFormula is true only when every cell holds a formula. When it is
                        // false or mixed, every cell in the rectangle is counted as not landed.
                        if (!(area.HasFormula is bool isF && isF)) // AS WRITTEN - not Text, which is a display path
                            notFormula += hh * ww;
                        // The format and colours follow the write, so they apply to the cells as
                        // they now are.
                        area.NumberFormat = CheckFormat;
                        ApplyColours(area);
                    }
                    // Only the labels that passed IsFree are written, rectangle by rectangle,
                    // through Value2 one cell at a time.
                    foreach (var t in labelRects)
                    {
                        history.Attempting();
                        foreach (var cell in labels.Where(l => l.Row >= t.r0 && l.Row <= t.r1
                            && l.Col >= t.c0 && !(l.Col > t.c1)))
                        {
                            ((Range)ws.Cells[cell.Row, cell.Col]).Value2 = cell.Text;
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Distinguishes a protected sheet, which gets its own reason, from any other
                    // failure. Rectangles written before the throw stay written.
                    WriteFailure failure = Protection.Classify(ws, SheetPermission.Contents, ex);
                    cancelled = failure.Protected ? failure.Reason : Protection.ShortReason(ex);
                    Log.Error("Insert Checks: the write failed", ex);
                }
            }

            string note;
            if (cancelled != null)
            {
                note = "cymelor: " + Label + " stopped - " + cancelled + "; some check cells may be written";
            }
            else
            {
                // Example: 12 planned checks, with one three-cell rectangle not landing as
                // formulas, reports 9.
                int n = plan.Checks.Count - notFormula;
                // Null parts are dropped. Example: CheckRows=5, CheckCols=8 and CrossCast give "5
                // in a row under the table, 8 in a column beside it, 1 cross-cast".
                string shape = string.Join(", ", new[] {
                    plan.CheckRows > 0 ? plan.CheckRows + " in a row under the table" : null,
                    plan.CheckCols > 0 ? plan.CheckCols + " in a column beside it" : null,
                    plan.CrossCast ? "1 cross-cast" : null }.Where(x => x != null));
                note = "cymelor: wrote " + n + " check" + (n == 1 ? "" : "s") + " (" + shape
                    + ") from the " + plan.Describe + ", green when 0 and red when not";
                string honesty = "";
                if (notFormula > 0) honesty += " · " + notFormula + " did not land as formulas";
                note += honesty + Result(app, ws, rects);
            }
            Log.Info(note);
            StatusBarSafe.SetWithTail(app, note, history.Attempted
                ? history.UndoClause(" · Ctrl+Z undoes it") : " · nothing was changed");
        }

        // What the written checks read once calculated: all zero, or how many do
        // not and the first of them. Manual calculation is reported instead.
        private static string Result(Application app, Worksheet ws, List<(int r0, int c0, int r1, int c1)> rects)
        {
            try
            {
                // Under manual calculation the written formulas have not been computed, so their
                // values are not read.
                if (app.Calculation != XlCalculation.xlCalculationAutomatic)
                    return " · calculation is manual - press F9 to see their values";
                int nonZero = 0;
                int errors = 0;
                int read = 0;
                string first = null;
                foreach (var rect in rects)
                {
                    // One read per rectangle. Empty cells are skipped and do not count in read.
                    object values = Rect(ws, rect).Value2;
                    int hh = rect.r1 - rect.r0 + 1;
                    int ww = rect.c1 - rect.c0 + 1;
                    for (int i = 0; i < hh; i++)
                    {
                        for (int j = 0; j < ww; j++)
                        {
                            object v = CellValues.At(values, i, j);
                            if (v == null) continue;
                            read++;
                            // A non-zero number counts as non-zero. Any other non-null value
                            // counts as an error. first is the address of whichever comes first in
                            // rectangle order.
                            if (v is double d)
                            {
                                if (d != 0d)
                                {
                                    nonZero++;
                                    if (first == null)
                                        first = CellGeometry.ColLetters(rect.c0 + j) + (rect.r0 + i);
                                }
                            }
                            else
                            {
                                errors++;
                                if (first == null)
                                    first = CellGeometry.ColLetters(rect.c0 + j) + (rect.r0 + i);
                            }
                        }
                    }
                }
                // Example: 10 cells read, two at 5 and one error gives " · 3 of 10 do not read 0
                // (first G21), 1 are errors".
                if (nonZero == 0 && errors == 0)
                    return " · all read 0";
                return " · " + (nonZero + errors) + " of " + read + " do not read 0 (first " + first + ")"
                    + (errors > 0 ? ", " + errors + " are errors" : "");
            }
            catch
            {
                // A failed read only drops the result clause. The write itself has already
                // finished by this point.
                return "";
            }
        }

        private static Range Rect(Worksheet ws, (int r0, int c0, int r1, int c1) r)
        {
            return (Range)ws.Range[ws.Cells[r.r0, r.c0], ws.Cells[r.r1, r.c1]];
        }

        // Whether a proposed check cell is free to be written: on the sheet, not
        // merged, with no value and nothing written in it.
        private static bool IsFree(Worksheet ws, int row, int col, out string why)
        {
            why = "";
            // Bounds are checked before any COM call, so a check planned past the sheet's edge is
            // reported without touching Excel.
            if (row < 1 || col < 1 || row > SheetSizes.LastRow || col > SheetSizes.LastCol) { why = "off the sheet"; return false; }
            try
            {
                var cell = ((Range)ws.Cells[row, col]);
                if (cell.MergeCells is bool merged && merged) { why = "merged"; return false; }
                object value = cell.Value2;
                // A cell holding a value is not free, and its why stays empty.
                if (value != null && !(value is System.DBNull)) return false;
                // A cell with no value but a non-empty as-written content, such as a formula
                // returning an empty value, is still not free.
                return (Convert.ToString(FormulaAccessor.Read(cell), CultureInfo.InvariantCulture) ?? "").Length == 0;
            }
            catch (Exception ex) { why = Protection.ShortReason(ex); return false; }
        }

        // The region's values and AS-WRITTEN reads only - no styling queries. The
        // grid carries the region's origin so every row and column is the
        // sheet's own.
        private static CheckGrid ReadGrid(Range region, int row0, int col0)
        {
            // The two reads below are the only COM calls for the whole region. Every per-cell step
            // works on the returned arrays.
            int nr = region.Rows.Count, nc = region.Columns.Count;
            object raw = region.Value2;                  // one COM call for the values
            object text = FormulaAccessor.Read(region);  // one COM call - not per cell
            double?[,] num = new double?[nr, nc];
            string[,] texts = new string[nr, nc];
            string[,] formulas = new string[nr, nc];

            for (int i = 0; i < nr; i++)
            {
                for (int j = 0; j < nc; j++)
                {
                    object o = CellValues.At(raw, i, j);
                    switch (o)
                    {
                        // Numbers go to Num, and non-empty strings to Text. Other values, such as
                        // booleans or errors, leave both entries null.
                        case double d:
                            num[i, j] = d;
                            break;
                        case string s when s.Length > 0:
                            texts[i, j] = s;
                            break;
                    }
                    string txt = Convert.ToString(CellValues.At(text, i, j), CultureInfo.InvariantCulture) ?? "";
                    // Only an as-written text starting with '=' is kept as a formula. Typed
                    // constants leave the Formula entry null.
                    if (txt.Length > 0 && txt[0] == '=') formulas[i, j] = txt; // a formula's own write
                }
            }
            return new CheckGrid(row0, col0, num, texts, formulas);
        }

        // ---- what it adds around the table --------------------------------
        // One conditional format per colour, on the cell value: 0 reads green,
        // anything else reads red.
        private static void ApplyColours(Range area)
        {
            // Both rules compare against =0 with StopIfTrue off. Each is moved to first priority
            // as it is added, so the not-equal rule ends up ahead of the equal rule.
            AddRule(area, XlFormatConditionOperator.xlEqual, TrueFalse.GoodFill, TrueFalse.GoodFont);
            AddRule(area, XlFormatConditionOperator.xlNotEqual, TrueFalse.BadFill, TrueFalse.BadFont);
        }

        private static void AddRule(Range area, XlFormatConditionOperator op, int fill, int font)
        {
            var fc = (FormatCondition)area.FormatConditions.Add(
                XlFormatConditionType.xlCellValue, op, "=0");
            fc.Interior.Color = fill;
            fc.Font.Color = font;
            fc.StopIfTrue = false;
            fc.SetFirstPriority();
        }

        /// <summary>
        /// A rule counts as one of ours only when its type, operator, "=0" formula, fill colour and
        /// font colour all match what AddRule set.
        /// </summary>
        private static bool Ours(FormatCondition fc, XlFormatConditionOperator op, int fill, int font)
        {
            return fc.Type == (int)XlFormatConditionType.xlCellValue
                && fc.Operator == (int)op
                && string.Equals(fc.Formula1?.ToString(), "=0", StringComparison.Ordinal)
                && Convert.ToInt32(fc.Interior.Color, CultureInfo.InvariantCulture) == fill
                && Convert.ToInt32(fc.Font.Color, CultureInfo.InvariantCulture) == font;
        }

        // Whether the call's conditional formats are present on a region, and
        // (when asked) removing them - matched exactly as added, so the user's
        // own conditional formatting on the same cells is never touched.
        private static bool Has(Range r, XlFormatConditionOperator op, int fill, int font, bool delete)
        {
            // Without delete, this returns on the first match. With delete, it removes every
            // matching rule and returns whether any was removed.
            FormatConditions fcs = r.FormatConditions;
            int n = fcs.Count;
            bool any = false;
            // Go BACKWARDS: rule indices shift once a rule is deleted.
            for (int i = n; i >= 1; i--)
            {
                FormatCondition fc;
                // A rule that cannot be read or cast is skipped rather than failing the whole
                // scan.
                try { fc = fcs[i] as FormatCondition; if (fc == null || !Ours(fc, op, fill, font)) continue; }
                catch { continue; }
                if (!delete) return true;
                fc.Delete();
                any = true;
            }
            return any;
        }

        // ---- undo ----------------------------------------------------------
        // The conditional formats are not cell format, so the styles capture does
        // not hold them: undo removes our rules and redo adds them back.
        private sealed class ColourEntry : IAction, IStructuralAction
        {
            private readonly Workbook _wb;
            private readonly Worksheet _ws;
            /// <summary>
            /// The check rectangles as written. Undo and redo rebuild the same union from them.
            /// </summary>
            private readonly List<(int, int, int, int)> _rects;
            internal ColourEntry(Workbook wb, Worksheet ws, List<(int, int, int, int)> rects)
            {
                _wb = wb; _ws = ws; _rects = rects;
                Where = ActionScope.Describe(wb, ws, "the sheet");
            }
            public string Label => $"{InsertChecks.Label} colours";
            public string Where { get; }
            public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);
            public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
                => OnSheet(wbName, wsName) && _rects.Any(t => (wholeRows ? t.Item3 : t.Item4) >= index);
            public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);

            public ActionResult Undo(Application app, out string note)
            {
                note = "";
                try
                {
                    Range area = Painting.UnionOf(app, _ws, _rects);
                    // n counts the rule kinds that were found and removed, from 0 to 2. Zero means
                    // there was nothing left to undo.
                    int n = (Has(area, XlFormatConditionOperator.xlEqual, TrueFalse.GoodFill, TrueFalse.GoodFont, true) ? 1 : 0)
                          + (Has(area, XlFormatConditionOperator.xlNotEqual, TrueFalse.BadFill, TrueFalse.BadFont, true) ? 1 : 0);
                    if (n == 0) { note = "the check colours were already gone"; return ActionResult.Skip; }
                    note = "check colours removed";
                    return ActionResult.Done;
                }
                catch (Exception ex)
                {
                    Log.Error($"{InsertChecks.Label}: the check colours could not be removed", ex);
                    note = "the conditional formats could not be removed - see the log";
                    return ActionResult.Failed;
                }
            }

            public ActionResult Redo(Application app, out string note)
            {
                note = "";
                try
                {
                    Range area = Painting.UnionOf(app, _ws, _rects);
                    bool hasG = Has(area, XlFormatConditionOperator.xlEqual, TrueFalse.GoodFill, TrueFalse.GoodFont, false);
                    bool hasR = Has(area, XlFormatConditionOperator.xlNotEqual, TrueFalse.BadFill, TrueFalse.BadFont, false);
                    // Adds back only the missing rule, so repeating redo does not stack duplicate
                    // rules on the cells.
                    if (hasG && hasR) { note = "the check colours were already on"; return ActionResult.Skip; }
                    if (!hasG) AddRule(area, XlFormatConditionOperator.xlEqual, TrueFalse.GoodFill, TrueFalse.GoodFont);
                    if (!hasR) AddRule(area, XlFormatConditionOperator.xlNotEqual, TrueFalse.BadFill, TrueFalse.BadFont);
                    note = "check colours put back";
                    return ActionResult.Done;
                }
                catch (Exception ex)
                {
                    Log.Error($"{InsertChecks.Label}: the check colours could not be put back", ex);
                    return ActionResult.Failed;
                }
            }
        }
    }
}
