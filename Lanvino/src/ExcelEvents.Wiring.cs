/*
 * Connects each of the add-in's Excel application events to the COM event of the same name and
 * forwards Excel's arguments into it. The static constructor first builds every sink through Sink,
 * passing its name, a pair of lambdas that add and remove a COM delegate on the Application, and a
 * selector that picks the sheet or book out of the event arguments. Only after that does it create
 * the COM delegates, and each one wraps Excel's arguments in the sink's event type and calls
 * Raise. Because attach and detach use the same delegate field, detaching removes the right
 * handler only if that field is left unchanged between the two calls.
 */
#nullable disable
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The wiring: each sink's attach adds its COM wrapper to the Application's event, its detach
    // takes it off again, and the wrapper raises the sink with Excel's own arguments.
    internal static partial class ExcelEvents
    {
        /// <summary>
        /// Runs once, before any use of ExcelEvents, so every sink and delegate is in place before
        /// any attach lambda can run.
        /// </summary>
        static ExcelEvents()
        {
            SheetChange = Sink<SheetEvent>("SheetChange",
                app => Events(app).SheetChange += ComChange, app => Events(app).SheetChange -= ComChange,
                e => e.Sheet, "the edit's undo record and any offer it would have made");
            // Reading ranges can move the selection; such a move is the add-in's own, not the user's.
            SheetSelectionChange = Sink<SheetEvent>("SheetSelectionChange",
                app => Events(app).SheetSelectionChange += ComSelection, app => Events(app).SheetSelectionChange -= ComSelection,
                e => e.Sheet, "the follow of the selection and any offer it would have ended", skip: OwnRead);
            // The sheet argument is both the event value and the key it is looked up by.
            SheetCalculate = Sink<object>("SheetCalculate",
                app => Events(app).SheetCalculate += ComCalculate, app => Events(app).SheetCalculate -= ComCalculate,
                sh => sh, "nothing more");
            // AfterCalculate has no sender, so its key is null and it is raised with NoArgs.
            AfterCalculate = Sink<object>("AfterCalculate",
                app => Events(app).AfterCalculate += ComAfterCalculate, app => Events(app).AfterCalculate -= ComAfterCalculate,
                _ => null, "the trace views' refresh after the recalculation");
            SheetActivate = Sink<object>("SheetActivate",
                app => Events(app).SheetActivate += ComSheetActivate, app => Events(app).SheetActivate -= ComSheetActivate,
                sh => sh, "the views' and offers' move to the sheet");
            SheetDeactivate = Sink<object>("SheetDeactivate",
                app => Events(app).SheetDeactivate += ComSheetDeactivate, app => Events(app).SheetDeactivate -= ComSheetDeactivate,
                sh => sh, "the end of any offer on the sheet");
            WorkbookActivate = Sink<Excel.Workbook>("WorkbookActivate",
                app => Events(app).WorkbookActivate += ComBookActivate, app => Events(app).WorkbookActivate -= ComBookActivate,
                wb => wb, "the views' and offers' move to the book");
            WorkbookDeactivate = Sink<Excel.Workbook>("WorkbookDeactivate",
                app => Events(app).WorkbookDeactivate += ComBookDeactivate, app => Events(app).WorkbookDeactivate -= ComBookDeactivate,
                wb => wb, "the end of any offer in the book");
            WindowDeactivate = Sink<WindowEvent>("WindowDeactivate",
                app => Events(app).WindowDeactivate += ComWindowDeactivate, app => Events(app).WindowDeactivate -= ComWindowDeactivate,
                e => e.Book, "the end of any offer in the window");
            // BeforeClose and AfterSave are the only two sinks created with leavesData set.
            WorkbookBeforeClose = Sink<CloseEvent>("WorkbookBeforeClose",
                app => Events(app).WorkbookBeforeClose += ComBeforeClose, app => Events(app).WorkbookBeforeClose -= ComBeforeClose,
                e => e.Book, "Safe Delete's restore before the close and the book's cleanup", leavesData: true);
            WorkbookAfterSave = Sink<SaveEvent>("WorkbookAfterSave",
                app => Events(app).WorkbookAfterSave += ComAfterSave, app => Events(app).WorkbookAfterSave -= ComAfterSave,
                e => e.Book, "the paint, stash and name updates a save makes", leavesData: true);
            NewWorkbook = Sink<Excel.Workbook>("NewWorkbook",
                app => Events(app).NewWorkbook += ComNewWorkbook, app => Events(app).NewWorkbook -= ComNewWorkbook,
                wb => wb, "the new book's sheet list");

            // The attach lambdas above read these fields when they run, not when they are created,
            // so setting them after the sinks is enough.
            ComChange = (sh, target) => SheetChange.Raise(new SheetEvent(sh, target));
            ComSelection = (sh, target) => SheetSelectionChange.Raise(new SheetEvent(sh, target));
            ComCalculate = sh => SheetCalculate.Raise(sh);
            ComAfterCalculate = () => AfterCalculate.Raise(NoArgs);
            ComSheetActivate = sh => SheetActivate.Raise(sh);
            ComSheetDeactivate = sh => SheetDeactivate.Raise(sh);
            ComBookActivate = wb => WorkbookActivate.Raise(wb);
            ComBookDeactivate = wb => WorkbookDeactivate.Raise(wb);
            ComWindowDeactivate = (wb, wn) => WindowDeactivate.Raise(new WindowEvent(wb, wn));
            ComAfterSave = (wb, success) => WorkbookAfterSave.Raise(new SaveEvent(wb, success));
            ComNewWorkbook = wb => NewWorkbook.Raise(wb);
            // A handler's Cancel goes back to Excel.
            ComBeforeClose = (Excel.Workbook wb, ref bool cancel) =>
            {
                // Excel's current cancel value goes into the event, so handlers can see a cancel
                // already set before this one ran.
                var e = new CloseEvent(wb, cancel);
                WorkbookBeforeClose.Raise(e);
                // The value is written back only after every handler has run, so the last value
                // left in Cancel is the one that wins.
                cancel = e.Cancel;
            };
        }

        /// <summary>
        /// The interop exposes the application's events on AppEvents_Event, and this cast is how
        /// the attach lambdas reach them.
        /// </summary>
        private static Excel.AppEvents_Event Events(Excel.Application app) => (Excel.AppEvents_Event)app;

        /// <summary>
        /// The arguments are ignored, and a missing IsOwnRead reads as false, so with no callback
        /// set no selection change is skipped.
        /// </summary>
        private static bool OwnRead(object args) => IsOwnRead?.Invoke() == true;
    }
}
