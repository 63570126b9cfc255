using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// <b>Scrub Notes and Comments</b> removes every note and every comment thread from the
/// active sheet, or from every model sheet of the workbook. Before anything is cleared, the
/// block that holds them is copied to a very hidden stash sheet and each note's box is
/// measured, so Ctrl+Z can paste the comments back and put the boxes where they were.
/// </summary>
internal static class ScrubComments
{
    // Excel's own limits.
    private const int MaxRow = 1048576;
    private const int MaxCol = 16384;

    // The widening pass walks each of the current block's edges to find the merged cells the
    // block runs into. Past this many cells along an edge the block is not measured; the
    // comments on the sheet are still cleared, just not stashed.
    private const int MaxEdgeCells = 20000;

    internal static void Sheet() => Run(false);

    internal static void Workbook() => Run(true);

    /// <summary>
    /// How many notes and comment threads a sheet carries, read the way the scrub reads them -
    /// from both collections, without moving anything.
    /// </summary>
    internal static (int notes, int threads)? Count(Excel.Worksheet ws, out string why)
    {
        Rec? rec = Find(ws, out why, countOnly: true);
        // A sheet with nothing to scrub counts as (0, 0), not as unknown.
        if (rec == null) return (0, 0);
        // A sheet whose collections could not be read all the way has no count; the reason
        // says why.
        return why.Length > 0 ? null : (rec.Notes, rec.Threads);
    }

