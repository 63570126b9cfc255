namespace Lanvino
{
    /// <summary>The part of an inbound reply an unread entry came from.</summary>
    internal enum InboundPart { Sheets, Names, Unchecked }
}
