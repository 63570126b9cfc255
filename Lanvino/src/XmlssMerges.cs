using System;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// How much of the merge met at row r, column c of a read lies above and to the left of the
    /// area read; false when that cannot be told.
    /// </summary>
    internal delegate bool MergeOutside(int r, int c, out int above, out int left);

    // The merges a SpreadsheetML read of an area can only partly show.
    internal static class XmlssMerges
    {
        // Asks the sheet, for a cell of the area's first row or column, how far its merge reaches
        // past the area's top and left edges.
        internal static MergeOutside Outside(Range area, int rows, int cols)
        {
            int top = area.Row, left0 = area.Column;
            return (int r, int c, out int above, out int left) =>
            {
                above = 0;
                left = 0;
                if (r < 1 || c < 1 || r > rows || c > cols) return false;
                try
                {
                    var cell = (Range)area.Cells[r, c];
                    if (cell.MergeCells is not true) return true;
                    Range merge = cell.MergeArea;
                    above = Math.Max(0, top - merge.Row);
                    left = Math.Max(0, left0 - merge.Column);
                    return true;
                }
                catch (Exception ex) when (Com.Expected(ex)) { return false; }
            };
        }
    }
}