    private static void Run(bool wholeWorkbook)
    {
        var app = (Excel.Application)ExcelDnaUtil.Application;
        Excel.Workbook? wb = app.ActiveWorkbook;
        if (wb == null)
        {
            StatusBarSafe.Set(app, "Scrub Notes & Comments: no workbook is open.");
            return;
        }

        // Resolve the targets while they are still addressable, before anything can go stale.
        var targets = new List<Excel.Worksheet>();
        if (wholeWorkbook)
        {
            // The stash sheets themselves are never targets, so one scrub cannot wipe an earlier
            // scrub's undo copy.
            foreach (Excel.Worksheet s in ModelSheets.Of(wb, false))
                if (s != null && !StashSheets.IsStash(s)) targets.Add(s);
        }
        else
        {
            if (app.ActiveSheet is not Excel.Worksheet sheet)
            {
                StatusBarSafe.Set(app, "Scrub Notes & Comments: the active sheet is not a worksheet.");
                return;
            }
            targets.Add(sheet);
        }

        // Deleting what people put in a model is confirmed first, unless the setting turns
        // the prompt off. Ctrl+Z puts it back while the workbook stays open.
        if (!Settings.Current.ScrubNoPrompt)
        {
            string title = wholeWorkbook ? "Scrub Workbook" : "Scrub Sheet";
            string text = wholeWorkbook
                ? $"Remove every note and comment from every sheet of this workbook, hidden ones too?"
                : $"Remove every note and comment from '{targets[0].Name}'?";
            if (!PromptDialog.Confirm(title,
                    $"{text} Ctrl+Z puts them back until the next save.",
                    "Scrub", true, "", out string why))
            {
                StatusBarSafe.SetAndLog(app, why == null
                    ? "cymelor: scrub cancelled · nothing was changed"
                    : $"cymelor: scrub refused — its warning could not be shown ({why}) · nothing was changed");
                return;
            }
        }

        var done = new List<Rec>();
        var skipped = new List<string>();

        bool poured = true;            // every block that HAS a clear worth keeping has reached its stash
        ProtectionAnswer structure = Protection.Structure(wb);
        string whynopour = structure switch
        {
            ProtectionAnswer.Unreadable => "the workbook's structure protection could not be read, "
                                           + "so no stash sheet can be added",
            ProtectionAnswer.Allowed => "",
            _ => "the workbook's structure is protected, so no stash sheet can be added"
        };
        // Without structure access no stash sheet can be added, so the run goes straight to
        // clearing without an undo entry.
        if (structure != ProtectionAnswer.Allowed) poured = false;

        // ===== 1. Find every sheet's notes and copy their block to a stash. =====
        using var action = ActionHistory.Begin(app, "Scrub Notes and Comments");
        using var quiet = new ExcelQuiet(app, true, true, true, false, "Stash", true);
        try
        {
            Excel.Worksheet? stash = null;
            int nextRow = 1;
            int nextCol = 1;
            // This records whether Excel was in cut or copy mode before the run. Any Range.Copy
            // below ends that mode.
            bool tookKeep = ClipboardKeep.ExcelCopyLive(app);
            ClipboardKeep? kept = null;
            string restore = "";
            try
            {
                foreach (Excel.Worksheet sheet in targets)
                {
                    var finding = Stopwatch.StartNew();
                    Rec? rec = Find(sheet, out string reason);
                    long foundMs = finding.ElapsedMilliseconds;
                    if (rec == null) continue;
                    // The protection check comes after Find, so a sheet with nothing to scrub is
                    // never reported as skipped for protection.
                    if (Protection.Contents(sheet) is ProtectionAnswer hit and not ProtectionAnswer.Allowed)
                    {
                        skipped.Add(Protection.Why(sheet, hit));
                        continue;
                    }
                    done.Add(rec);

                    if (poured)
                    {
                        // An empty block means the sheet's notes could not all be read or
                        // measured. One block that cannot be stashed makes the whole scrub
                        // unjournalled, but the sheet is still cleared.
                        if (rec.Block.Length == 0)
                        {
                            poured = false;
                            whynopour = reason;
                        }
                        else
                        {
                            try
                            {
                                // w counts the block's rows and h its columns; for a block of
                                // B2:D11, w = 10 and h = 3.
                                int w = rec.R2 - rec.R1 + 1, h = rec.C2 - rec.C1 + 1;

                                // A stash sheet is shared by the blocks until the next one no longer fits.
                                if (stash == null || nextRow + w > MaxRow || nextCol + h > MaxCol)
                                {
                                    // The stash being left is made very hidden at once, so that
                                    // only the newest stash is visible while blocks are still
                                    // being copied to it.
                                    if (stash != null) stash.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                                    // This marks the history as attempting a change before the
                                    // workbook gains a sheet.
                                    action.Attempting();
                                    stash = SafeDelete.AddStashSheet(wb);
                                    nextRow = 1;
                                    nextCol = 1;
                                }
                                rec.Stash = stash;
                                long copyStarted = finding.ElapsedMilliseconds;

                                Excel.Range dest = stash.Range[stash.Cells[nextRow, nextCol],
                                                               stash.Cells[nextRow + (rec.R2 - rec.R1), nextCol + (rec.C2 - rec.C1)]];
                                rec.StashBlock = dest.get_Address(false, false);

                                // The user's clipboard is taken only once, just before the first
                                // copy, so a run that copies nothing never touches it.
                                kept ??= ClipboardKeep.Take(app);
                                rec.Sheet.Range[rec.Block].Copy(dest);
                                long copied = finding.ElapsedMilliseconds;

                                // The stash is there for the comments: the values, conditional
                                // formatting and data validation that came with the block are
                                // removed from it.
                                dest.ClearContents();
                                try { dest.FormatConditions.Delete(); } catch { }
                                try { dest.Validation.Delete(); } catch { }

                                // Each block starts below and to the right of the one before it,
                                // so no two blocks share a row or a column. A 10-row, 3-column
                                // block at (1,1) puts the next one at row 12, column 5.
                                nextRow += w + 1;   // blocks stacked corner to corner, a blank row and column between
                                nextCol += h + 1;
                                long tidied = finding.ElapsedMilliseconds;
                                Log.Info($"Scrub Notes & Comments: '{rec.SheetName}' {rec.Notes} note(s), {rec.Threads} thread(s), block {rec.Block} -> {rec.StashBlock} - found in {foundMs} ms, stash sheet {copyStarted - foundMs} ms, copy {copied - copyStarted} ms, tidy {tidied - copied} ms");
                            }
                            catch (Exception ex)
                            {
                                poured = false;            // the undo journey would be incomplete: say so
                                whynopour = $"the comments on '{rec.SheetName}' could not be stashed - {NameDelete.FirstLine(ex.Message)}";
                            }
                        }
                    }
                }

                if (stash != null)
                    try { stash.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden; } catch (Exception e) { Log.Error("Scrub Notes & Comments: the stash sheet could not be made very hidden - it may be visible in the workbook", e); }
            }
            finally
            {
                restore = kept?.Restore() ?? "";
            }

            // Undo needs every block, so one missing block makes all the stashes that were made
            // worthless.
            if (!poured)
            {
                // Without every block stashed there is no undo entry, so no stash is needed.
                foreach (Rec r in done)
                    if (r.Stash != null) { SafeDelete.DeleteHidden(r.Stash, "a stash that is not needed"); r.Stash = null; }
            }

            // ===== 2. Clear every sheet. =====
            int notes = 0, threads = 0;
            var cleared = new List<Rec>();
            var partial = new List<Rec>();
            foreach (Rec rec in done)
            {
                action.Attempting();
                if (Clear(rec.Sheet, out string why, out bool someGone))
                {
                    notes += rec.Notes;
                    threads += rec.Threads;
                    cleared.Add(rec);
                }
                else
                {
                    skipped.Add($"'{rec.SheetName}': {why}");
                    if (someGone) partial.Add(rec);
                }
            }

            foreach (string line in skipped)
                Log.Info("Scrub Notes & Comments: left - " + line);
            // Excel's own copy mode survives only if no stash was made and no sheet was cleared.
            // Otherwise the user is told to copy again.
            if (tookKeep) restore = stash == null && cleared.Count == 0
                ? ""
                : "the cells you had copied in Excel are no longer copied - copy them again";
            if (restore.Length > 0)
                Log.Info("Scrub Notes & Comments: clipboard - " + restore);

            if (cleared.Count == 0)
            {
                // Nothing was cleared, so no stash is kept.
                foreach (Rec r in done)
                    if (r.Stash != null) { SafeDelete.DeleteHidden(r.Stash, "a stash with nothing scrubbed"); r.Stash = null; }
                StatusBarSafe.Set(app, (skipped.Count > 0
                        ? "Scrub Notes & Comments: nothing scrubbed - " + skipped[0]
                          + (skipped.Count > 1 ? $" and {skipped.Count - 1} more - see the log" : "")
                        : "Scrub Notes & Comments: no notes or comments " + (wholeWorkbook ? "in the workbook." : "on this sheet."))
                    + (restore.Length > 0 ? " · " + restore : ""));
                return;
            }

            // The stash of a sheet that was not cleared goes, unless a cleared sheet shares it;
            // a sheet that was only partly cleared is named as not covered by Ctrl+Z.
            if (poured)
            {
                foreach (Rec r in done)
                    if (!cleared.Contains(r) && r.Stash != null)
                    {
                        // Several sheets can share one stash sheet. It is deleted only when no
                        // cleared sheet still points at it.
                        if (!cleared.Any(c => c.Stash == r.Stash))
                            SafeDelete.DeleteHidden(r.Stash, "a stash of a sheet that was not scrubbed");
                        // The reference is dropped even when the sheet stays, so this record never
                        // owns or deletes a stash that a cleared sheet relies on.
                        r.Stash = null;
                    }
                // A partly cleared sheet has no stash left here, so Ctrl+Z will not bring back
                // what it lost.
                foreach (Rec r in partial) action.NotCovered("'" + r.SheetName + "'");
                if (partial.Count > 0)
                    Log.Info("Scrub Notes & Comments: part-scrubbed, not covered by Ctrl+Z - "
                             + string.Join(", ", partial.Select(r => "'" + r.SheetName + "'")));
            }

            // ===== 3. Journal it, or account for why it is not journalled. =====
            if (poured)
            {
                var entry = new Entry(wb, cleared);
                // The entry is registered as a holder of stashes before it is journalled, so its
                // stashes are accounted for at the moment Undo can reach them.
                SafeDelete.Hold(entry);
                // Every cleared block is at its stash now, and the entry holds those stashes for Undo.
                action.Journal(entry);
            }
            else
            {
                foreach (Rec r in done)
                    if (r.Stash != null) { SafeDelete.DeleteHidden(r.Stash, "a stash with no entry"); r.Stash = null; }
                if (whynopour.Length > 0)
                    Log.Info("Scrub Notes & Comments: NOT journalled - " + whynopour);
            }

            string notesText = notes > 0 ? $"{notes:N0} note(s)" : "";
            string threadsText = threads > 0 ? $"{threads:N0} comment thread(s)" : "";
            string what = (notesText.Length > 0 && threadsText.Length > 0)
                ? $"{notesText} and {threadsText}"
                : (notesText + threadsText);
            // Counts can both be zero when every cleared sheet was tallied as zero; the message
            // still names what was removed.
            if (what.Length == 0) what = "the notes and comments";

            string how = $"{what} removed from "
                         + (wholeWorkbook ? $"{cleared.Count} sheet(s)" : $"'{cleared[0].SheetName}'")
                         + (skipped.Count > 0 ? $" · {skipped.Count} sheet(s) left - see the log" : "");
            StatusBarSafe.Set(app,
                $"Scrub Notes & Comments: {how}{action.UndoClause(" · Ctrl+Z puts them back until you save")}"
                + (restore.Length > 0 ? " · " + restore : ""));
        }
        catch when (!action.Journalled)
        {
            // Anything thrown before the entry took leaves the stashes useless.
            foreach (Rec r in done)
                if (r.Stash != null) { SafeDelete.DeleteHidden(r.Stash, "a stash from a failed scrub"); r.Stash = null; }
            // Once the entry is journalled, its stashes belong to the entry and are not deleted
            // here.
            throw;
        }
    }

