using System;
using System.Collections.Generic;

namespace Lanvino
{
    // The read the checks are built from: the sheet's numbers and words as one
    // rectangle, row by column.
    internal sealed class CheckGrid
    {
        // The region's origin on the sheet, so Row0 + the index is the sheet's
        // own row number.
        internal CheckGrid(int row0, int col0, double?[,] num, string[,] text, string[,] formula = null)
        { Row0 = row0; Col0 = col0; Num = num; Text = text; Formula = formula; }
        internal int Row0 { get; }
        internal int Col0 { get; }

        internal double?[,] Num { get; }
        internal string[,] Text { get; }

        // The formulas the region holds, as written.
        internal string[,] Formula { get; }

        // The sum a decision asks about, in the grid's own coordinates => the
        // block the trace reported as summed, or null when none is offered.
        // Installed by Run.
        internal Func<int, int, (int r0, int c0, int r1, int c1)?> SumRange { get; set; }

        // The cells marked as total labels.
        internal bool[,] TotalLabel { get; set; }
        /// <summary>
        /// A grid with no total marks reports every cell as not a label.
        /// </summary>
        internal bool IsTotalLabel(int i, int j) => TotalLabel?[i, j] == true;

        /// <summary>
        /// The size comes from Num; Text and Formula are built with the same dimensions.
        /// </summary>
        internal int Rows => Num.GetLength(0);
        internal int Cols => Num.GetLength(1);
    }

    internal readonly struct PlannedCell
    {
        internal PlannedCell(int row, int col, string text)
        { Row = row; Col = col; Text = text; }
        internal int Row { get; } internal int Col { get; } internal string Text { get; }
        /// <summary>
        /// Anything whose text begins with '=' is a formula; an empty text is not.
        /// </summary>
        internal bool IsFormula => Text.Length > 0 && Text[0] == '=';
    }

    // What the checks will write: the check cells, the labels beside them, and
    // a description of the shape, or why nothing was found.
    internal sealed class CheckPlan
    {
        internal bool Found { get; set; }
        internal string Why { get; set; } = "";
        internal List<PlannedCell> Checks { get; } = new List<PlannedCell>();
        internal List<PlannedCell> Labels { get; } = new List<PlannedCell>();
        internal string Describe { get; set; } = "";

        /// <summary>
        /// These counts fill the status note's shape clause; a zero count leaves its part out.
        /// </summary>
        internal int CheckRows;
        internal int CheckCols;
        internal bool CrossCast;
    }
}
