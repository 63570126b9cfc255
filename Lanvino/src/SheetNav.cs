using System;
using System.Globalization;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // SheetNav - Previous Sheet/Next Sheet activate the nearest visible sheet in that direction, skipping hidden ones
    
    internal static class SheetNav
    {
        /// <summary>One step in `dir` (±1): activates the nearest visible sheet that way - never on the undo stack</summary>
        internal static void Step(int dir)
        {
            try
            {
                Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
                var wb = app.ActiveWorkbook; if (wb == null) return;
                object start = null; try { start = app.ActiveSheet; } catch { }
                if (start == null) return;
                // The Index is 1-based across every sheet kind, in the order of wb.Sheets, so
                // stepping keeps the tab order
                int index; try { index = Convert.ToInt32(Prop(start, "Index"), CultureInfo.InvariantCulture); } catch { return; }
                Excel.Sheets sheets = wb.Sheets; int count = sheets.Count;
                // The loop stops at either end without wrapping; when no visible sheet is found,
                // nothing changes
                for (int i = index + dir; i >= 1 && i <= count; i += dir)
                {
                    var candidate = sheets[i];   // evaluated once; charts and worksheets both answer Visible
                    // A sheet whose visibility cannot be read is passed over, not treated as
                    // visible
                    int visible; try { visible = Convert.ToInt32(Prop(candidate, "Visible"), CultureInfo.InvariantCulture); } catch { continue; }
                    if (visible != (int)Excel.XlSheetVisibility.xlSheetVisible) continue;
                    try { candidate.GetType().InvokeMember("Activate", System.Reflection.BindingFlags.InvokeMethod, null, candidate, null); }
                    catch (Exception e) { Log.Error("Sheet activate failed", e); }
                    // Returns after the first visible sheet even when activating it fails, so a
                    // single step never goes past more than one sheet
                    return;
                }
            }
            catch (Exception e) { Log.Error("Sheet navigation failed", e); }
        }

        private static object Prop(object o, string name) => o.GetType().InvokeMember(name, System.Reflection.BindingFlags.GetProperty, null, o, null);
    }
}
