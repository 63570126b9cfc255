using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using ExcelDnaUtil = ExcelDna.Integration.ExcelDnaUtil;

namespace Lanvino;

/// <summary>
/// The two quick-alignment cycles: <see cref="Step"/> steps the selection through left, centred and right alignment
/// (across) or through top, middle and bottom (up or down), from the active cell's current alignment onward. Excel's own
/// align button runs first when no selected cell is hidden by a filter; every area that doesn't read back the target
/// afterwards is written directly. Filtered-out cells are left as they are. One undo step either way.
/// </summary>
internal static class AlignCycle
{
    // Excel's XlHAlign/XlVAlign constants; centred and middle share -4108. General and centre across selection are only
    // read as a starting point, never written.
    private const int Left = -4131, Centre = -4108, Right = -4152, Top = -4160, Middle = -4108, Bottom = -4107,
                      General = 1, CentreAcross = 7;

    /// <summary>Steps the selection's alignment from the active cell's current one to the next in the cycle - left,
    /// centred, right (or top, middle, bottom), then round again - reporting the outcome on the status bar.</summary>
    internal static void Step(bool across, int step)
    {
        // step: +1 forward, -1 backward.
        var app = (Application)ExcelDnaUtil.Application;
        var action = across ? "Align across" : "Align up or down";
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb) { StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet"); return; }
        if (app.Selection is not Range prior) { StatusBarSafe.SetAndLog(app, "cymelor: select the cells to align"); return; }
        // Work holds only the visible cells of the selection, and hidden counts the ones left out;
        // the write and the capture both use work.
        var work = FilterView.Visible(app, ws, prior, out var hidden, out var sorted);
        if (work is null) { StatusBarSafe.SetAndLog(app, "cymelor: alignment not changed - every selected cell is hidden by a filter."); return; }
        var order = across ? new[] { Left, Centre, Right } : new[] { Top, Middle, Bottom };
        var buttons = across ? new[] { "AlignLeft", "AlignCenter", "AlignRight" } : new[] { "AlignTopExcel", "AlignMiddleExcel", "AlignBottomExcel" };
        // The added order.Length keeps a step of -1 from going negative, so stepping back from
        // left (index 0) gives (0-1+3)%3, which is right.
        var next = (Array.IndexOf(order, across ? StartAcross(app.ActiveCell) : StartDown(app.ActiveCell)) + step + order.Length) % order.Length;
        var to = order[next];
        // The capture must happen before anything is written, so the journal holds the alignment
        // as it was.
        var capture = CellEdit.TryCapture(wb, ws, work, EditKind.Styles, action, out var edit, out var editWhy, null, CellEdit.DirectFormats.Alignment);
        if (capture != CaptureOutcome.Captured) Log.Info($"{action}: the alignment was not captured ({capture}{(editWhy is null ? "" : ": " + editWhy)}) - the write runs unjournalled");
        // The undo step is opened before the button runs, so Excel's command and the direct writes
        // fall into one undo step.
        using var t = ActionHistory.Begin(app, action);
        if (capture == CaptureOutcome.Captured && edit is not null) t.Journal(edit);
        var areas = 0; var direct = 0; Range? lastDirect = null;
        Exception? partial = null;
        // Excel's own button runs only when no selected cell is hidden by a filter; whatever doesn't read back the target
        // afterwards is written directly.
        var done = false;
        // Excel's button would also act on filtered-out cells, so it runs only when nothing in the
        // selection is hidden.
        if (hidden == 0)
        {
            try { t.Attempting(); ComMso.Execute(app, buttons[next]); done = true; }
            catch (Exception ex) { Log.Info($"{action}: Excel's {buttons[next]} refused ({ex.GetType().Name}: {ex.Message}) - writing the alignment directly"); }
        }
        try
        {
            foreach (Range area in work.Areas)
            {
                // An area that already reads the target after the button is counted but not
                // written again.
                if (done && Reads(area, across, to)) { areas++; continue; }
                lastDirect = area; t.Attempting();
                if (across) area.HorizontalAlignment = to; else area.VerticalAlignment = to;
                areas++; direct++;
            }
        }
        catch (Exception ex) { partial = ex; Log.Error($"{action} could not be fully applied", ex); }
        // No area changed, so the transaction records nothing and the status bar shows the
        // classified reason instead.
        if (areas == 0) { t.WroteNothing(false); StatusBarSafe.SetAndLog(app, "cymelor: alignment not changed - " + Protection.Classify(ws, SheetPermission.FormatCells, partial, lastDirect).Text); return; }
        if (hidden > 0) Log.Info($"{action}: {FilterView.Clause(hidden, sorted)}");
        var tail = partial is null ? $"cymelor: {Word(across, to)}." : $"cymelor: alignment partly applied; the rest {Protection.Classify(ws, SheetPermission.FormatCells, partial, lastDirect).Text}.";
        Log.Info($"{action}: {Word(across, to)}, {areas} area(s), {direct} written directly, {(done ? "after Excel's " + buttons[next] : "Excel's button not run")}, {hidden} filtered cell(s) left");
        StatusBarSafe.SetWithTail(app, tail, t.UndoClause(" · Ctrl+Z undoes it"));
    }

    // Whether every cell of `area` reads back `want`; a mixed or unreadable area reads false.
    private static bool Reads(Range area, bool across, int want)
    {
        // A mixed area reads back as null, so it fails the comparison and is written directly.
        try { object a = across ? area.HorizontalAlignment : area.VerticalAlignment; return a is not null && a is not DBNull && Convert.ToInt32(a, CultureInfo.InvariantCulture) == want; }
        catch (Exception ex) { Log.Info($"Align: an area's alignment could not be read back ({ex.GetType().Name}) - writing it directly"); return false; }
    }

    // The cycle position of the active cell's horizontal alignment: left, centred and right as they are, centre across
    // selection as centred, General by the cell's value (numbers right, booleans centred, anything else left), any other
    // alignment as left. An unreadable alignment counts as General.
    private static int StartAcross(Range cell)
    {
        var h = General;
        try { h = Convert.ToInt32(cell.HorizontalAlignment, CultureInfo.InvariantCulture); }
        catch (Exception ex) { Log.Info($"Align across: the active cell's alignment could not be read ({ex.GetType().Name}) - starting as General"); }
        // Centre and Middle share -4108, so this test against Centre also covers Middle.
        if (h is Left or Right or Centre) return h;
        if (h == CentreAcross) return Centre;
        if (h != General) return Left;
        // A boxed number or a boolean takes the starting point that General alignment would
        // display; text, empty cells and errors count as left.
        try { var v = cell.Value2; return v is double ? Right : v is bool or int ? Centre : Left; }
        catch (Exception ex) { Log.Info($"Align across: the active cell could not be read ({ex.GetType().Name}) - starting from left"); return Left; }
    }

    // The cycle position of the active cell's vertical alignment: top and middle as they are, anything else as bottom.
    private static int StartDown(Range cell)
    {
        var v = Bottom;
        try { v = Convert.ToInt32(cell.VerticalAlignment, CultureInfo.InvariantCulture); }
        catch (Exception ex) { Log.Info($"Align up or down: the active cell's alignment could not be read ({ex.GetType().Name}) - starting from bottom"); }
        // Because Middle equals Centre, a vertical value of -4108 is kept as middle.
        return v is Top or Middle ? v : Bottom;
    }

    private static string Word(bool across, int to) => across
        ? (to == Left ? "aligned left" : to == Centre ? "centred" : "aligned right")
        : (to == Top ? "aligned top" : to == Middle ? "aligned middle" : "aligned bottom");
}
