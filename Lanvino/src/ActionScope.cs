using Microsoft.Office.Interop.Excel;
using System;
using System.Text.Json;

namespace Lanvino
{
    /// <summary>
    /// All members turn interop failures into a return value, so a closed workbook or deleted sheet
    /// never throws out of here; callers read the result instead.
    /// </summary>
    internal static class ActionScope
    {
        // Reading a worksheet's Name is itself an interop call that throws once the workbook was closed or
        // the sheet was deleted. These take a fallback instead of letting the error escape.
        internal static string NameOf(Func<string> get, string fallback)
        {
            try { return get(); }
            catch { return fallback; }
        }

        internal static string NameOf(Workbook wb, string fallback)
        {
            // A null wb also lands in the fallback, since the read throws inside the try.
            return NameOf(delegate { return wb.Name; }, fallback);
        }

        internal static string NameOf(Worksheet ws, string fallback)
        {
            return NameOf(delegate { return ws.Name; }, fallback);
        }

        // True when the book and sheet still carry the expected names. If the names can't be read,
        // this answers true.
        internal static bool OnSheet(Workbook wb, Worksheet ws, string wbName, string wsName)
        {
            // An unreadable name says nothing about identity, so this answers true and leaves the
            // Resolve check to report a gone target.
            try { return wb.Name == wbName && ws.Name == wsName; }
            catch { return true; }
        }

        // Probes the workbook and the sheet; fails with a reason when either is gone.
        internal static bool Resolve(Workbook wb, Worksheet ws, out string why)
        {
            try
            {
                // The ToString calls only force the Name reads; an exception on either one means
                // the target is gone.
                wb.Name.ToString();
                ws.Name.ToString();
                why = "";
                return true;
            }
            catch
            {
                why = "the workbook is closed or the sheet was deleted";
                return false;
            }
        }

        internal static string Describe(Workbook wb, Worksheet ws, string fallback)
        {
            // If either name read fails, the fallback replaces the whole label, never a half-built
            // "Book /" string.
            try { return wb.Name + " / " + ws.Name; }
            catch { return fallback; }
        }

        // Whole-workbook actions take no sheet, so only the workbook is probed.
        internal static bool ResolveWorkbook(Workbook wb, out string why)
        {
            try
            {
                wb.Name.ToString();
                why = "";
                return true;
            }
            catch
            {
                why = "the workbook is closed";
                return false;
            }
        }

        internal static string DescribeWorkbook(Workbook wb, string fallback)
        {
            return NameOf(wb, fallback);
        }
    }
}
