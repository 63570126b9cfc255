/*
 * Moves one typed constant cell into an input slot, writes its label in the cell to the slot's
 * left, and turns the old cell into a formula that links to the new one. Run checks the selection
 * and fills a Plan with the source, destination, label cell and notes. It finds the destination
 * through ReadArea and Choose (a marked area, then the inputs sheet) or through the picker. Write
 * then traces the dependents of the source, destination and label cell and records their values
 * with ValueProof. It makes every write inside one journaled WriteTx and rolls the whole move back
 * if any recorded value differs afterwards. Mark, Show and Clear manage the workbook-level defined
 * name that locates the area, and ReadArea is the one reader of it that all of them share.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Move to Inputs: moves a typed input cell to an input slot, writes its label beside it, and puts a link
    /// where it was. The destination is the next free row of the marked inputs area, else the next input row of
    /// the inputs sheet, else a cell the user picks. The values of the cells that depend on the moved input are
    /// checked after the move; a move that changes any of them is put back.
    /// </summary>
    internal static class MoveToInputs
    {
        // The defined name that marks the inputs area.
        internal const string AreaName = "Lanvino_InputsArea";

        /// <summary>
        /// Used as the action name in the history and in capture sets, and as the prefix of log
        /// lines and picker prompts.
        /// </summary>
        private const string Label = "Move to Inputs";

        /// <summary>
        /// Passed as the Limit of the dependents trace; when the engine reports more children than
        /// it returns, the extra count goes into the unchecked note instead of being traced.
        /// </summary>
        private const int DependentLimit = 200;

        /// <summary>
        /// Read once, when the class is first used. When non-empty, PickDestination takes its
        /// target from it instead of showing the picker; the expected form is sheet!address.
        /// </summary>
        private static readonly string? TestPick = Environment.GetEnvironmentVariable("LANVINO_MOVE_INPUTS_PICK");

        /// <summary>A marked inputs area: a label column beside a value column.</summary>
        internal sealed class Area
        {
            /// <summary>
            /// The sheet that the defined name refers to; slots built from the area sit on this
            /// sheet.
            /// </summary>
            internal required Excel.Worksheet Sheet;

            /// <summary>
            /// The whole range the name refers to. Mark compares its absolute address to detect
            /// re-marking the same block.
            /// </summary>
            internal required Excel.Range Range;

            /// <summary>
            /// A 1-based column number. For a one-column area it is the column left of Range, so it
            /// lies outside the named range itself.
            /// </summary>
            internal int LabelCol;

            /// <summary>
            /// For an area of two or more columns this is the second column; any columns past it
            /// are ignored by the slot logic.
            /// </summary>
            internal int ValueCol;

            /// <summary>
            /// Top and Bottom are inclusive rows, e.g. an area over C5:D20 gives Top 5 and Bottom 5
            /// + 16 - 1 = 20; a whole-column mark spans from row 1 to the sheet's last row.
            /// </summary>
            internal int Top;

            internal int Bottom;

            /// <summary>
            /// Text used in status and error messages, naming the sheet, the range and the letters
            /// of both columns.
            /// </summary>
            internal string Describe() => "'" + ActionScope.NameOf(Sheet, "sheet") + "'!" + TypedCells.SafeAddr(Range) + " (labels in " + CellGeometry.ColLetters(LabelCol) + ", values in " + CellGeometry.ColLetters(ValueCol) + ")";
        }

        /// <summary>One input slot: its value cell, the label cell to its left, and the rule
        /// that produced it (shown in the status bar).</summary>
        internal sealed class Slot
        {
            /// <summary>
            /// The sheet holding both the value cell and the label cell.
            /// </summary>
            internal required Excel.Worksheet Sheet;

            internal required Excel.Range Value;

            internal required Excel.Range Label;

            /// <summary>
            /// True only for a slot from the marked area. Run uses it to skip the same-sheet
            /// refusal, which applies only to the inputs-sheet rule.
            /// </summary>
            internal bool InArea;

            /// <summary>
            /// Set only together with InArea; Run checks the source against its rows and columns to
            /// refuse a move from inside the area.
            /// </summary>
            internal Area? Area;

            /// <summary>
            /// Text shown after "in" in the success message, telling which rule chose the slot.
            /// </summary>
            internal string Rule = "";
        }

        /// <summary>
        /// Holds what Run gathers before any write is made; Write consumes it.
        /// </summary>
        private sealed class Plan
        {
            internal required Excel.Workbook Book;

            /// <summary>
            /// The active cell at the time of the move, which later becomes the link.
            /// </summary>
            internal Excel.Range? Source;

            internal Excel.Range? Dest;

            /// <summary>
            /// Null when the label cell was occupied or could not be prepared; Write then writes no
            /// label and traces no label dependents.
            /// </summary>
            internal Excel.Range? LabelCell;

            /// <summary>
            /// Taken from FindLabel on the source's row before the destination is chosen.
            /// </summary>
            internal string LabelText = "";

            internal string Where = "";

            /// <summary>
            /// Collects "; ..." fragments that are appended to the final status message.
            /// </summary>
            internal string Note = "";
        }

        /// <summary>Moves the selected input to the inputs area or the inputs sheet.</summary>
        internal static void Move() => Run(pick: false);

        /// <summary>The same move to a cell the user picks.</summary>
        internal static void MovePick() => Run(pick: true);

        /// <summary>
        /// The Excel application from the Excel-DNA host; every entry point starts from it.
        /// </summary>
        private static Excel.Application App() => (Excel.Application)ExcelDnaUtil.Application!;

        private static void Say(Excel.Application app, string text) => StatusBarSafe.Set(app, text);

        /// <summary>The marked inputs area, or null if none is marked. The second answer is why a marked area
        /// could not be read - null when the area is fine or absent.</summary>
        private static Area? ReadArea(Excel.Workbook wb, out string? why)
        {
            // Cleared first so every early return without an error reads as "no area marked".
            why = null;
            IReadOnlyDictionary<string, Excel.Name> scope;
            try
            {
                // A failure to list names is reported through why, so callers show it instead of
                // treating it as an absent area.
                scope = NameDelete.LiveByName(wb);
            }
            catch (Exception ex)
            {
                why = "the workbook's names could not be read (" + NameDelete.FirstLine(ex.Message) + ")";
                return null;
            }
            // A missing name returns null with why still null, which callers take to mean no area
            // is marked.
            if (!scope.TryGetValue(AreaName, out Excel.Name? defined))
            {
                return null;
            }
            Excel.Range area;
            try
            {
                // RefersToRange throws when the name no longer resolves to cells, e.g. after its
                // sheet was deleted; that case is reported as a stale mark.
                area = defined.RefersToRange;
            }
            catch
            {
                why = "the marked inputs area no longer points at cells (its sheet or columns were deleted); mark it again";
                return null;
            }
            // Top, Bottom and the two columns assume one rectangle, so a multi-block reference is
            // refused.
            if (area.Areas.Count != 1)
            {
                why = "the marked inputs area is more than one block; mark it again";
                return null;
            }
            // Bottom is the last row inside the range, e.g. rows 5 to 20 give 5 + 16 - 1 = 20.
            var a = new Area { Sheet = area.Worksheet, Range = area, Top = area.Row, Bottom = area.Row + area.Rows.Count - 1 };
            // The column tests here match Mark, which refuses a lone column A for the same reason.
            if (area.Columns.Count == 1)
            {
                // one column: its values, with the labels to its left
                a.ValueCol = area.Column;
                a.LabelCol = area.Column - 1;
                if (a.LabelCol < 1)
                {
                    why = "the marked inputs column is column A, with no room for labels; mark two columns (labels, values)";
                    return null;
                }
            }
            else
            {
                // Two or more columns: the first holds labels and the next holds values.
                a.LabelCol = area.Column;
                a.ValueCol = area.Column + 1;
            }
            return a;
        }

        /// <summary>Where the move goes: the next free row of the inputs area when one is marked; else the
        /// inputs sheet at its next input row; else null. A marked area that cannot be read gives null with why.</summary>
        internal static Slot? Choose(Excel.Workbook wb, out string? why)
        {
            // why and the return value together give three cases: a usable area, no area (both
            // null), or a broken area (why set).
            Area? area = ReadArea(wb, out why);
            if (why is not null)
            {
                // a marked but unreadable area is shown, not bypassed with the inputs-sheet guess
                return null;
            }
            if (area is not null)
            {
                // NextFreeRow throws on a full area; the exception goes to Run, which reports it
                // as "nothing changed".
                int row = NextFreeRow(area);
                return new Slot
                {
                    Sheet = area.Sheet,
                    Value = area.Sheet.Cells[row, area.ValueCol],
                    Label = area.Sheet.Cells[row, area.LabelCol],
                    Rule = "the inputs area " + area.Describe(),
                    InArea = true,
                    Area = area,
                };
            }
            // No area is marked, so the inputs sheet is tried next.
            Excel.Worksheet? ws = MakeInput.InputsSheet(wb);
            if (ws is null)
            {
                // A null slot with a null why makes Run fall back to the picker.
                return null;
            }
            Excel.Range cell = MakeInput.NextInput(ws);
            // The label belongs one column left, so column A cannot hold a slot; this throws
            // instead of returning null so Run reports it rather than opening the picker.
            if (cell.Column == 1)
            {
                throw new InvalidOperationException("the next input row on '" + ws.Name + "' starts in column A, with no room for its label");
            }
            return new Slot { Sheet = ws, Value = cell, Label = ws.Cells[cell.Row, cell.Column - 1], Rule = "the '" + ActionScope.NameOf(ws, "inputs") + "' sheet (no inputs area is marked)" };
        }

        /// <summary>The row after the last used row of an inputs area (its top row when it is empty);
        /// throws on a full area.</summary>
        private static int NextFreeRow(Area a)
        {
            Excel.Worksheet ws = a.Sheet;
            // The block spans from the label column to the value column over the area's rows, so
            // text in either column counts as used.
            Excel.Range block = ws.Range[ws.Cells[a.Top, a.LabelCol], ws.Cells[a.Bottom, a.ValueCol]];
            // Intersecting with the used range keeps the Value2 read to cells Excel counts as
            // used, instead of a whole-column block; Intersect gives null when there is no
            // overlap, which leaves the top row as the answer.
            Excel.Range? used = ws.Application.Intersect(block, ws.UsedRange);
            int row = a.Top;
            if (used is not null)
            {
                object? v = used.Value2;
                int last = -1;
                // The loop keeps the index of the lowest row with any non-null cell. The inner
                // break leaves only the column loop, so gaps above the last used row are not
                // reused.
                if (v is Array arr && arr.Rank == 2)
                {
                    int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                    for (int r = 0; r < arr.GetLength(0); r++)
                    {
                        for (int c = 0; c < arr.GetLength(1); c++)
                        {
                            if (arr.GetValue(r0 + r, c0 + c) is not null)
                            {
                                last = r;
                                break;
                            }
                        }
                    }
                }
                else if (v is not null)
                {
                    last = 0; // a single non-empty cell is its own value
                }
                if (last >= 0)
                {
                    // The index is counted from used.Row, not Top, because the used part may start
                    // lower. Example: used begins at row 5 and rows 5 and 7 hold values, so last
                    // is 2 and the next row is 8.
                    row = used.Row + last + 1;
                }
            }
            // A row past Bottom means every row down to the last used one is taken, so the area is
            // full.
            if (row > a.Bottom)
            {
                throw new InvalidOperationException("the inputs area " + a.Describe() + " is full; mark a larger area");
            }
            return row;
        }

        // the quoted-sheet absolute reference of a range
        private static string Reference(Excel.Worksheet ws, Excel.Range r) =>
            "'" + ws.Name.Replace("'", "''") + "'!" + r.get_Address(true, true, Excel.XlReferenceStyle.xlA1);

        /// <summary>Is there a sheet-level inputs-area name?</summary>
        private static bool HasLocalTwin(Dictionary<string, Excel.Name> live) =>
            live.Keys.Any(full => full.EndsWith("!" + AreaName, StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Turns the selected columns into the workbook-level area name inside a journaled
        /// transaction, so that Ctrl+Z restores the previous name or removes the new one.
        /// </summary>
        internal static void Mark()
        {
            Excel.Application app = App();
            Excel.Workbook? wb = app.ActiveWorkbook;
            if (wb is null || app.ActiveSheet is not Excel.Worksheet ws || app.Selection is not Excel.Range sel)
            {
                Say(app, "Mark Inputs Area: select the input columns on a worksheet first (for example Assumptions!C:D).");
                return;
            }
            if (sel.Areas.Count != 1)
            {
                Say(app, "Mark Inputs Area: select one block of columns (labels, then values).");
                return;
            }
            // The selection is widened to whole columns, so selecting C5:D9 marks C:D and the area
            // runs over every row.
            Excel.Range block = sel.EntireColumn;
            // Mirrors the ReadArea rule: a lone column A would have no label column.
            if (block.Columns.Count == 1 && block.Column == 1)
            {
                Say(app, "Mark Inputs Area: column A has no room for labels on its left; select two columns (labels, then values).");
                return;
            }
            string refersTo = "=" + Reference(ws, block);
            Dictionary<string, Excel.Name> live;
            try
            {
                live = NameDelete.LiveByName(wb);
            }
            catch (Exception ex)
            {
                Say(app, "Mark Inputs Area: the workbook's names could not be read (" + NameDelete.FirstLine(ex.Message) + "); nothing changed.");
                return;
            }
            // Refused before any write so nothing needs undoing.
            if (HasLocalTwin(live))
            {
                Say(app, "Mark Inputs Area: a sheet-level name '" + AreaName + "' is in the way; delete it in Name Manager first. Nothing changed.");
                return;
            }
            live.TryGetValue(AreaName, out Excel.Name? existing);
            // re-marking the same block is a no-op
            Area? old = existing is null ? null : ReadArea(wb, out _);
            // The sheet and the absolute address must both match for the request to count as a
            // repeat.
            if (old is not null && old.Sheet.Name == ws.Name && old.Range.get_Address(true, true, Excel.XlReferenceStyle.xlA1) == block.get_Address(true, true, Excel.XlReferenceStyle.xlA1))
            {
                Say(app, "Mark Inputs Area: " + old.Describe() + " is already the inputs area; nothing changed.");
                return;
            }
            WriteTx tx = ActionHistory.Begin(app, "Mark Inputs Area");
            try
            {
                // the previous name (or its absence) is captured as the undo path
                var set = new CaptureSet("Mark Inputs Area");
                // The old definition, or the fact that there was none, is captured before
                // Names.Add so the journal entry can restore it.
                NameCapture? replaced = set.Take("the inputs area name", () => existing is null ? NameCapture.Absent(wb, AreaName) : NameCapture.Read(wb, existing, AreaName, true));
                CapturedEdit? marking = set.Entry("Mark Inputs Area", ActionScope.NameOf(wb, "workbook"));
                if (marking is not null)
                {
                    tx.Journal(marking);
                }
                // BeforeUnread is set when the old definition could not be read in full; the
                // transaction is then told that part of the undo is not covered.
                if (replaced?.BeforeUnread is { } oldUnread)
                {
                    Log.Info($"Mark Inputs Area: '{AreaName}' - {oldUnread}; Ctrl+Z will leave the new area marked");
                    tx.NotCovered("the previous inputs area (its definition was not read in full)");
                }
                try
                {
                    // Attempting is called right before each workbook write in this file.
                    tx.Attempting();
                    // The third argument is Visible, so the name is added hidden from the Name
                    // Manager list.
                    wb.Names.Add(AreaName, refersTo, false);
                    // The name is read back through ReadArea, which is also the path Move uses, so
                    // a stored reference it cannot use is caught here.
                    Area? stored = ReadArea(wb, out var whyStored);
                    // the area that reads back must be the one the user marked
                    if (stored is null || stored.Sheet.Name != ws.Name || stored.Range.get_Address(true, true, Excel.XlReferenceStyle.xlA1) != block.get_Address(true, true, Excel.XlReferenceStyle.xlA1))
                    {
                        // Caught just below, where the message is shown with the undo clause
                        // instead of propagating.
                        throw new InvalidOperationException("Excel did not retain the inputs area name" + (whyStored is null ? "" : " (" + whyStored + ")"));
                    }
                    Log.Info($"Mark Inputs Area: {stored.Describe()}" + (old is null ? "" : " (was " + old.Describe() + ")"));
                    StatusBarSafe.SetWithTail(app, "Mark Inputs Area: inputs area is " + stored.Describe() + "; Move to Inputs adds the next input there", tx.UndoClause(existing is null ? " · Ctrl+Z unmarks it" : " · Ctrl+Z puts the previous area back"));
                }
                catch (Exception ex)
                {
                    Log.Error("Mark Inputs Area failed", ex);
                    StatusBarSafe.SetWithTail(app, "Mark Inputs Area: " + NameDelete.FirstLine(ex.Message), tx.UndoClause(" · Ctrl+Z undoes it"));
                }
            }
            finally
            {
                tx?.Dispose();
            }
        }

        /// <summary>
        /// Reads the area and reports where the next input will go; it changes nothing.
        /// </summary>
        internal static void Show()
        {
            Excel.Application app = App();
            Excel.Workbook? wb = app.ActiveWorkbook;
            if (wb is null)
            {
                Say(app, "Show Inputs Area: no workbook is open.");
                return;
            }
            Area? area = ReadArea(wb, out var why);
            if (area is null)
            {
                Say(app, why is null
                    ? "Show Inputs Area: no inputs area is marked in this workbook; select the input columns and press Mark Inputs Area."
                    : "Show Inputs Area: " + why + ".");
                return;
            }
            string next;
            try
            {
                // NextFreeRow throws on a full area, and that message is shown in place of the
                // row.
                next = "next input goes in row " + NextFreeRow(area);
            }
            catch (Exception ex)
            {
                next = NameDelete.FirstLine(ex.Message);
            }
            Say(app, "Show Inputs Area: " + area.Describe() + "; " + next + ".");
        }

        /// <summary>
        /// Removes only the defined name, leaving the cells as they are, and journals it so Ctrl+Z
        /// can mark the area again.
        /// </summary>
        internal static void Clear()
        {
            Excel.Application app = App();
            Excel.Workbook? wb = app.ActiveWorkbook;
            if (wb is null)
            {
                Say(app, "Clear Inputs Area: no workbook is open.");
                return;
            }
            IReadOnlyDictionary<string, Excel.Name> live;
            try
            {
                live = NameDelete.LiveByName(wb);
            }
            catch (Exception ex)
            {
                Say(app, "Clear Inputs Area: the workbook's names could not be read (" + NameDelete.FirstLine(ex.Message) + "); nothing changed.");
                return;
            }
            if (!live.TryGetValue(AreaName, out Excel.Name? area))
            {
                Say(app, "Clear Inputs Area: no inputs area is marked; nothing changed.");
                return;
            }
            WriteTx tx = ActionHistory.Begin(app, "Clear Inputs Area");
            try
            {
                var set = new CaptureSet("Clear Inputs Area");
                // area is non-null here because TryGetValue succeeded above.
                NameCapture? removed = set.Take("the inputs area name", () => NameCapture.Read(wb, area!, AreaName, true));
                CapturedEdit? clearing = set.Entry("Clear Inputs Area", ActionScope.NameOf(wb, "workbook"));
                if (clearing is not null)
                {
                    tx.Journal(clearing);
                }
                if (removed?.BeforeUnread is { } unread)
                {
                    Log.Info($"Clear Inputs Area: '{AreaName}' - {unread}; Ctrl+Z cannot mark it again");
                    tx.NotCovered("the inputs area (its definition was not read in full)");
                }
                tx.Attempting();
                // what carries the reason when the name could not be deleted.
                if (NameDelete.Run(app, wb, AreaName, out var what))
                {
                    StatusBarSafe.SetWithTail(app, "Clear Inputs Area: the inputs area is no longer marked (the cells are untouched)", tx.UndoClause(" · Ctrl+Z marks it again"));
                }
                else
                {
                    StatusBarSafe.SetWithTail(app, "Clear Inputs Area: the name could not be removed (" + what + ")", tx.UndoClause(" · Ctrl+Z undoes it"));
                }
            }
            finally
            {
                tx?.Dispose();
            }
        }

        /// <summary>
        /// Checks the selection and plans the move without writing values; any exception here ends
        /// with "nothing changed", and Write runs only after the Plan is complete.
        /// </summary>
        private static void Run(bool pick)
        {
            Excel.Application app = App();
            Excel.Workbook? wb = app.ActiveWorkbook;
            if (wb is null || app.ActiveSheet is not Excel.Worksheet || app.Selection is not Excel.Range sel)
            {
                Say(app, "Move to Inputs: select one typed input cell on a worksheet first.");
                return;
            }
            var plan = new Plan { Book = wb };
            try
            {
                // CountLarge comes back as a variant that can exceed Int32, so it is converted to
                // double before being compared with one cell.
                if (Convert.ToDouble(sel.CountLarge, CultureInfo.InvariantCulture) != 1)
                {
                    throw new InvalidOperationException("select one input cell");
                }
                // With a one-cell selection the active cell is that cell.
                Excel.Range cell = (Excel.Range)app.ActiveCell;
                plan.Source = cell;
                MakeInput.Ordinary(cell, false);
                object? hasFormula = cell.HasFormula;
                // A HasFormula that is not a bool is treated like a formula and refused.
                if (hasFormula is not bool f || f)
                {
                    throw new InvalidOperationException(Addr(cell) + " holds a formula, not a typed input (Findings' Make input pulls a number out of a formula)");
                }
                object? value = cell.Value2;
                if (value is null)
                {
                    throw new InvalidOperationException(Addr(cell) + " is empty; nothing to move");
                }
                if (value is int) // an Int32 Value2 is an error code, never a user value
                {
                    throw new InvalidOperationException(Addr(cell) + " holds an error, not an input");
                }
                // Only numbers, text and booleans go on; TypedCells reads and writes the value
                // again in Write.
                if (value is not (double or string or bool))
                {
                    throw new InvalidOperationException(Addr(cell) + " holds a value cymelor cannot move exactly");
                }
                // The label is read from the source's row while the cell is still in its original
                // place.
                plan.LabelText = FindLabel(cell);
                Slot? slot = null;
                // The pick command skips Choose completely.
                if (!pick)
                {
                    // the marked inputs area first, else the inputs-sheet rule (Choose)
                    slot = Choose(wb, out var chooseWhy);
                    // A marked but unreadable area stops the move with its reason, rather than
                    // falling through to the picker.
                    if (chooseWhy is not null)
                    {
                        throw new InvalidOperationException(chooseWhy);
                    }
                }
                // A null slot here comes from the pick command, or from Choose finding neither an
                // area nor an inputs sheet; both go to the picker.
                if (slot is not null)
                {
                    string onSheet = cell.Worksheet.Name;

                    // The source counts as inside the area when it lies within its rows and
                    // between the label and value columns.
                    if (slot.Area is { } a
                        && onSheet == a.Sheet.Name
                        && cell.Row >= a.Top
                        && cell.Row <= a.Bottom
                        && cell.Column >= a.LabelCol
                        && cell.Column <= a.ValueCol)
                    {
                        throw new InvalidOperationException(Addr(cell) + " is already in the inputs area " + a.Describe());
                    }
                    // Sheet names are compared ignoring case, as Excel treats them. Moving within
                    // the inputs sheet is refused only for the inputs-sheet rule; a marked area
                    // elsewhere on the same sheet is allowed.
                    if (!slot.InArea && string.Equals(onSheet, slot.Sheet.Name, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(Addr(cell) + " is already on the '" + slot.Sheet.Name + "' sheet; mark an inputs area or use Move to Inputs (pick cell)");
                    }
                    plan.Dest = slot.Value;
                    plan.LabelCell = slot.Label;
                    plan.Where = slot.Rule;
                }
                else
                {
                    plan.Dest = PickDestination(app, wb);
                    plan.Where = "the picked cell";
                    // The picked cell needs a column to its left for the label, so column A is
                    // refused.
                    if (plan.Dest.Column == 1)
                    {
                        throw new InvalidOperationException("pick a cell with room for its label to the left");
                    }
                    Excel.Worksheet destSheet = plan.Dest.Worksheet;
                    plan.LabelCell = destSheet.Cells[plan.Dest.Row, plan.Dest.Column - 1];
                }
                MakeInput.Ordinary(plan.Dest, false);
                // SameCell compares sheet name, row and column only.
                if (SameCell(plan.Dest, cell))
                {
                    throw new InvalidOperationException("the destination is the input itself");
                }
                hasFormula = plan.Dest.HasFormula;
                // The destination must hold neither a formula nor a value; a HasFormula that is
                // not a bool is refused as well.
                if (hasFormula is not bool hd || hd || plan.Dest.Value2 is not null)
                {
                    throw new InvalidOperationException(Addr(plan.Dest) + " is not empty; Move to Inputs never overwrites a cell");
                }
                Excel.Range labelCell = plan.LabelCell!;
                // the label cell must be free too; when it is not, the input still moves without its label
                hasFormula = labelCell.HasFormula;
                // The label cell is free only when it has no formula and no value, and preparing
                // it must also succeed.
                bool labelFree = hasFormula is bool lf && !lf && labelCell.Value2 is null;
                if (labelFree)
                {
                    try
                    {
                        MakeInput.Ordinary(labelCell, false);
                    }
                    catch
                    {
                        labelFree = false;
                    }
                }
                // An occupied label cell is not an error: the input moves without a label, and the
                // note says which cell was kept.
                if (!labelFree)
                {
                    plan.Note += "; " + Addr(labelCell) + " kept, label not written";
                    plan.LabelCell = null;
                }
            }
            catch (Exception ex)
            {
                string m = NameDelete.FirstLine(ex.Message);
                // An exception whose first line is exactly "no input cell picked" is shown as a
                // cancelled pick.
                Say(app, m == "no input cell picked"
                    ? "Move to Inputs: no cell picked; nothing changed."
                    : "Move to Inputs: " + m + "; nothing changed.");
                return;
            }
            Write(app, plan);
        }

        /// <summary>The cell the user picks as the destination; the test hook answers the picker when set.</summary>
        private static Excel.Range PickDestination(Excel.Application app, Excel.Workbook wb)
        {
            // The test hook replaces the interactive picker whenever the variable is non-empty.
            if (TestPick is { Length: > 0 })
            {
                Log.Info($"{Label}: LANVINO_MOVE_INPUTS_PICK (test only) answers the picker with {TestPick}");
                // The split is at the last '!' so a sheet name containing '!' stays whole;
                // surrounding quotes are trimmed from the sheet part.
                int bang = TestPick.LastIndexOf('!');

                return ((Excel.Worksheet)wb.Worksheets[TestPick.Substring(0, bang).Trim('\'')]).Range[TestPick.Substring(bang + 1)];
            }
            // Sends the prompt, the caption and the scope text to the shared picker.
            return MakeInput.PickCell(app, wb, "Select the empty cell the input moves to (its label goes in the cell to its left).", Label, "this workbook");
        }

        /// <summary>The nearest text to the left of the source on its row, trimmed; the
        /// cell's own reference when there is none.</summary>
        private static string FindLabel(Excel.Range src)
        {
            Excel.Worksheet ws = src.Worksheet;
            if (src.Column > 1)
            {
                try
                {
                    // Reads columns A to the column left of the source on its row in one Value2
                    // call.
                    object? v = ws.Range[ws.Cells[src.Row, 1], ws.Cells[src.Row, src.Column - 1]].Value2;
                    if (v is Array arr && arr.Rank == 2)
                    {
                        int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                        // The scan runs right to left so the nearest text wins; numbers, booleans
                        // and blank strings are skipped. Example: "Growth" in B, 5 in C and the
                        // source in D gives "Growth".
                        for (int c = arr.GetLength(1) - 1; c >= 0; c--)
                        {
                            if (arr.GetValue(r0, c0 + c) is string s && s.Trim().Length > 0)
                            {
                                return s.Trim();
                            }
                        }
                    }
                    else if (v is string one && one.Trim().Length > 0)
                    {
                        return one.Trim();
                    }
                }
                catch (Exception ex) // fall back to the cell reference, but say it
                {
                    Log.Info($"{Label}: the label could not be read ({NameDelete.FirstLine(ex.Message)})");
                }
            }
            // When there is no text to the left, the label falls back to the sheet name and the
            // relative address, e.g. Sheet1!D7.
            return ActionScope.NameOf(ws, "sheet") + "!" + src.get_Address(false, false);
        }

        /// <summary>
        /// Message text only, with a relative address; formulas use Reference.
        /// </summary>
        private static string Addr(Excel.Range r) => "'" + ActionScope.NameOf(r.Worksheet, "sheet") + "'!" + r.get_Address(false, false);

        /// <summary>
        /// Compares sheet name, row and column; workbooks are not compared.
        /// </summary>
        private static bool SameCell(Excel.Range a, Excel.Range b) => a.Worksheet.Name == b.Worksheet.Name && a.Row == b.Row && a.Column == b.Column;

        // The cells that recompute when the given cell changes, so their values can be checked after the move;
        // whatever part was not traced is disclosed.
        private static List<Excel.Range> Dependents(Excel.Workbook wb, Excel.Range src, out string unchecked_, string role = "")
        {
            // The role prefix goes only onto a non-empty note, e.g. "destination's dependents not
            // checked (...)".
            var found = DependentsOf(wb, src, out unchecked_);
            if (role.Length > 0 && unchecked_.Length > 0)
                unchecked_ = role + " " + unchecked_;
            return found;
        }

        private static List<Excel.Range> DependentsOf(Excel.Workbook wb, Excel.Range src, out string unchecked_)
        {
            var found = new List<Excel.Range>();
            unchecked_ = "";
            Excel.Worksheet ws = src.Worksheet;
            try
            {
                // Asks the engine for the dependents of one cell, capped at DependentLimit.
                EngineAsk.Answer? answer = EngineAsk.Trace(wb, EngineAsk.TraceQuery.Cell(ws.Name, src.Row, src.Column, null, null, "dependents", null) with { Limit = DependentLimit });
                // A null answer means the trace was not asked; the empty list goes with a note
                // rather than an error.
                if (answer is null)
                {
                    unchecked_ = "dependents not checked (the trace was not asked)";
                    return found;
                }
                using JsonDocument doc = JsonDocument.Parse(answer.Json, EngineAsk.TraceDocumentOptions);
                JsonElement root = doc.RootElement;
                // A reply that is not ok gives its reason, then its error, then a generic text.
                if (!JsonRead.Flag(root, "ok"))
                {
                    unchecked_ = "dependents not checked (" + (JsonRead.Str(root, "reason") ?? JsonRead.Str(root, "error") ?? "the engine refused") + ")";
                    return found;
                }
                // seen counts every child returned; workbooks and unplaced count those that cannot
                // become ranges in this workbook.
                int seen = 0, workbooks = 0, unplaced = 0;
                if (root.TryGetProperty("children", out JsonElement children) && children.ValueKind == JsonValueKind.Array)
                {
                    foreach (JsonElement child in children.EnumerateArray())
                    {
                        seen++;
                        // A child naming a book lies in another workbook and cannot be added to
                        // this workbook's proof.
                        if (JsonRead.Str(child, "book") is not null)
                        {
                            workbooks++;
                            continue;
                        }
                        string kind = JsonRead.Str(child, "kind") ?? "";
                        if (kind.StartsWith("opaque", StringComparison.Ordinal))
                        {
                            unplaced++;
                            continue;
                        }
                        string? sheet = JsonRead.Str(child, "sheet");
                        Excel.Worksheet? onSheet = sheet is null ? null : Evaluator.FindSheetIn(wb, sheet);
                        if (onSheet is null)
                        {
                            unplaced++;
                            continue;
                        }
                        int r1, c1, r2, c2;
                        // An "extent" of four numbers is read as r1, c1, r2, c2 for a block;
                        // otherwise row and col give one cell, and a missing one becomes 0.
                        if (child.TryGetProperty("extent", out JsonElement e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 4)
                        {
                            r1 = e[0].GetInt32(); c1 = e[1].GetInt32(); r2 = e[2].GetInt32(); c2 = e[3].GetInt32();
                        }
                        else
                        {
                            int r = child.TryGetProperty("row", out JsonElement rr) && rr.ValueKind == JsonValueKind.Number ? rr.GetInt32() : 0;
                            int c = child.TryGetProperty("col", out JsonElement cc) && cc.ValueKind == JsonValueKind.Number ? cc.GetInt32() : 0;
                            r1 = r2 = r;
                            c1 = c2 = c;
                        }
                        // A zero or negative corner means the child has no usable position, so it
                        // is counted as unplaced.
                        if (r1 < 1 || c1 < 1)
                        {
                            unplaced++;
                            continue;
                        }
                        found.Add(onSheet.Range[onSheet.Cells[r1, c1], onSheet.Cells[r2, c2]]);
                    }
                }
                // total_children falls back to seen. Example: 350 reported and 200 returned give
                // "150 past the first 200".
                long reported = JsonRead.Long(root, "total_children") ?? seen;
                var notes = new List<string>();
                if (reported > seen)
                {
                    notes.Add(string.Format("{0:N0} past the first {1:N0}", reported - seen, seen));
                }
                if (workbooks > 0)
                {
                    notes.Add(string.Format("{0:N0} in other workbooks", workbooks));
                }
                if (unplaced > 0)
                {
                    notes.Add(string.Format("{0:N0} the engine cannot place", unplaced));
                }
                if (notes.Count > 0)
                {
                    unchecked_ = "dependents not checked: " + string.Join(", ", notes);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"{Label}: the dependents of {Addr(src)} could not be traced", ex);
                unchecked_ = "dependents not checked (" + NameDelete.FirstLine(ex.Message) + ")";
                found.Clear();
            }
            return found;
        }

        /// <summary>Takes the input face off the link: the source gets the Normal style and the moved
        /// number format. Returns a note for the status bar, empty when all went well.</summary>
        /// <param name="tx">The journaled operation: the style and format edits are captured into
        /// <paramref name="parts"/> while it is journalled.</param>
        private static string LinkFace(Excel.Application app, WriteTx? tx, Excel.Workbook wb, Excel.Range src, string format, List<IAction> parts)
        {
            // kept is the note returned whenever the style is left as it is.
            Excel.Worksheet ws = src.Worksheet;
            string kept = "; " + Addr(src) + " keeps the input face";
            try
            {
                CapturedEdit? restyled = null;
                // Capture happens only while the transaction is still journaled; otherwise the
                // write goes ahead without a journal entry.
                if (tx is { Journalled: true })
                {
                    var restyleSet = new CaptureSet("Move to Inputs link style", allowAppend: true);
                    FormatsCapture.Styles(restyleSet, wb, ws, src, Label, "Normal");
                    // A refused capture leaves the link's style unchanged and returns the kept
                    // note.
                    if (restyleSet.Outcome == CaptureOutcome.Refused)
                    {
                        Log.Info($"{Label}: the link's style was not changed - {restyleSet.Why}");
                        return kept;
                    }
                    restyled = restyleSet.Entry("Move to Inputs link style", ActionScope.NameOf(wb, "workbook"));
                    if (restyled is not null)
                    {
                        parts.Add(restyled);
                    }
                    else
                    {
                        Log.Info($"{Label}: {restyleSet.Why}");
                        // When no entry could be built, the transaction is unjournaled, and the
                        // number-format capture below is then skipped by its Journalled check.
                        tx.Unjournal();
                    }
                }
                tx?.Attempting();
                src.Style = "Normal";
                // SealAfter follows the write, pairing the captured before state with the result.
                restyled?.SealAfter();
                if (tx is { Journalled: true })
                {
                    var formatSet = new CaptureSet("Move to Inputs link number format", allowAppend: true);
                    FormatsCapture.NumberFormats(formatSet, wb, ws, src, FormatEdit.Kind.NumberFormat);
                    CapturedEdit? formatEdit = formatSet.Entry("Move to Inputs link number format", ActionScope.NameOf(wb, "workbook"));
                    if (formatEdit is not null)
                    {
                        parts.Add(formatEdit);
                    }
                    else
                    {
                        Log.Info($"{Label}: {formatSet.Why}");
                        tx.Unjournal();
                    }
                }
                tx?.Attempting();
                // Applying the Normal style can reset the number format, so the input's format is
                // put back so the link displays the value the same way.
                src.NumberFormat = format;
                // The format is read back and compared ordinally; a mismatch gives a note, not a
                // failure.
                if (!string.Equals(Convert.ToString(src.NumberFormat, CultureInfo.InvariantCulture), format, StringComparison.Ordinal))
                {
                    return "; " + Addr(src) + " took the Normal style but Excel did not keep its number format";
                }
                return "";
            }
            catch (Exception ex)
            {
                Log.Error($"{Label}: the link's input face could not be taken off", ex);
                return kept;
            }
        }

        /// <summary>
        /// Makes the move: it records the values to protect, writes inside one transaction, checks
        /// the values, and rolls back on any change or error.
        /// </summary>
        private static void Write(Excel.Application app, Plan p)
        {
            Excel.Workbook wb = p.Book;
            Excel.Range src = p.Source!;
            Excel.Range dest = p.Dest!;
            Excel.Worksheet destSheet = dest.Worksheet;
            string a1 = Addr(src), a2 = Addr(dest);
            // the value and its type are held before anything is touched
            TypedCells typed = TypedCells.Read(src);
            // "General" is used when the format reads back as null.
            string numberFormat = Convert.ToString(src.NumberFormat, CultureInfo.InvariantCulture) ?? "General";
            // An absolute quoted reference, so the link stays correct wherever the formula sits.
            string linkFormula = "=" + Reference(destSheet, dest);
            var checked_ = new List<Excel.Range>();
            string unchecked_;
            // The source itself is checked too, since its displayed value must be the same once it
            // is a link.
            checked_.Add(src);
            checked_.AddRange(Dependents(wb, src, out unchecked_));
            if (unchecked_.Length > 0)
            {
                p.Note += "; " + unchecked_;
            }
            // The destination is empty now, so formulas that read it would change when the value
            // lands there.
            checked_.AddRange(Dependents(wb, dest, out unchecked_, "destination's"));
            if (unchecked_.Length > 0)
            {
                p.Note += "; " + unchecked_;
            }
            if (p.LabelCell is { } labelCell)
            {
                // The label cell's dependents are checked only when a label will be written.
                checked_.AddRange(Dependents(wb, labelCell, out unchecked_, "label's"));
                if (unchecked_.Length > 0)
                {
                    p.Note += "; " + unchecked_;
                }
            }
            ValueProof proof;
            try
            {
                // Begin reads every checked value before the first write; a failure returns before
                // the transaction starts.
                proof = ValueProof.Begin(app, checked_);
            }
            catch (Exception ex)
            {
                // nothing has been written yet
                Say(app, "Move to Inputs: the value proof could not read the values first (" + NameDelete.FirstLine(ex.Message) + "); nothing changed.");
                return;
            }

            WriteTx tx = ActionHistory.Begin(app, Label);
            try
            {
                using var quiet = new ExcelQuiet(app, true, true, false, true, Label, true);
                CompositeAction? copying = null;
                try
                {
                    // The move is refused unless calculation is held, as ExcelQuiet reports
                    // through CalcManual.
                    if (!quiet.CalcManual)
                    {
                        throw new InvalidOperationException("Excel could not hold calculation for the value proof");
                    }
                    // the destination, the label cell and the source are captured before the first write
                    var set = new CaptureSet(Label, allowAppend: true);
                    set.Fits(JournalCaps.Formulas, 3, 3);
                    // The destination, the label cell and the source are captured before any write
                    // so the composite can restore all three.
                    set.Take(TypedCells.SafeAddr(dest), () => CellsCapture.Of(dest));
                    if (p.LabelCell is { } lc0)
                    {
                        set.Take(TypedCells.SafeAddr(lc0), () => CellsCapture.Of(lc0));
                    }
                    set.Take(TypedCells.SafeAddr(src), () => CellsCapture.Of(src));
                    MakeInput.EnsureInputStyle(wb, tx);
                    var styleSet = new CaptureSet("Move to Inputs style", allowAppend: true);
                    FormatsCapture.Styles(styleSet, wb, destSheet, dest, Label, "Smart Highlight");
                    // A refused style capture stops the move while copying is still null and
                    // before any cell has been written.
                    if (styleSet.Outcome == CaptureOutcome.Refused)
                    {
                        throw new InvalidOperationException(styleSet.Why!);
                    }
                    // When the style could not be journaled, the loss is recorded on the value
                    // capture set.
                    if (!styleSet.Journalled)
                    {
                        set.Lose(styleSet.Why ?? "the input style could not be captured");
                    }
                    var styleEdit = styleSet.Entry("Move to Inputs style", ActionScope.NameOf(wb, "workbook"));
                    var styleParts = new List<IAction>();
                    var valueEdit = set.Entry(Label, ActionScope.NameOf(wb, "workbook"));
                    // The composite is built only when both the value and style entries exist;
                    // otherwise copying stays null, and a later failure points the user to Ctrl+Z
                    // instead of rolling back.
                    if (valueEdit is not null && styleEdit is not null)
                    {
                        styleParts.Add(valueEdit);
                        styleParts.Add(styleEdit);
                        copying = new CompositeAction(Label, ActionScope.NameOf(wb, "workbook"), styleParts, true, false);
                        tx.Journal(copying);
                    }

                    tx.Attempting();
                    typed.Write(dest);
                    // The destination is read back and compared with the held value, so a changed
                    // type or value stops the move.
                    if (!TypedCells.Same(TypedCells.Read(dest), typed))
                    {
                        throw new InvalidOperationException("Excel did not retain the typed input value");
                    }
                    if (p.LabelCell is { } lc)
                    {
                        tx.Attempting();
                        // The leading apostrophe keeps the label as text even when it looks like a
                        // number or a formula; Value2 reads back without it, so the check compares
                        // against LabelText.
                        lc.Value2 = "'" + p.LabelText;
                        bool labelIsText = lc.HasFormula is bool lFormula && !lFormula;
                        if (!labelIsText || lc.Value2 is not string written || written != p.LabelText)
                        {
                            throw new InvalidOperationException("Excel did not retain the label as text");
                        }
                    }
                    tx.Attempting();
                    // The input style is set after the value and label, and its name is read back
                    // to confirm it.
                    dest.Style = "Smart Highlight";
                    if (!string.Equals(MakeInput.StyleName(dest), "Smart Highlight", StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("Excel did not retain the input style");
                    }
                    styleEdit?.SealAfter();
                    CapturedEdit? formatEdit = null;
                    // The number-format capture runs only while the transaction is still
                    // journaled; the new entry is added to styleParts.
                    if (tx.Journalled)
                    {
                        var formatSet = new CaptureSet("Move to Inputs number format", allowAppend: true);
                        FormatsCapture.NumberFormats(formatSet, wb, destSheet, dest, FormatEdit.Kind.NumberFormat);
                        if (formatSet.Outcome == CaptureOutcome.Refused)
                        {
                            throw new InvalidOperationException(formatSet.Why!);
                        }
                        formatEdit = formatSet.Entry("Move to Inputs number format", ActionScope.NameOf(wb, "workbook"));
                        if (formatEdit is not null)
                        {
                            styleParts.Add(formatEdit);
                        }
                        else
                        {
                            Log.Info($"{Label}: {formatSet.Why}");
                            tx.Unjournal();
                        }
                    }
                    tx.Attempting();
                    // The source's number format is copied so the moved input displays as it did.
                    dest.NumberFormat = numberFormat;
                    if (!string.Equals(Convert.ToString(dest.NumberFormat, CultureInfo.InvariantCulture), numberFormat, StringComparison.Ordinal))
                    {
                        throw new InvalidOperationException("Excel did not retain the input's number format");
                    }
                    // the source becomes a link to the destination
                    tx.Attempting();
                    // The link is written only after the destination holds the value, style and
                    // format.
                    FormulaAccessor.Write(src, linkFormula);
                    if (src.HasFormula is not true)
                    {
                        throw new InvalidOperationException("Excel did not retain the link in " + a1);
                    }
                    // The input face is taken off only when the source carries the Smart Highlight
                    // style.
                    if (string.Equals(MakeInput.StyleName(src), "Smart Highlight", StringComparison.Ordinal))
                    {
                        p.Note += LinkFace(app, tx, wb, src, numberFormat, styleParts);
                    }
                    // every dependent of the source must show the same value as before the move
                    src.Calculate();
                    // The Unchanged rule allows no difference; 1.0 scales nothing. Any entry returned
                    // means a checked value moved, and the whole move is rolled back.
                    var moved = proof.Check(ProofRule.Unchanged, 1.0);

                    // Each change is logged, and the status shows the first one plus a count of
                    // the rest.
                    if (moved.Count > 0)
                    {
                        string first = moved[0]?.ToString()!;
                        string more = moved.Count > 1 ? $" (+{moved.Count - 1} more)" : "";
                        foreach (var f in moved)
                        {
                            Log.Info($"{Label}: value proof - {f}");
                        }
                        // Rollback needs the composite; without it, or when rollback fails, the
                        // status offers Ctrl+Z for whatever remains.
                        if (copying is not null && MakeInput.RollBack(app, tx, copying, null, out var note, Label, " · everything was put back (a Smart Highlight style it installed stays in the workbook)"))
                        {
                            StatusBarSafe.SetWithTail(app, "Move to Inputs: " + first + more + " after the move, so it was not made", note);
                        }
                        else
                        {
                            StatusBarSafe.SetWithTail(app, "Move to Inputs: " + first + more + " after the move and the write could not all be put back", tx.UndoClause(" · Ctrl+Z puts back what remains"));
                        }
                        return;
                    }
                    // Reached only when every checked value matched.
                    Log.Info($"{Label}: {a1} moved to {a2} ({p.LabelText}); {a1} now {linkFormula}");
                    StatusBarSafe.SetWithTail(app, $"{Label}: {a1} moved to {a2} in {p.Where} as '{p.LabelText}'; {a1} now links to it" + p.Note, tx.UndoClause(" · Ctrl+Z puts it back"));
                }
                catch (Exception ex)
                {
                    Log.Error("Move to Inputs failed", ex);
                    // The same rollback as the proof failure, used for any exception after the
                    // transaction began.
                    if (copying is not null && MakeInput.RollBack(app, tx, copying, null, out var rollbackNote, Label, " · everything was put back (a Smart Highlight style it installed stays in the workbook)"))
                    {
                        StatusBarSafe.SetWithTail(app, "Move to Inputs: " + NameDelete.FirstLine(ex.Message), rollbackNote);
                    }
                    else
                    {
                        StatusBarSafe.SetWithTail(app, "Move to Inputs: " + NameDelete.FirstLine(ex.Message), tx.UndoClause(" · Ctrl+Z puts back what was written"));
                    }
                }
            }
            finally
            {
                // Disposed on every path, including the early return after a proof failure.
                tx?.Dispose();
            }
        }
    }
}
