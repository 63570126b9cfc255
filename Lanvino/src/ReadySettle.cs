using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// A deferral pipeline in one place: an edit queues its record, a steady 150 ms timer takes it away and re-checks
/// while an edit box is still open or Excel is not ready. Each feature owns its own record, its own window and what
/// running the decision means.
/// </summary>
/// <param name="label">This feature's own name, in its log lines.</param>
/// <param name="expireMs">Give-up window. Past it a queued edit is stale; settling it would apply an edit the user has moved on from.</param>
internal sealed class ReadySettle<T>(string label, int expireMs, Action<Application, T> run)
{
    /// How long the steady timer waits between checks.
    internal const int IntervalMs = 150;

    private bool _has;
    private T _rec = default!;
    private int _at;
    private System.Windows.Forms.Timer? _timer;

    /// <summary>
    /// The subtraction is unchecked, so the age stays correct when TickCount wraps past
    /// int.MaxValue into negatives; at 2,000 ms with expireMs 1,500, the record is stale.
    /// </summary>
    private bool Fresh => _has && unchecked(Environment.TickCount - _at) <= expireMs;

    /// An edit, or a commit of the typed box, has been recorded: hold it until it can be settled.
    /// <param name="rec">The edit, or the state it implies.</param>
    internal void Queue(T rec)
    {
        _rec = rec;
        _has = true;
        _at = Environment.TickCount;
        // Every edit starts the whole window again, so the last edit is the one tried once the typing stops.
        if (_timer == null) _timer = NewTimer();
        // Stopping and then starting resets the 150 ms countdown, so a burst of edits only ticks
        // 150 ms after the last one.
        _timer.Stop();
        _timer.Start();
    }

    /// Take the pending edit, if there is one. Stale ones give up quietly.
    /// <param name="only">When set, only an edit it accepts is taken - and survives if it does not.</param>
    internal T? Take(Func<T, bool>? only = null)
    {
        if (!_has) { _timer?.Stop(); return default; }
        // A record the filter rejects keeps its slot and its timer, so the steady check can still
        // settle it later.
        if (only != null && !only(_rec)) return default;   // not this one - it survives
        var fresh = Fresh;
        var rec = _rec;
        // A stale record is cleared along with a fresh one; either way the slot ends up empty.
        Clear();
        return fresh ? rec : default;
    }

    /// <summary>An edit is waiting.</summary>
    internal bool Waiting => _has;

    /// Drop the pending edit and silence its timer.
    internal void Clear()
    {
        _has = false;
        _rec = default!;
        // Clear also runs from Dispose and from the tick, so a throw from Stop is not allowed to
        // stop the record being dropped.
        try { _timer?.Stop(); } catch { }
    }

    /// Stand down - on a feature dispose, or ahead of the next session.
    internal void Dispose()
    {
        Clear();
        try { _timer?.Dispose(); } catch { }
        _timer = null;
    }

    /// <summary>The steady check: take the pending edit away; re-check while an edit box is still open.</summary>
    private System.Windows.Forms.Timer NewTimer()
    {
        var t = new System.Windows.Forms.Timer { Interval = IntervalMs };
        t.Tick += (_, _) =>
        {
            // The timer is stopped first so a slow check or run cannot overlap the next tick; it
            // restarts only through the wait branch or a fresh Queue.
            t.Stop();
            try
            {
                // Take or Clear may already have emptied the slot between the start and this tick.
                if (!_has) return;
                if (TypingWatch.EditorOpen() || !OfferApp.Get().Ready)
                {
                    // Editing (our own detector - see TypingWatch) or recalculating - wait for it to finish, on a timer
                    // of its own rather than on the user's next edit.
                    if (Fresh) t.Start(); else Clear();
                    return;
                }
                var app = OfferApp.Get();
                // The record is copied out and cleared before running, so an edit queued by the
                // run itself becomes a new pending record and is not wiped afterwards.
                var rec = _rec;
                var fresh = Fresh;
                Clear();
                if (fresh) run(app, rec);   // an edit the user has moved on from is dropped
            }
            catch (Exception ex)
            {
                // Logged and not rethrown, because an exception escaping a WinForms timer tick
                // would reach Excel's message loop.
                Log.Info($"{label}: the edit could not be checked ({ex.GetType().Name}: {ex.Message})");
            }
        };
        return t;
    }
}
