using System.Runtime.InteropServices;

namespace Lanvino;

/// <summary>
/// Per-feature logging for a skip that does not surface by itself: it keeps whether the first answer was already given,
/// reads the current Enter/Tab key state, and rates repeats, so a caller that finds nothing to do can say so once.
/// </summary>
internal static class OnceLog
{
    /// <summary>Every miss from the start, up to this many, and then rarely.</summary>
    private const int MissFull = 10;
    /// <summary>Past <see cref="MissFull"/>, log one line in this many.</summary>
    private const int MissEvery = 50;

    [DllImport("user32.dll")]
    private static extern short GetKeyState(int vk);

    /// <summary>
    /// Seen also serves as the lock for Misses, so one lock covers both collections.
    /// </summary>
    private static readonly HashSet<string> Seen = [];
    /// <summary>feature to times missed, kept past the cap so the showing thins out instead of ceasing outright.</summary>
    private static readonly Dictionary<string, int> Misses = [];

    /// <summary>The Enter and Tab key states at the moment of the call, in hex; 0x8000 is the key-down bit.</summary>
    internal static string Keys() =>
        $"GetKeyState Enter=0x{unchecked((ushort) GetKeyState(0x0D)):X4} Tab=0x{unchecked((ushort) GetKeyState(0x09)):X4}";

    /// <summary>The commit decision - an Enter the caller may end the box on, or a skip - logged once per feature and
    /// decision, with the keys beside it. The decision alone is what is judged repeated, so the keys never make a
    /// line new.</summary>
    internal static void Gate(string feature, string decision)
        => Say(feature, decision + " [" + Keys() + "]", always: true, key: decision);

    /// <summary>One line per feature+answer, the first time it is given.</summary>
    /// <param name="feature">The feature's own name.</param>
    /// <param name="reason">What was decided and why.</param>
    /// <param name="always">The reason is a decision of its own, logged as it stands rather than as "nothing done".</param>
    /// <param name="key">What is judged repeated, when not the whole reason - for example a decision whose reason carries keys.</param>
    internal static void Say(string feature, string reason, bool always = false, string? key = null)
    {
        lock (Seen)
            if (!Seen.Add(feature + "|" + (key ?? reason))) return;
        Log.Info(always ? $"{feature}: {reason}" : $"{feature}: nothing done - {reason}");
    }

    /// <summary>A typed commit that could not be armed: logged the first <see cref="MissFull"/> times a session, then
    /// one in <see cref="MissEvery"/>.</summary>
    internal static void Miss(string feature, string reason)
    {
        int n;
        lock (Seen)
        {
            // A feature not yet in the map starts at 0, so its first miss counts as #1.
            Misses.TryGetValue(feature, out n);
            Misses[feature] = n = n + 1;
        }
        // The count is never capped: #1 to #10 are logged, then #50, #100, #150 and so on.
        if (n <= MissFull || n % MissEvery == 0)
            Log.Info($"{feature}: typed commit not armed (#{n} this session) - {reason} [{Keys()}]");
    }
}

/// <summary>
/// A per-key tally of a diagnostic and a rate for logging it. At most 128 keys a session: past that everything files
/// under "(other)".
/// </summary>
/// <param name="label">The feature's own name, in its log lines.</param>
internal sealed class RatedLog(string label)
{
    /// <summary>Past the first, one in this many of the same diagnostic is logged.</summary>
    internal const int FailureEvery = 100;

    private readonly Dictionary<string, (int Count, long Logged)> _rated = new();
    private readonly System.Diagnostics.Stopwatch _clock = System.Diagnostics.Stopwatch.StartNew();

    /// Tally a diagnostic and log it at a rate: the first, then repeats now and then, and at least once a minute.
    internal void Note(string key, string message)
    {
        try
        {
            int count;
            bool show;
            lock (_rated)
            {
                // Once 128 distinct keys exist, every new key files under "(other)", while keys
                // already present keep their own tally.
                if (!_rated.ContainsKey(key) && _rated.Count >= 128) key = "(other)";   // cap distinct keys per session
                _rated.TryGetValue(key, out var have);
                count = have.Count + 1;
                var now = _clock.ElapsedMilliseconds;
                // Overdue on the clock, as well as every FailureEvery-th, so a storm of the same diagnostic
                // still shows once a minute.
                show = count == 1 || count % FailureEvery == 0 || now - have.Logged >= 60_000;
                // The timestamp moves forward only when a line is shown, so the one-minute clock
                // runs from the last logged line, not the last occurrence.
                _rated[key] = (count, show ? now : have.Logged);
            }
            if (show) Log.Info($"{label}: {message} (#{count})");
        }
        catch { }   // a tally is never a reason to remove the diagnostic
    }

    /// A why-nothing-was-done gate line - the key is the decision itself, and it carries the Enter/Tab key state.
    internal void Gate(string decision)
        => Note(decision, $"{decision} [{OnceLog.Keys()}]");

    /// A failure logged in full the first time, then counted: one in FailureEvery is logged as a warning.
    internal void Failure(string key, Exception ex, string first, Func<int, string> later)
    {
        try
        {
            int count;
            lock (_rated)
            {
                if (!_rated.ContainsKey(key) && _rated.Count >= 128) key = "(other)";   // cap distinct keys per session
                _rated.TryGetValue(key, out var have);
                count = have.Count + 1;
                // The Logged time is kept as it is, so Failure tallies never reset Note's
                // one-minute clock for a shared key.
                _rated[key] = (count, have.Logged);
            }
            // The exception itself is logged only the first time; later failures report only their
            // count.
            if (count == 1) Log.Error(first + " (logged once; later ones are counted)", ex);
            else if (count % FailureEvery == 0) Log.Warn($"{later(count)} (#{count} this session)");
        }
        catch { }   // a tally is never a reason to remove the diagnostic
    }

    /// The counts to include in another feature's heartbeat, without saying a word until something actually went wrong.
    internal string Counts()
    {
        lock (_rated)
            return _rated.Count == 0
                ? "none"
                : string.Join(", ", _rated.OrderByDescending(kv => kv.Value.Count).Take(6)
                    .Select(kv => $"{kv.Key}={kv.Value.Count}"));
    }
}