    /// <summary>
    /// Removes every note and every comment thread on the sheet with <c>ClearComments</c>, then
    /// checks that no note is left. When the clear fails, <paramref name="someGone"/> says whether
    /// it got part of the way.
    /// </summary>
    private static bool Clear(Excel.Worksheet ws, out string why, out bool someGone)
    {
        why = "";
        someGone = false;
        // How many notes stand before, so a clear that fails can still say whether it got
        // some way.
        int before = -1;
        // A count that cannot be read stays at -1. If the clear then fails, that counts as "some
        // may be gone", which keeps Ctrl+Z from claiming to cover the sheet.
        try { before = ws.Comments.Count; } catch { }

        try { ws.Cells.ClearComments(); }
        catch (Exception ex)
        {
            why = NameDelete.FirstLine(ex.Message);
            // If the count cannot be read after a failure, the worst case is assumed: some notes
            // went.
            try { someGone = before < 0 || ws.Comments.Count < before; } catch { someGone = true; }
            return false;
        }

        // A note can survive even a successful pass, so the count afterwards is the evidence
        // rather than the belief that it worked.
        try
        {
            // A count that cannot be read here is not treated as a failure, so the clear stands as
            // reported.
            if (ws.Comments.Count > 0)
            {
                why = "some notes would not go";
                someGone = true;
                return false;
            }
        }
        catch { }

        return true;
    }

