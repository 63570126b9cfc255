using System;
using System.Collections.Generic;
using System.Globalization;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    // Set a workbook to client-ready VIEW state: outlines collapsed, 100% zoom,
    // gridlines off, cursor home, and extra windows closed.
    //
    // Covers every visible sheet, not just the front one. The sweep still puts
    // the user back on the sheet their cursor was on.
    internal static class ClientReadyView
    {
        internal static void Run()
        {
            Application app = (Application)ExcelDnaUtil.Application;
            Workbook wb = app.ActiveWorkbook;
            if (wb == null)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: no workbook");
                return;
            }

            string homeSheet;
            // An empty name covers a chart sheet or no active sheet; the sheet visitor is then
            // given no sheet to return to.
            try { homeSheet = ((app.ActiveSheet as Worksheet)?.Name) ?? ""; }
            catch { homeSheet = ""; }

            using (WriteTx tx = ActionHistory.Begin(app, "Pretty Save"))
            {
                tx.Attempting();
                // Windows BEFORE the sheets. Closing the extras first means the sweep
                // below holds ONE window, and it is the right one.
                int closedCount = CloseExtraWindows(app, wb, out var closedWins);
                // Captured after the windows close and before the sweep, so it records the one
                // surviving window's view of each sheet.
                var before = ViewEdit.Capture(app, wb, homeSheet);
                var actions = new List<IAction>();
                int deferred = 0;
                int residual = 0;
                // Collapse the outline on each model sheet with events off, journalling
                // the collapse where it can be undone and noting it where it cannot.
                using (new ExcelQuiet(app, events: true, screen: true, label: "Pretty Save"))
                {
                    foreach (Worksheet ws in ModelSheets.Of(wb))
                    {
                        // gaveUp lists what could not be collapsed; it takes priority, so a sheet
                        // that was partly collapsed and partly refused counts only as deferred,
                        // not residual.
                        var (did, act, gaveUp, byCode) = OutlineGroups.CollapseForView(tx, wb, ws);
                        if (gaveUp.Length > 0)
                        {
                            // Counted as an outline left on a protected sheet.
                            if (byCode) deferred++;
                        }
                        else if (did)
                        {
                            residual++;
                            // No undo action came back, so the collapse stays in place after
                            // Ctrl+Z and the stamp records that.
                            if (act == null) tx.NotCovered($"outline on '{((Worksheet)ws).Name}'");
                            else actions.Add(act);
                        }
                    }
                }

                var viewEdit = new ViewEdit(wb, before, closedWins, homeSheet);
                actions.Add(viewEdit);
                // A single action means no outline was journalled, so the view edit is journalled
                // on its own without a composite wrapper.
                tx.Journal(actions.Count == 1 ? viewEdit : (IAction)new CompositeAction(
                    "Pretty Save", viewEdit.Where, actions));
                var rezoomed = new List<string>();
                var refused = new List<string>();
                int swept = Sweep(app, wb, homeSheet, rezoomed, refused); // zoom 100, gridlines off, cursor home

                // Excel re-records the stored normal-view zoom from the new zoom, so
                // Ctrl+Z cannot put back one that differed; the stamp says so.
                if (rezoomed.Count > 0)
                {
                    tx.NotCovered(
                        $"the stored normal-view zoom, if it differed, on {rezoomed.Count} re-zoomed sheet(s)");
                    Log.Info("Pretty Save: zoom changed on " + string.Join(", ",
                        System.Linq.Enumerable.Select(rezoomed, z => "'" + z + "'")) +
                        " - Excel re-records each stored normal-view zoom from it, so Ctrl+Z cannot put back one that differed");
                }

                // Nothing was visited, closed or collapsed, so the transaction is marked empty and
                // reports no undo.
                if (swept == 0 && closedCount == 0 && residual == 0)
                {
                    tx.WroteNothing();
                    StatusBarSafe.SetAndLog(app, "cymelor: no visible sheets to tidy");
                    return;
                }
                StatusBarSafe.SetAndLog(app,
                    $"cymelor: {swept} sheet(s) set client-ready — outlines collapsed, "
                    + "100% zoom, gridlines off, cursor home"
                    + (closedCount > 0 ? $" · {closedCount} extra window(s) closed" : "")
                    + (deferred > 0 ? $" · outlines left on {deferred} protected sheet(s)" : "")
                    + RefusedNote(refused, "refused")
                    + tx.UndoClause(" · Ctrl+Z undoes it"));
            }
        }

        private static int ZoomOf(Window win)
        {
            // -1 marks an unreadable zoom, never a real value, so the sweep always tries to write
            // 100.
            try { return Convert.ToInt32(win.Zoom, CultureInfo.InvariantCulture); }
            catch { return -1; }
        }

        // Sets each visible sheet to zoom 100, gridlines off and the cursor at A1.
        // Returns the number of sheets visited.
        private static int Sweep(Application app, Workbook wb, string active,
            List<string> zoomed = null, List<string> refused = null)
        {
            return SheetVisit.Each(app, wb, active, (ws, win) =>
            {
                try
                {
                    // Zoom is written only when it differs, so only sheets really re-zoomed are
                    // listed for the stored-zoom note.
                    if (ZoomOf(win) != 100)
                    {
                        win.Zoom = 100;
                        zoomed?.Add(((Worksheet)ws).Name);
                    }
                }
                catch { Refused(refused, "zoom", ws); }
                try { win.DisplayGridlines = false; } // per-sheet view property
                catch { Refused(refused, "gridlines", ws); }
                // Scrolling to row 1, column 1 puts A1 in view before it is selected.
                try { win.ScrollRow = 1; win.ScrollColumn = 1; }
                catch { Refused(refused, "home", ws); }
                // The cursor to A1.
                try { (((Worksheet)ws).get_Range("A1")).Select(); }
                catch { /* protected sheet, no visible cells */ }
            });
        }

        // Records a view write that Excel refused.
        private static void Refused(List<string> into, string what, Worksheet ws)
        {
            string nm = ActionScope.NameOf(ws, "a sheet");
            into?.Add($"{what} on '{nm}'");
            Log.Warn($"Pretty Save: Excel refused the {what} write on '{nm}'");
        }

        private static string RefusedNote(List<string> items, string verb)
        {
            if (items.Count == 0) return "";
            // At most three items are named; e.g. five refusals read "5 view setting(s) refused:
            // a, b, c, ...".
            return $" · {items.Count} view setting(s) {verb}: "
                + string.Join(", ", System.Linq.Enumerable.Take(items, 3))
                + (items.Count > 3 ? ", ..." : "");
        }

        // A client-ready workbook has exactly one window.
        // Closes every extra window. Returns the count closed; `closedWins` collects what
        // each one looked like, so undo can re-open it the same way.
        private static int CloseExtraWindows(Application app, Workbook wb, out List<ViewEdit.WinState> closedWins)
        {
            closedWins = new List<ViewEdit.WinState>();
            int nWin;
            try { nWin = wb.Windows.Count; }
            catch (Exception e)
            { Log.Error("Pretty Save: the window list could not be read", e); return 0; }
            if (nWin <= 1) return 0;

            // Keep the active window if it belongs to THIS workbook, otherwise the
            // workbook's first window.
            int keep = 0;
            try
            {
                // Compared by workbook name, so the active window is kept only when it shows this
                // workbook; a window on another workbook would never appear in wb.Windows and
                // could not be matched by Hwnd.
                if (app.ActiveWindow is Window aw && (aw.Parent as Workbook)?.Name == wb.Name)
                    keep = aw.Hwnd;
            }
            catch { }
            if (keep == 0)
                try { keep = wb.Windows[1].Hwnd; } catch { }
            if (keep == 0)
            {
                // Every .Windows element refuses - say so, because "I closed nothing and
                // nothing explains why" is the same story this command used to have.
                Log.Error("Pretty Save: no window could be identified to keep — extra windows left alone",
                          new InvalidOperationException("Window.Hwnd unreadable"));
                return 0;
            }

            using (new ExcelQuiet(app, events: false, screen: true, label: "Pretty Save"))
            {
                int closed = 0;
                // Bounded by the window count rather than while(windows>1): a window
                // that refuses to close must not become an infinite loop.
                for (int guard = 0; guard < nWin; guard++)
                {
                    int now;
                    try { now = wb.Windows.Count; }
                    catch { break; }
                    // Re-read each pass because closing a window renumbers the collection.
                    if (now <= 1) break;

                    Window victim = null;
                    try
                    {
                        foreach (Window w in wb.Windows)
                        {
                            int h = 0;
                            try { h = w.Hwnd; } catch { }
                            // An Hwnd of zero means the handle could not be read; such a window is
                            // never chosen, so it cannot be mistaken for the kept one.
                            if (h != 0 && h != keep) { victim = w; break; }
                        }
                    }
                    catch (Exception e)
                    { Log.Error("Pretty Save: the window list could not be walked", e); break; }
                    // No closable window found even though the count is above one, so the loop
                    // ends here.
                    if (victim == null) break;

                    var ws = new ViewEdit.WinState();
                    try { ws.Sheet = (victim.ActiveSheet as Worksheet)?.Name ?? ""; } catch { }
                    try { ws.Zoom = Convert.ToInt32(victim.Zoom, CultureInfo.InvariantCulture); } catch { }
                    try { ws.Gridlines = victim.DisplayGridlines; } catch { }
                    try { ws.Headings = victim.DisplayHeadings; } catch { }
                    try { ws.ScrollRow = victim.ScrollRow; ws.ScrollCol = victim.ScrollColumn; } catch { }
                    try { ws.State = victim.WindowState; } catch { }
                    try
                    {
                        // Only a restored window has a frame rect; read it as one or
                        // undo would write back the maximized/minimized one's geometry.
                        if ((int)ws.State == unchecked((int)XlWindowState.xlNormal))
                        { ws.Top = victim.Top; ws.Left = victim.Left;
                          ws.Width = victim.Width; ws.Height = victim.Height; }
                    }
                    catch { }

                    try
                    {
                        victim.Close();
                        closedWins.Add(ws);
                        closed++;
                        Log.Info($"Pretty Save: closed extra window on '{ws.Sheet}'");
                    }
                    catch (Exception e)
                    {
                        // A window that cannot close must not block the rest of the
                        // sweep, but must not be a mystery either.
                        Log.Error($"Pretty Save: the window on '{ws.Sheet}' refused to close", e);
                        // Stop rather than continue: the same window would be picked again on the
                        // next pass.
                        break;
                    }
                }
                return closed;
            }
        }

        // Re-opens what the command closed: one NewWindow per element of closedWins,
        // with the view it had when it was closed. Best effort per item.
        private static int RestoreWindows(Application app, Workbook wb, List<ViewEdit.WinState> closed)
        {
            // Nothing was closed, so no window is opened and the active window is left alone.
            if (closed.Count == 0) return 0;

            using (new ExcelQuiet(app, events: false, screen: true, label: "Pretty Save"))
            {
                Window keep = null;
                // Recorded so the active window can be put back - opening one switches
                // ActiveWindow to it.
                try { keep = app.ActiveWindow; } catch { }

                int restored = 0;
                try
                {
                    foreach (var ws in closed)
                    {
                        Window w;
                        try { w = wb.NewWindow(); }
                        catch (Exception e)
                        { Log.Error("Pretty Save: a window could not be re-opened", e); continue; }
                        // Counted as soon as the window exists, even if none of its view settings
                        // can be applied below.
                        restored++;
                        // The sheet first, because Zoom belongs to the sheet being viewed.
                        try
                        {
                            // An empty name means the closed window showed a chart sheet or its
                            // sheet could not be read, so the window stays on whatever sheet it
                            // opened on.
                            if (ws.Sheet.Length > 0)
                                ((Worksheet)wb.Worksheets[ws.Sheet]).Activate();
                        }
                        catch { }
                        try { w.Zoom = ws.Zoom; } catch { }
                        try { w.DisplayGridlines = ws.Gridlines; } catch { }
                        try { w.DisplayHeadings = ws.Headings; } catch { }
                        try { w.ScrollRow = ws.ScrollRow; w.ScrollColumn = ws.ScrollCol; } catch { }
                        try
                        {
                            // The rect first: Minimized/Maximized have no frame of
                            // their own, so the state is applied last.
                            if (ws.Width > 0 && ws.Height > 0)
                            {
                                // The frame can only be set on a restored window, so the state is
                                // forced to normal before the rect is written.
                                w.WindowState = XlWindowState.xlNormal;
                                w.Top = ws.Top; w.Left = ws.Left;
                                w.Width = ws.Width; w.Height = ws.Height;
                            }
                            if ((int)ws.State != unchecked((int)XlWindowState.xlNormal))
                                w.WindowState = ws.State;
                        }
                        catch { }
                    }
                }
                catch (Exception e)
                { Log.Error("Pretty Save: the window restore failed", e); }
                finally
                {
                    // Runs even after a failed restore so the user ends on the window they were on
                    // before undo.
                    try { if (keep != null) keep.Activate(); } catch { }
                }
                return restored;
            }
        }

        // The undoable record of a Pretty Save: each sheet's view before the sweep
        // and each window that was closed.
        private sealed class ViewEdit : IAction, IRestoresView
        {
            private readonly Workbook _wb;
            private readonly List<SheetView> _before;
            private readonly List<WinState> _closed;
            private readonly string _activeSheet;

            internal ViewEdit(Workbook wb, List<SheetView> before, List<WinState> closed, string activeSheet)
            {
                _wb = wb;
                _before = before;
                _closed = closed;
                _activeSheet = activeSheet;
                Where = ActionScope.NameOf(wb, "workbook");
            }

            public string Label => "Pretty Save";
            public string Where { get; }
            // Workbook-wide, never tied to one sheet.
            public bool OnSheet(string wbName, string wsName) => false;

            public bool Resolve(out string why) => ActionScope.ResolveWorkbook(_wb, out why);

            public ActionResult Undo(Application app, out string note)
            {
                var notBack = new List<string>();
                int n = SheetVisit.Each(app, _wb, _activeSheet, (ws, win) =>
                {
                    var was = System.Linq.Enumerable.FirstOrDefault(_before,
                        s => s.Name == ((Worksheet)ws).Name);
                    // A sheet not captured before (added since, or newly visible) is left as it
                    // is.
                    if (was == null) return;
                    try
                    {
                        // Written only when different, for the same stored normal-view zoom reason
                        // as in Run.
                        if (ZoomOf(win) != was.Zoom) win.Zoom = was.Zoom;
                    }
                    catch { Refused(notBack, "zoom", ws); }
                    try { win.DisplayGridlines = was.Gridlines; }
                    catch { Refused(notBack, "gridlines", ws); }
                    try
                    {
                        // An empty selection string means nothing to restore; the captured value
                        // is normally an address, "A1" at worst.
                        if (was.Selection.Length > 0)
                            ((Worksheet)ws).get_Range(was.Selection).Select();
                    }
                    catch { /* protected sheet, or the selection no longer fits */ }
                    try { win.ScrollRow = was.ScrollRow; win.ScrollColumn = was.ScrollCol; }
                    catch { Refused(notBack, "scroll", ws); }
                });

                // Put the windows back LAST: they were closed before the sheets were touched,
                // so putting them back first would have one window flicker through the whole
                // sweep.
                int reopened = RestoreWindows(app, _wb, _closed);

                note = $"{n} sheet(s)"
                    + (reopened > 0 ? $" · {reopened} window(s) re-opened, renumbered by Excel and without their panes"
                        : "")
                    + RefusedNote(notBack, "not put back");
                // No sheet visited counts as a failed undo; a redo with no sheets is a skip
                // instead.
                return n > 0 ? ActionResult.Done : ActionResult.Failed;
            }

            public ActionResult Redo(Application app, out string note)
            {
                // Put the Pretty Save state BACK, not just the sweep or just the windows,
                // so this mirrors Run - close the extras, then sweep.
                int closedAgain = CloseExtraWindows(app, _wb, out _);
                var refused = new List<string>();
                int n = Sweep(app, _wb, _activeSheet, refused: refused);
                note = $"{n} sheet(s)"
                    + (closedAgain > 0 ? $" · {closedAgain} extra window(s) closed" : "")
                    + RefusedNote(refused, "refused");
                return n > 0 ? ActionResult.Done : ActionResult.Skip;
            }

            // One sheet's view as captured before the sweep.
            internal sealed class SheetView
            {
                public string Name = "";
                public int Zoom;
                public bool Gridlines;
                // Every area of the selection - a single range can only restore the
                // first of several.
                public string Selection = "";
                public int ScrollRow;
                public int ScrollCol;
            }

            internal sealed class WinState
            {
                public double Top, Left, Width, Height;
                /// <summary>
                /// Defaults mirror a fresh Excel window, so a property that could not be read is
                /// restored as Excel's usual value.
                /// </summary>
                public bool Gridlines = true, Headings = true;
                public int ScrollRow = 1, ScrollCol = 1;
                public string Sheet = "";
                public int Zoom = 100;
                public XlWindowState State = XlWindowState.xlNormal;
            }

            internal static List<SheetView> Capture(Application app, Workbook wb, string active)
            {
                var list = new List<SheetView>();
                SheetVisit.Each(app, wb, active, (ws, win) =>
                {
                    var v = new SheetView { Name = ((Worksheet)ws).Name };
                    // An unreadable zoom is recorded as 100, so undo then leaves that sheet at
                    // 100.
                    try { v.Zoom = Convert.ToInt32(win.Zoom, CultureInfo.InvariantCulture); }
                    catch { v.Zoom = 100; }
                    try { v.Gridlines = win.DisplayGridlines; } catch { v.Gridlines = true; }
                    // The whole selection - ctrl-clicked ranges are several areas.
                    try
                    {
                        // Read from app.Selection, which refers to the sheet SheetVisit has just
                        // made active, so each sheet gets its own selection.
                        v.Selection = (app.Selection as Range)?.get_Address(
                            false, false, XlReferenceStyle.xlA1, Type.Missing, Type.Missing) ?? "A1";
                    }
                    catch { v.Selection = "A1"; }
                    try { v.ScrollRow = win.ScrollRow; v.ScrollCol = win.ScrollColumn; } catch { }
                    list.Add(v);
                });
                return list;
            }
        }
    }
}
