using System.Collections.Generic;

namespace Lanvino;

/// <summary>
/// Which number formats are date or time formats, asked of the engine
/// (number_format_kind) in one call per batch. Answers are remembered for the
/// process in a bounded cache.
/// </summary>
internal sealed class DateFormatKinds
{
    private readonly Dictionary<string, bool> _isDate = new(System.StringComparer.Ordinal);
    // Process-wide answers; cleared whole when a batch would pass the ceiling.
    private const int MaxKnown = 4096;
    private static readonly Dictionary<string, bool> Known = new(System.StringComparer.Ordinal);
    internal static readonly DateFormatKinds None = new();

    /// Why the engine could not be asked this run, or null. Date-hinted values
    /// then wear the fallback format.
    internal string? Refusal { get; private set; }

    /// The distinct formats the engine was actually asked about.
    internal int Asked { get; private set; }

    internal static DateFormatKinds Classify(IEnumerable<string?> formats)
    {
        var kinds = new DateFormatKinds();
        var pending = new List<string>();
        foreach (var fmt in formats)
        {
            // Empty and null formats are never asked about, and duplicates in one batch are asked
            // only once.
            if (fmt is { Length: > 0 } && !kinds._isDate.ContainsKey(fmt))
            {
                if (Known.TryGetValue(fmt, out var known))
                    kinds._isDate[fmt] = known;
                else
                {
                    // A pending format counts as not a date until the engine answers, so a failed
                    // call leaves the fallback format in force.
                    kinds._isDate[fmt] = false;
                    pending.Add(fmt);
                }
            }
        }
        kinds.Asked = pending.Count;
        if (pending.Count == 0) return kinds;
        try
        {
            using var reply = EngineAsk.Ask(null, "number_format_kind", new { formats = pending });
            var doc = reply.Root;
            if (!reply.Ok)
            {
                kinds.Refusal = JsonRead.Str(doc, "error") ?? "the engine refused number_format_kind";
                Log.Error($"number_format_kind refused ({kinds.Refusal}); date-hinted values wear the fallback format", null);
                return kinds;
            }
            // The cache is cleared whole rather than trimmed, so it never holds more than the
            // ceiling plus one batch's answers.
            if (Known.Count + pending.Count > MaxKnown) Known.Clear();
            foreach (var rec in doc.GetProperty("results").EnumerateArray())
            {
                var text = rec.GetProperty("input").GetString();
                // Answers are keyed by the engine's echoed input, so an answer for a format not
                // asked about adds a new entry instead of replacing one.
                if (text is not null)
                    Known[text] = kinds._isDate[text] = rec.GetProperty("is_date").GetBoolean();
            }
        }
        catch (System.Exception ex)
        {
            kinds.Refusal = ex.Message;
            Log.Error("number_format_kind failed; date-hinted values wear the fallback format", ex);
        }
        return kinds;
    }

    internal bool IsDate(string? fmt) =>
        fmt is { Length: > 0 } && _isDate.TryGetValue(fmt, out var d) && d;
}
