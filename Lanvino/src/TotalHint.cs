namespace Lanvino
{
    // What the selection's shape says about its totals: a one-row selection is the total row, a
    // one-column selection the total column, anything else says nothing.
    internal enum TotalHint
    {
        None,
        SelectionIsTotalRow,
        SelectionIsTotalColumn,
    }
}
