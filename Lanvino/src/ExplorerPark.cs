/*
 * Decides where the Explorer window sits next to Excel's spreadsheet area and, in follow mode,
 * keeps it there. GridOf finds the workbook window inside Excel's main window and trims its
 * rectangle to the cells. It uses edges measured by MeasureEdges and cached per workbook window in
 * EdgesByBook, or the scroll bar sizes before any measurement. Plan turns that rectangle into the
 * Explorer's bounds. Watch installs one process-wide location-change hook whose callback re-parks
 * the window stored in _followed, and Unwatch removes it; Follows is checked only in Watch.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Where the Explorer sits. 'off' leaves it where the user put it, 'open' parks it each
    // time it opens, and 'follow' also parks it again whenever Excel's window moves.
    internal static class ExplorerPark
    {
        /// <summary>
        /// Any stored value other than "open" or "follow", null included, reads as "off".
        /// </summary>
        internal static string Mode
        {
            get
            {
                string m = Settings.Current.ExplorerPark;
                return m == "open" || m == "follow" ? Settings.Current.ExplorerPark : "off";
            }
        }

        internal static bool ParksOnShow { get { return Mode != "off"; } }
        internal static bool Follows { get { return Mode == "follow"; } }

        /// <summary>
        /// Each value Mode accepts, paired with the label shown for it.
        /// </summary>
        internal static readonly (string, string)[] Modes =
        {
            ("off", "Where you left it"),
            ("open", "Parked each time it opens"),
            ("follow", "Parked, and follows Excel"),
        };

        /// <summary>
        /// The one Explorer window whose owner the hook tracks; set by Watch, cleared by Unwatch,
        /// read on every location event.
        /// </summary>
        private static ExplorerWindow _followed;

        // ---- following, from the inside -----------------------------------------------
        // SetWinEventHook with OUTOFCONTEXT delivers the event on this thread, inside the
        // message pump, so there is no new thread and nothing to stop. It is gated on the
        // one window the user asked to follow.

        private delegate void WinEventProc(nint hook, uint evt, nint hwnd,
                                           int idObject, int idChild, uint thread, uint time);

        [DllImport("user32.dll")] private static extern nint SetWinEventHook(uint min, uint max,
            nint mod, WinEventProc proc, uint pid, uint tid, uint flags);
        [DllImport("user32.dll")] private static extern bool UnhookWinEvent(nint hook);
        private const uint EVENT_OBJECT_LOCATIONCHANGE = 0x800B;
        private const uint WINEVENT_OUTOFCONTEXT = 0;
        private const int OBJID_WINDOW = 0;

        /// <summary>
        /// Handle of the active hook; zero means none, which is how Watch avoids installing a
        /// second one.
        /// </summary>
        private static nint _hook;
        private static WinEventProc _proc;   // must not be collected while the hook lives

        /// <summary>
        /// Returns the screen rectangle of the cells in Excel's workbook window, or null when Excel
        /// is minimised, has no size, or the trimmed area collapses. If the workbook window is
        /// missing or hidden, the whole Excel window rectangle is returned untrimmed. Passing
        /// measure asks MeasureEdges for a fresh reading first; otherwise the cached edges are
        /// used.
        /// </summary>
        internal static System.Nullable<System.Drawing.Rectangle> GridOf(nint excelWindow, bool measure)
        {
            if (excelWindow == System.IntPtr.Zero || IsIconic(excelWindow)) { return null; }
            // Walks down the child windows: the XLDESK child of Excel's window, then the EXCEL7
            // child inside it, whose handle keys EdgesByBook.
            nint desk = FindWindowEx(excelWindow, System.IntPtr.Zero, "XLDESK", null);
            nint grid = desk != System.IntPtr.Zero ? FindWindowEx(desk, System.IntPtr.Zero, "EXCEL7", null) : System.IntPtr.Zero;
            bool inWindow = grid != System.IntPtr.Zero && IsWindowVisible(grid);
            RECT rc;
            if (!GetWindowRect(inWindow ? grid : excelWindow, out rc) ||
                rc.Right - rc.Left <= 0 || rc.Bottom - rc.Top <= 0)
            {
                return null;
            }
            if (inWindow && measure)
            {
                (int, int, int)? m = MeasureEdges(excelWindow, grid);
                // A failed measurement leaves the earlier entry in place, so the last good edges
                // keep being used.
                if (m.HasValue) { EdgesByBook[grid] = m.Value; }
            }
            (int, int, int) mark;
            if (inWindow && EdgesByBook.TryGetValue(grid, out mark))
            {
                // Example: a workbook window from (0,100) to (1000,700) with edges (20,17,17)
                // gives cells from (0,120) to (983,683).
                rc.Top += mark.Item1; rc.Right -= mark.Item2; rc.Bottom -= mark.Item3;
                if (rc.Right - rc.Left <= 0 || rc.Bottom - rc.Top <= 0) { return null; }
            }
            else if (inWindow)
            {
                // Nothing measured yet: leave out the space of the scroll bars.
                uint dpi = 96; try { dpi = GetDpiForWindow(grid); } catch { }
                // Indexes 2 and 3 match SM_CXVSCROLL and SM_CYHSCROLL: the vertical bar's width
                // comes off the right and the horizontal bar's height off the bottom, scaled to
                // the window's DPI. The DPI stays at 96 if that call throws.
                int sx = Metric(2, dpi), sy = Metric(3, dpi);
                rc.Right -= sx;
                rc.Bottom -= sy;
            }
            return System.Drawing.Rectangle.FromLTRB(rc.Left, rc.Top, rc.Right, rc.Bottom);
        }

        // Measured against the spreadsheet itself: from the middle of the workbook window,
        // how far the cells reach towards its top, right and bottom edges.
        private static (int, int, int)? MeasureEdges(nint excelWindow, nint book)
        {
            // Sets the thread's DPI context through OverlayGeometry for the measurement; the
            // finally block restores the saved context on every path, early returns and exceptions
            // included.
            nint saved = OverlayGeometry.Native.SetThreadDpiPmV2();
            try
            {
                Excel.Application app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
                Excel.Window win = null;
                // Picks the Excel window object whose Hwnd equals the given handle; if none
                // matches, no measurement is made.
                foreach (Excel.Window w in app.Windows)
                {
                    if (new System.IntPtr(System.Convert.ToInt64(w.Hwnd)) == excelWindow) { win = w; break; }
                }
                RECT rc;
                if (win == null || !GetWindowRect(book, out rc)) { return null; }
                int middleX = (rc.Left + rc.Right) / 2, middleY = (rc.Top + rc.Bottom) / 2;
                // A point that cannot be read marks the whole measurement as unread; the
                // last answer then stands.
                bool unread = false;
                System.Func<int, int, bool> insideAt = (x, y) =>
                {
                    bool? u = OverlayGeometry.InsideCells(win, x, y);
                    if (!u.HasValue) { unread = true; }
                    return u == true;
                };
                // Every probe starts from the middle, so a middle point outside the cells, or
                // unread, gives no measurement at all.
                if (!insideAt(middleX, middleY)) { return null; }
                System.Func<int, bool> inner = (y) => insideAt(middleX, y);
                System.Func<int, bool> outer = (x) => insideAt(x, middleY);
                // Three binary searches from the middle: up the middle column, right along the
                // middle row, down the middle column. Right and Bottom are exclusive, hence the
                // minus one.
                int innerEnd = LastCell(middleY, rc.Top, inner),
                    outerRight = LastCell(middleX, rc.Right - 1, outer),
                    outerEnd = LastCell(middleY, rc.Bottom - 1, inner);
                // If any probe could not be read, the whole result is dropped rather than mixing
                // read and unread points.
                if (unread) { return null; }
                (int, int, int) mark = (innerEnd - rc.Top, rc.Right - 1 - outerRight, rc.Bottom - 1 - outerEnd);
                (int, int, int) old;
                // The top gap runs from the window top to the first cell row; the right and bottom
                // gaps run from the last inside pixel to the window's last column and row.
                // Example: a window over rows 100..699 whose cells end at 682 has a bottom gap of
                // 17.
                if (EdgesByBook.TryGetValue(book, out old) &&
                    old == mark)
                {
                    // The same figure as last time: nothing new to report.
                }
                else
                {
                    Log.Info($"Explorer park: the cells start {mark.Item1} px below the workbook window's top and end {mark.Item2} px short of its right and {mark.Item3} px short of its bottom");
                }
                return mark;
            }
            catch (System.Exception e)
            {
                Log.Info($"Explorer park: where the cells end is unread ({e.GetType().Name}) - the last answer for this window stands");
                return null;
            }
            finally { OverlayGeometry.Native.RestoreThreadDpi(saved); }
        }

        /// <summary>
        /// Uses the DPI-aware metric when that call works, and the plain system metric when it
        /// throws.
        /// </summary>
        private static int Metric(int index, uint dpi)
        {
            try { return GetSystemMetricsForDpi(index, dpi); } catch { return GetSystemMetrics(index); }
        }

        // The last point from `from` towards `edge` that is still inside; `from` must be inside.
        internal static int LastCell(int from, int edge, System.Func<int, bool> inside)
        {
            if (inside(edge)) { return edge; } // the range is flush with the window here
            // Halves the gap between a known inside point and a known outside point until they are
            // adjacent, so it works in either direction. Example: from 500 towards 100 with cells
            // reaching up to 250, it probes 300 (in), 200 (out), 250 (in), then 225, 237, 243,
            // 246, 248 and 249 (all out), and returns 250.
            int good = from, bad = edge;
            while (System.Math.Abs(bad - good) > 1)
            {
                int mid = (good + bad) / 2;
                if (inside(mid)) { good = mid; } else { bad = mid; }
            }
            return good;
        }

        [DllImport("user32.dll")] private static extern bool GetWindowRect(nint hWnd, out RECT rect);
        [DllImport("user32.dll")] private static extern bool IsIconic(nint hWnd);
        [DllImport("user32.dll")] private static extern bool IsWindowVisible(nint hWnd);
        [DllImport("user32.dll")] private static extern uint GetDpiForWindow(nint hWnd);
        [DllImport("user32.dll")] private static extern int GetSystemMetricsForDpi(int index, uint dpi);
        [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
        private const int SM_CXVSCROLL = 2, SM_CYHSCROLL = 3;
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern nint FindWindowEx(nint parent, nint after, string cls, string title);
        /// <summary>
        /// Sets the minimum width against the grid's right edge, starting at the grid's top, with a
        /// height of at least the grid's. Example: grid (0,100, 1000x600) and minimum 300x400 give
        /// (700,100, 300x600).
        /// </summary>
        internal static System.Drawing.Rectangle Plan(Rectangle grid, Size minimum)
        {
            int w = minimum.Width;
            int h = System.Math.Max(minimum.Height, grid.Height);
            return new System.Drawing.Rectangle(grid.Right - w, grid.Top, w, h);
        }

        // The hook is removed the moment it is no longer wanted.
        internal static void Watch(ExplorerWindow window)
        {
            try
            {
                // Turning follow off through Watch also drops the hook.
                if (!Follows) { Unwatch(); return; }
                // Set before the hook check, so a second call re-targets the existing hook at a
                // new window.
                _followed = window;
                if (_hook != System.IntPtr.Zero) { return; }
                _proc = OnLocationChange;
                // Limited to this process's windows on all its threads; a zero handle means the
                // system refused, and nothing is followed.
                _hook = SetWinEventHook(EVENT_OBJECT_LOCATIONCHANGE, EVENT_OBJECT_LOCATIONCHANGE,
                    System.IntPtr.Zero, _proc, (uint)System.Diagnostics.Process.GetCurrentProcess().Id,
                    0, WINEVENT_OUTOFCONTEXT);
                if (_hook == System.IntPtr.Zero) { Log.Warn("Explorer park: SetWinEventHook refused; the Explorer will not follow Excel's window"); }
                else { Log.Info("Explorer park: following Excel's window"); }
            }
            catch (Exception e) { Log.Error("Explorer park: could not start following Excel's window", e); }
        }

        /// <summary>
        /// Clears the target first, so a callback arriving before the unhook does nothing; the
        /// delegate is dropped only after unhooking.
        /// </summary>
        internal static void Unwatch()
        {
            _followed = null;
            if (_hook == System.IntPtr.Zero) { return; }
            try { UnhookWinEvent(_hook); } catch (Exception e) { Log.Error("Explorer park: removing the follow hook failed", e); }
            _hook = System.IntPtr.Zero;
            _proc = null;
        }

        /// <summary>
        /// Last measured cell gaps (top, right, bottom) per workbook window handle; entries are
        /// only added or replaced.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<nint, (int, int, int)> EdgesByBook =
            new System.Collections.Generic.Dictionary<nint, (int, int, int)>();

        private struct RECT { public int Left, Top, Right, Bottom; }

        private static void OnLocationChange(nint hook, uint evt, System.IntPtr hwnd,
                                             int idObject, int idChild, uint thread, uint time)
        {
            try
            {
                // Reacts only to a whole window moving, not to events about objects inside it.
                if (idObject != OBJID_WINDOW || idChild != 0) { return; }
                ExplorerWindow w = _followed;
                // Counts only moves of the followed Explorer's owner window, and only while that
                // Explorer exists and is shown.
                if (w == null || w.IsDisposed || !w.Visible || hwnd != w.OwnerHwnd) { return; }
                w.Park(false, default, false);
            }
            catch (Exception e) { Log.Error("Explorer park: following a move failed", e); }
        }
    }
}
