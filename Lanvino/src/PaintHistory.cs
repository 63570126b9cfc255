/*
 * Turns each sheet paint into an undoable step for ActionHistory. Record and Entry both build a
 * PaintOp holding the workbook, sheet, feature, layers and paint record; Record files it at once,
 * while Entry returns it so the caller decides where it goes. Undo clears the sheet through
 * Painting, and Redo clears it and then repaints from the stored layers. Forget drops a sheet's
 * paint steps, including composites whose paint parts have all left the sheet.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

static class PaintHistory
{
    internal static void Record(Workbook wb, Worksheet ws, string feature, List<Painting.Layer> layers,
        string summary, Painting.PaintRecord record)
    {
        // The location label is read now, while the COM objects still answer; if that read throws,
        // the feature name is used instead.
        string where;
        try { where = $"{wb.Name} / {ws.Name}"; }
        catch { where = feature; } // both closed already - the colours stay, and the undo reports it
        IAction op = new PaintOp(wb, ws, feature, layers, summary, where, record);
        ActionHistory.Record(op);
    }

    /// <summary>
    /// Builds the same step as Record but leaves it unfiled.
    /// </summary>
    internal static IAction Entry(Workbook wb, Worksheet ws, string feature, List<Painting.Layer> layers,
        string summary, Painting.PaintRecord record)
    {
        string where;
        try { where = $"{wb.Name} / {ws.Name}"; }
        catch { where = feature; }
        return new PaintOp(wb, ws, feature, layers, summary, where, record);
    }

    internal static void Arm(Application app)
    {
        ActionHistory.Arm(app, false, false);
    }

    internal static void Forget(Workbook wb, Worksheet ws)
    {
        // A composite step goes only when every member's colours are gone - one whose sheets differ is
        // still genuinely on some of them
        ActionHistory.Forget(wb, ws, a => a is PaintOp
            || (a is CompositeAction c && c.Count > 0 && c.Parts.All(p => p is PaintOp q && !q.StillOnSheet())));
    }

    sealed class PaintOp : IAction, IKeepsNativeUndo, ISnapshotReach
    {
        /// <summary>
        /// This step reports no sheets beyond its own, so the list is empty.
        /// </summary>
        public IReadOnlyList<Worksheet> ReachedSheets => Array.Empty<Worksheet>();
        public bool LastStepKeptNativeUndo { get; private set; }

        public PaintOp(Workbook wb, Worksheet ws, string feature, List<Painting.Layer> layers,
            string summary, string where, Painting.PaintRecord record)
        {
            Wb = wb;
            Ws = ws;
            Feature = feature;
            Layers = layers;
            Summary = summary;
            Where = where;
            Record = record;
        }

        Workbook Wb { get; }
        Worksheet Ws { get; }
        string Feature { get; }
        List<Painting.Layer> Layers { get; }
        string Summary { get; }
        Painting.PaintRecord Record { get; }

        public string Label => Feature;
        public string Where { get; }

        public bool Resolve(out string why)
        {
            try
            {
                _ = Wb.Name;
                _ = Ws.Name; // a COM object the user has closed throws on the first touch
                why = "";
                return true;
            }
            catch
            {
                why = "the workbook is closed or the sheet was deleted";
                return false;
            }
        }

        public bool OnSheet(string wbName, string wsName)
        {
            return Wb.Name == wbName && Ws.Name == wsName;
        }

        public bool StillOnSheet()
        {
            // True only while the sheet still carries this step's feature; any COM error counts as
            // gone.
            try { return Painting.FeatureOn(Wb, Ws) == Feature; }
            catch { return false; }
        }

        public ActionResult Undo(Application app, out string note)
        {
            note = "";
            LastStepKeptNativeUndo = false;
            // The serials and the rule count are taken before clearing, so the step can tell
            // afterwards whether Excel's own undo survived.
            var hide0 = Painting.HideNativeUndoSerial;
            var paint0 = Painting.PaintNativeUndoSerial;
            var rules0 = RuleCount();
            // Skips only when a different feature now paints the sheet; an unpainted sheet falls
            // through, and ClearSheet then reports Nothing.
            if (!StillOnSheet() && Painting.FeatureOn(Wb, Ws) != null)
            {
                // Another painter took over this sheet
                note = "no longer painted";
                return ActionResult.Skip;
            }
            var cleared = Painting.ClearSheet(app, Wb, Ws, out var label, out var result);
            if (cleared == Painting.ClearResult.Failed)
            {
                note = "the colours are still there - " + result;
                return ActionResult.Failed;
            }
            if (cleared == Painting.ClearResult.Nothing)
            {
                note = "no longer painted";
                return ActionResult.Skip;
            }
            var rules1 = RuleCount();
            // True only if neither serial moved and both counts were readable without dropping.
            // For example, 3 rules before and 3 after gives true, while 3 before and 2 after gives
            // false.
            LastStepKeptNativeUndo = Painting.HideNativeUndoSerial == hide0 && Painting.PaintNativeUndoSerial == paint0
                && rules0 >= 0 && rules1 >= 0 && rules1 >= rules0;
            return ActionResult.Done;
        }

        int RuleCount()
        {
            // A count of -1 means it could not be read, and any -1 makes Undo report the native
            // undo as lost.
            try { return Ws.Cells.FormatConditions.Count; }
            catch { return -1; }
        }

        public ActionResult Redo(Application app, out string note)
        {
            note = "";
            LastStepKeptNativeUndo = false;
            // Clears whatever paint is there, even another feature's, so the repaint starts from a
            // bare sheet; only Failed stops it.
            if (Painting.ClearSheet(app, Wb, Ws, out _) == Painting.ClearResult.Failed)
            {
                note = "another paint on that sheet would not restore";
                return ActionResult.Failed;
            }
            Painting.PaintSheet(app, Wb, Ws, Feature, Layers, Summary, false, false, null, Record);
            // Success is read back from the sheet rather than taken from PaintSheet, whose
            // problems go to the log.
            if (Painting.FeatureOn(Wb, Ws) != Feature)
            {
                note = "see the log";
                return ActionResult.Failed;
            }
            return ActionResult.Done;
        }
    }
}
