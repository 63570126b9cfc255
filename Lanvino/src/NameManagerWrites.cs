using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {
    // The writes behind the Name Manager: create, edit, rename and delete a defined name. Each
    // one takes its undo capture, journals one entry through WriteTx, writes, and only then
    // reports on the status bar. When a write fails and Excel kept nothing, the transaction is
    // told so.
    //
    // A definition at Excel's own 8191-character limit is what a cut read looks like, so writing
    // it would store the cut-off text; such definitions are refused.
    internal static class NameManagerWrites {
        const string Label = "Name Manager";

        internal readonly struct Outcome {
            internal Outcome(bool ok, string message) {
                Ok = ok;
                Message = message;
            }

            internal bool Ok { get; }
            internal string Message { get; }
        }

        static Outcome Fail(string m) {
            return new Outcome(false, m);
        }

        static Outcome Done(string m) {
            return new Outcome(true, m);
        }

        // ---------------- Create ----------------

        // The full name is checked against the live names at the moment of the write - the
        // drawer's snapshot is for display. A workbook-level name and a sheet-level one with the
        // same spelling are different full names, so both are allowed
        internal static Outcome Create(Excel.Application app, Excel.Workbook wb, string bare, string sheet, string refersTo, string comment) {
            string full = NameRows.FullName(sheet, bare);

            Dictionary<string, Excel.Name> live;
            try {
                live = NameDelete.LiveByName(wb);
            } catch (Exception ex) {
                return Fail("The defined names could not be read: " + NameDelete.FirstLine(ex.Message));
            }
            // Excel treats names case-insensitively, so "Total" and "TOTAL" count as the same full
            // name.
            if (live.Keys.Any(k => string.Equals(k, full, StringComparison.OrdinalIgnoreCase)))
                return Fail("The name that you entered already exists.\nEnter a unique name, or delete the older name if it is no longer needed.");

            if (sheet != null) {
                // The sheet lookup is only a probe for existence. It throws when no sheet has that
                // name.
                try { _ = wb.Worksheets[sheet]; } catch {
                    return Fail("The sheet '" + sheet + "' is not in the workbook.");
                }
            }

            // A definition at Excel's limit is what a cut read looks like, so it is refused here
            if (NameDefinition.CutWhy(refersTo) != null) return Fail(CutRefusal(full));

            const string banner = "Name Manager - New";
            using (var tx = ActionHistory.Begin(app, banner)) {
                var caps = new CaptureSet(banner, coverCellComments: false);
                // Taken before Attempting, so the journal entry describes the workbook as it was
                // before the write.
                var captured = caps.Take("the new name", () => NameCapture.Absent(wb, full));
                var entry = caps.Entry(banner, ActionScope.NameOf(wb, "workbook"));
                if (entry != null) tx.Journal(entry);
                tx.Attempting();
                // When the capture could not be taken for the journal, a fresh Absent capture is
                // still needed, because Define writes through it.
                if (captured == null) captured = NameCapture.Absent(wb, full);

                var run = NameCapture.Define(app, wb,
                    new[] { (captured, refersTo) },
                    new NameRestore(Label) { Attempting = tx.Attempting });
                // With no results, mine is default, so Item2 is not Ok and Item3 is null. The
                // error message then falls back to Unreadable or the generic text.
                var mine = run.Results.Count > 0 ? run.Results[0] : default;

                // A note on how Excel respelled the definition goes on the status bar
                string respelled = null;
                // Success needs both a readable run and an Ok result for this name. Anything else
                // falls to a read-back, because a failed write may still have left a name behind.
                if (run.Unreadable == null && mine.Item2 == Restored.Done) {
                    respelled = Respelled(banner, full, refersTo, captured.AfterRefersTo);
                } else {
                    string error = mine.Item3 ?? run.Unreadable ?? "Excel did not take the name.";
                    string stored = StoredNow(wb, full, out bool exists, out string definition);
                    // Nothing could be read and the name is absent, so Excel kept nothing. The
                    // transaction is told no write happened before the failure returns.
                    if (stored == null && !exists) {
                        tx.WroteNothing(false);
                        return Fail(error);
                    }
                    // The names could not be read back, so the add may or may not have happened.
                    // The result is a failure, but the undo clause stays on the status bar in case
                    // it did.
                    if (stored != null) {
                        // The names could not be read back, so whether Excel added the name is not known
                        Log.Warn($"{banner}: '{full}' - {error}; {stored}, so whether the name was added is not known");
                        StatusBarSafe.SetWithTail(app, "Name Manager: '" + full + "' may have been added - " + stored,
                            tx.UndoClause(" · Ctrl+Z removes it"));
                        return Fail(error + "\nThe name could not be read back, so it may have been added.");
                    }
                    // The call reported an error, yet the name exists and its definition reads
                    // back, so the add is treated as done and reported with Excel's spelling.
                    respelled = Respelled(banner, full, refersTo, definition);
                }

                // The comment goes on only after the name itself is confirmed. SetComment catches
                // and logs its own failures, so a refused comment never undoes the add.
                if (comment.Length > 0) SetComment(wb, full, comment);

                StatusBarSafe.SetWithTail(app, "Name Manager: added '" + full + "'" + respelled,
                    tx.UndoClause(" · Ctrl+Z removes it"));
                return Done(full);
            }
        }

        // ---------------- Edit ----------------

        internal static Outcome Redefine(Excel.Application app, Excel.Workbook wb, string full, string refersTo, string comment) {
            Dictionary<string, Excel.Name> live;
            try {
                live = NameDelete.LiveByName(wb);
            } catch (Exception ex) {
                return Fail("The defined names could not be read: " + NameDelete.FirstLine(ex.Message));
            }
            // This lookup uses the dictionary's own comparer. The full name must be spelled as
            // LiveByName keys it.
            if (!live.TryGetValue(full, out Excel.Name nm))
                return Fail("'" + full + "' is no longer in the workbook.");

            string currentComment = "";
            // When the definition cannot be read, unread holds the reason. In that case the value
            // in before may not match the real definition, and the edit goes ahead without an undo
            // capture.
            string unread = NameDefinition.Read(nm, out string before);
            // A comment that cannot be read counts as empty. Any non-empty comment the caller
            // gives will then be written.
            try { currentComment = nm.Comment ?? ""; } catch { }

            bool sameDef = string.Equals(before, refersTo, StringComparison.Ordinal);
            // A null comment means the caller leaves the comment as it is, so null never counts as
            // a change.
            bool commentChanged = comment != null && !string.Equals(currentComment, comment, StringComparison.Ordinal);
            // A no-op returns before a transaction begins, so nothing is journalled and the status
            // bar is untouched.
            if (sameDef && !commentChanged) return Done(full);

            // A definition at Excel's limit is what a cut read looks like; writing it would
            // store the cut-off text, so it is refused
            if (!sameDef && NameDefinition.CutWhy(refersTo) != null)
                return Fail(CutRefusal(full));

            const string banner = "Name Manager - Edit";
            using (var tx = ActionHistory.Begin(app, banner)) {
                string respelled = null;
                bool defUnchanged = sameDef;
                if (!sameDef) {
                    // The capture is taken before the write. When the current definition cannot
                    // be read there is nothing to capture, and the edit is outside Ctrl+Z
                    var caps = new CaptureSet(banner, coverCellComments: false);
                    var captured = unread == null
                        ? caps.Take("the name", () => NameCapture.Of(wb, nm, full, before, true))
                        : null;
                    var entry = caps.Entry(banner, ActionScope.NameOf(wb, "workbook"));
                    if (entry != null) tx.Journal(entry);
                    if (unread != null) Log.Info($"{banner}: '{full}' - {unread}; the edit is outside Ctrl+Z");
                    // The fallback capture still supplies the write path even when it was not
                    // journalled.
                    if (captured == null) captured = NameCapture.Of(wb, nm, full, before, delete: true);
                    tx.Attempting();

                    var run = NameCapture.Define(app, wb,
                        new[] { (captured, refersTo) },
                        new NameRestore(Label) { Attempting = tx.Attempting });
                    var mine = run.Results.Count > 0 ? run.Results[0] : default;
                    if (run.Unreadable == null && mine.Item2 == Restored.Done) {
                        // The write succeeded, but Excel normalised the new text to the old stored
                        // form. The journal entry is marked as undone so Ctrl+Z does not replay a
                        // no-op.
                        if (captured.Unchanged) {
                            // Excel stored the new definition as the one it already had: nothing
                            // changed, so there is nothing to undo
                            defUnchanged = true;
                            tx.WroteNothing(true);
                            Log.Info($"{banner}: '{full}' - Excel stores '{refersTo}' as the definition it already had ('{captured.AfterRefersTo}'); nothing changed");
                        } else {
                            respelled = Respelled(banner, full, refersTo, captured.AfterRefersTo);
                        }
                    } else {
                        string error = mine.Item3 ?? run.Unreadable ?? "Excel did not take the definition.";
                        string stored = StoredNow(wb, full, out bool exists, out string definition);
                        bool readBack = stored == null && exists;
                        // The definition reads back exactly as before, so the failed write changed
                        // nothing. This can only be trusted when the old definition was readable.
                        if (readBack && unread == null && string.Equals(definition, before, StringComparison.Ordinal)) {
                            tx.WroteNothing(false);
                            return Fail(error);
                        }
                        // When the old definition was unreadable, only an exact match to the typed
                        // text confirms the edit. Any other reading is treated as unknown.
                        if (!readBack || (unread != null && !string.Equals(definition, refersTo, StringComparison.Ordinal))) {
                            // The stored definition could not be read, or the name is gone, or it
                            // reads neither as before nor as typed: whether the edit landed is not known
                            string now = stored ?? (exists ? "it now reads '" + Clip(definition) + "'" : "the name is no longer in the workbook");
                            Log.Warn($"{banner}: '{full}' - {error}; {now}, so whether the edit landed is not known");
                            StatusBarSafe.SetWithTail(app, "Name Manager: '" + full + "' may have changed - " + now,
                                tx.UndoClause(" · Ctrl+Z puts the old definition back"));
                            return Fail(error + "\nThe definition could not be confirmed after the write, so the edit may have landed.");
                        }
                        respelled = Respelled(banner, full, refersTo, definition);
                    }
                }

                if (comment != null && commentChanged) {
                    tx.Attempting();
                    SetComment(wb, full, comment);
                    // The journal covers the definition only, so a comment written in the same
                    // action is flagged as not undoable.
                    if (!defUnchanged) tx.NotCovered("the comment text");
                }

                if (!defUnchanged)
                    StatusBarSafe.SetWithTail(app, "Name Manager: changed '" + full + "'" + respelled,
                        tx.UndoClause(" · Ctrl+Z puts the old definition back"));
                else if (commentChanged)
                    StatusBarSafe.SetWithTail(app, "Name Manager: changed the comment on '" + full + "'; its definition is unchanged",
                        tx.UndoClause(" · Ctrl+Z undoes it"));
                else
                    StatusBarSafe.Set(app, "Name Manager: '" + full + "' is unchanged - Excel stores that definition as the one it already has ('" + Clip(before) + "')");
                return Done(full);
            }
        }

        // Renames a name, then rewrites its definition and comment where they differ from what
        // the drawer holds
        internal static Outcome Rename(Excel.Application app, Excel.Workbook wb, string full, string newBare, string refersTo, string comment) {
            NameDelete.Index idx = NameDelete.Index.Read(wb, out string unreadable);
            if (idx == null) return Fail("The defined names could not be read: " + unreadable);

            Excel.Name nm = idx.Live(full);
            if (nm == null) return Fail("'" + full + "' is no longer in the workbook.");

            // The sheet part of the old name is kept, so a rename never moves a name between
            // workbook and sheet scope.
            LinkedNames.Split(full, out var sheet, out string bare0);
            string newFull = NameRows.FullName(sheet, newBare);

            // Another name already has the new full spelling
            if (idx.Names().Any(k =>
                    string.Equals(k, newFull, StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(k, full, StringComparison.Ordinal)))
                return Fail("The name that you entered already exists.\nEnter a unique name, or delete the older name if it is no longer needed.");

            // When another name shares the old or the new bare spelling, Excel could rename the
            // wrong one, so the rename is left to Excel's own dialog
            if (idx.Siblings(full).Count > 0 || idx.Names().Any(k =>
                    string.Equals(NameDelete.Bare(k), newBare, StringComparison.OrdinalIgnoreCase)))
                return Fail("Another name in this workbook is spelled the same or like the new spelling, "
                    + "so Excel would aim the rename at the wrong one from here. Rename it in Excel's "
                    + "own Name Manager (the button on this window).");

            const string banner = "Name Manager - Rename";
            using (var tx = ActionHistory.Begin(app, banner)) {
                // Rename journals no capture, so its undo rests on whatever the transaction
                // provides once Attempting is marked.
                tx.Attempting();
                bool renamed = false;
                try {
                    // The name first; the definition is kept by the rename
                    nm.Name = newFull;
                    renamed = true;

                    // The definition is rewritten only when it reads and differs from the one
                    // given, and never with one that looks cut
                    string unreadableDef = NameDefinition.Read(nm, out string currentDef);
                    if (unreadableDef != null) {
                        Log.Info($"{banner}: '{newFull}' - {unreadableDef}, so it was left as it is");
                    } else if (!string.Equals(currentDef, refersTo, StringComparison.Ordinal)) {
                        if (NameDefinition.CutWhy(refersTo) != null) {
                            Log.Info($"{banner}: '{newFull}' - {CutRefusal(newFull)}");
                        } else {
                            var (assign, relative) = NameCapture.ForWrite(app, refersTo, out string respelled);
                            if (respelled != null) Log.Warn($"{banner}: '{newFull}' - {respelled}");
                            // R1C1 form is written through RefersToR1C1 when ForWrite says the
                            // text is relative, so that relative references keep their offsets.
                            if (relative) nm.RefersToR1C1 = assign;
                            else nm.RefersTo = assign;
                        }
                    }

                    if (comment != null) {
                        string cur = "";
                        try { cur = nm.Comment ?? ""; } catch { }
                        if (!string.Equals(cur, comment, StringComparison.Ordinal)) nm.Comment = comment;
                    }
                } catch (Exception ex) {
                    Log.Error($"{banner}: '{full}' -> '{newFull}' " + (renamed ? "renamed, but the definition or comment was not kept" : "failed"), ex);
                    if (renamed) {
                        StatusBarSafe.SetWithTail(app, "Name Manager: renamed '" + bare0 + "' to '" + newBare + "', but Excel did not keep the definition or comment - " + NameDelete.FirstLine(ex.Message),
                            tx.UndoClause(" · Ctrl+Z undoes it"));
                        return Done(newFull);
                    }
                    return Fail(NameDelete.FirstLine(ex.Message));
                }
                Log.Info($"{banner}: '{full}' -> '{newFull}' (formulas that used it follow the new spelling, as in Excel's own dialog)");

                StatusBarSafe.SetWithTail(app, "Name Manager: renamed '" + bare0 + "' to '" + newBare + "'",
                    tx.UndoClause(" · Ctrl+Z undoes it"));
                return Done(newFull);
            }
        }

        // ---------------- Delete ----------------

        internal static Outcome Delete(Excel.Application app, Excel.Workbook wb, IReadOnlyList<string> fulls) {
            NameDelete.Index idx = NameDelete.Index.Read(wb, out string unreadable);
            if (idx == null) return Fail("The defined names could not be read: " + unreadable);

            // Names that vanished since the panel read are dropped silently. Only an empty list is
            // reported.
            var valid = fulls.Where(idx.Has).ToList();
            if (valid.Count == 0) return Fail("Those names are no longer in the workbook.");

            // Names whose definition cannot be read, and names the parser reports as deleting
            // without a rebuild, are not captured; their deletion is outside Ctrl+Z
            const string banner = "Name Manager - Delete";
            using (var tx = ActionHistory.Begin(app, banner)) {
                // The captures and the priming are taken before any name is removed
                var caps = new CaptureSet(banner, coverCellComments: false);
                var sheets = SheetNames.LocalSheets(wb);
                string bookName = "";
                try { bookName = wb.Name; } catch { }
                var parserWorked = new List<string>();
                var parserLost = new List<string>();
                try {
                    // The priming covers only names whose definition reads. Unread names are
                    // handled below without the parser.
                    using (RefTokens.Prime(valid.Where(t => idx.TryRefersTo(t, out _)).Select(idx.RefersTo), sheets, bookName))
                        foreach (string full in valid) {
                            Excel.Name nm = idx.Live(full);
                            // An unreadable name goes in parserLost, which feeds the log of
                            // deletions outside Ctrl+Z. It also goes in parserWorked, so it is
                            // flagged as not covered once deleted.
                            if (!idx.TryRefersTo(full, out string rt)) { parserLost.Add(full); parserWorked.Add(full); continue; }
                            bool deletes = false, rebuild = false;
                            // A parser error leaves deletes false, so the name is captured as a
                            // plain name instead of being skipped.
                            try { deletes = RefTokens.Deletes(rt); rebuild = deletes && RefTokens.Journals(rt); }
                            catch (Exception ex) {
                                Log.Info($"{banner}: '{full}' - the parser would not read its definition ({NameDelete.FirstLine(ex.Message)}); journalled as a plain name");
                            }
                            // These names are deleted without a capture. They are flagged as not
                            // covered only after the delete actually succeeds.
                            if (deletes && !rebuild) { parserWorked.Add(full); continue; }
                            caps.Take("name '" + full + "'", () => NameCapture.Of(wb, nm, full, rt, delete: true, rebuild));
                        }
                } catch (Exception ex) {
                    Log.Error($"{banner}: the definitions could not be read by the parser; the journal is skipped", ex);
                }
                CapturedEdit entry = caps.Entry(banner, ActionScope.NameOf(wb, "workbook"));
                if (entry != null) tx.Journal(entry);
                tx.Attempting();

                NameDelete.RunMany(app, wb, idx, valid, out var deleted, out var failed);
                foreach (var kv in failed)
                    Log.Error($"{banner}: could not delete '{kv.Key}' - {kv.Value}");
                foreach (string full in parserWorked)
                    if (tx.Journalled && deleted.Contains(full)) tx.NotCovered(full);
                var noCapture = parserLost.Where(deleted.Contains).ToList();
                if (noCapture.Count > 0)
                    Log.Info($"{banner}: {noCapture.Count:N0} name(s) deleted outside Ctrl+Z - the definition could not be read, so it cannot be put back; first: '{noCapture[0]}' ({(idx.Unread.TryGetValue(noCapture[0], out var why) ? why : "its definition could not be read")})");

                // The transaction is marked as having written nothing only when every delete
                // failed. A partial success reports the count, and failures go to the log.
                if (deleted.Count == 0) {
                    tx.WroteNothing(false);
                    return Fail(failed.Count > 0 ? failed.First().Value : "Nothing was deleted.");
                }

                Log.Info($"{banner}: deleted {deleted.Count} name(s): {string.Join(", ", deleted.Take(20))}{(deleted.Count > 20 ? ", ..." : "")}");
                StatusBarSafe.SetWithTail(app, $"{Label}: deleted {deleted.Count:N0} name(s)" + (failed.Count > 0 ? $" · {failed.Count} could not be deleted - see the log" : ""), tx.UndoClause(" · Ctrl+Z puts them back"));
                // The success message carries the count formatted for the user's culture instead
                // of a name.
                return Done(deleted.Count.ToString(CultureInfo.CurrentCulture));
            }
        }

        // ---------------- Shared ----------------

        const int DefinitionLimit = 8191;

        static string CutRefusal(string full) =>
            $"The definition for '{full}' is at Excel's {DefinitionLimit:N0}-character limit, which is what a cut read " +
            "looks like, so cymelor won't write it. Change it in Excel's own Name Manager (the button on this window).";

        // Best-effort: a comment Excel refuses is logged, and the name already written stands
        static void SetComment(Excel.Workbook wb, string full, string comment) {
            try {
                if (NameDelete.LiveByName(wb).TryGetValue(full, out Excel.Name nm)) nm.Comment = comment;
            } catch (Exception ex) {
                Log.Warn($"{Label}: the comment on '{full}' was not kept ({NameDelete.FirstLine(ex.Message)})");
            }
        }

        // What Excel stored after the write. Returns why it could not be read, or null with
        // exists false when the name is gone
        static string StoredNow(Excel.Workbook wb, string full, out bool exists, out string stored) {
            // Defaults are exists true and an empty definition. They only change when the name is
            // missing or the read fills stored.
            stored = "";
            exists = true;
            Dictionary<string, Excel.Name> live;
            try { live = NameDelete.LiveByName(wb); } catch (Exception ex) {
                return "the defined names could not be read back (" + NameDelete.FirstLine(ex.Message) + ")";
            }
            if (!live.TryGetValue(full, out Excel.Name nm)) {
                exists = false;
                return null;
            }
            // Returns null when the definition reads, and the reason text when it does not.
            return NameDefinition.Read(nm, out stored);
        }

        // When Excel stored the definition as something other than what was typed, this is
        // logged and a short note is returned for the status bar
        static string Respelled(string label, string full, string typed, string stored) {
            // An exact match returns an empty string so the caller can append the result
            // unconditionally.
            if (string.Equals(stored, typed, StringComparison.Ordinal)) return "";
            Log.Info($"{label}: '{full}' - Excel stored the definition as '{stored}', not as typed ('{typed}')");
            return " (Excel stored it as '" + Clip(stored) + "')";
        }

        /// <summary>
        /// Text up to 60 characters stays whole. Longer text keeps 57 characters plus "...", for 60
        /// in all; for example, 100 characters become 57 plus "...".
        /// </summary>
        static string Clip(string text) =>
            text.Length <= 60 ? text : text.Substring(0, 57) + "...";
    }
}
