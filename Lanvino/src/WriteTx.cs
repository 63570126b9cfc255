using System;
using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // The write, the recording AND the status-bar sentence answer the same
    // question the user asks when they press Ctrl+Z: was it written, was it
    // journalled, and was the user told?
    // One scope owns all three. Every exit says something instead of returning
    // silently, and a write with no Ctrl+Z behind it says so.
    internal sealed class WriteTx : IDisposable
    {
        internal const string NoUndo = " · Ctrl+Z can't undo this";

        private readonly Application _app;
        private readonly bool _silent;

        // Steps of this write that Ctrl+Z will not put back.
        private readonly List<string> _notCovered = new List<string>();

        private IAction _entry;
        private bool _closed;
        private int _attempts;

        // The status-bar serial when the write began: a later serial means a
        // message went to the bar during this write.
        private readonly long _statusAtBegin;

        // Excel's own undo stack was left in place, so Ctrl+Z reaches this write
        // only after any Excel steps of the user's own.
        private bool _nativeUndoPreserved;

        // Nothing was written, but Excel's own undo stack was cleared.
        private bool _noChangeNativeCleared;

        // The write asked for its own Ctrl+Z clause, and whether that clause
        // promised Ctrl+Z.
        private bool _told;
        private bool _toldCovered;

        internal WriteTx(Application app, string label, bool silent = false)
        {
            _app = app;
            Label = label;
            _silent = silent;
            _statusAtBegin = StatusBarSafe.Serial;
        }

        internal string Label { get; }
        internal bool Attempted => _attempts > 0;
        internal int Attempts => _attempts;
        internal bool Journalled => _entry != null;

        // A NEW attempt at the same label is a different write and measures
        // fresh.
        internal void Attempting()
        {
            SnapshotBuilder.SettleMemo.Drop(Label);
            _noChangeNativeCleared = false;
            _attempts++;
            ActionHistory.MaybeFault(Label, _attempts);
        }

        internal void Journal(IAction entry)
        {
            if (entry is FormatEdit row) row.Label = Label;
            _entry = entry;
        }

        // One thing the tool did in this write that its Ctrl+Z will not put back.
        internal void NotCovered(string item)
        {
            _notCovered.Add(item);
        }

        // What the status line should say Ctrl+Z covers, for a successful write.
        internal string UndoClause(string covered = " · Ctrl+Z undoes it")
        {
            _told = true;
            // Stored with the clause so Tell can later tell a promise of Ctrl+Z apart from a plain
            // "can't undo" when recording fails.
            _toldCovered = _entry != null;
            if (_entry == null) return NoUndo;
            if (_notCovered.Count == 0)
                return covered + AfterOwnSteps;
            return NotCoveredClause(_notCovered);
        }

        // The whole "cannot be restored" list, capped to what one status line
        // holds.
        internal static string NotCoveredClause(IReadOnlyList<string> items)
        {
            // The cap counts the whole line, prefix included. The first item is always shown even
            // if it alone passes the cap, so the list never reads as empty.
            const int MaxLine = 110;
            var sb = new System.Text.StringBuilder(
                $" · Ctrl+Z can't restore {items.Count:N0}: ");
            var shown = 0;
            foreach (var item in items)
            {
                var part = (shown > 0 ? ", " : "") + item;
                // Stops at the first item that would overflow the line; the rest are only counted
                // in the "+N more" suffix.
                if (shown > 0 && sb.Length + part.Length > MaxLine) break;
                sb.Append(part); shown++;
            }
            if (shown < items.Count)
                sb.Append($" +{items.Count - shown:N0} more");
            return sb.ToString();
        }

        // Removes what was journalled - and releases it, because an entry that
        // nothing will ever run still holds whatever it holds.
        internal void Unjournal()
        {
            // The field is cleared before releasing, so a release that throws still leaves nothing
            // journalled.
            var a = _entry; _entry = null;
            try { (a as IDiscardable)?.Discarded(); }
            catch (Exception e) { Log.Error($"{Label}: an unjournalled entry could not release what it held", e); }
        }

        // The write left no undo entry, so any journalled entry goes as well:
        // Ctrl+Z must not name a change that never happened.
        internal void WroteNothing(bool nativeUndoCleared = false)
        {
            Unjournal();
            _noChangeNativeCleared = nativeUndoCleared;
            if (nativeUndoCleared) _nativeUndoPreserved = false;
            // A cleared native stack keeps the write counted as attempted, so Dispose still
            // re-arms the older history. With nothing cleared, the write counts as never attempted
            // and Dispose only releases any entry.
            _attempts = nativeUndoCleared ? Math.Max(1, _attempts) : 0;
        }

        internal void NativeUndoPreserved()
        {
            _nativeUndoPreserved = true;
        }

        internal string AfterOwnSteps
        {
            get
            {
                if (!_nativeUndoPreserved)
                    return "";
                return ", after any Excel steps of your own";
            }
        }

        public void Dispose()
        {
            if (_closed) return;
            _closed = true;
            if (_attempts == 0)
            {
                // A handler that journalled but never attempted a write leaves an
                // entry this write cannot own; release it.
                if (_entry != null) Unjournal();
                return;
            }
            bool recorded = false;
            if (_entry != null)
            {
                // Record and Arm are ONE step: an entry that failed to record falls
                // through to the fallback below.
                try
                {
                    ActionHistory.Record(_entry);
                    // Excel's undo stack is cleared here unless the write chose to keep it.
                    ActionHistory.Arm(_app, !_nativeUndoPreserved, false);
                    recorded = true;
                }
                catch (Exception e)
                {
                    Log.Error($"{Label}: the undo entry could not be recorded - older history kept reachable", e);
                }
            }
            if (!recorded)
            {
                // A write that changed nothing and cleared the native stack leaves any redo branch
                // alone. A silent write never ends one.
                if (!_silent && !_noChangeNativeCleared)
                {
                    try { ActionHistory.EndRedoBranch(); }
                    catch (Exception e) { Log.Error($"{Label}: the old redo branch could not be ended", e); }
                }
                try { ActionHistory.NoteToolWrite(_app, !_nativeUndoPreserved); }
                catch (Exception e)
                { Log.Error($"{Label}: re-arming the older history failed", e); }
            }
            // Nothing is said for a no-change write that cleared the native stack; the user sees
            // no Ctrl+Z sentence at all.
            if (!_noChangeNativeCleared) Tell(recorded);
        }

        private void Tell(bool recorded)
        {
            if (_silent) return;
            try
            {
                // Whether anything went to the bar since this write began.
                var mine = StatusBarSafe.Serial != _statusAtBegin;

                // If another message reached the bar during this write, the tail is added to that
                // message; otherwise a generic line names the label.
                var need = mine ? StatusBarSafe.Last : "cymelor: " + Label;
                string tail = null;
                if (_told)
                {
                    // The write's own clause promised Ctrl+Z, but nothing was
                    // recorded.
                    if (_toldCovered && !recorded)
                        tail = " · but Ctrl+Z could not be set up - see the log";
                }
                else if (!recorded)
                {
                    // Another message that mentions Ctrl+Z, with nothing journalled, would promise
                    // an undo that does not exist; it is logged so the mismatch can be traced.
                    if (mine && need.IndexOf("Ctrl+Z", StringComparison.Ordinal) >= 0)
                        Log.Error($"{Label}: the status line mentions Ctrl+Z but nothing was journalled: {need}", null);
                    tail = NoUndo;
                }
                else if (_notCovered.Count > 0)
                    tail = NotCoveredClause(_notCovered);
                // A recorded write whose own clause was shown, or that has nothing uncovered,
                // needs no change to the bar.
                if (tail == null) return;
                StatusBarSafe.SetWithTail(_app, need, tail);
            }
            catch (Exception e)
            { Log.Error($"{Label}: the Ctrl+Z sentence could not be written", e); }
        }
    }
}
