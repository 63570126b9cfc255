namespace Lanvino;

/// <summary>
/// One observation of a cell surface: the value where the question had a single answer across the range, or why there wasn't -
/// <see cref="ReadState.Mixed"/> (the cells differ) or <see cref="ReadState.Unread"/> (nothing could be read).
/// </summary>
internal readonly struct Answer<T>
{
    private readonly T? _value;
    internal readonly ReadState State;
    private readonly string? _why;

    /// <summary>The reason an answer is not known (<see cref="ReadState.Mixed"/>/<see cref="ReadState.Unread"/>) - for
    /// logging, not for anything user-visible. Null for a known answer.</summary>
    internal string Why => State == ReadState.Known ? null! : _why ?? "never read (an answer nothing built)";

    /// <summary>
    /// _why can be null for a known answer; Why reports null for a known state and never reads
    /// _why.
    /// </summary>
    private Answer(T? value, ReadState state, string why) { _value = value; State = state; _why = why; }
    internal static Answer<T> Of(T value) => new(value, ReadState.Known, null!);
    internal static Answer<T> Mixed(string why = "the cells differ") => new(default, ReadState.Mixed, why);
    internal static Answer<T> Unread(string why) => new(default, ReadState.Unread, why);
    internal bool Known => State == ReadState.Known;
    /// <summary>
    /// When the state is not known, value is default and must not be used.
    /// </summary>
    internal bool Is(out T value) { value = _value!; return State == ReadState.Known; }
    public override string ToString() => State == ReadState.Known ? $"Known({_value})" : $"{State}({Why})";
}
