namespace Lanvino
{
    /// <summary>
    /// Where a handler runs among an event's handlers (<see cref="EventSink{T}"/> sorts by it): the
    /// model's dirty marks first, so every later handler reads the change; then the watches of open
    /// dialogs, navigation, idle work, the offers, and last the typed-edit watch.
    /// </summary>
    internal enum EventOrder { Model, Watch, Navigation, Idle, Offer, TypedEdit }
}
