namespace Lanvino
{
    /// <summary>The state of an <see cref="Answer{T}"/>: an answer nothing built reads as Unread.</summary>
    internal enum ReadState { Unread, Known, Mixed }
}
