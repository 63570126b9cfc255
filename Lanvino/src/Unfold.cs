/*
 * Takes one nested part of the active cell's formula and moves it into a new row inserted above
 * that cell. Run checks the cell, asks the engine to list the formula's parts and lets the user
 * pick one. PlanRun then collects every formula on the row with the same R1C1 text. Apply captures
 * those cells and a value snapshot (Proof), inserts the row, asks the engine again for each moved
 * formula, and writes the helper cells and the rewritten formulas. If a write fails or a value
 * changes it restores the row; otherwise it journals an Entry whose undo and redo first check that
 * the cells still read as the unfold left them.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Unfold to Helper Row: select a formula cell whose formula nests one call inside
    // another. A new row goes in above the selected row. Every column of the run carries
    // the picked part in the new row, and the moved formulas are rewritten by the engine
    // to read it. The row is labelled with the part's text. A value proof checks this
    // sheet and the sheets the engine says read it. If anything changed, the unfold is
    // rolled back. Otherwise one undo entry takes the row out and puts the formulas back.
    internal static class Unfold
    {
        const string Label = "Unfold to Helper Row";
        /// <summary>
        /// Cell cap for the proof. The selected sheet's whole used range is read only up to this
        /// many cells, and all other sheets together share a second budget of the same size.
        /// </summary>
        const long MaxProofCells = 500000L;
        /// <summary>
        /// Inserting a row pushes every row below it down by one, so a formula on this last grid
        /// row would have nowhere to go.
        /// </summary>
        const int MaxRows = 1048576;

        /// <summary>
        /// Each guard below returns after a status message and before anything is written, so a
        /// refusal leaves the sheet untouched. Protection is checked before the formula is read,
        /// and the cell must be plain (no array, no spill) before the engine is asked anything.
        /// </summary>
        internal static void Run()
        {
            Application app = (Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            var sheet = wb != null ? app.ActiveSheet as Worksheet : null;
            Range active = sheet != null ? app.ActiveCell as Range : null;
            if (wb == null || sheet == null || active == null)
            {
                Say(app, Label + ": select a formula cell on a worksheet first.");
                return;
            }
            string name = ActionScope.NameOf(sheet, "sheet");
            int row = active.Row, col = active.Column;
            var written = Protection.Contents(sheet);
            if (written != ProtectionAnswer.None)
            {
                Say(app, Label + ": " + Protection.Why(sheet, written) + " - nothing was changed.");
                return;
            }
            // HasFormula comes back as an object; only a boxed true passes, so any other answer
            // counts as no formula.
            if (!(active.HasFormula is bool yes && yes))
            {
                Say(app, Label + ": " + CellGeometry.A1(row, col) + " holds no formula - select a formula cell.");
                return;
            }
            if (!Plain(active))
            {
                Say(app, Label + ": " + CellGeometry.A1(row, col) +
                    " spills or is part of an array or data table, so it is left as it is.");
                return;
            }
            if (row >= MaxRows)
            {
                Say(app, Label + ": " + CellGeometry.A1(row, col) + " is on the last row, so no row can go above it.");
                return;
            }
            // Anything the accessor returns that is not a string becomes null here and stops the
            // action.
            var formula = FormulaAccessor.Read(active) as string;
            if (formula == null) { Say(app, Label + ": " + CellGeometry.A1(row, col) + " could not be read."); return; }

            // The engine is asked about the formula as it will stand after the insert: for C5 the
            // cell is given as C6 and the helper as C5. With pick null the engine lists every
            // part.
            var list = Ask(formula, name, CellGeometry.A1(row + 1, col), CellGeometry.A1(row, col), null);
            if (!list.Ok) { Say(app, Label + ": " + list.Reason); return; }
            // An empty part list is reported with the first reason the engine gave for a left-out
            // part, or as a formula that is already a single call or reference.
            if (list.Parts.Count == 0)
            {
                Say(app, Label + ": " + CellGeometry.A1(row, col) + " has no part to unfold" +
                    (list.LeftOut.Count > 0
                        ? " - " + list.LeftOut.Count + " left out: " + list.LeftOut[0]
                        : " - the formula is one call or reference already."));
                return;
            }

            // A null pick means either a cancel (unavailable stays null) or a picker that could
            // not open or gave an unreadable answer (unavailable holds why).
            var pick = Choose(list, CellGeometry.A1(row, col), formula, out string unavailable);
            if (pick == null)
            {
                Say(app, unavailable != null
                    ? Label + ": the part picker could not open (" + unavailable + ") - nothing was changed."
                    : Label + ": cancelled - nothing was changed.");
                return;
            }
            // The run is planned only after the user confirms, so it reads the row as it stands at
            // that moment.
            var plan = PlanRun(app, sheet, row, col);
            Apply(app, wb, sheet, name, row, col, pick, plan, list);
        }

        // Every formula on the selected row whose R1C1 form is the selected cell's joins
        // the run and is unfolded by the same pick; any other formula is left alone. The
        // first text to the left of the run becomes the row's label.
        sealed class RunPlan { internal List<int> Cols = new List<int>(); internal int LabelCol; internal int UsedC1; internal int UsedC2; internal string RowLabel = ""; internal List<string> LeftAlone = new List<string>(); }

        // The run is read from the selected row across the used range's columns (widened
        // to take in the selected column).
        static RunPlan PlanRun(Application app, Worksheet ws, int row, int col)
        {
            // The row strip is read once as R1C1 texts and once as Value2, and both arrays are
            // indexed by column offset from c1. In R1C1 form, relative copies match: =A5*2 in B5
            // and =B5*2 in C5 both read =RC[-1]*2, so both join the run.
            var plan = new RunPlan();
            Range ur = ws.UsedRange;
            int c1 = ur.Column;
            // u2 is the last used column. The two lines below widen c1..u2 so the selected column
            // always falls inside the strip.
            int u2 = c1 + ur.Columns.Count - 1;
            if (col < c1) c1 = col;
            if (col > u2) u2 = col;
            plan.UsedC1 = c1;
            plan.UsedC2 = u2;
            // One row high, from c1 to u2 inclusive: c1 = 2 and u2 = 6 gives a 1×5 range.
            Range strip = ((Range)ws.Cells[row, c1]).Resize[1, u2 - c1 + 1];
            object r1c1 = ReadR1C1(strip);
            // A cell with no R1C1 text, or a non-string entry, reads as "" and so is neither a
            // formula nor part of the run.
            string Shape(int n)
            {
                return CellValues.At(r1c1, 0, n - c1) as string ?? "";
            }
            object values = strip.Value2;
            string selected = Shape(col);
            for (int c = c1; c <= u2; c++)
            {
                string mine = Shape(c);
                // Constants and blanks are skipped silently. Only other formulas are reported as
                // left alone.
                if (mine.Length == 0 || mine[0] != '=') continue;
                // The Plain test is skipped for the selected column because Run has already
                // checked that cell.
                if (!string.Equals(mine, selected, StringComparison.Ordinal))
                    plan.LeftAlone.Add(CellGeometry.A1(row, c) + " (a different formula)");
                else if (c != col && !Plain((Range)ws.Cells[row, c]))
                    plan.LeftAlone.Add(CellGeometry.A1(row, c) + " (spills or is part of an array)");
                else plan.Cols.Add(c);
            }
            // Cols holds at least the selected column, whose R1C1 text equals itself and starts
            // with '='. The label search below therefore has a first column to stop at.
            int first = plan.Cols.Min();
            // Scans left to right up to the first run column and skips formulas. The first
            // non-blank string value wins, and numbers are not taken. With A5 "Revenue", B5 empty
            // and C5 onward the run, the label column is A and RowLabel is "Revenue".
            for (int c = c1; c < first; c++)
            {
                string there = Shape(c);
                if (there.Length > 0 && there[0] == '=') continue;
                var value = CellValues.At(values, 0, c - c1) as string;
                if (value != null && value.Trim().Length > 0)
                {
                    plan.LabelCol = c;
                    plan.RowLabel = value.Trim();
                    break;
                }
            }
            // When no text is found, the label goes just left of the run. A run that starts in
            // column A leaves LabelCol at 0, so no label is written and the status message says
            // so.
            if (plan.LabelCol == 0 && first > 1) plan.LabelCol = first - 1;
            return plan;
        }

        // Formula2R1C1 where Excel has it, FormulaR1C1 where it does not.
        static object ReadR1C1(Range strip)
        {
            // The late-bound read may fail with the missing-member error either raw or wrapped in
            // a TargetInvocationException. Both are caught and fall back to FormulaR1C1; any other
            // error propagates to the caller.
            try { return TypedCells.Late(strip, "Formula2R1C1"); }
            catch (Exception e) when (FormulaAccessor.IsMissingMember(e))
            { return strip.FormulaR1C1; }
            catch (TargetInvocationException te) when (te.InnerException is Exception inner && FormulaAccessor.IsMissingMember(inner))
            { return strip.FormulaR1C1; }
        }

        static void Apply(Application app, Workbook wb, Worksheet ws, string sheet, int row, int col,
                          Part pick, RunPlan plan, Listing list)
        {
            ActionScope.Describe(wb, ws, "the sheet");
            Proof proof;
            // Values are captured before the insert. If the capture fails, the action stops with
            // the sheet as it was.
            try { proof = Proof.Begin(app, wb, ws, sheet, row); }
            catch (Exception e)
            {
                Say(app, Label + ": the values could not be read for the proof (" + NameDelete.FirstLine(e.Message) + ") - nothing was changed.");
                return;
            }

            // The columns come out as contiguous blocks; every block is captured before
            // anything is touched.
            var blocks = Blocks(plan.Cols);
            // The captured blocks are at the formulas' original row. Rollback later compares the
            // restored row against them, and the undo entry keeps them as the row's original
            // state.
            var orig = new List<TypedCells>();
            try { foreach (var b in blocks) orig.Add(TypedCells.Read(Block(ws, row, b))); }
            catch (Exception e)
            {
                Say(app, Label + ": the formulas could not be captured (" + NameDelete.FirstLine(e.Message) + ") - nothing was changed.");
                return;
            }
            // Attempting is called before each write to the sheet. WroteNothing is reported on
            // paths that end with the sheet as it was: false when the insert itself failed, true
            // after a row was inserted and taken out again.
            using (var tx = ActionHistory.Begin(app, Label))
            using (new ExcelQuiet(app, true, false, true, false, Label, false))
            {
                try
                {
                    // xlFormatFromRightOrBelow gives the new row the formatting of the row below
                    // it, which is the formula row.
                    tx.Attempting();
                    ((Range)ws.Rows[row]).Insert(XlInsertShiftDirection.xlShiftDown, XlInsertFormatOrigin.xlFormatFromRightOrBelow);
                }
                catch (Exception e)
                {
                    tx.WroteNothing(false);
                    Say(app, string.Format("{0}: Excel would not insert a row above row {1} ({2}) - nothing was changed.", Label, row, NameDelete.FirstLine(e.Message)));
                    return;
                }

                // the formulas now sit one row down; each is asked again for the same part
                int below = row + 1;
                // Each move pairs a column with the helper cell's formula and the rewritten
                // formula that the engine's second answer gave for that column.
                var moves = new List<(int Col, string Helper, string Formula)>();
                var leftOut = new List<string>();
                foreach (int c in plan.Cols)
                {
                    string now = null;
                    // A cell that cannot be read is recorded as left out instead of stopping the
                    // whole run.
                    try { now = FormulaAccessor.Read((Range)ws.Cells[below, c]) as string; }
                    catch { }
                    if (now == null)
                    {
                        leftOut.Add(CellGeometry.A1(row, c) + " (could not be read)");
                        continue;
                    }
                    // The insert may have shifted the formula's references, so the first answer's
                    // texts are not reused. Each cell is asked again at its new address with the
                    // picked index. Exactly one returned part with the picked kind and name makes
                    // a move; anything else leaves that column out.
                    var one = Ask(now, sheet, CellGeometry.A1(below, c), CellGeometry.A1(row, c), pick.Index);
                    var got = one.Ok && one.Parts.Count == 1 ? one.Parts[0] : null;
                    if (got == null || got.Kind != pick.Kind || got.Name != pick.Name)
                        leftOut.Add(CellGeometry.A1(row, c) + " (" + (one.Ok ? "a different part" : one.Reason) + ")");
                    else moves.Add((c, got.HelperFormula, got.Formula));
                }
                // Moves in other columns are not enough: if the selected cell itself did not yield
                // one, the whole unfold is abandoned and the row removed.
                if (moves.Count == 0 || !moves.Any(x => x.Col == col))
                {
                    // The reason shown prefers the selected cell's own entry. The match needs the
                    // address plus a space, so C5 does not pick up an entry for C50.
                    string why = leftOut.FirstOrDefault(r => r.StartsWith(CellGeometry.A1(row, col) + " ", StringComparison.Ordinal))
                                 ?? leftOut.FirstOrDefault() ?? "no cell";
                    // DeleteRow returns "" when the row came out. If the row stays, the structural
                    // change is noted instead of reporting that nothing was written.
                    string left = DeleteRow(ws, row);
                    if (left.Length > 0) NoteRowLeft(wb, ws, row);
                    else tx.WroteNothing(true);
                    Say(app, Label + ": the engine would not unfold " + CellGeometry.A1(row, col) + " once the row was in (" + why + ") - the row was taken back out" + left + ".");
                    return;
                }

                // These blocks cover only the columns that actually moved, so they can differ from
                // the blocks captured before the insert.
                var done = Blocks(moves.Select(x => x.Col).ToList());
                var parentBefore = new List<TypedCells>();
                string failed = null;
                // The moved formulas as Excel left them after the insert, before they are
                // rewritten. Rollback and undo write these back before removing the helper row.
                try { foreach (var b in done) parentBefore.Add(TypedCells.Read(Block(ws, below, b))); }
                catch (Exception e) { failed = "the moved formulas could not be captured (" + NameDelete.FirstLine(e.Message) + ")"; }
                // The helper span runs from the label column (if it lies left of the run) to the
                // last moved column. moves keeps the ascending order of plan.Cols, so moves[0] is
                // the leftmost and the last entry is the rightmost.
                int hc1 = Math.Min(plan.LabelCol > 0 ? plan.LabelCol : moves[0].Col, moves[0].Col);
                int hc2 = moves[moves.Count - 1].Col;
                if (failed == null)
                {
                    var helperOf = moves.ToDictionary(x => x.Col, x => x.Helper);
                    var formulaOf = moves.ToDictionary(x => x.Col, x => x.Formula);
                    using (new ExcelQuiet(app, false, false, false, true, Label, false))
                    {
                        try
                        {
                            // The helper cells and the label are written before the rewritten
                            // formulas. When those formulas land, the cells they read already hold
                            // the part.
                            foreach (var b in done)
                            {
                                tx.Attempting();
                                FormulaAccessor.Write(Block(ws, row, b), BlockPayload(b, helperOf));
                            }
                            if (plan.LabelCol > 0)
                            {
                                // The helper formula starts with '=', which is dropped for the
                                // label. With RowLabel "Revenue" and helper "=SUM(B2:B9)", the
                                // label reads "Revenue - SUM(B2:B9)".
                                string text = moves[0].Helper.Substring(1);
                                string rowLabel = plan.RowLabel.Length > 0 ? plan.RowLabel + " - " + text : text;
                                tx.Attempting();
                                ((Range)ws.Cells[row, plan.LabelCol]).Value2 = Literal(rowLabel);
                            }
                            foreach (var b in done)
                            {
                                tx.Attempting();
                                FormulaAccessor.Write(Block(ws, below, b), BlockPayload(b, formulaOf));
                            }
                        }
                        catch (Exception e)
                        {
                            // The first refused write stops the remaining writes. Whatever was
                            // already written is undone by the rollback below.
                            failed = "Excel refused a write (" + NameDelete.FirstLine(e.Message) + ")";
                        }
                    }
                }

                var moved = new List<string>();
                if (failed == null)
                {
                    // The proof is told the insert row so it can line up captured rows with their
                    // new positions.
                    try { moved = proof.Check(row); }
                    catch (Exception e) { failed = "the values could not be read back for the proof (" + NameDelete.FirstLine(e.Message) + ")"; }
                }
                if (failed != null || moved.Count > 0)
                {
                    // Rollback restores the moved formulas from parentBefore, deletes the helper
                    // row and compares the row with the captured originals.
                    string tail = Rollback(ws, row, done, parentBefore, blocks, orig, out bool rowLeft);
                    if (rowLeft) NoteRowLeft(wb, ws, row);
                    else tx.WroteNothing(true);
                    // At most three changed cells are named, and the rest are counted: five
                    // changes show three and " +2 more".
                    string reason = failed ?? string.Format("{0:N0} value(s) would change: {1}", moved.Count, string.Join("; ", moved.Take(3))) +
                                               (moved.Count > 3 ? string.Format(" +{0:N0} more", moved.Count - 3) : "");
                    Log.Info($"{Label}: rolled back on '{sheet}' - {failed ?? string.Join("; ", moved)}");
                    Say(app, Label + ": rolled back - " + reason + tail);
                    return;
                }

                try
                {
                    // The entry's lists must line up index by index with done. When the moved
                    // blocks differ from the captured ones, ReadOriginals cuts the matching spans
                    // out of the earlier capture.
                    var entry = new Entry(wb, ws, row, col, hc1, hc2, done,
                        orig.Count == done.Count && SameBlocks(blocks, done) ? orig : ReadOriginals(blocks, done, orig),
                        parentBefore, Math.Max(plan.UsedC2, hc2));
                    // Seal reads the after-state. If sealing or journalling throws, the unfold
                    // stays on the sheet without an undo entry and the failure is only logged.
                    entry.Seal();
                    tx.Journal(entry);
                }
                catch (Exception e)
                {
                    Log.Error(Label + ": the undo entry could not be sealed - the unfold stands, unjournalled", e);
                }
                // The returned count is what the message below reports as older steps at or below
                // this row that can no longer be undone.
                int older = ActionHistory.NoteStructuralChange(wb.Name, ws.Name, true, row);
                string grown = Grown(wb, ws, row);
                // The other sheets the proof read are marked changed too, since they read cells
                // that moved.
                MarkWritten(wb, ws, proof.OtherSheets);
                var alone = plan.LeftAlone.Concat(leftOut).ToList();
                // The status tail combines up to three left-alone cells, the proof's gaps and a
                // note when no label column existed.
                string said = (alone.Count > 0
                                  ? string.Format(" · {0:N0} left alone: {1}", alone.Count, string.Join(", ", alone.Take(3))) +
                                    (alone.Count > 3 ? string.Format(" +{0:N0} more", alone.Count - 3) : "")
                                  : "") +
                              (proof.Gaps.Count > 0 ? " · not checked: " + string.Join("; ", proof.Gaps) : "") +
                              (plan.LabelCol == 0 ? " · no column for a label" : "");
                // A single move shows one address; otherwise the span runs from the first moved
                // column to the last.
                string span = moves.Count == 1
                    ? CellGeometry.A1(row, moves[0].Col)
                    : CellGeometry.A1(row, moves[0].Col) + ":" + CellGeometry.A1(row, hc2);
                Log.Info(string.Format("{0}: '{1}' helper row {2} ({3}) holds {4}; {5} formula(s) rewritten", Label, sheet, row, span, pick.Text, moves.Count) +
                         (alone.Count > 0 ? "; left alone: " + string.Join(", ", alone) : ""));
                string lost = older > 0
                    ? string.Format(" · {0:N0} older cymelor undo step(s) at or below row {1} on this sheet can no longer be undone", older, row)
                    : "";
                StatusBarSafe.SetWithTail(app,
                    string.Format("{0}: row {1} now holds {2} for {3:N0} cell(s), and row {4} reads it; values unchanged{5}", Label, row, pick.Text, moves.Count, below, said),
                    grown + lost + tx.UndoClause(" · one Ctrl+Z takes the row out and puts the formulas back"));
            }
        }

        // What on the sheet or in the workbook now takes in the helper row, or may: tables
        // spanning it, conditional formatting and data validation on it, a print area
        // spanning it, and how many charts and pivot sources there are. Failures to read
        // are said, never skipped.
        static string Grown(Workbook wb, Worksheet ws, int row)
        {
            // True only when the range starts strictly above and ends strictly below the helper
            // row. A table on rows 3–10 spans a helper at row 5; a table starting at row 5 does
            // not.
            bool Spans(Range r)
            {
                return r.Row < row && r.Row + r.Rows.Count - 1 > row;
            }
            var now = new List<string>();
            var maybe = new List<string>();
            try
            {
                foreach (ListObject table in ws.ListObjects)
                {
                    try { if (Spans(table.Range)) now.Add("table " + table.Name); }
                    catch { maybe.Add("a table that could not be read"); }
                }
            }
            catch { maybe.Add("tables (the list could not be read)"); }
            // Conditional formatting and validation are looked for on the helper row alone. A
            // failed read goes to the "may include" list, and a non-null range of cells goes to
            // the "now" list.
            Range line = (Range)ws.Rows[row];
            foreach (var (type, what) in new[] { (XlCellType.xlCellTypeAllFormatConditions, "conditional formatting"), (XlCellType.xlCellTypeAllValidation, "data validation") })
            {
                var found = SheetRead.Special(line, type, null, ws);
                if (!found.Is(out Range cells)) maybe.Add(what + " (could not be read)");
                else if (cells != null) now.Add(what);
            }
            try
            {
                foreach (Name defined in ws.Names)
                {
                    string called;
                    try { called = defined.Name; }
                    catch { continue; }
                    // Print areas are sheet-level names ending in "!Print_Area", matched by suffix
                    // without regard to case.
                    if (!called.EndsWith("!Print_Area", StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        foreach (object area in defined.RefersToRange.Areas)
                        {
                            if (Spans((Range)area))
                            {
                                now.Add("the print area");
                                break;
                            }
                        }
                    }
                    catch { maybe.Add("a print area that could not be read"); }
                }
            }
            catch { maybe.Add("the print area (the names could not be read)"); }
            try
            {
                // Charts and pivot caches are only counted, not inspected, so they are listed as
                // things that may include the row.
                int charts = ((ChartObjects)ws.ChartObjects()).Count;
                if (charts > 0) maybe.Add(string.Format("{0:N0} chart(s) here", charts));
            }
            catch { maybe.Add("charts (could not be counted)"); }
            try
            {
                int caches = wb.PivotCaches().Count;
                if (caches > 0) maybe.Add(string.Format("{0:N0} pivot source(s)", caches));
            }
            catch { maybe.Add("pivot sources (could not be counted)"); }
            string text = "";
            if (now.Count > 0) text += " · now includes the helper row: " + string.Join(", ", now);
            if (maybe.Count > 0) text += " · may include it: " + string.Join(", ", maybe);
            return text;
        }

        // The original cells of each rewritten block, cut from the blocks captured before
        // the insert.
        static List<TypedCells> ReadOriginals(List<ValueTuple<int, int>> origBlocks, List<ValueTuple<int, int>> blocks, List<TypedCells> orig)
        {
            // For each rewritten block, finds the captured block that contains it and slices out
            // its columns. A captured block (3,8) and a rewritten block (5,6) give offset 2 and
            // width 2. Each rewritten column came from the planned columns, so it lies inside one
            // captured block.
            var result = new List<TypedCells>();
            foreach (var b in blocks)
            {
                int at = origBlocks.FindIndex(o => o.Item1 <= b.Item1 && b.Item2 <= o.Item2);
                if (at < 0) throw new InvalidOperationException("a rewritten block was not captured before the insert");
                var outer = origBlocks[at];
                result.Add(orig[at].Slice(0, b.Item1 - outer.Item1, 1, b.Item2 - b.Item1 + 1));
            }
            return result;
        }

        /// <summary>
        /// Ordered comparison: the same blocks in the same order.
        /// </summary>
        static bool SameBlocks(List<ValueTuple<int, int>> a, List<ValueTuple<int, int>> b)
        {
            return a.SequenceEqual(b);
        }

        // The moved formulas are written back, the inserted row is taken back out and the
        // original row is compared with what was captured; reports whether the row was
        // left in, so the caller never says "nothing was changed" when it was.
        static string Rollback(Worksheet ws, int row, List<ValueTuple<int, int>> blocks, List<TypedCells> parentBefore,
                               List<ValueTuple<int, int>> origBlocks, List<TypedCells> orig, out bool rowLeft)
        {
            // The moved formulas are written back at row+1 while the helper row is still in. Once
            // the row is deleted, those cells sit at row.
            var off = new List<string>();
            for (int i = 0; i < parentBefore.Count && i < blocks.Count; i++)
            {
                try { parentBefore[i].Write(Block(ws, row + 1, blocks[i])); }
                catch (Exception e) { off.Add(CellGeometry.A1(row + 1, blocks[i].Item1) + " (" + NameDelete.FirstLine(e.Message) + ")"); }
            }
            // If the row cannot be deleted, the method returns at once and the originals are not
            // compared, since they would still sit one row down.
            string left = DeleteRow(ws, row);
            rowLeft = left.Length > 0;
            if (rowLeft) return left + (off.Count > 0 ? "; " + string.Join(", ", off) : "");
            // Each captured block is read back at its original row and must match exactly. A block
            // that differs or cannot be read is listed by its first cell.
            for (int i = 0; i < origBlocks.Count; i++)
            {
                try
                {
                    if (!TypedCells.Same(TypedCells.Read(Block(ws, row, origBlocks[i])), orig[i]))
                        off.Add(CellGeometry.A1(row, origBlocks[i].Item1));
                }
                catch { off.Add(CellGeometry.A1(row, origBlocks[i].Item1)); }
            }
            if (off.Count != 0)
                return " - the row is out, but these did not come back exactly: " + string.Join(", ", off) + " (see the log)";
            return " - nothing was changed.";
        }

        static void NoteRowLeft(Workbook wb, Worksheet ws, int row)
        {
            try
            {
                // Records the inserted row in the action history as a structural change and marks
                // the sheet's snapshot stale; any failure is only logged.
                ActionHistory.NoteStructuralChange(wb.Name, ws.Name, true, row);
                SnapshotBuilder.Instance.MarkDirty(wb, ws.Name);
            }
            catch (Exception e) { Log.Error(Label + ": the row left in by a rollback could not be noted", e); }
        }

        // "" when the row came out, otherwise what to tell the user
        static string DeleteRow(Worksheet ws, int row)
        {
            // Cells below move up one row, so the moved formulas return to the selected row.
            try
            {
                ((Range)ws.Rows[row]).Delete(XlDeleteShiftDirection.xlShiftUp);
                return "";
            }
            catch (Exception e)
            {
                Log.Error($"{Label}: the helper row {row} could not be deleted", e);
                return string.Format(" - but Excel would not delete the inserted row {0} ({1}): delete it by hand", row, NameDelete.FirstLine(e.Message));
            }
        }

        static void MarkWritten(Workbook wb, Worksheet ws, IEnumerable<string> others)
        {
            // The snapshot marking and the Explorer invalidation sit in separate try blocks, so a
            // failure in the first does not skip the second.
            try
            {
                SnapshotBuilder.Instance.MarkDirty(wb, ws.Name);
                foreach (string other in others) SnapshotBuilder.Instance.MarkDirty(wb, other);
                Painting.OnSheetChanged(ws);
            }
            catch (Exception e) { Log.Info($"{Label}: could not mark the sheet changed - {NameDelete.FirstLine(e.Message)}"); }
            try { ExplorerSession.InvalidateWorkbook(wb.Name, false); }
            catch (Exception e) { Log.Info($"{Label}: could not mark the Explorer's answers stale - {NameDelete.FirstLine(e.Message)}"); }
        }

        // The undo entry: the helper row's span, the rewritten blocks as they were before
        // and after the unfold, and the original row. Undo writes the blocks back and
        // deletes the helper row, only while both are still what the unfold left; redo
        // inserts the row again and rewrites them.
        sealed class Entry : IAction, IStructuralAction, IActionSize, IActionTarget
        {
            /// <summary>
            /// _row is the helper row's index while the unfold stands; the moved formulas sit at
            /// _row + 1.
            /// </summary>
            readonly Workbook _wb;
            readonly Worksheet _ws;
            /// <summary>
            /// _hc1.._hc2 is the helper span that Helper() reads, and _maxCol bounds column changes
            /// in TouchesStructurally.
            /// </summary>
            readonly int _row, _col, _hc1, _hc2, _maxCol;
            readonly List<ValueTuple<int, int>> _blocks;
            readonly List<TypedCells> _orig, _parentBefore;
            List<TypedCells> _parentAfter;
            TypedCells _helperAfter;
            /// <summary>
            /// Count of filled cells on the whole helper row, taken at Seal, so content typed
            /// anywhere on the row is noticed.
            /// </summary>
            double _helperCount;
            /// <summary>
            /// Set by a successful undo and cleared by a successful redo. It decides whether
            /// TargetRange points at the helper row or the row below it.
            /// </summary>
            bool _undone;
            // where a redo that failed part way left things: the row already back in, and
            // whether the helper row was already being written
            bool _redoRowIn;
            /// <summary>
            /// Set just before a redo writes the helper cells. A later redo then accepts a row that
            /// a failed write left partly filled.
            /// </summary>
            bool _helperTried;
            internal Entry(Workbook wb, Worksheet ws, int row, int col, int hc1, int hc2,
                           List<ValueTuple<int, int>> blocks, List<TypedCells> orig,
                           List<TypedCells> parentBefore, int maxCol)
            {
                _wb = wb; _ws = ws; _row = row; _col = col; _hc1 = hc1; _hc2 = hc2; _maxCol = maxCol;
                _blocks = blocks; _orig = orig; _parentBefore = parentBefore; Where = ActionScope.Describe(wb, ws, "the sheet");
            }

            public string Label { get { return Unfold.Label; } }
            public string Where { get; }

            public long ApproxBytes
            {
                get
                {
                    // A fixed 512 plus the sizes of every captured cell set. The after-state adds
                    // to the total only once sealed.
                    return 512 + _orig.Sum(t => t.Bytes) + _parentBefore.Sum(t => t.Bytes)
                        + (_parentAfter == null ? 0 : _parentAfter.Sum(t => t.Bytes)) + (_helperAfter == null ? 0 : _helperAfter.Bytes);
                }
            }

            public bool Resolve(out string why) { return ActionScope.Resolve(_wb, _ws, out why); }
            public bool OnSheet(string wbName, string wsName) { return ActionScope.OnSheet(_wb, _ws, wbName, wsName); }

            // a row change at or above the row below the helper row, or a column change at
            // or left of the widest column used, moves what this entry holds
            public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
            {
                // With the helper row at 5, a whole-row change at row 6 or above counts and one at
                // row 7 does not. For columns, any index up to _maxCol counts.
                if (!OnSheet(wbName, wsName)) return false;
                return wholeRows ? index <= _row + 1 : index <= _maxCol;
            }

            // the anchor of the change for Go to: the selected cell where it sits now
            public Range TargetRange()
            {
                // Once undone, the formula is back at _row; otherwise it sits one row down.
                return (Range)_ws.Cells[(_undone ? _row : _row + 1), _col];
            }

            Range Helper() { return ((Range)_ws.Cells[_row, _hc1]).Resize[1, _hc2 - _hc1 + 1]; }
            double RowCount()
            {
                // CountA over the whole row catches content outside the helper span that comparing
                // Helper() alone would miss.
                return Convert.ToDouble(_ws.Application.WorksheetFunction.CountA((Range)_ws.Rows[_row]));
            }

            // taken once, after the unfold is complete: the helper row's cells, the count
            // of filled cells on the whole row, and the rewritten blocks
            internal void Seal()
            {
                // Read in this order after all writes. Undo and redo compare against these
                // snapshots.
                _helperAfter = TypedCells.Read(Helper());
                _helperCount = RowCount();
                _parentAfter = _blocks.Select(b => TypedCells.Read(Block(_ws, _row + 1, b))).ToList();
            }

            // whether every block on the row reads exactly as wanted
            bool Holds(int row, List<TypedCells> want)
            {
                // Reads every block at the given row and stops at the first that differs from its
                // wanted state.
                for (int i = 0; i < _blocks.Count; i++)
                    if (!TypedCells.Same(TypedCells.Read(Block(_ws, row, _blocks[i])), want[i])) return false;
                return true;
            }

            public ActionResult Undo(Application app, out string note)
            {
                // An unsealed entry has no after-state to compare with, so it skips rather than
                // acting.
                note = ""; if (_helperAfter == null || _parentAfter == null) { note = "the unfold was never sealed"; return ActionResult.Skip; }
                try
                {
                    // If the original formulas already sit at the helper row's position and the
                    // helper cells no longer match, the sheet reads as though the unfold was
                    // already taken back.
                    if (Holds(_row, _orig) && !TypedCells.Same(TypedCells.Read(Helper()), _helperAfter))
                    { note = "the helper row is already gone"; return ActionResult.Skip; }
                    // Any change to the helper cells, or to how many cells on the row are filled,
                    // leaves everything as it is.
                    if (!TypedCells.Same(TypedCells.Read(Helper()), _helperAfter) || RowCount() != _helperCount)
                    {
                        note = "helper row " + _row + " has changed since, so it was left as it is";
                        return ActionResult.Skip;
                    }
                    List<int> blocks;
                    // Blocks that already read as before the rewrite are skipped. Any block that
                    // reads as neither state stops the undo.
                    if (!BlocksToWrite(_parentAfter, _parentBefore, out blocks))
                    {
                        note = "the formulas in row " + (_row + 1) + " have changed since, so they were left as they are";
                        return ActionResult.Skip;
                    }
                    using (new ExcelQuiet(app, true, false, true, false, Label, false))
                    {
                        // The formulas are put back while the helper row is still in, then the row
                        // is deleted, the same order as Rollback.
                        foreach (int i in blocks) _parentBefore[i].Write(Block(_ws, _row + 1, _blocks[i]));
                        ((Range)_ws.Rows[_row]).Delete(XlDeleteShiftDirection.xlShiftUp);
                    }
                    ActionHistory.NoteStructuralChange(_wb.Name, _ws.Name, true, _row);
                    SnapshotBuilder.Instance.MarkDirty(_wb, _ws.Name);
                    _undone = true;
                    // A mismatch after the delete still counts as Done: the row is out and the
                    // history must move on. The difference is only noted and logged.
                    if (!Holds(_row, _orig))
                    {
                        note = "the helper row is out, but row " + _row + " does not read exactly as it did - see the log";
                        Log.Error($"{Label}: undo on {Where} - row {_row} differs from its original after the helper row was deleted", null);
                    }
                    else note = "helper row " + _row + " taken out, the formulas put back";
                    return ActionResult.Done;
                }
                catch (Exception e)
                {
                    Log.Error($"{Label}: undo on {Where} failed", e);
                    note = NameDelete.FirstLine(e.Message);
                    return ActionResult.Failed;
                }
            }

            public ActionResult Redo(Application app, out string note)
            {
                note = ""; if (_helperAfter == null || _parentAfter == null) { note = "the unfold was never sealed"; return ActionResult.Skip; }
                // rowIn is true only while this call has inserted a row that is still in. The
                // catch uses it to record that row as a structural change.
                bool rowIn = false;
                try
                {
                    // a row a failed redo left in must be empty or hold exactly the helper
                    // row, unless the helper row was already being written
                    if (_redoRowIn)
                    {
                        // A row left in by a failed redo is accepted when it is empty or holds
                        // exactly the helper cells, or when the helper cells were already being
                        // written.
                        if (!_helperTried && RowCount() != 0d && !TypedCells.Same(TypedCells.Read(Helper()), _helperAfter))
                        {
                            note = "helper row " + _row + " has changed since, so it was left as it is";
                            return ActionResult.Skip;
                        }
                    }
                    else if (!Holds(_row, _orig))
                    {
                        note = "row " + _row + " has changed since, so the unfold was not put back";
                        return ActionResult.Skip;
                    }
                    using (new ExcelQuiet(app, true, false, true, false, Label, false))
                    {
                        // The row is inserted only when no earlier failed redo left it in. Right
                        // after the insert, the formulas one row down must match what the first
                        // insert produced; if not, the row is removed again and the redo skips.
                        if (!_redoRowIn)
                        {
                            ((Range)_ws.Rows[_row]).Insert(XlInsertShiftDirection.xlShiftDown, Excel.XlInsertFormatOrigin.xlFormatFromRightOrBelow);
                            _redoRowIn = rowIn = true;
                            if (!Holds(_row + 1, _parentBefore))
                            {
                                ((Range)_ws.Rows[_row]).Delete(XlDeleteShiftDirection.xlShiftUp);
                                _redoRowIn = rowIn = false;
                                note = "the formulas did not move as they did the first time, so the unfold was not put back";
                                return ActionResult.Skip;
                            }
                        }
                        List<int> blocks;
                        // The step from before to after is the reverse of the undo's check: blocks
                        // already rewritten are left, and any block reading as neither state stops
                        // here.
                        if (!BlocksToWrite(_parentBefore, _parentAfter, out blocks))
                        {
                            note = "the formulas in row " + (_row + 1) + " have changed since, so they were left as they are";
                            return ActionResult.Skip;
                        }
                        // Set before the helper write, so that if a later write throws, the next
                        // redo does not reject its own partial helper row.
                        _helperTried = true;
                        _helperAfter.Write(Helper());
                        foreach (int i in blocks) _parentAfter[i].Write(Block(_ws, _row + 1, _blocks[i]));
                    }
                    ActionHistory.NoteStructuralChange(_wb.Name, _ws.Name, true, _row);
                    SnapshotBuilder.Instance.MarkDirty(_wb, _ws.Name);
                    _undone = false;
                    // A full redo clears the partial-redo state, so the next redo inserts afresh.
                    _redoRowIn = _helperTried = false;
                    note = "helper row " + _row + " put back";
                    return ActionResult.Done;
                }
                catch (Exception e)
                {
                    Log.Error($"{Label}: redo on {Where} failed", e);
                    note = NameDelete.FirstLine(e.Message);
                    // A row this call inserted before throwing stays in, and _redoRowIn stays true
                    // so the next redo skips the insert. The row is still recorded as a structural
                    // change.
                    if (rowIn)
                    {
                        try { ActionHistory.NoteStructuralChange(_wb.Name, _ws.Name, true, _row); SnapshotBuilder.Instance.MarkDirty(_wb, _ws.Name); }
                        catch (Exception ex) { Log.Error($"{Label}: the row left in by a failed redo could not be noted", ex); }
                    }
                    return ActionResult.Failed;
                }
            }

            // the blocks below the helper row that still read as "from" and must be
            // written to "to"; false when a block reads as neither
            bool BlocksToWrite(List<TypedCells> from, List<TypedCells> to, out List<int> blocks)
            {
                // to[i] is checked before from[i], so a block already in the target state is left
                // out rather than rewritten.
                blocks = new List<int>();
                for (int i = 0; i < _blocks.Count; i++)
                {
                    var now = TypedCells.Read(Block(_ws, _row + 1, _blocks[i]));
                    if (TypedCells.Same(now, to[i])) continue;
                    if (!TypedCells.Same(now, from[i])) return false;
                    blocks.Add(i);
                }
                return true;
            }
        }

        private sealed class Proof
        {
            private readonly Application _app;
            private readonly Worksheet _ws;
            private readonly string _sheet;
            /// <summary>
            /// With the capped read, _r1 is the selected row and _rows is 1.
            /// </summary>
            private readonly int _r1;  // 1-based first row of the used range the proof knows
            private readonly int _c1;  // 1-based first column of the used range the proof knows
            private readonly int _rows;
            private readonly int _cols;
            /// <summary>
            /// The Value2 array read at Begin: a scalar for one cell, otherwise a 2D array indexed
            /// through CellValues.At.
            /// </summary>
            private readonly object _before;
            /// <summary>
            /// True when calculation was not automatic at Begin. Check then recalculates the same
            /// sheets before reading.
            /// </summary>
            private readonly bool _manual;
            /// <summary>
            /// One entry per rectangle on another sheet that reads this one, with its position,
            /// size and captured values. Rectangles from the same sheet repeat the worksheet.
            /// </summary>
            private readonly List<(Worksheet Ws, string Name, int Row, int Col, int Rows, int Cols, object Before)> _others =
                new List<(Worksheet, string, int, int, int, int, object)>();
            internal IEnumerable<string> OtherSheets { get { return _others.Select(o => o.Name).Distinct(); } }
            internal List<string> Gaps { get; } = new List<string>();

            private Proof(Application app, Worksheet ws, string sheet, int r1, int c1, int rows, int cols,
                          object before, bool manual) { _app = app; _ws = ws; _sheet = sheet; _r1 = r1; _c1 = c1; _rows = rows; _cols = cols; _before = before; _manual = manual; }

            /// <summary>
            /// Calls its private constructor from here only, so a Proof always starts from a
            /// capture taken before the insert.
            /// </summary>
            internal static Proof Begin(Application app, Workbook wb, Worksheet ws, string sheet, int row)
            {
                // A failure to read the calculation mode counts as automatic.
                bool manual = false; try { manual = app.Calculation != XlCalculation.xlCalculationAutomatic; } catch { }
                var refs = Inbound(wb, sheet, out var gaps);
                if (manual)
                {
                    ws.Calculate();
                    // Under manual calculation, this sheet and each reading sheet are recalculated
                    // first, so the captured values are current.
                    foreach (var p in refs.Select(o => o.Sheet).Distinct().ToList())
                        ((Worksheet)wb.Worksheets[p]).Calculate();   // recalculated only when calculation is not automatic, per sheet
                }

                Range r = ws.UsedRange;
                int r1 = r.Row, c1 = r.Column, rows = r.Rows.Count, cols = r.Columns.Count;
                Proof proof;
                // The cell count is computed in long so a large used range cannot overflow int.
                if ((long)rows * cols <= MaxProofCells)
                    proof = new Proof(app, ws, sheet, r1, c1, rows, cols, r.Value2, manual);
                else
                {
                    // past the cap only the selected row is read
                    Range strip = ((Range)ws.Cells[row, c1]).Resize[1, cols];
                    proof = new Proof(app, ws, sheet, row, c1, 1, cols, strip.Value2, manual);
                    proof.Gaps.Add(string.Format("'{0}' past {1:N0} cells (only row {2} was checked)", sheet, MaxProofCells, row));
                }
                proof.Gaps.AddRange(gaps);
                // ONE shared budget for every other sheet: a thousand small sheets cannot
                // be read to more than the cap between them
                long budget = MaxProofCells;
                // The budget shrinks as rectangles are read. With 500,000 left, a 300,000-cell
                // rectangle is read and a following 250,000-cell one becomes a gap. Because the
                // loop continues, a smaller later rectangle can still fit.
                foreach (var o in refs)
                {
                    long cells = (long)(o.R2 - o.R1 + 1) * (o.C2 - o.C1 + 1);
                    if (cells > budget) { proof.Gaps.Add("cells on '" + o.Sheet + "' that read '" + sheet + "' past the proof's size cap"); continue; }
                    budget -= cells;
                    Worksheet ows = (Worksheet)wb.Worksheets[o.Sheet];
                    Range b = ((Range)ows.Cells[o.R1, o.C1]).Resize[o.R2 - o.R1 + 1, o.C2 - o.C1 + 1];
                    proof._others.Add((ows, o.Sheet, o.R1, o.C1, o.R2 - o.R1 + 1, o.C2 - o.C1 + 1, b.Value2));
                }
                return proof;
            }

            static List<(string Sheet, int R1, int C1, int R2, int C2)> Inbound(Workbook wb, string sheet,
                                                                                out List<string> gaps)
            {
                // Every failure becomes a gap string for the status message, never an exception,
                // and the rectangles gathered so far are returned.
                gaps = new List<string>();
                var list = new List<(string, int, int, int, int)>();
                try
                {
                    using (var reply = EngineAsk.Ask(wb, "sheet_inbound", new { sheet }, true))
                    {
                        var a = InboundReply.Read(reply.Root);
                        if (!a.Is(out InboundReply r))
                        {
                            Log.Info("Unfold: " + a.Why);
                            gaps.Add("other sheets (the engine's answer about what reads this one could not be read)");
                            return list;
                        }
                        if (!r.Ok) { gaps.Add("other sheets (the engine could not list what reads this one: " + (r.Why ?? "no reason given") + ")"); return list; }
                        if (!r.Held) { gaps.Add("other sheets (this sheet is not in the engine's snapshot)"); return list; }
                        // Both the checked and the unchecked lists are read. Rectangles on this
                        // same sheet are excluded (compared ignoring case) because the main
                        // capture already covers them.
                        foreach (var u in r.Sheets.Concat(r.Unchecked))
                            if (u != null && !string.Equals(u.Sheet, sheet, StringComparison.OrdinalIgnoreCase))
                                foreach (var rc in u.Rects) list.Add((u.Sheet, rc.Item1, rc.Item2, rc.Item3, rc.Item4));
                        // Entries the reply reader could not parse are reported as one gap with
                        // their count, and the first is logged.
                        var named = r.SheetsUnread.Concat(r.UncheckedUnread).ToList();
                        if (named.Count > 0)
                        {
                            Log.Info($"Unfold: {named.Count:N0} item(s) of the engine's answer about what reads '{sheet}' could not be read - the first: {named[0]}");
                            gaps.Add(string.Format("cells on other sheets listed in {0:N0} item(s) of the engine's answer that could not be read", named.Count));
                        }
                        if (r.NamesUnresolved > 0) gaps.Add(string.Format("{0:N0} defined name(s) the engine could not place", r.NamesUnresolved));
                    }
                }
                catch (Exception e) { gaps.Add("other sheets (" + NameDelete.FirstLine(e.Message) + ")"); }
                return list;
            }

            // The values everywhere the proof read them - this sheet, with the rows at or
            // below the insert one row down, and the cells on other sheets that read it. A
            // changed value is reported with the sheet and the cell; nothing is altered.
            internal List<string> Check(int insertRow)
            {
                // Under manual calculation the same sheets are recalculated, so the rewritten
                // formulas have produced their values before the compare.
                if (_manual)
                {
                    _ws.Calculate();
                    foreach (var o in _others.Select(o => o.Ws).Distinct().ToList()) o.Calculate();
                }
                var moved = new List<string>();
                // True when the captured block reaches the insert row, so its lower part has moved
                // down.
                bool inside = _r1 + _rows - 1 >= insertRow;   // the used range extended past the edit
                // where the rows at or below the edit start, and how many rows this capture
                // has for them: rows above the edit never move; rows at or below move one down,
                // and the row the edit added alone was never captured
                int lower = _r1 >= insertRow ? _r1 + 1 : _r1;
                // A capture straddling the insert gets one extra row: rows 3–12 with the insert at
                // 5 read rows 3–13 now.
                int tail = _r1 < insertRow & inside ? _rows + 1 : _rows;
                object nowValues = ((Range)_ws.Cells[lower, _c1]).Resize[tail, _cols].Value2;
                for (int r = 0; r < _rows; r++)
                for (int c = 0; c < _cols; c++)
                {
                    // Captured rows above the insert keep their offset, and those at or below skip
                    // the new row. For rows 3–12 with the insert at 5, captured row 5 (r = 2) is
                    // read at offset 3, which is row 6. For the capped one-row capture, lower is
                    // row + 1, so the original row is compared with its moved copy.
                    int atNow = _r1 >= insertRow ? r : _r1 + r < insertRow ? r : r + 1;
                    Compare(CellValues.At(_before, r, c), CellValues.At(nowValues, atNow, c), _sheet, _r1 + r, _c1 + c, moved);
                }
                // Other sheets do not shift with this insert, so each rectangle is re-read at the
                // same place.
                foreach (var o in _others)
                {
                    object now = ((Range)o.Ws.Cells[o.Row, o.Col]).Resize[o.Rows, o.Cols].Value2;
                    for (int r = 0; r < o.Rows; r++)
                        for (int c = 0; c < o.Cols; c++)
                            Compare(CellValues.At(o.Before, r, c), CellValues.At(now, r, c), o.Name, o.Row + r, o.Col + c, moved);
                }
                return moved;
            }

            // Two values ValueProof can read are held to its unchanged rule; any other
            // pair must be equal.
            static void Compare(object b, object a, string sheet, int row, int col, List<string> moved)
            {
                // When both values can be read as records, ValueProof decides whether the pair
                // breaks the unchanged rule; its null answer means the pair passes.
                CellRecord? before = ValueProof.RecordOf(b), after = ValueProof.RecordOf(a);
                string detail;
                if (before is CellRecord bb && after is CellRecord aa)
                    detail = ValueProof.Breaks(in bb, in aa, ProofRule.Unchanged, 1d);
                else
                    detail = object.Equals(b, a) ? null : "holds a value the proof cannot read";
                if (detail != null) moved.Add("'" + sheet + "'!" + CellGeometry.A1(row, col) + " " + detail);
            }
        }

        // --- the engine's part listing -----------------------------------------------------
        sealed class Part { public int Index; public string Kind = "", Name = "", Text = "", HelperFormula = "", Formula = ""; public int Depth; }
        /// <summary>
        /// Ok false carries Reason. LeftOut holds ready-made lines for the status bar, and
        /// Truncated marks a part list the engine cut short.
        /// </summary>
        sealed class Listing { public bool Ok; public string Reason = ""; public List<Part> Parts = new List<Part>(); public List<string> LeftOut = new List<string>(); public bool Truncated; }
        /// <summary>
        /// Reads the engine's reply to an unfold request. A reply marked not ok keeps only its
        /// reason, and entries that cannot be read are gathered in Unread.
        /// </summary>
        internal sealed class UnfoldReply
        {
            internal static Answer<UnfoldReply> Read(string json)
            {
                return ReplyRead.Parse("unfold", json, Build);
            }

            internal static Answer<UnfoldReply> Read(JsonElement root)
            {
                return ReplyRead.Parse("unfold", root, Build);
            }

            private static UnfoldReply Build(JsonElement r)
            {
                UnfoldReply rep = new UnfoldReply();
                rep.Ok = ReplyRead.Ok(r, out string why); rep.Why = why;
                if (!rep.Ok) return rep;
                // Unread is passed in so entries that cannot be parsed are collected rather than
                // thrown.
                rep.Parts = ReplyRead.Each(r, "parts", "", UnfoldPart.Read, rep.Unread);
                rep.LeftOut = ReplyRead.Each(r, "left_out", "", UnfoldLeftOut.Read, rep.Unread);
                rep.Truncated = ReplyRead.Flag(r, "truncated", "");
                return rep;
            }

            internal bool Ok;
            internal string Why;
            internal List<UnfoldPart> Parts = new List<UnfoldPart>();
            internal List<UnfoldLeftOut> LeftOut = new List<UnfoldLeftOut>();
            internal List<string> Unread = new List<string>();
            internal bool Truncated;
        }

        /// <summary>
        /// One listed part as the engine sends it: the index to pick it by, kind and name to match
        /// on re-asking, display text and depth, and the two formulas to write.
        /// </summary>
        internal sealed class UnfoldPart
        {
            internal static UnfoldPart Read(JsonElement p, string at)
            {
                return new UnfoldPart
                {
                    Index = ReplyRead.Int(p, "pick", at), Kind = ReplyRead.Str(p, "kind", at),
                    Name = ReplyRead.Str(p, "name", at), Text = ReplyRead.Str(p, "text", at),
                    Depth = ReplyRead.Int(p, "depth", at), HelperFormula = ReplyRead.Str(p, "helper_formula", at),
                    Formula = ReplyRead.Str(p, "formula", at)
                };
            }

            internal int Index;
            internal string Kind = "";
            internal string Name = "";
            internal string Text = "";
            internal string HelperFormula = "";
            internal string Formula = "";
            internal int Depth;
        }

        /// <summary>
        /// A part the engine would not unfold, with its index, text, a two-number span into the
        /// formula and the reason.
        /// </summary>
        internal sealed class UnfoldLeftOut
        {
            internal static UnfoldLeftOut Read(JsonElement x, string at)
            {
                return new UnfoldLeftOut { Index = ReplyRead.Int(x, "pick", at), Text = ReplyRead.Str(x, "text", at), Span = ReplyRead.Ints(x, "span", at, 2), Reason = ReplyRead.Str(x, "reason", at) };
            }

            internal int Index;
            internal string Text = "";
            internal string Reason = "";
            /// <summary>
            /// Shown by Ask as characters (Span[0]+1) to Span[1]: a span of [4, 9] reads
            /// "characters 5-9".
            /// </summary>
            internal int[] Span = new int[2];
        }

        /// <summary>
        /// Builds a Listing from the engine's answer. Any reply that cannot be read or is refused
        /// yields a Listing with Ok false and a reason.
        /// </summary>
        static Listing Ask(string formula, string sheet, string cell, string helper, int? pick)
        {
            var args = new Dictionary<string, object> { { "formula", formula }, { "sheet", sheet }, { "cell", cell }, { "helper", helper } };
            // Without a pick the engine lists every part; with one, a single part is expected
            // back.
            if (pick != null) args["pick"] = pick.Value;
            using (var reply = EngineAsk.Ask((Workbook)null, "unfold", args, true))
            {
                var parsed = UnfoldReply.Read(reply.Root);
                // A reply that fails to parse is logged and reported as unreadable, with nothing
                // changed.
                if (!parsed.Is(out UnfoldReply r)) { Log.Info($"{Label}: {parsed.Why}"); return new Listing { Reason = "the engine's answer could not be read - nothing was changed" }; }
                if (!r.Ok) return new Listing { Reason = r.Why ?? "the engine gave no reason" };
                if (r.Unread.Count > 0)
                {
                    Log.Info($"{Label}: {r.Unread.Count:N0} part(s) of the engine's answer could not be read - the first: {r.Unread[0]}");
                    // When a single part was asked for, the unread entries might hold it, so the
                    // answer is refused. In a full listing they are counted among the left-out
                    // lines instead.
                    if (pick != null) return new Listing { Reason = "the engine's answer for it could not be read" };
                }
                var list = new Listing { Ok = true, Truncated = r.Truncated };
                foreach (var p in r.Parts)
                    if (p != null) list.Parts.Add(new Part { Index = p.Index, Kind = p.Kind, Name = p.Name, Text = p.Text, HelperFormula = p.HelperFormula, Formula = p.Formula, Depth = p.Depth });
                // Each left-out entry becomes one line: index, text, 1-based character span and
                // reason.
                foreach (var x in r.LeftOut)
                    if (x != null) list.LeftOut.Add("#" + x.Index + " " + x.Text + " (characters " + (x.Span[0] + 1) + "-" + x.Span[1] + "): " + x.Reason);
                if (r.Unread.Count > 0) list.LeftOut.Add(string.Format("{0:N0} part(s) of the engine's answer could not be read", r.Unread.Count));
                return list;
            }
        }

        // The hook keeps the picker bot-drivable: LANVINO_UNFOLD_PICK names the part by its
        // index (0-based, every part listed). Otherwise a list picker, one line per part with
        // the depth as indent, Unfold its default.
        static Part Choose(Listing list, string where, string formula, out string unavailable)
        {
            unavailable = null;
            // A non-empty value skips the dialog entirely.
            string scripted = Environment.GetEnvironmentVariable("LANVINO_UNFOLD_PICK");
            if (!string.IsNullOrEmpty(scripted))
            {
                // A value that does not parse as an integer becomes 0, the first part.
                int n = int.TryParse(scripted, NumberStyles.Integer, CultureInfo.InvariantCulture, out int parsed) ? parsed : 0;
                // An index outside the list returns null with unavailable still null, which Run
                // reports as a cancel.
                if (n < 0 || n >= list.Parts.Count) return null;
                return list.Parts[n];
            }
            // The note shows how many parts cannot be unfolded with the first reason clipped to
            // 140 characters, and whether the list was cut. It is null when there is neither.
            string note = list.LeftOut.Count > 0 || list.Truncated
                ? ((list.LeftOut.Count > 0 ? list.LeftOut.Count + " part(s) can't be unfolded - " + Clip(list.LeftOut[0], 140) : "") +
                   (list.Truncated ? " (list cut at 200 parts)" : "")).Trim()
                : null;
            // Each item shows the part's text, indented by its depth capped at 8. The first part
            // is preselected.
            var asked = PromptDialog.Show(new PromptDialog.Spec
            {
                Kind = "pick",
                Title = Label,
                Glyph = "unfold",
                OkLabel = "Unfold",
                BaseSize = new Size(560, 500),
                Hint = where + ": " + Clip(formula, 160) + "\nPick the part to move into a helper row above it:",
                Fields =
                {
                    ["items"] = list.Parts.Select(p => new { L = p.Text, D = Math.Min(p.Depth, 8) }).ToList(),
                    ["selected"] = 0,
                    ["note"] = note
                }
            });
            unavailable = asked.Unavailable;
            JsonElement? value = asked.Value;
            // Only a JSON number naming an index in the list is accepted.
            if (value is JsonElement v && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out int chosen) &&
                chosen >= 0 && chosen < list.Parts.Count) return list.Parts[chosen];
            // A non-null answer that is not a valid index is reported as unreadable; null with no
            // reason means the user cancelled.
            if (value != null)   // the picker answered something the list cannot be: never a best guess
            {
                Log.Info(Label + ": the part picker's answer did not name a listed part - nothing was changed");
                unavailable = "its answer could not be read";
            }
            return null;
        }

        /// <summary>
        /// Sorts the columns and merges adjacent ones: 2, 3, 4, 7, 9, 10 become (2,4), (7,7) and
        /// (9,10).
        /// </summary>
        static List<(int C1, int C2)> Blocks(List<int> cols)
        {
            var blocks = new List<(int, int)>();
            foreach (var c in cols.OrderBy(c => c))
            {
                if (blocks.Count > 0 && blocks[blocks.Count - 1].Item2 == c - 1)
                    blocks[blocks.Count - 1] = (blocks[blocks.Count - 1].Item1, c);
                else blocks.Add((c, c));
            }
            return blocks;
        }

        // one block: a single cell's text on its own, a run of cells as one row of texts
        static object BlockPayload(ValueTuple<int, int> b, Dictionary<int, string> textOf)
        {
            // A single cell gets its text directly, and a wider block gets a 1×n array. Each
            // column in the block must be a key in textOf, as every moved column is.
            if (b.Item1 == b.Item2) return textOf[b.Item1];
            var arr = new object[1, b.Item2 - b.Item1 + 1];
            for (int c = b.Item1; c <= b.Item2; c++) arr[0, c - b.Item1] = textOf[c];
            return arr;
        }

        static Range Block(Worksheet ws, int row, ValueTuple<int, int> b)
        {
            return ((Range)ws.Cells[row, b.Item1]).Resize[1, b.Item2 - b.Item1 + 1];
        }

        // A plain cell: not part of an array formula and not spilling.
        static bool Plain(Range cell)
        {
            try
            {
                // HasArray must read as a boxed false and the cell must not spill. Any error
                // reading either counts as not plain.
                object array = cell.HasArray;
                return array is bool ph && !ph && TypedCells.SpillFree(cell);
            }
            catch { return false; }
        }

        // a label that starts like a formula is written as text
        static string Literal(string text)
        {
            // An apostrophe makes Excel store the label as text: "-Net" is written as "'-Net".
            if (text.Length > 0 && "=+-@".IndexOf(text[0]) >= 0) return "'" + text;
            return text;
        }

        /// <summary>
        /// The result keeps n characters including the ellipsis: clipping "abcdefg" to 5 gives
        /// "abcd…".
        /// </summary>
        static string Clip(string s, int n) { return s.Length > n ? s.Substring(0, n - 1) + "…" : s; }

        static void Say(Application app, string text) { StatusBarSafe.Set(app, text); }
    }
}
