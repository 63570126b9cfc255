/*
 * Copies one worksheet's used range from another workbook into this workbook as a values-only
 * snapshot sheet, then rewrites the link formulas that pointed at it so they read the new local
 * sheet. Apply removes duplicate requests, asks the engine for a fresh proposal through Current,
 * and hands it to ApplyOne. ApplyOne checks every target cell before writing, journals the
 * formulas, and arms a value proof. It then copies values, formats and a footer, repoints the
 * links and checks that the cached link values did not change. A failure or a changed value puts
 * the links back. The partial sheet is removed only when every link was restored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// Inject source sheet: copy another workbook's USED RANGE as a snapshot sheet, repoint
    /// the refs, then prove the local cached links did not move.
    internal static class InjectSheet
    {
        /// <summary>
        /// One source-copy instruction: the external workbook name and path, the sheet to copy, and
        /// the name the local snapshot sheet will take.
        /// </summary>
        internal sealed class Source
        {
            internal Source(string name, string path, string sheet, string localSheet)
            {
                Name = name;
                Path = path;
                Sheet = sheet;
                LocalSheet = localSheet;
            }

            internal string Name { get; }
            internal string Path { get; }
            internal string Sheet { get; }
            internal string LocalSheet { get; }
            /// <summary>
            /// Label used in messages and as the duplicate key. It uses the path when one is known
            /// and otherwise the name, so Path "" with Name "Book1" and Sheet "S" gives "Book1,
            /// sheet 'S'".
            /// </summary>
            internal string What => (Path.Length > 0 ? Path : Name) + ", sheet '" + Sheet + "'";
        }

        /// <summary>
        /// Runs each fix on its own. A problem with one source is recorded in Refused (nothing
        /// changed) or Failed (an error) and the loop goes on, so no exception leaves this method.
        /// </summary>
        internal static FindingsFixOutcome Apply(Excel.Application app, Excel.Workbook wb,
            IReadOnlyList<FindingFix> fixes)
        {
            var result = new FindingsFixOutcome();
            // Case-insensitive, so "C:\a.xlsx, sheet 'Data'" and "c:\A.XLSX, sheet 'data'" count
            // as the same source and are copied once.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (FindingFix fix in fixes)
            {
                Source source = fix.Inject;
                if (source == null)
                {
                    result.Refused.Add(fix.Label + ": the engine supplied no source-copy instruction");
                    continue;
                }

                // A later fix for a source already handled is skipped silently. It is not added to
                // Refused.
                if (!seen.Add(source.What))
                {
                    continue;
                }

                try
                {
                    // Act only on the engine's CURRENT proposal, never on captured offers.
                    FindingFix fresh = Current(app, wb, source);
                    if (fresh == null)
                    {
                        result.Refused.Add(source.What + ": no current, rewritable links; refresh Findings");
                        continue;
                    }

                    // The fresh fix is applied, not the captured one, so its LocalSheet and Edits
                    // are the ones that take effect.
                    ApplyOne(app, wb, fresh, result);
                }
                catch (Exception err)
                {
                    // Any exception from Current (bad snapshot, failed engine reply) or from
                    // ApplyOne ends up here, and only the first line of its message is kept.
                    result.Failed.Add(source.What + ": " + NameDelete.FirstLine(err.Message));
                    Log.Error("Inject sheet failed", err);
                }
            }

            return result;
        }

        /// <summary>
        /// Syncs and parses a workbook snapshot, runs the engine's link_check, and returns the
        /// first current fix whose Inject matches the wanted Name, Path and Sheet, ignoring case.
        /// LocalSheet is not compared, so the fresh proposal's local name wins. It returns null
        /// when no proposal matches.
        /// </summary>
        private static FindingFix Current(Excel.Application app, Excel.Workbook wb, Source wanted)
        {
            using (JsonDocument snap = JsonDocument.Parse(SnapshotBuilder.Instance.Sync(wb)))
            {
                // The snapshot must carry a content_version string. Anything else means the
                // workbook state the engine would judge is unknown, so the whole source fails
                // rather than acting on old data.
                if (!snap.RootElement.TryGetProperty("content_version", out JsonElement _) ||
                    snap.RootElement.GetProperty("content_version").ValueKind != JsonValueKind.String)
                {
                    throw new InvalidOperationException("the workbook could not be refreshed; no copy made");
                }

                // A reply that cannot be read, or one whose Ok flag is false, throws, and Apply
                // records that source as Failed.
                Answer<FindingsRun.CheckReply> reply =
                    FindingsRun.CheckReply.Read(FindingsRegistry.Ask(app, wb, "link_check", null));
                if (!reply.Is(out FindingsRun.CheckReply check))
                {
                    throw new InvalidOperationException(reply.Why);
                }

                if (!check.Ok)
                {
                    throw new InvalidOperationException(
                        "the engine could not refresh the link check" +
                        (check.Why != null ? " (" + check.Why + ")" : ""));
                }
                // Surfaced, never silenced.
                if (check.Unread.Count > 0)
                {
                    Log.Info("Inject sheet: " + check.Unread.Count.ToString("N0") + " item(s) of the engine's link check " +
                        "could not be read and are not offered - the first: " + check.Unread[0]);
                }

                // Builds one (finding index, fix index) key for every fix of every non-null
                // finding, so Fixes yields all current offers. For example, two findings with 1
                // and 2 fixes give (0,0), (1,0), (1,1).
                var keys = new List<(int A, int B)>();
                for (int i = 0; i < check.Findings.Count; i++)
                {
                    FindingsRun.ReplyFinding finding = check.Findings[i];
                    if (finding == null)
                    {
                        continue;
                    }

                    for (int j = 0; j < FindingsRun.FixCount(finding); j++)
                    {
                        keys.Add((i, j));
                    }
                }

                return FindingsRun.Fixes(check, keys).FirstOrDefault(f =>
                    f.Inject != null
                    && string.Equals(f.Inject.Name, wanted.Name, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.Inject.Path, wanted.Path, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(f.Inject.Sheet, wanted.Sheet, StringComparison.OrdinalIgnoreCase));
            }
        }

        /// <summary>
        /// Checks every target first and refuses the whole group before any write. It then works
        /// inside one history transaction and a quiet Excel session, and records a refusal, a
        /// failure or one applied group in result.
        /// </summary>
        private static void ApplyOne(Excel.Application app, Excel.Workbook wb, FindingFix fix,
            FindingsFixOutcome result)
        {
            Source source = fix.Inject;
            // Without a path there is no file to open, so the user is pointed to Excel's own
            // break-links feature.
            if (source.Path.Length == 0)
            {
                result.Refused.Add(source.What + ": source path unknown; Excel's Workbook Links pane " +
                    "can break it to values");
                return;
            }

            // The copy is added under LocalSheet, so an existing sheet with that name stops the
            // group before anything is written.
            if (SheetNames.LocalSheets(wb).Contains(source.LocalSheet))
            {
                result.Refused.Add("'" + source.LocalSheet + "' already exists; refresh Findings to " +
                    "choose a unique name");
                return;
            }

            // Plan the WHOLE group before writing anything.
            var targets = new List<(Excel.Range ExcelRange, string Formula)>();
            // A single edit that fails to resolve, is not a plain non-array formula, or has an
            // unclear spill state ends the method. Earlier resolved targets are discarded, so
            // nothing is partly repointed.
            foreach ((string Sheet, string Ref, string Formula) edit in fix.Edits)
            {
                Excel.Range target = FindingsRun.Resolve(wb, edit.Sheet, edit.Ref, out string why);
                if (target == null)
                {
                    result.Refused.Add(source.What + ": " + why);
                    return;
                }

                if (!(target.HasFormula is true && target.HasArray is false))
                {
                    result.Refused.Add("'" + edit.Sheet + "'!" + edit.Ref +
                        ": no ordinary formula (array or data table); no copy made");
                    return;
                }

                // A failed read, or a HasSpill that is anything but false, refuses the edit. Any
                // other outcome than Ok or Failed lets the target through.
                LateOutcome spill = Late.TryGet(target, "HasSpill", out object hasSpill);
                if (spill == LateOutcome.Failed ||
                    (spill == LateOutcome.Ok && !(hasSpill is false)))
                {
                    result.Refused.Add("'" + edit.Sheet + "'!" + edit.Ref +
                        ": spill state is not safely writable; no copy made");
                    return;
                }

                targets.Add((target, edit.Formula));
            }

            // Both the transaction and the quiet session are disposed when this block ends,
            // whether it ends by return, by normal exit or after the catch below.
            using (WriteTx history = ActionHistory.Begin(app, "Inject sheet"))
            using (var quiet = new ExcelQuiet(app, alerts: true, screen: true, manualCalc: true,
                label: "Inject sheet"))
            {
                // Automatic recalc would be a competing writer; without it the proof
                // would compare formulas evaluated at two different times.
                if (!quiet.CalcManual)
                {
                    result.Refused.Add(source.What + ": Excel could not hold calculation while the " +
                        "copy was made");
                    return;
                }

                // Journal the link formulas before they are rewritten.
                var set = new CaptureSet("Inject sheet");
                // The journal holds each target's cells before they are rewritten. The entry can
                // come back null, in which case nothing is journaled.
                set.Fits(JournalCaps.Formulas, targets.Count, targets.Count);
                foreach ((Excel.Range ExcelRange, string Formula) target in targets)
                {
                    set.Take(TypedCells.SafeAddr(target.ExcelRange),
                        () => CellsCapture.Of(target.ExcelRange));
                }

                CapturedEdit entry = set.Entry("Inject sheet", ActionScope.NameOf(wb, "workbook"), null);
                if (entry != null)
                {
                    history.Journal(entry);
                }

                // Proof is ARMED before anything is written.
                var proof = ValueProof.Begin(app, targets.Select(t => t.ExcelRange));
                // State that the catch and finally blocks rely on. source_wb is set only when this
                // method opened the workbook, repointed shows whether any link may have changed,
                // and copy_removed shows whether the partial sheet is gone.
                Excel.Workbook source_wb = null;
                Excel.Worksheet copy = null;
                bool repointed = false;
                bool copy_removed = false;
                var layout_retries = new List<string>();
                var differs = new List<string>();
                // A return inside this try still passes through the finally below, so a source
                // opened here is closed on every path.
                try
                {
                    // Reuse the source workbook if it is already open; open it read-only
                    // otherwise (UpdateLinks:=0), so opening it never moves the links.
                    Excel.Workbook x = XBook.Find(app, source.Name, source.Path);
                    if (x == null)
                    {
                        // Open the source with its macros disabled, then restore Excel's setting.
                        if (Late.TryGet(app, "AutomationSecurity", out object prior) != LateOutcome.Ok ||
                            Late.TrySet(app, "AutomationSecurity", 3) != LateOutcome.Ok)
                        {
                            result.Refused.Add(source.What + ": Excel could not disable source " +
                                "macros; no copy made");
                            return;
                        }

                        try
                        {
                            try
                            {
                                history.Attempting();
                                // The positional arguments 0 and true match the comment above:
                                // links are not updated and the file is opened read-only. No
                                // password is supplied.
                                source_wb = app.Workbooks.Open(source.Path, 0, true, Password: "",
                                    WriteResPassword: "", IgnoreReadOnlyRecommended: true, Notify: false,
                                    AddToMru: false);
                                x = source_wb;
                            }
                            catch (Exception err)
                            {
                                result.Refused.Add(source.What + ": source missing or unreachable (" +
                                    NameDelete.FirstLine(err.Message) + "); Excel's Workbook Links pane " +
                                    "can break it to values");
                                return;
                            }
                        }
                        finally
                        {
                            // Runs even when Open throws, so the earlier AutomationSecurity value
                            // is put back on both paths. A failure here is only logged.
                            if (Late.TrySet(app, "AutomationSecurity", prior) != LateOutcome.Ok)
                            {
                                Log.Info("Inject sheet: Excel's automation security could not be restored");
                            }
                        }

                        // Checked only for a workbook opened here. A workbook that was already
                        // open is used as it is.
                        if (!x.ReadOnly)
                        {
                            throw new InvalidOperationException("Excel did not open the source read-only");
                        }
                    }

                    // The source and the target must not be the same file.
                    if (string.Equals(x.FullName, wb.FullName, StringComparison.OrdinalIgnoreCase))
                    {
                        result.Refused.Add(source.What + ": the source is the target workbook; no copy made");
                        return;
                    }

                    Excel.Worksheet src;
                    try
                    {
                        // Any exception from the lookup, such as a missing sheet name, becomes a
                        // refusal.
                        src = (Excel.Worksheet)x.Worksheets[source.Sheet];
                    }
                    catch
                    {
                        result.Refused.Add(source.What + ": source worksheet not found; no copy made");
                        return;
                    }

                    Excel.Range range = src.UsedRange;
                    // Reads the source values once. The same snapshot is written and then used
                    // twice to check that Excel kept them.
                    TypedCells snapshot =
                        TypedCells.ReadValues(range, null);

                    history.Attempting();
                    // The copy goes after the last sheet, and each write step is preceded by
                    // Attempting so the finally block reports undo text.
                    copy = (Excel.Worksheet)wb.Worksheets.Add(After: wb.Sheets[wb.Sheets.Count]);
                    history.Attempting();
                    copy.Name = source.LocalSheet;
                    // The destination starts at the same row and column as the source's used
                    // range, so addresses match. A 10-row, 4-column used range at B3 becomes
                    // B3:E12 on the copy.
                    Excel.Range dest = ((Excel.Range)copy.Cells[range.Row, range.Column])
                        .Resize[snapshot.Rows, snapshot.Cols];
                    history.Attempting();
                    // A nonzero return from WriteValues, any formula in the destination, or a
                    // read-back that differs from the snapshot all count as failure. The catch
                    // then removes the copy.
                    if (snapshot.WriteValues(dest) > 0 ||
                        dest.HasFormula is not false ||
                        !TypedCells.Same(snapshot, TypedCells.ReadValues(dest, null)))
                    {
                        throw new InvalidOperationException("'" + copy.Name + "': Excel did not retain " +
                            "the source's typed values");
                    }

                    // Formats and sizes; sizes that could not be matched are reported.
                    layout_retries = CellEdit.CopySnapshotFormats(range, dest,
                        () => history.Attempting(), differs);
                    if (dest.HasFormula is not false ||
                        !TypedCells.Same(snapshot, TypedCells.ReadValues(dest, null)))
                    {
                        throw new InvalidOperationException("'" + copy.Name + "': format copy changed " +
                            "the source's typed values");
                    }

                    // Footer: the source path (ampersands escaped for Excel) and the UTC time of the copy.
                    string[] footer =
                    {
                        source.Path.Replace("&", "&&"),
                        "",
                        DateTimeOffset.UtcNow.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture)
                    };
                    Restored put = BandCapture.Of(copy, false, BandCapture.Read(copy, false))
                        .Put(footer, out string band_why, () => history.Attempting());
                    // Only an exact or equivalent footer write is accepted. Any other result
                    // throws with the reason Put gave.
                    if (put != Restored.Exact && put != Restored.Equivalent)
                    {
                        throw new InvalidOperationException(band_why);
                    }

                    // Repoint every link in the group. A failure part-way is rolled back.
                    foreach ((Excel.Range ExcelRange, string Formula) target in targets)
                    {
                        history.Attempting();
                        // This is set before the write, so a throw during the first write still
                        // makes the catch attempt a restore.
                        repointed = true;
                        FormulaAccessor.Write(target.ExcelRange, target.Formula);
                        // The formula is read back and compared exactly, so a formula that Excel
                        // changed or did not keep counts as a failure.
                        if (!string.Equals(FormulaAccessor.Read(target.ExcelRange) as string, target.Formula,
                            StringComparison.Ordinal))
                        {
                            throw new InvalidOperationException(
                                TypedCells.SafeAddr(target.ExcelRange) + ": Excel did not retain the repointed formula");
                        }

                        // The local cells now reference the local sheet; refresh so the
                        // cached value the engine compares is the value they will keep.
                        target.ExcelRange.Calculate();
                    }

                    // The value proof: the cached link values must be unchanged.
                    List<ValueProof.Moved> moved = proof.Check(ProofRule.Unchanged, 1.0);
                    if (moved.Count > 0)
                    {
                        history.Attempting();
                        // Fewer restored links than targets means part of the group still points
                        // at the copy, which is reported as a failure.
                        int restored = proof.RestoreMoved(AllAreas(targets), out List<string> restore_diag);
                        var lines = moved.Select(m => m.ToString()).ToList();
                        result.Refused.Add(source.What + ": cached link values were stale: " +
                            string.Join("; ", lines) + "; links restored, snapshot retained");
                        if (restored != targets.Count)
                        {
                            result.Failed.Add(source.What + ": some links could not be restored: " +
                                string.Join("; ", restore_diag.Skip(targets.Count)));
                        }

                        Log.Info("Inject sheet: stale cached links (" + moved.Count + "): " +
                            string.Join("; ", lines));
                    }
                    else
                    {
                        // A group counts as applied only when no cached value moved.
                        result.Applied++;
                    }

                    Log.Info("Inject sheet: '" + copy.Name + "' snapshot of " + x.FullName + "!" + source.Sheet +
                        "; source path/time in footer; " +
                        (moved.Count == 0 ? targets.Count : 0) + " links repointed");
                }
                catch (Exception err)
                {
                    // Restore the links if any were moved; then remove the partial copy.
                    bool closed = !repointed;
                    if (repointed)
                    {
                        try
                        {
                            proof.Check(ProofRule.Unchanged, 1.0);
                            history.Attempting();
                            // The group counts as closed only when RestoreMoved reports every
                            // target restored. The preceding Check result is not used.
                            closed = proof.RestoreMoved(AllAreas(targets), out List<string> rollback_diag) ==
                                targets.Count;
                            if (!closed)
                            {
                                result.Failed.Add(source.What + ": links not all restored (" +
                                    string.Join("; ", rollback_diag.Skip(targets.Count)) + ")");
                            }
                        }
                        catch (Exception rollback)
                        {
                            result.Failed.Add(source.What + ": link restore failed (" +
                                NameDelete.FirstLine(rollback.Message) + ")");
                        }
                    }

                    string cleanup = "";
                    if (copy != null)
                    {
                        string copy_name = ActionScope.NameOf(copy, "sheet");
                        // The copy is deleted only when no link can still read it. If the delete
                        // fails, or a link stays repointed, the sheet is kept and the message says
                        // which case applies.
                        if (closed && RemoveCopy(copy, () => history.Attempting()))
                        {
                            copy_removed = true;
                            cleanup = "; partial copy '" + copy_name + "' removed";
                        }
                        else
                        {
                            cleanup = "; copy '" + copy_name + "' retained" +
                                (closed ? " (Excel would not delete it)" : " (a link still reads it)");
                        }
                    }

                    result.Failed.Add(source.What + ": " + NameDelete.FirstLine(err.Message) + cleanup);
                    Log.Error("Inject sheet: source copy/repoint failed", err);
                }
                finally
                {
                    if (source_wb != null)
                    {
                        try
                        {
                            // Closes without saving, and only a workbook this method opened, so a
                            // workbook the user already had open stays open.
                            source_wb.Close(false);
                        }
                        catch (Exception close)
                        {
                            result.Failed.Add(source.What + ": read-only source could not be closed (" +
                                NameDelete.FirstLine(close.Message) + ")");
                        }
                    }

                    // Undo text is built only when some Excel change was attempted. It says
                    // whether the links alone, or also the copied sheet, are affected.
                    if (history.Attempted)
                    {
                        // Undo, paired to the action, must say what it CANNOT restore.
                        result.UndoClause = copy_removed ? history.UndoClause(" · links left as they were")
                            : history.UndoClause(" · Ctrl+Z restores the links but not the copied sheet");
                        if (!history.Journalled && copy != null && !copy_removed)
                        {
                            result.UndoClause += "; copied sheet retained";
                        }

                        if (!copy_removed && layout_retries.Count > 0)
                        {
                            // The size notes are placed ahead of the undo clause and list at most
                            // four items. With 6 retries it reads four names then " +2 more".
                            result.UndoClause = " · sizes approximate: " +
                                string.Join(", ", layout_retries.Take(4)) +
                                (layout_retries.Count > 4 ? string.Format(" +{0} more", layout_retries.Count - 4) : "") +
                                result.UndoClause;
                            Log.Info("Inject sheet: sizes that did not match the source to a pixel: " +
                                string.Join("; ", layout_retries));
                        }

                        if (!copy_removed && differs.Count > 0)
                        {
                            result.UndoClause = " · borders differ from the source: " +
                                string.Join(", ", differs.Take(4)) +
                                (differs.Count > 4 ? string.Format(" +{0} more", differs.Count - 4) : "") +
                                result.UndoClause;
                        }

                        string note = result.Note("Inject sheet");
                        // The status bar gets the note without its undo clause and then the clause
                        // as a separate tail. The text is cut by the clause's length, so Note's
                        // result must end with UndoClause.
                        StatusBarSafe.SetWithTail(app, note.Substring(0, note.Length - result.UndoClause.Length),
                            result.UndoClause);
                    }
                }
            }
        }

        /// Delete a just-made snapshot copy; true only when the sheet is gone afterwards,
        /// checked by reading its name once more.
        private static bool RemoveCopy(Excel.Worksheet copy, Action attempting)
        {
            try
            {
                // Attempting runs before Delete, so the transaction counts the attempt even when
                // Delete throws.
                attempting();
                copy.Delete();
            }
            catch (Exception err)
            {
                Log.Info("Inject sheet: the partial copy could not be removed - " + NameDelete.FirstLine(err.Message));
                return false;
            }

            try
            {
                // Reading Name on the deleted sheet should throw. If it is still readable the
                // sheet remains and false is returned.
                _ = copy.Name;
                return false;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>
        /// Builds one restore entry per target, with its index, sheet name and address, so
        /// RestoreMoved is asked to put back the whole group and its count can be compared to
        /// targets.Count.
        /// </summary>
        private static List<ValueProof.Moved> AllAreas(IReadOnlyList<(Excel.Range ExcelRange, string Formula)> targets)
        {
            return targets.Select((t, i) => new ValueProof.Moved(i, ActionScope.NameOf(t.ExcelRange.Worksheet, "sheet"),
                TypedCells.SafeAddr(t.ExcelRange), "link restored with its source group")).ToList();
        }
    }
}
