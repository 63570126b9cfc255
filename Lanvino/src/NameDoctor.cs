/*
 * Deletes the defined names whose definitions `RefTokens.Deletes` flags, either across the active
 * workbook or only those belonging to the active sheet, as one undoable step. `CountBroken` and
 * `Run` share the same walk: read a `NameDelete.Index`, prime `RefTokens` with the readable
 * definitions, local sheet names and book name, then test each live name. `Run` captures each
 * broken name and deletes the batch inside an `ActionHistory` transaction. It journals the
 * captures marked `DecayRebuild` in a `NameEdit` and reports the rest as not covered.
 * `NameEdit.Undo` restores the captures' before side and `Redo` their after side, and a partly
 * failed pass can hand its failed names to `SplitOffFailedRemainder` as a separate action.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// <c>Break #REFs</c> over an undoable action. Deletes every defined name whose
    /// definition is broken (<c>=#REF!…</c>), re-creates it if Ctrl+Z is pressed, and
    /// deletes it again on Ctrl+Y.
    /// </summary>
    static class NameDoctor
    {
        // Past this many rebuildable names the delete still happens, but it is not
        // journalled and the log says so.
        private const int MaxJournalNames = 2000;

        /// <summary>The undoable step's label in <c>Ctrl+Z</c>/<c>Ctrl+Y</c>.</summary>
        private const string UserLabel = "Break #REFs";

        /// <summary>How many names in a workbook are broken.</summary>
        ///
        /// <param name="wb">The workbook to read.</param>
        /// <param name="why">Set when the defined names could not be read.</param>
        /// <param name="sample">The full names of the first few broken ones.</param>
        ///
        /// <returns>The count, or <c>null</c> when it could not be read. This is the
        /// same walk <see cref="Run"/> deletes from.</returns>
        internal static int? CountBroken(Workbook wb, out string why, out List<string> sample)
        {
            // Both out values are set before any return, so callers get an empty reason and a
            // non-null list even on the early failure path.
            why = "";
            sample = new List<string>();

            // A null index means the name list could not be read, and `unread` carries the reason
            // used in `why`.
            NameDelete.Index index = NameDelete.Index.Read(wb, out string unread);
            if (index == null) { why = "the defined names could not be read - " + unread; return null; }

            HashSet<string> sheets = SheetNames.LocalSheets(wb);
            string book;
            // If the workbook name cannot be read, priming goes ahead with an empty book name.
            try { book = wb.Name; } catch { book = ""; }
            using RefTokens.Scope scope = RefTokens.Prime(Readable(index), sheets, book);

            // The `RefTokens` scope declared above stays open until the method returns, so every
            // `Deletes` test in this loop runs inside it.
            int n = 0;
            foreach (string full in index.Names())
            {
                // Entries with no live `Name` object are skipped and not counted.
                if (index.Live(full) == null) continue;
                // An unreadable definition is never counted as broken.
                if (!index.TryRefersTo(full, out string refersTo)) continue;
                if (!RefTokens.Deletes(refersTo)) continue;
                n++;
                // The sample is capped at five: with 12 broken names, `n` is 12 and the sample
                // holds the first five in enumeration order.
                if (sample.Count < 5) sample.Add(full);
            }
            return n;
        }

        /// <summary>
        /// Deletes the broken defined names of the active workbook, or only those of the
        /// active sheet, as one undoable step.
        /// </summary>
        internal static void Run(bool wholeWorkbook = true)
        {
            // Everything below works on the workbook that is active when the command runs.
            Application app = (Application)ExcelDnaUtil.Application;
            Workbook wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }

            string onlySheet = null;
            if (!wholeWorkbook)
            {
                // `ActiveSheet` is cast to `Worksheet`, so a non-worksheet in front yields null
                // and the sheet-only run stops here.
                onlySheet = (app.ActiveSheet as Worksheet)?.Name;
                if (onlySheet == null)
                { StatusBarSafe.SetAndLog(app, "cymelor: Break #REFs needs a worksheet in front"); return; }
            }

            // The same index read as in `CountBroken`, so both walks see the same names.
            NameDelete.Index index = NameDelete.Index.Read(wb, out string unread);
            if (index == null)
            {
                Log.Error("Name Doctor: could not read the name list — " + unread, null);
                StatusBarSafe.SetAndLog(app, "cymelor: the defined names could not be read — see the log"); return;
            }

            // Collects the captures of broken names that pass the sheet filter.
            var ours = new List<NameCapture>();
            var sheets = SheetNames.LocalSheets(wb);
            string book;
            try { book = wb.Name; } catch { book = ""; }
            using RefTokens.Scope scope = RefTokens.Prime(Readable(index), sheets, book);
            // Names whose definition could not be read, kept only for the log and status text.
            var notDone = new List<string>();

            foreach (string full in index.Names())
            {
                Name n = index.Live(full);
                if (n == null) continue;

                // A definition that could not be read is never reported as broken.
                if (!index.TryRefersTo(full, out string refersTo))
                {
                    // In sheet mode, a sheet-scoped name counts only if its scope token matches. A
                    // workbook-level one (null token) is kept, since without a definition
                    // `BelongsToSheet` cannot place it.
                    LinkedNames.Split(full, out string token, out _);
                    if (onlySheet == null || token == null ||
                        string.Equals(token, onlySheet, StringComparison.OrdinalIgnoreCase))
                        notDone.Add(full);
                    continue;
                }

                // The sheet filter runs before capture, so names on other sheets are never
                // captured.
                if (onlySheet != null &&
                    !BelongsToSheet(full, refersTo, onlySheet, sheets, book)) continue;

                // `Capture` returns null for definitions that are not broken, so `ours` holds only
                // broken names.
                var c = Capture(wb, n, full, refersTo);
                if (c != null) ours.Add(c);
            }

            // Only the first unchecked name is logged, with its reason from `index.Unread` or a
            // fallback text.
            if (notDone.Count > 0)
                Log.Info($"Name Doctor: {notDone.Count:N0} name(s) not checked, left as they are - first: '{notDone[0]}' " +
                    $"({(index.Unread.TryGetValue(notDone[0], out var why) ? why : "its definition could not be read")})");

            if (ours.Count == 0)
            {
                // With 3 unchecked names this adds " · 3 not checked — see the log" to the status
                // text.
                string seen = notDone.Count > 0 ? $" · {notDone.Count:N0} not checked — see the log" : "";
                StatusBarSafe.SetAndLog(app,
                    (onlySheet == null ? "cymelor: no #REF! names — nothing to fix"
                                       : "cymelor: no #REF! names on '" + onlySheet + "' — nothing to fix") + seen);
                return;
            }

            // Maps each full name back to its capture so the names `RunMany` reports as deleted
            // can be matched with ordinal comparison.
            var captured = new Dictionary<string, NameCapture>(StringComparer.Ordinal);
            foreach (var c in ours) captured[c.Full] = c;

            // The transaction starts only once there is something to delete, and the finally block
            // disposes it on every path below.
            WriteTx tx = ActionHistory.Begin(app, UserLabel);
            try
            {
                // `Attempting` is called before any name is deleted.
                tx.Attempting();
                // `RunMany` splits the requested names into `deleted` and `failed`. Each entry in
                // `failed` pairs a name with its reason.
                NameDelete.RunMany(app, wb, index, ours.ConvertAll(c => c.Full), out var deleted, out var failed);
                foreach (var f in failed)
                    Log.Error($"Name Doctor: could not delete '{f.Key}' — {f.Value}", null);

                var done = new List<NameCapture>();
                // Only names both deleted and captured make up `done`, and that set is what gets
                // journalled.
                foreach (string full in deleted)
                    if (captured.TryGetValue(full, out var c)) done.Add(c);

                var msg = new System.Text.StringBuilder();
                msg.Append($"Name Doctor: deleted {done.Count} name(s)");
                foreach (var c in done) msg.Append("\r\n    '").Append(c.Full).Append("' -> ").Append(c.RefersTo);
                Log.Info(msg.ToString());

                // When nothing was deleted, the transaction is told nothing was written, and the
                // finally block still disposes it.
                if (done.Count == 0) { tx.WroteNothing(); StatusBarSafe.SetAndLog(app,
                    $"cymelor: {ours.Count} #REF! name(s) found, none could be " + "deleted — see the log"); return; }

                // Names that cannot be rebuilt, or too many to journal, are named in the log.
                var reBuild = done.Where(c => c.DecayRebuild).ToList();
                // Captures without `DecayRebuild` cannot be rebuilt by undo.
                var outside = done.Where(c => !c.DecayRebuild).ToList();
                // For example, 2,500 rebuildable names exceed the 2,000 cap, so nothing is
                // journalled and the log says the delete was unjournalled.
                bool splitCapped = reBuild.Count > MaxJournalNames;
                // Journalling needs at least one rebuildable name and a count within the cap.
                bool journal = reBuild.Count > 0 && !splitCapped;

                if (journal)
                {
                    // The `NameEdit` constructor seals each capture as deleted. Each
                    // non-rebuildable name is then registered with `NotCovered`.
                    tx.Journal(new NameEdit(wb, reBuild));
                    foreach (var c in outside) tx.NotCovered(c.Full);
                }

                // A log entry is written when nothing was journalled or when some deleted names
                // fall outside undo.
                if (!journal || outside.Count > 0)
                {
                    var um = new System.Text.StringBuilder(splitCapped
                        ? $"Name Doctor: {done.Count} name(s) deleted UNJOURNALLED — {reBuild.Count:N0} rebuildable " +
                          $"is past the {MaxJournalNames:N0}-name journal cap; the delete itself is unaffected"
                        : $"Name Doctor: {outside.Count} of {done.Count} deleted name(s) are outside Ctrl+Z " +
                          "(" + (journal ? $"{reBuild.Count} journalled" : "UNJOURNALLED") +
                          ") — decayed on a sheet that still exists (=Sheet!#REF!), which the rebuild " +
                          "cannot re-manufacture; the delete itself is unaffected:");
                    // In the capped case the names are not listed one by one.
                    if (!splitCapped)
                        foreach (var c in outside)
                            um.Append("\r\n    '").Append(c.Full).Append("' -> ").Append(c.RefersTo);
                    Log.Info(um.ToString());
                }

                // The difference counts found names that were not deleted: with 10 found and 7
                // deleted, the text gains " · 3 REFUSED — see the log".
                string verdict = $"cymelor: deleted {done.Count} #REF! name(s)" + (ours.Count - done.Count > 0
                    ? $" · {ours.Count - done.Count} REFUSED — see the log" : "")
                    + " · any formula still using them will show #NAME?";
                // The Ctrl+Z wording comes from the transaction's `UndoClause` and is set as the
                // status bar tail.
                StatusBarSafe.SetWithTail(app, verdict, tx.UndoClause(" · Ctrl+Z puts every deleted one back"));
                Log.Info(StatusBarSafe.Last);
            }
            finally { tx.Dispose(); }
        }

        /// <summary>The definitions that can be read, in enumeration order.</summary>
        static IEnumerable<string> Readable(NameDelete.Index idx)
        {
            // Yields only the definitions that can be read, and this sequence is what primes
            // `RefTokens`.
            foreach (string full in idx.Names())
                if (idx.TryRefersTo(full, out var refersTo)) yield return refersTo;
        }

        /// <summary>Whether a defined name belongs to the given sheet: a sheet-scoped name
        /// by its scope, a workbook-level one by a sheet its definition names.</summary>
        internal static bool BelongsToSheet(
            string full, string refersTo, string sheet, ICollection<string> sheets, string book)
        {
            // A scope token marks a sheet-scoped name, which matches by a case-insensitive name
            // compare.
            LinkedNames.Split(full, out string token, out _);
            if (token != null)
                return string.Equals(token, sheet, StringComparison.OrdinalIgnoreCase);

            // A workbook-level name belongs to the sheet when its definition parses and any
            // non-external reference names the sheet as its first or last sheet. A failed parse
            // gives false.
            var answer = RefTokens.Read(refersTo, sheets, book);
            return answer.Ok && answer.Refs.Any(r => r.Kind != "external" &&
                (RefTokens.Equal(r.Sheet, sheet) || RefTokens.Equal(r.SheetLast, sheet)));
        }

        /// <summary>
        /// The capture of a broken name, or <c>null</c> when its definition is not broken.
        /// </summary>
        static NameCapture Capture(Workbook wb, Name n, string full, string refersTo)
        {
            // Definitions that `Deletes` does not flag give null and are never captured.
            if (!RefTokens.Deletes(refersTo)) return null;

            // The result of `Journals` is passed for both flags of the capture.
            bool journal = RefTokens.Journals(refersTo);
            return NameCapture.Of(wb, n, full, refersTo, journal, journal, null);
        }


        /// <summary>The undoable result of deleting several names at once.
        /// Undo puts back every name that can be put back, reports the ones it cannot,
        /// and leaves a name re-created differently since alone.</summary>
        sealed class NameEdit : IAction, IActionSize, IPartialAction
        {
            readonly Workbook _wb;
            readonly List<NameCapture> _names;

            /// <summary>
            /// Sealing happens once per capture here, so an edit built by `SplitOffFailedRemainder`
            /// seals its names again.
            /// </summary>
            public NameEdit(Workbook wb, List<NameCapture> names)
            { _wb = wb; _names = names; Where = ActionScope.DescribeWorkbook(wb, "workbook"); foreach (var n in names) n.SealDeleted(); }

            /// <summary>
            /// Size estimate: a 1,024 base plus each capture's share, e.g. three captures of 200
            /// give 1,624.
            /// </summary>
            public long ApproxBytes => 1024 + _names.Sum(n => n.ApproxBytes);
            public string Label => UserLabel;
            /// <summary>The workbook this edit targets.</summary>
            public string Where { get; }
            /// <summary>
            /// A workbook-level edit, so it never claims any sheet.
            /// </summary>
            public bool OnSheet(string wbName, string wsName) => false;

            public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

            /// <summary>
            /// Captures that failed in the last `Undo` or `Redo` that returned `Done`, waiting for
            /// `SplitOffFailedRemainder`.
            /// </summary>
            List<NameCapture> _failedLast;

            public IAction SplitOffFailedRemainder()
            {
                // The field is read and cleared together, so a second call returns null.
                var names = _failedLast; _failedLast = null;
                if (names == null || names.Count == 0) return null;
                // Failed captures leave this edit and move into a new one, so the two edits never
                // share a name.
                _names.RemoveAll(names.Contains);
                return new NameEdit(_wb, names);
            }

            public ActionResult Undo(Application app, out string note)
            {
                var clean = new NameRestore("Name Doctor undo");
                // `Side.Before` puts names back to their state before the delete.
                var done = NameCapture.RestoreAll(app, _wb, _names, Side.Before, clean);
                // If the name list cannot be read, nothing is touched and the undo fails.
                if (done.Unreadable is string gone) { note = $"the defined names could not be read ({gone}) — nothing was changed"; return ActionResult.Failed; }
                int restored = done.With(Restored.Done).Count(), already = done.With(Restored.Already).Count();
                var diverged = done.Results.Where(x => x.Item2 == Restored.Diverged).Select(x => x.Item3).ToList();
                var failed = done.Results.Where(x => x.Item2 == Restored.Failed).ToList();

                // When nothing was restored and nothing failed, the step is skipped, and a
                // diverged name takes priority in the note.
                if (restored + failed.Count == 0)
                {
                    if (diverged.Count > 0) { note = $"{diverged.Count} name(s) were re-created differently since — left as they are ({diverged[0]})"; return ActionResult.Skip; }
                    note = $"all {already} name(s) are already back"; return ActionResult.Skip;
                }
                // Each one that could not be put back, on its own line.
                foreach (var (c, r, why) in failed)
                    Log.Info($"Name Doctor undo: '{c.Full}' -> {c.RefersTo} was NOT put back — {why}");

                // For example, 4 restored, 1 already there and 1 failed give "4 name(s) put back ·
                // 1 already there · 1 could NOT be put back (…) — see the log".
                note = $"{restored} name(s) put back" + (already > 0 ? $" · {already} already there" : "")
                    + (failed.Count > 0 ? $" · {failed.Count} could NOT be put back ({failed[0].Item1.Full}) — see the log" : "")
                    + (diverged.Count > 0 ? $" · {diverged.Count} re-created differently, left alone" : "");
                // With nothing restored the undo fails and `_failedLast` keeps its earlier value.
                if (restored == 0) return ActionResult.Failed;
                _failedLast = failed.Select(x => x.Item1).ToList();
                return ActionResult.Done;
            }

            public ActionResult Redo(Application app, out string note)
            {
                var redo = new NameRestore("Name Doctor redo");
                // Every name that was deleted, deleted again.
                var done = NameCapture.RestoreAll(app, _wb, _names, Side.After, redo);
                if (done.Unreadable is string gone) { note = gone; return ActionResult.Failed; }
                foreach (var (c, r, why) in done.Results)
                    if (r == Restored.Failed)
                        Log.Error($"Name Doctor redo: could not delete '{c.Full}' — {why}", null);

                int deleted = done.With(Restored.Done).Count(), already = done.With(Restored.Already).Count();
                var failed = done.With(Restored.Failed).ToList();
                note = $"{deleted} name(s) deleted again" + (already > 0 ? $" · {already} already gone" : "")
                    + (failed.Count > 0 ? $" · {failed.Count} could NOT be deleted ({failed[0].Full}) - see the log" : "");
                // With no deletes, the result is Failed if any failed and Skip if all were already
                // gone. In both cases `_failedLast` is left unchanged.
                if (deleted == 0) return failed.Count > 0 ? ActionResult.Failed : ActionResult.Skip;
                _failedLast = failed;
                return ActionResult.Done;
            }
        }
    }
}