    private sealed class Rec
    {
        internal required Excel.Worksheet Sheet;
        internal string SheetName = "";
        internal int R1, C1, R2, C2;      // bounding block of everything scrubbed
        internal string Block = "";
        internal string StashBlock = "";
        internal Excel.Worksheet? Stash;
        internal List<Box> Boxes = new();   // note box geometry - points, measured off the live notes
        internal int Notes, Threads;        // what was found on the sheet
    }

    /// <summary>
    /// Where a note's box sits on its sheet, measured (in points, off its <c>Shape</c>) while the
    /// note still exists, so Undo can put the box back where it was.
    /// </summary>
    private sealed class Box
    {
        internal int Row, Col;            // the anchor cell (1-based)
        internal double Top, Left, Width, Height;
        internal bool Visible;
        internal int Placement;           // XlPlacement as found (1/2/3)
    }

    /// <summary>
    /// Walks both comment collections - the threads and the notes - and sizes the block that
    /// holds every anchor, widened over the merged cells its edges run into. Each note's box is
    /// measured too, unless only a count is wanted.
    /// Returns null if there is nothing to scrub. When the collections could not be read all the
    /// way, or the block cannot be measured, the record comes back with an empty block and
    /// <paramref name="why"/> says why.
    /// </summary>
    private static Rec? Find(Excel.Worksheet ws, out string why, bool countOnly = false)
    {
        bool complete = true;
        why = "";
        var r = new Rec { Sheet = ws, SheetName = ActionScope.NameOf(ws, "?") };
        int r1 = int.MaxValue, c1 = int.MaxValue, r2 = 0, c2 = 0;

        // Grows the block over a cell, or over its whole merged area.
        void Grow(Excel.Range cell)
        {
            Excel.Range area = cell;
            try { if ((bool)cell.MergeCells) area = cell.MergeArea; } catch { }
            int row = area.Row, col = area.Column;
            r1 = Math.Min(r1, row);
            c1 = Math.Min(c1, col);
            r2 = Math.Max(r2, row + area.Rows.Count - 1);
            c2 = Math.Max(c2, col + area.Columns.Count - 1);
        }

        // Cell positions already covered by a thread, so the pass over the notes cannot count
        // the same cell twice.
        var covered = new HashSet<(int, int)>();

        // The threaded collection is reached late-bound, because an Excel without threaded
        // comments lacks the member. "absent" tells a missing member apart from one that failed.
        if (TrimEdit.TryMember(ws, "CommentsThreaded", out object? threaded, out bool absent))
        {
            if (threaded != null)
            {
                int n = 0;
                // A count that cannot be read stays at zero, which leaves threads unread without
                // marking the sheet incomplete.
                try { n = Convert.ToInt32(TrimEdit.TryMember(threaded, "Count", out object? cnt, out _) ? cnt ?? 0 : 0, CultureInfo.InvariantCulture); }
                catch { }
                for (int idx = 1; idx <= n; idx++)
                {
                    if (TrimEdit.TryCall(threaded, "Item", out object? tc, new object[] { idx })
                        && tc != null && TrimEdit.TryMember(tc, "Parent", out object? tp, out _) && tp is Excel.Range tr)
                    {
                        // A cell with a thread also carries a note under the threaded model.
                        // Recording the cell here keeps that note from being tallied a second
                        // time.
                        covered.Add((tr.Row, tr.Column));
                        Grow(tr);
                        r.Threads++;
                    }
                    else { complete = false; why = $"a comment thread on '{r.SheetName}' could not be placed"; }
                }
            }
        }
        else if (!absent)
        {
            complete = false;
            why = $"the comment threads on '{r.SheetName}' could not be read";
        }

        // The notes.
        try
        {
            foreach (Excel.Comment cmt in ws.Comments)
            {
                var anchor = cmt.Parent as Excel.Range;
                if (anchor == null) { complete = false; why = $"a note on '{r.SheetName}' could not be placed"; continue; }
                int cr = anchor.Row, cc = anchor.Column;
                // A note on a thread's cell is neither counted nor measured; restoring the thread
                // brings it back.
                if (covered.Contains((cr, cc))) continue;   // the same cell, already tallied

                Grow(anchor);
                r.Notes++;

                // The box is measured while the note still exists, for Undo.
                if (!countOnly) try
                {
                    Excel.Shape shape = cmt.Shape;
                    r.Boxes.Add(new Box
                    {
                        Row = cr, Col = cc,
                        Top = shape.Top, Left = shape.Left, Width = shape.Width, Height = shape.Height,
                        Visible = cmt.Visible, Placement = (int)shape.Placement
                    });
                }
                catch { complete = false; why = $"a note's box on '{r.SheetName}' could not be read"; }
            }
        }
        catch (Exception ex)
        {
            complete = false;
            why = $"the notes on '{r.SheetName}' could not be read - " + NameDelete.FirstLine(ex.Message);
        }

        // An incomplete record carries no block, so the caller cannot stash it and the scrub goes
        // unjournalled.
        if (!complete) return r;                   // nothing trustworthy about this sheet
        if (r.Notes + r.Threads == 0) return null;   // nothing here to scrub

        // A count-only pass skips widening and measuring the block, so it moves and copies
        // nothing.
        if (countOnly) return r;

        // A range that runs partway into a merged area cannot be copied, so the block is made
        // to contain the merged cells on its edges.
        if (!Widen(ws, ref r1, ref c1, ref r2, ref c2))
        {
            why = "the comments on '" + r.SheetName
                  + "' sit in a block whose edges are too long to check for merged cells";
            return r;
        }

        // The product is taken in long because rows times columns can pass int range; a 1,000 by
        // 1,001 block, for example, is 1,001,000 cells and is refused.
        long cells = (long)(r2 - r1 + 1) * (c2 - c1 + 1);
        if (cells > 1000000)
        {
            why = $"the comments on '{r.SheetName}' span {cells:N0} cells, past what the stash will copy";
            return r;
        }

        r.R1 = r1; r.C1 = c1; r.R2 = r2; r.C2 = c2;
        // The address is relative (no $), so Undo can point the same text at the sheet's range.
        r.Block = ws.Range[ws.Cells[r1, c1], ws.Cells[r2, c2]].get_Address(false, false);
        return r;
    }

