/*
 * Records user edits to worksheet cells as before/after pairs so they can be undone later. Each
 * selection change reads the selected cells ahead of time into pre-images and notes the used
 * range's bottom-right corner. When a change event arrives, the handler finds a pre-image covering
 * each changed area, slices out the before-state, reads the after-state and hands the pairs to
 * ActionHistory as one UserEdit. Changes it cannot record are counted by reason, clear the redo
 * branch and are reported per burst on the status bar and in the log. SelfWrite scopes keep the
 * add-in's own writes out of the record, and a read depth hides its own reads from selection
 * handling.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Holds no locks: every handler reads and writes the static fields below directly, and one
    /// pre-image list and one extent baseline serve all books.
    /// </summary>
    internal static class ShadowRecorder
    {
        /// <summary>
        /// Safety ceiling on one edit's cell count. Above the ceiling the change
        /// still happens, but it is counted as a gap instead of being recorded.
        /// </summary>
        internal const long MaxCellsPerEdit = 50_000;

        /// <summary>
        /// A selection larger than this many cells is not read ahead of an edit.
        /// </summary>
        internal const long MaxPreImageCells = 20_000;

        /// <summary>A selection with more areas than this is not read ahead of an edit.</summary>
        internal const int MaxPreImageAreas = 8;

        // Every reason a change went unrecorded, counted apart from one another.
        private static int _gapNoPreImage;    // change arrived with no prior Selection capture
        private static int _gapTooLarge;      // over MaxCellsPerEdit
        private static int _gapStructural;    // Target spans whole rows/columns (shift, insert/delete, Entire Row)
        private static int _gapNotWorksheet;  // event sender is not a worksheet (chart / dialog sheet)
        private static int _gapReadFailed;    // our reads threw around the change
        private static int _gapBlinded;       // Application.EnableEvents was false when a command ran
        private static int _gapShifted;       // insert/delete that shifted cells beyond the reported rectangle

        /// <summary>
        /// The last captured extent and the book key and sheet it belongs to. A null _extWb means
        /// there is no baseline, so OnSheetChangeReads skips the shifted-cells check.
        /// </summary>
        private static string _extWb;
        private static string _extWs;
        private static int _extRow;
        private static int _extCol;
        /// <summary>
        /// Nesting count of open SelfWrite scopes. While it is above zero, change events are
        /// neither recorded nor counted as gaps.
        /// </summary>
        private static int _selfDepth;
        /// <summary>
        /// Above zero while this class runs its own reads, so that OnSelectionChange ignores any
        /// selection event arriving in the meantime.
        /// </summary>
        private static int _readDepth;
        /// <summary>
        /// Set through NoteArmed and cleared by NoteDisarmed and by every change event that is not
        /// a self write. MaybeArm does nothing while it is set.
        /// </summary>
        private static bool _armedByUs;
        /// <summary>
        /// Keeps at most one PreReadAfterBurst pending at a time.
        /// </summary>
        private static bool _preReadQueued;
        /// <summary>
        /// Limits the arming failure in MaybeArm to a single log entry.
        /// </summary>
        private static bool _armFailLogged;

        // The used range's last row and column per sheet. A change that moves it
        // without touching the old or the new edge line has shifted cells outside
        // the rectangle Excel reports, so it takes the structural path.
        private static readonly Dictionary<string, (int Row, int Col)> _extents = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Forget drops every sheet of a book by matching the prefix bookId + "\x01", so it depends
        /// on this format. The dictionary compares keys case-insensitively.
        /// </summary>
        private static string ExtentKey(string wbName, string wsName) => wbName + "\x01" + wsName;

        /// <summary>
        /// Example: a UsedRange starting at B3 with 10 rows and 4 columns gives last row 3+10-1=12
        /// and last column 2+4-1=5. The method stores that pair and also makes it the baseline that
        /// the next change on this sheet is compared against.
        /// </summary>
        private static void CaptureExtent(Worksheet ws, string wbName)
        {
            // Starts empty so that the catch can still call Remove if reading the sheet name
            // throws.
            string key = "";
            try
            {
                key = ExtentKey(wbName, ws.Name);
                // The extent is re-read from UsedRange on every capture, so growth that fired no
                // change event is already in the baseline the next change is compared to.
                Range ur = ws.UsedRange;
                (int Row, int Col) e = (ur.Row + ur.Rows.Count - 1, ur.Column + ur.Columns.Count - 1);
                _extents[key] = e;
                _extRow = e.Row; _extCol = e.Col;
                _extWb = wbName; _extWs = ws.Name;
            }
            catch { _extWs = null; _extWb = null; _extents.Remove(key); }
        }

        private static void DropExtent(string wbName, string wsName) => _extents.Remove(ExtentKey(wbName, wsName));

        /// <summary>
        /// Returns true if any area's row span includes the line. For example, A5:C7 covers rows 5
        /// to 7, so row 7 touches it and row 8 does not.
        /// </summary>
        private static bool TouchesRowLine(Range target, int row)
        {
            foreach (Range area in target.Areas)
                if (area.Row <= row && row <= area.Row + area.Rows.Count - 1) return true;
            return false;
        }

        /// <summary>
        /// This is the column counterpart of TouchesRowLine: B1:D2 covers columns 2 to 4.
        /// </summary>
        private static bool TouchesColLine(Range target, int col)
        {
            foreach (Range area in target.Areas)
                if (area.Column <= col && col <= area.Column + area.Columns.Count - 1) return true;
            return false;
        }

        internal static bool IsSelfWriting => _selfDepth > 0;

        internal static bool IsSelfReading => _readDepth > 0;

        /// <summary>
        /// Runs when the outermost SelfWrite scope closes. The add-in's own writes may have changed
        /// any cells, so every pre-image and extent is discarded. The current selection is then
        /// re-read so the next user edit has a before-state. _selfDepth is already zero at this
        /// point, so OnSelectionChange does not return early.
        /// </summary>
        private static void RePrime()
        {
            _pres.Clear();
            _extents.Clear();
            try
            {
                Application app = (Application)ExcelDnaUtil.Application;
                Worksheet ws = app.ActiveSheet as Worksheet;
                if (ws != null)
                {
                    Range selection = app.Selection as Range;
                    if (selection != null)
                        OnSelectionChange(ws, selection);
                }
            }
            catch { _pres.Clear(); }
        }

        /// <summary>
        /// Use it as using (SelfWrite()) around writes. Each call must be matched by exactly one
        /// Dispose of the returned shared Scope, or later user changes stay unrecorded until depth
        /// returns to zero.
        /// </summary>
        internal static IDisposable SelfWrite()
        {
            _selfDepth++;
            SnapshotBuilder.SettleMemo.Drop("self write");
            return TheScope;
        }

        internal static void NoteArmed() => _armedByUs = true;

        internal static void NoteDisarmed() => _armedByUs = false;

        internal static bool WasArmed => _armedByUs;

        /// <summary>
        /// A sender that is not a worksheet, or a sheet with no parent book, empties the
        /// pre-images. During a self write or self read the handler returns and leaves them as they
        /// are. A failure part-way empties the list, so a partial set is never matched.
        /// </summary>
        internal static void OnSelectionChange(object sh, Range target)
        {
            try
            {
                Worksheet ws = sh as Worksheet;
                if (ws == null)
                {
                    _pres.Clear();
                    return;
                }
                if (IsSelfWriting) return;
                if (IsSelfReading) return;
                Workbook wb = ws.Parent as Workbook;
                if (wb == null)
                {
                    _pres.Clear();
                    return;
                }
                // The handler times itself only when phase logging is on.
                Stopwatch sw = PhaseLog ? Stopwatch.StartNew() : null;
                CapturePre(wb, ws, target);
                if (sw != null)
                {
                    LogText t = new LogText(52, 3);
                    t.AppendLiteral("[phase] recorder selection ");
                    t.AppendFormatted(Addr(target));
                    t.AppendLiteral(" pre-image ");
                    t.AppendFormatted(sw.Elapsed.TotalMilliseconds, "F2");
                    t.AppendLiteral(" ms (");
                    t.AppendFormatted(_pres.Count);
                    t.AppendLiteral(" area(s))");
                    Log.Info(t);
                }
            }
            catch { _pres.Clear(); }
        }

        /// <summary>
        /// finally restores the read depth even if the reads throw, so selection handling never
        /// stays muted.
        /// </summary>
        private static void CapturePre(Workbook wb, Worksheet ws, Range target)
        {
            _readDepth++;
            try
            {
                CapturePreReads(wb, ws, target);
            }
            finally
            {
                _readDepth--;
            }
        }

        /// <summary>
        /// The extent is refreshed first, so the shifted-cells check keeps a baseline even when the
        /// selection is too big to read. A selection over 8 areas or 20,000 cells leaves no
        /// pre-image. For example, A1:Z1000 has 26,000 cells, so a change there becomes a
        /// no-pre-image gap.
        /// </summary>
        private static void CapturePreReads(Workbook wb, Worksheet ws, Range target)
        {
            _pres.Clear();
            CaptureExtent(ws, BookKey(wb));
            try
            {
                int areaCount = target.Areas.Count;
                if (areaCount > MaxPreImageAreas) return;
                long cells;
                try
                {
                    // CountLarge comes back as an object, so it is converted. If conversion fails,
                    // nothing is read.
                    cells = Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture);
                }
                catch { return; }
                if (cells > MaxPreImageCells) return;
                // COM collections are indexed from 1.
                for (int i = 1; i <= areaCount; i++)
                {
                    Range area = target.Areas[i];
                    _pres.Add(new PreImage(BookKey(wb), ws.Name, area.Row, area.Column, area.Rows.Count, area.Columns.Count, TypedCells.Read(area)));
                }
            }
            catch (ExcelRepeat.Withheld)
            {
                // When TypedCells.Read withholds the selection, the method falls back to a
                // one-cell pre-image of the active cell, taken only if that cell is on the same
                // sheet. That way a single-cell edit there can still be recorded.
                _pres.Clear();
                try
                {
                    Range cell = ((Application)ExcelDnaUtil.Application).ActiveCell;
                    if (cell != null && cell.Worksheet.Name == ws.Name)
                        _pres.Add(new PreImage(BookKey(wb), ws.Name, cell.Row, cell.Column, 1, 1, TypedCells.Read(cell)));
                }
                catch { _pres.Clear(); }
            }
            catch { _pres.Clear(); }
        }

        /// <summary>
        /// The sheet's stored extent is dropped, and the re-read through OnSelectionChange stores a
        /// fresh one, unless a self write or self read is in progress.
        /// </summary>
        internal static void OnSheetActivate(object sh)
        {
            try
            {
                Worksheet ws = sh as Worksheet;
                if (ws == null)
                {
                    _pres.Clear();
                    return;
                }
                Workbook wb = ws.Parent as Workbook;
                if (wb != null)
                    DropExtent(BookKey(wb), ws.Name);
                Range selection = ((Application)ExcelDnaUtil.Application).Selection as Range;
                if (selection != null)
                    OnSelectionChange(ws, selection);
                else
                    _pres.Clear();
            }
            catch { _pres.Clear(); }
        }

        /// <summary>
        /// Returns true only when the change was recorded or matched by TryDetectNativeMove. The
        /// read depth covers the whole handling.
        /// </summary>
        internal static bool OnSheetChange(object sh, Range target)
        {
            _readDepth++;
            try
            {
                return OnSheetChangeReads(sh, target);
            }
            finally
            {
                _readDepth--;
            }
        }

        private static bool OnSheetChangeReads(object sh, Range target)
        {
            try
            {
                if (IsSelfWriting) return false;
                // Any user change clears the flag, so MaybeArm may arm again afterwards.
                _armedByUs = false;
                Worksheet ws = sh as Worksheet;
                if (ws == null)
                {
                    _gapNotWorksheet++;
                    NameGap("a change on a chart or dialog sheet");
                    return false;
                }
                Workbook wb = ws.Parent as Workbook;
                if (wb == null) return false;

                // The shifted-cells check runs only when the baseline belongs to this same book
                // and sheet. Otherwise the change goes straight to recording.
                if (_extWb != null
                    && string.Equals(_extWb, BookKey(wb), StringComparison.Ordinal)
                    && string.Equals(_extWs, ws.Name, StringComparison.OrdinalIgnoreCase))
                {
                    int lastRow = _extRow;
                    int lastCol = _extCol;
                    // If UsedRange cannot be read, the last row and column keep their baseline
                    // values, so no movement is seen.
                    try
                    {
                        Range used = ws.UsedRange;
                        lastRow = used.Row + used.Rows.Count - 1;
                        lastCol = used.Column + used.Columns.Count - 1;
                    }
                    catch { }
                    bool rowMoved = lastRow != _extRow;
                    bool colMoved = lastCol != _extCol;
                    if (rowMoved | colMoved)
                    {
                        bool onEdge = true;
                        if (rowMoved && !TouchesRowLine(target, _extRow) && !TouchesRowLine(target, lastRow)) onEdge = false;
                        if (colMoved && !TouchesColLine(target, _extCol) && !TouchesColLine(target, lastCol)) onEdge = false;
                        if (!onEdge)
                        {
                            // A pending structural hint is consumed and turned into a rebase of
                            // the history instead of a gap. The pre-images and baseline are still
                            // dropped, and NameGap is not called on this path.
                            var hint = ActionHistory.TakeStructuralHint(wb.Name, ws.Name);
                            if (hint.HasValue)
                            {
                                var h = hint.Value;
                                ActionHistory.NoteStructuralRebase(wb.Name, ws.Name, h.Item1, h.Item2, h.Item3, h.Item4);
                                _pres.Clear();
                                _extWb = null;
                                DropExtent(BookKey(wb), ws.Name);
                                return false;
                            }
                            // The topmost row and leftmost column across all areas mark where the
                            // structural change is noted.
                            int topRow = int.MaxValue;
                            int leftCol = int.MaxValue;
                            foreach (Range area in target.Areas)
                            {
                                topRow = Math.Min(topRow, area.Row);
                                leftCol = Math.Min(leftCol, area.Column);
                            }
                            _gapShifted++;
                            if (rowMoved) ActionHistory.NoteStructuralChange(wb.Name, ws.Name, true, topRow);
                            if (colMoved) ActionHistory.NoteStructuralChange(wb.Name, ws.Name, false, leftCol);
                            _pres.Clear();
                            _extWb = null;
                            DropExtent(BookKey(wb), ws.Name);
                            NameGap("a change that shifted cells beyond the rectangle Excel reported (a partial insert or delete)");
                            return false;
                        }
                        // An edge change is ordinary growth or shrinkage, so the baseline simply
                        // moves to the new edge.
                        _extRow = lastRow;
                        _extCol = lastCol;
                        _extents[ExtentKey(BookKey(wb), ws.Name)] = (lastRow, lastCol);
                    }
                }

                // A change that matches the top shadowed edit is accounted for by retiring or
                // unretiring that edit, and nothing new is recorded.
                if (TryDetectNativeMove(wb, ws, target)) return true;

                // changes holds (address, before, after) for each area. nextPres holds the
                // after-states that will become the pre-images for the next edit.
                List<(string, TypedCells, TypedCells)> changes = new List<(string, TypedCells, TypedCells)>();
                List<PreImage> nextPres = new List<PreImage>();
                long cells = 0;
                foreach (Range area in target.Areas)
                {
                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;
                    // An area as tall as the sheet spans whole columns, and one as wide spans
                    // whole rows. Example: editing all of row 5 gives cols equal to the sheet
                    // width, so wholeRows is true and at is 5.
                    if (rows >= ws.Rows.Count || cols >= ws.Columns.Count)
                    {
                        bool wholeRows = cols >= ws.Columns.Count;
                        int at = wholeRows ? area.Row : area.Column;
                        var hint = ActionHistory.TakeStructuralHint(wb.Name, ws.Name);
                        if (hint.HasValue)
                        {
                            var h = hint.Value;
                            ActionHistory.NoteStructuralRebase(wb.Name, ws.Name, h.Item1, h.Item2, h.Item3, h.Item4);
                            _pres.Clear();
                            _extWb = null;
                            DropExtent(BookKey(wb), ws.Name);
                            return false;
                        }
                        _gapStructural++;
                        ActionHistory.NoteStructuralChange(wb.Name, ws.Name, wholeRows, at);
                        _pres.Clear();
                        _extWb = null;
                        DropExtent(BookKey(wb), ws.Name);
                        NameGap("a structural row/column change (insert, delete, or a whole-row/column edit)");
                        return false;
                    }
                    // The total runs across areas and is multiplied as a long so the product
                    // cannot overflow an int. Example: 200x200 and then 150x100 reach 40,000 and
                    // then 55,000, which stops at the second area.
                    cells += (long)rows * cols;
                    // Every early return discards the areas collected so far, so the whole change
                    // becomes one gap.
                    if (cells > MaxCellsPerEdit)
                    {
                        _gapTooLarge++;
                        NameGap(string.Format("a change larger than {0:N0} cells", MaxCellsPerEdit));
                        PreAfterGap();
                        return false;
                    }
                    // The pre-image must contain the entire area; a partial overlap does not
                    // count.
                    PreImage pre = FindCovering(BookKey(wb), ws.Name, area.Row, area.Column, rows, cols);
                    if (pre == null)
                    {
                        _gapNoPreImage++;
                        NameGap("a change at " + Addr(area) + " cymelor had not seen before it happened");
                        PreAfterGap();
                        return false;
                    }
                    TypedCells before = Slice(pre, area.Row, area.Column, rows, cols);
                    if (before == null)
                    {
                        _gapReadFailed++;
                        NameGap("a change at " + Addr(area) + " whose previous state could not be sliced");
                        PreAfterGap();
                        return false;
                    }
                    TypedCells after;
                    try
                    {
                        after = TypedCells.Read(area);
                    }
                    catch
                    {
                        _gapReadFailed++;
                        NameGap("a change at " + Addr(area) + " whose new state could not be read");
                        PreAfterGap();
                        return false;
                    }
                    changes.Add((Addr(area), before, after));
                    nextPres.Add(new PreImage(BookKey(wb), ws.Name, area.Row, area.Column, rows, cols, after));
                }
                // The list is empty only when the target has no areas.
                if (changes.Count == 0) return false;

                ActionHistory.Record(UserEdit.Make(wb, ws, changes));
                LogText t = new LogText(31, 3);
                t.AppendLiteral("Shadow recorded ");
                t.AppendFormatted(changes.Count);
                t.AppendLiteral(" area(s) on ");
                t.AppendFormatted(ws.Name);
                t.AppendLiteral(" — ");
                t.AppendFormatted(Coverage());
                Log.Info(t);
                // The after-states replace the pre-images, so consecutive edits without a
                // selection move are still recorded. They are kept only within the same area and
                // cell limits used for selection reads.
                _pres.Clear();
                CaptureExtent(ws, BookKey(wb));
                if (nextPres.Count <= MaxPreImageAreas && cells <= MaxPreImageCells)
                    _pres.AddRange(nextPres);
                if (PhaseLog)
                {
                    t = new LogText(72, 3);
                    t.AppendLiteral("[phase] recorder change ");
                    t.AppendFormatted(Addr(target));
                    t.AppendLiteral(" pre-image from after-state (");
                    t.AppendFormatted(nextPres.Count);
                    t.AppendLiteral(" area(s), ");
                    t.AppendFormatted(cells);
                    t.AppendLiteral(" cell(s))");
                    Log.Info(t);
                }
                return true;
            }
            catch (Exception ex)
            {
                // An unexpected exception counts as a read failure. It is only logged, not passed
                // to NameGap, so nothing is shown on the status bar, but redo is still cleared and
                // a re-read is scheduled.
                _gapReadFailed++;
                Log.Error("Shadow recorder failed on a change — that change is NOT undoable by Lanvino", ex);
                try
                {
                    ActionHistory.InvalidateRedo();
                }
                catch (Exception redoEx)
                {
                    Log.Error("Shadow recorder: the redo branch could not be cleared after a missed change", redoEx);
                }
                PreAfterGap();
                return false;
            }
        }

        /// <summary>
        /// Pre-images are cleared so stale before-states are never matched after a missed change.
        /// One re-read of the selection is then queued to run as a macro. If queueing fails, the
        /// flag is reset so a later gap can try again.
        /// </summary>
        private static void PreAfterGap()
        {
            _pres.Clear();
            if (_preReadQueued) return;
            _preReadQueued = true;
            try { ExcelAsyncUtil.QueueAsMacro(PreReadAfterBurst); }
            catch (Exception ex)
            {
                _preReadQueued = false;
                LogText t = new LogText(116, 1);
                t.AppendLiteral("Shadow recorder: the pre-image re-read after a gap could not be queued (");
                t.AppendFormatted(ex.GetType().Name);
                t.AppendLiteral("); it stays unread until the selection moves");
                Log.Info(t);
            }
        }

        private static void PreReadAfterBurst()
        {
            _preReadQueued = false;
            // The re-read is skipped during a self write, or if a selection change has already
            // captured pre-images.
            if (IsSelfWriting || _pres.Count > 0) return;
            try
            {
                Application app = (Application)ExcelDnaUtil.Application;
                Worksheet ws = app.ActiveSheet as Worksheet;
                if (ws != null)
                {
                    Workbook wb = ws.Parent as Workbook;
                    if (wb != null)
                    {
                        Range selection = app.Selection as Range;
                        if (selection != null)
                            CapturePre(wb, ws, selection);
                    }
                }
            }
            catch { _pres.Clear(); }
        }

        /// <summary>
        /// Applies the same size limits as the normal path and leaves whole-row or whole-column
        /// areas to it. Cell values are read only after the addresses equal those of the top edit
        /// (PeekShadowedEdit(false)) or the retired one (true). ActionHistory then retires or
        /// unretires the edit if the contents match. Any exception returns false so that normal
        /// recording proceeds.
        /// </summary>
        private static bool TryDetectNativeMove(Workbook wb, Worksheet ws, Range target)
        {
            try
            {
                if (target.Areas.Count > MaxPreImageAreas) return false;
                List<string> addrs = new List<string>();
                long cells = 0;
                foreach (Range area in target.Areas)
                {
                    int rows = area.Rows.Count;
                    int cols = area.Columns.Count;
                    if (rows >= ws.Rows.Count || cols >= ws.Columns.Count) return false;
                    cells += (long)rows * cols;
                    if (cells > MaxCellsPerEdit) return false;
                    addrs.Add(Addr(area));
                }
                UserEdit top = ActionHistory.PeekShadowedEdit(false);
                bool matchesTop = top != null && top.AddrsMatch(wb, ws, addrs);
                UserEdit retired = ActionHistory.PeekShadowedEdit(true);
                bool matchesRetired = retired != null && retired.AddrsMatch(wb, ws, addrs);
                if (!matchesTop && !matchesRetired) return false;

                List<(string, TypedCells)> incoming = new List<(string, TypedCells)>();
                foreach (Range area in target.Areas)
                    incoming.Add((Addr(area), TypedCells.Read(area)));

                if (matchesTop && ActionHistory.TryRetireTopUserEdit(x => x.MatchesNativeMove(wb, ws, incoming, false)))
                {
                    // After a match the target's current contents become the pre-image for the
                    // next edit.
                    CapturePre(wb, ws, target);
                    return true;
                }
                if (matchesRetired && ActionHistory.TryUnretireTopUserEdit(x => x.MatchesNativeMove(wb, ws, incoming, true)))
                {
                    CapturePre(wb, ws, target);
                    return true;
                }
                return false;
            }
            catch { return false; }
        }

        /// <summary>
        /// Discards the pre-images and this sheet's baseline, then re-reads the active selection.
        /// Unlike the other handlers it has no try/catch, so COM failures reach the caller.
        /// </summary>
        internal static void NoteNativeGesture(Workbook wb, Worksheet ws)
        {
            if (IsSelfWriting) return;
            _pres.Clear();
            _extWs = null;
            _extWb = null;
            DropExtent(BookKey(wb), ws.Name);
            Application app = (Application)ExcelDnaUtil.Application;
            Worksheet active = app.ActiveSheet as Worksheet;
            if (active != null)
            {
                Range selection = app.Selection as Range;
                if (selection != null)
                    OnSelectionChange(active, selection);
            }
        }

        /// <summary>
        /// Returns the first covering pre-image in capture order.
        /// </summary>
        private static PreImage FindCovering(string wb, string ws, int row, int col, int rows, int cols)
        {
            foreach (PreImage pre in _pres)
                if (pre.Covers(wb, ws, row, col, rows, cols)) return pre;
            return null;
        }

        /// <summary>
        /// One blinded gap is counted and logged for each command that runs while events are off.
        /// Exceptions from the check are swallowed.
        /// </summary>
        internal static void NoteCommand(Application app)
        {
            try
            {
                if (app.EnableEvents) return;
                _gapBlinded++;
                Log.Error("Application.EnableEvents is FALSE — another add-in or macro has switched Excel's events off. cymelor is BLIND to every edit made while it stays off, and those edits cannot be undone by cymelor.", null);
            }
            catch { }
        }

        /// <summary>
        /// This book id keys the pre-images and extents, while ActionHistory calls in this class
        /// are given wb.Name.
        /// </summary>
        private static string BookKey(Workbook wb) => XBook.IdOf(wb);

        /// <summary>
        /// Registered with Books.HoldById below. It removes every pre-image and extent of one book
        /// id.
        /// </summary>
        internal static void Forget(string bookId)
        {
            _pres.RemoveAll(p => string.Equals(p.Wb, bookId, StringComparison.Ordinal));
            foreach (string key in _extents.Keys.Where(k => k.StartsWith(bookId + "\x01", StringComparison.Ordinal)).ToList())
                _extents.Remove(key);
        }

        /// <summary>
        /// An immutable rectangle of cells read before an edit, with the 1-based row and column of
        /// its top-left corner.
        /// </summary>
        private sealed class PreImage
        {
            public PreImage(
                string wb,
                string ws,
                int row,
                int col,
                int rows,
                int cols,
                TypedCells payload)
            {
                Wb = wb; Ws = ws; Row = row; Col = col; Rows = rows; Cols = cols; Payload = payload;
            }

            public string Wb { get; }
            public string Ws { get; }
            public int Row { get; }
            public int Col { get; }
            public int Rows { get; }
            public int Cols { get; }
            public TypedCells Payload { get; }

            /// <summary>
            /// Example: a pre-image at row 2 with 10 rows spans rows 2 to 11. A request at row 5
            /// for 7 rows ends at 12, which is within 2+10=12, so it is covered. A request for 8
            /// rows ends at 13 and is not.
            /// </summary>
            public bool Covers(string wb, string ws, int row, int col, int rows, int cols)
            {
                return string.Equals(Wb, wb, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(Ws, ws, StringComparison.OrdinalIgnoreCase)
                    && row >= Row
                    && col >= Col
                    && row + rows <= Row + Rows
                    && col + cols <= Col + Cols;
            }
        }

        /// <summary>
        /// Every SelfWrite returns this one instance. Dispose at depth zero does nothing, so extra
        /// calls cannot drive the depth negative, and only the outermost Dispose re-primes.
        /// </summary>
        private sealed class Scope : IDisposable
        {
            public void Dispose()
            {
                if (_selfDepth == 0) return;
                if (--_selfDepth > 0) return;
                RePrime();
            }
        }

        /// <summary>
        /// The current pre-images, replaced as a whole at each capture.
        /// </summary>
        private static readonly List<PreImage> _pres = new();

        /// <summary>
        /// Registration with Books happens during static initialisation, binding ReleaseAll and
        /// Forget.
        /// </summary>
        private static readonly bool HeldByBook = Books.HoldById(
            "Shadow recorder",
            ReleaseAll,
            Forget);

        /// <summary>
        /// Gap counters and burst state survive a full release.
        /// </summary>
        internal static void ReleaseAll()
        {
            _pres.Clear();
            _extents.Clear();
            _extWs = null;
            _extWb = null;
        }

        private static string _burstFirst = "";    // what the first gap in a burst could not undo
        private static int _burstGaps;             // gaps in the current burst
        private static long _burstBar;             // StatusBarSafe serial when the burst began
        private static bool PhaseLog => SnapshotBuilder.PhaseLog;

        private static readonly Scope TheScope = new Scope();

        /// <summary>
        /// Arms only when the setting is on, the flag is clear, the history holds something and
        /// Excel's Undo control reports disabled. A null from ComMso.Enabled counts as not
        /// disabled.
        /// </summary>
        internal static void MaybeArm(Application app)
        {
            try
            {
                if (!Settings.Current.ShadowUndoTakeover) return;
                if (_armedByUs) return;
                if (ActionHistory.IsEmpty) return;
                var enabled = ComMso.Enabled(app, "Undo");
                if (enabled != false) return;
                ActionHistory.Arm(app, false, false);
            }
            catch (Exception ex)
            {
                if (!_armFailLogged)
                {
                    _armFailLogged = true;
                    Log.Error("Shadow undo: the idle Ctrl+Z takeover could not arm", ex);
                }
            }
        }

        /// <summary>
        /// One line: what the chain can unwind first, what it cannot after.
        /// </summary>
        internal static string Coverage()
        {
            // The counters accumulate for the life of the process. Example with 2 unseen changes
            // and 1 oversized one: "cannot cover 2 change(s) it did not see coming, 1 change(s)
            // over the 50,000-cell limit". The separator in the number follows the current
            // culture.
            List<string> gaps = new List<string>();
            if (_gapNoPreImage > 0) gaps.Add(_gapNoPreImage + " change(s) it did not see coming");
            if (_gapStructural > 0) gaps.Add(_gapStructural + " row/column insert(s), delete(s) or whole-row/column edit(s)");
            if (_gapShifted > 0) gaps.Add(_gapShifted + " partial insert/delete(s) that shifted cells beyond the reported change");
            if (_gapTooLarge > 0) gaps.Add(_gapTooLarge + " change(s) over the " + MaxCellsPerEdit.ToString("N0") + "-cell limit");
            if (_gapNotWorksheet > 0) gaps.Add(_gapNotWorksheet + " change(s) off the grid");
            if (_gapReadFailed > 0) gaps.Add(_gapReadFailed + " change(s) it could not read");
            if (_gapBlinded > 0) gaps.Add(_gapBlinded + " period(s) with Excel's events switched off by something else");
            int evicted = ActionHistory.UserEditsEvicted;
            // The budget shown is never below 32 MB.
            if (evicted > 0) gaps.Add(evicted + " older edit(s) evicted by the chain's bounds " +
                "(" + ActionHistory.MaxEntries + " actions / " + Math.Max(32, Settings.Current.UndoMemoryBudgetMB) + " MB)");
            int invalidated = ActionHistory.UserEditsInvalidated;
            if (invalidated > 0) gaps.Add(invalidated + " edit(s) invalidated — a row/column change moved "
                + "their sheet, or their cells were changed outside cymelor");
            string kept = "can unwind " + ActionHistory.UserEditsHeld + " of your edits " +
                "(one " + ActionHistory.MaxEntries + "-action chain, shared with cymelor's own writes)";
            string tail = gaps.Count == 0 ? "" : "; cannot cover " + string.Join(", ", gaps);
            return kept + tail + "; formatting changes and Sort are never visible to it (Excel fires no event)";
        }

        /// <summary>
        /// The status bar write is not wrapped, so a COM failure reaches the caller.
        /// </summary>
        internal static void ReportCoverage()
        {
            Application app = (Application)ExcelDnaUtil.Application;
            string bar = "cymelor " + Coverage();
            Log.Info("Shadow coverage — " + Coverage());
            StatusBarSafe.Set(app, bar);
        }

        // Every branch that does not record names the change: the first gap of a
        // burst goes on the status bar, the rest are summed once the burst is over.
        private static void NameGap(string what)
        {
            // Redo is cleared on every gap, not only the first one of a burst.
            try { ActionHistory.InvalidateRedo(); }
            catch (Exception ex)
            {
                Log.Error("Shadow recorder: the redo branch could not be cleared after a gap", ex);
            }
            // Example: three gaps arrive before the queued macro runs. The first is named on the
            // bar, _burstGaps reaches 3, and GapBurstOver reports 2 more.
            if (_burstGaps++ > 0) return;
            _burstFirst = what;
            TellGap("cymelor cannot undo " + what + ".",
                "Shadow recorder CANNOT undo " + what);
            _burstBar = StatusBarSafe.Serial;
            try { ExcelAsyncUtil.QueueAsMacro(GapBurstOver); }
            catch (Exception ex)
            {
                LogText t = new LogText(101, 1);
                t.AppendLiteral("Shadow recorder: the end of a gap burst could not be queued (");
                t.AppendFormatted(ex.GetType().Name);
                t.AppendLiteral("); each further gap is named as it comes");
                Log.Info(t);
                // With the counter reset, the next gap is named as a new first gap.
                _burstGaps = 0;
            }
        }

        /// <summary>
        /// Runs when Excel next processes queued macros. A single gap leaves more at 0, so nothing
        /// further is said. If the status bar serial has changed since the burst began, the summary
        /// goes to the log only.
        /// </summary>
        private static void GapBurstOver()
        {
            int more = _burstGaps - 1;
            _burstGaps = 0;
            if (more <= 0) return;
            bool named = StatusBarSafe.Serial == _burstBar;
            TellGap(
                named ? ("cymelor cannot undo " + _burstFirst + ", nor " + more.ToString("N0") + " more change(s) made with it.") : null,
                "Shadow recorder CANNOT undo " + more.ToString("N0") + " more change(s) in the burst that began with " + _burstFirst + (named ? "" : " (log only: the status bar was written since, and keeps that line)"));
        }

        // One sentence to the operator, one full account to the log. The bar is
        // null when the status bar has been written since the burst began.
        private static void TellGap(string bar, string log)
        {
            // The log line is written before the status bar, so a failure at the bar leaves the
            // record intact.
            LogText t = new LogText(3, 2);
            t.AppendFormatted(log);
            t.AppendLiteral(" — ");
            t.AppendFormatted(Coverage());
            Log.Info(t);

            if (bar == null) return;
            // A COM failure here must not hide the gap, so it is logged instead.
            try
            {
                StatusBarSafe.Set((Application)ExcelDnaUtil.Application, bar);
            }
            catch (Exception ex)
            {
                t = new LogText(93, 1);
                t.AppendLiteral("Shadow recorder: the gap could not be shown on the status bar (");
                t.AppendFormatted(ex.GetType().Name);
                t.AppendLiteral("); the log line above holds it");
                Log.Info(t);
            }
        }

        /// <summary>
        /// Gives a relative A1 address with no sheet name, for example "B2:C4". It serves as the
        /// area key in recorded changes and in AddrsMatch.
        /// </summary>
        private static string Addr(Range r) =>
            r.get_Address(false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);

        /// <summary>
        /// Offsets are relative to the pre-image's corner. For example, a pre-image at row 2,
        /// column 1 and an area at row 5, column 2 give offsets (3, 1). A null payload or a thrown
        /// slice yields null, which the caller counts as a read failure.
        /// </summary>
        private static TypedCells Slice(PreImage pre, int row, int col, int rows, int cols)
        {
            try
            {
                return pre.Payload?.Slice(row - pre.Row, col - pre.Col, rows, cols);
            }
            catch
            {
                return null;
            }
        }
    }
}
