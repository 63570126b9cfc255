/*
 * Converts between 1-based row and column numbers and A1-style references, and groups (row, col)
 * cells into single-column runs or merged rectangles. Both grouping methods return (top, left,
 * bottom, right) tuples in the order the four-number A1 overload takes them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanvino
{
    internal static class CellGeometry
    {
        /// <summary>
        /// Bijective base 26 with no zero digit, so each step decrements before taking the
        /// remainder. For 28: 27 % 26 gives B, then 27 / 26 is 1, and 0 % 26 gives A, so the result
        /// is "AB". A column of zero or below yields "".
        /// </summary>
        internal static string ColLetters(int col)
        {
            string letters = "";
            for (; col > 0; col /= 26)
            {
                col--;
                letters = ((char)('A' + col % 26)).ToString() + letters;
            }
            return letters;
        }

        internal static string A1(int row, int col)
        {
            return ColLetters(col) + row.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Strips every $, reads at most three letters in either case as the column, then requires
        /// only digits to the end. "$b$12" gives (12, 2). No letters, no digits, a fourth letter or
        /// a row too large for an int all yield null.
        /// </summary>
        internal static (int, int)? ParseA1(string a1)
        {
            string s = a1.Replace("$", "");
            int i = 0;
            int col = 0;
            for (; i < s.Length && i < 3 && (s[i] >= 'A' && s[i] <= 'Z' || s[i] >= 'a' && s[i] <= 'z'); i++)
                col = col * 26 + (char.ToUpperInvariant(s[i]) - 'A' + 1);
            if (i == 0 || i == s.Length)
                return null;
            for (int k = i; k < s.Length; k++)
            {
                if (s[k] < '0' || s[k] > '9')
                    return null;
            }
            if (!int.TryParse(s.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out int row))
                return null;
            return (row, col);
        }

        /// <summary>
        /// A single cell collapses to one reference instead of "B2:B2".
        /// </summary>
        internal static string A1(int r1, int c1, int r2, int c2)
        {
            if (r1 != r2 || c1 != c2)
                return A1(r1, c1) + ":" + A1(r2, c2);
            return A1(r1, c1);
        }

        /// <summary>
        /// Duplicates are dropped and cells are sorted by column, then row, so each column's cells
        /// form consecutive vertical runs.
        /// </summary>
        internal static List<(int, int, int, int)> Rectangles(IEnumerable<(int, int)> cells)
        {
            List<(int, int)> sorted = cells.Distinct().OrderBy(x => x.Item2).ThenBy(x => x.Item1).ToList();

            var runs = new List<(int, int, int)>();
            int start = 0;
            while (start < sorted.Count)
            {
                int end = start;
                while (end + 1 < sorted.Count
                    && sorted[end + 1].Item2 == sorted[start].Item2
                    && sorted[end + 1].Item1 == sorted[end].Item1 + 1)
                    end++;
                runs.Add((sorted[start].Item1, sorted[end].Item1, sorted[start].Item2));
                start = end + 1;
            }

            var rects = new List<(int, int, int, int)>();
            // A run merges only into a rectangle with the same top and bottom whose right edge is
            // the previous column. Because columns are processed in order, (1,1),(2,1),(1,2),(2,2)
            // becomes runs 1-2 in columns 1 and 2, then one rectangle (1,1,2,2).
            foreach (var run in runs)
            {
                int found = rects.FindIndex(r => r.Item1 == run.Item1 && r.Item3 == run.Item2 && r.Item4 == run.Item3 - 1);
                if (found >= 0)
                    rects[found] = (rects[found].Item1, rects[found].Item2, rects[found].Item3, run.Item3);
                else
                    rects.Add((run.Item1, run.Item3, run.Item2, run.Item3));
            }
            return rects;
        }

        /// <summary>
        /// Duplicates are not removed here, so a repeated cell ends the current run and starts a
        /// new one.
        /// </summary>
        internal static List<(int, int, int, int)> Runs(IEnumerable<(int, int)> cells)
        {
            var runs = new List<(int, int, int, int)>();
            int first = 0;
            int last = 0;
            int col = 0;
            foreach (var cell in cells.OrderBy(x => x.Item2).ThenBy(x => x.Item1))
            {
                int r = cell.Item1;
                int c = cell.Item2;
                if (col == c && r == last + 1)
                {
                    last = r;
                }
                else
                {
                    // A col of 0 marks that no run has started yet.
                    if (col != 0)
                        runs.Add((first, col, last, col));
                    first = last = r;
                    col = c;
                }
            }
            if (col != 0)
                runs.Add((first, col, last, col));
            return runs;
        }
    }
}
