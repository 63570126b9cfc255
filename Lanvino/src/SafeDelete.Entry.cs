/*
 * Records one sheet delete so it can be undone and redone. Undo renames the hidden stash copies
 * back into their old names and positions, then restores tables, links, names, replayed edits,
 * chart series, lists, values, conditional formats, cells and controls. Redo copies the live
 * sheets into fresh stashes (as one group copy when allowed, otherwise one at a time), freezes and
 * recaptures again, deletes, then seals. The InStash flag on each stash, the _moved set filled by
 * TouchesStructurally, and the _gone, _handedOver and _redoStarted flags are shared by all these
 * paths. Registration is kept through Live.Remove and Hold.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static partial class SafeDelete
    {
        private sealed partial class Entry : IAction, IActionSize, ISealableAction, IDiscardable, IStashHolder, IPendingAction, IStructuralAction
        {
            /// <summary>
            /// Sizes are a rough estimate: strings count 2 bytes per character, each item adds a
            /// fixed overhead, and an edit that cannot size itself counts as 4096. For example, a
            /// name with Full of 10 characters, Before of 20, no BeforeR1C1 and After of 20 adds 96
            /// + 2 * 50 = 196.
            /// </summary>
            public long ApproxBytes =>
                2048L
                + _edits.Sum(e => e is IActionSize size ? size.ApproxBytes : 4096L)
                + _names.Sum(n => 96L + 2L * (n.Full.Length + n.Before.Length + (n.BeforeR1C1?.Length ?? 0) + n.After.Length))
                + _series.Sum(s => 512L + 2L * (s.Before.Length + (s.After?.Length ?? 0)))
                + _lists.Sum(l => 128L + 2L * (l.Before.Length + l.After.Length))
                + _readers.ApproxBytes;

            /// <summary>
            /// Returns false for any sheet, so this entry is never matched by sheet; sheet changes
            /// reach it only through TouchesStructurally.
            /// </summary>
            public bool OnSheet(string wbName, string wsName)
            {
                return false;
            }

            /// <summary>
            /// Marks each edit that a row or column insert or delete would shift, so that later
            /// undos leave it as values instead of replaying it. Returns false whatever it finds,
            /// so the entry itself is never reported as touched.
            /// </summary>
            public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
            {
                foreach (var edit in _edits.ToList())
                {
                    // Edits already marked are skipped, so each one is logged only once.
                    if (_moved.Contains(edit)) continue;
                    bool touched;
                    try
                    {
                        // A CellEdit can judge the exact row or column index; any other edit
                        // counts as touched whenever it is on that sheet.
                        touched = edit is CellEdit cell
                            ? cell.TouchesStructurally(wbName, wsName, wholeRows, index)
                            : edit.OnSheet(wbName, wsName);
                    }
                    catch
                    {
                        // If the check throws, the edit is treated as moved, so its formulas stay
                        // frozen rather than being written over shifted cells.
                        touched = true;
                    }
                    if (!touched) continue;

                    _moved.Add(edit);
                    // A logging failure is swallowed so that it cannot stop the remaining edits
                    // from being marked.
                    try
                    {
                        Log.Info($"Safe Delete: a {(wholeRows ? "row" : "column")} change at {index} on {wsName} moved the formulas {Label} froze on {edit.Where} - Ctrl+Z will leave them as values");
                    }
                    catch
                    {
                    }
                }
                return false;
            }

            void ReplayEdits(Excel.Application app, List<string> problems, List<string> left)
            {
                // Only edits that no structural change has moved are replayed.
                var replay = _edits.Where(e => !_moved.Contains(e)).ToList();
                int before = replay.Count;
                // Any items Run appends past the original count are kept in _edits. For example,
                // with 3 edits replayed and 1 appended, Skip(3) adds just that one.
                EditsReplay.Run(replay, app, true, problems);
                _edits.AddRange(replay.Skip(before));
                // Each moved edit is reported to the caller's list of things Ctrl+Z could not
                // restore.
                foreach (var moved in _moved)
                    left.Add("the formulas on " + moved.Where + " (a row or column insert or delete moved them since the delete, so they stay values)");
            }

            public bool Resolve(out string why)
            {
                return ActionScope.ResolveWorkbook(_wb, out why);
            }

            public void SealAfter()
            {
                foreach (var edit in _edits)
                    if (edit is ISealableAction sealable) sealable.SealAfter();
            }

            /// <summary>
            /// Once handed over, the recovery entry owns the stashes, so nothing is deleted here.
            /// Otherwise the hidden copies are dropped and the entry is unregistered.
            /// </summary>
            public void Discarded()
            {
                if (_handedOver) return;
                DropStashes("its undo entry left the history");
                Live.Remove(this);
            }

            /// <summary>
            /// True while at least one hidden copy remains and the entry has neither been made
            /// permanent nor handed over.
            /// </summary>
            public bool HasStash => !_gone && !_handedOver && _stashes.Any(s => s.InStash);

            /// <summary>
            /// True during a redo, or when an undo or redo only partly finished. For example, with
            /// two stashes where one is back in the workbook and one is still hidden, the mix makes
            /// this true.
            /// </summary>
            public bool HasPendingRestore =>
                !_gone && !_handedOver
                && (_redoStarted || (_stashes.Any(s => s.InStash) && _stashes.Any(s => !s.InStash)));

            /// <summary>
            /// Builds a new entry from this one's state and registers it in place of this one.
            /// Marking this entry handed over makes HasStash, HasPendingRestore and Discarded
            /// ignore it from then on.
            /// </summary>
            public IAction TakeUndoRecovery()
            {
                if (!HasPendingRestore) return null;
                var recovery = new Entry(_wb, _stashes, _edits, _units, _names, _series, _lists, _readers, _oneCopy, _moved);
                _handedOver = true;
                Live.Remove(this);
                Hold(recovery);
                return recovery;
            }

            public bool DropStashes(string why)
            {
                // With nothing stashed there is nothing to delete, so the entry is just
                // unregistered and reports success.
                if (!HasStash)
                {
                    Live.Remove(this);
                    return true;
                }
                var app = (Excel.Application)ExcelDnaUtil.Application;
                bool allDropped = true;
                using (new ExcelQuiet(app, true, true, true, false, "Stash", true))
                {
                    foreach (var stash in _stashes.Where(s => s.InStash))
                    {
                        // A stash forgets its sheet only if the hidden copy was really deleted, so
                        // a failed delete can be retried.
                        if (DeleteHidden(stash.Sheet, "the stash of '" + stash.Name + "'"))
                            stash.Sheet = null;
                        else
                            allDropped = false;
                    }
                }
                // If any copy survived, the entry stays live and not gone, and false tells the
                // caller the delete is not yet permanent.
                if (!allDropped) return false;

                _gone = true;
                _goneWhy = why;
                Live.Remove(this);
                Log.Info($"Safe Delete: the stash of {Label.Substring(12)} was dropped - {why}; the delete is now permanent");
                return true;
            }

            public ActionResult Undo(Excel.Application app, out string note)
            {
                // Once the stashes are dropped, no sheet can come back, so the undo is skipped.
                if (_gone)
                {
                    note = GoneWhy + ", so the deleted sheet is gone for good";
                    return ActionResult.Skip;
                }
                var problems = new List<string>();
                var kept = new List<string>();
                var uncovered = new List<string>();
                using (new ExcelQuiet(app, true, true, true, false, "Stash", true))
                {
                    // Restores from the lowest original index up, so each sheet is placed after
                    // the earlier positions are already filled.
                    var toRestore = _stashes.Where(s => s.InStash).OrderBy(s => s.Index).ToList();
                    if (toRestore.Count > 0)
                    {
                        // All names are checked before anything moves, so a clash fails without
                        // changes. A sheet with that name is allowed if it is the stash itself, as
                        // when an earlier undo renamed it but then failed to move it.
                        foreach (var stash in toRestore)
                        {
                            var there = SheetNamed(_wb, stash.Name);
                            if (there != null && !IsItsOwnSheet(there, stash))
                            {
                                note = "a sheet called '" + stash.Name + "' exists now - rename it and press Ctrl+Z again";
                                return ActionResult.Failed;
                            }
                        }
                        // A stash leaves the stash only when Restore succeeds; failed ones stay
                        // hidden for the next try.
                        foreach (var stash in toRestore)
                            if (Restore(stash, problems, uncovered)) stash.InStash = false;

                        // If any sheet is still hidden, the later restore steps are not run and
                        // the entry stays registered, so pressing Ctrl+Z again retries.
                        if (_stashes.Any(s => s.InStash))
                        {
                            foreach (var problem in problems)
                                Log.Info("Safe Delete undo: " + problem);
                            SnapshotBuilder.Instance.MarkAllDirty();
                            note = string.Format("{0} sheet(s) could NOT be put back ({1}) - press Ctrl+Z again",
                                _stashes.Count(s => s.InStash), problems.FirstOrDefault() ?? "see the log");
                            return ActionResult.Failed;
                        }
                        // Every sheet is back, so no hidden copy is left to track.
                        Live.Remove(this);
                    }

                    // Retries table renames that failed earlier, including on a later Ctrl+Z when
                    // no sheet was left to restore.
                    foreach (var stash in _stashes.Where(s => s.TablesPending))
                        RestoreTables(stash, problems);
                    foreach (var cells in LinksOn(_stashes, _readers))
                        PutCells(cells, problems, kept, uncovered);
                    WriteNames(app, true, problems, kept, uncovered);
                    PutNames(app, problems, kept, uncovered);
                    ReplayEdits(app, problems, uncovered);
                    foreach (var series in _series)
                        SetFormula(series, problems, kept, uncovered);
                    foreach (var list in _lists)
                        SetList(list, true, problems, kept, uncovered, null);
                    foreach (var val in _readers.Vals)
                        PutVal(val, problems, kept, uncovered);

                    var unread = new List<(string, string)>();
                    // Rules that could not be read are collected and reported as uncovered. Writes
                    // to a protected sheet go through OnUnlocked.
                    CfRules.Restore(app, _readers.Rules, problems, kept, unread,
                        (ws, what, write) => OnUnlocked(ws, what, problems, write));
                    foreach (var (where, what) in unread)
                        uncovered.Add(SafeDeletePlan.UnreadAtUndo(where, what));

                    foreach (var cells in _readers.Cells)
                        PutCells(cells, problems, kept, uncovered);
                    foreach (var control in _readers.Controls)
                        PutControl(control, problems, kept, uncovered);
                }

                SnapshotBuilder.Instance.MarkAllDirty();
                foreach (var item in kept)
                    Log.Info("Safe Delete undo: left as changed since the delete - " + item);
                foreach (var item in uncovered)
                    Log.Info("Safe Delete undo: Ctrl+Z can't restore " + item);

                // UndoNote builds the message and decides through ok whether the undo counts as
                // done; if it does not, the problems are logged and Failed is returned.
                note = SafeDeletePlan.UndoNote(
                    string.Join(", ", _stashes.Select(s => "'" + s.Name + "'")),
                    kept, uncovered, problems,
                    _readers.NotKept + SafeDeletePlan.LinksLost(_oneCopy, _readers.LinksNotKept, _readers.LinkNames),
                    _readers.NotChecked + _readers.Stale,
                    uncovered.Count > 0 ? WriteTx.NotCoveredClause(uncovered) : "",
                    out bool ok);
                if (ok) return ActionResult.Done;

                foreach (var problem in problems)
                    Log.Info("Safe Delete undo: " + problem);
                return ActionResult.Failed;
            }

            public ActionResult Redo(Excel.Application app, out string note)
            {
                var notes = new List<string>();
                // Once the stashes are dropped, no part of the delete is repeated.
                if (_gone)
                {
                    note = GoneWhy + ", so the rest of this delete was not repeated";
                    return ActionResult.Skip;
                }
                using (new ExcelQuiet(app, true, true, true, false, "Stash", true))
                {
                    // Only sheets currently in the workbook are deleted again. The redo is partial
                    // when some stashes are still hidden from an unfinished earlier step.
                    var toDelete = _stashes.Where(s => !s.InStash).ToList();
                    if (toDelete.Count > 0)
                    {
                        bool partial = toDelete.Count < _stashes.Count;
                        foreach (var stash in toDelete)
                        {
                            // Every target must still exist before anything happens. A missing one
                            // fails a partial redo but only skips a whole one.
                            if (stash.Sheet == null || !Alive(stash.Sheet))
                            {
                                note = "'" + stash.Name + "' is no longer there to delete";
                                return partial ? ActionResult.Failed : ActionResult.Skip;
                            }
                        }
                        MacroRunner.MoveOffBeforeDelete(_wb, toDelete.Select(s => s.Name).ToList());

                        var made = new List<(Stash Target, Excel.Worksheet Copy)>();
                        bool asGroup = false;
                        // A group copy is tried only on a whole redo, and only if StashInOneCopy
                        // allows it for this count, for the presence of tables and for whether any
                        // sheet is not visible.
                        if (!partial
                            && SafeDeletePlan.StashInOneCopy(toDelete.Count,
                                toDelete.Any(s => s.Tables.Count > 0),
                                false,
                                toDelete.Any(s => SafeVisible(s.Sheet) != Excel.XlSheetVisibility.xlSheetVisible)))
                        {
                            var groupProblems = new List<string>();
                            var copies = MakeGroupStash(_wb, toDelete.Select(s => s.Sheet).ToList(), toDelete, groupProblems);
                            // copies[i] belongs to toDelete[i]. A null result falls back to
                            // copying one sheet at a time.
                            if (copies != null)
                            {
                                for (int i = 0; i < toDelete.Count; i++)
                                    made.Add((toDelete[i], copies[i]));
                                asGroup = true;
                            }
                            else
                            {
                                Log.Info("Safe Delete redo: the group is stashed one sheet at a time - " + (groupProblems.FirstOrDefault() ?? "the group copy failed"));
                            }
                        }

                        if (made.Count == 0)
                        {
                            foreach (var stash in toDelete)
                            {
                                // If any single copy fails, the copies made so far are deleted and
                                // nothing is deleted from the workbook.
                                var copy = MakeStash(_wb, stash.Sheet, stash, notes);
                                if (copy == null)
                                {
                                    foreach (var m in made)
                                        DeleteHidden(m.Copy, "an unused stash");
                                    foreach (var n in notes)
                                        Log.Info("Safe Delete redo: " + n);
                                    // Freezing only happens later on a whole redo, so "or frozen"
                                    // is added only then.
                                    note = "'" + stash.Name + "' could not be stashed, so nothing was deleted" + (partial ? "" : " or frozen")
                                        + " (" + (notes.LastOrDefault() ?? "see the log") + ")";
                                    return ActionResult.Failed;
                                }
                                made.Add((stash, copy));
                            }
                        }

                        if (!partial)
                        {
                            // _redoStarted is set before refreezing, so HasPendingRestore reports
                            // this in-between state if the delete goes wrong.
                            _redoStarted = true;
                            FreezeAgain(app, notes);
                            Recapture(app, _readers);
                            RecaptureLinks(_stashes, _readers);
                        }

                        string failure = null;
                        try
                        {
                            // Each target is made visible before the delete; a failure here is
                            // ignored.
                            foreach (var m in made)
                            {
                                try
                                {
                                    if (m.Target.Sheet.Visible != Excel.XlSheetVisibility.xlSheetVisible)
                                        m.Target.Sheet.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                                }
                                catch
                                {
                                }
                            }
                            // One sheet is deleted directly; several are deleted together as one
                            // Sheets selection by name.
                            if (made.Count == 1)
                                made[0].Target.Sheet.Delete();
                            else
                                ((Excel.Sheets)_wb.Worksheets[made.Select(m => (object)m.Target.Sheet.Name).ToArray()]).Delete();
                        }
                        catch (Exception ex)
                        {
                            // The exception text is kept only for the message; which sheets were
                            // deleted is decided below by checking whether each one is still
                            // alive.
                            failure = NameDelete.FirstLine(ex.Message);
                        }

                        int stashed = 0;
                        var survived = new List<(Stash Target, Excel.Worksheet Copy)>();
                        foreach (var m in made)
                        {
                            if (Alive(m.Target.Sheet))
                            {
                                survived.Add(m);
                            }
                            else
                            {
                                // A deleted sheet's stash now points at its hidden copy and counts
                                // as stashed.
                                m.Target.Sheet = m.Copy;
                                m.Target.InStash = true;
                                stashed++;
                            }
                        }
                        if (stashed > 0)
                        {
                            Hold(this);
                            // The delete counts as stored in one copy only when a whole redo used
                            // the group copy and every sheet was deleted.
                            _oneCopy = asGroup && survived.Count == 0 && !partial;
                        }

                        if (survived.Count > 0)
                        {
                            // The copies of sheets that survived are not needed and are removed.
                            foreach (var m in survived)
                                DeleteHidden(m.Copy, "an unused stash");
                            string why = failure ?? "Excel did not delete it";
                            string name = survived[0].Target.Name;
                            // When nothing was deleted on a whole redo, Thaw puts the frozen items
                            // back and the redo is no longer in progress. Any item that could not
                            // be restored is logged and counted in the note.
                            if (stashed == 0 && !partial)
                            {
                                var notBack = new List<string>();
                                Thaw(app, notBack);
                                _redoStarted = false;
                                foreach (var item in notBack)
                                    Log.Info("Safe Delete redo: not put back after the failed delete - " + item);
                                note = "'" + name + "' could not be deleted (" + why + ") - nothing was deleted and what was frozen was put back"
                                    + (notBack.Count > 0 ? string.Format(", except {0:N0} item(s) ({1})", notBack.Count, notBack[0]) : "");
                            }
                            else
                            {
                                note = "'" + name + "' could not be deleted (" + why + ")";
                            }
                            foreach (var n in notes)
                                Log.Info("Safe Delete redo: " + n);
                            return ActionResult.Failed;
                        }

                        // Sealing runs only after every target is gone.
                        SealAfterDelete(_series, _lists, _readers, _names);
                        SealLinks(_stashes, _readers);
                        if (!partial)
                        {
                            // On a whole redo, unmoved cell edits are sealed again, because
                            // FreezeAgain froze them anew.
                            foreach (var edit in _edits)
                                if (edit is CellEdit cell && !_moved.Contains(edit))
                                    cell.ResealAfter();
                        }
                        _redoStarted = false;
                    }
                }

                SnapshotBuilder.Instance.MarkAllDirty();
                note = SafeDeletePlan.RedoNote(string.Join(", ", _stashes.Select(s => "'" + s.Name + "'")), notes);
                foreach (var n in notes)
                    Log.Info("Safe Delete redo: " + n);
                return ActionResult.Done;
            }

            /// <summary>
            /// The name owner is this stash only if its sheet is still alive and sits at the same
            /// index; any COM error counts as not the same.
            /// </summary>
            static bool IsItsOwnSheet(Excel.Worksheet there, Stash s)
            {
                try
                {
                    return s.Sheet != null && Alive(s.Sheet) && there.Index == s.Sheet.Index;
                }
                catch
                {
                    return false;
                }
            }

            /// <summary>
            /// Unhides and renames the copy first, then moves it to its recorded index. If that
            /// index is past the sheet count, the copy stays where it is. The recorded visibility
            /// is applied last.
            /// </summary>
            bool Restore(Stash s, List<string> problems, List<string> uncovered)
            {
                var sheet = s.Sheet;
                try
                {
                    sheet.Visible = Excel.XlSheetVisibility.xlSheetVisible;
                    sheet.Name = s.Name;
                    int count = _wb.Sheets.Count;
                    if (s.Index <= count && sheet.Index != s.Index)
                    {
                        // Moving left goes before the sheet at the target, and moving right goes
                        // after it. For example, a copy at 2 moved after the sheet at 5 lands at
                        // 5, because sheets 3 to 5 shift down by one.
                        if (s.Index < sheet.Index)
                            sheet.Move(_wb.Sheets[s.Index], Type.Missing);
                        else
                            sheet.Move(Type.Missing, _wb.Sheets[s.Index]);
                    }
                    sheet.Visible = s.Visible;
                }
                catch (Exception ex)
                {
                    problems.Add("sheet '" + s.Name + "': " + NameDelete.FirstLine(ex.Message));
                    return false;
                }

                RestoreTables(s, problems);
                string codeName = CodeNameOf(sheet);
                // A code name that differs is reported as uncovered, but the sheet still counts as
                // restored.
                if (s.CodeName.Length > 0 && !string.Equals(codeName, s.CodeName, StringComparison.Ordinal))
                {
                    uncovered.Add("'" + s.Name + "''s VBA code name (" + s.CodeName + " is now " + (codeName.Length > 0 ? codeName : "unknown") + ")");
                    Log.Info($"Safe Delete undo: '{s.Name}' came back with the VBA code name '{codeName}', not '{s.CodeName}' - only the VBA editor can set it");
                }
                return true;
            }

            /// <summary>
            /// Renames each stashed table back to its original name, matching names
            /// case-insensitively. The pending flag is cleared first and set again for any table
            /// that fails, so Undo can retry just those.
            /// </summary>
            static void RestoreTables(Stash s, List<string> problems)
            {
                s.TablesPending = false;
                foreach (var (original, stashed) in s.Tables)
                {
                    try
                    {
                        foreach (Excel.ListObject table in s.Sheet.ListObjects)
                        {
                            if (string.Equals(table.Name, stashed, StringComparison.OrdinalIgnoreCase))
                            {
                                table.Name = original;
                                break;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        s.TablesPending = true;
                        problems.Add("table '" + original + "': " + NameDelete.FirstLine(ex.Message));
                    }
                }
            }

            /// <summary>
            /// Plans the name changes in the given direction (back is true for undo), then applies
            /// them. Problems go to one list, and the optional lists collect what is left changed
            /// and what cannot be restored.
            /// </summary>
            void WriteNames(Excel.Application app, bool back, List<string> problems, List<string> kept = null, List<string> uncovered = null)
            {
                SetPlanned(app, back, PlanNames(back, problems, kept, uncovered), problems);
            }
        }
    }
}
