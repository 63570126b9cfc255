using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// Every store that keeps memory per workbook declares itself HERE, so that
    /// closing or renaming a workbook can ask each of them to forget it.
    /// </summary>
    internal static class Books
    {
        private sealed class Holder
        {
            internal Holder(string owner, Action forgetAll, Action reap, Action<string> closed)
            {
                Owner = owner; ForgetAll = forgetAll; Reap = reap; ClosedOne = closed;
            }
            internal string Owner { get; }
            internal Action ForgetAll { get; }
            internal Action Reap { get; }
            internal Action<string> ClosedOne { get; }
        }
        private static readonly object Gate = new object();
        private static readonly List<Holder> Holders = new List<Holder>();
        // Which holders have already been told about each closed book, so a
        // retry skips them.
        private static readonly Dictionary<string, HashSet<Holder>> Taken =
            new Dictionary<string, HashSet<Holder>>(StringComparer.Ordinal);

        /// <param name="forgetAll">Called when no single book is known to close.</param>
        /// <param name="reap">Called on every close sweep, whichever book closed.</param>
        internal static bool Hold(string owner, Action forgetAll, Action reap = null)
        {
            // Registration is never undone, so a holder stays in the list for the life of the
            // process.
            lock (Gate) Holders.Add(new Holder(owner, forgetAll, reap, null));
            return true;
        }

        /// <summary>
        /// A holder with ONE instance per BOOK, closed id by id rather than
        /// all-or-nothing.
        /// </summary>
        internal static bool HoldById(string owner, Action forgetAll, Action<string> closed)
        {
            lock (Gate) Holders.Add(new Holder(owner, forgetAll, null, closed));
            return true;
        }

        /// <summary>The holders' owners, for the directory's listing.</summary>
        internal static IReadOnlyList<string> Owners
        {
            get { lock (Gate) return Holders.Select(h => h.Owner).ToArray(); }
        }

        /// <summary>
        /// ONE sweep over the holders, no matter how many books went: each reaps
        /// once, and each per-book holder is told every closed id.
        /// Returns the id of every book some holder failed to forget; the
        /// caller retries those.
        /// </summary>
        internal static IReadOnlyCollection<string> Closed(IReadOnlyList<string> bookIds,
            Action<string, Exception> failed)
        {
            var open = new HashSet<string>(StringComparer.Ordinal);
            // Runs over a copy taken under the lock, so a holder that registers during the sweep
            // does not change the loop; Taken itself is used without the lock.
            foreach (var h in Snapshot())
            {
                if (h.Reap != null)
                    try { h.Reap(); } catch (Exception x) { failed(h.Owner, x); }
                if (h.ClosedOne != null)
                    foreach (string id in bookIds)
                    {
                        HashSet<Holder> tried;
                        // A holder that already forgot this book in an earlier, partly failed
                        // sweep is not called again.
                        if (Taken.TryGetValue(id, out tried) && tried.Contains(h)) continue;
                        try
                        {
                            h.ClosedOne(id);
                            // A holder is recorded as told only after its call returns, so one
                            // that throws is retried next time.
                            if (!Taken.TryGetValue(id, out tried))
                                Taken[id] = tried = new HashSet<Holder>();
                            tried.Add(h);
                        }
                        catch (Exception x)
                        {
                            open.Add(id);
                            failed(h.Owner + " (" + id + ")", x);
                        }
                    }
            }
            // A book every holder has forgotten needs no record of who was told.
            foreach (string id in bookIds)
                if (!open.Contains(id)) Taken.Remove(id);
            return open;
        }

        /// <summary>
        /// Ask EVERY holder to forget, bound to NO known book — the close could
        /// not be matched, and over-forgetting is the safe erring direction.
        /// </summary>
        internal static void ForgetAll(Action<string, Exception> failed)
        {
            // With no book known, every per-book record of who was told is dropped, since every
            // holder is told to forget everything.
            Taken.Clear();
            foreach (var h in Snapshot())
            {
                if (h.ForgetAll == null) continue;
                try { h.ForgetAll(); } catch (Exception x) { failed(h.Owner, x); }
            }
        }

        private static Holder[] Snapshot()
        {
            lock (Gate) return Holders.ToArray();
        }
    }
}
