using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The argument shapes the module's named events carry, where Excel hands over parts:
    // a sheet and its range, a workbook and its flags, a workbook and its window.
    internal sealed class SheetEvent
    {
        /// <summary>
        /// Sheet is left untyped because Excel hands Sh over as a plain object.
        /// </summary>
        internal SheetEvent(object sheet, Range target)
        {
            Sheet = sheet;
            Target = target;
        }

        // Excel's Sh and Target.
        internal object Sheet { get; }
        internal Range Target { get; }
    }

    // WorkbookClosing's shape - Excel's BeforeClose workbook and its Cancel flag, writable.
    internal sealed class CloseEvent
    {
        /// <summary>
        /// A field with a setter, so a handler can set Cancel and the caller can read it back
        /// afterwards.
        /// </summary>
        internal bool Cancel;

        internal CloseEvent(Workbook book, bool cancel)
        {
            Book = book;
            Cancel = cancel;
        }

        internal Workbook Book { get; }
    }

    // WorkbookSaved's shape - Excel's workbook and its Success flag.
    internal sealed class SaveEvent
    {
        internal SaveEvent(Workbook book, bool success)
        {
            Book = book;
            Success = success;
        }

        internal Workbook Book { get; }
        internal bool Success { get; }
    }

    // WindowActivate's shape - Excel's workbook and its window.
    internal sealed class WindowEvent
    {
        internal WindowEvent(Workbook book, Window window)
        {
            Book = book;
            Window = window;
        }

        internal Workbook Book { get; }
        internal Window Window { get; }
    }
}
