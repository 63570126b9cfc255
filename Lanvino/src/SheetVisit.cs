using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;

namespace Lanvino;

/// <summary>
/// Walks the visible worksheets of a workbook one by one, each made active in its window, because
/// the view settings (zoom, gridlines, panes, scroll) belong to the window showing the sheet.
/// The sheet that was active is put back afterwards.
/// </summary>
internal static class SheetVisit
{
    /// <summary>
    /// Visits every visible worksheet; returns how many visits ran through. A visit that throws is
    /// logged and named in <paramref name="failed"/>, and the walk goes on. <paramref name="still"/>
    /// holds screen updating for the walk; <paramref name="window"/> is the window to walk in (the
    /// active one when null).
    /// </summary>
    internal static int Each(Application app, Workbook wb, string active, Action<Worksheet, Window> visit,
        List<string> failed = null, bool still = false, string label = "Sheet walk", Window window = null)
        => Walk(app, wb, _ => true, active, visit, failed, still, label, window);

    /// <summary>Visits the visible worksheets <paramref name="which"/> accepts.</summary>
    internal static int Each(Application app, Workbook wb, Func<Worksheet, bool> which, Action<Worksheet, Window> visit)
    {
        string active = "";
        try { active = (wb.ActiveSheet as Worksheet)?.Name ?? ""; } catch { }
        return Walk(app, wb, which, active, visit, null, false, "Sheet walk", null);
    }

    private static int Walk(Application app, Workbook wb, Func<Worksheet, bool> which, string active,
        Action<Worksheet, Window> visit, List<string> failed, bool still, string label, Window window)
    {
        int n = 0;
        using (still ? new ExcelQuiet(app, true, false, false, false, label, false) : null)
        {
            try
            {
                foreach (Worksheet ws in wb.Worksheets)
                {
                    string name = ActionScope.NameOf(ws, "a sheet");
                    try
                    {
                        if (ws.Visible != XlSheetVisibility.xlSheetVisible || !which(ws)) continue;
                        ws.Activate();
                        visit(ws, window ?? app.ActiveWindow);
                        n++;
                    }
                    catch (Exception ex)
                    {
                        Log.Info($"{label}: '{name}' could not be visited ({ex.Message})");
                        failed?.Add(name);
                    }
                }
            }
            finally
            {
                // The sheet the user was on goes back in front, even after a failed walk.
                try { if (active.Length > 0) ((Worksheet)wb.Worksheets[active]).Activate(); }
                catch (Exception ex) { Log.Info($"{label}: '{active}' could not be made active again ({ex.Message})"); }
            }
        }
        return n;
    }
}
