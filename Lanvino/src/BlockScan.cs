using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {
  // Finding where things are by reading the sheet in a few big blocks rather than one cell at a
  // time.
  internal static class BlockScan {
    internal sealed class BudgetExceeded : Exception {
      // A sheet too large for the budget to cover is reported as one, rather than half-coloured.
      internal BudgetExceeded() : base("the block search ran out of reads") { }
    }

    // Every block found in `rect`, once, each with the cell it was found from.
    //
    // `ask` is handed a sub-range and answers true, false or something else. False drops the
    // range; true takes the block its top-left cell is in, as `blockOf` gives it, and searches
    // what that block leaves of the range; anything else halves the range along its long side.
    // `blockOf` is allowed to fail.
    internal static List<(Excel.Range Cell, Excel.Range Block)> Find(
        Excel.Range rect, Func<Excel.Range, object> ask, Func<Excel.Range, Excel.Range> blockOf,
        ref int budget) {
      Excel.Worksheet ws = rect.Worksheet;
      var found = new List<(Excel.Range, Excel.Range)>();
      HashSet<(int, int, int, int)> seen = new HashSet<(int, int, int, int)>();
      Stack<(int, int, int, int)> work = new Stack<(int, int, int, int)>();
      int r0 = rect.Row, c0 = rect.Column;
      work.Push((r0, c0, r0 + rect.Rows.Count - 1, c0 + rect.Columns.Count - 1));
      while (work.Count > 0) {
        var (r1, c1, r2, c2) = work.Pop();
        if (r1 > r2 || c1 > c2) continue;
        // Each range popped costs one read, so a sheet the budget cannot cover throws instead of
        // returning part of its blocks.
        if (--budget < 0) throw new BudgetExceeded();
        bool alone = r1 == r2 && c1 == c2;
        Excel.Range sub = alone
            ? (Excel.Range)ws.Cells[r1, c1]
            : ws.Range[(Excel.Range)ws.Cells[r1, c1], (Excel.Range)ws.Cells[r2, c2]];
        object ok;
        // A failing question counts as no answer, so the range is halved rather than lost. A
        // single cell with no answer is simply dropped.
        try { ok = ask(sub); } catch { ok = null; }
        if (ok is bool b && !b) continue;   // nothing in it belongs
        // bool true: off goes the block its top-left cell is in.
        if (ok is bool ans && ans) {
          Excel.Range at = alone ? sub : (Excel.Range)ws.Cells[r1, c1];   // the caller's cell
          Excel.Range block;
          try { block = blockOf(at); }
          catch (Exception e) when (!(e is ExcelRepeat.Withheld)) { block = null; }
          if (block == null) throw new InvalidOperationException(
              at.Address[false, false, Excel.XlReferenceStyle.xlA1] +
              " is in a block whose extent could not be read");
          int br = block.Row, bc = block.Column;
          int br2 = br + block.Rows.Count - 1, bc2 = bc + block.Columns.Count - 1;
          // It has to contain the cell it was asked about.
          if (br > r1 || bc > c1 || br2 < r1 || bc2 < c1)
            throw new InvalidOperationException(at.Address[false, false, Excel.XlReferenceStyle.xlA1] +
                "'s block " + block.Address[false, false, Excel.XlReferenceStyle.xlA1] + " does not contain it");
          // A block that reaches across a halving line is met again from the other half. It is
          // kept only once, with the first cell it was found from.
          if (seen.Add((br, bc, br2, bc2))) found.Add((at, block));
          // What the block leaves of the range, in two pieces.
          int rr = Math.Min(r2, br2), cc = Math.Min(c2, bc2);
          // The piece under the block spans the full width of the range. Example: rows 1–10,
          // columns 1–4 and a block at rows 1–3, columns 1–2 leave rows 4–10 by columns 1–4 here,
          // and rows 1–3 by columns 3–4 to the right. The Min clamps a block that runs past the
          // range.
          work.Push((rr + 1, c1, r2, c2));   // under the block
          work.Push((r1, cc + 1, rr, c2));   // right of it
        } else if (!alone) {
          // No answer: halve it along the long side and ask of each half.
          if (r2 - r1 >= c2 - c1) {
            // Rows 1–10 give m = 5, so the halves are 1–5 and 6–10.
            int m = r1 + (r2 - r1) / 2;
            work.Push((m + 1, c1, r2, c2));
            work.Push((r1, c1, m, c2));
          } else {
            int m = c1 + (c2 - c1) / 2;
            work.Push((r1, m + 1, r2, c2));
            work.Push((r1, c1, r2, m));
          }
        }
      }
      return found;
    }
  }
}