    /// <summary>
    /// Expands the bounding block until none of its outer edges runs over a merged cell. Each
    /// round pulls the whole merge area of every merged cell on an edge into the block and checks
    /// again; it stops when a round changes nothing. Returns false when an edge is too long to
    /// walk, or the block is still growing after sixteen rounds.
    /// </summary>
    private static bool Widen(Excel.Worksheet ws, ref int r1, ref int c1, ref int r2, ref int c2)
    {
        // The number of rounds is capped because each round can pull in new merged areas that
        // reach further out.
        for (int round = 0; round < 16; round++)
        {
            Excel.Range edgeRange(int a, int b, int cc, int dd) => ws.Range[ws.Cells[a, b], ws.Cells[cc, dd]];

            // A block with no merged cell in it at all is done.
            if (edgeRange(r1, c1, r2, c2).MergeCells is bool anyMerged && !anyMerged) return true;

            (int or1, int oc1, int or2, int oc2) = (r1, c1, r2, c2);
            Excel.Range[] edges =
            {
                edgeRange(r1, c1, r1, c2),   // top edge
                edgeRange(r2, c1, r2, c2),   // bottom edge
                edgeRange(r1, c1, r2, c1),   // left edge
                edgeRange(r1, c2, r2, c2)    // right edge
            };
            foreach (Excel.Range edge in edges)
            {
                // An edge with no merged cell at all is skipped; a mixed edge (null) is walked.
                if (edge.MergeCells is bool edgeMerged && !edgeMerged) continue;

                // Past this many cells an edge is not walked a cell at a time through COM.
                if (Convert.ToInt64(edge.Cells.CountLarge, CultureInfo.InvariantCulture) > MaxEdgeCells) return false;

                // Every merged cell on the edge pulls its whole area into the block.
                foreach (Excel.Range cell in edge.Cells)
                {
                    if (cell.MergeCells is bool cellMerged && cellMerged)
                    {
                        Excel.Range area = cell.MergeArea;
                        r1 = Math.Min(r1, area.Row);
                        c1 = Math.Min(c1, area.Column);
                        r2 = Math.Max(r2, area.Row + area.Rows.Count - 1);
                        c2 = Math.Max(c2, area.Column + area.Columns.Count - 1);
                    }
                }
            }
            // Stop only once a full round has left all four bounds where they were.
            if (or1 == r1 && oc1 == c1 && or2 == r2 && oc2 == c2) return true;
        }
        return false;  // still growing after many rounds
    }

