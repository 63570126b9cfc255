using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>Busy-gated dispatch queue with latest-wins collapsing for some message types.
    /// Messages posted while a run is in progress wait and are drained in order before the first caller returns.</summary>
    internal sealed class ExplorerQueue
    {
        // for these types a newer waiting message replaces an older one, which is refused
        internal static readonly HashSet<string> LatestWins = new HashSet<string> { "focus", "navigate", "token", "formulaValues", "evalBatch" };

        private readonly Action<string, string> _run;
        private readonly Action<string, string> _refuse;   // superseded entries get a reply here
        // an invoke that throws is reported here and does not leave _busy set
        private readonly Action<Exception> _failed;
        private readonly List<(string Type, string Json)> _waiting = new List<(string, string)>();
        private bool _busy;

        internal ExplorerQueue(Action<string, string> run, Action<string, string> refuse, Action<Exception> failed = null)
        { _run = run; _refuse = refuse; _failed = failed; }

        internal bool Busy => _busy;
        internal int Waiting => _waiting.Count;

        /// <summary>
        /// Post is re-entrant from inside _run, and is meant for a single thread: a nested call
        /// only queues.
        /// </summary>
        internal void Post(string type, string json)
        {
            if (_busy)
            {
                // supersede or queue
                if (LatestWins.Contains(type))
                {
                    // A latest-wins type holds at most one waiting entry; the older one is refused
                    // and the new one goes to the back of the queue.
                    var stale = _waiting.FindIndex(w => w.Type == type);
                    if (stale >= 0)
                    {
                        var w = _waiting[stale];
                        _waiting.RemoveAt(stale);
                        Refuse(w);
                    }
                }
                _waiting.Add((type, json));
                return;
            }
            _busy = true;
            try
            {
                // The first message is never refused, because it is run at once.
                Run(type, json);
                // anything posted mid-run drains FIFO before the caller returns
                while (_waiting.Count > 0)
                {
                    var next = _waiting[0];
                    _waiting.RemoveAt(0);
                    // Messages queued while draining are picked up by the same loop; finally
                    // clears _busy even if a callback throws.
                    Run(next.Type, next.Json);
                }
            }
            finally { _busy = false; }
        }

        // drops every waiting message except findings and sendReady ones
        internal void Clear() => _waiting.RemoveAll(w => !w.Type.StartsWith("findings", StringComparison.Ordinal) && !w.Type.StartsWith("sendReady", StringComparison.Ordinal));

        private void Run(string type, string json)
        {
            try { _run(type, json); }
            catch (Exception ex) { _failed?.Invoke(ex); }
        }

        private void Refuse((string Type, string Json) w)
        {
            try { _refuse(w.Type, w.Json); }
            catch (Exception ex) { _failed?.Invoke(ex); }
        }
    }
}
