/*
 * Decides whether this Excel understands the trimmed-range operator by evaluating a one-cell
 * trimmed reference built from a formula cell of the active workbook. An explicit setting wins
 * outright, and only a probe that returns a value is cached.
 */
using System;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Whether this Excel evaluates trimmed-range references; the probe's verdict is cached once it answers.</summary>
    internal sealed class TrimReferenceCapability
    {
        private bool? _supported;

        /// <summary>
        /// A probe that throws yields false but leaves the cache empty, so the next call probes
        /// again.
        /// </summary>
        internal bool Use(bool? setting, Func<object> probe)
        {
            if (setting.HasValue) return setting.GetValueOrDefault();
            if (_supported.HasValue) return _supported.GetValueOrDefault();
            // Only a double equal to 1 counts as support; 0 from IFERROR is cached as unsupported.
            try { _supported = probe() is double one && one == 1; return _supported.Value; }
            catch { return false; }
        }
    }

    internal static class TrimReferenceSupport
    {
        private static readonly TrimReferenceCapability Capability = new TrimReferenceCapability();
        private static readonly RatedLog Unlisted = new RatedLog("Trim references");
        internal static bool Use(Excel.Application app, bool? setting)
        {
            bool supported = Capability.Use(setting, () =>
            {
                Excel.Workbook wb = app.ActiveWorkbook ?? throw new InvalidOperationException("no workbook");
                foreach (Excel.Worksheet s in wb.Worksheets)
                {
                    Excel.Range used = s.UsedRange, f = null;
                    // A one-cell used range is taken only if it holds a formula with a non-empty
                    // value; larger ranges keep formula cells with number, logical or error
                    // results.
                    if (Convert.ToInt64(used.CountLarge, CultureInfo.InvariantCulture) == 1L) { if (used.HasFormula is bool hf && hf && used.Value2 != null && !(used.Value2 is string t && t.Length == 0)) f = used; }
                    else { var fo = SheetRead.Special(used, Excel.XlCellType.xlCellTypeFormulas, Excel.XlSpecialCellsValue.xlNumbers | Excel.XlSpecialCellsValue.xlLogical | Excel.XlSpecialCellsValue.xlErrors, s, "Use"); if (!fo.Is(out f)) { string name = ActionScope.NameOf(s, "a sheet"); Unlisted.Note(name, $"the formula cells of '{name}' are unread ({fo.Why}), so that sheet cannot supply the sample for the trimmed-reference test; the next sheet is asked"); continue; } }
                    // The cell's external address is joined to its plain address with ":.", so a
                    // supporting Excel counts exactly one row.
                    if (f != null) { Excel.Range one = (Excel.Range)f.Areas[1].Cells[1, 1]; string rel = one.Address[true, true, Excel.XlReferenceStyle.xlA1, true], abs = one.Address[true, true, Excel.XlReferenceStyle.xlA1, false]; return app.Evaluate("IFERROR(ROWS(" + rel + ":." + abs + "),0)"); }
                }
                throw new InvalidOperationException("no formula cell for trim capability detection");
            });
            return supported;
        }
    }
}
