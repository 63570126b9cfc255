namespace Lanvino
{
    /// <summary>One precedent row of the card; Sheet, Row and Col are set only when the row can be jumped to.</summary>
    internal sealed class CardRow
    {
        internal string Role, Reason, Address, Shown, Sheet, Book;
        internal int Row, Col, Slot;
        internal bool IsRange, IsError, Unformatted;
        internal CardTag Tag;
    }
}
