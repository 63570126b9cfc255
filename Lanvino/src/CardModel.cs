using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>What one hover card says: its head, its formula as runs, its rows and why it holds nothing.</summary>
    internal sealed class CardModel
    {
        internal string Address, Note, Abstain, Shown, FormulaText, Origin;
        internal readonly List<CardRow> Rows = new List<CardRow>();
        internal readonly List<FormulaRun> Runs = new List<FormulaRun>();
        internal long More;             // rows not listed, shown as "+N more"
        internal bool ValueIsError, IsConstant, Empty, ShownUnformatted;
    }
}
