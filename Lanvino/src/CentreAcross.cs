using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using ExcelDnaUtil = ExcelDna.Integration.ExcelDnaUtil;

namespace Lanvino;

/// <summary>
/// Centre Across: the selection's text centred across its columns without merging a cell (Excel's centre across
/// selection). Pressed on cells that already read centred across, it takes it off again (General). Filtered-out cells
/// are left as they are. One undo step either way.
/// </summary>
internal static class CentreAcross
{
    // Excel's XlHAlign constants.
    private const int General = 1, Across = 7;

    internal static void Apply()
    {
        var app = (Application)ExcelDnaUtil.Application;
        const string action = "Centre across";
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb) { StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet"); return; }
        if (app.Selection is not Range prior) { StatusBarSafe.SetAndLog(app, "cymelor: select the cells to centre across"); return; }
        var work = FilterView.Visible(app, ws, prior, out var hidden, out var sorted);
        if (work is null) { StatusBarSafe.SetAndLog(app, "cymelor: nothing centred - every selected cell is hidden by a filter."); return; }
        // The second press: every visible area already centred across goes back to General.
        var off = true;
        foreach (Range area in work.Areas) if (!Reads(area)) { off = false; break; }
        var to = off ? General : Across;
        var capture = CellEdit.TryCapture(wb, ws, work, EditKind.Styles, action, out var edit, out var editWhy, null, CellEdit.DirectFormats.Alignment);
        if (capture != CaptureOutcome.Captured) Log.Info($"{action}: the alignment was not captured ({capture}{(editWhy is null ? "" : ": " + editWhy)}) - the write runs unjournalled");
        using var t = ActionHistory.Begin(app, action);
        if (capture == CaptureOutcome.Captured && edit is not null) t.Journal(edit);
        var areas = 0; Range? last = null; Exception? partial = null;
        try
        {
            foreach (Range area in work.Areas) { last = area; t.Attempting(); area.HorizontalAlignment = to; areas++; }
        }
        catch (Exception ex) { partial = ex; Log.Error($"{action} could not be fully applied", ex); }
        if (areas == 0) { t.WroteNothing(false); StatusBarSafe.SetAndLog(app, "cymelor: alignment not changed - " + Protection.Classify(ws, SheetPermission.FormatCells, partial, last).Text); return; }
        if (hidden > 0) Log.Info($"{action}: {FilterView.Clause(hidden, sorted)}");
        var said = off ? "centre across taken off" : "centred across the selection, no cells merged";
        Log.Info($"{action}: {said}, {areas} area(s), {hidden} filtered cell(s) left");
        StatusBarSafe.SetWithTail(app, partial is null ? $"cymelor: {said}." : $"cymelor: partly done; the rest {Protection.Classify(ws, SheetPermission.FormatCells, partial, last).Text}.",
            t.UndoClause(" · Ctrl+Z undoes it"));
    }

    // Whether every cell of the area reads centred across; a mixed or unreadable area reads false.
    private static bool Reads(Range area)
    {
        try { object a = area.HorizontalAlignment; return a is not null && a is not DBNull && Convert.ToInt32(a, CultureInfo.InvariantCulture) == Across; }
        catch { return false; }
    }
}
