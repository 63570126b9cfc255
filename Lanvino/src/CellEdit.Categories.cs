/*
 * Declares two bit-flag sets for a cell edit: six format categories, with All being their union of
 * 63, and a smaller set whose members reuse those same category bits.
 */
using System;
using System.Drawing;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
    {
        [Flags]
        private enum Cats
        {
            NoneAtAll = 0,
            Number = 1,
            Font = 2,
            Align = 4,
            Border = 8,
            Fill = 16,
            Prot = 32,
            All = 63,
        }

        [Flags]
        internal enum DirectFormats
        {
            None = 0,
            /// <summary>
            /// Joins the number and font bits, so its value is 3.
            /// </summary>
            Checks = global::Lanvino.CellEdit.Cats.Number
                   | global::Lanvino.CellEdit.Cats.Font,
            Alignment = global::Lanvino.CellEdit.Cats.Align,
            Protection = global::Lanvino.CellEdit.Cats.Prot,
        }
    }
}
