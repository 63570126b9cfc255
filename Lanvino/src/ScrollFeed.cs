using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Lanvino
{
    /// <summary>
    /// Excel's own scroll records, read from a real-time event trace: each layer's offsets (275),
    /// its destinations (283) and its glide starts (509), kept per layer handle for the mirror and
    /// the settle to match frames against. A read pass stamps when it began and when its flush ended.
    /// </summary>
    internal sealed class ScrollFeed
    {
        private const int MaxHandles = 64, PerHandle = 512;

        internal static volatile ScrollFeed Current;
        /// <summary>The refresh period of Excel's monitor in ticks; 0 flushes every 1 ms during mirrored glides.</summary>
        internal static long ExcelPeriodTicks;
        internal static volatile bool MirroredGlide;
        /// <summary>Told after each read pass: the records it read and when it began.</summary>
        internal static Action<int, long> Passed;

        private readonly object _lock = new object();
        private readonly Dictionary<uint, (List<EtwSample> Recs, long Changes)> _layers = new Dictionary<uint, (List<EtwSample>, long)>();
        private readonly List<(uint Handle, long Qpc)> _glides = new List<(uint, long)>();
        private readonly AutoResetEvent _wake = new AutoResetEvent(false);

        internal long LastPassBeganQpc, LastFlushEndQpc;
        /// <summary>How long the flush under way has run, in ms; 0 when none is.</summary>
        internal double FlushInFlightMs => LastPassBeganQpc > LastFlushEndQpc
            ? (System.Diagnostics.Stopwatch.GetTimestamp() - LastPassBeganQpc) * 1000.0 / System.Diagnostics.Stopwatch.Frequency : 0;
        internal int Records275, Records283, Records509, HandlesEvicted, Flushes, FlushStalls, ReaderErrors, ListenerErrors;
        internal long BuffersLost, EventsLostEtw;
        internal int HandleCount { get { lock (_lock) return _layers.Count; } }
        internal string Pacing => MirroredGlide && ExcelPeriodTicks > 0
            ? $"flushes every {ExcelPeriodTicks * 1000.0 / System.Diagnostics.Stopwatch.Frequency:0.#} ms" : "flushes every 1 ms";

        private ScrollFeed() { }

        /// <summary>
        /// The running feed, or null with why. The add-in names no trace provider for Excel's
        /// scroll records, so no session can be enabled for them and the feed does not start.
        /// </summary>
        internal static ScrollFeed Ensure(out string why)
        {
            why = "";
            if (Current != null) return Current;
            why = "no event provider for Excel's scroll records is known to the add-in";
            return null;
        }

        internal static void Shutdown()
        {
            var f = Current;
            Current = null;
            f?._wake.Set();
        }

        internal static void NudgeCurrent() => Current?.Nudge();

        /// <summary>A key went to Excel: its records are read at once rather than at the next pace.</summary>
        internal static void KeyNudge() => Current?.Nudge();

        /// <summary>Asks the reader for a pass now.</summary>
        internal void Nudge() => _wake.Set();

        /// <summary>One record read: kept under its layer, the change count moving when the offset or size does.</summary>
        private void Add(EtwSample s, int id)
        {
            lock (_lock)
            {
                if (id == 509) { Records509++; _glides.Add((s.Handle, s.EventQpc)); if (_glides.Count > PerHandle) _glides.RemoveAt(0); return; }
                if (id == 283) { Records283++; return; }
                Records275++;
                if (!_layers.TryGetValue(s.Handle, out var l))
                {
                    if (_layers.Count >= MaxHandles)
                    {
                        uint old = _layers.OrderBy(kv => kv.Value.Recs.Count == 0 ? 0 : kv.Value.Recs[kv.Value.Recs.Count - 1].EventQpc).First().Key;
                        _layers.Remove(old);
                        HandlesEvicted++;
                    }
                    l = (new List<EtwSample>(), 0);
                }
                var last = l.Recs.Count > 0 ? l.Recs[l.Recs.Count - 1] : default;
                if (l.Recs.Count == 0 || last.X != s.X || last.Y != s.Y || last.W != s.W || last.H != s.H) l.Changes++;
                l.Recs.Add(s);
                if (l.Recs.Count > PerHandle) l.Recs.RemoveAt(0);
                _layers[s.Handle] = l;
            }
        }

        /// <summary>The layer's records stamped in [lo, hi], appended to into.</summary>
        internal void Recent(uint handle, long lo, long hi, List<EtwSample> into)
        {
            lock (_lock)
                if (_layers.TryGetValue(handle, out var l))
                    into.AddRange(l.Recs.Where(s => s.EventQpc >= lo && s.EventQpc <= hi));
        }

        internal bool TryLast(uint handle, out EtwSample last, out long changes)
        {
            lock (_lock)
            {
                if (_layers.TryGetValue(handle, out var l) && l.Recs.Count > 0) { last = l.Recs[l.Recs.Count - 1]; changes = l.Changes; return true; }
                last = default; changes = 0;
                return false;
            }
        }

        /// <summary>Every layer's newest record with its change count.</summary>
        internal List<(EtwSample S, long Ch)> Snapshot()
        {
            lock (_lock)
                return _layers.Values.Where(l => l.Recs.Count > 0).Select(l => (l.Recs[l.Recs.Count - 1], l.Changes)).ToList();
        }

        /// <summary>
        /// The record that places a frame at target: the newest of the layers' records up to
        /// target plus lead. Pending while no pass has read that far; Gliding when a glide began
        /// after that record and before target.
        /// </summary>
        internal EtwFate Match(uint handle, uint[] handles, long target, long lead, out EtwSample e)
        {
            e = default;
            bool any = false;
            lock (_lock)
            {
                foreach (uint h in handles)
                {
                    if (!_layers.TryGetValue(h, out var l)) continue;
                    foreach (var s in l.Recs)
                        if (s.EventQpc <= target + lead && (!any || s.EventQpc > e.EventQpc)) { e = s; any = true; }
                }
                if (!any) return LastPassBeganQpc <= target + lead ? EtwFate.Pending : EtwFate.NoData;
                long at = e.EventQpc;
                if (_glides.Any(g => g.Handle == handle && g.Qpc > at && g.Qpc <= target)) return EtwFate.Gliding;
            }
            return LastPassBeganQpc <= target + lead ? EtwFate.Pending : EtwFate.Value;
        }

        /// <summary>What the records since since say: Nothing, Moving (the newest still moves) or Arrived; newest is its stamp.</summary>
        internal OverlayHost.RecordRest RestSince(long since, out long newest, out string why)
        {
            newest = 0;
            EtwSample n = default;
            lock (_lock)
                foreach (var l in _layers.Values)
                    foreach (var s in l.Recs)
                        if (s.EventQpc > since && s.EventQpc > newest) { newest = s.EventQpc; n = s; }
            if (newest == 0) { why = "no record since the input"; return OverlayHost.RecordRest.Nothing; }
            why = n.IsMoving ? "the newest record still moves" : "the newest record is at rest";
            return n.IsMoving ? OverlayHost.RecordRest.Moving : OverlayHost.RecordRest.Arrived;
        }
    }
}
