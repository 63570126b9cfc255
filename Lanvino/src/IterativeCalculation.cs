using System;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    // The iterative calculation command: flips Excel's Application.Iteration, a setting shared by
    // every open workbook, as one undoable step that puts back exactly what was there.
    internal static class IterativeCalculation
    {
        // Counts setter attempts across the process and is never reset; it numbers the points
        // at which a fault may be injected.
        private static int _seamCalls;

        // Flips the setting as a single undo entry.
        internal static void Toggle()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            if (app.Workbooks.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: iterative calculation needs an open workbook");
                return;
            }
            // The current value is captured before the transaction opens, so the undo entry
            // restores what was there and not the opposite of the new state.
            var before = new IterationEdit(app.Iteration);
            using (var tx = ActionHistory.Begin(app, "Iterative Calculation"))
            {
                // The undo entry is journalled before the setter runs, so a failure part-way
                // through still leaves a way back.
                tx.Journal(before);
                IterationEdit.Set(app, !before.Before, out string note, tx);
                StatusBarSafe.SetAndLog(app, "cymelor: " + note);
            }
        }

        internal static bool IsOn()
        {
            try { return ((Excel.Application)ExcelDnaUtil.Application).Iteration; }
            catch { return false; }
        }

        // One journalled change to Excel's calculation iteration flag: setting it, or
        // restoring what it was, with no workbook to put anything back into.
        private sealed class IterationEdit : IAction
        {
            private readonly bool _before;
            internal IterationEdit(bool before) => _before = before;
            public string Label => _before ? "Disable Iterative Calculation" : "Enable Iterative Calculation";
            public string Where => "Excel application (all open workbooks)";
            public bool OnSheet(string wbName, string wsName) => false;
            public bool Resolve(out string why) { why = ""; return true; }
            public ActionResult Undo(Excel.Application app, out string note) => Set(app, _before, out note);
            public ActionResult Redo(Excel.Application app, out string note) => Set(app, !_before, out note);

            // The setting as it was before the change.
            internal bool Before => _before;

            internal static ActionResult Set(Excel.Application app, bool on, out string note, WriteTx attempting = null)
            {
                // Fault points are numbered only for the first attempt inside a transaction; undo
                // and redo pass no transaction and never inject faults.
                int call = attempting != null ? ++_seamCalls : 0;
                try
                {
                    if (call > 0) ActionHistory.MaybeFault("Iterative Calculation before setter", call);
                    // When the flag already holds the requested value, the step is skipped, so
                    // caches are not marked stale and no recalculation is started.
                    if (app.Iteration == on) { note = "iterative calculation already has the requested state"; return ActionResult.Skip; }
                    if (app.Workbooks.Count == 0) { note = "open a workbook to retry iterative calculation; undo retained"; return ActionResult.Failed; }
                    // Changing the setting recalculates the open workbooks, so cached snapshots
                    // are marked stale first.
                    SnapshotBuilder.Instance.MarkAllDirty();
                    // Caches are invalidated before the setter because the recalculation it starts
                    // can run before control returns.
                    ExplorerSession.InvalidateWorkbook(ExplorerSession.Current.Workbook, false);
                    attempting?.Attempting();
                    app.Iteration = on;
                    if (call > 0) ActionHistory.MaybeFault("Iterative Calculation after setter", call);
                    // The value is read back, since the setter may return normally without the
                    // change taking hold.
                    if (app.Iteration != on) { note = "Excel did not retain iterative calculation; retry retained"; return ActionResult.Failed; }
                    note = "iterative calculation " + (on ? "on" : "off") + " for all open workbooks";
                    return ActionResult.Done;
                }
                catch (Exception ex)
                {
                    note = "iterative calculation could not be changed; retry retained: " + ex.Message;
                    Log.Error("Iterative calculation could not be changed", ex);
                    return ActionResult.Failed;
                }
            }
        }
    }
}
