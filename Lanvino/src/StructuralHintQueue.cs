using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// Pending structural highlight steps, each for one workbook and sheet and each
    /// with its own expiry. Kept apart from the window and the clock, so that the
    /// caller passes "now" in and tests can drive it.
    ///
    ///   - starting a new pass REPLACES every pending step instead of appending one;
    ///   - taking a step pulls every other pending step's expiry in to at most
    ///     AbsorbWindow from now, so the whole pass runs out on one clock.
    /// </summary>
    internal sealed class StructuralHintQueue
    {
        /// <summary>How long the remaining steps may still be taken once one of
        /// them has been taken.</summary>
        internal static readonly TimeSpan AbsorbWindow = TimeSpan.FromSeconds(1);

        /// <summary>One pending step: the workbook, the sheet and its bands.</summary>
        internal sealed class Step
        {
            internal Step(string wb, string ws, List<(bool, int, int, bool)> bands)
            {
                Wb = wb;
                Ws = ws;
                Bands = bands;
            }
            internal string Wb { get; }
            internal string Ws { get; }
            internal List<(bool, int, int, bool)> Bands { get; }
        }

        private readonly List<(Step, DateTime)> _pending = new List<(Step, DateTime)>();

        internal int Count { get { return _pending.Count; } }

        internal void Clear() { _pending.Clear(); }
        internal bool Has(string wb, string ws, DateTime now)
        {
            // Expired steps still sit in the list until the next Take, so the expiry is checked
            // here as well; a step whose expiry equals now still counts.
            return _pending.Exists(p => p.Item2 >= now && p.Item1.Wb == wb && p.Item1.Ws == ws);
        }

        /// <summary>Start a new pass, dropping whatever was outstanding: replacing,
        /// not appending. Steps without bands are not queued.</summary>
        internal void Set(IEnumerable<Step> steps, DateTime now, TimeSpan fresh)
        {
            _pending.Clear();
            // Expiry is now + fresh for every step, so a zero or negative fresh leaves steps that
            // Has never reports.
            foreach (Step step in steps)
                if (step.Bands.Count > 0) _pending.Add((step, now + fresh));
        }

        /// <summary>The pending step for this workbook and sheet, or null. Expired
        /// steps are dropped first; once a step is taken, every other pending step
        /// that would outlive now + AbsorbWindow is cut back to that point, so one
        /// clock ends the pass.</summary>
        internal Step Take(string wb, string ws, DateTime now)
        {
            // Only steps whose expiry is already past are dropped, so one that expires exactly now
            // can still be taken.
            _pending.RemoveAll(p => p.Item2 < now);
            // Only the first match is taken; with two pending steps for one sheet, the other stays
            // queued under the shortened deadline.
            int i = _pending.FindIndex(p => p.Item1.Wb == wb && p.Item1.Ws == ws);
            if (i < 0) return null;
            Step step = _pending[i].Item1;
            _pending.RemoveAt(i);
            DateTime deadline = now + AbsorbWindow;
            // Expiries are only ever pulled in, never pushed out: a step due to run out sooner
            // than the deadline keeps its own expiry.
            for (int k = 0; k < _pending.Count; k++)
                if (_pending[k].Item2 > deadline)
                    _pending[k] = (_pending[k].Item1, deadline);
            return step;
        }
    }
}
