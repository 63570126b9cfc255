using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// A sequence of recorded actions that undoes and redoes as ONE step.
    ///
    /// With reverseOnUndo, Undo runs the parts newest-to-oldest; Redo always runs
    /// them oldest-to-newest.
    /// </summary>
    internal sealed class CompositeAction : IAction, IPartialAction, IPendingAction, ISnapshotReach, IRebasableAction
    {
        /// <summary>
        /// Part order is the recorded order; Run, Rebase and the recovery composites all rely on
        /// it.
        /// </summary>
        private readonly List<IAction> _parts;
        private readonly bool _reverseOnUndo, _stopOnFailure;

        public CompositeAction(string label, string where, List<IAction> parts,
            bool reverseOnUndo = false, bool stopOnFailure = true)
        {
            Label = label;
            Where = where;
            // The list is stored, not copied, and SplitOffFailedRemainder removes from it, so the
            // caller's list shrinks too.
            _parts = parts;
            _reverseOnUndo = reverseOnUndo;
            _stopOnFailure = stopOnFailure;
        }

        public string Label { get; }

        public string Where { get; }

        public int Count => _parts.Count;

        internal IReadOnlyList<IAction> Parts => _parts;

        /// <summary>
        /// True while any part still has a restore pending.
        /// </summary>
        public bool HasPendingRestore => _parts.Any(p => p is IPendingAction a && a.HasPendingRestore);

        /// <summary>
        /// Every part's sheet, in part order.
        /// </summary>
        public IReadOnlyList<Worksheet> ReachedSheets => SnapshotReach.Union(_parts);

        /// <summary>
        /// The recovery plans of every part that has one, as a composite of their own.
        /// Null when no part is outstanding.
        /// </summary>
        public IAction TakeUndoRecovery()
        {
            var outstanding = new List<IAction>();
            // Each part's TakeUndoRecovery is called exactly once, so any plan it consumes is
            // moved into the new composite.
            foreach (var part in _parts)
                if (part is IPendingAction pending && pending.TakeUndoRecovery() is { } plan)
                    outstanding.Add(plan);
            // The recovery composite keeps this composite's ordering and stop policy, so a retry
            // walks the same way the original did.
            return outstanding.Count == 0
                ? null
                : (IAction)new CompositeAction(Label + " (redo recovery)", Where,
                    outstanding, _reverseOnUndo, _stopOnFailure);
        }

        /// <summary>
        /// Resolved when any part still resolves.
        /// </summary>
        public bool Resolve(out string why)
        {
            // The first part that resolves wins; its why is returned as set, and the fixed message
            // is used only when none resolves.
            foreach (var p in _parts)
                if (p.Resolve(out why))
                    return true;
            why = "none of the sheets it touched are still open";
            return false;
        }

        public bool OnSheet(string wbName, string wsName)
        {
            foreach (var p in _parts)
            {
                // One part throwing does not stop the search; it counts as not on the sheet.
                try { if (p.OnSheet(wbName, wsName)) return true; } catch { }
            }
            return false;
        }

        /// <summary>
        /// Rebase is claimed only when every part can move.
        /// </summary>
        public bool Rebase(string wbName, string wsName, bool wholeRows,
            int index, int count, bool isInsert, bool dryRun)
        {
            // A part that cannot rebase vetoes the whole move. With dryRun false, parts checked
            // before it may already have moved.
            foreach (var p in _parts)
                if (p is not IRebasableAction r
                    || !r.Rebase(wbName, wsName, wholeRows, index, count, isInsert, dryRun))
                    return false;
            return true;
        }

        public ActionResult Undo(Application app, out string note)
            => Run(app, undoing: true, out note);

        public ActionResult Redo(Application app, out string note)
            => Run(app, undoing: false, out note);

        /// <summary>What the last run could not put down — see IPartialAction.</summary>
        private List<IAction> _lastFailed;

        /// <summary>
        /// What the last run's failure left standing, as a composite of its own. Null
        /// when nothing was left standing; taking it consumes it.
        /// </summary>
        public IAction SplitOffFailedRemainder()
        {
            // Both null and empty mean there is nothing to hand back.
            if (_lastFailed == null || _lastFailed.Count == 0) return null;
            var failed = _lastFailed;
            _lastFailed = null;
            // Removal is by reference, so the retained parts leave this composite and live only in
            // the remainder, never in both.
            _parts.RemoveAll(failed.Contains);
            return new CompositeAction(Label + " (remainder)", Where,
                failed, _reverseOnUndo, _stopOnFailure);
        }

        private ActionResult Run(Application app, bool undoing, out string note)
        {
            var names = new List<string>();
            // Cleared first so a remainder from an earlier run can never be split off after this
            // one.
            _lastFailed = null;
            var outcome = CompositeOrder.Run(_parts, undoing, _reverseOnUndo, (IAction p, out IAction retain) =>
            {
                retain = null;
                // The part's own label is shown only when it shares this composite's Where;
                // otherwise its Where identifies it.
                string label = p.Where == Where ? p.Label : p.Where;
                // An unresolvable part is skipped, not failed, so it is neither retained nor
                // counted.
                if (!p.Resolve(out var why)) return PartOutcome.Skip;
                ActionResult r;
                string n;
                // A throwing part is treated like a Failed result: it is retained for retry and
                // may stop the walk.
                try { r = undoing ? p.Undo(app, out n) : p.Redo(app, out n); }
                catch (Exception ex)
                {
                    Log.Error($"{Label}: part {p.Where} threw", ex);
                    retain = p; return PartOutcome.Failed;
                }
                switch (r)
                {
                    case ActionResult.Done:
                    {
                        var result = PartOutcome.Done;
                        // A part that applied only what it could keeps its unreachable
                        // residue retained, so a later Undo puts the WHOLE change back
                        // instead of just what reached this far (IPartialAction).
                        if (p is IPartialAction partial)
                        {
                            var kept = partial.SplitOffFailedRemainder();
                            if (kept != null)
                            {
                                names.Add(kept.Where == Where ? kept.Label : kept.Where);
                                retain = kept;
                                result = PartOutcome.DonePartly;
                            }
                        }
                        if (!string.IsNullOrEmpty(n)) names.Add(n);
                        return result;
                    }
                    case ActionResult.Failed:
                        names.Add(string.IsNullOrEmpty(n) ? label : label + ": " + n);
                        retain = p; return PartOutcome.Failed;
                    // Any other result counts as a Skip and is not retained.
                    default: return PartOutcome.Skip;
                }
            }, stopOnFailure: _stopOnFailure);
            // Retained holds failures, partial residues and parts not attempted, all as later
            // retry material.
            if (outcome.Retained.Count > 0) _lastFailed = outcome.Retained;
            note = $"{outcome.Done} part(s)";
            if (outcome.Failed > 0) note += $", {outcome.Failed} FAILED — retained for retry";
            if (outcome.NotAttempted > 0) note += $", {outcome.NotAttempted} later step(s) not attempted — retained";
            if (names.Count > 0) note += " (" + string.Join(", ", names) + ")";
            // Nothing done and nothing retained means every part was skipped: there is
            // nothing left to put back, so that is a Skip, not a failure.
            return outcome.Done == 0
                ? (outcome.Retained.Count > 0 ? ActionResult.Failed : ActionResult.Skip)
                : ActionResult.Done;
        }
    }

    /// <summary>
    /// A composite's per-part accounting.
    /// </summary>
    internal sealed class CompositeRun<T> where T : class
    {
        /// <summary>Parts put down, including DonePartly.</summary>
        public int Done;
        /// <summary>Parts that failed or left an unreachable residue.</summary>
        public int Failed;
        /// <summary>Parts never run because a failed part precedes them.</summary>
        public int NotAttempted;
        /// <summary>Every failed part (or the residue a part left), plus the parts not attempted.</summary>
        public List<T> Retained = new List<T>();
    }

    /// <summary>
    /// The shared policy for running a composite's parts.
    ///
    /// In an ordered run, a part that failed stops the walk unless stopOnFailure is
    /// false; the parts past a stop are retained and counted as NotAttempted.
    /// </summary>
    internal static class CompositeOrder
    {
        /// <param name="step">
        /// Run one part and say how it ended: the outcome plus the part to retain —
        /// which is the part as handed in, or (a partial rebuild) what is left.
        /// </param>
        internal static CompositeRun<T> Run<T>(
            IReadOnlyList<T> parts, bool undoing, bool ordered,
            PartStep<T> step, bool? stopOnFailure = null) where T : class
        {
            var run = new CompositeRun<T>();
            // A null stopOnFailure means stop; only an explicit false keeps an ordered walk going
            // after a failure.
            bool stop = ordered && stopOnFailure != false;
            // Undoing reverses only an ordered sequence; independent parts
            // put down oldest-to-newest like any redo.
            bool reverse = undoing && ordered;
            int n = parts.Count;
            for (int k = 0; k < n; k++)
            {
                // With reverse, k counts from the end: n = 3 visits indices 2, 1, 0.
                var part = parts[reverse ? (n - 1 - k) : k];
                var outcome = step(part, out var retain);
                if (outcome == PartOutcome.Done) { run.Done++; continue; }
                if (outcome == PartOutcome.Skip) continue;
                // DonePartly landed its share, so it counts as done — its
                // own residue is kept only because it never reached its
                // target, and a later Undo must be allowed to reach it.
                if (outcome == PartOutcome.DonePartly) run.Done++;
                // DonePartly is counted twice, as Done and as Failed, so Done plus Failed can
                // exceed the number of parts.
                run.Failed++;
                // A step that names no retain keeps the part itself.
                run.Retained.Add(retain ?? part);
                if (stop)
                {
                    for (int m = k + 1; m < n; m++)
                    {
                        // Parts not reached are taken in walk order so Retained reads in that same
                        // order.
                        run.Retained.Add(parts[reverse ? (n - 1 - m) : m]);
                        run.NotAttempted++;
                    }
                    break;
                }
            }
            // A reversed walk is flipped back so Retained is in recorded order, the order the
            // remainder composite expects.
            if (reverse) run.Retained.Reverse();
            return run;
        }
    }
}
