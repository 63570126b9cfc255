using System;
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The captures one command takes before it writes, gathered into one <see cref="CapturedEdit"/>.
    /// The set stays journalled until something cannot be captured: a capture lost (too large, or
    /// unreadable) leaves the command to run unjournalled, a refusal stops it.
    /// </summary>
    internal sealed class CaptureSet
    {
        private readonly string _label;
        private readonly bool _allowAppend;
        private readonly List<ICaptured> _targets = new();
        private CapturedEdit _entry;

        /// <param name="allowAppend">Captures taken after <see cref="Entry"/> join the entry already made.</param>
        /// <param name="coverCellComments">Accepted from the callers; the set holds no comment capture of its own.</param>
        internal CaptureSet(string label, bool allowAppend = false, bool coverCellComments = false)
        {
            _label = label;
            _allowAppend = allowAppend;
        }

        internal CaptureOutcome Outcome { get; private set; } = CaptureOutcome.Journalled;
        internal bool Journalled => Outcome == CaptureOutcome.Journalled;
        /// <summary>Why the set is no longer journalled; null while it is.</summary>
        internal string Why { get; private set; }

        /// <summary>The set can no longer be journalled; the first reason is kept.</summary>
        internal void Lose(string why)
        {
            if (!Journalled) return;
            Outcome = CaptureOutcome.Unjournalled;
            Why = why;
        }

        /// <summary>The command must not go ahead.</summary>
        internal void Refuse(string why)
        {
            if (Outcome == CaptureOutcome.Refused) return;
            Outcome = CaptureOutcome.Refused;
            Why = why;
        }

        /// <summary>Whether what the command will write fits the journal's cap; past it, the set is lost.</summary>
        internal bool Fits(JournalCap cap, long cells, long areas)
        {
            if (!Journalled) return false;
            if (cap.Decide(cells, areas, out var why) == CaptureOutcome.Journalled) return true;
            Lose(why);
            return false;
        }

        /// <summary>
        /// Runs <paramref name="read"/> and keeps what it captured; null when the set is no longer
        /// journalled or the capture failed, which loses the set.
        /// </summary>
        internal T Take<T>(string what, Func<T> read) where T : class, ICaptured
        {
            if (!Journalled) return null;
            if (_entry != null && !_allowAppend) { Lose(what + " was taken after the entry was made"); return null; }
            T got;
            try { got = read(); }
            catch (Exception ex)
            {
                Log.Error($"{_label}: {what} could not be captured", ex);
                Lose(what + " could not be captured");
                return null;
            }
            if (got == null) { Lose(what + " could not be captured"); return null; }
            _targets.Add(got);
            return got;
        }

        /// <summary>The number formats of <paramref name="range"/>, taken into this set.</summary>
        internal FormatsCapture NumberFormats(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range range, FormatEdit.Kind kind)
            => FormatsCapture.NumberFormats(this, wb, ws, range, kind);

        /// <summary>
        /// The undo entry holding every capture, or null when the set is not journalled or took
        /// nothing (<see cref="Why"/> says which).
        /// </summary>
        internal CapturedEdit Entry(string label, string where, Func<string> resolve = null)
        {
            if (!Journalled) return null;
            if (_targets.Count == 0) { Why ??= "nothing was captured"; return null; }
            return _entry ??= new CapturedEdit(label, where, _targets, resolve);
        }
    }
}
