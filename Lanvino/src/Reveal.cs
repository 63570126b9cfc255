using System;
using System.Globalization;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class Reveal
    {
        // How many of Reveal's own selection moves are under way.
        internal static int OwnMoves;

        private readonly struct OwnMove : IDisposable
        {
            /// <summary>
            /// Disposing undoes the increment made by OwnSelectionMove, so the count stays balanced
            /// even when the guarded code throws.
            /// </summary>
            void IDisposable.Dispose() { OwnMoves--; }
        }

        /// <summary>
        /// Use only in a using block: the increment happens here, and the returned value's Dispose
        /// undoes it.
        /// </summary>
        private static OwnMove OwnSelectionMove() { OwnMoves++; return default; }

        // Rows and columns of context kept around a target scrolled into view.
        private const int MarginRows = 3;
        private const int MarginCols = 1;

        internal static bool To(Excel.Application app, string sheet, string a1)
        {
            return ToWhy(app, sheet, a1) == null;
        }

        internal static string ToWhy(Excel.Application app, string sheet, string a1)
        {
            // Checked before touching Excel, so that empty input produces a reason and not a COM
            // exception.
            if (null == sheet || 0 == sheet.Length || null == a1 || 0 == a1.Length) return "no place to go to";
            try
            {
                Excel.Worksheet ws = Evaluator.FindSheet(app, sheet);
                if (null == ws) return "sheet '" + sheet + "' is not in the traced workbook";

                Excel.Range target;
                // An address Excel cannot parse throws here; that is reported as a bad address,
                // not as an unreachable sheet.
                try { target = ws.get_Range(a1); }
                catch { return "'" + a1 + "' is not a place on '" + sheet + "'"; }

                return Go(app, target, true);
            }
            catch (Exception e) { return "could not reach '" + sheet + "' (" + e.Message + ")"; }
        }

        internal static bool To(Excel.Application app, string sheet, int row, int col)
        {
            return ToWhy(app, sheet, row, col) == null;
        }

        internal static string ToWhy(Excel.Application app, string sheet, int row, int col)
        {
            // The bounds are Excel's grid size: 1,048,576 rows and 16,384 columns, both 1-based.
            if (null == sheet || 0 == sheet.Length || row < 1 || row > SheetSizes.LastRow || col < 1 || col > SheetSizes.LastCol)
                return "no place to go to";
            try
            {
                Excel.Worksheet ws = Evaluator.FindSheet(app, sheet);
                if (null == ws) return "sheet '" + sheet + "' is not in the traced workbook";

                return Go(app, (Excel.Range)ws.Cells[row, col], true);
            }
            catch (Exception e) { return "could not reach '" + sheet + "' (" + e.Message + ")"; }
        }

        // Move Excel to <target>: activate its workbook and sheet, scroll to
        // it, select it. Writes nothing. ToWhy returns null when the move was
        // made, otherwise the reason it could not be made.
        internal static bool To(Excel.Application app, Excel.Range target)
        {
            return Go(app, target, true) == null;
        }

        internal static string ToWhy(Excel.Application app, Excel.Range target)
        {
            return Go(app, target, true);
        }

        // Put the target in view without changing the selection.
        internal static bool Show(Excel.Application app, Excel.Range target)
        {
            return Go(app, target, false) == null;
        }

        // Show, with the reason when the target could not be shown.
        internal static string ShowWhy(Excel.Application app, Excel.Range target)
        {
            return Go(app, target, false);
        }

        // null on success; otherwise why nothing was moved — a hidden sheet,
        // a target on no worksheet, or Excel throwing.
        //
        // The workbook and the sheet are activated only when they are not the
        // active ones already; the scroll and, when asked, the selection are
        // always asserted.
        private static string Go(Excel.Application app, Excel.Range target, bool select)
        {
            if (null == target) return "no place to go to";
            string sheet = "?";
            try
            {
                // A range on a chart sheet or similar has no Worksheet, so the cast gives null.
                Excel.Worksheet ws = target.Worksheet as Excel.Worksheet;
                if (null == ws) return "the target is on no worksheet";
                sheet = ws.Name;
                // Hidden and very hidden sheets are refused, so a move never changes a sheet's
                // visibility.
                if (Excel.XlSheetVisibility.xlSheetVisible != ws.Visible)
                    return "'" + sheet + "' is "
                        + (Excel.XlSheetVisibility.xlSheetVeryHidden == ws.Visible ? "very hidden" : "hidden")
                        + " — cymelor does not unhide sheets";

                // Everything from here on is counted as Reveal's own move
                // (see Reveal.OwnMoves).
                using (OwnSelectionMove())
                {
                    // Activate the workbook first, and only when it needs it:
                    // everything after this acts on the active window and
                    // sheet.
                    var twb = ws.Parent as Excel.Workbook;
                    // Workbooks are compared by Name, so a workbook that is already active is not
                    // activated again.
                    if (twb != null && app.ActiveWorkbook?.Name != twb.Name)
                    {
                        twb.Activate();
                        // Activating a workbook changes the active window, so the explorer is told
                        // right away.
                        ExplorerWindow.FollowActiveWindow();
                    }

                    Excel.Worksheet active = app.ActiveSheet as Excel.Worksheet;
                    // Sheets are compared by name alone, which is enough because the workbook was
                    // made active just above.
                    if (null == active || active.Name != ws.Name) ws.Activate();
                    ScrollIntoView(app, target);
                    if (select) target.Select();
                    return null;
                }
            }
            catch (Exception e)
            {
                return "Excel would not show '" + sheet + "' (" + e.Message + ")";
            }
        }

        // Is the last visible row (rows) or column of a pane cut off — the
        // far edge of its cell not inside the pane's cells? Undecidable
        // counts as not cut off. Geometry only: no scroll, no selection.
        private static bool LastPart(Excel.Window win, Excel.Pane pane, Excel.Range visible, bool rows)
        {
            // Points→pixel conversion follows the calling thread's DPI
            // awareness; switch it for the probe and always put it back.
            IntPtr save = OverlayGeometry.Native.SetThreadDpiPmV2();
            try
            {
                // The probed cell is the last one along the asked axis, in
                // the middle of the other axis.
                int dRows = visible.Rows.Count, dCols = visible.Columns.Count;
                // For rows the probed cell is the last row, middle column; for columns it is the
                // middle row, last column. Example: 7 visible columns gives column (7+1)/2 = 4.
                double left = Convert.ToDouble(((Excel.Range)visible.Cells[rows ? dRows : (dRows + 1) / 2,
                                                                           rows ? (dCols + 1) / 2 : dCols]).Left, CultureInfo.InvariantCulture);
                double top = Convert.ToDouble(((Excel.Range)visible.Cells[rows ? dRows : (dRows + 1) / 2,
                                                                          rows ? (dCols + 1) / 2 : dCols]).Top, CultureInfo.InvariantCulture);
                double w = Convert.ToDouble(((Excel.Range)visible.Cells[rows ? dRows : (dRows + 1) / 2,
                                                                       rows ? (dCols + 1) / 2 : dCols]).Width, CultureInfo.InvariantCulture);
                double h = Convert.ToDouble(((Excel.Range)visible.Cells[rows ? dRows : (dRows + 1) / 2,
                                                                       rows ? (dCols + 1) / 2 : dCols]).Height, CultureInfo.InvariantCulture);
                // A zero size means a hidden or collapsed cell, which has no edge to probe, so it
                // counts as not cut off.
                if (w <= 0 || h <= 0) return false;
                // The point on the screen at the far edge of that cell.
                int x = rows ? pane.PointsToScreenPixelsX((int)Math.Round(left + w / 2))
                             : pane.PointsToScreenPixelsX((int)Math.Floor(left + w)) - 2;
                int y = rows ? pane.PointsToScreenPixelsY((int)Math.Floor(top + h)) - 2
                             : pane.PointsToScreenPixelsY((int)Math.Round(top + h / 2));
                // Only an explicit false from InsideCells means cut off; a null (undecidable)
                // result does not.
                return OverlayGeometry.InsideCells(win, x, y) == false;
            }
            catch { return false; }
            finally { OverlayGeometry.Native.RestoreThreadDpi(save); }
        }

        // Scroll the pane that should hold <target> so the target is in view,
        // keeping MarginRows/MarginCols of context. Nothing is scrolled when
        // some pane already shows the whole target (or as much of it as fits);
        // a row or column that is only partly shown does not count. Frozen
        // rows and columns are never scrolled.
        private static void ScrollIntoView(Excel.Application app, Excel.Range target)
        {
            Excel.Window win = app.ActiveWindow;
            if (null == win) return;
            int tr = target.Row, tc = target.Column;
            int br = tr + target.Rows.Count - 1, bc = tc + target.Columns.Count - 1;
            Excel.Pane pane = win.ActivePane;
            // With freeze panes on, the last frozen row and column; the pane on
            // the target's side of the split is the one that gets scrolled.
            bool frozen = win.FreezePanes;
            int frozenRow = 0, frozenCol = 0;
            if (frozen)
            {
                Excel.Pane tl = (Excel.Pane)win.Panes[1];
                if (win.SplitRow > 0) frozenRow = tl.ScrollRow + win.SplitRow - 1;
                if (win.SplitColumn > 0) frozenCol = tl.ScrollColumn + win.SplitColumn - 1;
            }
            for (int i = 1; i <= win.Panes.Count; i++)
            {
                var p = (Excel.Pane)win.Panes[i];
                var v = p.VisibleRange;
                // A last row or column that is cut off does not count as shown, so the bottom and
                // right edges step back by one.
                int bottom = v.Row + v.Rows.Count - 1 - (LastPart(win, p, v, true) ? 1 : 0);
                int right = v.Column + v.Columns.Count - 1 - (LastPart(win, p, v, false) ? 1 : 0);
                // The target counts as in view when its top-left is inside and its far edge is
                // fully shown; a target larger than the pane only needs to start inside it.
                if (tr >= v.Row && tc >= v.Column
                    && (br <= bottom || (br - tr + 1 >= v.Rows.Count && tr <= bottom))
                    && (bc <= right || (bc - tc + 1 >= v.Columns.Count && tc <= right)))
                    return;
                // With freeze panes, remember the pane on the same side of the split as the
                // target, row-wise and column-wise; an axis with nothing frozen (0) matches any
                // pane.
                if (frozen && (0 == frozenRow || tr <= frozenRow == v.Row <= frozenRow)
                    && (0 == frozenCol || tc <= frozenCol == v.Column <= frozenCol))
                    pane = p;
            }
            Excel.Range vis = pane.VisibleRange;
            var vr = vis.Row;
            var vc = vis.Column;
            // Found again for the chosen pane, because the loop may have left it as the active
            // pane without checking whether the last row is cut off.
            int bottomRim = vr + vis.Rows.Count - 1 - (LastPart(win, pane, vis, true) ? 1 : 0);
            int rightRim = vc + vis.Columns.Count - 1 - (LastPart(win, pane, vis, false) ? 1 : 0);
            // A target taller or wider than the fully shown part starts at the
            // margin; otherwise the pane moves just far enough to show it.
            int newRow = pane.ScrollRow, newCol = pane.ScrollColumn;
            // Example: with MarginRows 3, a target at row 2 above the view scrolls to row 1,
            // because Math.Max keeps the scroll row at 1 or more.
            if (tr < vr)
                newRow = Math.Max(1, tr - MarginRows);
            else if (br > bottomRim)
                newRow = (br - tr + 1 >= bottomRim - vr + 1)
                    ? Math.Max(1, tr - MarginRows)
                    : pane.ScrollRow + (br - bottomRim) + MarginRows;
            if (tc < vc)
                newCol = Math.Max(1, tc - MarginCols);
            else if (bc > rightRim)
                newCol = (bc - tc + 1 >= rightRim - vc + 1)
                    ? Math.Max(1, tc - MarginCols)
                    : pane.ScrollColumn + (bc - rightRim) + MarginCols;
            // A target inside the frozen rows or columns is already fixed on screen, so that axis
            // is never scrolled.
            bool rowsScroll = tr > frozenRow && newRow != pane.ScrollRow;
            bool colScroll = tc > frozenCol && newCol != pane.ScrollColumn;
            if (!rowsScroll && !colScroll) return;
            // Tell the trace view before and after our own scroll.
            TraceFollow.OnScrolled();
            try
            {
                if (rowsScroll)
                {
                    // A scroll position Excel rejects is ignored, so a failed row scroll does not
                    // stop the column scroll.
                    try { pane.ScrollRow = newRow; }
                    catch { }
                }
                if (colScroll)
                {
                    try { pane.ScrollColumn = newCol; }
                    catch { }
                }
            }
            finally
            {
                TraceFollow.OnScrolled();
            }
        }

        // ------------------------------------------------------------------
        // The user's view as it was — workbook, sheet, window, selection,
        // active cell and every pane's scroll — so that it can be put back
        // after a walk through other places.
        internal sealed class Hold
        {
            readonly Excel.Workbook _wb;
            readonly Excel.Worksheet _ws;
            readonly string _wsName;
            readonly Excel.Range _sel;   // the selection as it was
            readonly Excel.Range _cell;  // the active cell as it was
            readonly string _selAddr;    // …and their addresses, so that what is
            readonly string _cellAddr;   // unchanged is not written back
            readonly int[] _rows;        // every pane's scroll position when taken
            readonly int[] _cols;
            /// <summary>
            /// The window is matched by Hwnd because a workbook can have more than one window on
            /// the same sheet.
            /// </summary>
            readonly int _hwnd;          // the window they were in

            private Hold(Excel.Workbook wb, Excel.Worksheet ws, int hwnd, Excel.Range sel, Excel.Range cell,
                         int[] rows, int[] cols)
            {
                _wb = wb; _ws = ws; _hwnd = hwnd; _wsName = ws.Name;
                _sel = sel; _cell = cell; _selAddr = Addr(sel); _cellAddr = Addr(cell);
                _rows = rows; _cols = cols;
            }

            // Where they are now, or null when there is nothing to hold (no
            // active worksheet in a workbook, or Excel refused the reads).
            internal static Hold Take(Excel.Application app)
            {
                try
                {
                    Excel.Window win = app.ActiveWindow;
                    var ws = win != null ? win.ActiveSheet as Excel.Worksheet : null;
                    if (null == ws) return null;
                    var wb = ws.Parent as Excel.Workbook;
                    if (null == wb) return null;
                    // All panes, not only the active one.
                    int n = win.Panes.Count;
                    var rows = new int[n]; var cols = new int[n];
                    for (int i = 0; i < n; i++)
                    {
                        Excel.Pane pn = win.Panes[i + 1];
                        rows[i] = pn.ScrollRow; cols[i] = pn.ScrollColumn;
                    }
                    Excel.Range sel = null, cell = null;
                    // Selection can be a shape or a chart; the cast then gives null, and that part
                    // is not put back.
                    try { sel = app.Selection as Excel.Range; } catch { }
                    try { cell = app.ActiveCell; } catch { }
                    return new Hold(wb, ws, win.Hwnd, sel, cell, rows, cols);
                }
                catch { return null; }
            }

            // Take it on <ws>: its workbook and the sheet are activated first
            // when they are not the ones showing. Null when the sheet is not
            // visible, or on any failure.
            internal static Hold On(Excel.Application app, Excel.Worksheet ws)
            {
                try
                {
                    if (Excel.XlSheetVisibility.xlSheetVisible != ws.Visible) return null;
                    var act = app.ActiveSheet as Excel.Worksheet;
                    // The same sheet name in another workbook does not count as already showing,
                    // so the workbook name is compared too.
                    if (null == act || act.Name != ws.Name
                        || ((Excel.Workbook)act.Parent).Name != ((Excel.Workbook)ws.Parent).Name)
                    {
                        var wb = ws.Parent as Excel.Workbook;
                        if (null != wb && app.ActiveWorkbook?.Name != wb.Name) wb.Activate();
                        ws.Activate();
                    }
                    return Take(app);
                }
                catch { return null; }
            }

            static string Addr(Excel.Range r)
            {
                try { return null == r ? "" : r.get_Address(false, false, Excel.XlReferenceStyle.xlA1); }
                catch { return ""; }
            }

            // Put back what the walk changed: the original window and sheet
            // when they are not showing, then the selection and the active
            // cell when they differ, then each pane's scroll when it differs.
            // A sheet that is no longer visible is not unhidden. Answers
            // whether anything was written; failures are logged, never thrown.
            internal bool PutBack(Excel.Application app)
            {
                bool wrote = false;
                string wsNow, wbNow;
                bool Here()
                {
                    var w = app.ActiveWindow;
                    if (null == w || w.Hwnd != _hwnd) return false;
                    var s = app.ActiveSheet as Excel.Worksheet;
                    if (null == s || s.Name != wsNow) return false;
                    var b = s.Parent as Excel.Workbook;
                    return null != b && b.Name == wbNow;
                }
                // Names are read once up front; a workbook or sheet that has been closed throws
                // here, and nothing is written.
                try { wsNow = _ws.Name; wbNow = _wb.Name; }
                catch { return false; }
                try
                {
                    if (!Here())
                    {
                        if (Excel.XlSheetVisibility.xlSheetVisible != _ws.Visible) return false;
                        var activeBook = app.ActiveWorkbook;
                        if (null == activeBook || activeBook.Name != wbNow)
                        {
                            _wb.Activate();
                            ExplorerWindow.FollowActiveWindow();
                        }
                        Excel.Window wOrig = null;
                        foreach (Excel.Window cand in _wb.Windows)
                            if (cand.Hwnd == _hwnd) { wOrig = cand; break; }
                        // When the original window has been closed, whatever was already activated
                        // stays in place; only wrote reports it.
                        if (null == wOrig) return wrote;   // the original window is gone
                        wOrig.Activate();
                        _ws.Activate();
                        wrote = true;
                        // The selection and scroll are restored only once the original window and
                        // sheet really are active, so they never land somewhere else.
                        if (!Here()) return wrote;
                    }
                    using (OwnSelectionMove())
                    {
                        // Compared by address so that an unchanged selection is not selected
                        // again; selecting again would reset the active cell inside it.
                        if (null != _sel && Addr(app.Selection as Excel.Range) != _selAddr)
                        {
                            _sel.Select();
                            wrote = true;
                        }
                        // The active cell is restored after the selection, because Select moves
                        // the active cell to the selection's first cell.
                        if (null != _cell && Addr(app.ActiveCell) != _cellAddr)
                        {
                            _cell.Activate();
                            wrote = true;
                        }
                        var win = app.ActiveWindow;
                        // Scroll positions are stored by pane index, so they are applied only when
                        // the pane count is unchanged, for example when no split has been added or
                        // removed.
                        if (null != win && win.Panes.Count == _rows.Length)   // the same panes as when taken
                        {
                            for (int i = 0; i < _rows.Length; i++)
                            {
                                Excel.Pane pn = win.Panes[i + 1];   // Panes is 1-based
                                if (pn.ScrollRow != _rows[i])
                                {
                                    try { pn.ScrollRow = _rows[i]; wrote = true; }
                                    catch { }   // a pane Excel won't move is not a failed put-back
                                }
                                if (pn.ScrollColumn != _cols[i])
                                {
                                    try { pn.ScrollColumn = _cols[i]; wrote = true; }
                                    catch { }
                                }
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error("putting the view back failed (harmless)", e);
                }
                return wrote;
            }

            internal string Where { get { return _wsName + "!" + _cellAddr; } }
        }
    }
}
