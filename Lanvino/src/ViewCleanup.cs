using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The buttons that change the window rather than the cells:
    ///
    ///   -- Unfreeze Panes --  Removes any frozen (or split) panes on every sheet of
    ///      the workbook. Only panes that were actually set are recorded, so the undo
    ///      puts them back.
    ///   -- Auto Freeze --     Freezes the panes under the table's detected headings.
    ///   -- Hide Print Lines -- turns OFF the page-break dotted lines on the sheets
    ///      that show them.
    ///
    /// Setting FreezePanes / Split moves the scroll position, so the undo scrolls the
    /// window home before putting a split back.
    /// </summary>
    static class ViewCleanup
    {
        /// <summary>A sheet's pane situation before we touched it.</summary>
        sealed class PaneState
        {
            public bool Frozen;
            public int SplitRow;
            public int SplitCol;
            public string Sheet = "";
        }

        sealed class UnfreezeEdit : IAction, IRestoresView
        {
            readonly Excel.Workbook _wb;
            readonly List<PaneState> _before;

            internal UnfreezeEdit(Excel.Workbook wb, List<PaneState> before)
            {
                _wb = wb;
                _before = before;
                Where = ActionScope.NameOf(wb, "workbook");
            }

            public string Label => "Unfreeze Panes";
            public string Where { get; }
            public bool OnSheet(string wbName, string wsName) => false;
            public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

            public ActionResult Undo(Excel.Application app, out string note)
            {
                var done = 0;
                // Only sheets recorded before the change are revisited. First always finds a match
                // here because the filter requires one. If two sheets share a name, only the first
                // record is used.
                SheetVisit.Each(app, _wb, ws => _before.Any(s => s.Sheet == ws.Name), (ws, win) =>
                {
                    var was = _before.First(s => s.Sheet == ws.Name);
                    // Setting SplitRow and SplitColumn counts from the scroll position, so the
                    // window scrolls home first so the split lands on the recorded rows and
                    // columns.
                    try { win.ScrollRow = 1; win.ScrollColumn = 1; }
                    catch (Exception x) { Log.Warn($"Auto Freeze undo: '{ws.Name}' would not scroll home, so its old split may land off by the scroll ({x.Message})"); }
                    win.SplitRow = was.SplitRow;
                    win.SplitColumn = was.SplitCol;
                    // Freezing is applied last so that it locks the split just set.
                    if (was.Frozen) win.FreezePanes = true;
                    done++;
                });
                note = $"{done} sheet(s) re-frozen or re-split";
                return done > 0 ? ActionResult.Done : ActionResult.Skip;
            }

            public ActionResult Redo(Excel.Application app, out string note)
            {
                var done = 0;
                SheetVisit.Each(app, _wb, ws => _before.Any(s => s.Sheet == ws.Name), (ws, win) =>
                {
                    // Freeze is cleared before split, the same order Unfreeze uses.
                    win.FreezePanes = false;
                    win.Split = false;
                    done++;
                });
                note = $"{done} sheet(s)";
                return done > 0 ? ActionResult.Done : ActionResult.Skip;
            }
        }

        sealed class FreezeEdit : IAction, IRestoresView
        {
            readonly Excel.Workbook _wb;
            readonly string _sheet;
            readonly PaneState _before, _after;
            readonly string _caption;

            internal FreezeEdit(Excel.Workbook wb, string sheet, PaneState before,
                                PaneState after, string caption)
            {
                _wb = wb; _sheet = sheet; _before = before; _after = after; _caption = caption;
                Where = ActionScope.NameOf(wb, "workbook") + " / " + sheet;
            }

            public string Label => "Auto Freeze";
            public string Where { get; }
            public bool OnSheet(string wbName, string wsName) => false;

            public bool Resolve(out string why)
            {
                try { _ = ((Excel.Worksheet)_wb.Worksheets[_sheet]).Name; why = ""; return true; }
                catch { why = $"the sheet '{_sheet}' is gone"; return false; }
            }

            public ActionResult Undo(Excel.Application app, out string note) => Apply(app, _before, out note);
            public ActionResult Redo(Excel.Application app, out string note) => Apply(app, _after, out note);

            /// The window the pane was set in when the workbook has several, else the
            /// sheet's windows as visited.
            ActionResult Apply(Excel.Application app, PaneState st, out string note)
            {
                Excel.Window target = null;
                try
                {
                    // With several windows open on the workbook, the window is matched by its
                    // caption and active sheet. Otherwise SheetVisit reaches the sheet instead.
                    if (_wb.Windows.Count > 1)
                        foreach (Excel.Window w in _wb.Windows)
                        {
                            if (w.Caption is string c && c == _caption
                                && w.ActiveSheet is Excel.Worksheet ws && ws.Name == _sheet)
                            { target = w; break; }
                        }
                }
                catch { target = null; }

                if (target != null)
                {
                    try
                    {
                        // If setting the panes fails partway, the window may be left with its
                        // panes cleared.
                        using (new ExcelQuiet(app, true, false, false, false, "Auto Freeze", false)) SetPanes(target, st);
                        note = $"'{_sheet}' panes put back";
                        return ActionResult.Done;
                    }
                    catch (Exception x)
                    {
                        Log.Error($"Auto Freeze undo: the window '{_caption}' would not take the panes", x);
                        note = $"Excel would not set the panes in '{_caption}' ({x.GetType().Name}); set them with View > Freeze Panes";
                        return ActionResult.Failed;
                    }
                }

                // Every window SheetVisit reaches for the sheet gets the same state. The count
                // says how many were set.
                var n = SheetVisit.Each(app, _wb, ws => ws.Name == _sheet, (_, win) => SetPanes(win, st));
                note = n > 0 ? $"'{_sheet}' panes put back" : $"'{_sheet}' could not be reached";
                return n > 0 ? ActionResult.Done : ActionResult.Skip;
            }
        }

        /// <summary>
        /// Turns the print page-break lines off on a set of sheets. Undo turns them
        /// back ON (the prior state, recorded), redo turns them off again.
        /// </summary>
        sealed class PrintLinesEdit : IAction
        {
            readonly Excel.Workbook _wb;
            readonly List<string> _sheets;

            internal PrintLinesEdit(Excel.Workbook wb, List<string> sheets)
            {
                _wb = wb;
                _sheets = sheets;
                Where = ActionScope.NameOf(wb, "workbook");
            }

            public string Label => "Hide Print Lines";
            public string Where { get; }
            public bool OnSheet(string wbName, string wsName) => false;
            public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

            public ActionResult Undo(Excel.Application app, out string note) => Set(true, out note);
            public ActionResult Redo(Excel.Application app, out string note) => Set(false, out note);

            ActionResult Set(bool on, out string note)
            {
                var done = 0;
                foreach (var name in _sheets)
                {
                    try
                    {
                        ((Excel.Worksheet)_wb.Worksheets[name]).DisplayPageBreaks = on;
                        done++;
                    }
                    catch (Exception x)
                    {
                        Log.Error($"Print lines on '{name}' could not be set", x);
                    }
                }
                note = $"{done} sheet(s)";
                return done > 0 ? ActionResult.Done : ActionResult.Skip;
            }
        }

        /// <summary>Upper bounds on the rows and columns the heading detection reads, a
        /// circuit breaker against a used range that runs for the whole sheet.</summary>
        const int MaxSideRows = 2000;
        const int MaxTopCols = 300;

        /// <summary>
        /// Freezes the panes under the table's column headings and beside its row labels.
        /// The headings are read from the first six rows of the used range and the labels
        /// from the first three columns. A freeze that would take more than 80% of the
        /// window's height or width is refused, and the change is recorded so that
        /// Ctrl+Z puts the old panes back.
        /// </summary>
        internal static void AutoFreeze()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: Auto Freeze - no worksheet is active"); return; }
            if (!(app.ActiveSheet is Excel.Worksheet ws)) { StatusBarSafe.SetAndLog(app, "cymelor: Auto Freeze - no worksheet is active"); return; }

            var win = app.ActiveWindow;
            var sheet = ws.Name;
            var caption = "";
            try { caption = win.Caption as string ?? ""; } catch { }

            int rows = 0, cols = 0;
            try
            {
                var used = ws.UsedRange;

                // The heading band is the first six rows; the label band the first three
                // columns. A used range no wider than the label band reads its heading
                // band from column A.
                var w = 6;
                var fc = 3;
                // Rows past the heading band are capped at MaxSideRows and columns past the label
                // band at MaxTopCols. For example, a used range spanning A1:Z50000 reads rows up
                // to 2006 and columns up to 26.
                var rowHi = Math.Min(used.Row + used.Rows.Count - 1, w + MaxSideRows);
                var colHi = Math.Min(used.Column + used.Columns.Count - 1, fc + MaxTopCols);
                // When the used range ends inside columns A-C, there is no column to the right of
                // the label band, so the heading band starts at column A and the label columns are
                // chosen from the data instead.
                var bandFirstCol = colHi <= fc;
                var bandColLo = bandFirstCol ? 1 : fc + 1;

                // The heading band is read with typed Value, not Value2, so that dates and
                // currency come back as their own types. Math.Max keeps the range at least one
                // column wide when colHi falls below bandColLo.
                var top = Block(ws, 1, bandColLo, w, Math.Max(bandColLo, colHi), value: true);
                // The side block is read only when the range reaches past row 6. When it is null,
                // every label and number test under the band returns false.
                var side = rowHi > w ? Block(ws, w + 1, 1, rowHi, fc) : null;

                // These are the sheet rows under the heading band, up to rowHi. For example, with
                // rowHi 20 they are rows 7-20. The list is empty when nothing lies under the band.
                var tableRows = rowHi > w ? Enumerable.Range(w + 1, rowHi - w).ToArray() : Array.Empty<int>();

                // A number in the label band under the heading band.
                bool SideNumber(int r, int c) => side != null && side[r - w - 1, c - 1] is double;

                int[] bandCols, profileCols;
                if (!bandFirstCol)
                {
                    bandCols = Enumerable.Range(fc + 1, colHi - fc).ToArray();
                    profileCols = Enumerable.Range(1, fc).ToArray();
                }
                else
                {
                    // In a narrow table, the first column holding a number under the band marks
                    // where the data starts. The columns to its left become the label columns. If
                    // no such column exists, first is 0 and the whole width is treated as heading
                    // columns with no labels.
                    var first = Enumerable.Range(1, colHi).FirstOrDefault(c => tableRows.Any(r => SideNumber(r, c)));
                    // Starting at column first and running through colHi, inclusive. For example,
                    // first 2 and colHi 3 gives columns 2-3.
                    bandCols = Enumerable.Range(first > 0 ? first : 1, colHi - (first > 0 ? first : 1) + 1).ToArray();
                    profileCols = first > 1 ? Enumerable.Range(1, first - 1).ToArray() : Array.Empty<int>();
                }

                // Subtracting bandColLo maps the sheet column onto the top block, which begins at
                // bandColLo rather than at column A.
                bool HeadingCell(int r, int c) => NonBlank(top[r - 1, c - bandColLo]);
                bool Label(int r, int c) => side != null && side[r - w - 1, c - 1] is string ls && ls.Trim().Length > 0;
                bool Number(int r, int c)
                {
                    var tv = top[r - 1, c - bandColLo];
                    if (tv is string ts) return ts.Trim().Length > 0;
                    // A year-like number counts as heading text even though it is numeric.
                    if (tv is double yv && HeadingBands.IsYear(yv)) return true;
                    if (tv is null || tv is bool) return false;
                    // Other numbers fall back to the cell's displayed text, costing one COM call
                    // per cell. This is done only for values that are neither text, a year, blank
                    // nor boolean.
                    var v = (Excel.Range)ws.Cells[r, c];
                    return v.Text is string s && HeadingBands.HeadingNumberText(s);
                }

                var headRuns = HeadingBands.Headings(Enumerable.Range(1, w), bandCols, HeadingCell, Number);
                var labelRuns = HeadingBands.Labels(profileCols, tableRows, Label);
                // The deepest heading run sets the frozen row count. Zero means no heading rows
                // were found.
                rows = headRuns.Length > 0 ? headRuns.Max() : 0;
                cols = labelRuns.Length > 0 ? labelRuns.Max() : 0;
            }
            catch (Exception x)
            {
                Log.Error("Auto Freeze could not read the sheet", x);
                StatusBarSafe.SetAndLog(app, $"cymelor: Auto Freeze - Excel would not give the sheet's cells just now ({x.GetType().Name}); nothing frozen");
                return;
            }

            if (rows == 0 && cols == 0)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: Auto Freeze - no headings found on '{sheet}' (it looks for something in rows 1-6 above the table, or text in columns A-C beside it); nothing frozen");
                return;
            }

            // The cell under the headings: the TopLeftCell of "freeze everything above and
            // left of here".
            var freeze = (Row: rows + 1, Col: cols + 1);

            // Measured against the window BEFORE the freeze, at the window's zoom: a
            // heading taller or wider than 80% of the usable window is refused.
            var aboveTooTall = false;
            try
            {
                // Zoom is a percentage, so 100 gives a factor of 1. Height and Width are in
                // points, and here they are scaled by zoom to match the usable window size.
                var z = Convert.ToDouble(win.Zoom, System.Globalization.CultureInfo.InvariantCulture) / 100.0;
                var heightPx = rows > 0 ? Convert.ToDouble(((Excel.Range)ws.Rows[$"1:{rows}", Type.Missing]).Height, System.Globalization.CultureInfo.InvariantCulture) * z : 0.0;
                var widthPx = cols > 0 ? Convert.ToDouble(ws.Range[ws.Cells[1, 1], ws.Cells[1, cols]].EntireColumn.Width, System.Globalization.CultureInfo.InvariantCulture) * z : 0.0;
                var usableH = win.UsableHeight;
                var usableW = win.UsableWidth;
                // A usable size of 0 or less skips that axis, so an unmeasurable window never
                // blocks the freeze.
                aboveTooTall = (usableH > 0 && heightPx > 0.8 * usableH) || (usableW > 0 && widthPx > 0.8 * usableW);
            }
            catch (Exception x)
            {
                // If measuring fails, the freeze goes ahead rather than being blocked.
                Log.Info($"Auto Freeze: could not measure the window ({x.GetType().Name}) - freezing anyway");
            }
            if (aboveTooTall)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: Auto Freeze - the headings are at {CellGeometry.A1(freeze.Row, freeze.Col)}, and freezing there would fill the window; nothing frozen");
                return;
            }

            var before = new PaneState { Sheet = sheet };
            var paneProblem = false;
            // If FreezePanes cannot be read, the old state is unknown. It is still recorded as not
            // frozen, and the undo notes that it is not covered.
            try { before.Frozen = win.FreezePanes; } catch { paneProblem = true; }
            var wasSplit = false;
            try { wasSplit = win.Split; } catch { }
            // Split rows and columns are read only when something is set. Otherwise they stay 0,
            // which SetPanes treats as no panes at all.
            if (before.Frozen || wasSplit)
            {
                try { before.SplitRow = win.SplitRow; } catch { paneProblem = true; }
                try { before.SplitCol = win.SplitColumn; } catch { paneProblem = true; }
            }

            var after = new PaneState { Sheet = sheet, Frozen = true, SplitRow = freeze.Row - 1, SplitCol = freeze.Col - 1 };

            // Re-freezing at the same cell would journal an edit that does nothing, so it returns
            // without opening a transaction.
            if (before.Frozen && before.SplitRow == after.SplitRow && before.SplitCol == after.SplitCol)
            {
                StatusBarSafe.SetAndLog(app, $"cymelor: Auto Freeze - '{sheet}' is already frozen at {CellGeometry.A1(freeze.Row, freeze.Col)}, under its headings");
                return;
            }

            var sr = 1;
            var sc = 1;
            // The scroll position is saved before SetPanes scrolls home, so it can be put back
            // afterwards.
            try { sr = win.ScrollRow; sc = win.ScrollColumn; } catch { }

            using (var tx = ActionHistory.Begin(app, "Auto Freeze"))
            {
                if (paneProblem) tx.NotCovered($"the panes '{sheet}' had (they could not be read)");
                tx.Attempting();
                try
                {
                    SetPanes(win, after);
                }
                catch (Exception x)
                {
                    Log.Error("Auto Freeze could not set the panes", x);
                    var restored = false;
                    // On failure, the old panes are put back in place. The edit is journaled only
                    // when that restore also fails, so Ctrl+Z can try again.
                    try { SetPanes(win, before); restored = true; } catch { }
                    try { win.ScrollRow = sr; win.ScrollColumn = sc; } catch { }
                    if (!restored) tx.Journal(new FreezeEdit(wb, sheet, before, after, caption));
                    StatusBarSafe.SetAndLog(app, restored
                        ? $"cymelor: Auto Freeze - Excel refused the freeze ({x.GetType().Name}); the old panes are as they were"
                        : $"cymelor: Auto Freeze - Excel refused the freeze part-way ({x.GetType().Name}) and the old panes could not be put back · Ctrl+Z tries again");
                    return;
                }

                // The old scroll position is restored only where it lies beyond the
                // frozen rows and columns.
                try
                {
                    // A scroll position inside the frozen area would hide data behind the frozen
                    // panes, so the scroll is left at home there.
                    if (sr > freeze.Row) win.ScrollRow = sr;
                    if (sc > freeze.Col) win.ScrollColumn = sc;
                }
                catch { /* the panes are fine; the scroll is best-effort */ }

                tx.Journal(new FreezeEdit(wb, sheet, before, after, caption));
                var result = $"{(rows > 0 ? $"rows 1-{rows}" : "no rows")} and {(cols > 0 ? $"columns A-{CellGeometry.ColLetters(cols)}" : "no columns")}";
                StatusBarSafe.SetAndLog(app, $"cymelor: Auto Freeze - '{sheet}' frozen at {CellGeometry.A1(freeze.Row, freeze.Col)}: {result} stay on screen (headings inferred, as Peek finds them) · Ctrl+Z puts the old panes back");
            }
        }

        /// <summary>
        /// Removes frozen and split panes in every window of every sheet of the active
        /// workbook, recording what each had so that Ctrl+Z puts them back. The status
        /// bar says how many hidden sheets were not checked and how many sheets could not
        /// be visited.
        /// </summary>
        internal static void Unfreeze()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }

            var before = new List<PaneState>();
            int visited = 0;
            using (var tx = ActionHistory.Begin(app, "Unfreeze Panes"))
            {
                // Each sheet is recorded before its panes are cleared, so a failure while clearing
                // still leaves an undo entry for the sheets already handled.
                SheetVisit.Each(app, wb, _ => true, (ws, win) =>
                {
                    visited++;
                    var frozen = false;
                    var split = false;
                    try { frozen = win.FreezePanes; } catch { }
                    try { split = win.Split; } catch { }
                    // Sheets with no panes are skipped, so undo and redo touch only sheets that
                    // actually had panes.
                    if (!frozen && !split) return;

                    var sr = 0;
                    var sc = 0;
                    try { sr = win.SplitRow; } catch { }
                    try { sc = win.SplitColumn; } catch { }
                    before.Add(new PaneState { Sheet = ws.Name, Frozen = frozen, SplitRow = sr, SplitCol = sc });
                    tx.Attempting();

                    win.FreezePanes = false;
                    win.Split = false;
                });

                int hidden = 0;
                int notVisited = 0;
                try
                {
                    // The first count includes hidden sheets and the second does not. The
                    // difference is reported as unchecked, and any model sheets the visit never
                    // reached are reported as not visited.
                    int all = ModelSheets.Of(wb, false).Count;
                    int model = ModelSheets.Of(wb, true).Count;
                    hidden = all - model;
                    notVisited = Math.Max(0, model - visited);
                }
                catch (Exception x) { Log.Info($"Unfreeze Panes: the sheets could not be counted ({x.Message})"); }
                var reason = (hidden > 0 ? $" · {hidden} hidden sheet(s) not checked" : "")
                           + (notVisited > 0 ? $" · {notVisited} sheet(s) could not be visited" : "");

                if (before.Count == 0)
                {
                    // The message claims the whole workbook only when every sheet was both visible
                    // and visited.
                    StatusBarSafe.SetAndLog(app, "cymelor: no frozen or split panes " + (hidden + notVisited == 0
                        ? "anywhere in the workbook"
                        : "on the sheets checked") + reason);
                    return;
                }

                tx.Journal(new UnfreezeEdit(wb, before));
                StatusBarSafe.SetAndLog(app, $"cymelor: freezes and splits removed on {before.Count} sheet(s){reason} · Ctrl+Z puts them back");
            }
        }

        /// <summary>
        /// A block of the sheet as a value grid, read in one Range call and indexed
        /// block-relative from zero. A single-cell range reads back as a scalar.
        /// value = true reads the typed Value rather than Value2.</summary>
        static object[,] Block(Excel.Worksheet ws, int r1, int c1, int r2, int c2, bool value = false)
        {
            // Value2 on a multi-cell range comes back 1-based, which is why the copy below shifts
            // each index by 1.
            var rng = ws.Range[ws.Cells[r1, c1], ws.Cells[r2, c2]];
            var raw = value ? rng.get_Value(System.Type.Missing) : rng.Value2;
            var g = new object[r2 - r1 + 1, c2 - c1 + 1];
            if (raw is object[,] multi)
                for (var r = 0; r < g.GetLength(0); r++)
                    for (var c = 0; c < g.GetLength(1); c++) g[r, c] = multi[r + 1, c + 1];
            else g[0, 0] = raw;
            return g;
        }

        /// <summary>
        /// Whitespace-only strings count as blank, while numbers, booleans and errors count as
        /// present.
        /// </summary>
        static bool NonBlank(object v) => v is not null && (v is not string ss || ss.Trim().Length > 0);

        /// <summary>Puts a pane state onto a window. A window has one set of panes, so
        /// both are cleared first.</summary>
        static void SetPanes(Excel.Window win, PaneState st)
        {
            // Both are cleared, so an existing freeze or split cannot combine with the new one.
            win.FreezePanes = false;
            win.Split = false;
            // An all-zero, unfrozen state means no panes, so clearing them is all that is needed.
            if (!st.Frozen && st.SplitRow == 0 && st.SplitCol == 0) return;
            try { win.ScrollRow = 1; win.ScrollColumn = 1; }
            catch (Exception x) { Log.Warn($"Auto Freeze: the window would not scroll home, so the split may land off by the scroll ({x.Message})"); }
            win.SplitRow = st.SplitRow;
            win.SplitColumn = st.SplitCol;
            if (st.Frozen) win.FreezePanes = true;
        }

        /// <summary>Turns off the page-break lines on every sheet of the active workbook
        /// that shows them, stash sheets excepted.</summary>
        internal static void HidePrintLines()
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }

            var changed = new List<string>();
            using (var tx = ActionHistory.Begin(app, "Hide Print Lines"))
            {
                var refused = new List<string>();
                foreach (Excel.Worksheet ws in ModelSheets.Of(wb, false))
                {
                    // Stash sheets keep their page-break display as it is.
                    if (StashSheets.IsStash(ws)) continue;
                    bool showing;
                    try { showing = ws.DisplayPageBreaks; }
                    catch { continue; }
                    if (showing)
                    {
                        // This is marked before the write, so a partial change is known to the
                        // history.
                        tx.Attempting();
                        try
                        {
                            ws.DisplayPageBreaks = false;
                            changed.Add(ws.Name);
                        }
                        catch (Exception x)
                        {
                            refused.Add(ws.Name);
                            Log.Warn($"Hide Print Lines: Excel refused on '{ws.Name}' ({x.Message})");
                        }
                    }
                }

                if (changed.Count == 0)
                {
                    StatusBarSafe.SetAndLog(app, refused.Count > 0
                        ? $"cymelor: print lines could not be hidden on {string.Join(", ", refused.Take(3).Select(n => $"'{n}'"))}{(refused.Count > 3 ? ", ..." : "")} - Excel refused"
                        : "cymelor: no print lines are showing");
                    return;
                }

                tx.Journal(new PrintLinesEdit(wb, changed));
                StatusBarSafe.SetAndLog(app, $"cymelor: print lines hidden on {changed.Count} sheet(s)"
                    + (refused.Count > 0 ? $" · Excel refused {refused.Count} ({string.Join(", ", refused.Take(3))})" : "")
                    + " · Ctrl+Z shows them again");
            }
        }
    }
}
