using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

// Copy Exact and Copy Link. Copy Exact reads the copied block back and writes it into the
// target cell by cell, every formula unchanged. Copy Link writes, at each target cell, a
// reference to the cell at the copied cell's position; over the whole of a spilled block it
// writes one reference to the spill, `=A1#`.
//
// Both copies are armed rather than pasted from the clipboard: while a copy is armed, Ctrl+V
// is bound to Paste, which pastes the armed copy. Esc (the copy marquee cleared), the clipboard
// changing, or the copied sheet going away ends the armed copy and gives Ctrl+V back to Excel;
// with no armed copy Paste runs Excel's own.
internal static class CopySpecial
{
    internal const string ExactLabel = "Copy Exact";
    internal const string LinkLabel = "Copy Link";
    internal const string PasteKey = "^v";
    private const string PasteId = "copy_special_paste";
    private const int MaxRows = 1048576;
    private const int MaxCols = 16384;
    private const long MaxCells = 1048576L;

    private sealed class Armed
    {
        internal Mode Mode;
        internal required Excel.Worksheet Sheet;
        internal required Excel.Workbook Book;
        internal int Row;
        internal int Col;
        internal int Rows;
        internal int Cols;
        internal uint Seq;
        // The copied block is a whole spill, so a link paste writes one spill reference.
        internal bool Spill;
    }

    private enum Mode { Exact, Link }

    private static Armed? _armed;
    private static bool _keyBound;
    private static Excel.Application? _app;
    private static EventSubscription? _selectionWatch;
    private static ClipWatch? _watch;
    // Set when Paste failed with a copy armed or Ctrl+V bound, so PasteRefused still
    // announces the cancel.
    private static bool _cancelled;

    [DllImport("user32.dll")]
    private static extern uint GetClipboardSequenceNumber();
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool AddClipboardFormatListener(IntPtr hwnd);
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RemoveClipboardFormatListener(IntPtr hwnd);

    private static Excel.Application? App()
        => _app ?? (_app = (Excel.Application)ExcelDnaUtil.Application);

    // --- copying ---

    internal static void CopyExact() => Copy(Mode.Exact);
    internal static void CopyLink()  => Copy(Mode.Link);

    private static void Copy(Mode mode)
    {
        var app = App()!;
        var label = mode == Mode.Exact ? ExactLabel : LinkLabel;
        // Any earlier armed copy and its Ctrl+V binding are dropped first. Every refusal below
        // then leaves nothing armed and Ctrl+V as Excel's own, as the messages say.
        Disarm();

        // A pre-flight read, so a refused selection raises before a command is counted.
        var refusal = AddIn.WriteRefusal();
        if (refusal != null)
        {
            StatusBarSafe.Set(app, $"{label}: nothing is armed and Ctrl+V stays Excel's own - {refusal}");
            return;
        }

        if (app.ActiveSheet is not Excel.Worksheet sh || app.Selection is not Excel.Range sel)
        {
            StatusBarSafe.Set(app, $"{label}: select the cells to copy first");
            return;
        }

        if (sel.Areas.Count != 1)
        {
            StatusBarSafe.Set(app, $"{label}: select one block of cells - Excel cannot copy several areas at once");
            return;
        }

        var rows = sel.Rows.Count;
        var cols = sel.Columns.Count;
        // The product is taken in long. A full-sheet selection is 1048576 x 16384, which overflows
        // int.
        if ((long)rows * cols > MaxCells)
        {
            StatusBarSafe.Set(app,
                $"{label}: {(long)rows * cols:N0} cells is more than one copy holds ({MaxCells:N0}) - select the block itself");
            return;
        }

        // Only Link looks for a spill. Exact always copies the block cell by cell.
        var spill = mode == Mode.Link && IsWholeSpill(sel);

        sel.Copy();
        if (!CopyLive(app))
        {
            StatusBarSafe.Set(app, $"{label}: Excel did not take the copy - nothing is armed");
            return;
        }

        // Seq is read after sel.Copy, so the clipboard change made by this copy is not later taken
        // as "something else was copied".
        _armed = new Armed
        {
            Mode = mode, Sheet = sh, Book = (Excel.Workbook)sh.Parent,
            Row = sel.Row, Col = sel.Column, Rows = rows, Cols = cols,
            Seq = GetClipboardSequenceNumber(), Spill = spill,
        };
        var addr = TypedCells.SafeAddr(sel);
        // Bind fails whenever Ctrl+V belongs to another command, the paste macro is missing, or
        // Excel refuses. The copy is still armed and is then reached through the button instead.
        var keyNote = Bind(app, out var note) ? "the next Ctrl+V" : "the Paste Copied button";
        Watch(app);
        var verb = mode == Mode.Exact
            ? $"{keyNote} pastes their formulas unchanged"
            : spill ? $"{keyNote} pastes one spill reference to it" : $"{keyNote} pastes a link to each cell";
        // An empty note means the key was bound, so the warning about the other paste routes is
        // shown only then.
        var warn = note.Length == 0 ? "; Enter and right-click Paste stay Excel's own" : "";
        StatusBarSafe.Set(app, $"{label}: {addr} copied - {verb}{warn} (Esc cancels)" + note);
    }

