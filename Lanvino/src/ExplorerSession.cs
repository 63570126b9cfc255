/*
 * Keeps the record of which trace the Explorer shows and which revision of its data, and tells
 * listeners when that record goes stale. Current changes only here. A new trace raises TraceId,
 * while edits, renames, closed books, new content versions and changed versions of other books the
 * trace read raise DataRevision; each change logs and raises Changed. Messages from the Explorer
 * carry a stamp that Accepts compares with Current. After an invalidation, _observed stays false
 * until the Explorer checks a stamp or calls Observe, and workbook events in between are only
 * counted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    // Window movement is UI and lives in the Explorer; which trace and which data revision the
    // Explorer is showing lives here.
    internal static class ExplorerSession
    {
        // The trace currently on record and the revision of its data. Equal traceId and the
        // same dataRevision is the same conversation; anything else is stale.
        internal sealed class Stamp
        {
            /// <summary>
            /// contentVersion stays null when not given, as in BeginTrace, InvalidateWorkbook and
            /// RenameWorkbook.
            /// </summary>
            internal Stamp(string workbook, long traceId, long dataRevision, string contentVersion = null)
            {
                Workbook = workbook;
                TraceId = traceId;
                DataRevision = dataRevision;
                ContentVersion = contentVersion;
            }
            internal string Workbook { get; }
            internal long TraceId { get; }
            internal long DataRevision { get; }
            internal string ContentVersion { get; }

            // Asking whether a stamp is current counts as the Explorer having observed it.
            internal bool IsCurrent
            {
                // Compares against the live Current, so a stamp goes stale as soon as any handler
                // raises the revision. Example: (B.xlsx, 3, 7) is current against (b.xlsx, 3, 7),
                // since the workbook name's case is ignored.
                get { bool ok = SameTrace(Current) && DataRevision == Current.DataRevision; if (ok) { _observed = true; } return ok; }
            }
            internal bool SameTrace(Stamp other)
            {
                return TraceId == other.TraceId && string.Equals(Workbook, other.Workbook, System.StringComparison.OrdinalIgnoreCase);
            }

            // Injects the stamp into a serialized object, right after its opening brace.
            internal string Wrap(string json)
            {
                // Example: stamp (B.xlsx, 3, 7) turns {"a":1} into
                // {"workbook":"B.xlsx","traceId":3,"dataRevision":7,"a":1}. The name goes through
                // the serializer, so quotes in it are escaped, while the numbers are written as
                // they are. The input must start with its opening brace.
                return json.Insert(1, "\"workbook\":" + JsonSerializer.Serialize(Workbook) + ','
                    + "\"traceId\":" + TraceId + ','
                    + "\"dataRevision\":" + DataRevision + ',');
            }
        }

        /// <summary>
        /// Starts true so the first workbook event after start-up raises a revision rather than
        /// being counted.
        /// </summary>
        private static bool _observed = true;

        /// <summary>
        /// Marks the current stamp as seen by the Explorer, which lets InvalidateWorkbook act on
        /// the next event, and returns it.
        /// </summary>
        internal static Stamp Observe()
        {
            _observed = true;
            return Current;
        }

        // The other books the current trace read, with the version each was read at.
        private static readonly Dictionary<string, string> _touched =
            new Dictionary<string, string>(StringComparer.Ordinal);
        /// <summary>
        /// Returns a copy of the keys, so callers may hold it while the dictionary changes.
        /// </summary>
        internal static IReadOnlyCollection<string> TouchedBooks { get { return _touched.Keys.ToList(); } }
        /// <summary>
        /// A book seen for the first time, or again at the version already held, is only recorded.
        /// A book seen before at a different version means rows of this trace read it at different
        /// versions: the revision rises and the session is invalidated, once per such book.
        /// </summary>
        internal static void NoteTouched(IReadOnlyDictionary<string, string> booksTouched)
        {
            if (Current.TraceId == 0)
            {
                return;
            }
            foreach (var touched in booksTouched)
            {
                if (touched.Key == Book) { continue; }
                string seen;
                if (_touched.TryGetValue(touched.Key, out seen) &&
                    !string.Equals(seen, touched.Value, StringComparison.Ordinal))
                {
                    _touched[touched.Key] = touched.Value;
                    Current = new Stamp(Current.Workbook, Current.TraceId, Current.DataRevision + 1, Current.ContentVersion);
                    _observed = false;
                    Invalidate("book " + touched.Key + " answered at " + Short(touched.Value)
                        + ", an earlier row read " + Short(seen));
                }
                else
                {
                    _touched[touched.Key] = touched.Value;
                }
            }
        }

        internal static bool PublishTrace(string workbook, TraceBaseline baseline, Func<string, string> tokenOf)
        {
            // When the baseline is no longer current, nothing changes and false tells the caller
            // the trace was not published.
            if (!baseline.IsCurrent(tokenOf)) { return false; }
            // The new trace already carries the home book's version, so a first accepted sync at
            // that version does not invalidate.
            Current = new Stamp(workbook, Current.TraceId + 1, Current.DataRevision + 1, baseline.HomeVersion);
            Book = baseline.Home;
            // The other books' versions come from the baseline and replace whatever the previous
            // trace read.
            _touched.Clear();
            foreach (var other in baseline.Versions)
            {
                if (other.Key != Book) { _touched.Add(other.Key, other.Value); }
            }
            // A fresh trace counts as observed and clears the coalesced count, so the next
            // workbook event raises a revision at once.
            _observed = true;
            _coalesced = 0;
            Invalidate("acquired trace published");
            return true;
        }

        internal static void BeginTrace(string workbook, string book = "")
        {
            // No content version yet, so the first OnAccepted for this workbook records one
            // instead of invalidating.
            Current = new Stamp(workbook, Current.TraceId + 1, Current.DataRevision + 1);
            Book = book;
            _touched.Clear();
            _observed = true;
            _coalesced = 0;
            Invalidate("new trace");
        }

        // An edit or recalculation of a workbook. Events that arrive before the Explorer has
        // observed the last invalidation are only counted.
        internal static void InvalidateWorkbook(string workbook, bool recalculation = false)
        {
            // Listeners hear of every edit or recalculation before any check of whether it
            // concerns this trace; recalculations are not reported as edits.
            WorkbookInvalidated?.Invoke(workbook);
            if (!recalculation) { WorkbookEdited?.Invoke(workbook); }
            if (!Owns(workbook) && !Touches(workbook)) { return; }
            if (!_observed)
            {
                // Example: event A raises revision 5 to 6 and clears _observed; events B and C
                // only count to 2. After the Explorer checks a stamp, event D raises it to 7 and
                // the log adds "(2 earlier event(s) coalesced)".
                _coalesced++;
                return;
            }
            // The new stamp has no content version, so the next accepted version is recorded, not
            // compared.
            Current = new Stamp(Current.Workbook, Current.TraceId, Current.DataRevision + 1);
            string why = "workbook event on " + workbook
                + (_coalesced > 0 ? string.Format(" ({0} earlier event(s) coalesced)", _coalesced) : "");
            _observed = false;
            _coalesced = 0;
            Invalidate(why);
        }
        // Whether a workbook is one of the other books the current trace read.
        private static bool Touches(string workbook)
        {
            if (Current.TraceId == 0 || _touched.Count == 0) { return false; }
            foreach (string book in _touched.Keys)
            {
                string name = null;
                // Each stored book is mapped to its current name through LiveBookName; an unset
                // hook, a null answer or an exception counts as no match.
                try { name = LiveBookName?.Invoke(book); } catch { }
                if (name != null && string.Equals(name, workbook, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            return false;
        }

        // Whether a workbook is the one the current trace belongs to.
        private static bool Owns(string workbook)
        {
            if (Current.TraceId == 0) { return false; }
            if (string.Equals(workbook, Current.Workbook, StringComparison.OrdinalIgnoreCase)) { return true; }
            string live = null;
            // Also matches the name LiveWorkbookName gives now, so a renamed workbook still counts
            // as the trace's own.
            try { live = LiveWorkbookName?.Invoke(); } catch { }
            return live != null && string.Equals(live, workbook, StringComparison.OrdinalIgnoreCase);
        }

        internal static void BookGone(string book)
        {
            // BookClosed fires for every book; the session itself reacts only when a trace is
            // active and it read that book.
            BookClosed?.Invoke(book);
            if (Current.TraceId == 0 || !_touched.Remove(book)) { return; }
            Current = new Stamp(Current.Workbook, Current.TraceId, Current.DataRevision + 1, Current.ContentVersion);
            _observed = false;
            Invalidate("book " + book + ", read by this trace, closed");
        }

        internal static void RenameWorkbook(string workbook)
        {
            if (Current.TraceId == 0
                || string.Equals(workbook, Current.Workbook, StringComparison.OrdinalIgnoreCase)) { return; }
            // Re-binds the stamp to the new name and drops the content version, so the next
            // accepted version is recorded afresh.
            Current = new Stamp(workbook, Current.TraceId, Current.DataRevision + 1);
            _observed = false;
            Invalidate("saved as " + workbook);
        }

        /// <summary>
        /// Without a book name, the sync is matched by workbook name alone.
        /// </summary>
        internal static void OnAccepted(string workbook, string contentVersion) { OnAccepted("", workbook, contentVersion); }
        /// <summary>
        /// Listeners hear of every sync first. The cases are then tried in order: a non-home book
        /// the trace read invalidates only if its version moved; any other non-home book is
        /// ignored; a different name that Owns accepts re-binds as a rename. After that, the
        /// trace's first version is recorded quietly, an unchanged version does nothing, and any
        /// other version raises the revision.
        /// </summary>
        internal static void OnAccepted(string book, string workbook, string contentVersion)
        {
            Accepted?.Invoke(book, workbook, contentVersion);
            if (Current.TraceId == 0) { return; }
            string touched;
            if (book.Length > 0 && book != Book && _touched.TryGetValue(book, out touched))
            {
                if (string.Equals(touched, contentVersion, StringComparison.Ordinal)) { return; }
                _touched[book] = contentVersion;
                Current = new Stamp(Current.Workbook, Current.TraceId, Current.DataRevision + 1, Current.ContentVersion);
                _observed = false;
                Invalidate("accepted sync of " + workbook + " (book " + book + ", read by this trace) moved "
                    + Short(touched) + " -> " + Short(contentVersion));
                return;
            }
            // Once the trace has a home book, a book that is neither it nor one it read is
            // ignored; with no home book, the workbook name decides.
            if (book.Length > 0 && Book.Length > 0 && book != Book) { return; }
            if (!string.Equals(workbook, Current.Workbook, StringComparison.OrdinalIgnoreCase))
            {
                // The workbook was renamed under the trace: re-bind and invalidate.
                if (!Owns(workbook)) { return; }
                string held = Current.Workbook;
                Current = new Stamp(workbook, Current.TraceId, Current.DataRevision + 1, contentVersion);
                _observed = false;
                Invalidate("accepted sync names " + workbook + ", the stamp held " + held + " (rename)");
                return;
            }
            if (Current.ContentVersion == null)
            {
                // The first content version for this trace is recorded without invalidating.
                Current = new Stamp(Current.Workbook, Current.TraceId, Current.DataRevision, contentVersion);
                Log.Info($"Explorer session: trace {Current.TraceId} established at engine content version {Short(contentVersion)}");
                return;
            }
            if (string.Equals(Current.ContentVersion, contentVersion, StringComparison.Ordinal)) { return; }
            string previous = Current.ContentVersion;
            Current = new Stamp(Current.Workbook, Current.TraceId, Current.DataRevision + 1, contentVersion);
            _observed = false;
            Invalidate("accepted engine content version moved " + Short(previous) + " -> " + Short(contentVersion));
        }

        private static int _coalesced;

        /// <summary>
        /// The stamp every message is judged against; TraceId 0 is the state before any trace
        /// begins.
        /// </summary>
        internal static ExplorerSession.Stamp Current { get; private set; } = new Stamp("", 0, 0);

        /// <summary>
        /// Home book of the current trace; it is empty after BeginTrace without one, and OnAccepted
        /// then matches by workbook name.
        /// </summary>
        internal static string Book { get; private set; } = "";

        internal static event Action Changed;

        internal static event Action<string> WorkbookInvalidated;

        internal static event Action<string> WorkbookEdited;

        internal static event Action<string> BookClosed;

        internal static event Action<string, string, string> Accepted;

        /// <summary>
        /// Lookups supplied from outside; while unset, Owns matches only the stamp's workbook name
        /// and Touches matches nothing.
        /// </summary>
        internal static Func<string> LiveWorkbookName;
        internal static Func<string, string> LiveBookName;

        internal static ExplorerSession.Stamp Read(JsonElement message)
        {
            (string workbook, long traceId, long dataRevision) s;
            // A message without a readable stamp yields null, which Accepts treats as not
            // belonging.
            if (!WebMessage.Stamp(message).Is(out s)) { return null; }
            return Of(s);
        }

        internal static Stamp Of((string workbook, long traceId, long dataRevision) s)
        {
            return new Stamp(s.workbook, s.traceId, s.dataRevision);
        }

        // Whether a message belongs to the current trace; a refresh only needs the same
        // trace, not the same data revision.
        internal static bool Accepts(JsonElement message, bool refresh = false)
        {
            Stamp stamp = Read(message);
            // Only the non-refresh path goes through IsCurrent, so only it can mark the current
            // stamp as observed.
            return stamp != null && (refresh ? stamp.SameTrace(Current) : stamp.IsCurrent);
        }

        /// <summary>
        /// Runs when the class is initialized, giving Books.HoldById a callback that forwards each
        /// gone book to BookGone.
        /// </summary>
        private static readonly bool HeldByBook = Books.HoldById(
            "Explorer session", null, gone => BookGone(gone));

        private static void Invalidate(string why)
        {
            Log.Info($"Explorer session invalidated — {why} (trace {Current.TraceId}, revision {Current.DataRevision})");
            Changed?.Invoke();
        }

        private static string Short(string version)
        {
            // Cuts versions to 12 characters for log lines; null prints as "none".
            return version == null ? "none" : (version.Length > 12 ? version.Substring(0, 12) : version);
        }
    }

    // One window's arguments: where it sits, what its title bar says, and what it calls back.
    internal sealed class PopupSpec
    {
        /// <summary>
        /// View, title, slot and the hidden and stale callbacks are always passed in; the
        /// activation and refresh callbacks may be null.
        /// </summary>
        internal PopupSpec(string view, string title, int slot, Action onHidden, Action<Action> onStale,
            Action onActivated = null, Action onRefresh = null)
        {
            View = view;
            Title = title;
            Slot = slot;
            OnHidden = onHidden;
            OnStale = onStale;
            OnActivated = onActivated;
            OnRefresh = onRefresh;
        }
        internal Action OnActivated { get; }
        internal Action OnRefresh { get; }

        /// <summary>
        /// Unlike the constructor's values, these can be set after construction.
        /// </summary>
        internal string SettingsPage { get; set; }
        internal Func<IEnumerable<(string Label, string Value, int Swatch, int Initial)>> Colours { get; set; }
        internal Action OnRecoloured { get; set; }

        internal string View { get; }
        internal string Title { get; }
        internal int Slot { get; }
        internal Action OnHidden { get; }
        internal Action<Action> OnStale { get; }
    }
}
