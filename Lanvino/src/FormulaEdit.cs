/*
 * Writes a formula into one cell as a single undoable action. Apply resolves the sheet and anchor,
 * captures the prior formula for undo, then writes through FormulaAccessor inside an ActionHistory
 * transaction. It reports the outcome on the status bar and retraces only after a successful
 * write.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The in-place FORMULA edit verb: the anchor's formula is written through FormulaAccessor.
    // No state lives here.
    internal static class FormulaEdit
    {
        // Resolve the anchor, capture a CellEdit (formulas only), write through FormulaAccessor.
        internal static void Apply(string sheet, string a1, string formula, string direction)
        {
            var app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // A blank or whitespace-only formula returns silently, before any sheet lookup or
            // status message.
            if (string.IsNullOrEmpty(sheet) || string.IsNullOrEmpty(a1) || string.IsNullOrWhiteSpace(formula)) return;
            Excel.Worksheet ws = Evaluator.FindSheet(app, sheet);
            var wbOfCapture = ws?.Parent as Excel.Workbook;
            if (ws is null || wbOfCapture is null) { StatusBarSafe.SetAndLog(app, $"cymelor: sheet '{sheet}' not found — nothing was changed"); return; }
            Excel.Range anchor;
            // For a multi-cell address, only its top-left cell is edited.
            try { anchor = (Excel.Range)ws.Range[a1].Cells[1, 1]; }
            catch { StatusBarSafe.SetAndLog(app, $"cymelor: '{a1}' could not be resolved — nothing was changed"); return; }
            // Only a Refused outcome stops the edit; a null capture proceeds without an undo
            // journal, and the status line then omits the Ctrl+Z hint.
            if (CellEdit.TryCapture(wbOfCapture, ws, anchor, EditKind.Formulas, "Edit Formula", out var edit, out string why) == CaptureOutcome.Refused)
            { StatusBarSafe.SetAndLog(app, $"cymelor: edit refused — {why}"); return; }
            using (var tx = ActionHistory.Begin(app, "Edit Formula"))
            {
                if (edit is not null) tx.Journal(edit);
                try
                {
                    tx.Attempting();
                    FormulaAccessor.Write(anchor, formula);
                }
                catch (Exception ex)
                {
                    Log.Error($"Edit formula {sheet}!{a1} rejected by Excel", ex);
                    tx.WroteNothing();
                    StatusBarSafe.SetAndLog(app, $"cymelor: formula not changed — {Protection.Classify(ws, SheetPermission.Contents, ex, anchor).Text}");
                    return;
                }
                string target = "";
                // The workbook prefix appears only when the edited workbook is not the active one;
                // if that check throws, the prefix is always added.
                try { if (((Excel.Application)app).ActiveWorkbook is Excel.Workbook abw && !ReferenceEquals(abw, wbOfCapture)) target = "[" + wbOfCapture.Name + "]"; }
                catch { target = "[" + ActionScope.NameOf(wbOfCapture, "workbook") + "]"; }
                StatusBarSafe.SetAndLog(app, $"cymelor: {target}{ws.Name}!{anchor.get_Address(false, false, Excel.XlReferenceStyle.xlA1)} formula updated{((edit is not null) ? " · Ctrl+Z undoes it" : "")}");
                // Reached only after a successful write, still inside the transaction.
                Commands.Retrace(direction);
            }
        }
    }
}
