using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using ExcelDna.Integration;

namespace Lanvino;

/// <summary>
/// Gridlines on or off for the active sheet, or for every sheet of the active workbook.
///
/// This reads the LIVE window rather than keeping its own copy: gridlines are one setting
/// for the whole window, and a copy would be wrong the moment anything else touched it.
/// </summary>
internal static class Gridlines
{
    /// <summary>Flips the gridlines of the active worksheet window, as one journalled change.</summary>
    internal static void Toggle()
    {
        var app = (Application)ExcelDnaUtil.Application;
        var win = app.ActiveWindow;
        var wb = app.ActiveWorkbook;
        // Chart sheets and windows with no workbook are refused, because the gridline setting
        // applies to a worksheet window.
        if (win is null || wb is null || win.ActiveSheet is not Worksheet ws)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: gridlines need an active worksheet window");
            return;
        }

        // Exactly one change here, journalled so that it can be undone both ways.
        var session = new CaptureSet("Gridlines", false);

        var before = session.Take(
            "the gridline view",
            () => ViewCapture.Gridlines(wb, ws, win, "gridlines", "Gridlines"));
        // When the capture fails, nothing is journalled or written.
        if (before is null)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: the gridline view could not be read");
            return;
        }

        using WriteTx tx = ActionHistory.Begin(app, "Gridlines");
        // The label follows the state that was read: gridlines that were showing journal as "Hide
        // Gridlines".
        tx.Journal(session.Entry(before.Before ? "Hide Gridlines" : "Show Gridlines", before.Where, null));
        // The inverse of the captured state is written, rather than the inverse of a cached value,
        // so the toggle follows the live window.
        before.Write(!before.Before, out var st, tx, null);
        StatusBarSafe.SetAndLog(app, $"cymelor: {st}");
    }

    /// <summary>
    /// Whether the active worksheet window is currently NOT displaying gridlines.
    /// </summary>
    internal static bool IsHidden()
    {
        try
        {
            var win = ((Application)ExcelDnaUtil.Application).ActiveWindow;
            // Chart sheets and missing windows answer false, meaning not hidden, as does any
            // failure to read.
            if (win is null || win.ActiveSheet is not Worksheet _) return false;
            return !win.DisplayGridlines;
        }
        catch { return false; }
    }

    /// <summary>
    /// Shows or hides gridlines on every worksheet view of the active workbook, in every one of
    /// its windows, as one journalled change. Views that already say what is asked are left
    /// alone and not counted, so the count is of what was changed.
    /// </summary>
    internal static void SetWorkbook(bool show)
    {
        var app = (Application)ExcelDnaUtil.Application;
        var wb = app.ActiveWorkbook;
        if (wb is null || app.ActiveWindow is null)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: gridlines need an open workbook");
            return;
        }

        // The whole pass is walked ONCE, window by window, and OBSERVES before it writes: the
        // walk activates windows, so the window that was active is put back afterwards.
        var gridStart = app.ActiveWindow;
        // The windows are copied into a list before any of them is activated, because activation
        // can reorder the Windows collection.
        var windows = new List<Window>();
        for (int i = 1; i <= wb.Windows.Count; i++)
            windows.Add(wb.Windows[i]);
        var todo = new List<WorkbookGridlinesEdit.Target>();
        try
        {
            foreach (var win in windows)
            {
                // The window is activated first, because the sheet walk works through the active
                // window.
                win.Activate();
                string startName = (win.ActiveSheet as Worksheet)?.Name ?? "";
                SheetVisit.Each(app, wb, startName,
                    (ws, w) =>
                    {
                        var before = ViewCapture.Gridlines(wb, ws, w, "gridlines", "Gridlines");
                        // Only views that differ from the request are collected, so the journal
                        // entry and the reported count cover real changes only.
                        if (before.Before != show)
                            todo.Add(new(win, ws, before));
                    },
                    null, true, "Gridlines", win);
            }
        }
        finally
        {
            // The window is put back in a finally block, so a failed walk still returns the user
            // to the window they started in.
            PutBack(gridStart);
        }

        // Decided by the observation: when every gridline view in the workbook already says
        // what is asked, nothing is journalled and nothing is claimed as changed.
        if (todo.Count == 0)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: gridlines already " + (show ? "shown" : "hidden") + " on every sheet");
            return;
        }

        using var tx = ActionHistory.Begin(app, "Gridlines");
        tx.Journal(new WorkbookGridlinesEdit(
            show ? "Show Gridlines - Whole Workbook" : "Hide Gridlines - Whole Workbook",
            Commands.LiveName(wb) is { Length: > 0 } t ? t : "the workbook", wb, todo));
        // Views whose write fails are subtracted from the count reported, so with 5 views to
        // change and 1 failed the message says 4 changed and 1 refused.
        int refused = 0;

        // The journal entry is recorded before the writes, so the change is in the history however
        // many of them fail.
        WorkbookGridlinesEdit.Visit(app, wb, todo, t =>
        {
            if (t.View.Write(show, out _, tx, null) == Restored.Failed)
                refused++;
        });
        StatusBarSafe.SetAndLog(app,
            $"cymelor: gridlines {(show ? "shown" : "hidden")} on {todo.Count - refused} sheet view(s)"
                + (refused > 0 ? $" · {refused} refused" : ""));
    }

    /// <summary>
    /// Puts the window that was active before a walk back in front.
    /// </summary>
    internal static void PutBack(Window origin)
    {
        // A window that closed during the walk cannot be activated. This is logged rather than
        // thrown, because it runs inside a finally block.
        try { origin.Activate(); }
        catch (Exception ex) { Log.Info($"Gridlines: the original window could not be put back ({ex.Message})"); }
    }

    internal static bool IsOn()
    {
        try
        {
            var win = ((Application)ExcelDnaUtil.Application).ActiveWindow;
            return win is not null && win.ActiveSheet is Worksheet && win.DisplayGridlines;
        }
        catch { return false; }
    }
}
