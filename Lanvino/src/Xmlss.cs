using System;
using System.Globalization;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Where one SpreadsheetML cell lands: its column and the merge it spans.
    // A negative span means the merge could not be placed.
    internal readonly struct XmlssPlace
    {
        internal XmlssPlace(int col, int across, int down, bool anchor)
        {
            Col = col;
            Across = across;
            Down = down;
            Anchor = anchor;
        }

        internal int Col { get; }
        internal int Across { get; }
        internal int Down { get; }
        internal bool Anchor { get; }
        /// <summary>
        /// A placement with a negative span, from a merge that did not fit, is not Known; column 0
        /// is never a placed column.
        /// </summary>
        internal bool Known => Col > 0 && Across >= 0;
    }

    // The cursor that follows a SpreadsheetML writer's own row and cell
    // coordinates, including ss:Index, ss:Span and merges.
    internal sealed class XmlssCursor
    {
        private readonly MergeOutside _outside;
        private int _nextCol;

        internal XmlssCursor(MergeOutside outside)
        {
            _outside = outside;
        }

        internal int First { get; private set; }
        internal int Last { get; private set; }

        // The row position the file gave this row and how many rows it spans.
        internal bool Row(string index, string span)
        {
            // Missing attributes read as 0 and malformed ones reject the whole row. Index 0
            // continues from the last row, and the row after a span of 1 starts two rows below.
            if (Num(index) is not int i || Num(span) is not int s) return false;
            First = i > 0 ? i : Last + 1;
            Last = First + s;
            _nextCol = 1;
            return true;
        }

        // One cell and what its own markup says about merging. A merge on the
        // first row or column asks what lies outside the sheet's own area; an
        // answer that does not fit the merge leaves the cell unplaced.
        internal bool Cell(string index, string mergeAcross, string mergeDown, out XmlssPlace place)
        {
            place = default;
            if (Num(index) is not int stated ||
                Num(mergeAcross) is not int across ||
                Num(mergeDown) is not int down) return false;
            int col = stated > 0 ? stated : _nextCol;
            // After an unplaced merge, _nextCol is 0. Later cells without an explicit ss:Index are
            // accepted but not placed, because their columns can no longer be known.
            if (col == 0) return true;
            int extraAbove = 0, extraLeft = 0;
            // Only merges touching the first row or column can reach outside the sheet's own area,
            // so only they ask the callback.
            if (col == 1 && across > 0 || First == 1 && down > 0)
            {
                if (!_outside(First, col, out extraAbove, out extraLeft)
                    || extraAbove < 0 || extraLeft < 0
                    || extraAbove > down || extraLeft > across)
                {
                    place = new XmlssPlace(col, -1, -1, false);
                    _nextCol = 0;
                    return true;
                }
            }
            // Width and height exclude whatever lies outside. For example, MergeAcross 3 with 1
            // column outside gives width 2, and the cell is not the merge's anchor.
            int width = across - extraLeft, height = down - extraAbove;
            place = new XmlssPlace(col, width, height,
                extraLeft == 0 && extraAbove == 0);
            // The next cell starts after the merged columns: column 2 with width 2 puts the next
            // cell at column 5.
            _nextCol = col + 1 + width;
            return true;
        }

        internal static int? Num(string s) =>
            string.IsNullOrEmpty(s) ? 0
            : int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int n) ? n
            : (int?)null;

        // Nothing lies outside the sheet.
        internal static readonly MergeOutside NoneOutside =
            (int r, int c, out int above, out int left) =>
            {
                above = 0;
                left = 0;
                return true;
            };
    }
}
