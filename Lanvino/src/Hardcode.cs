/*
 * Replaces worksheet formulas with the values they currently show, for the active sheet or for
 * every model sheet of the workbook. Each sheet is first scanned in row bands sized to keep the
 * number of listed formula areas manageable, and bands are never cut through an array block. The
 * scan also collects spilled ranges and may capture an undo journal entry over everything it will
 * touch. The write then runs inside one WriteTx: spills and array blocks are written whole first,
 * and any data table that refuses its write is fenced off before the plain areas or row runs are
 * written around it. Counts gathered in an Outcome become a single status-bar message.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

internal static class Hardcode {

    /// <summary>
    /// Set once a HasSpill call fails as a missing member; being static, it then stays set for the
    /// rest of the process, and every later spill check is skipped.
    /// </summary>
    private static bool _noSpillMember;

    /// <summary>
    /// Returns true straight away when the setting turns prompts off. Otherwise a null reason from
    /// the dialog means the user declined, and a non-null reason means the warning could not be
    /// shown, so the gesture is refused rather than run without warning.
    /// </summary>
    private static bool Confirmed(Excel.Application app, string what, string question) {
        if (Settings.Current.HardcodeNoPrompt) { return true; }
        string? why;
        if (PromptDialog.Confirm(what, question + " The formulas are gone unless you press Ctrl+Z.", what, true, "", out why)) {
            return true;
        }
        StatusBarSafe.SetAndLog(app, why is null
            ? "cymelor: " + what + " cancelled · nothing was changed"
            : "cymelor: " + what + " refused — its warning could not be shown (" + why + ") · nothing was changed");
        return false;
    }

    /// <summary>
    /// Runs in a fixed order: confirm, then scan and capture the journal, then open the
    /// transaction, then write with Excel held quiet, then report. Nothing is written before the
    /// confirmation or when the capture is refused.
    /// </summary>
    internal static void Page() {
        Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
        Excel.Workbook? wb = app.ActiveWorkbook;
        if (wb is null || app.ActiveSheet is not Excel.Worksheet ws) { StatusBarSafe.SetAndLog(app, "cymelor: no sheet to hardcode"); return; }
        if (!Confirmed(app, "Hardcode Page", $"Replace every formula on '{ws.Name}' with the value it shows?")) { return; }
        // Only a Refused capture stops the run. Unjournalled still proceeds, but with edit left
        // null, so the message drops the Ctrl+Z hint.
        if (Prepare(app, wb, ws, "Hardcode Page", out Found? found, out CellEdit? edit, out string? refusal, out bool locked) == CaptureOutcome.Refused) {
            StatusBarSafe.SetAndLog(app, "cymelor: hardcode refused — " + refusal + " · nothing was changed");
            return;
        }
        // A null Found means the scan saw no formulas or stopped on protection. The plan verdict
        // decides which of the two the message reports.
        if (found is null) {
            StatusBarSafe.SetAndLog(app, HardcodePlan.ForSheet(false, locked) == SheetVerdict.SkipProtected
                ? $"cymelor: hardcode skipped {ws.Name} — it is protected, so Excel will not list its formula cells"
                : $"cymelor: no formulas to hardcode on {ws.Name}");
            return;
        }

        using WriteTx tx = ActionHistory.Begin(app, "Hardcode Page");
        // The captured edit is journalled before any write, so the undo entry describes the cells
        // as they were.
        if (edit is not null) { tx.Journal(edit); }
        Outcome o;
        using (Held(app)) { o = Devolve(found, tx); }
        // Attempted stays 0 only when no spill, block, area or band was tried. The message then
        // prefers Devolve's own refusal, then the first reason a band could not be listed.
        if (o.Attempted == 0) { StatusBarSafe.SetAndLog(app, "cymelor: hardcode refused — " + (o.Refusal ?? (found.UnlistedWhy is { } why ? $"its formula cells could not be listed ({why})" : "no formula could be reached")) + " · nothing was changed"); return; }
        StatusBarSafe.SetAndLog(app, string.Format("cymelor: hardcoded {0:N0} formula(s) on {1}", o.Cells, ws.Name) + o.Remainder() + (edit is null ? "" : " · Ctrl+Z undoes it"));
    }

    /// <summary>
    /// Scans every sheet before writing any. A refusal on one sheet aborts the whole workbook with
    /// nothing changed, and the journal covers either all the written sheets or none of them.
    /// </summary>
    internal static void Model() {
        Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
        Excel.Workbook? wb = app.ActiveWorkbook;
        if (wb is null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }
        if (!Confirmed(app, "Hardcode Model", $"Replace every formula on every sheet of '{wb.Name}' with the value it shows?")) { return; }
        List<IAction> actions = new();
        var found = new Dictionary<string, (Excel.Worksheet Ws, Found F)>(StringComparer.Ordinal);
        var locked = new List<(string Name, bool Found, bool Locked)>();
        // Becomes false as soon as one sheet with formulas could not be captured. A partial
        // journal would let Ctrl+Z restore only some sheets, so the captured edits are then
        // dropped as well.
        bool journalled = true;
        int unlistedAway = 0;
        foreach (Excel.Worksheet ws in ModelSheets.Of(wb)) {
            // Stash sheets are left out, so their formulas are neither scanned nor written.
            if (StashSheets.IsStash(ws)) { continue; }
            if (Prepare(app, wb, ws, "Hardcode Model", out Found? f, out CellEdit? e, out string? refusal, out bool onLock) == CaptureOutcome.Refused) {
                StatusBarSafe.SetAndLog(app, $"cymelor: hardcode refused on {ws.Name} — {refusal} · nothing was changed");
                return;
            }
            string name = ws.Name;
            // A sheet whose scan found only unlisted bands has nothing writable. Its unlisted
            // count is carried into the total and the sheet is treated as having no formulas.
            if (f is not null && f.Bands.Count == 0 && f.Spills.Count == 0) { unlistedAway += f.UnlistedBands; f = null; }
            locked.Add((name, f is not null, onLock));
            if (f is null) { continue; }
            if (e is null) { journalled = false; } else { actions.Add(e); }
            found[name] = (ws, f);
        }
        // The plan is built from every sheet's found and locked flags. Only the sheets it lists
        // are written; the rest appear in SkippedNote.
        HardcodePlan plan = HardcodePlan.For(locked);
        if (plan.Sheets.Count == 0) {
            StatusBarSafe.SetAndLog(app, (unlistedAway > 0 ? $"cymelor: hardcode refused — {unlistedAway} band(s) of rows could not be listed, see the log · nothing was changed" : "cymelor: no formulas to hardcode") + plan.SkippedNote());
            return;
        }
        if (!journalled) { Log.Info("Hardcode Model: a sheet could not be captured, so the whole gesture runs unjournalled"); actions.Clear(); }
        using WriteTx tx = ActionHistory.Begin(app, "Hardcode Model");
        // All per-sheet edits go into one composite action, so a single Ctrl+Z undoes the whole
        // workbook gesture.
        if (actions.Count > 0) { tx.Journal(new CompositeAction("Hardcode Model", wb.Name, actions, false, true)); }
        var total = new Outcome { UnlistedBands = unlistedAway };
        int done = 0;
        var skipping = new List<string>();
        // One quiet scope spans every sheet's write, rather than one scope per sheet.
        using (Held(app)) {
        foreach (string name in plan.Sheets) {
            (Excel.Worksheet ws, Found f) = found[name];
            Outcome o = Devolve(f, tx);
            total.Attempted += o.Attempted;
            // Attempted is added to the total before this check, so the all-sheets refusal below
            // fires only when no sheet reached anything. A sheet with nothing reached is only
            // named in the message.
            if (o.Attempted == 0) { skipping.Add(ws.Name); continue; }
            total.Cells += o.Cells; total.Stuck += o.Stuck; total.FailedAreas += o.FailedAreas; total.Coerced += o.Coerced;
            total.TablesLeft += o.TablesLeft; total.Kept += o.Kept; total.UnlistedBands += o.UnlistedBands;
            done++;
        }
        }
        if (total.Attempted == 0) { StatusBarSafe.SetAndLog(app, "cymelor: hardcode refused — no formula could be reached on any sheet · nothing was changed"); return; }
        StatusBarSafe.SetAndLog(app, string.Format("cymelor: hardcoded {0:N0} formula(s) across {1} sheet(s)", total.Cells, done)
            + total.Remainder() + plan.SkippedNote()
            + (skipping.Count > 0 ? " · not reached: " + string.Join(", ", skipping) : "")
            + (actions.Count > 0 ? " · Ctrl+Z undoes it" : ""));
    }

    /// <summary>
    /// Scans the sheet and, when possible, captures the cells about to change. Journalled with a
    /// null found means there is nothing to do. Unjournalled means the write may go ahead without
    /// undo. Refused carries a reason and stops the gesture.
    /// </summary>
    private static CaptureOutcome Prepare(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, string label,
        out Found? found, out CellEdit? edit, out string? refusal, out bool locked) {
        found = null; edit = null; refusal = null;
        Found? f = Scan(ws, out locked);
        // Nothing found, or protection stopped the scan: there is nothing to capture, and found
        // stays null.
        if (f is null) { return CaptureOutcome.Journalled; }
        if (f.Refusal is not null) { refusal = f.Refusal; return CaptureOutcome.Refused; }
        found = f;
        // Only unlisted bands were seen, so found is returned for its counts, but there is no
        // range to capture.
        if (f.Bands.Count == 0 && f.Spills.Count == 0) { return CaptureOutcome.Journalled; }
        // Past the area cap, f.Formulas stays null, which later sends Devolve down the
        // band-by-band path.
        if (f.Areas > JournalCaps.Formulas.MaxAreas) { Log.Info($"{label}: {f.Areas:N0} areas is past the {JournalCaps.Formulas.MaxAreas:N0}-area journal cap — the write runs unjournalled"); return CaptureOutcome.Unjournalled; }

        f.Formulas = Joined(app, f);
        if (f.Formulas is null) { return CaptureOutcome.Unjournalled; }
        // HasArray is true or false only when the answer is uniform across the range; a mixed or
        // failed read counts as not array-free.
        try { f.ArrayFree = f.Formulas.HasArray is bool b && !b; } catch { f.ArrayFree = false; }
        Excel.Range cover = f.Formulas;
        // Spills are added to the capture because their cells change too, even though only their
        // anchors hold formulas.
        foreach (Excel.Range sp in f.Spills) {
            try { cover = (Excel.Range)app.Union(cover, sp); }
            catch (Exception ex) { Log.Info("Hardcode: a spilled range could not be joined for the journal — the write runs unjournalled: " + ex.Message); return CaptureOutcome.Unjournalled; }
        }
        using IDisposable? guard = f.ArrayFree ? TypedCells.AssumeArrayFree() : null;
        // When the whole formula range is known to hold no array, the capture runs under a scope
        // that lets TypedCells skip its array handling.
        return CellEdit.TryCapture(wb, ws, cover, EditKind.Formulas, label, out edit, out refusal);
    }

    /// <summary>
    /// Upper bound, in cells, on a run of adjacent dense bands written as one block by
    /// DevolveByBands.
    /// </summary>
    private const int BandCells = 50_000;
    /// <summary>
    /// A band counts as dense when its rectangle is at most this many times its formula cell count.
    /// The same value caps how fast the scan window grows.
    /// </summary>
    private const int MaxBandWaste = 4;
    /// <summary>The probes the HasSpill sweeps of one sheet may spend between them; exhausting it refuses the sheet.</summary>
    private const int MaxSpillProbes = 65_536;
    /// <summary>The probes one blockwise array scan may spend. Several sweeps means several budgets, not one shared one.</summary>
    private const int MaxBlockProbes = 65_536;
    /// <summary>The probes one row's array block walk may spend; exhausted, the band is not cut there.</summary>
    private const int EdgeBudget = 4096;
    /// <summary>
    /// The scan starts with a window of 4,096 cells. It then resizes each band aiming at about
    /// 5,000 listed areas, and never goes past 1,048,576 cells.
    /// </summary>
    private const long ScanFirstCells = 4096, ScanTargetAreas = 5000, ScanMaxCells = 1_048_576;

    /// <summary>
    /// Walks the used range in row bands, listing formula cells band by band. It returns null when
    /// nothing was found or when the sheet is protected, with locked set in the second case. A
    /// refusal on the returned Found means a spill search failed, and it wins over everything else.
    /// </summary>
    private static Found? Scan(Excel.Worksheet ws, out bool locked) {
        locked = false;
        Excel.Range used;
        int top, bottom, left, cols;
        try {
            used = ws.UsedRange;
            top = used.Row; bottom = top + used.Rows.Count - 1;
            left = used.Column; cols = used.Columns.Count;
        } catch { locked = SafeProtected(ws); return null; }
        var f = new Found { Ws = ws, Used = used };
        long window = ScanFirstCells;
        bool? protectedByFlag = null;
        int budget = MaxSpillProbes;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        for (int r = top; r <= bottom;) {
            // Rows are the window divided by the column count, kept between one row and the rows
            // left. Example: a window of 4,096 cells over 50 columns gives 81 rows.
            int rows = (int)Math.Max(1, Math.Min(bottom - r + 1, window / Math.Max(1, cols)));
            // Extends the band's last row downward until no array block crosses it, so no block is
            // split between two bands.
            rows = ArraySafeBottom(ws, r + rows - 1, left, cols, bottom) - r + 1;
            long listed = 0;
            Excel.Range? band = null;
            string? unlisted = null;
            try {
                band = ws.Range[ws.Cells[r, left], ws.Cells[r + rows - 1, left + cols - 1]];
                Excel.Range? formulas;
                // A one-cell band is tested with HasFormula directly, because Excel widens a
                // special-cells listing of a single cell to the whole used range.
                if ((long)rows * cols == 1) { formulas = band.HasFormula is bool one && one ? band : null; }
                else {
                    Answer<Excel.Range> read = SheetRead.Special(band, Excel.XlCellType.xlCellTypeFormulas, null, ws);
                    if (SheetRead.RefusedAsProtected(read)) { locked = true; return null; }
                    if (!read.Is(out formulas)) { unlisted = read.Why; }
                }
                if (formulas is not null) {
                    listed = Convert.ToInt64(formulas.Areas.Count);
                    long listedCells = Convert.ToInt64(formulas.CountLarge, CultureInfo.InvariantCulture);
                    f.Cells += listedCells;
                    f.Areas += listed;
                    f.Bands.Add(new Band { Top = r, Bottom = r + rows - 1, Part = formulas, Cells = listedCells });
                }
            } catch (Exception ex) when (Com.Expected(ex)) {
                // The protection check is made at most once per sheet. If it shows protection, the
                // whole sheet is given up; otherwise only this band is logged as unlisted and left
                // as formulas.
                protectedByFlag ??= SafeProtected(ws);
                if (protectedByFlag is true) { locked = true; return null; }
                unlisted = Protection.ShortReason(ex);
            }
            if (unlisted is not null) {
                f.UnlistedBands++;
                f.UnlistedWhy ??= unlisted;
                Log.Info($"Hardcode: rows {r}:{r + rows - 1} of '{ActionScope.NameOf(ws, "the sheet")}' could not be listed ({unlisted}) - their formulas are left as formulas");
            }
            // The spill search runs only when the band may hold a spill. Its probe budget is
            // shared by every band of the sheet, and running out refuses the sheet outright.
            if (band is not null && !SpillFree(band)) {
                try { FindSpills(band, f, seen, ref budget); }
                catch (BlockScan.BudgetExceeded) { f.Refusal = $"more than {MaxSpillProbes:N0} probes could not find every spilled range on {ActionScope.NameOf(ws, "the sheet")} " + "— devolving an anchor without its spill destroys the spill, so nothing on it was hardcoded"; return f; }
                catch (Exception ex) { f.Refusal = $"the spilled ranges on {ActionScope.NameOf(ws, "the sheet")} could not be found ({ex.Message}) — nothing on it was hardcoded"; return f; }
            }
            r += rows;
            // Growth factor for the next window: 4 when this band listed no areas, otherwise 5,000
            // divided by the areas listed, capped at 4. Example: 100 areas grows the window
            // fourfold, while 10,000 areas halves it.
            double areasPerCell = listed == 0 ? 4 : Math.Min(MaxBandWaste + 0, ScanTargetAreas / (double)listed);
            window = Math.Min(ScanMaxCells, Math.Max(cols, (long)((long)rows * cols * areasPerCell)));
        }
        // A Found with only unlisted bands is still returned, so its counts and reason reach the
        // caller.
        return f.Bands.Count == 0 && f.Spills.Count == 0 && f.UnlistedBands == 0 ? null : f;
    }

    /// <summary>Adds every spilled range that a cell of the band belongs to, each once.</summary>
    private static void FindSpills(Excel.Range band, Found f, HashSet<string> seen, ref int budget) {
        // Probes cells with HasSpill. For each hit it takes the spill parent's SpillingToRange,
        // which is the whole range the anchor spills into, including the anchor.
        foreach ((Excel.Range, Excel.Range) hit in BlockScan.Find(band, cell => TypedCells.Late(cell, "HasSpill"),
                     cell => TypedCells.Late(cell, "SpillParent") is Excel.Range anchor ? TypedCells.Late(anchor, "SpillingToRange") as Excel.Range : null, ref budget)) {
            Excel.Range holder = hit.Item2;
            if (seen.Add(TypedCells.SafeAddr(holder))) { f.Spills.Add(holder); }
        }
    }

    /// <summary>
    /// Asks only whether protection blocks the special-cells listing, not whether the sheet is
    /// protected in general.
    /// </summary>
    private static bool SafeProtected(Excel.Worksheet ws) => Protection.BlocksSpecialCells(ws);

    /// <summary>
    /// Returns the row at or below bottom where a band may end without cutting an array block,
    /// never past last. Example: with bottom 100 and a block covering rows 98 to 105, it moves to
    /// 105 and checks that row again, because a block starting on row 105 may reach further down.
    /// </summary>
    private static int ArraySafeBottom(Excel.Worksheet ws, int bottom, int left, int cols, int last) {
        while (bottom < last) {
            int top = bottom;
            try {
                Excel.Range row = ws.Range[ws.Cells[bottom, left], ws.Cells[bottom, left + cols - 1]];
                // The row holds no array cell at all, so it is a safe edge.
                if (row.HasArray is bool none && !none) { return bottom; }
                int budget = EdgeBudget;
                // Finds every array block meeting the row and keeps the lowest row any of them
                // reaches. The per-row probe budget bounds the walk; when it runs out, the catch
                // below sends the band to last.
                foreach ((Excel.Range _, Excel.Range block) in BlockScan.Find(row, cell => cell.HasArray,
                    SheetRead.ArrayBlock, ref budget))
                { top = Math.Max(top, block.Row + block.Rows.Count - 1); }
            } catch (Exception ex) { Log.Info($"Hardcode: row {bottom}'s array cells could not be read ({ex.Message}) — the band runs to row {last} rather than cut one"); return last; }
            // No block reaches past this row, so the band can end here.
            if (top <= bottom) { return bottom; }
            bottom = Math.Min(last, top);
        }
        return bottom;
    }

    /// <summary>
    /// Unions every band's formula list into one range for the journal. Null means Prepare writes
    /// unjournalled and Devolve falls back to the band path.
    /// </summary>
    private static Excel.Range? Joined(Excel.Application app, Found f) {
        try {
            if (f.Bands.Count == 0) { return null; }
            Excel.Range joined = f.Bands[0].Part;
            for (int i = 1; i < f.Bands.Count; i++) { joined = (Excel.Range)app.Union(joined, f.Bands[i].Part); }
            return joined;
        } catch (Exception ex) { Log.Info("Hardcode: the banded formula list could not be joined — the write runs unjournalled, band by band: " + ex.Message); return null; }
    }

    /// <summary>True when the range holds no spill, or when this Excel has no HasSpill member at all.</summary>
    private static bool SpillFree(Excel.Range r) {
        // Once HasSpill is known to be missing, every range counts as free of spills.
        if (_noSpillMember) { return true; }
        try {
            return TypedCells.Late(r, "HasSpill") is bool has && !has;
        } catch (Exception ex) {
            // Any other failure returns false, so the band is searched for spills rather than
            // assumed free of them.
            if (FormulaAccessor.IsMissingMember(ex)) { _noSpillMember = true; return true; }
            Log.Info("Hardcode: HasSpill refused on " + TypedCells.SafeAddr(r) + " — " + FormulaAccessor.Classify(ex));
            return false;
        }
    }

    /// <summary>
    /// Spills go first, each written whole. Then either the joined formula range is written, or,
    /// when there is none, the bands are written one by one. The written set stops a block that
    /// several areas reach from being written twice.
    /// </summary>
    private static Outcome Devolve(Found f, WriteTx tx) {
        var o = new Outcome { Tx = tx, UnlistedBands = f.UnlistedBands };
        var written = new HashSet<string>(StringComparer.Ordinal);
        var guard = new Guard();
        foreach (Excel.Range spill in f.Spills) { DevolveBlock(spill, null, written, guard, o); }
        // A null Formulas means the sheet is past the area cap or its bands could not be joined.
        if (f.Formulas is null) { return DevolveByBands(f, written, guard, o); }
        Excel.Areas areas;
        try { areas = f.Formulas.Areas; }
        catch (Exception ex) {
            // If spills were already written, failing to list the areas is only counted. Otherwise
            // nothing has changed yet, so the sheet is refused.
            if (o.Attempted > 0) {
                o.FailedAreas++;
                Log.Info("Hardcode: the formula areas could not be listed — " + ex.Message);
                return o;
            }
            o.Refusal = "the formula cells could not be enumerated: " + ex.Message;
            Log.Error("Hardcode refused before any write", ex);
            return o;
        }
        // With arrays present, every area's blocks are written in a first pass before any area is
        // written. A data table that refuses its write is then fenced off in the guard before any
        // write could turn its input cells into values.
        if (!f.ArrayFree) {
            var listed = new List<Excel.Range>();
            foreach (Excel.Range area in areas) {
                o.Attempt();
                listed.Add(area);
                DevolveBlocksIn(area, written, guard, o);
            }
            // The second pass writes the areas themselves, split around any fenced tables. Array
            // blocks already turned into values are rewritten as the same values.
            foreach (Excel.Range area in listed) { DevolveArea(area, false, guard, o); }
            return o;
        }
        // An array-free sheet has no blocks and no tables to fence, so each area is written once,
        // without the write check.
        foreach (Excel.Range area in areas) {
            o.Attempt();
            DevolveArea(area, true, guard, o);
        }
        return o;
    }

    /// <summary>
    /// The meaning of these flags lies with ExcelQuiet; the scope is disposed once the writes are
    /// done.
    /// </summary>
    private static ExcelQuiet Held(Excel.Application app) => new ExcelQuiet(app, true, false, false, true, "Hardcode", false);

    /// <summary>
    /// A read of false skips the rectangle. True or mixed starts a block search that reuses the
    /// answer already read for the rectangle's first probe.
    /// </summary>
    private static void DevolveBlocksIn(Excel.Range area, HashSet<string> written, Guard guard, Outcome o) {
        try {
            object hasArray = area.HasArray;
            // A thrown probe budget or read error lands in the catch and counts the area as
            // failed.
            if (hasArray is bool has && !has) { return; }
            FindAndDevolve(area, hasArray, false, written, guard, o);
        } catch (Exception ex) {
            o.FailedAreas++;
            Log.Info($"Hardcode: the array blocks in {TypedCells.SafeAddr(area)} could not all be found — {ex.Message}");
        }
    }

    /// <summary>Writes every array block in the rectangle whole; with tablesOnly, only the blocks that are data tables. The first cell's
    /// HasArray answer is the one already read for the whole rectangle.</summary>
    private static void FindAndDevolve(Excel.Range rect, object? whole, bool tablesOnly, HashSet<string> written, Guard guard, Outcome o) {
        // Each call gets its own budget, so separate rectangles do not drain one another.
        int budget = MaxBlockProbes;
        bool first = true;
        foreach ((Excel.Range inside, Excel.Range block) in BlockScan.Find(rect, r => {
                     // The first probe reports the rectangle's own HasArray instead of reading it
                     // again.
                     if (first) { first = false; return whole; }
                     return r.HasArray;
                 }, SheetRead.ArrayBlock, ref budget)) {
            if (!tablesOnly || TableText(inside, block) is not null) {
                DevolveBlock(block, inside, written, guard, o);
            }
        }
    }

    /// <summary>Writes an area as values; where it meets a data table left live, only its parts outside the table are written and the rest is
    /// counted as kept.</summary>
    private static void DevolveArea(Excel.Range area, bool arrayFree, Guard guard, Outcome o) {
        // With no fenced tables, the area is written whole. The post-write check runs only when
        // the sheet may hold arrays.
        if (!guard.Any) {
            DevolveRect(area, o, knownPrefix: TextPrefix.All, verifyWrite: !arrayFree); return;
        }
        List<Rect> keep, held;
        Excel.Worksheet ws;
        try {
            int top = area.Row, left = area.Column;
            var whole = new Rect(top, left, top + area.Rows.Count - 1, left + area.Columns.Count - 1, "");
            // Split returns false when no fenced rectangle meets the area, and then the area is
            // still written whole.
            if (!guard.Split(whole, out keep, out held)) {
                DevolveRect(area, o, knownPrefix: TextPrefix.All, verifyWrite: !arrayFree); return;
            }
            ws = area.Worksheet;
        } catch (Exception ex) { o.FailedAreas++; Log.Info($"Hardcode: area {TypedCells.SafeAddr(area)} could not be measured against the data table(s) left whole — not written: {ex.Message}"); return; }
        foreach (Rect k in keep) {
            DevolveRect(k.On(ws), o, knownPrefix: TextPrefix.All, verifyWrite: true);
        }
        // Held pieces are not written; they are only counted as kept.
        foreach (Rect h in held) { Hold(ws, h, o); }
    }

    /// <summary>
    /// Adds the held piece's formula count to Kept and logs it. A failed count adds one failed area
    /// instead.
    /// </summary>
    private static void Hold(Excel.Worksheet ws, Rect h, Outcome o) {
        // Counts the formulas left standing with a live data table: all of them when the range is all formulas, else cell by cell.
        try {
            Excel.Range shape = h.On(ws);
            int count = 0;
            // HasFormula true means every cell holds a formula, so the count is simply the
            // rectangle's size. Example: rows 4 to 6 and columns 2 to 3 give 6.
            if (shape.HasFormula is bool all && all) {
                count = (h.R1 - h.R0 + 1) * (h.C1 - h.C0 + 1);
            } else if (shape.HasFormula is not bool || (bool)shape.HasFormula) {
                foreach (object obj in shape.Cells) {
                    if (SafeHasFormula((Excel.Range)obj) != false) { count++; }
                }
            }
            if (count == 0) { return; }
            o.Kept += count;
            Log.Info($"Hardcode: {TypedCells.SafeAddr(shape)} left as {count} formula(s) — part of, " +
                $"or an input to, the data table {h.Table}, which could not be devolved");
        } catch (Exception ex) {
            o.FailedAreas++;
            Log.Info($"Hardcode: the cells left with the data table {h.Table} could not be counted — {ex.Message}");
        }
    }

    /// <summary>The TABLE formula of a block, read off its first cell or else its last, or null if the block is no data table.</summary>
    private static string? TableText(Excel.Range? inside, Excel.Range block) {
        // Spilled ranges have no inside cell, so they never count as data tables here.
        if (inside is null) { return null; }
        try {
            string formula = Convert.ToString(inside.Formula, CultureInfo.InvariantCulture) ?? "";
            if (TypedCells.TryParseTable(formula, out _, out _)) { return formula; }
            // Falls back to the block's bottom-right cell when the first cell does not read as a
            // TABLE formula.
            formula = Convert.ToString(((Excel.Range)block.Cells[block.Rows.Count, block.Columns.Count]).Formula, CultureInfo.InvariantCulture) ?? "";
            return TypedCells.TryParseTable(formula, out _, out _) ? formula : null;
        } catch { return null; }
    }

    /// <summary>Fences off a data table that could not be written: its range and its input cells are held back from every later write.</summary>
    private static void Protect(Excel.Range block, string where, string tableText, Guard guard, Outcome o) {
        // The table counts as left live even when fencing it fails below.
        o.TablesLeft++;
        var inputs = new List<string>();
        try {
            Excel.Worksheet ws = block.Worksheet;
            int top = block.Row, left = block.Column;
            guard.Add(new Rect(top, left, top + block.Rows.Count - 1, left + block.Columns.Count - 1, where));
            // The row and column input arguments; an empty one is skipped, since a data table can
            // have just one input.
            TypedCells.TryParseTable(tableText, out string rowArg, out string colArg);
            foreach (string arg in new[] { rowArg, colArg }) {
                // Each input cell is fenced as well. Writing it as a value would leave the table
                // computing from a constant.
                if (arg.Length == 0) { continue; }
                Excel.Range input = ws.Range[arg];
                int r = input.Row, c = input.Column;
                guard.Add(new Rect(r, c, r + input.Rows.Count - 1, c + input.Columns.Count - 1, where));
                inputs.Add(TypedCells.SafeAddr(input));
            }
            Log.Info("Hardcode: the data table " + where + " could not be devolved, so it is left as formulas — its whole range, and with it its input cell(s) "
                + string.Join(", ", inputs) + ". Any formula OUTSIDE those cells that feeds its corner WAS hardcoded — if there is one, the table shows one number in every cell after the next recalculation: check it");
        } catch (Exception ex) {
            Log.Info("Hardcode: the data table " + where + " could not be fully fenced off (" + ex.Message + ") — input cells kept with it: "
                + (inputs.Count > 0 ? string.Join(", ", inputs) : "none") + "; its range or input cells may have been hardcoded: check it");
        }
    }

    /// <summary>
    /// Writes a spill, array block or data table as one rectangle of values. On failure only a data
    /// table is fenced; a failed spill or plain array is just counted and logged.
    /// </summary>
    private static void DevolveBlock(Excel.Range block, Excel.Range? inside, HashSet<string> written, Guard guard, Outcome o) {
        string addr = TypedCells.SafeAddr(block);
        if (!written.Add(addr)) { return; } // each block is written once, however many areas reach it
        o.Attempt();
        try {
            TypedCells vals = TypedCells.ReadValues(block);
            o.Coerced += vals.WriteValues(block);
        } catch (Exception ex) {
            o.FailedAreas++;
            // Whether the block is a data table is checked only after its write fails.
            string? walls = TableText(inside, block);
            string what = inside is null ? "spilled range" : walls is null ? "array formula" : "data table";
            Log.Info($"Hardcode: the {what} {addr} could not be written whole — {ex.Message}");
            if (walls is not null) {
                Protect(block, addr, walls, guard, o);
            }
        }
    }

    /// <summary>Writes an area's values in one go, and cell by cell where that is refused or, with verifyWrite, leaves formulas behind.</summary>
    private static void DevolveRect(Excel.Range area, Outcome o, TextPrefix? knownPrefix = TextPrefix.None, bool verifyWrite = false) {
        // The read may fail on its own; a null vals then sends every cell into the cell-by-cell
        // path, and each cell is read there.
        TypedCells? vals = null;
        try {
            vals = TypedCells.ReadValues(area, knownPrefix);
        } catch (Exception ex) {
            Log.Info($"Hardcode: area {TypedCells.SafeAddr(area)} could not be read as typed values — {ex.Message}");
        }
        if (vals is not null) {
            try {
                int coerced = vals.WriteValues(area);
                // Without verifyWrite, a block write that throws nothing is taken as complete.
                // With it, HasFormula must read a uniform false before the area is counted.
                if (!verifyWrite || area.HasFormula is bool still && !still) {
                    o.Coerced += coerced;
                    o.Cells += vals.Count;
                    return;
                }
                Log.Info($"Hardcode: area {TypedCells.SafeAddr(area)} still holds formulas after its block write — retrying cell by cell");
            } catch (Exception ex) {
                Log.Info($"Hardcode: area {TypedCells.SafeAddr(area)} refused the block write ({ex.Message}) — retrying cell by cell");
            }
        }
        // The cell-by-cell fallback retries each cell on its own, so one refused cell does not
        // lose the rest of the area.
        try {
            int row = 0, col = 0;
            int cols = vals?.Cols ?? 0;
            foreach (Excel.Range cell in area.Cells) {
                // Formula status is read before the write, so only cells that held formulas count
                // as devolved or stuck.
                bool formula = SafeHasFormula(cell) != false;
                try {
                    int coerced = (vals is not null && cols > 0 ? vals.Slice(row, col, 1, 1) : TypedCells.ReadValues(cell, knownPrefix)).WriteValues(cell);
                    // A formula that is still there after a write that raised nothing is treated
                    // as a failure and counted as stuck.
                    if (formula && SafeHasFormula(cell) != false) { throw new InvalidOperationException("the write did not land"); }
                    o.Coerced += coerced;
                    if (formula) { o.Cells++; }
                } catch (Exception ex) {
                    string addr = TypedCells.SafeAddr(cell);
                    if (formula) {
                        o.Stuck++;
                        Log.Info($"Hardcode: {addr} could not be devolved ({ex.Message}) — left as a formula");
                    } else {
                        Log.Info($"Hardcode: {addr} is a constant that refused its unchanged rewrite ({ex.Message}) — it still holds its value");
                    }
                }
                // Tracks the cell's place in the values grid, assuming area.Cells enumerates left
                // to right and then down. Without a values grid the counters stay at zero.
                if (cols > 0 && ++col == cols) { col = 0; row++; }
            }
        } catch (Exception ex) {
            o.FailedAreas++;
            Log.Info($"Hardcode: area {TypedCells.SafeAddr(area)} failed — {ex.Message}");
        }
    }

    /// <summary>
    /// Null means mixed or unreadable. Callers compare with false, so both of those count as a
    /// formula.
    /// </summary>
    private static bool? SafeHasFormula(Excel.Range r) {
        try {
            object has = r.HasFormula;
            return has is bool b ? b : null;
        } catch { return null; }
    }

    /// <summary>The write for a sheet past the journal cap: dense bands are written as whole row runs, sparse ones area by area.</summary>
    private static Outcome DevolveByBands(Found f, HashSet<string> written, Guard guard, Outcome o) {
        // Runs in two passes. The first writes array blocks and data tables, fencing any table
        // that refuses. The second writes the plain cells: dense bands as whole row runs and
        // sparse bands area by area.
        Excel.Worksheet ws = f.Ws;
        int left, cols;
        try {
            left = f.Used.Column;
            cols = f.Used.Columns.Count;
        } catch (Exception ex) {
            // A failure before anything was tried refuses the sheet; after spills were written, it
            // is only counted.
            if (o.Attempted == 0) {
                o.Refusal = "the formula cells could not be bounded: " + ex.Message;
                Log.Error("Hardcode refused before any write", ex);
            } else {
                o.FailedAreas++;
                Log.Info("Hardcode: the used range could not be measured — " + ex.Message);
            }
            return o;
        }
        Log.Info($"Hardcode: {f.Areas:N0} areas past the {JournalCaps.Formulas.MaxAreas:N0}-area bound — devolving {f.Bands.Count:N0} scan band(s), each by its own density");
        // First pass: array-free bands are skipped. Dense bands are searched across their full row
        // span for data tables only, and sparse bands have every area's array blocks written.
        foreach (Band b in f.Bands) {
            object? hasArray;
            try { hasArray = b.Part.HasArray; } catch { hasArray = null; }
            b.ArrayFree = hasArray is bool has && !has;
            if (b.ArrayFree) { continue; }
            // Only the data tables of a dense band need writing first. Its other arrays are
            // rewritten whole by the row-run write, whose halving keeps to array-safe rows.
            if (IsDense(b, cols)) {
                try {
                    Excel.Range rows = ws.Range[ws.Cells[b.Top, left], ws.Cells[b.Bottom, left + cols - 1]];
                    FindAndDevolve(rows, null, true, written, guard, o);
                } catch (Exception ex) {
                    o.FailedAreas++;
                    Log.Info($"Hardcode: rows {b.Top}-{b.Bottom} could not be searched for data tables — {ex.Message}");
                }
                continue;
            }
            var areas = new List<Excel.Range>();
            b.Areas = areas;
            // The sparse band's areas are kept for the second pass. If the walk stopped early,
            // they are dropped so the second pass walks the band again and counts its failures.
            if (!WalkAreas(b.Part, o, false, area => { areas.Add(area); DevolveBlocksIn(area, written, guard, o); })) { b.Areas = null; }
        }

        // The current run of adjacent dense bands; runBottom below runTop means the run is empty.
        int runTop = 0, runBottom = -1;
        long runFormulas = 0;
        void Flush() {
            if (runBottom < runTop) { return; }
            int cells = o.Cells, stuck = o.Stuck, kept = o.Kept;
            // A run that no fenced table meets is written as one band. Otherwise each kept piece
            // is written as its own band with the check, and the held pieces are counted as kept.
            if (!guard.Any || !guard.Split(new Rect(runTop, left, runBottom, left + cols - 1, ""), out List<Rect> keep, out List<Rect> held)) {
                DevolveBand(ws, runTop, runBottom, left, cols, o);
            } else {
                foreach (Rect k in keep) { DevolveBand(ws, k.R0, k.R1, k.C0, k.C1 - k.C0 + 1, o, true); }
                foreach (Rect h in held) { Hold(ws, h, o); }
            }
            // DevolveBand does not add to Cells on its block path, so Cells is reset to its value
            // before the run and credited with the run's formulas, less those newly stuck or kept.
            // Example: 30,000 formulas with 12 stuck and 5 kept add 29,983.
            o.Cells = cells + (int)Math.Min(int.MaxValue, Math.Max(0L, runFormulas - (o.Stuck - stuck) - (o.Kept - kept)));
            runBottom = -1;
            runFormulas = 0;
        }

        foreach (Band b in f.Bands) {
            if (!IsDense(b, cols)) {
                Flush();
                bool free = b.ArrayFree;
                if (b.Areas is null) {
                    WalkAreas(b.Part, o, true, area => { o.Attempt(); DevolveArea(area, free, guard, o); });
                } else {
                    foreach (Excel.Range area in b.Areas) {
                        o.Attempt();
                        DevolveArea(area, free, guard, o);
                    }
                }
                continue;
            }
            // A dense band joins the run only if it starts on the next row and the run stays
            // within 50,000 cells.
            bool joins = runBottom >= runTop && b.Top == runBottom + 1 && (long)(b.Bottom - runTop + 1) * cols <= BandCells;
            if (!joins) {
                Flush();
                runTop = b.Top;
            }
            runBottom = b.Bottom;
            runFormulas += b.Cells;
        }
        Flush();
        return o;
    }

    /// <summary>
    /// Dense means the band's rectangle is at most four times its formula count. Example: 10 rows
    /// by 200 columns is 2,000 cells, so 500 formulas make it dense and 499 do not.
    /// </summary>
    private static bool IsDense(Band b, int cols) => (long)(b.Bottom - b.Top + 1) * cols <= b.Cells * MaxBandWaste;

    /// <summary>Writes a run of rows whole; refused, it is halved at an array-safe row, and a run that cannot be halved is written cell by cell.</summary>
    private static void DevolveBand(Excel.Worksheet ws, int top, int bottom, int left, int cols, Outcome o, bool verify = false) {
        Excel.Range band;
        try {
            band = ws.Range[ws.Cells[top, left], ws.Cells[bottom, left + cols - 1]];
        } catch (Exception ex) {
            o.FailedAreas++;
            Log.Info($"Hardcode: rows {top}-{bottom} could not be addressed — {ex.Message}");
            return;
        }
        // Every band counts as attempted before it is read, so the transaction is told of the
        // write even if the read fails.
        o.Attempt();
        TypedCells? vals = null;
        string why = "";
        try {
            vals = TypedCells.ReadValues(band);
        } catch (Exception ex) { why = ex.Message; }
        if (vals is not null) {
            try {
                int coerced = WriteAroundText(band, vals, top, left, cols);
                if (!verify || band.HasFormula is bool still && !still) {
                    o.Coerced += coerced;
                    return;
                }
                why = "formulas were still there after a write that raised nothing";
            } catch (Exception ex) { why = ex.Message; }
        }
        // Splits at an array-safe row near the middle. Example: rows 1 to 100 normally split into
        // 1 to 50 and 51 to 100, but a block spanning rows 48 to 60 moves the cut to 60.
        int mid = top == bottom ? bottom : ArraySafeBottom(ws, top + (bottom - top) / 2, left, cols, bottom);
        // A single row, or a band that no array-safe cut can shorten, falls back to the
        // cell-by-cell write.
        if (mid >= bottom) {
            DevolveRect(band, o, null, verify);
            return;
        }
        Log.Info($"Hardcode: rows {top}-{bottom} refused the block write ({why}) — halving");
        DevolveBand(ws, top, mid, left, cols, o, verify);
        DevolveBand(ws, mid + 1, bottom, left, cols, o, verify);
    }

    /// <summary>Writes a band's values around its rich-text constants, so their character formatting stays.</summary>
    private static int WriteAroundText(Excel.Range band, TypedCells vals, int top, int left, int cols) {
        // Without any rich-text constants, the band is written in one call.
        RowMask[]? text = TextConstants(band, vals.Rows, vals.Cols);
        if (text is null) { return vals.WriteValues(band); }
        Excel.Worksheet ws = band.Worksheet;
        Excel.Range At(int r0, int c0, int r1, int c1) => ws.Range[ws.Cells[top + r0, left + c0], ws.Cells[top + r1, left + c1]];
        int coerced = 0;
        int runStart = -1;
        // Loops one step past the last row so that a run of plain rows at the end is still
        // flushed.
        for (int r = 0; r <= vals.Rows; r++) {
            if (r < vals.Rows && !text[r].Any) {
                if (runStart < 0) { runStart = r; }
                continue;
            }
            if (runStart >= 0) {
                coerced += vals.Slice(runStart, 0, r - runStart, vals.Cols).WriteValues(At(runStart, 0, r - 1, vals.Cols - 1));
                runStart = -1;
            }
            // Plain rows are gathered into runs and written together. A row holding rich text is
            // written as runs of unmasked columns, so the masked cells are never rewritten.
            // Example: a mask of false, true, false, false writes column 0, then columns 2 to 3.
            if (r == vals.Rows) { break; }
            int c = 0;
            while (c < vals.Cols) {
                // A masked cell keeps its content, and with it its character formatting.
                if (text[r][c]) { c++; continue; }
                int end = c;
                while (end + 1 < vals.Cols && !text[r][end + 1]) { end++; }
                coerced += vals.Slice(r, c, 1, end - c + 1).WriteValues(At(r, c, r, end));
                c = end + 1;
            }
        }
        return coerced;
    }

    /// <summary>Per row, the text constants that carry rich-text runs, read from the band's XML Spreadsheet value; null when there are none.</summary>
    private static RowMask[]? TextConstants(Excel.Range band, int rows, int cols) {
        // Returns null whenever something cannot be read or parsed, and the caller then writes the
        // band whole.
        object formula;
        try { formula = band.Formula; } catch { return null; }
        var grid = formula as object[,];
        // A multi-cell Formula comes back as a grid with its own lower bounds; a single cell comes
        // back as one value, which stands for position 0,0 only.
        bool TextAt(int i, int j) => grid is not null
            ? IsTextConstant(grid[grid.GetLowerBound(0) + i, grid.GetLowerBound(1) + j])
            : i == 0 && j == 0 && IsTextConstant(formula);
        bool any = false;
        for (int i = 0; i < rows && !any; i++) {
            for (int j = 0; j < cols && !any; j++) { any = TextAt(i, j); }
        }
        // The cheap check on Formula runs first, so the XML is read only when some cell holds a
        // text constant.
        if (!any) { return null; }
        string xml;
        try {
            xml = Convert.ToString(band.get_Value(Excel.XlRangeValueDataType.xlRangeValueXMLSpreadsheet), CultureInfo.InvariantCulture) ?? "";
        } catch { return null; }
        const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";
        RowMask[]? masks = null;
        try {
            // Entity resolution and DTDs are turned off before the Excel XML is parsed.
            var doc = new XmlDocument { XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (XmlReader reader = XmlReader.Create(new StringReader(xml), settings)) { doc.Load(reader); }
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ss", Ss);
            XmlNodeList? rowNodes = doc.SelectNodes("//ss:Table/ss:Row", ns);
            if (rowNodes is null) { return null; }
            // The cursor turns the Index, Span and Merge attributes into 1-based row and column
            // places, taking into account merges that reach outside the band.
            var cursor = new XmlssCursor(XmlssMerges.Outside(band, rows, cols));
            foreach (XmlElement row in rowNodes) {
                if (!cursor.Row(row.GetAttribute("Index", Ss), row.GetAttribute("Span", Ss))) { throw new FormatException("a row's place is not a number"); }
                int r = cursor.First;
                // Rows are 1-based here, so any row past the band's last row ends the walk.
                if (r > rows) { break; }
                foreach (XmlElement cell in row.SelectNodes("ss:Cell", ns)!) {
                    if (!cursor.Cell(cell.GetAttribute("Index", Ss), cell.GetAttribute("MergeAcross", Ss), cell.GetAttribute("MergeDown", Ss), out XmlssPlace place)) {
                        throw new FormatException("a cell's place is not a number");
                    }
                    int c = place.Col;
                    if (c > cols) { continue; }
                    // Only Data elements with child elements are marked; these carry the character
                    // runs in this format.
                    if (cell.SelectSingleNode("ss:Data", ns) is not XmlElement data || !data.ChildNodes.Cast<XmlNode>().Any(n => n is XmlElement)) { continue; }
                    masks ??= new RowMask[rows];
                    masks[r - 1] ??= new RowMask(cols);
                    // A column of 0 marks every text constant in the row instead of one cell.
                    if (c > 0) {
                        masks[r - 1][c - 1] = true;
                    } else {
                        for (int j = 0; j < cols; j++) {
                            if (TextAt(r - 1, j)) { masks[r - 1][j] = true; }
                        }
                    }
                }
            }
        } catch (Exception ex) {
            Log.Warn($"Hardcode: the rich-text check of a band failed, so it is written whole - character formatting in its text cells may be lost ({ex.Message})");
            return null;
        }
        if (masks is null) { return null; }
        // Rows with no mask get the shared empty mask, whose indexer reads false for every column.
        for (int i = 0; i < rows; i++) { masks[i] ??= RowMask.Empty; }
        return masks;
    }

    /// <summary>
    /// True for a non-empty string that is not a formula and does not parse as a number. Example:
    /// "abc" is true, while "12.5", "=A1" and an empty string are false.
    /// </summary>
    private static bool IsTextConstant(object? formula) =>
        formula is string s && s.Length > 0 && s[0] != '=' && !double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out _);

    /// <summary>Hands each area of a range to <paramref name="each" />, by index where there are many; false when not all were reached.</summary>
    private static bool WalkAreas(Excel.Range part, Outcome o, bool count, Action<Excel.Range> each) {
        // With count false, failures are not counted or logged, so a first walk and a repeat walk
        // do not both report the same area.
        bool whole = true;
        long n;
        try {
            n = Convert.ToInt64(part.Areas.Count);
        } catch (Exception ex) {
            if (count) {
                o.FailedAreas++;
                Log.Info($"Hardcode: a band could not be counted — {ex.Message}");
            }
            return false;
        }
        // Up to 20,000 areas are enumerated directly, and an error in the area or in the callback
        // ends the walk.
        if (n <= 20_000) {
            try {
                foreach (Excel.Range area in part.Areas) { each(area); }
            } catch (Exception ex) {
                if (count) {
                    o.FailedAreas++;
                    Log.Info($"Hardcode: a band's areas stopped early — {ex.Message}");
                }
                whole = false;
            }
            return whole;
        }
        // Above 20,000, each area is fetched by its 1-based index, so one unreachable area is
        // skipped without stopping the others.
        for (int i = 1; i <= n; i++) {
            Excel.Range area;
            try {
                area = part.Areas[i];
            } catch (Exception ex) {
                if (count) {
                    o.FailedAreas++;
                    Log.Info($"Hardcode: area {i} could not be reached — {ex.Message}");
                }
                whole = false;
                continue;
            }
            each(area);
        }
        return whole;
    }

    /// <summary>
    /// Counts for one sheet, or for a workbook total. Only Cells counts formulas actually turned
    /// into values; the other counters feed the extra clauses of the status message.
    /// </summary>
    internal sealed class Outcome {
        internal int Attempted;
        internal WriteTx? Tx;
        internal int Cells;
        internal int Stuck;
        internal int FailedAreas;
        internal int Coerced;
        internal int TablesLeft;
        internal int Kept;
        internal int UnlistedBands;
        internal string? Refusal;

        /// <summary>
        /// Tells the transaction a write is about to be tried, when one is attached.
        /// </summary>
        internal void Attempt() {
            Attempted++;
            Tx?.Attempting();
        }

        /// <summary>
        /// Builds status clauses only for the non-zero counters, each starting with a separator, so
        /// an all-clear outcome adds nothing.
        /// </summary>
        internal string Remainder() =>
            (TablesLeft > 0 ? $" · {TablesLeft} data table(s) left live, {Kept} formula(s) kept — check it" : "")
            + (Stuck > 0 ? $" · {Stuck} formula(s) could not be devolved — see the log" : "")
            + (FailedAreas > 0 ? $" · {FailedAreas} area(s) failed — see the log" : "")
            + (Coerced > 0 ? $" · {Coerced} value(s) would not store as captured — see the log" : "")
            + (UnlistedBands > 0 ? $" · {UnlistedBands} band(s) of rows could not be listed, their formulas left — see the log" : "");
    }

    /// <summary>
    /// One scan band: rows Top to Bottom across the used columns, its formula listing, and that
    /// listing's cell count. ArrayFree and Areas are filled in by the first pass of the band path.
    /// </summary>
    internal sealed class Band {
        internal int Top;
        internal int Bottom;
        internal required Excel.Range Part;
        internal long Cells;
        internal bool ArrayFree;
        internal List<Excel.Range>? Areas;
    }

    /// <summary>
    /// A sheet's scan result. Areas and Cells are summed over the bands; Formulas and ArrayFree are
    /// set only by Prepare, when the bands could be joined.
    /// </summary>
    internal sealed class Found {
        internal required Excel.Worksheet Ws;
        internal required Excel.Range Used;
        internal long Areas;
        internal long Cells;
        internal string? Refusal;
        internal Excel.Range? Formulas;
        internal int UnlistedBands;
        internal string? UnlistedWhy;
        internal bool ArrayFree;
        internal readonly List<Band> Bands = new();
        internal readonly List<Excel.Range> Spills = new();
    }

    /// <summary>A rectangle of cells, in sheet rows and columns, and the data table it belongs to.</summary>
    private record struct Rect(int R0, int C0, int R1, int C1, string Table)
    {
        /// <summary>Whether the two rectangles overlap, edges included.</summary>
        internal bool Meets(Rect o) =>
            o.R1 >= R0 && o.R0 <= R1 && o.C1 >= C0 && o.C0 <= C1;
        /// <summary>The rectangle as a range, corners and edges alike.</summary>
        internal Excel.Range On(Excel.Worksheet ws) => R0 == R1 && C0 == C1
            ? ws.Cells[R0, C0]
            : ws.Range[ws.Cells[R0, C0], ws.Cells[R1, C1]];
    }

    /// <summary>The rectangles of data tables left live, which no later write may touch.</summary>
    private sealed class Guard {
        private readonly List<Rect> _holes = new();

        internal bool Any => _holes.Count > 0;

        internal void Add(Rect hole) { _holes.Add(hole); }

        /// <summary>
        /// Returns false, with both lists null, when no fenced rectangle meets whole. Otherwise
        /// each fenced rectangle in turn cuts every kept piece it meets. Because a later fence can
        /// only cut pieces still kept, each cell ends up in at most one held piece and is counted
        /// once.
        /// </summary>
        internal bool Split(Rect whole, out List<Rect> keep, out List<Rect> held) {
            keep = held = null!;
            bool meets = false;
            foreach (Rect hole in _holes) {
                if (hole.Meets(whole)) { meets = true; break; }
            }
            if (!meets) { return false; }
            // Example: whole rows 1 to 10 by columns 1 to 5 against a fence at rows 4 to 6 by
            // columns 2 to 3 holds back that 3 by 2 block. The keep list becomes whatever
            // Painting.Minus leaves around it.
            keep = new List<Rect> { whole };
            held = new List<Rect>();
            foreach (Rect hole in _holes) {
                var next = new List<Rect>();
                foreach (Rect k in keep) {
                    if (!hole.Meets(k)) { next.Add(k); continue; }
                    int r0 = Math.Max(k.R0, hole.R0);
                    int r1 = Math.Min(k.R1, hole.R1);
                    int c0 = Math.Max(k.C0, hole.C0);
                    int c1 = Math.Min(k.C1, hole.C1);
                    // The held piece is labelled with the fence's table, so logs name the table
                    // that blocked it.
                    held.Add(new Rect(r0, c0, r1, c1, hole.Table));
                    var cut = new List<(int, int, int, int)> { (r0, c0, r1, c1) };
                    foreach ((int pr0, int pc0, int pr1, int pc1) in Painting.Minus((k.R0, k.C0, k.R1, k.C1), cut)) {
                        next.Add(new Rect(pr0, pc0, pr1, pc1, k.Table));
                    }
                }
                keep = next;
            }
            return true;
        }
    }

    /// <summary>
    /// Per-column flags for one row of a band, marking the cells whose text carries character
    /// formatting.
    /// </summary>
    private sealed class RowMask {
        internal static readonly RowMask Empty = new(0);

        private readonly bool[] _on;

        internal RowMask(int cols) { _on = new bool[cols]; }

        internal bool Any {
            get {
                foreach (bool on in _on) {
                    if (on) { return true; }
                }
                return false;
            }
        }

        internal bool this[int j] {
            // Columns past the mask's length read as false, which lets the zero-width Empty mask
            // stand for every row without rich text.
            get => j < _on.Length && _on[j];
            set => _on[j] = value;
        }
    }
}