    /// <summary>One scrub's journal entry.</summary>
    private sealed class Entry : IAction, IActionSize, IDiscardable, SafeDelete.IStashHolder
    {
        private readonly Excel.Workbook _wb;
        private readonly List<Rec> _recs;
        private bool _gone;

        internal Entry(Excel.Workbook wb, List<Rec> recs)
        {
            _wb = wb;
            _recs = recs;
            Where = recs.Count == 1 ? ActionScope.Describe(wb, recs[0].Sheet, "the sheet")
                                    : ActionScope.DescribeWorkbook(wb, "the workbook");
        }

        public string Label => "Scrub Notes and Comments";
        public string Where { get; }
        // Which workbook the scrubbed sheets live in.
        public Excel.Workbook Book => _wb;
        public bool HasStash => !_gone;

        // RAM while it is held: a fixed price plus each note's box geometry (the part of it
        // that scales with a model's annotation density).
        public long ApproxBytes => 1024L + _recs.Sum(r => 256L + 64 * r.Boxes.Count);

        public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

        public bool OnSheet(string wbName, string wsName) => _recs.Any(r => ActionScope.OnSheet(_wb, r.Sheet, wbName, wsName));

        /// <summary>
        /// The entry leaves the history. Its stashes go too, if they can.
        /// </summary>
        public void Discarded() => DropStashes("its undo entry left the history");

