/*
 * Lists a workbook's worksheets except stash sheets, optionally only fully visible ones, and turns
 * any read failure into a logged InvalidOperationException naming the workbook.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

// Shared worksheet enumeration.

namespace Lanvino
{
    internal static class ModelSheets
    {
        // The model worksheets: everything but our scratch sheets.
        internal static IReadOnlyList<Excel.Worksheet> Of(Excel.Workbook wb, bool visibleOnly = false)
        {
            var result = new List<Excel.Worksheet>();
            try
            {
                foreach (Excel.Worksheet ws in wb.Worksheets)
                {
                    // Reading Name first means a sheet that cannot be read throws here, inside the
                    // try.
                    _ = ws.Name;
                    if (StashSheets.IsStash(ws))
                        continue;
                    // Hidden and very hidden sheets are both dropped when visibleOnly is set.
                    if (visibleOnly && (int)ws.Visible != (int)Excel.XlSheetVisibility.xlSheetVisible)
                        continue;
                    result.Add(ws);
                }
            }
            catch (Exception ex)
            {
                string what = "The model sheets in '" + ActionScope.NameOf(wb, "the workbook") + "' could not be read";
                Log.Error(what, ex);
                // Callers get no partial list: any failure mid-loop discards the sheets gathered
                // so far.
                throw new InvalidOperationException(what, ex);
            }
            return result;
        }
    }
}