    // A whole spill rather than a block ending inside one: the anchor holds the spill
    // reference and the selection is exactly the spill's rectangle.
    private static bool IsWholeSpill(Excel.Range sel)
    {
        try
        {
            var head = (Excel.Range)sel.Cells[1, 1]!;
            if (Late.TryGet(head, "HasSpill", out var has) != 0 || has is not true)
            {
                return false;
            }

            if (sel.Rows.Count == 1 && sel.Columns.Count == 1)
            {
                return true;
            }

            return Late.TryGet(head, "SpillingToRange", out var range) == 0
                && range is Excel.Range r
                   && r.Row == sel.Row && r.Column == sel.Column
                   && r.Rows.Count == sel.Rows.Count && r.Columns.Count == sel.Columns.Count;
        }
        catch
        {
            return false;
        }
    }

    // --- pasting ---

    // The Ctrl+V handler: paste the live armed copy, let Excel Paste the clipboard when
    // the copy has ended, or say why nothing pastes.
    // The host's invocation boundary turns a throw into a dialog, so each exit explains
    // itself rather than relying on it.
    internal static void Paste()
    {
        try
        {
            var app = App()!;
            var armed = _armed;
            // No armed copy but Ctrl+V still bound: the copy was dropped without the key being
            // released, so the press is handed to Excel's paste.
            if (armed == null)
            {
                if (_keyBound)
                {
                    // The binding outlived its copy: give Ctrl+V back before passing the
                    // paste through, so Ctrl+V is never left unable to paste the clipboard.
                    Disarm();
                    NativePaste(app, "no cymelor copy was armed");
                }
                else
                {
                    StatusBarSafe.Set(app, "Paste: nothing to paste - copy with Copy Exact or Copy Link first");
                }
                return;
            }

            var label = armed.Mode == Mode.Exact ? ExactLabel : LinkLabel;
            // Stale checks the sheet first, then the clipboard sequence, then the marquee. The
            // first reason found is the one reported.
            var stale = Stale(app, armed);
            if (stale != null)
            {
                Disarm();
                NativePaste(app, $"the {label} copy had ended: {stale}");
                return;
            }

            if (app.ActiveSheet is not Excel.Worksheet ws || app.Selection is not Excel.Range sel)
            {
                StatusBarSafe.Set(app, $"{label}: select the cell to paste into (the copy is still armed)");
                return;
            }

            if (sel.Areas.Count != 1)
            {
                StatusBarSafe.Set(app, $"{label}: paste into one block of cells, not several (the copy is still armed)");
                return;
            }

            var r0 = sel.Row;
            var c0 = sel.Column;
            var selRows = sel.Rows.Count;
            var selCols = sel.Columns.Count;

            // One cell takes the copy once; a block that is a whole multiple of it tiles the
            // copy across; any other block is refused without clearing the armed copy, named
            // by its sizes so the user can pick one that works.
            int tilesR = 1, tilesC = 1;
            // A spill paste ignores the selection's size and writes one reference at its top-left
            // cell.
            if (!armed.Spill && (selRows != 1 || selCols != 1))
            {
                // For example, a 2x3 copy into a 4x9 selection gives 2x3 tiles, while a 3x9
                // selection is refused because 3 is not a multiple of 2.
                if (selRows % armed.Rows == 0 && selCols % armed.Cols == 0)
                {
                    tilesR = selRows / armed.Rows;
                    tilesC = selCols / armed.Cols;
                }
                else
                {
                    StatusBarSafe.Set(app,
                        $"{label}: the copy is {armed.Rows}x{armed.Cols} and the selection {selRows}x{selCols} - select one cell, " +
                        "or a block that is a whole multiple of the copy (the copy is still armed)");
                    return;
                }
            }

            // A spill target is always a single cell, whatever was copied.
            var tRowsN = armed.Spill ? 1 : armed.Rows * tilesR;
            var tColsN = armed.Spill ? 1 : armed.Cols * tilesC;
            if ((long)tRowsN * tColsN > MaxCells)
            {
                StatusBarSafe.Set(app,
                    $"{label}: filling {(long)tRowsN * tColsN:N0} cells is more than one paste holds ({MaxCells:N0}) - select a smaller block (the copy is still armed)");
                return;
            }

            // Last row and column touched must stay on the sheet. A 3-row paste at row 1048575
            // reaches 1048577 and is refused.
            if ((long)r0 + tRowsN - 1 > MaxRows
                || (long)c0 + tColsN - 1 > MaxCols)
            {
                StatusBarSafe.Set(app, $"{label}: the paste would run past the edge of the sheet (the copy is still armed)");
                return;
            }

            var target = ((Excel.Range)ws.Cells[r0, c0]).Resize[tRowsN, tColsN];
            var tgtBook = (Excel.Workbook)ws.Parent;
            var srcRange = ((Excel.Range)armed.Sheet.Cells[armed.Row, armed.Col]).Resize[armed.Rows, armed.Cols];
            var placed = tilesR * tilesC > 1 ? $" ({tilesR * tilesC} copies)" : "";
            if (armed.Mode == Mode.Exact)
            {
                // Every read and every refusal lands before the first write, so an armed
                // copy left unmoved always means nothing was pasted.
                if (!ExactRecord(app, armed, srcRange, ws, tgtBook, tilesR, tilesC, out var record))
                {
                    return;
                }

                // The copy is used once: it is disarmed and the marquee cleared before the write,
                // so a failed write still leaves Ctrl+V as Excel's own.
                End(app);
                Write(app, label, ws, target,
                    $"pasted {TypedCells.SafeAddr(srcRange)} into {TypedCells.SafeAddr(target)}{placed} with every formula unchanged",
                    () => { record!.Write(target); return ""; });
            }
            else
            {
                // Checked before Links, which can throw when the engine cannot spell the sheet; a
                // self-link refusal keeps the copy armed.
                if (SelfLink(armed, ws, r0, c0, tilesR, tilesC))
                {
                    StatusBarSafe.Set(app, $"{label}: pasting here would link cells to themselves - pick another place (the copy is still armed)");
                    return;
                }

                var (payload, prefix, a1) = Links(armed, ws, tgtBook, tRowsN, tColsN);
                End(app);
                var done = armed.Spill
                    ? $"pasted a spill reference to {TypedCells.SafeAddr(srcRange)} into {TypedCells.SafeAddr(target)}"
                        + (selRows * selCols > 1 ? " (one reference at the top-left)" : "")
                    : $"pasted links to {TypedCells.SafeAddr(srcRange)} into {TypedCells.SafeAddr(target)}{placed}";
                Write(app, label, ws, target, done, () => WriteLinks(target, payload, prefix, a1, armed.Spill, tgtBook));
            }
        }
        catch
        {
            // The flag is read before Disarm, which clears _armed and _keyBound; afterwards
            // PasteRefused could no longer tell that a copy had been live.
            _cancelled = _armed != null || _keyBound;
            Disarm();
            throw;
        }
    }

