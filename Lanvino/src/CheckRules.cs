using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
internal static class CheckRules
{
    // The engine's parse of a total's formula: the block {top, left, bottom, right} of a single SUM
    // over one range on this sheet, or null when the answer is anything else.
    internal static (int r0, int c0, int r1, int c1)? SumFromTrace(string json, string sheet)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException("The engine could not read the total's formula");
        if (!root.TryGetProperty("structure", out var structure) || structure.GetArrayLength() != 1)
            return null;
        // Only a lone top-level node is accepted; a formula such as SUM(A1:A3)+B4 has two and is
        // refused.
        var root0 = structure[0];
        if (!root0.TryGetProperty("func", out var func) || func.GetString() != "SUM"
            || !root0.TryGetProperty("children", out var children) || children.GetArrayLength() != 1)
            return null;
        var arg = children[0];
        // The single argument must be a plain range reference: a named range, a function call or a
        // lone cell gives null.
        if (!arg.TryGetProperty("kind", out var tag) || tag.GetString() != "ref"
            || !arg.TryGetProperty("node", out var node) || node.GetProperty("kind").GetString() != "range"
            || node.TryGetProperty("book", out _)
            || !string.Equals(node.GetProperty("sheet").GetString(), sheet, StringComparison.OrdinalIgnoreCase)
            || !node.TryGetProperty("extent", out var extent) || extent.GetArrayLength() != 4)
            return null;
        // The extent is read in the order top, left, bottom, right, so extent [2,3,5,3] becomes
        // (2,3,5,3), a column from row 2 to row 5.
        return (extent[0].GetInt32(), extent[1].GetInt32(), extent[2].GetInt32(), extent[3].GetInt32());
    }

    internal static CheckPlan Plan(CheckGrid g, TotalHint hint = TotalHint.None)
    {
        var plan = new CheckPlan();
        // A hint takes the last grid row or column as the total without searching; the other side
        // is still searched and then cleared below.
        int totalRow = hint == TotalHint.SelectionIsTotalRow ? g.Rows - 1 : FindTotalRow(g);
        int totalCol = hint == TotalHint.SelectionIsTotalColumn ? g.Cols - 1 : FindTotalCol(g);
        // A hinted total is the only one: the side the selection was on wins over the other rule.
        if (hint == TotalHint.SelectionIsTotalRow && totalCol >= 0) totalCol = -1;
        if (hint == TotalHint.SelectionIsTotalColumn && totalRow >= 0) totalRow = -1;
        if (totalRow < 0 && totalCol < 0)
        {
            plan.Why = "no total row or column found (a row or column labelled Total, or one made of SUMs)"
                     + " - select the total row or the total column and run it again";
            return plan;
        }
        var cols = new List<int>(); // 0-based columns whose parts the checks sum
        int parts0 = 0, parts1 = 0; // 0-based grid rows that are the parts
        if (totalRow >= 0)
        {
            // Columns right of a total column are left out, so the total column itself never
            // becomes a part here.
            for (int c = 0; c < (totalCol >= 0 ? totalCol : g.Cols); c++)
                if (g.Num[totalRow, c].HasValue) cols.Add(c);
            if (cols.Count == 0)
            {
                plan.Why = "the total row has no numbers";
                return plan;
            }
            // The parts end directly above the total row; parts0 starts at the total row so that
            // finding nothing leaves parts0 >= totalRow.
            parts1 = totalRow - 1;
            parts0 = totalRow;
            // When the user is pointing at the total itself the parts are the contiguous block just
            // up, and a stray number further up the sheet is not theirs to sum; the automatic rule
            // still reaches to the top because there is no other evidence there.
            if (hint == TotalHint.SelectionIsTotalRow)
                while (parts0 - 1 >= 0 && RowHasNumber(g, parts0 - 1, cols)) parts0--;
            else
                for (int r = 0; r < totalRow; r++)
                    if (RowHasNumber(g, r, cols)) { parts0 = r; break; }
            if (parts0 >= totalRow) { plan.Why = "no numbers above the total row"; return plan; }
            // The year-header test runs only when at least two parts rows exist, so a lone parts
            // row is never dropped.
            if (parts1 - parts0 >= 1 && YearHeader(g, parts0, cols)) parts0++;
        }
        else
        {
            // Selected total column: the parts are the columns left of it that have numbers on
            // the rows where it has them.
            parts0 = -1; parts1 = -1;
            // A column counts as a part only when it shares at least one numbered row with the
            // total column; the break stops at the first such row.
            for (int c0 = 0; c0 < totalCol; c0++)
                for (int r = 0; r < g.Rows; r++)
                    if (g.Num[r, c0].HasValue && g.Num[r, totalCol].HasValue)
                    { if (!cols.Contains(c0)) cols.Add(c0); break; }
            cols.Sort();
            for (int r = 0; r < g.Rows; r++)
                if (g.Num[r, totalCol].HasValue && RowHasNumber(g, r, cols))
                { if (parts0 < 0) parts0 = r; parts1 = r; }
            if (cols.Count == 0 || parts0 < 0) { plan.Why = "the total column has no parts beside it"; return plan; }
            if (parts1 - parts0 >= 1 && YearHeader(g, parts0, cols)) parts0++;
        }
        // With a total column the parts span runs right up to it, gaps included; otherwise it runs
        // from the leftmost to the rightmost numbered column.
        int c1 = cols.Min(), c2 = totalCol >= 0 ? totalCol - 1 : cols.Max();
        // Grid indices are 0-based and Row0 is added, so with Row0 = 5 and parts 1..3 the formulas
        // cover sheet rows 6 to 8.
        int firstRow = g.Row0 + parts0, lastRow = g.Row0 + parts1;
        int firstCol = g.Col0 + c1, lastCol = g.Col0 + c2;
        if (totalRow >= 0)
        {
            // Checks go in the row just below the total row, each one the sum of its parts minus
            // the total, so a result of 0 means the total agrees.
            int row0 = g.Row0 + totalRow + 1;
            int td0 = g.Row0 + totalRow; 
            var stack = new List<int>(cols);
            // The corner total is checked down its column here as well, beside the cross-cast
            // below.
            if (totalCol >= 0 && g.Num[totalRow, totalCol].HasValue) stack.Add(totalCol);
            foreach (int c in stack)
            {
                string letters = CellGeometry.ColLetters(g.Col0 + c);
                plan.Checks.Add(
                    new PlannedCell(
                        row0, g.Col0 + c,
                        string.Format(
                            "=SUM({0}{1}:{2}{3})-{4}{5}",
                            letters, firstRow, letters, lastRow, letters, td0
                        )
                    )
                );
                plan.CheckRows++;
            }
            int labelCol = -1;
            // The label goes beside the checks, in the first column left of the parts that has
            // text on the total row, else in the column just left of the parts.
            for (int c = 0; c < c1 && labelCol < 0; c++)
                if (g.Text[totalRow, c] != null) labelCol = c;
            if (labelCol < 0 && c1 > 0) labelCol = c1 - 1;
            if (labelCol >= 0) plan.Labels.Add(new PlannedCell(row0, g.Col0 + labelCol, "Check"));
        }
        if (totalCol >= 0)
        {
            int col0 = g.Col0 + totalCol + 1;
            string totalLetters = CellGeometry.ColLetters(g.Col0 + totalCol);
            string partLeft = CellGeometry.ColLetters(firstCol), partRight = CellGeometry.ColLetters(lastCol);
            // Only rows that have both a total and at least one part get a check, so blank or
            // header rows inside the span are skipped.
            for (int r = parts0; r <= parts1; r++)
                if (g.Num[r, totalCol].HasValue && RowHasNumber(g, r, cols))
                {
                    int ro = g.Row0 + r;
                    plan.Checks.Add(
                        new PlannedCell(
                            ro, col0,
                            string.Format("=SUM({0}{1}:{2}{3})-{4}{1}", partLeft, ro, partRight, ro, totalLetters)
                        )
                    );
                    plan.CheckCols++;
                }
            // The label sits one row above the first parts row, so it is left out when the parts
            // start on the grid's first row.
            if (parts0 >= 1)
                plan.Labels.Add(new PlannedCell(g.Row0 + parts0 - 1, col0, "Check"));
        }
        // The cross-cast checks that the total column's parts and the total row's parts add up to
        // the same grand total, and is placed diagonally below and right of the corner.
        if (totalRow >= 0 && totalCol >= 0 && g.Num[totalRow, totalCol].HasValue)
        {
            string totalLetters = CellGeometry.ColLetters(g.Col0 + totalCol);
            int ro = g.Row0 + totalRow;
            plan.Checks.Add(
                new PlannedCell(
                    ro + 1, g.Col0 + totalCol + 1,
                    string.Format("=SUM({0}{1}:{2}{3})-SUM({4}{5}:{6}{5})",
                        totalLetters, firstRow, totalLetters, lastRow, CellGeometry.ColLetters(firstCol),
                        ro, CellGeometry.ColLetters(lastCol)
                    )
                )
            );
            plan.CrossCast = true;
        }
        // A total row with a total column but no parts can reach this point with nothing planned.
        if (plan.Checks.Count == 0)
        {
            plan.Why = "the table has no parts to check";
            return plan;
        }
        plan.Found = true;
        plan.Describe = totalRow >= 0 && totalCol >= 0 ? $"total row {g.Row0 + totalRow} and total column {CellGeometry.ColLetters(g.Col0 + totalCol)}"
                      : totalRow >= 0                  ? $"total row {g.Row0 + totalRow}"
                                                       : $"total column {CellGeometry.ColLetters(g.Col0 + totalCol)}";
        return plan;
    }

    private static bool RowHasNumber(CheckGrid g, int i, List<int> cols)
    {
        foreach (int c in cols)
            if (g.Num[i, c].HasValue) return true;
        return false;
    }

    // A first parts row of year headers: numbers that sit whole-valued between 1900 and 2100
    // with no formula, at least two of them - not part of the total, so the checks start just
    // below it rather than sum it.
    private static bool YearHeader(CheckGrid g, int row, List<int> cols)
    {
        int n = 0;
        foreach (int c in cols)
        {
            if (!g.Num[row, c].HasValue) continue;
            // Any formula, fraction or value outside 1900..2100 disqualifies the whole row at
            // once; empty cells are skipped and not counted.
            if (g.Formula[row, c] != null || g.Num[row, c] != Math.Floor(g.Num[row, c].Value)
                || g.Num[row, c] < 1900 || g.Num[row, c] > 2100) return false;
            n++;
        }
        return n >= 2;
    }

    // The sheet's own label beats what a SUM spans: a labelled total is still a total when its sum
    // happens to cover two rows, and an unlabelled row of SUMs over the rows above it still reads as
    // the total its author made it.
    // The bottommost row whose numbered cells are all SUMs over their own column, ending directly
    // above it.
    private static int FindTotalRow(CheckGrid g)
    {
        // The search runs bottom-up, so the lowest qualifying row wins; rows with no numbers are
        // never totals.
        for (int r = g.Rows - 1; r >= 0; r--)
        {
            int numbered = 0;
            for (int c = 0; c < g.Cols; c++)
                if (g.Num[r, c].HasValue) numbered++;
            if (numbered == 0) continue;
            int tlab = -1;
            // Only text to the left of the row's first number counts as its label.
            for (int c = 0; c < g.Cols && tlab < 0; c++)
            {
                if (g.Num[r, c].HasValue) break;
                if (g.Text[r, c] != null) tlab = c;
            }
            if (tlab >= 0 && g.IsTotalLabel(r, tlab)) return r;
            int liked = 0;
            for (int c = 0; c < g.Cols; c++)
            {
                if (!g.Num[r, c].HasValue || g.Formula[r, c] == null) continue;
                var span = g.SumRange?.Invoke(r, c);
                // The SUM must cover this cell's own column only, end on the row just above, and
                // span at least two rows that start inside the grid.
                if (span is { Item2: var ec0, Item4: var ec1, Item3: var er1, Item1: var er0 }
                    && ec0 == g.Col0 + c && ec1 == ec0 && er1 == g.Row0 + r - 1
                    && er0 >= g.Row0 && er0 < er1) liked++;
            }
            // Every numbered cell must be such a SUM, so one typed number or other formula rules
            // the row out; a null SumRange never matches.
            if (liked == numbered) return r;
        }
        return -1;
    }

    // The rightmost column whose numbered cells are all SUMs over their own row, ending directly
    // to its left.
    private static int FindTotalCol(CheckGrid g)
    {
        for (int c = g.Cols - 1; c >= 0; c--)
        {
            int numbered = 0;
            for (int r = 0; r < g.Rows; r++)
                if (g.Num[r, c].HasValue) numbered++;
            if (numbered == 0) continue;
            // A label counts only when it sits above the column's first number.
            for (int r = 0; r < g.Rows && !g.Num[r, c].HasValue; r++)
                if (g.Text[r, c] != null && g.IsTotalLabel(r, c)) return c;
            int liked = 0;
            for (int r = 0; r < g.Rows; r++)
            {
                if (!g.Num[r, c].HasValue || g.Formula[r, c] == null) continue;
                var span = g.SumRange?.Invoke(r, c);
                if (span is { Item1: var er0, Item3: var er1, Item4: var ec1, Item2: var ec0 }
                    && er0 == g.Row0 + r && er1 == er0 && ec1 == g.Col0 + c - 1
                    && ec0 >= g.Col0 && ec0 < ec1) liked++;
            }
            if (liked == numbered) return c;
        }
        return -1;
    }
}
}
