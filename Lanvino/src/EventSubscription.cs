using System;

namespace Lanvino;

/// <summary>
/// A handle's seat at one dispatcher: its name, its order, and the dispatcher's
/// removal, run on Dispose.
/// </summary>
internal sealed class EventSubscription : IDisposable
{
    private readonly Action<EventSubscription> _remove;

    internal EventSubscription(string name, EventOrder order, Action<EventSubscription> remove)
    {
        Name = name;
        Order = order;
        _remove = remove;
    }

    internal string Name { get; }
    internal EventOrder Order { get; }
    internal bool Removed { get; set; }

    /// <summary>
    /// Disposing delegates removal to the dispatcher that issued the seat; whether a repeated
    /// Dispose is harmless depends on that removal.
    /// </summary>
    public void Dispose() => _remove(this);
}