    // Used when the host refuses to run the paste macro: the Ctrl+V the user pressed is
    // cancelled, and the binding must not outlive the refused run.
    internal static void PasteRefused()
    {
        // Computed before Disarm for the same reason, and _cancelled is consumed here so one
        // failure is announced once.
        var had = _armed != null || _keyBound || _cancelled;
        _cancelled = false;
        Disarm();
        if (!had)
        {
            return;
        }

        try
        {
            var app = App()!;
            var pre = Convert.ToString(app.StatusBar, System.Globalization.CultureInfo.InvariantCulture);
            // Excel's StatusBar reads back as False when Excel owns the status line, so only real
            // text already shown is kept as a prefix.
            var prefix = pre is { Length: > 0 } && pre != "False" ? pre + " - " : "";
            StatusBarSafe.Set(app, prefix + "the cymelor copy was cancelled; Ctrl+V is Excel's own paste again");
        }
        catch
        {
            // No application, nowhere to speak
        }
    }

    private static void End(Excel.Application app)
    {
        Disarm();
        try
        {
            app.CutCopyMode = 0;
        }
        catch
        {
            // Not essential
        }
    }

    // One undoable paste: the target's cells are captured for the journal when they fit,
    // the write runs, and the status line reports what was done or why it stopped.
    private static void Write(
        Excel.Application app, string label, Excel.Worksheet ws, Excel.Range target, string done, Func<string> write)
    {
        using (var tx = ActionHistory.Begin(app, label))
        {
            using (new ExcelQuiet(app, true, false, false, true, label, false))
            {
                var captures = new CaptureSet(label, true);
                // Counted in long, matching the MaxCells checks. The capture is skipped for blocks
                // the journal cannot hold, and the paste still runs.
                var count = (long)target.Rows.Count * target.Columns.Count;
                if (captures.Fits(JournalCaps.Formulas, count, 1L))
                {
                    captures.Take<CellsCapture>(TypedCells.SafeAddr(target), () => CellsCapture.Of(target));
                }

                var entry = captures.Entry(label, ActionScope.NameOf(ws, "sheet"), null);
                if (entry != null)
                {
                    tx.Journal(entry);
                }

                string extra;
                try
                {
                    // Marked as attempted just before the write, so the undo clause reflects
                    // whether anything may have changed.
                    tx.Attempting();
                    extra = write();
                }
                catch (Exception ex)
                {
                    Log.Error($"{label}: the paste into {TypedCells.SafeAddr(target)} failed", ex);
                    StatusBarSafe.Set(app, $"{label}: the paste stopped - {Protection.Classify(ws, SheetPermission.Contents, ex, target).Text}{tx.UndoClause(" · Ctrl+Z undoes it")}");
                    return;
                }

                StatusBarSafe.Set(app, $"{label}: {done}{extra}{tx.UndoClause(" · Ctrl+Z undoes it")}");
            }
        }
    }

