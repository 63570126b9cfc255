using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // New Sheet and Hide Sheet, each journaled as an undoable edit
    //
    // New Sheet adds an empty worksheet after the active sheet. Hide Sheet sets Visible to xlSheetHidden - hidden but not VeryHidden
    //
    // New Sheet's undo DELETES the sheet, which Excel cannot reverse - so it only ever deletes a sheet that is still exactly as it was left: same sheet object, same name, empty, and referenced by nothing. Anything else is left in place and the note says why. Before the delete the active cell is moved off the sheet (MacroRunner.MoveOffBeforeDelete)

    internal static class SheetManage
    {
        /// <summary>New Sheet: Excel's own Worksheets.Add, placed after the active sheet, which it makes active</summary>
        internal static void NewSheet()
        {
            // The active sheet may be a chart or nothing, so it is read as an object and a failed
            // read leaves it null, which makes Add place the sheet by Excel's own default
            Excel.Application app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }
            object beside = null;
            try { beside = app.ActiveSheet; } catch { }

            Excel.Worksheet added;
            using (var act = ActionHistory.Begin(app, "New Sheet"))
            {
                try
                {
                    act.Attempting();
                    // The name is the one Excel chooses for an empty sheet ("SheetN")
                    added = beside == null
                        ? (Excel.Worksheet)wb.Worksheets.Add()
                        : (Excel.Worksheet)wb.Worksheets.Add(After: beside);
                }
                catch (Exception e)
                {
                    Log.Error("New sheet failed", e);
                    // The add threw, so nothing is journaled and the step closes without an edit
                    act.WroteNothing(false);
                    StatusBarSafe.SetAndLog(app, "cymelor: a sheet could not be added — see the log");
                    return;
                }

                // Journaled only after Add returned, so the edit always holds a real sheet object
                act.Journal(new NewSheetEdit(wb, added, beside));
                StatusBarSafe.SetAndLog(app, "cymelor: '" + added.Name + "' added · Ctrl+Z removes it while it is empty");
            }
        }

        /// <summary>Hide Sheet: Visible = xlSheetHidden</summary>
        internal static void HideSheet()
        {
            Excel.Application app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }
            object sheet = null;
            try { sheet = app.ActiveSheet; } catch { }
            if (sheet == null) { StatusBarSafe.SetAndLog(app, "cymelor: no active sheet"); return; }

            // Refused rather than left up to Excel - hiding the last visible sheet is something Excel itself refuses
            int visible = 0;
            // Counts sheets of every kind, charts included, through late binding; a failed read
            // leaves the count low, which refuses the hide rather than risking it
            try { foreach (object s in wb.Sheets) if (Convert.ToInt32(Prop(s, "Visible"), System.Globalization.CultureInfo.InvariantCulture) == (int)Excel.XlSheetVisibility.xlSheetVisible) visible++; } catch { }
            if (visible <= 1) { StatusBarSafe.SetAndLog(app, "cymelor: cannot hide the last visible sheet"); return; }

            // Read before hiding so the messages and the edit carry the name even if a later read
            // fails
            string name = ""; try { name = Prop(sheet, "Name") as string ?? ""; } catch { }

            // The edit is journaled before the sheet is hidden
            using (var act = ActionHistory.Begin(app, "Hide Sheet"))
            {
                // The edit is journaled before the hide, so if the hide throws,
                // WroteNothing(false) has to cancel the step
                act.Journal(new HideSheetEdit(wb, sheet, name));
                try { act.Attempting(); SetProp(sheet, "Visible", (int)Excel.XlSheetVisibility.xlSheetHidden); }
                catch (Exception e)
                {
                    Log.Error($"Hide sheet failed for '{name}'", e);
                    act.WroteNothing(false);
                    StatusBarSafe.SetAndLog(app, "cymelor: '" + name + "' could not be hidden — see the log");
                    return;
                }
                StatusBarSafe.SetAndLog(app, "cymelor: '" + name + "' hidden · Ctrl+Z unhides it");
            }
        }

        /// <summary>A worksheet with nothing in its cells <b>and</b> nothing drawn on it</summary>
        private static bool IsEmpty(Excel.Worksheet ws)
        {
            // Any COM failure counts as not empty, so the undo keeps the sheet
            try
            {
                // Shapes are checked first: a chart or picture leaves UsedRange at A1, so a sheet
                // that looks empty would still lose a drawing
                if (ws.Shapes.Count > 0) return false;
                Excel.Range used = ws.UsedRange;
                // An untouched sheet reports UsedRange as just A1; any other address means
                // something was written or formatted further out
                if (used.get_Address(false, false, Excel.XlReferenceStyle.xlA1) != "A1") return false;
                // A1 alone may still hold a value, so that single cell is read too
                return ((Excel.Range)used.Cells[1, 1]).Value2 == null;
            }
            catch { return false; }
        }

        /// <summary>Whether anything still references the sheet, as the engine reports it - true wherever that cannot be told, with the reason in <paramref name="why"/></summary>
        private static bool Referenced(Excel.Workbook wb, string name, out string why, out string booksNote)
        {
            why = "could not be checked for references";
            // Worked out before the query, so it is attached to the success note even when the
            // check passes
            booksNote = EngineAsk.UnreadBooksNote(wb, new HashSet<string>(StringComparer.Ordinal));
            try
            {
                using (var reply = EngineAsk.Ask(wb, "sheet_inbound", new { sheet = name }, true))
                {
                    var read = InboundReply.Read(reply.Root);
                    if (read.Is(out var rep) == false)
                    {
                        Log.Info($"New Sheet undo: the reference check on '{name}' could not be read - {read.Why}");
                        // An unreadable reply counts as referenced: only a clear "nothing points
                        // here" allows the delete
                        return true;
                    }
                    if (rep.Ok == false) return true;
                    if (rep.Held == false) { why = "could not be checked for references (the snapshot does not hold it)"; return true; }
                    if (rep.UncheckedCells > 0) { why = $"may be used by {rep.UncheckedCells:N0} formula(s) whose target could not be checked (INDIRECT or OFFSET)"; return true; }
                    if (rep.NamesUnresolved > 0) { why = $"may be used by {rep.NamesUnresolved:N0} defined name(s) that could not be placed"; return true; }
                    // Own-workbook references come first; other open books are looked at only once
                    // this workbook is clear
                    int cells = rep.Cells, names = rep.Names.Count;
                    if (cells > 0 || names > 0) { why = cells > 0 ? $"is used by {cells:N0} formula(s) now" : $"is used by {names:N0} defined name(s) now"; return true; }
                    // Another open workbook whose references could not be read
                    if (rep.OtherBooksUnread.Count > 0) { why = "could not be checked for references in another open workbook (" + rep.OtherBooksUnread[0] + ")"; return true; }
                    // OfType drops null entries, so a malformed book entry can neither block nor
                    // allow the delete on its own
                    var held = rep.OtherBooks.OfType<InboundBook>().Where(b => b.Cells > 0).ToList();
                    if (held.Count > 0) { why = $"is used by {held.Sum(b => b.Cells):N0} formula(s) in {string.Join(", ", held.Select(b => "'" + b.Workbook + "'"))} now"; return true; }
                    var @unchecked = rep.OtherBooks.OfType<InboundBook>().Where(b => b.UncheckedCells > 0).ToList();
                    if (@unchecked.Count > 0) { why = $"may be used by {@unchecked.Sum(b => b.UncheckedCells):N0} formula(s) in {string.Join(", ", @unchecked.Select(b => "'" + b.Workbook + "'"))} whose link into another workbook could not be placed"; return true; }
                    // Reached only when every source, including each other open workbook, reported
                    // zero; this is the only path that returns false
                    why = "";
                    return false;
                }
            }
            catch (Exception e) { Log.Info($"New Sheet undo: the reference check on '{name}' failed - {e.Message}"); return true; }
        }

        /// <summary>This sheet object still answers for its name - it is still part of a workbook</summary>
        private static bool Alive(object sheet)
        {
            // A deleted sheet's COM object throws on Name, so reading it tells whether it still
            // stands
            try { return Prop(sheet, "Name") is string; }
            catch { return false; }
        }

        private static object Prop(object o, string name) => o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);
        private static void SetProp(object o, string name, object value) => o.GetType().InvokeMember(name, System.Reflection.BindingFlags.SetProperty, null, o, new[] { value });

        /// <summary>The sheet's name, or null once it is gone</summary>
        private static string SheetName(Excel.Worksheet ws)
        {
            try { return ((Excel.Worksheet)ws).Name; }
            catch { return null; }
        }

        // ===================== the edits =====================

        /// <summary>New Sheet, reversed: remove the sheet iff it is untouched, else leave it and say so</summary>
        private sealed class NewSheetEdit : IAction
        {
            private readonly Excel.Workbook _wb;
            /// <summary>
            /// A sheet that is gone is set to null here, so no later undo or redo touches the dead
            /// COM object
            /// </summary>
            private Excel.Worksheet _ws;          // null once removed (or gone) - a redo after that adds a fresh sheet rather than trusting the dead object
            private string _name;                 // the name Excel gave it / was given
            private readonly object _after;       // the sheet it was added after, null when there was none - kept for redo's position

            internal NewSheetEdit(Excel.Workbook wb, Excel.Worksheet ws, object after)
            {
                _wb = wb;
                _ws = ws;
                _name = SheetManage.SheetName(ws) ?? "";
                _after = after;
                // Worked out once, at creation, so the label stays readable after the workbook is
                // renamed or closed
                Where = ActionScope.NameOf(wb, "workbook");
            }

            public string Label => "New Sheet";
            public string Where { get; }

            /// <summary>
            /// Returns false for every sheet, so this edit is never matched to a worksheet
            /// </summary>
            public bool OnSheet(string wbName, string wsName) => false;
            public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

            public ActionResult Undo(Excel.Application app, out string note)
            {
                note = "";

                // The sheet must still be ours. Already gone is the desired state; renamed means the name no longer identifies what was added
                string have; if (_ws == null || (have = SheetManage.SheetName(_ws)) == null) { note = "sheet '" + _name + "' is gone already"; _ws = null; return ActionResult.Skip; }
                // The stored name is moved to the new name so later notes and a redo use what the
                // user now sees
                if (string.Equals(have, _name, StringComparison.Ordinal) == false) { note = "'" + _name + "' was renamed '" + have + "' since it was added — not deleting it"; _name = have; return ActionResult.Skip; }

                // Existing content, or anything still depending on the sheet, is left exactly as it is - deleting it would discard data
                if (SheetManage.IsEmpty(_ws) == false) { note = "'" + _name + "' has content now — not deleting it"; return ActionResult.Skip; }
                // Checked last because it asks the engine, which costs the most of all the checks
                if (SheetManage.Referenced(_wb, _name, out string why, out string booksNote)) { note = "'" + _name + "' " + why + " — not deleting it"; return ActionResult.Skip; }

                // Kept quiet while MoveOffBeforeDelete and the delete run; the leftover flags are
                // those ExcelQuiet expects
                using (new ExcelQuiet(app, false, true, false, false, "New Sheet undo", false))
                {
                    // Moves the active cell off the sheet first, so the delete does not leave the
                    // selection on a sheet that is gone
                    MacroRunner.MoveOffBeforeDelete(_wb, new[] { _name });
                    try { ((Excel.Worksheet)_ws).Delete(); }
                    catch (Exception e) { Log.Error($"New Sheet undo: could not delete '{_name}'", e); note = "'" + _name + "' could not be deleted — see the log"; return ActionResult.Failed; }

                    // Delete can come back without error and leave the sheet, for example when
                    // Excel's confirmation is turned down, so whether it is gone is checked again
                    if (SheetManage.SheetName(_ws) != null) { note = "Excel did not delete '" + _name + "'"; return ActionResult.Failed; }
                    _ws = null;
                    note = "'" + _name + "' removed" + booksNote;
                    return ActionResult.Done;
                }
            }

            public ActionResult Redo(Excel.Application app, out string note)
            {
                note = "";
                // Still there - nothing to add
                if (_ws != null && SheetManage.SheetName(_ws) is string have) { note = "'" + have + "' already exists"; return ActionResult.Skip; }

                try
                {
                    // After the sheet it first followed while that still stands, else after the last sheet
                    object target = _wb.Sheets[_wb.Sheets.Count];
                    if (_after != null && SheetManage.Alive(_after)) target = _after;
                    var added = (Excel.Worksheet)_wb.Worksheets.Add(After: target);
                    // When renaming fails the sheet keeps Excel's default name, and _name takes
                    // that default a few lines below
                    try { ((Excel.Worksheet)added).Name = _name; }   // a name taken elsewhere in the workbook leaves Excel's default
                    catch (Exception e) { Log.Warn($"New Sheet redo: the sheet could not be named '{_name}' and keeps Excel's default ({e.Message})"); }
                    _ws = added;
                    // The name read back is stored so the next undo compares against what Excel
                    // actually holds
                    _name = SheetManage.SheetName(added) ?? _name;
                    note = "'" + _name + "' re-added";
                    return ActionResult.Done;
                }
                catch (Exception e) { Log.Error("New Sheet redo failed", e); note = "the sheet could not be re-added — see the log"; return ActionResult.Failed; }
            }
        }

        /// <summary>Hide Sheet, reversed: set it visible again</summary>
        private sealed class HideSheetEdit : IAction
        {
            private readonly Excel.Workbook _wb;
            private readonly object _sheet;
            private string _name;

            internal HideSheetEdit(Excel.Workbook wb, object sheet, string name)
            {
                _wb = wb; _sheet = sheet; _name = name;
                Where = ActionScope.NameOf(wb, "workbook");
            }

            public string Label => "Hide Sheet";
            public string Where { get; }

            public bool OnSheet(string wbName, string wsName) => false;
            public bool Resolve(out string why)
            {
                // The workbook and the sheet itself, read now - either gone means the edit cannot be reached
                try
                {
                    // Reading Name throws once the workbook is closed; the value itself is thrown
                    // away
                    _ = _wb.Name;
                    // Brings _name up to date with any rename made since the hide, so the undo
                    // notes use the current name
                    _name = SheetManage.Prop(_sheet, "Name") as string ?? _name;
                    why = ""; return true;
                }
                catch { why = "the workbook is closed or '" + _name + "' was deleted"; return false; }
            }

            public ActionResult Undo(Excel.Application app, out string note)
            {
                note = "";
                // The sheet is late-bound, so a chart sheet undoes just as a worksheet does
                try { SheetManage.SetProp(_sheet, "Visible", (int)Excel.XlSheetVisibility.xlSheetVisible); note = "'" + _name + "' unhidden"; return ActionResult.Done; }
                catch (Exception e) { Log.Error($"Hide Sheet undo failed for '{_name}'", e); note = "'" + _name + "' could not be unhidden — see the log"; return ActionResult.Failed; }
            }

            public ActionResult Redo(Excel.Application app, out string note)
            {
                note = "";
                try { SheetManage.SetProp(_sheet, "Visible", (int)Excel.XlSheetVisibility.xlSheetHidden); note = "'" + _name + "' hidden"; return ActionResult.Done; }
                catch (Exception e) { Log.Error($"Hide Sheet redo failed for '{_name}'", e); note = "'" + _name + "' could not be re-hidden — see the log"; return ActionResult.Failed; }
            }
        }
    }
}