        /// <summary>
        /// Drops every stash the entry still holds. If one cannot be removed, the entry keeps it,
        /// stays able to undo, and false is returned.
        /// </summary>
        public bool DropStashes(string why)
        {
            // A second drop does nothing more than release the entry.
            if (_gone) { SafeDelete.Release(this); return true; }
            var app = (Excel.Application)ExcelDnaUtil.Application;
            bool removedAll = true;
            using (new ExcelQuiet(app, true, true, true, false, "Stash", true))
            {
                foreach (Rec r in _recs)
                {
                    // One at a time, so a stash that will not go keeps its reference while the
                    // ones that did go are not asked for again.
                    if (SafeDelete.DeleteHidden(r.Stash, "the stash of the scrubbed comments"))
                        r.Stash = null;
                    else
                        removedAll = false;
                }
            }

            // If even one stash survives, the entry stays intact. Stashes already removed are
            // nulled and are not retried.
            if (!removedAll) return false;       // defer: the entry stays, and so does its undo
            _gone = true;
            SafeDelete.Release(this);
            Log.Info($"Scrub Notes & Comments: the stash was dropped - {why}; the scrub is now permanent");
            return true;
        }

        // Undo pastes the comments back from each stash onto the block they came from, then puts
        // the note boxes where they were measured.
        public ActionResult Undo(Excel.Application app, out string note)
        {
            if (_gone)
            {
                note = "the workbook was saved since, so the scrubbed notes and comments are gone for good";
                return ActionResult.Skip;
            }

            int sheets = 0, items = 0, boxesBack = 0;
            string why = "";
            ClipboardKeep? kept = null;   // taken before the first copy
            string restore = "";
            using (new ExcelQuiet(app, true, true, true, false, "Stash", true))
            {
                try
                {
                    foreach (Rec r in _recs)
                    {
                        try
                        {
                            // A stash deleted outside the entry fails only this sheet; the other
                            // sheets are still restored.
                            if (r.Stash == null || !SafeDelete.Alive(r.Stash)) throw new InvalidOperationException("its stash is gone");
                            kept ??= ClipboardKeep.Take(app);

                            // The target sheet is held (and put back afterwards) around the paste,
                            // and the hold is released even when the paste throws.
                            Reveal.Hold? hold = Reveal.Hold.On(app, r.Sheet);
                            try
                            {
                                // Only comments are pasted, so the values and formats the user has
                                // in the block since the scrub stay as they are.
                                r.Stash.Range[r.StashBlock].Copy();
                                r.Sheet.Range[r.Block]
                                    .PasteSpecial(Excel.XlPasteType.xlPasteComments,
                                                  Excel.XlPasteSpecialOperation.xlPasteSpecialOperationNone,
                                                  false, false);
                            }
                            finally { hold?.PutBack(app); }

                            // Boxes that cannot be placed exactly are reported, but they do not
                            // fail the sheet.
                            boxesBack += PutBoxes(r);

                            items += r.Notes + r.Threads;
                        }
                        catch (Exception ex)
                        {
                            // Only the first failing sheet's reason goes into the note; every
                            // failure is logged.
                            if (sheets++ == 0) why = "'" + r.SheetName + "': " + NameDelete.FirstLine(ex.Message);
                            Log.Error("Scrub Notes & Comments: the comments on '" + r.SheetName
                                      + "' could not be put back", ex);
                        }
                    }
                    // Leave Excel's copy mode.
                    try { app.CutCopyMode = 0; }
                    catch { }
                }
                finally
                {
                    restore = kept?.Restore() ?? "";
                }
            }

            note = sheets == 0
                ? $"{items:N0} note(s) and comment(s) are back" + (boxesBack > 0 ? $" - {boxesBack} note box(es) could not be put back exactly where they were" : "")
                : $"{sheets} sheet(s) did not get their comments back - {why}";
            if (restore.Length > 0) note += " - " + restore;
            // One sheet that is not restored fails the whole Undo, even if the others came back.
            return sheets == 0 ? ActionResult.Done : ActionResult.Failed;
        }

