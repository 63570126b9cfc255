using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// ONE restore rule for every action that rewrites numbered blocks —
    /// columns, rows, cells.
    ///
    /// Per block, against the state the block is read at now:
    ///   still the recorded state → write the target
    ///   already the target → nothing to do
    ///   something else → the block was changed since: written anyway and named in the note
    /// After a FAILED write the block is kept for a retry, and READ NOW,
    /// so the retry decides against what the failed write actually left behind.
    /// </summary>
    internal sealed class BlockReplay<T>
    {
        // A retained block remembers what it was actually READ to after its failed write.
        private sealed class Retry { internal bool Readable; internal T Value; }
        /// <summary>
        /// Keyed by the block's position in the before/after lists this ledger was run with; Split
        /// and TakeUndoRecovery renumber the keys when they hand blocks to a new ledger.
        /// </summary>
        private readonly Dictionary<int, Retry> _retry = new Dictionary<int, Retry>();
        // The ORIGINAL indices that failed in the last attempt, for Split.
        private List<int> _failed;
        /// <summary>
        /// The direction of the pass whose failures are retained; a retained remainder may only be
        /// replayed in this same direction.
        /// </summary>
        private bool _undoing;

        internal bool HasPendingRestore { get { return _retry.Count > 0; } }

        /// <summary>Whether the last Run called the writer at all.</summary>
        internal bool AttemptedWrite { get; private set; }

        /// <summary>
        /// The workbook was written out elsewhere: every pending retry is
        /// discarded WITHOUT replaying.
        /// </summary>
        internal void AcceptExternalCompletion()
        {
            _retry.Clear();
            _failed = null;
        }

        /// <summary>
        /// HANDS the retained blocks over as a new undo/redo pair, each with the
        /// value its failed write last read back where there is one. Returns null
        /// when this ledger is itself a recovery or nothing is retained.
        /// </summary>
        internal BlockReplay<T> TakeUndoRecovery(IReadOnlyList<T> before, IReadOnlyList<T> after,
            out List<T> recoveryBefore, out List<T> recoveryAfter)
        {
            recoveryBefore = new List<T>();
            recoveryAfter = new List<T>();
            // A ledger that is ITSELF a recovery is replaying rather than recording.
            if (_undoing || _retry.Count == 0)
                return null;

            // The OPPOSITE direction from the one that failed, keeping the blocks
            // it holds in their original order.
            var handed = new BlockReplay<T>();
            // The handed ledger is marked as a recovery, so its own TakeUndoRecovery returns null
            // and a recovery is never handed on again.
            handed._undoing = true;
            foreach (int index in _retry.Keys.OrderBy(i => i))
            {
                // Renumbered densely: the block at the lowest retained index becomes 0, the next
                // 1, matching its place in recoveryBefore.
                handed._retry[recoveryBefore.Count] = _retry[index];
                recoveryBefore.Add(before[index]);
                // Where the failed write left something readable, that read value becomes the
                // recovery's "after", so the recovery starts from the real state rather than the
                // intended one.
                recoveryAfter.Add(_retry[index].Readable ? _retry[index].Value : after[index]);
            }
            _retry.Clear();
            _failed = null;
            return handed;
        }

        /// <summary>What the entry's remaining copy is worth, for the byte budget.</summary>
        internal long RetryBytes(Func<T, long> size)
        {
            long n = 0;
            foreach (var r in _retry.Values)
                // A retained copy that was NOT read holds no value of its own; only
                // one that was actually read counts its size.
                n += 48 + (r.Readable ? size(r.Value) : 0);
            return n;
        }

        /// <param name="write">MUST verify its destination and throw when the value
        /// did not land.</param>
        internal int Run(IReadOnlyList<T> before, IReadOnlyList<T> after, bool undoing,
            Func<T, string> address, Func<T, T> read, Func<T, T, bool> same,
            Action<T, bool> write, out string note)
        {
            note = "";
            AttemptedWrite = false;
            // Cleared on every pass, so Split only ever sees the failures of the most recent Run.
            _failed = null;
            if (before.Count != after.Count)
            {
                // A count the recorder never produced: walking past the end of the
                // shorter list would throw out of the undo handler.
                note = "the sealed block count is inconsistent; nothing was restored";
                // -1 means nothing was done, and the undo handler should not record an action.
                return -1;
            }
            if (_retry.Count > 0 && _undoing != undoing)
            {
                // A retained HALF-finished pass in the OPPOSITE direction is not the
                // same replay.
                note = "this failed remainder must finish in its original direction";
                return -1;
            }
            var fresh = new List<int>();
            var previous = new List<string>();
            var indetermined = new List<string>();
            for (int i = 0; i < before.Count; i++)
            {
                // Undoing writes the "after" list back over blocks now expected at "before", and
                // redoing does the reverse.
                T wanted = undoing ? after[i] : before[i];
                T current = undoing ? before[i] : after[i];
                // A FAILED write leaves this block retained for ANOTHER attempt,
                // carrying what its last attempt was read back at.
                Retry retained;
                if (_retry.TryGetValue(i, out retained) && retained.Readable)
                    wanted = retained.Value;
                T present;
                try { present = read(wanted); }
                catch (Exception)
                {
                    // This one is still written, and reported with its own count —
                    // silence here reverted the state while saying nothing.
                    indetermined.Add(address(current));
                    fresh.Add(i);
                    continue;
                }
                // The block is still at the state this pass expects, so it is written normally.
                if (same(wanted, present))
                {
                    fresh.Add(i);
                    continue;
                }
                // The block already holds the target; it is neither written nor counted as
                // restored.
                if (same(current, present))
                {
                    // Already at the target: nothing left to retry.
                    _retry.Remove(i);
                    continue;
                }
                previous.Add(address(current));
                fresh.Add(i);
            }
            // Every block was already at its target, so no write is attempted and the return is 0.
            if (fresh.Count == 0)
            {
                note = "already in that state — changed back outside cymelor";
                return 0;
            }
            // Counts as restored the blocks that were already at their target; for example 5
            // blocks with 2 to write start at 3.
            int restored = before.Count - fresh.Count;
            var failed = new List<string>();
            foreach (int i in fresh)
            {
                T target = undoing ? before[i] : after[i];
                try
                {
                    // Any restore CALL may have written something, whether it
                    // returns or throws.
                    AttemptedWrite = true;
                    write(target, undoing);
                    _retry.Remove(i);
                    restored++;
                }
                catch (Exception x)
                {
                    (_failed ?? (_failed = new List<int>())).Add(i);
                    failed.Add(address(target) + ": " + x.Message);
                    // READ NOW, so the retry decides the next pass against what
                    // this failed write actually left behind.
                    var retained = new Retry();
                    try { retained.Value = read(target); retained.Readable = true; }
                    catch { }
                    _retry[i] = retained;
                    // Records the direction of this failed pass for the direction check on the
                    // next Run.
                    _undoing = undoing;
                }
            }
            note = Named(previous, "changed since; put back what cymelor recorded");
            if (indetermined.Count > 0)
                note += (note.Length > 0 ? " · " : "") + Named(indetermined, "could not be read first; written without checking");
            if (failed.Count > 0)
                note += (note.Length > 0 ? " · " : "") + failed.Count + " block(s) could NOT be restored (" + string.Join("; ", failed) + ") — retained for retry";
            // ANY successful write is an action the undo handler must record,
            // even when a failure is included in the same pass.
            return restored > 0 ? 1 : -1;
        }

        private static string Named(List<string> addresses, string what)
        {
            // Lists at most three addresses; for example five addresses give "a, b, c +2 more".
            return addresses.Count == 0 ? "" : string.Join(", ", addresses.Take(3)) + (addresses.Count > 3 ? string.Format(" +{0} more", addresses.Count - 3) : "") + " " + what;
        }

        /// <summary>
        /// Move the failed members of a FINISHED partial restore into their own
        /// repeat entry, leaving the succeeded members undo-able, so a partial
        /// restore does not make the WHOLE entry un-undoable, stranding the changes
        /// the program itself made. Returns null when the last pass failed none.
        /// </summary>
        internal BlockReplay<T> Split(List<T> before, List<T> after,
            out List<T> failedBefore, out List<T> failedAfter)
        {
            failedBefore = new List<T>();
            failedAfter = new List<T>();
            if (_failed == null || _failed.Count == 0)
                return null;
            var next = new BlockReplay<T>();
            next._undoing = _undoing;
            foreach (int i in _failed)
            {
                failedBefore.Add(before[i]);
                failedAfter.Add(after[i]);
                Retry carried;
                // Retained entries are re-keyed to their position in the new failed lists,
                // matching the renumbering used in TakeUndoRecovery.
                if (_retry.TryGetValue(i, out carried)) next._retry[failedBefore.Count - 1] = carried;
            }
            // Removes from the highest index down, so earlier removals do not shift indices still
            // to be removed; this relies on _failed being in ascending order, which the loop that
            // fills it provides.
            for (int k = _failed.Count - 1; k >= 0; k--) { before.RemoveAt(_failed[k]); after.RemoveAt(_failed[k]); }
            _failed = null;
            _retry.Clear();
            return next;
        }
    }
}
