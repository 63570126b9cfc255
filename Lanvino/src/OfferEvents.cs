using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// One feature's Excel events, filed at the shared order.
/// Selection / edit / switch are runs in EventOrder, one per event - no feature owns a chain.
/// <param name="label">This feature's own name, in its log lines.</param>
/// <param name="selection">Run for the selection-moved event.</param>
/// <param name="change">Run for the cell-edited event.</param>
/// <param name="switched">Run on each event that can leave an edit box typed but not entered.</param>
internal sealed class OfferEvents(string label,
    Action<object, Range> selection, Action<object, Range> change, Action switched)
{
    /// <summary>True while these events are attached.</summary>
    internal bool Attached => ExcelEvents.Has(label);

    /// Ask for the events - safe to call more than once.
    /// <param name="app">Kept for call sites; the events are filed with the shared gateway.</param>
    internal void Attach(Application app)
    {
        // A second attach would file each handler again under the same label, and every event
        // would then run the feature twice.
        if (Attached) return;   // never attached twice
        try
        {
            // The gateway's events hand over the sheet and target, which are passed straight into
            // the feature's own handlers.
            ExcelEvents.SheetSelectionChange.Add(EventOrder.Offer, label, e => selection(e.Sheet, e.Target));
            ExcelEvents.SheetChange.Add(EventOrder.Offer, label, e => change(e.Sheet, e.Target));
            // Every way out of the sheet the user could be standing on: another sheet - switching between workbooks
            // activates a sheet too - the workbook going away, and the Excel window losing the focus.
            ExcelEvents.SheetActivate.Add(EventOrder.Offer, label, _ => switched());
            ExcelEvents.SheetDeactivate.Add(EventOrder.Offer, label, _ => switched());
            ExcelEvents.WorkbookDeactivate.Add(EventOrder.Offer, label, _ => switched());
            ExcelEvents.WindowDeactivate.Add(EventOrder.Offer, label, _ => switched());
            // And the last way out of all: the workbook closing before its sheet ever deactivated, so a box typed
            // before the close settles against its own workbook while that workbook still exists.
            ExcelEvents.WorkbookBeforeClose.Add(EventOrder.Offer, label, _ => switched());
        }
        catch (Exception ex)
        {
            // A partial attach leaves some events live and others missing, so the feature is
            // switched off entirely rather than run half-wired.
            Log.Error($"{label}: Excel's events could not be attached - it stays off this session", ex);
            // Removal goes by label, so it takes away whichever of the adds above did succeed
            // before the throw.
            Detach(app);   // keep none of it
        }
    }

    /// Stand down - whatever is still there is taken away. Note this does NOT settle the pipeline: a feature that cares must flush first.
    internal void Detach(Application app) => ExcelEvents.Remove(label);
}