        public ActionResult Redo(Excel.Application app, out string note)
        {
            int sheets = 0;
            string why = "";
            using (new ExcelQuiet(app, true, true, true, false, "Stash", true))
            {
                foreach (Rec r in _recs)
                    if (!ScrubComments.Clear(r.Sheet, out string s, out _)) { if (sheets++ == 0) why = "'" + r.SheetName + "': " + s; }
            }
            note = sheets == 0 ? "the notes and comments are scrubbed again" : $"{sheets} sheet(s) were not scrubbed - {why}";
            return sheets == 0 ? ActionResult.Done : ActionResult.Failed;
        }

        /// <summary>
        /// Puts the notes' boxes back where they were measured. Returns how many boxes are not at
        /// their original spot.
        /// </summary>
        private static int PutBoxes(Rec r)
        {
            int missed = 0;
            foreach (Box b in r.Boxes)
            {
                try
                {
                    Excel.Comment c = ((Excel.Range)r.Sheet.Cells[b.Row, b.Col]).Comment;
                    if (c == null) { missed++; continue; }
                    Excel.Shape shape = c.Shape;
                    if (c.Visible != b.Visible) c.Visible = b.Visible;
                    // While free-floating, the box keeps its size and place when the cells under
                    // it change during the moves below.
                    shape.Placement = Excel.XlPlacement.xlFreeFloating;   // so the cells do not re-fit the box
                    // Applied up to twice: the box can be re-fitted between the assignment and
                    // the read-back, and the second pass puts it straight.
                    bool landed = false;
                    // Example: a box measured at Top 30.2 that reads back 29.9 counts as landed,
                    // because it is within 0.5 points.
                    for (int pass = 0; pass < 2 && !landed; pass++)
                    {
                        shape.Top = (float)b.Top;
                        shape.Left = (float)b.Left;
                        // A width or height of zero or less was not read as a usable size, so it
                        // is neither set nor checked.
                        if (b.Width > 0) shape.Width = (float)b.Width;
                        if (b.Height > 0) shape.Height = (float)b.Height;
                        landed = Math.Abs(shape.Top - b.Top) < 0.5 && Math.Abs(shape.Left - b.Left) < 0.5
                                 && (b.Width <= 0 || Math.Abs(shape.Width - b.Width) < 0.5)
                                 && (b.Height <= 0 || Math.Abs(shape.Height - b.Height) < 0.5);
                    }
                    if (!landed) missed++;
                    // The original placement is put back last, and only when it was not
                    // free-floating.
                    if (b.Placement != (int)Excel.XlPlacement.xlFreeFloating)
                        shape.Placement = (Excel.XlPlacement)b.Placement;   // last, so nothing above re-fits it
                }
                catch (Exception ex)
                {
                    missed++;
                    Log.Info("Scrub Notes & Comments: the note box at '" + r.SheetName + "'!R" + b.Row + "C" + b.Col
                             + $" kept its pasted position - {NameDelete.FirstLine(ex.Message)}");
                }
            }
            if (missed > 0) Log.Info("Scrub Notes & Comments: " + missed + " of " + r.Boxes.Count
                                     + " note box(es) on '" + r.SheetName + "' would not go back exactly where they were");
            return missed;
        }
    }
}
