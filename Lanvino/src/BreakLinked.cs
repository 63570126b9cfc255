using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Break Linked turns every defined name which points at ANOTHER WORKBOOK
    /// into a constant holding its current VALUE — for the names the active
    /// sheet can see, or for the whole workbook — as one undoable entry.
    /// </summary>
    internal static class BreakLinked
    {
        private const string Label = "Break Linked";

        internal static void Sheet() { Run(false); }
        internal static void Workbook() { Run(true); }

        /// <summary>One ANSWER about a stored definition — null when the parser
        /// could not read it rather than assigning a direction to it: an
        /// unrecognised token is neither a local reference nor an external one.</summary>
        private static bool? IsLinked(string refersTo, ICollection<string> sheets, string book)
        {
            // The parse is expected to use the cache primed in Run for the same definitions,
            // sheets and book name.
            var ans = RefTokens.Read(refersTo, sheets, book);
            if (!ans.Ok) return null;
            // An error reference that still names a book points at another
            // workbook too.
            return ans.Refs.Any(r => r.Kind == "external" ||
                (r.Kind == "error" && r.Book != null));
        }

        /// <summary>A SHEET-LEVEL name scoped to a sheet other than the given one.</summary>
        private static bool ScopedElsewhere(string full, string sheet)
        {
            string local, bare;
            LinkedNames.Split(full, out local, out bare);
            // A workbook-level name has no local part and is therefore never excluded here.
            return local != null && !string.Equals(local, sheet, StringComparison.OrdinalIgnoreCase);
        }

        private static void Run(bool wholeWorkbook)
        {
            var app = (Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null)
            {
                StatusBarSafe.Set(app, Label + ": no workbook is open.");
                return;
            }
            var active = app.ActiveSheet as Worksheet;
            if (!wholeWorkbook && active == null)
            {
                StatusBarSafe.Set(app, Label + ": no worksheet is active.");
                return;
            }
            // Only the sheet path reads active.Name, which is non-null there because of the check
            // above.
            string scope = wholeWorkbook ? "the workbook" : "'" + active.Name + "'";

            // READ FIRST, WRITE NOTHING: nothing is captured until the names
            // that can be converted are known.
            string liveErrorText;
            var idx = NameDelete.Index.Read(wb, out liveErrorText);
            if (idx == null)
            {
                // A BOOK where even the NAMES cannot be listed must NOT be reported
                // as a book with no links.
                var msg = new LogText(Label.Length + 36, 2);
                msg.AppendFormatted(Label); msg.AppendLiteral(": the name list could not be read - ");
                msg.AppendFormatted(liveErrorText);
                Log.Error(msg, null);
                StatusBarSafe.Set(app, Label + ": the defined names could not be read - nothing changed.");
                return;
            }
            // ONE sheet list for everything below.
            var sheets = SheetNames.LocalSheets(wb);
            string bookText = "";
            // An unreadable book name leaves the empty text, and the parse then runs against it.
            try { bookText = wb.Name; } catch { }
            var allNames = idx.Names();
            var linked = new List<string>();
            var notChecked = new List<(string, string)>();
            try
            {
                // Only definitions that could be read are primed; unreadable ones are reported
                // below instead.
                using (RefTokens.Prime(allNames.Where(n => idx.TryRefersTo(n, out _)).Select(idx.RefersTo), sheets, bookText))
                foreach (var full in allNames)
                {
                    if (!wholeWorkbook && ScopedElsewhere(full, active.Name))
                        continue;
                    string ref_;
                    if (!idx.TryRefersTo(full, out ref_))
                        // A failed READ is not a failure of the WORKBOOK: count it,
                        // log the reason, and leave the name unchanged.
                        notChecked.Add((full, idx.Unread.TryGetValue(full, out var r) ? r : "its definition could not be read"));
                    else
                    {
                        var external = IsLinked(ref_, sheets, bookText);
                        // NOTHING recognisable is LEFT ALONE and reported.
                        if (external == null) notChecked.Add((full, "the parser would not read its definition"));
                        else if (external == true) linked.Add(full);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Break Linked: the parser could not read the definitions", ex);
                StatusBarSafe.Set(app, Label + ": the definitions could not be read - nothing changed.");
                return;
            }
            // WHICH name was left alone is what makes 'nothing changed' recoverable
            // by hand — a count alone leaves the cause untraceable.
            if (notChecked.Count > 0)
            {
                var msg = new LogText(Label.Length + 59, 5);
                msg.AppendFormatted(Label);
                msg.AppendLiteral(": "); msg.AppendFormatted(notChecked.Count, "N0");
                msg.AppendLiteral(" name(s) on "); msg.AppendFormatted(scope);
                msg.AppendLiteral(" not checked, left as they are - first: '");
                msg.AppendFormatted(notChecked[0].Item1);
                msg.AppendLiteral("' ("); msg.AppendFormatted(notChecked[0].Item2);
                msg.AppendLiteral(")");
                Log.Info(msg);
            }
            if (!wholeWorkbook && linked.Count > 0)
            {
                // A sheet-level name counts for the sheet when it is scoped to it;
                // a workbook-level one only when a formula on the sheet uses it.
                var scanned = new List<string>();
                var localOnly = new List<string>();
                foreach (var t in linked)
                {
                    string local, bare;
                    LinkedNames.Split(t, out local, out bare);
                    if (local == null)
                        localOnly.Add(t);  // workbook-level: offered only if the sheet uses it
                    else if (string.Equals(local, active.Name, StringComparison.OrdinalIgnoreCase))
                        scanned.Add(t);    // scoped to the sheet in front of the user
                }
                if (localOnly.Count > 0)
                    try
                    {
                        // The predicate given here never stops the scan early; only an incomplete
                        // read limits it.
                        LargeSheets.Read scan = LargeSheets.Scan(active, sheets, bookText, _ => false);
                        if (!scan.Complete)
                            Log.Info(Label + ": '" + scan.Sheet + "' was only partly read (" + scan.Why + ") - a name used only in the rest is not offered");
                        // One pass over the sheet's DISTINCT formulas per name.
                        foreach (string full in localOnly)
                            if (scan.Unique.Any(f => f.Answer != null && f.Answer.UsesName(full, active.Name, allNames)))
                                scanned.Add(full);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(Label + ": the formulas on " + scope
                            + " could not be read; only names scoped to the sheet are offered", ex);
                    }
                // The sheet path keeps only names scoped to this sheet or used by its formulas;
                // names scoped to other sheets were skipped above.
                linked = scanned;
            }
            if (linked.Count == 0)
            {
                StatusBarSafe.Set(app, Label + ": no defined name on " + scope
                    + " points at another workbook" + (notChecked.Count > 0
                    ? string.Format(" ({0} definition(s) could not be read - see the log).", notChecked.Count) : "."));
                return;
            }

            // ONE value per linked name, read now; what cannot be held as a
            // constant stays linked and is logged with its reason.
            var edits = new List<(string Full, string OldRef, string Literal)>();
            var stale = new List<(string, string)>();
            foreach (string full in linked)
            {
                string refersTo;
                // The definition is read again here, and a name that cannot be read now is left
                // linked rather than converted.
                if (!idx.TryRefersTo(full, out refersTo))
                {
                    stale.Add((full, idx.Unread.TryGetValue(full, out var r) ? r : "its definition could not be read"));
                    continue;
                }
                object value;
                try { value = ValueNow(app, refersTo); }
                catch (Exception ex)
                {
                    stale.Add((full, "its value could not be read (" + NameDelete.FirstLine(ex.Message) + ")"));
                    continue;
                }
                string reason;
                string literal = NameRows.ConstantDefinition(value, out reason);
                if (literal == null)
                {
                    if (NameRows.IsError(value))
                        reason = "its value is an error - the source workbook is closed or has no cached value (" + reason + ")";
                    stale.Add((full, reason ?? "its value cannot be held"));
                }
                else
                    edits.Add((full, refersTo, literal));
            }
            foreach (var kept in stale)
            {
                var msg = new LogText(Label.Length + 19, 3);
                msg.AppendFormatted(Label); msg.AppendLiteral(": '");
                msg.AppendFormatted(kept.Item1); msg.AppendLiteral("' left linked - ");
                msg.AppendFormatted(kept.Item2);
                Log.Info(msg);
            }
            if (edits.Count == 0)
            {
                StatusBarSafe.Set(app, string.Format("{0}: {1} linked name(s) on {2} could not be turned into values - see the log. Nothing changed.", Label, stale.Count, scope));
                return;
            }

            // One sealed entry for the whole conversion.
            using (var tx = ActionHistory.Begin(app, Label))
            {
                var set = new CaptureSet(Label, false);
                var shots = new List<(NameCapture, string)>();
                foreach (var e in edits)
                {
                    string full = e.Full;
                    string oldRef = e.OldRef;
                    string literal = e.Literal;
                    var live = idx.Live(full);
                    var shot = set.Take("name '" + full + "'", () => NameCapture.Of(wb, live, full, oldRef, true, false, null));
                    // If the capture set declines to record a name, a plain capture is still taken
                    // so the name is written anyway.
                    shots.Add((shot ?? NameCapture.Of(wb, live, full, oldRef, true, false, null), literal));
                }
                var entry = set.Entry(Label, ActionScope.NameOf(wb, "workbook"), null);
                // The entry is journaled before any write, so an undo can reach names a later
                // failure left half-written.
                if (entry != null) tx.Journal(entry);
                tx.Attempting();
                var run = NameCapture.Define(app, wb, shots, new NameRestore(Label) { Attempting = tx.Attempting });
                int done = run.With(Restored.Done).Count();
                foreach (var row in run.Results)
                {
                    var shot = row.Item1;
                    var outcome = row.Item2;
                    if (outcome == Restored.Done) continue;
                    string reason = row.Item3;
                    var msg = new LogText(Label.Length + 23, 3);
                    msg.AppendFormatted(Label); msg.AppendLiteral(": '");
                    msg.AppendFormatted(shot.Full); msg.AppendLiteral("' was not written - ");
                    msg.AppendFormatted(reason);
                    Log.Error(msg, null);
                }
                var names = new StringBuilder(Label + ": " + done + " of " + edits.Count
                    + " linked name(s) on " + scope + " now hold their value");
                foreach (var e in edits)
                    names.Append("\r\n    '").Append(e.Full).Append("' ").Append(e.OldRef)
                         .Append(" -> ").Append(e.Literal);
                Log.Info(names.ToString());
                // A run that wrote no name is marked so the transaction does not stand as an
                // undoable change.
                if (done == 0) tx.WroteNothing(false);
                // Names left linked include both those that failed to write and those rejected
                // before writing.
                int left = edits.Count - done + stale.Count;
                StatusBarSafe.SetWithTail(app, string.Format("{0}: {1:N0} name(s) on {2} now hold their value, not a link", Label, done, scope)
                    + (left > 0 ? string.Format(" · {0:N0} left linked - see the log", left) : ""), tx.UndoClause(" · Ctrl+Z puts the links back"));
                Log.Info(StatusBarSafe.Last);
            }
        }

        /// <summary>The value a definition stands for now: a range is read as its
        /// values, and refused when it covers more cells than a name should hold.</summary>
        private static object ValueNow(Application app, string refersTo)
        {
            // A leading "=" is dropped because Application.Evaluate takes the expression without
            // it.
            string formula = refersTo.StartsWith("=", StringComparison.Ordinal) ? refersTo.Substring(1) : refersTo;
            object value = app.Evaluate(formula);
            var range = value as Range;
            if (range != null)
            {
                // CountLarge can exceed the range of int on large sheets, so it is compared as a
                // double.
                double cells = Convert.ToDouble(range.CountLarge, CultureInfo.InvariantCulture);
                // A range larger than 4096 cells is refused, and the name stays linked.
                if (cells > 4096)
                    throw new InvalidOperationException(string.Format("it covers {0:N0} cells, too many for a name to hold", cells));
                value = range.Value2;
            }
            return value;
        }
    }
}
