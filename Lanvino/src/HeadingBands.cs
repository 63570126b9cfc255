using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Lanvino
{
    /// <summary>Where a sheet's column headings are: the heading rows at the top of the sheet and
    /// the label columns at its left.</summary>
    internal static class HeadingBands
    {
        /// <summary>The deepest row still treated as part of the column-heading area.</summary>
        internal const int LastHeadingRow = 6;

        /// <summary>The last column a heading's text can start in.</summary>
        internal const int LastLabelColumn = 3;

        /// <summary>Rows (1-based) that are part of the table's column headings: going down to
        /// <see cref="LastHeadingRow"/>, every row with a non-blank cell in a column of the table,
        /// as long as all those cells are heading-like; the first row that is not ends the run.</summary>
        internal static int[] Headings(IEnumerable<int> rows, IReadOnlyCollection<int> tableCols,
            Func<int, int, bool> nonBlank, Func<int, int, bool> headingLike)
        {
            // Rows are taken in ascending order so that the first non-heading row stops the run;
            // rows after it are never counted even if they look like headings.
            var found = new List<int>();
            foreach (var row in rows.Where(r => r >= 1 && r <= LastHeadingRow).OrderBy(r => r))
            {
                var filled = tableCols.Where(c => nonBlank(row, c)).ToList();
                // A row blank in every table column is skipped, not treated as the end, so a gap
                // between heading rows is allowed.
                if (filled.Count == 0) continue;
                // A single non-heading cell ends the whole scan; an empty result means row 1 or
                // the first filled row is not a heading.
                if (!filled.All(c => headingLike(row, c))) break;
                found.Add(row);
            }
            return found.ToArray();
        }

        /// <summary>Columns (1-based) up to <see cref="LastLabelColumn"/> that hold text in any of
        /// the table's rows.</summary>
        internal static int[] Labels(IEnumerable<int> cols, IReadOnlyCollection<int> tableRows, Func<int, int, bool> isText)
            => cols.Where(c => c >= 1 && c <= LastLabelColumn
                               && tableRows.Any(r => isText(r, c))).ToArray();

        /// <summary>True for a whole number from 1900 to 2100.</summary>
        internal static bool IsYear(double v) => v >= 1900 && v <= 2100 && Math.Floor(v) == v;

        /// <summary>True when the shown text of a column heading reads as a date or period - a year,
        /// a numeric date, a month name, a period code such as FY24A or Q3, or "Year 1".</summary>
        internal static bool HeadingNumberText(string shown) => HeaderText.IsMatch(shown);

        /// <summary>
        /// A string only needs to match one alternative. The month and period alternatives are not
        /// anchored, so they match anywhere in longer text, for example "Sales Aug", while the year
        /// and numeric date forms must fill the whole text.
        /// </summary>
        private static readonly Regex HeaderText = new Regex(
            @"^\s*'?(19|20)\d\d\s*[AEFBP]?\s*$"                        // a bare year: 2023 / 2023A / '2023E
          + @"|^\s*\d{1,4}[/-]\d{1,2}([/-]\d{1,4})?\s*$"              // 2024/02/29 / 1/31/2024
          + @"|\b(jan|feb|mar|apr|may|jun|jul|aug|sep|sept|oct|nov|dec)[a-z]*\b"   // 31-Aug-24 / Aug 31
          + @"|\b(fy|cy|py|ltm|ntm|ytd|h[12]|q[1-4])\s*'?\d*[aefbp]?\b"             // FY24A / Q3-23 / H1 / LTM
          + @"|\b(year|period|month|quarter|week|day)\s+\d+\b",       // Year 1 / Period 3
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    }
}
