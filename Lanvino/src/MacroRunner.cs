using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Keeps Excel's macro runner off sheets that are about to be deleted.
/// </summary>
internal static class MacroRunner
{
    /// <summary>
    /// Moves Excel's macro runner to a surviving visible sheet of <paramref name="wb"/>
    /// when it is on one of the <paramref name="doomed"/> sheets.
    /// </summary>
    internal static void MoveOffBeforeDelete(Workbook wb, IEnumerable<string> doomed)
    {
        string? current;
        string book;
        // xlfGetDocument with 76 returns the runner's current sheet. If that fails or returns no
        // string, nothing is moved.
        if (XlCall.TryExcel(XlCall.xlfGetDocument, out var d, 76) == XlCall.XlReturn.XlReturnSuccess
            && d is string c)
            current = c;
        else
            return;

        try
        {
            book = wb.Name;
        }
        catch
        {
            return;
        }

        var names = doomed.ToList();
        // Excel reports the runner's sheet as "[Book]Sheet", so each doomed name is wrapped in the
        // same form to compare it. The comparison ignores case, as sheet names do.
        var on = names.FirstOrDefault(n =>
            string.Equals(current, $"[{book}]{n}", StringComparison.OrdinalIgnoreCase));
        if (on == null)
            return;

        // Every doomed sheet is excluded, not just the current one.
        var survivor = Survivor(wb, on, new HashSet<string>(names, StringComparer.OrdinalIgnoreCase));
        if (survivor == null)
        {
            Log.Error($"Excel's macro runner is on '{on}', which is about to be deleted, " +
                      $"and no visible sheet stays to move it to - Excel may close");
            return;
        }

        var r = XlCall.TryExcel(XlCall.xlcWorkbookActivate, out _, survivor);
        if (r == XlCall.XlReturn.XlReturnSuccess)
            Log.Info($"Excel's macro runner moved off '{on}' to '{survivor}' before the delete");
        else
            Log.Error($"Excel's macro runner could not be moved off '{on}' to '{survivor}' " +
                      $"({r}) - Excel may close");
    }

    /// <summary>
    /// The visible sheet to leave for: the first one after <paramref name="leaving"/> that is
    /// not in <paramref name="gone"/>, otherwise the nearest such one before it.
    /// </summary>
    private static string? Survivor(Workbook wb, string leaving, HashSet<string> gone)
    {
        // Both kinds, in the order Excel's own sheet tabs show them.
        var sheets = new List<(string name, bool visible)>();
        foreach (var o in wb.Sheets)
        {
            // A sheet whose properties throw is left out, so it can never be picked as the
            // survivor.
            try
            {
                if (o is Worksheet ws)
                    sheets.Add((ws.Name, ws.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible));
                else if (o is Chart ch)
                    sheets.Add((ch.Name, ch.Visible == Microsoft.Office.Interop.Excel.XlSheetVisibility.xlSheetVisible));
            }
            catch
            {
            }
        }

        var i = sheets.FindIndex(s => string.Equals(s.name, leaving, StringComparison.OrdinalIgnoreCase));
        // Walk forward from the leaving sheet, then backward from just before it. With i = 2 of 5
        // sheets, the order is 3, 4, 1, 0. If the sheet isn't found (i = -1), Take(0) is empty and
        // the whole list is walked from the start.
        foreach (var s in sheets.Skip(i + 1).Concat(sheets.Take(Math.Max(i, 0)).Reverse()))
            if (s.visible && !gone.Contains(s.name))
                return s.name;
        return null;
    }
}
