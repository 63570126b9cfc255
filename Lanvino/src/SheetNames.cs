/*
 * Collects the names of a workbook's worksheets and chart sheets into a case-insensitive set; a
 * sheet whose name cannot be read is skipped, and a failed enumeration returns whatever was
 * gathered, possibly empty.
 */
using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class SheetNames
    {
        /// <summary>The names of the sheets - worksheets and charts - a workbook holds, compared case-insensitively</summary>
        internal static HashSet<string> LocalSheets(Excel.Workbook wb)
        {
            var sheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            try
            {
                // Any sheet that is neither a worksheet nor a chart is left out of the set.
                foreach (object o in wb.Sheets) { try { if (o is Excel.Worksheet ws) sheets.Add(ws.Name); else if (o is Excel.Chart ch) sheets.Add(ch.Name); } catch { } }
            }
            catch { }
            return sheets;
        }
    }
}
