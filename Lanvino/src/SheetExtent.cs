using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class SheetExtent
    {
        /// <summary>The last row (or column, with <paramref name="wholeRows"/> false) inside the used range that holds anything, 0 when none - a binary search over COUNTA, so a used range swollen by formatting costs a few calls rather than one per line</summary>
        internal static int LastContent(Excel.Worksheet ws, bool wholeRows)
        {
            Excel.Application app = ws.Application;
            Excel.Range used = ws.UsedRange;
            int first = wholeRows ? used.Row : used.Column;
            // UsedRange may start past row or column 1, so the range is offset from its first
            // line; for example rows 5 to 24 give first 5 and last 24
            int last = first + (wholeRows ? used.Rows.Count : used.Columns.Count) - 1;
            // An empty used range gives 0, which is never a real row or column number
            if (Filled(first, last) == 0d) return 0;

            int lo = first, hi = last;
            while (lo < hi)
            {
                // Rounded up so lo always moves; for lo 5 and hi 6, mid is 6, and rounding down
                // would loop forever
                int mid = lo + (hi - lo + 1) / 2;
                // Content anywhere from mid to hi means the last filled line is at mid or after
                // it; about 20 COUNTA calls cover a million rows
                if (Filled(mid, hi) > 0d) lo = mid;
                else hi = mid - 1;
            }
            return lo;

            // COUNTA over whole rows (or columns) from..to
            double Filled(int from, int to)
            {
                Excel.Range span = wholeRows
                    ? ws.Range[ws.Rows[from], ws.Rows[to]]
                    : ws.Range[ws.Columns[from], ws.Columns[to]];
                // COUNTA over whole rows reaches outside the used range too, but the search never
                // goes beyond last
                return app.WorksheetFunction.CountA(span);
            }
        }
    }
}