    // Copy Exact at Paste: the copied block, read back into a record that the target takes
    // cell by cell. A block holding a legacy array or a data table is refused, and so is a
    // paste into another book whose formulas name sheets, names or tables that book would
    // read differently. A multi-cell target takes the block tiled.
    private static bool ExactRecord(
        Excel.Application app, Armed armed, Excel.Range source, Excel.Worksheet tws, Excel.Workbook tbook,
        int tilesR, int tilesC, out TypedCells? record)
    {
        record = null;
        TypedCells src;
        try
        {
            src = TypedCells.Read(source);
        }
        catch (Exception ex)
        {
            Log.Error($"{ExactLabel}: {TypedCells.SafeAddr(source)} could not be read", ex);
            StatusBarSafe.Set(app, $"{ExactLabel}: the copied cells could not be read ({Protection.ShortReason(ex)}) - nothing was pasted");
            return false;
        }

        // Refused before any cell is built, so nothing is written for such a block.
        if (src.HasBlocks)
        {
            // A block Excel writes only whole where it stands.
            StatusBarSafe.Set(app,
                $"{ExactLabel}: the copy holds a legacy array (Ctrl+Shift+Enter) or a data table, which Excel writes only whole where it stands - nothing was pasted; use Excel's own copy for those cells");
            return false;
        }

        var rows = armed.Rows;
        var cols = armed.Cols;
        var cells = new CellRecord[rows * cols];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // Row-major, matching the index used for tiling and in KeepOutsideSpills.
                cells[r * cols + c] = src.At(r, c);
            }
        }

        // Cells under spills from outside the block carry the spill's value.
        KeepOutsideSpills(source, armed, cells);

        // Into another book, the copied formulas are read by the engine against the target
        // book's sheets: references to sheets it does not have, and names or tables it
        // would read differently, are refused before anything is written.
        if (!XBook.SameBook(armed.Book, tbook))
        {
            // One engine call for every copied formula.
            var copiedFormulas = cells.Where(c => c.Kind == CellKind.Formula).Select(c => c.Text)
                .Distinct(StringComparer.Ordinal).ToList();
            // A block with no formulas has nothing that could read differently in another book.
            if (copiedFormulas.Count > 0)
            {
                var targetNames = SheetNames(tbook);
                Dictionary<string, RefTokens.Answer> copiedAns;
                try
                {
                    copiedAns = RefTokens.Batch(copiedFormulas, targetNames, ActionScope.NameOf(tbook, ""), null);
                }
                catch (Exception ex)
                {
                    Log.Error($"{ExactLabel}: the formulas could not be read by the engine", ex);
                    StatusBarSafe.Set(app, $"{ExactLabel}: the copied formulas could not be checked against '{ActionScope.NameOf(tbook, "the workbook")}' - nothing was pasted");
                    return false;
                }

                // References the engine could not place among the target book's sheets come back
                // as external. A bare sheet range (SheetLast without a book), a book equal to its
                // sheet with no path or bracket, or a name scoped to such a bookless token all
                // mark a sheet the target lacks. Names are compared case-insensitively, as Excel
                // compares sheet names.
                var foreignScopes = copiedAns.Values.SelectMany(a => a.Refs)
                    .Where(r => r.Kind == "external" && r.Sheet != null
                                && ((r.SheetLast != null && r.Book == null) || (r.Book != null && string.Equals(r.Book, r.Sheet, StringComparison.Ordinal)
                                    && r.Book.IndexOfAny(['[', '/', '\\']) < 0)))
                    .Select(r => r.Sheet!)
                    .Concat(copiedAns.Values.SelectMany(a => a.Refs)
                        .Where(r => r.Kind == "external" && r.Name != null && r.Sheet == null
                                    && r.Book != null && r.Book.IndexOfAny(['[', '/', '\\']) < 0)
                        .Select(r => r.Book!))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToList();
                if (foreignScopes.Count > 0)
                {
                    var inBook = ActionScope.NameOf(tbook, "the workbook");
                    StatusBarSafe.Set(app,
                        $"{ExactLabel}: the formulas name sheet(s) '{inBook}' does not have ({string.Join(", ", foreignScopes.Take(3))}{(foreignScopes.Count > 3 ? ", ..." : "")}) - Excel would ask for a file; nothing was pasted");
                    return false;
                }

                // Names and tables paste only where the target book means the same by them.
                var movers = NamesThatMove(copiedAns, armed, tws, tbook);
                if (movers != null)
                {
                    StatusBarSafe.Set(app, $"{ExactLabel}: {movers} - nothing was pasted; use {LinkLabel}, or Excel's own copy (which links to the source book)");
                    return false;
                }
            }
        }

        if (tilesR == 1 && tilesC == 1)
        {
            record = TypedCells.Of(rows, cols, cells);
            return true;
        }

        var tRows = rows * tilesR;
        var tCols = cols * tilesC;
        var tiled = new CellRecord[tRows * tCols];
        for (int rr = 0; rr < tilesR; rr++)
        {
            for (int cc = 0; cc < tilesC; cc++)
            {
                for (int r = 0; r < rows; r++)
                {
                    for (int c = 0; c < cols; c++)
                    {
                        // Row-major index into the tiled block. For a 2x3 copy tiled 2x2 (tCols
                        // 6), tile rr=1, cc=1, cell r=0, c=2 lands at (1*2+0)*6 + 1*3 + 2 = 17,
                        // which is row 2, column 5 counted from zero.
                        tiled[(rr * rows + r) * tCols + cc * cols + c] = cells[r * cols + c];
                    }
                }
            }
        }

        record = TypedCells.Of(tRows, tCols, tiled);
        return true;
    }

    // A formula that uses a defined name or a table pastes into another book only where that
    // book means the same by it. `null` means nothing moves; otherwise the text says what does.
    private static string? NamesThatMove(
        Dictionary<string, RefTokens.Answer> answers, Armed armed, Excel.Worksheet tws, Excel.Workbook tbook)
    {
        var refs = answers.Values.SelectMany(a => a.Refs).ToList();
        // A table reference is always refused in another book, whatever that book holds; only the
        // name is kept for the message.
        var tables = refs.Where(r => r.Kind == "table")
            .Select(r => string.IsNullOrEmpty(r.Table) ? r.Text : r.Table!).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var names = refs.Where(r => r.Kind == "name" && !string.IsNullOrEmpty(r.Name))
            .Select(r => (r.Sheet, r.Name!, r.Text)).Distinct().ToList();
        var inBook = ActionScope.NameOf(tbook, "the target");
        var why = new List<string>();
        if (names.Count > 0)
        {
            Dictionary<string, Excel.Name> liveSrc, liveTgt;
            string srcSheet, tgtSheet;
            try
            {
                liveSrc = NameDelete.LiveByName(armed.Book);
                liveTgt = NameDelete.LiveByName(tbook);
            }
            catch (Exception ex)
            {
                return "the copied formulas use defined names, and the names could not be read to check them (" + NameDelete.FirstLine(ex.Message) + ")";
            }

            try { srcSheet = armed.Sheet.Name; tgtSheet = tws.Name; }
            catch { return "the copied sheet could not be read to check its names"; }

            var resolve = new List<(string, string)>(); // (shown, intended)
            foreach (var (sheet, name, shown) in names)
            {
                // An unqualified name is looked up on the copied or target sheet, falling back to
                // the book level. A sheet-qualified one is looked up on that sheet only.
                var local = sheet == null;
                var src = Definition(liveSrc, sheet ?? srcSheet, name, local, out var srcUnread);
                var tgt = Definition(liveTgt, sheet ?? tgtSheet, name, local, out var tgtUnread);
                if (srcUnread != null || tgtUnread != null)
                {
                    why.Add($"{shown} (its definition could not be read in full to check it)");
                    continue;
                }

                // Undefined in both books reads as #NAME? either way, so nothing changes and it is
                // let through.
                if (src == null && tgt == null)
                {
                    continue;
                }

                if (tgt == null)
                {
                    why.Add($"{shown} (not in '{inBook}', so #NAME?)");
                }
                else if (src == null || !string.Equals(src, tgt, StringComparison.Ordinal))
                {
                    why.Add($"{shown} ({inBook}'s own {name})");
                }
                else
                {
                    resolve.Add((shown, src));
                }
            }

            if (resolve.Count > 0)
            {
                // A shared definition travels only when the engine reads it without any
                // references: one that refers to cells would read the target book's cells.
                Dictionary<string, RefTokens.Answer> defs;
                try
                {
                    // Each shared definition is checked once, against the target book's sheets.
                    defs = RefTokens.Batch(resolve.Select(p => p.Item2).Distinct(StringComparer.Ordinal),
                        SheetNames(tbook), ActionScope.NameOf(tbook, ""), null);
                }
                catch
                {
                    // When the engine fails, every shared name is refused below, because no answer
                    // is found for it.
                    defs = new Dictionary<string, RefTokens.Answer>();
                }

                foreach (var (shown, intended) in resolve)
                {
                    // A definition that refers to any cell or range would read the target's cells,
                    // so only reference-free ones such as constants pass.
                    if (!defs.TryGetValue(intended, out var ans) || !ans.Ok || ans.Refs.Count > 0)
                    {
                        why.Add($"{shown} ({inBook}'s own {shown})");
                    }
                }
            }
        }

        foreach (var t in tables)
        {
            why.Add($"table {t}");
        }

        // At most three reasons are named, with a count of the rest.
        return why.Count == 0
            ? null
            : "the formulas use names or tables that would not read the same in the target book: "
              + string.Join(", ", why.Take(3)) + (why.Count > 3 ? $" +{why.Count - 3} more" : "");
    }

    // The definition of a live name as seen from a sheet: a sheet-local name of that sheet
    // first, else, for an unqualified reference, the book-level one. `null` is "not defined";
    // an unreadable definition is reported through `unread`.
    private static string? Definition(
        Dictionary<string, Excel.Name> live, string sheet, string name, bool local, out string? unread)
    {
        unread = null;
        Excel.Name? inSheet = null;
        Excel.Name? book = null;
        foreach (var kv in live)
        {
            LinkedNames.Split(kv.Key, out var s, out var n);
            if (!string.Equals(n, name, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // A key with no sheet part is the book-level name. The last match wins if the map
            // holds more than one.
            if (s == null)
            {
                book = kv.Value;
            }
            else if (string.Equals(s, sheet, StringComparison.OrdinalIgnoreCase))
            {
                inSheet = kv.Value;
            }
        }

        // A sheet-local name takes precedence. The book-level one is used only for an unqualified
        // reference, since a qualified one names a sheet.
        var b = inSheet ?? (local ? book : null);
        if (b == null)
        {
            return null;
        }

        var why = NameDefinition.Read(b, out var def);
        // A definition that cannot be read is passed out through unread, and the caller refuses
        // that name.
        unread = why;
        return def;
    }

    // Cells the formula read found empty but that show a value are spill members. A member
    // of a spill whose anchor is inside the copied block stays empty, so the pasted anchor
    // spills again; a member of a spill from outside the block carries its shown value.
    private static void KeepOutsideSpills(Excel.Range source, Armed armed, CellRecord[] cells)
    {
        // Only empty formula cells can be spill members, so a block without any skips the second
        // read.
        if (!cells.Any(c => c.Kind == CellKind.Empty))
        {
            // No empty cells to find.
            return;
        }

        TypedCells copied;
        try
        {
            copied = TypedCells.ReadValues(source);
        }
        catch (Exception ex)
        {
            // On failure the spilled cells paste blank. The paste still goes ahead.
            Log.Info($"{ExactLabel}: spilled values not read ({Protection.ShortReason(ex)}) - spilled cells paste blank");
            return;
        }

        // Spill rectangles already found, so the SpillParent lookup is not repeated for every
        // member of the same spill.
        var done = new List<(int r0, int c0, int rn, int cn)>();
        for (int r = 0; r < armed.Rows; r++)
        {
            for (int c = 0; c < armed.Cols; c++)
            {
                if (cells[r * armed.Cols + c].Kind != CellKind.Empty)
                {
                    continue;
                }

                var inCopied = copied.At(r, c);
                if (inCopied.Kind == CellKind.Empty)
                {
                    continue;
                }

                var tr = armed.Row + r;
                var tc = armed.Col + c;
                var covered = false;
                var inCopiedSpill = false;
                foreach (var (r0, c0, rn, cn) in done)
                {
                    if (tr >= r0 && tr < r0 + rn && tc >= c0 && tc < c0 + cn)
                    {
                        // A spill of the copied block already found covers the cell.
                        covered = true;
                        inCopiedSpill = true;
                        break;
                    }
                }

                if (!covered)
                {
                    if (source.Cells[r + 1, c + 1] is Excel.Range cell
                        && Late.TryGet(cell, "SpillParent", out var parent) == 0
                        && parent is Excel.Range spilling)
                    {
                        // The anchor inside the copied block means the pasted anchor recreates
                        // this cell, so it is left empty. An empty cell would otherwise block that
                        // spill with #SPILL!.
                        inCopiedSpill = spilling.Row >= armed.Row && spilling.Row < armed.Row + armed.Rows
                                && spilling.Column >= armed.Col && spilling.Column < armed.Col + armed.Cols;
                        if (inCopiedSpill && Late.TryGet(spilling, "SpillingToRange", out var spans) == 0
                            && spans is Excel.Range span)
                        {
                            done.Add((span.Row, span.Column, span.Rows.Count, span.Columns.Count));
                        }
                    }
                }

                // Members of outside spills, or cells whose parent could not be read, take the
                // shown value.
                if (!inCopiedSpill)
                {
                    cells[r * armed.Cols + c] = inCopied;
                }
            }
        }
    }

    // Copy Link builds its per-cell references at Paste, where the target's sheet is the one
    // they are spelled against; a multi-cell target takes the block tiled. Returns the
    // formulas to write, the sheet the links must read back as, and each link's cell.
    private static (object payload, string prefix, string[,] a1) Links(
        Armed armed, Excel.Worksheet tws, Excel.Workbook tbook, int rows, int cols)
    {
        var ws = armed.Sheet.Name;
        var book = armed.Book.Name;
        var sameBook = XBook.SameBook(armed.Book, tbook);
        var sameSheet = sameBook
            && string.Equals(ws, tws.Name, StringComparison.OrdinalIgnoreCase);

        // A link into another sheet or book carries the engine's spelling of the source
        // sheet (its A1 reference less the cell); one in the copied sheet carries none.
        var prefix = "";
        if (!sameSheet)
        {
            var shifted = NativeCore.Qualify(ws, 1, 1, 0, 0, sameBook ? null : book);
            if (shifted == null || !shifted.EndsWith("!A1", StringComparison.Ordinal))
            {
                throw new InvalidOperationException("the engine could not spell the source sheet");
            }

            // Drops the trailing "A1" and keeps the "!", so the prefix is the engine's own quoting
            // of the sheet, or of the book and sheet, ready to put in front of each cell address.
            prefix = shifted.Substring(0, shifted.Length - 2);
        }

        // The sheet the pasted links must read back as.
        var prefixSheet = sameSheet ? "" : sameBook ? ws : "[" + book + "]" + ws;

        var a1 = new string[rows, cols];

        if (armed.Spill)
        {
            var colLetters = CellGeometry.ColLetters(armed.Col);
            a1[0, 0] = $"{colLetters}{armed.Row}";
            // A spill paste is one formula naming the anchor with "#". The target is 1x1, so a1
            // holds only [0,0].
            return ($"={prefix}{a1[0, 0]}#", prefixSheet, a1);
        }

        // A one-based block, the shape Excel's range values take.
        var payload = (object[,])Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
        var colName = new string[armed.Cols];
        for (int c = 0; c < armed.Cols; c++)
        {
            colName[c] = CellGeometry.ColLetters(armed.Col + c);
        }

        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // The row is armed.Row + (r % armed.Rows), so tiles repeat the copied rows. With
                // the copy at row 5 spanning 2 rows, target row r=3 links to row 5 + 1 = 6.
                // Columns wrap the same way through colName.
                a1[r, c] = colName[c % armed.Cols] + (armed.Row + r % armed.Rows);
                payload[r + 1, c + 1] = "=" + prefix + a1[r, c];
            }
        }

        // One tile pastes as the plain formula string, not a 1x1 array.
        if (rows == 1 && cols == 1)
        {
            return ((string)payload[1, 1], prefixSheet, a1);
        }

        return (payload, prefixSheet, a1);
    }

    // A link paste that would put a copy of the block onto the copied block itself, in the
    // copied sheet: for a spill, a reference written onto its own anchor.
    private static bool SelfLink(Armed armed, Excel.Worksheet tws, int r0, int c0, int tilesR, int tilesC)
    {
        if (armed.Spill)
        {
            // For a spill, only a reference written onto its own anchor in the same sheet is
            // refused.
            return XBook.SameSheet(armed.Sheet, tws) && r0 == armed.Row && c0 == armed.Col;
        }

        if (!XBook.SameSheet(armed.Sheet, tws))
        {
            return false;
        }

        for (int tr = 0; tr < tilesR; tr++)
        {
            for (int tc = 0; tc < tilesC; tc++)
            {
                // Only a tile whose top-left falls exactly on the copied block's top-left counts.
                // Overlaps that are offset pass.
                if (r0 + tr * armed.Rows == armed.Row && c0 + tc * armed.Cols == armed.Col)
                {
                    return true;
                }
            }
        }

        return false;
    }

    // The links are written and then checked through the engine: each pasted cell must read
    // back as one reference to the copied sheet and the copied cell; a spill paste as one
    // spill reference to its copied anchor. Failures are counted and the first few named.
    private static string WriteLinks(
        Excel.Range target, object payload, string prefix, string[,] a1, bool spill, Excel.Workbook tbook)
    {
        FormulaAccessor.Write(target, payload);

        // Cells that did not take the formula (a text number format keeps it as text) are
        // written again one by one under General, their number format put back after.
        var rows = a1.GetLength(0);
        var cols = a1.GetLength(1);

        object? had = null;
        try { had = target.HasFormula; } catch { }
        // HasFormula is true only when every cell holds a formula; mixed ranges and read failures
        // fall through to the per-cell pass.
        if (had is not true)
        {
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    var t = (Excel.Range)target.Cells[r + 1, c + 1];
                    if (t.HasFormula is true)
                    {
                        continue;
                    }

                    object? fmt = null;
                    try { fmt = t.NumberFormat; } catch { }
                    try
                    {
                        t.NumberFormat = "General";
                        // A multi-cell payload is one-based, hence r + 1 and c + 1.
                        FormulaAccessor.Write(t, payload is object[,] m ? m[r + 1, c + 1] : payload);
                    }
                    finally
                    {
                        // The number format is always put back, and a failure to put it
                        // back is visible in the log.
                        if (fmt is string nf)
                        {
                            try { t.NumberFormat = nf; }
                            catch (Exception ex)
                            {
                                Log.Warn($"Paste: {TypedCells.SafeAddr(t)} could not get its number format '{nf}' back and is left General ({ex.Message})");
                            }
                        }
                    }
                }
            }
        }

        // Read again after the rewrite, so the per-cell check below can be skipped when the whole
        // target now holds formulas.
        had = null;
        try { had = target.HasFormula; } catch { }
        var got = FormulaAccessor.Read(target);
        var strs = new string[rows, cols];
        for (int r = 0; r < rows; r++)
        {
            for (int c = 0; c < cols; c++)
            {
                // A cell that reads back as anything but a string is checked as an empty formula,
                // and it fails.
                strs[r, c] = (got is object[,] m ? m[r + 1, c + 1] : got as string) as string ?? "";
            }
        }

        Dictionary<string, RefTokens.Answer> ans;
        try
        {
            ans = RefTokens.Batch(strs.Cast<string>(), SheetNames(tbook), ActionScope.NameOf(tbook, ""), null);
        }
        catch (Exception ex)
        {
            Log.Error($"{LinkLabel}: the pasted links could not be read back by the engine", ex);
            return " - the links were written but could not be checked (see the log)";
        }

        var bad = new List<string>();
        // Checking stops at 50 bad cells, and the count is then shown with "+".
        for (int r = 0; r < rows && bad.Count < 50; r++)
        {
            for (int c = 0; c < cols && bad.Count < 50; c++)
            {
                var expect = strs[r, c];
                // Each cell must resolve to exactly one reference, to the expected sheet and cell,
                // and with the same spill form as written.
                var pasted = ans.TryGetValue(expect, out var a) && a.Ok && a.Refs.Count == 1
                             && Points(a.Refs[0], prefix, a1[r, c]) && a.Refs[0].Spill == spill;
                if (pasted
                    && (had is true || (((Excel.Range)target.Cells[r + 1, c + 1]).HasFormula is true)))
                {
                    continue;
                }

                bad.Add(TypedCells.SafeAddr((Excel.Range)target.Cells[r + 1, c + 1]));
                Log.Info($"{LinkLabel}: {bad[bad.Count - 1]} holds \"{expect}\", not a link to {prefix}!{a1[r, c]}");
            }
        }

        return bad.Count == 0
            ? ""
            : $" - {bad.Count}{(bad.Count >= 50 ? "+" : "")} cell(s) did not land as links ({string.Join(", ", bad.Take(3))})";
    }

    // A pasted reference reads back with its book and sheet (`[Book]Sheet`) or its sheet
    // alone; either must match the expected sheet, and its cell the copied cell.
    private static bool Points(RefTokens.Reference r, string prefix, string a1)
    {
        string got;
        // A book equal to its sheet is the engine's way of giving a bare sheet, so only the sheet
        // is compared.
        if (r.Book != null && r.Book != r.Sheet)
        {
            got = r.Book + r.Sheet;
        }
        else
        {
            got = r.Sheet ?? "";
        }

        // The cell part follows the last "!" only when a sheet was reported. "$" is stripped so
        // absolute forms still match.
        var bang = r.Sheet == null ? -1 : r.Text.LastIndexOf('!');
        var cell = (bang < 0 ? r.Text : r.Text.Substring(bang + 1)).Replace("$", "");
        return string.Equals(got, prefix, StringComparison.OrdinalIgnoreCase)
               && string.Equals(cell, a1, StringComparison.OrdinalIgnoreCase);
    }

    // --- the armed state ---

    private static bool CopyLive(Excel.Application app)
    {
        try
        {
            return app.CutCopyMode == Excel.XlCutCopyMode.xlCopy;
        }
        catch
        {
            return false;
        }
    }

    private static string? Stale(Excel.Application app, Armed armed)
    {
        try
        {
            _ = armed.Sheet.Name; // touches the sheet: closed or deleted throws here
        }
        catch
        {
            return "the copied sheet was closed or deleted";
        }

        // Any clipboard change since the copy ends it, even one whose marquee is still shown.
        if (GetClipboardSequenceNumber() != armed.Seq)
        {
            return "something else was copied since";
        }

        if (!CopyLive(app))
        {
            return "the copy marquee was cleared";
        }

        return null;
    }

    // --- Ctrl+V ---

    // Excel's own Paste when its Paste command is enabled; otherwise a note saying why
    // nothing was pasted.
    private static void NativePaste(Excel.Application app, string why)
    {
        // Not enabled, or unknown (null), means nothing is sent to Excel and only a note is shown.
        if (ComMso.Enabled(app, "Paste") != true)
        {
            StatusBarSafe.Set(app, "Paste: nothing to paste (" + why + ")");
            return;
        }

        var captured = ActionHistory.Begin(app, "Paste");
        try
        {
            captured.Attempting();
            ComMso.Execute(app, "Paste");
            StatusBarSafe.Set(app, "Excel's own Paste ran (" + why + ")" + captured.UndoClause(" · Ctrl+Z undoes it"));
        }
        finally
        {
            captured?.Dispose();
        }
    }

    private static bool Bind(Excel.Application app, out string note)
    {
        note = "";
        // A command configured for Ctrl+V in Settings keeps it, and the armed copy is left
        // unbound.
        var holder = CommandRegistry.HolderOf(PasteKey, PasteId, Settings.KeyFor);
        if (holder != null)
        {
            note = $" - Ctrl+V is {holder.Label} in Settings";
            return false;
        }

        var macro = CommandRegistry.ById(PasteId)?.Macro;
        if (string.IsNullOrEmpty(macro))
        {
            note = " - the paste command is not registered";
            return false;
        }

        try
        {
            app.OnKey(PasteKey, macro);
            _keyBound = true;
            return true;
        }
        catch (Exception ex)
        {
            Log.Error("Copy: Excel refused Ctrl+V for the paste", ex);
            note = " - Excel refused Ctrl+V";
            return false;
        }
    }

    internal static void Disarm()
    {
        _armed = null;
        // Without _app the binding cannot be released. _keyBound stays true so a later Disarm or
        // Paste retries it.
        if (_keyBound && _app is { } app)
        {
            try
            {
                // Give Ctrl+V back to Excel
                app.OnKey(PasteKey);
                // Cleared only after OnKey succeeds, so a failed release is still seen as bound.
                _keyBound = false;
            }
            catch (Exception ex)
            {
                Log.Error("Copy: Ctrl+V could not be given back to Excel", ex);
            }
        }

        // The watches exist only while a copy is armed. A fresh set is attached by each Copy.
        _selectionWatch?.Dispose();
        _selectionWatch = null;
        try
        {
            _watch?.Dispose();
        }
        catch
        {
            // A destroyed window's dispose does nothing
        }

        _watch = null;
    }

    internal static void Shutdown()
    {
        Disarm();
        _app = null;
    }

    // A selection change or a clipboard change checks whether the armed copy has ended
    // and disarms it if so.
    private static void Watch(Excel.Application app)
    {
        try
        {
            // Failure to attach is tolerated, because Paste runs Stale itself.
            _selectionWatch = ExcelEvents.SheetSelectionChange.Add(EventOrder.Watch, "Copy",
                e => OnSelection(e.Sheet, e.Target));
        }
        catch (Exception ex)
        {
            _selectionWatch = null;
            Log.Info($"Copy: selection watch not attached ({ex.GetType().Name}) - Ctrl+V still checks");
        }

        try
        {
            _watch = new ClipWatch();
        }
        catch (Exception ex)
        {
            _watch = null;
            Log.Info($"Copy: clipboard watch not attached ({ex.GetType().Name}) - Ctrl+V still checks");
        }
    }

    private static void OnSelection(object? sh, Excel.Range? target)
    {
        try
        {
            var armed = _armed;
            if (armed != null && _app is { } app && Stale(app, armed) != null)
            {
                Disarm();
            }
        }
        catch
        {
            // Outside the host's guard: a stale armed copy is caught again at Ctrl+V.
        }
    }

    // The clipboard changed: when its sequence number moved since the copy, the armed copy
    // is checked in a macro context and disarmed once it has ended.
    private static void ClipboardMoved()
    {
        // This cheap check runs in the window procedure. The COM checks in Stale are queued to run
        // as a macro instead of on this message.
        if (_armed == null || GetClipboardSequenceNumber() == _armed.Seq)
        {
            return;
        }

        ExcelAsyncUtil.QueueAsMacro(() =>
        {
            try
            {
                var armed = _armed;
                if (armed != null && _app is { } app && Stale(app, armed) != null)
                {
                    Disarm();
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Copy: clipboard check failed ({ex.GetType().Name})");
            }
        });
    }

    private static List<string> SheetNames(Excel.Workbook wb)
    {
        var names = new List<string>();
        foreach (Excel.Worksheet s in wb.Worksheets)
        {
            try
            {
                names.Add(s.Name);
            }
            catch (Exception ex)
            {
                // An unreadable name leaves that sheet's references outside the list, so
                // they read as referring to another book.
                Log.Warn($"Paste: a sheet name could not be read, so a reference to it reads as another book's ({ex.Message})");
            }
        }

        return names;
    }

    // A message-only window that hears clipboard updates. Disposed once; a second dispose
    // finds no handle and does nothing.
    private sealed class ClipWatch : NativeWindow, IDisposable
    {
        private const int WM_CLIPBOARDUPDATE = 0x031D;

        internal ClipWatch()
        {
            // HWND_MESSAGE parent: a message-only window.
            CreateHandle(new CreateParams { Parent = new IntPtr(-3) });
            if (!AddClipboardFormatListener(Handle))
            {
                // The window is destroyed before throwing, so a refused listener leaves no handle
                // behind.
                DestroyHandle();
                throw new InvalidOperationException("AddClipboardFormatListener refused");
            }
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_CLIPBOARDUPDATE)
            {
                // Exceptions are kept from escaping into the message loop.
                try { ClipboardMoved(); } catch { }
            }

            base.WndProc(ref m);
        }

        public void Dispose()
        {
            // A second Dispose sees the zeroed handle and returns.
            if (Handle == IntPtr.Zero)
            {
                return;
            }

            try { RemoveClipboardFormatListener(Handle); } catch { }
            DestroyHandle();
        }
    }
}
