namespace Lanvino;

/// <summary>
/// One handle's share of the event nesting depth, with its ceiling.
/// </summary>
internal sealed class EventNesting
{
    /// <summary>
    /// The ceiling on this handle's nesting depth.
    /// </summary>
    internal const int NestCap = 8;
    internal int Depth { get; set; }
}
