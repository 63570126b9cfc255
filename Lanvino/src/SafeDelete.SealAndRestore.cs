using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    internal static partial class SafeDelete
    {
        // ---- writing back - on a sheet whose protection we took off ------------
        /// <summary>
        /// Run <paramref name="write"/> on <paramref name="ws"/>. An unprotected sheet
        /// gets a plain write; a protected one has its protection flags read, is
        /// unprotected, written to, and then protected again with the same flags.
        /// A sheet whose protection cannot be read, or that has a password, is not
        /// written to and the reason goes into <paramref name="problems"/>.
        /// </summary>
        private static void OnUnlocked(Worksheet ws, string what, List<string> problems, Action write)
        {
            var answer = Protection.Contents(ws);
            switch (answer)
            {
                // An unreadable protection state gets no write attempt, since a write there could
                // fail or leave the sheet unlocked.
                case ProtectionAnswer.Unreadable:
                    problems.Add(what + ": " + Protection.Why(ws, answer));
                    return;
                case ProtectionAnswer.Allowed:
                    write();
                    return;
            }

            // The protection flags are read before Unprotect, because afterwards they would
            // describe an unprotected sheet.
            bool drawingObjs, scenarios, mode;
            var cells = new bool[11];
            try {
                drawingObjs = ws.ProtectDrawingObjects;
                scenarios   = ws.ProtectScenarios;
                mode        = ws.ProtectionMode;
                var pr = ws.Protection;
                // The order must match the Allow... parameters of Protect below, from
                // AllowFormattingCells through AllowUsingPivotTables.
                cells = new[] { pr.AllowFormattingCells, pr.AllowFormattingColumns,
                                pr.AllowFormattingRows,  pr.AllowInsertingColumns,
                                pr.AllowInsertingRows,   pr.AllowInsertingHyperlinks,
                                pr.AllowDeletingColumns, pr.AllowDeletingRows,
                                pr.AllowSorting,         pr.AllowFiltering,
                                pr.AllowUsingPivotTables };
            } catch (Exception ex) {
                problems.Add(what + " (the protection of sheet '" +
                             ActionScope.NameOf(ws, "?") + "' could not be read: " +
                             NameDelete.FirstLine(ex.Message) + ")");
                return;
            }
            // An empty password succeeds only on a sheet protected without one. Any other password
            // throws, and then nothing is written.
            try { ws.Unprotect(""); }
            catch {
                // A password is one Lanvino cannot supply - the sheet stays
                // protected and what was skipped does not go back.
                problems.Add(what + " (sheet '" + ActionScope.NameOf(ws, "?") +
                             "' is protected with a password)");
                return;
            }
            try   { write(); }
            finally {
                // The third argument, Contents, is always true here, because only a sheet whose
                // contents were protected gets to this point.
                try { ws.Protect(Type.Missing, drawingObjs, true, scenarios, mode,
                        cells[0], cells[1], cells[2], cells[3], cells[4], cells[5],
                        cells[6], cells[7], cells[8], cells[9], cells[10]); }
                catch (Exception ex) {
                    problems.Add("sheet '" + ActionScope.NameOf(ws, "?") +
                                 "' could not be protected again (" +
                                 NameDelete.FirstLine(ex.Message) + ")");
                }
            }
        }

        // ==================================================================
        // After the delete: what must still be true at the next Ctrl+Z
        // ==================================================================
        //
        // The state this delete left behind is captured here, right after the
        // delete, so that a later restore can tell what Safe Delete wrote from a
        // change the user made afterwards: series, lists, form controls, names,
        // validations, conditional formatting rules and formula ranges.
        private static void SealAfterDelete(
            List<SeriesRec> series, List<ListRec> lists, Readers readers, List<NameRec> names)
        {
            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            foreach (var x in series) x.After = SeriesText(x.Series);
            foreach (var l in lists)  l.Seal  = ListText(l);
            // Each control's input range and linked cell as the delete left them.
            foreach (var c in readers.Controls) {
                c.FillSeal = LiveFormulas.ControlRead(c.Owner, "ListFillRange");
                c.LinkSeal = LiveFormulas.ControlRead(c.Owner, "LinkedCell");
            }
            // A name with LeftAtRedo set is not re-read. Only the other names get a seal or an
            // unread reason.
            var readnames = names.Where(n => n.LeftAtRedo is null).ToList();
            if ((readers.Names.Count > 0 || readnames.Count > 0) && readers.Book != null)
            {
                Dictionary<string, Name> live;
                // The reason is shared by every name that is missing from the list. If the list
                // itself failed to read, every name gets that failure as its reason.
                var why = "it was not in the name list after the delete";
                try { live = NameDelete.LiveByName(readers.Book); }
                catch (Exception ex) {
                    live = new Dictionary<string, Name>();
                    why = "the name list could not be read after the delete: " +
                          NameDelete.FirstLine(ex.Message);
                }
                foreach (var n in readers.Names)
                    n.Seal = live.TryGetValue(n.Full, out var nm)
                        ? NameText(nm, out _) : null;
                foreach (var n in readnames)
                {
                    if (live.TryGetValue(n.Full, out var nm)) SealName(n, nm);
                    else                                      n.AfterUnread = why;
                }
            }
            foreach (var v in readers.Vals)
            {
                var t = ValText(v);
                // The two formulas are joined with "\0", which is not expected in formula text, so
                // the pair can be compared as one string. An unreadable validation gets a null
                // seal.
                v.Seal = t.HasValue ? t.Value.Item1 + "\0" + t.Value.Item2 : null;
            }
            CfRules.Seal(app, readers.Rules);
            foreach (var x in readers.Cells)
            {
                // The seal is a grid matching CellsRange, and PutCells reads it cell by cell.
                try   { x.Seal = FormulaAccessor.Read(CellsRange(x)); }
                // Unreadable now too - the range gets no seal.
                catch { x.Seal = null; }
            }
        }

        // Re-read every object the readers hold NOW - the delete just rewrote its
        // references, and the next Ctrl+Z has to be able to tell what Safe Delete
        // left from a change of the user's.
        // A re-read that FAILS records the object as not checked (Unread): a restore
        // checked against a stale "before" could overwrite a redo's work.
        private static void Recapture(Application app, Readers readers)
        {
            void Stale(string what, string why) => Log.Info(
                $"Safe Delete redo: {what} could not be read again ({why}) - the next Ctrl+Z leaves it, counted as not checked");

            if (readers.Names.Count > 0 && readers.Book != null)
            {
                Dictionary<string, Name> live;
                var why = "it is not in the name list";
                try { live = NameDelete.LiveByName(readers.Book); }
                catch (Exception ex) {
                    live  = new Dictionary<string, Name>();
                    why   = "the name list could not be read: " + NameDelete.FirstLine(ex.Message);
                }
                foreach (var n in readers.Names)
                {
                    // readWhy starts as the shared reason. NameText replaces it only when the name
                    // was found but its text could not be read.
                    var readWhy = why;
                    var state = live.TryGetValue(n.Full, out var nm)
                        ? NameText(nm, out readWhy) : null;
                    // A failed re-read keeps the old BeforeR1C1 but marks the name as Unread, so
                    // restore skips it.
                    n.Unread = state is null;
                    if (state is null) Stale($"name '{n.Full}'", readWhy);
                    else               n.BeforeR1C1 = state;
                }
            }

            foreach (var v in readers.Vals)
            {
                var now = ValText(v);
                v.Unread = now is null;
                if (now.HasValue) { v.F1 = now.Value.Item1; v.F2 = now.Value.Item2; }
                else Stale($"validation {v.Where}", "Excel would not give its formulas");
            }

            CfRules.Recapture(app, readers.Rules, Stale);

            foreach (var x in readers.Cells)
            {
                try   { x.Before = FormulaAccessor.Read(CellsRange(x)); x.Unread = false; }
                catch (Exception ex) { x.Unread = true; Stale($"formulas in {x.Where}", NameDelete.FirstLine(ex.Message)); }
            }

            foreach (var c in readers.Controls)
            {
                var f1 = LiveFormulas.ControlRead(c.Owner, "ListFillRange");
                var l1 = LiveFormulas.ControlRead(c.Owner, "LinkedCell");
                // A control counts as read only if both properties came back. If either failed,
                // neither Fill nor Link is updated.
                c.Unread = f1 is null || l1 is null;
                if (c.Unread) Stale($"form control {c.Where}", "Excel would not give its input range or linked cell");
                else          { c.Fill = f1; c.Link = l1; }
            }
        }

        private static (string, string)? ValText(ValRec v)
        {
            try { var x = v.Cells.Validation;
                  var f1 = x.Formula1 ?? "";
                  string f2;
                  // Formula2 can throw for validation types that take one formula. It then reads
                  // as "", the same as having none.
                  try   { f2 = x.Formula2 ?? ""; }
                  catch { f2 = ""; }
                  return (f1, f2); }
            catch { return null; }
        }

        /// <summary>
        /// A single cell is taken straight from Cells, because get_Range with the same cell twice
        /// is not needed.
        /// </summary>
        private static Range CellsRange(CellsRec x) =>
            (x.R1 != x.R2 || x.C1 != x.C2)
            ? x.Sheet.get_Range(x.Sheet.Cells[x.R1, x.C1], x.Sheet.Cells[x.R2, x.C2])
            : (Range)x.Sheet.Cells[x.R1, x.C1];

        // ---- restore the objects the delete rewrote ----------------------------

        private static void PutVal(ValRec v, List<string> problems, List<string> kept, List<string> uncovered)
        {
            // Anything marked Unread at redo has no trustworthy "before", so it is left as the
            // user has it and nothing is reported.
            if (v.Unread) return;
            try {
                var now  = ValText(v);
                var text = now is null ? (string?)null : now.Value.Item1 + "\0" + now.Value.Item2;
                // The plan compares the current text, the "before" and the seal, and chooses
                // no-op, write, keep (the user changed it) or unread.
                var act  = SafeDeletePlan.Of(text, v.F1 + "\0" + v.F2, v.Seal);
                if (act == SafeDeletePlan.Restore.NoOp) return;
                if (act == SafeDeletePlan.Restore.Unread)
                    { uncovered.Add(SafeDeletePlan.UnreadAtUndo("validation " + v.Where, null)); return; }
                if (act != SafeDeletePlan.Restore.Write) { kept.Add("validation " + v.Where); return; }
                var ws = v.Cells.Worksheet;
                var dv = v.Cells.Validation;
                OnUnlocked(ws, "validation " + v.Where, problems, () =>
                    dv.Modify(v.Type, v.Alert, v.Operator, v.F1,
                              v.F2.Length > 0 ? v.F2 : Type.Missing));
            } catch (Exception ex) {
                problems.Add("validation " + v.Where + ": " + NameDelete.FirstLine(ex.Message));
            }
        }

        // One cell of a grid as text; an empty cell reads as "".
        private static string At(object grid, int i, int j) =>
            CellValues.At(grid, i, j)?.ToString() ?? "";

        private static void PutCells(CellsRec x, List<string> problems, List<string> kept, List<string> uncovered)
        {
            if (x.Unread) return;
            try {
                var work = new FormulaBatch { ws = x.Sheet };
                var range = CellsRange(x);
                object nowFrom;
                try { nowFrom = FormulaAccessor.Read(range); }
                catch (Exception ex) {
                    uncovered.Add(SafeDeletePlan.UnreadAtUndo(
                        $"formulas in {x.Where}", NameDelete.FirstLine(ex.Message)));
                    // One unreadable range skips the whole range, not single cells.
                    return;  // the range is not restored
                }
                work.todo = new List<(int, int, string)>();
                var keep = 0; var stale = 0;
                for (var i = 0; i <= x.R2 - x.R1; i++)
                for (var j = 0; j <= x.C2 - x.C1; j++)
                {
                    var was = At(x.Before, i, j);
                    var act = SafeDeletePlan.Of(At(nowFrom, i, j), was,
                        x.Seal is null ? null : At(x.Seal, i, j));
                    if (act == SafeDeletePlan.Restore.NoOp) continue;
                    // The row and column are stored as absolute sheet coordinates, as offset plus
                    // R1 and C1.
                    if      (act == SafeDeletePlan.Restore.Write) work.todo.Add((x.R1 + i, x.C1 + j, was));
                    else if (act == SafeDeletePlan.Restore.Unread) stale++;
                    else     keep++;
                }
                if (keep > 0) kept.Add($"{keep:N0} formula(s) in {x.Where}");
                if (stale > 0)
                    uncovered.Add(SafeDeletePlan.UnreadAtUndo(
                        $"{stale:N0} formula(s) in {x.Where}", "what the delete left there could not be read"));
                if (work.todo.Count == 0) return;
                work.failed = 0;
                // The writes happen inside OnUnlocked, and work.failed counts the cells that
                // refused their text.
                OnUnlocked(work.ws, "formulas in " + x.Where, problems, work.WriteAll);
                if (work.failed > 0)
                    problems.Add($"{work.failed:N0} formula(s) in {x.Where} would not take their text back");
            } catch (Exception ex) {
                problems.Add("formulas in " + x.Where + ": " + NameDelete.FirstLine(ex.Message));
            }
        }

        private static void PutControl(ControlRec c, List<string> problems, List<string> kept, List<string> uncovered)
        {
            if (c.Unread) return;
            // Both properties, each on its own - a user changed either, so each is
            // checked on its own; put-back order does not matter (each is set alone).
            foreach (var (prop, was, seal) in new[] {
                        ("ListFillRange", c.Fill, c.FillSeal),
                        ("LinkedCell",    c.Link, c.LinkSeal) })
            {
                // An empty "before" means the control had no such property to restore.
                if (was.Length == 0) continue;
                try {
                    var act = SafeDeletePlan.Of(LiveFormulas.ControlRead(c.Owner, prop), was, seal);
                    if (act == SafeDeletePlan.Restore.NoOp) continue;
                    if (act == SafeDeletePlan.Restore.Unread)
                        { uncovered.Add(SafeDeletePlan.UnreadAtUndo($"form control {c.Where}", null)); continue; }
                    if (act != SafeDeletePlan.Restore.Write) { kept.Add("form control " + c.Where); continue; }
                    // Late-bound: the property belongs to whichever kind the control is.
                    c.Owner.GetType().InvokeMember(prop,
                        System.Reflection.BindingFlags.SetProperty, null, c.Owner, new object[] { was });
                } catch (Exception ex) {
                    problems.Add("form control " + c.Where + ": " +
                                 NameDelete.FirstLine((ex.InnerException ?? ex).Message));
                }
            }
        }

        private static string CodeNameOf(Worksheet ws)
        {
            try { return ws.CodeName ?? ""; } catch { return ""; }
        }

        // True for as long as Lanvino is adding a sheet - the stash copy in
        // MakeStash below.
        internal static bool MakingSheet => _makingSheet > 0;

        // ---- the undo record ---------------------------------------------------

        private static Worksheet? MakeStash(
            Workbook wb, Worksheet live, Stash s, List<string> problems)
        {
            Worksheet? stash = null;
            try {
                // The local names the sheet already had, and its tables - read
                // before the copy.
                var origNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Name n in live.Names) { LinkedNames.Split(n.Name, out _, out var local); origNames.Add(local); }
                var origTables = new List<string>();
                foreach (ListObject t in live.ListObjects) origTables.Add(t.Name);

                // A hidden sheet is made visible for the length of the Copy.
                var hidRestore = live.Visible;
                // The copy is made with the sheet visible, and the sheet is hidden again straight
                // after.
                if (hidRestore != XlSheetVisibility.xlSheetVisible)
                    live.Visible = XlSheetVisibility.xlSheetVisible;

                // The workbook's names before the copy; a name that cannot be read
                // leaves the list incomplete.
                var bookNames = new HashSet<string>(StringComparer.Ordinal);
                var namesIncomplete = false;
                foreach (Name n in wb.Names)
                {
                    try   { bookNames.Add(n.Name); }
                    catch { namesIncomplete = true; }
                }

                // The sheets before the copy - the new one is the one not in here.
                var origSheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object sh in wb.Sheets)
                {
                    if (sh is Worksheet w)  origSheets.Add(w.Name);
                    else if (sh is Chart ch) origSheets.Add(ch.Name);
                }

                // The counter goes up before the Copy and comes down in finally, so MakingSheet is
                // true only while the copy is being made, even if Copy throws.
                _makingSheet++;
                // Copy with only the After argument puts the copy after the last sheet of this
                // same workbook. Copy with no argument would put it in a new workbook, where the
                // origSheets search could never find it.
                try { live.Copy(Type.Missing, wb.Sheets[wb.Sheets.Count]); }
                finally { _makingSheet--; }
                if (hidRestore != XlSheetVisibility.xlSheetVisible)
                {
                    try   { live.Visible = hidRestore; }
                    catch (Exception ex) { Log.Warn($"Safe Delete: '{ActionScope.NameOf(live, "the sheet")}' could not be hidden again after its stash copy ({ex.Message})"); }
                }
                // The copy is the active sheet if it is in this workbook; otherwise
                // the first worksheet that was not there before.
                var app = wb.Application;
                Worksheet? source = app.ActiveSheet as Worksheet;
                // An active sheet that belongs to another workbook is not taken as the copy.
                if (source != null && !XBook.SameBook(source.Parent as Workbook, wb))
                    source = null;
                if (source == null)
                    foreach (object sh in wb.Sheets)
                        if (sh is Worksheet cand && !origSheets.Contains(cand.Name)) { source = cand; break; }
                // A worksheet whose name was there before the copy is an existing sheet that
                // happens to be active, not the copy.
                if (source == null || origSheets.Contains(source.Name))
                {
                    problems.Add($"'{s.Name}' did not copy");
                    return null;
                }
                stash = source;

                // Names Excel minted on the copy: new, not in the _xl family, and
                // either workbook-scoped or a local name the sheet did not have.
                var minted = new List<Name>();
                foreach (Name n in wb.Names)
                {
                    string nm;
                    try { nm = n.Name; } catch { continue; }
                    // A name that was in the list before the copy is not counted as minted. The
                    // _xl family is left alone whether or not it is new.
                    if (bookNames.Contains(nm) || nm.StartsWith("_xl", StringComparison.OrdinalIgnoreCase)) continue;
                    LinkedNames.Split(nm, out var scope, out var local);
                    // A local name the sheet already had comes across with the copy and belongs to
                    // the stash, so it stays. Anything else that is new is removed.
                    if (scope == null || !origNames.Contains(local)) minted.Add(n);
                }
                // If some earlier name could not be read, a name that only looks new may have been
                // there all along. Deleting it could remove a name of the user's, so nothing is
                // deleted.
                if (namesIncomplete && minted.Count > 0)
                {
                    Log.Warn($"Safe Delete: {minted.Count} name(s) Excel minted on the stash copy are left in place - the name list before the copy could not be read in full");
                    minted.Clear();
                }
                var notRemoved = 0;
                foreach (var n in minted)
                {
                    try   { n.Delete(); }
                    catch { notRemoved++; }
                }
                if (notRemoved > 0)
                    Log.Warn($"Safe Delete: {notRemoved} name(s) Excel minted on the stash copy could not be removed and stay in the workbook");

                // The stash sheet's own table names, paired 1:1 with the tables
                // the stash copied.
                s.Tables = new List<(string, string)>();
                var i = 0;
                // The pairing goes by position, so the stash's i-th table is taken as the copy of
                // the live sheet's i-th table. A stash table beyond the original count gets no
                // pair.
                foreach (ListObject t in stash.ListObjects)
                {
                    if (i < origTables.Count) s.Tables.Add((origTables[i], t.Name));
                    i++;
                }

                // The first free number is used. For example, with LanvinoUndo_1 and
                // LanvinoUndo_2 already taken, the stash becomes LanvinoUndo_3.
                int num = 1; while (SheetNamed(wb, "LanvinoUndo_" + num) is not null) num++;
                stash.Name = "LanvinoUndo_" + num;
                // Very hidden keeps the stash out of Excel's own Unhide list.
                stash.Visible = XlSheetVisibility.xlSheetVeryHidden;
                return stash;
            }
            catch (Exception ex) {
                problems.Add($"'{s.Name}': {NameDelete.FirstLine(ex.Message)}");
                // A stash that was found but failed later is removed, so no half-made hidden sheet
                // stays in the workbook.
                if (stash != null) DeleteHidden(stash, "a half-made stash");
                return null;
            }
        }
    }
}
