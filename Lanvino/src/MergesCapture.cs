/*
 * Records which merged areas lie within a selection's address, before a merge command and again
 * when sealed after it, as sets of absolute A1 addresses. Restore unmerges the areas present now
 * but not wanted, merges the wanted areas missing now, and reads the region back to confirm the
 * result. The scan is capped by cells per area and by total time. Past either cap no capture is
 * taken, sealing throws, and restore fails.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>The merge shape of a cell selection, for the merge commands' own undo.</summary>
    internal sealed class MergesCapture : ICaptured
    {
        private readonly Excel.Workbook _wb;
        private readonly Excel.Worksheet _ws;
        /// <summary>
        /// The selection's address kept as text, so each read resolves the same cells again on the
        /// live sheet.
        /// </summary>
        private readonly string _region;
        private readonly HashSet<string> _before;
        private HashSet<string> _after;

        /// <summary>Caps on the cell walk of a range that may hold merges: cells per area, and
        /// milliseconds for the whole walk.</summary>
        private const int MaxCells = 4096;
        private const int MaxWalkMs = 40;

        private MergesCapture(Excel.Workbook wb, Excel.Worksheet ws, string region, HashSet<string> before)
        {
            _wb = wb;
            _ws = ws;
            _region = region;
            _before = before;
        }

        internal static Answer<MergesCapture> Of(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range selection)
        {
            // Absolute row and column, A1 style, and without the external part, so the address
            // resolves against this sheet alone.
            var region = selection.Address[true, true, Excel.XlReferenceStyle.xlA1, false];
            var before = Read(ws, region, out var past);
            return before == null ? Answer<MergesCapture>.Unread(past ?? "past its limit")
                                  : Answer<MergesCapture>.Of(new MergesCapture(wb, ws, region, before));
        }

        /// <returns>The merged ranges' addresses, or null when the scan itself gave up - said `past`.</returns>
        private static HashSet<string> Read(Excel.Worksheet ws, string region, out string past)
        {
            past = null;
            var found = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var rng = ws.Range[region];
            // The cheap whole-range probe first: a range that merges nothing answers false, and the cell
            // walk below then only runs where a merge might live.
            if (rng.MergeCells is bool any && !any) return found;
            // A mixed range answers null and a wholly merged one true; both fall through to the
            // cell walk.
            var clock = Stopwatch.StartNew();
            foreach (Excel.Range block in rng.Areas)
            {
                // Checked per area before its walk, with a long product against overflow; one area
                // of 100 by 50, that is 5,000 cells, abandons the whole scan.
                if ((long)block.Rows.Count * block.Columns.Count > MaxCells)
                {
                    past = $"a mixed range past {MaxCells:N0} cells";
                    return null;
                }
                // Each merged cell answers with its merge area's address; the set holds each area once.
                foreach (Excel.Range cell in block.Cells)
                {
                    // The clock spans every area, so many small areas can still run out of time
                    // together.
                    if (clock.ElapsedMilliseconds > MaxWalkMs)
                    {
                        past = $"a mixed range past {MaxWalkMs} ms";
                        return null;
                    }
                    if (cell.MergeCells is bool merged && merged)
                        found.Add(cell.MergeArea.Address[true, true, Excel.XlReferenceStyle.xlA1, false]);
                }
            }
            return found;
        }

        public string What => "merged cells on '" + ActionScope.NameOf(_ws, "sheet") + "'";
        public long ApproxBytes => 128 + _before.Count * 32;
        public bool Alive(out string why) => ActionScope.Resolve(_wb, _ws, out why);
        public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);

        public void Seal()
        {
            // An after-state that cannot be read throws with the scan's reason, so a sealed
            // capture always has its after-set.
            _after = Read(_ws, _region, out var past) ?? throw new InvalidOperationException(past);
        }

        public bool Holds(Side side)
        {
            var want = side == Side.Undo ? _before : _after;
            if (want == null) return false;
            // An unreadable region, or one whose set of merges differs from the wanted one, is not
            // held.
            try { return Read(_ws, _region, out _)?.SetEquals(want) == true; }
            catch { return false; }
        }

        public Restored Restore(Side side, out string note, Action attempting = null)
        {
            note = "";
            var want = side == Side.Undo ? _before : _after;
            if (want == null) { note = What + ": the after-state was not sealed, so there is nothing to redo"; return Restored.Failed; }
            try
            {
                var mine = Read(_ws, _region, out var past);
                if (mine == null) { note = What + " could not be read first (" + past + ")"; return Restored.Failed; }
                // Comparing whole sets means that when the wanted merges are already in place,
                // nothing is written and attempting is not invoked.
                if (mine.SetEquals(want)) return Restored.Already;
                attempting?.Invoke();
                using (new ExcelQuiet(_ws.Application, true, true, false, false, "Merged cells", false))
                {
                    // Unmerges run before merges, so each wanted area is merged only after the
                    // current merges that are not wanted are gone.
                    foreach (var mergedNow in mine)
                        if (!want.Contains(mergedNow)) _ws.Range[mergedNow].UnMerge();
                    foreach (var shouldBe in want)
                        if (!mine.Contains(shouldBe)) _ws.Range[shouldBe].Merge(false);
                }
                var after = Read(_ws, _region, out var p2);
                if (after == null) { note = What + " could not be read back (" + p2 + ")"; return Restored.Failed; }
                // Only an exact match between the read-back set and the wanted set counts as Done.
                if (after.SetEquals(want)) return Restored.Done;
                note = What + " did not take the recorded merges";
                return Restored.Failed;
            }
            catch (Exception ex) { note = What + " could not be put back: " + NameDelete.FirstLine(ex.Message); return Restored.Failed; }
        }
    }
}
