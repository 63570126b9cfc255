using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// The order-bar's travel — Back (the visited path in reverse) and the clickable drill breadcrumb
    /// (root ▸ …), as PURE state. Window-free and COM-free so every transition is testable without Excel:
    /// <see cref="Plan"/> computes the next state from the current one, <see cref="Commit"/> applies it.
    /// The two axes stay disjoint: <c>history</c> retraces visited NODES (Back target); <c>drill</c> is the
    /// chain you reached them by. A drill may coincide with a history node, but the Back stack never
    /// reorders to mirror the drill path.
    /// </summary>
    internal sealed class TraceNavigation<T> where T : class
    {
        /// <summary>The bound on retraced nodes.</summary>
        internal const int HistoryCap = 50;

        private readonly Func<T, bool> _alive;
        private List<T> _history = new List<T>();
        private List<T> _drill = new List<T>();

        /// <summary>
        /// alive decides whether a node's window is still open; Plan and TryBack skip nodes it
        /// rejects.
        /// </summary>
        internal TraceNavigation(Func<T, bool> alive) { _alive = alive; }

        /// <summary>The node the window shows now (null before the first).</summary>
        internal T Current { get; private set; }

        /// <summary>The drill chain to <see cref="Current"/>.</summary>
        internal IReadOnlyList<T> DrillPath => _drill;

        /// <summary>Visited nodes, oldest first, retraced by Back.</summary>
        internal IReadOnlyList<T> History => _history;

        /// <param name="push">The target is the NEXT VISITED NODE, so the outgoing current is
        /// pushed for Back to retrace. A drill that stays at the same anchor pushes nothing:
        /// Back then steps over the whole run in one press.</param>
        /// <param name="mode">The drill axis, independent of <paramref name="push"/>:
        /// Reset restarts the chain at the target, Push appends it, any other mode replaces
        /// the last step.</param>
        /// <param name="truncateDrillTo">Index of the last drill step kept. Null leaves the
        /// chain to <paramref name="mode"/>.</param>
        /// <param name="popHistoryFrom">Index of the first retraced node to discard — Back pops the
        /// visited node it is about to answer AND any stale tail above it. Null leaves the stack alone.</param>
        internal Pending Plan(T target, bool push, PathMode mode,
            int? truncateDrillTo = null, int? popHistoryFrom = null)
        {
            // Plan only works on copies, so nothing changes until Commit; a plan dropped
            // uncommitted leaves the state untouched.
            var history = new List<T>(_history);
            // An out-of-range cut is ignored. With 5 nodes and cut 3, nodes 3 and 4 are removed
            // and 0 to 2 stay.
            if (popHistoryFrom is int cut && cut >= 0 && cut < history.Count) history.RemoveRange(cut, history.Count - cut);
            // Re-selecting the current node pushes nothing, so Back never lands on the node
            // already shown.
            if (push && Current != null && !ReferenceEquals(Current, target))
            {
                // A node whose window died rides no stack.
                history.RemoveAll(h => !_alive(h));
                // Dead nodes are pruned only when something is pushed, so a plan without a push
                // can keep dead entries that TryBack then skips.
                history.Add(Current);
                // The oldest nodes go first: with 51 entries, index 0 is dropped to keep 50.
                if (history.Count > HistoryCap) history.RemoveRange(0, history.Count - HistoryCap);
            }
            var drill = new List<T>(_drill);
            // keep is the last index retained: with 4 steps and keep 1, steps 2 and 3 go. An
            // out-of-range keep leaves the chain alone.
            if (truncateDrillTo is int keep && keep >= 0 && keep + 1 < drill.Count) drill.RemoveRange(keep + 1, drill.Count - keep - 1);
            switch (mode)
            {
                // Truncation runs before the mode, so Push after a truncate appends to the
                // shortened chain.
                case PathMode.Reset: drill.Clear(); drill.Add(target); break;
                case PathMode.Push: drill.Add(target); break;
                default:
                    // Replace on an empty chain starts it with the target instead of failing.
                    if (drill.Count == 0) drill.Add(target);
                    else drill[drill.Count - 1] = target;
                    break;
            }
            return new Pending(target, history, drill);
        }

        /// <summary>
        /// Applies the copied lists whole; the Pending must not be committed twice or changed
        /// after.
        /// </summary>
        internal void Commit(Pending p)
        {
            _history = p.History;
            _drill = p.Drill;
            Current = p.Target;
        }

        /// <summary>Back's target without planning — the newest retraced node whose window is still open.</summary>
        internal bool TryBack(out T target, out int index)
        {
            // Newest first; index is what a Back plan passes as popHistoryFrom, so that node and
            // everything above it are discarded.
            for (int k = _history.Count - 1; k >= 0; k--)
                if (_alive(_history[k])) { target = _history[k]; index = k; return true; }
            target = null; index = -1;
            return false;
        }

        /// <summary>A planned transition, applied as a whole by <see cref="Commit"/>.</summary>
        internal sealed class Pending
        {
            internal Pending(T target, List<T> history, List<T> drill) { Target = target; History = history; Drill = drill; }
            internal T Target { get; }
            internal List<T> History { get; }
            internal List<T> Drill { get; }
        }
    }
}
