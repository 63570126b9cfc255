using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using ExcelDna.Integration;
using MSExcel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Jump to a cell on a named sheet and remember where the selection was, so that
/// Ctrl+Backspace goes back there, as in a browser, for as long as you keep jumping.
/// </summary>
internal static class GridJump
{
    /// <summary>How many places Back remembers, so one exploratory session cannot turn the bar into a log.</summary>
    internal const int Depth = 20;

    /// <summary>
    /// True while the navigation handlers registered under EventsName are attached; Watch checks it
    /// so the three handlers are never added twice.
    /// </summary>
    static bool Watching => ExcelEvents.Has(EventsName);

    /// <summary>
    /// The key is held only while this is in force. OnKey owns Ctrl+Backspace while it is set,
    /// and it owns it silently - nothing shows that the key is bound - so it is given back after
    /// <see cref="Idle"/> with no jump rather than left on for the rest of the session.
    /// </summary>
    static readonly TimeSpan Idle = TimeSpan.FromMinutes(2);

    const string BackKey = "^{BACKSPACE}";

    /// <summary>
    /// The command that pressing <see cref="BackKey"/> runs, looked up in CommandRegistry.
    /// </summary>
    const string BackId = "grid_jump_back";

    /// <summary>
    /// One remembered place. Book and Sheet are the live objects, so Back can notice that either
    /// has closed; SheetName is kept because the sheet's own name can no longer be read once it is
    /// gone.
    /// </summary>
    private sealed class Place
    {
        internal required Workbook Book;
        internal required Worksheet Sheet;
        internal int Row;
        internal int Col;
        internal string? Selection;
        /// <summary>One Y and one X per window pane, in pane order.</summary>
        internal int[]? PaneRows;
        internal int[]? PaneCols;
        /// <summary>The window's view, used when the panes no longer match the ones captured.</summary>
        internal int ScrollRow;
        internal int ScrollCol;
        internal string SheetName = "";
    }

    /// <summary>
    /// Oldest place first, newest last. Back pops from the end, and a jump that pushes past Depth
    /// drops index 0, so with 20 places held the 21st push loses the oldest.
    /// </summary>
    static readonly List<Place> Stack = new();
    /// <summary>
    /// _bound is true only while OnKey has Ctrl+Backspace mapped to Back. _moving is true while a
    /// move made by this feature is raising events, so those events are not read as the user
    /// moving.
    /// </summary>
    static bool _bound, _moving;
    /// <summary>
    /// Book, sheet, row and column of the last move, matched against later events by Ours. Null
    /// when they could not be read, and then only _moving can mark an event as ours.
    /// </summary>
    static (string, string, int, int)? _landed;
    static MSExcel.Application? _app;

    const string EventsName = "Grid jump";

    static System.Threading.Timer? _idle;

    /// <summary>How many jumps Back will undo.</summary>
    internal static int Count => Stack.Count;

    /// <summary>"2 jumps back" - what Back reports. Empty with nothing to go back to, or while the key is not bound.</summary>
    internal static string BackNote()
    {
        if (Stack.Count == 0 || !_bound) return "";
        return BackWords() + " jumps back" + (Stack.Count > 1 ? $" ({Stack.Count} places)" : "");
    }

    /// <summary>
    /// A cell by name, on a sheet named by hand. Returns false, leaving everything where it
    /// is, when the sheet or the name is not there.
    /// </summary>
    /// <param name="book">
    /// Which open workbook the sheet is in. Null (the default) is the active workbook.
    /// A workbook that is not open is reported, never opened.
    /// </param>
    public static bool To(string sheet, string cell, string? book = null) =>
        Jump(sheet, book, $"{sheet}!{cell}",
             ws => {
                 try { return ws.Range[cell]; }
                 catch { return null; }
             },
             $"'{cell}' is not a place on '{sheet}'");

    public static bool To(string sheet, int row, int col, string? book = null) =>
        Jump(sheet, book, $"{sheet} row {row}, column {col}",
             ws => {
                 // The grid limits are 1,048,576 rows and 16,384 columns. Anything outside them is
                 // reported as a bad place and never sent to Cells.
                 if (row is < 1 or > SheetSizes.LastRow || col is < 1 or > SheetSizes.LastCol) return null;
                 try { return (Range)ws.Cells[row, col]; }
                 catch { return null; }
             },
             $"row {row}, column {col} is not a place on '{sheet}'");

    static bool Jump(string sheet, string? book, string what, Func<MSExcel.Worksheet, Range?> resolve, string badPlace)
    {
        MSExcel.Application app;
        try { app = (MSExcel.Application)ExcelDnaUtil.Application; }
        catch (Exception ex) { Log.Error("Grid jump: no Excel application", ex); return false; }

        try
        {
            // No sheet name is not a failed jump, it is nowhere to go.
            if (string.IsNullOrEmpty(sheet))
                return Say(app, "cymelor: nowhere to jump to (no sheet named)", false);

            // WHICH workbook: the name given, or the active one. A name that is not open is
            // reported as unavailable, never looked for in any other book and never opened.
            MSExcel.Workbook? wb;
            // An empty book name means the active workbook. A named book that is not open returns
            // here, before the null check below, so the message names the missing book.
            if (string.IsNullOrEmpty(book)) wb = app.ActiveWorkbook;
            else if ((wb = XBook.Find(app, book, null)) is null)
                return Say(app, $"cymelor: not jumped - workbook '{book}' is not open (cymelor does not open it for a jump)", false);
            if (wb is null)
                return Say(app, "cymelor: not jumped - no workbook is active", false);

            var ws = Evaluator.FindSheetIn(wb, sheet);
            if (ws is null) return Say(app,
                $"cymelor: not jumped - there is no sheet '{sheet}' in '" + (Commands.LiveName(wb) is { Length: > 0 } title ? title : "the workbook") + "'",
                false);
            Range? target = resolve(ws);
            if (target is null) return Say(app, $"cymelor: not jumped - {badPlace}", false);

            // The name the message reports, settled before the move from the range itself.
            try { what = $"{ws.Name}!{target.get_Address(false, false)}"; } catch { }

            // The place is captured before the move, because the move overwrites the selection and
            // the scroll. A null capture still allows the jump, but nothing is pushed, so there is
            // no way back.
            var here = Capture(app);
            // This is decided before Move, while the selection is still the old one.
            bool same = here is not null && Same(here, wb, ws, target);
            string? failed = Move(app, wb, ws, target);
            if (failed is not null) return Say(app, $"cymelor: could not jump to {what} - {failed}", false);

            // A destination that is already on screen did not move anything, so it is not a place
            // to remember and not a reason to bind Ctrl+Backspace for a jump-back that goes nowhere.
            if (same)
            {
                var win = ((MSExcel._Application)app).ActiveWindow;
                // Landing on the cell the user was already on only counts as a jump when the view
                // has scrolled. Otherwise nothing is pushed and the key is not bound.
                if (win is null || !ViewDiffers(win, here!, out _)) return true;
            }
            if (here is not null)
            {
                Stack.Add(here);
                // The stack is capped at Depth by dropping the oldest place.
                if (Stack.Count > Depth) Stack.RemoveAt(0);
            }
            string bound = Bind(app);
            string msg = $"cymelor: jumped to {what}"
                       + (here is null ? " (where you were could not be read, so there is no jump back)"
                                       : $" · {BackWords()} jumps back"
                                       + bound);
            return Say(app, msg, true);
        }
        catch (Exception ex)
        {
            Log.Error("Grid jump failed", ex);
            return Say(app, $"cymelor: could not jump to {what} ({ex.Message})", false);
        }
    }

    /// <summary>
    /// Jump back to the last remembered place. Reached through the key that a jump binds.
    /// </summary>
    internal static void Back()
    {
        var app = (MSExcel.Application)ExcelDnaUtil.Application;
        // An empty stack also gives the key back, so a stray press does not leave Ctrl+Backspace
        // held.
        if (Stack.Count == 0) { Unbind(app); StatusBarSafe.SetAndLog(app, "cymelor: nothing to jump back to"); return; }

        var p = Stack[Stack.Count - 1];
        // The place is popped before any check, so a place whose book or sheet has gone is
        // discarded rather than retried on the next press.
        Stack.RemoveAt(Stack.Count - 1);

        try
        {
            string? title = Commands.LiveName(p.Book);
            if (title is null) { Done(app, $"cymelor: not jumped back - the workbook you jumped from has closed{More()}"); return; }

            string? current = null;
            // Reading Name throws once the sheet is deleted. A null name is how a vanished sheet
            // is detected.
            try { current = p.Sheet.Name; } catch { }
            if (current is null) { Done(app, $"cymelor: not jumped back - sheet '{p.SheetName}' in '{title}' is gone{More()}"); return; }

            Range cell = (Range)p.Sheet.Cells[p.Row, p.Col];

            // A whole row, column or block comes back as the block it was - activating one cell inside
            // it would shrink it back to that cell, which is not where the user was.
            try { if (p.Selection is { } a) cell = p.Sheet.Range[a]; } catch { }

            // This is held across the move, the re-activation and the scroll restore, so none of
            // the events they raise give the key back. Move sees that the flag is already set and
            // does not clear it.
            _moving = true;
            try
            {
                string? failed = Move(app, p.Book, p.Sheet, cell);
                if (failed is not null) { Done(app, $"cymelor: could not jump back to '{current}' - {failed}{More()}"); return; }

                // Inside a restored block, the active cell goes back to the one the user was on.
                if (p.Selection is not null)
                    try
                    {
                        var anchor = (Range)p.Sheet.Cells[p.Row, p.Col];
                        // The cell is activated only when the block's first cell is not the
                        // remembered cell, because activating inside the selection keeps the
                        // block.
                        if (cell.Row != p.Row || cell.Column != p.Col) anchor.Activate();
                    }
                    catch { }

                RestoreScroll(app, p);
            }
            finally { _moving = false; }

            // The idle clock restarts only while places remain. When the stack is empty, Done
            // unbinds instead.
            if (Stack.Count > 0) Rearm();

            Done(app, $"cymelor: back at {current}!{CellName(p)}{More()}");
        }
        catch (Exception ex)
        {
            // Never silent: an unreported failure here reads as "there is no previous location",
            // which is a confident wrong answer.
            Log.Error("Grid jump back failed", ex);
            Done(app, $"cymelor: could not jump back ({ex.Message}){More()}");
        }
    }

    /// <summary>Forget everything and give the key back.</summary>
    internal static void Shutdown()
    {
        Stack.Clear();
        try { Unbind((MSExcel.Application)ExcelDnaUtil.Application); }
        catch { /* already detached - nothing left to detach from */ }
        try { _idle?.Dispose(); } catch { }
        _idle = null; _app = null;
    }

    /// <summary>
    /// Put the selection on a cell, in a workbook, on a sheet. Always these three
    /// together: a bare reference is to the active workbook, so without the workbook
    /// this lands wherever the user happened to be looking.
    /// </summary>
    static string? Move(MSExcel.Application app, MSExcel.Workbook wb, MSExcel.Worksheet ws, MSExcel.Range target)
    {
        // Where the move lands - the book as well as the sheet and the cell - so the events
        // it raises are known as this feature's and do not give the key back.
        try { _landed = (Commands.LiveName(wb) ?? "", ws.Name, target.Row, target.Column); }
        catch { _landed = null; }

        // Claimed only when nothing else has: Back holds it around its own move and releases it itself.
        bool own = !_moving;
        // The flag is raised around Reveal.ToWhy so that events fired during the move are counted
        // as ours even when _landed is null.
        _moving = true;
        try { return Reveal.ToWhy(app, target); }
        finally { if (own) _moving = false; }
    }

    /// <summary>Whether an event belongs to a move this feature made, as opposed to the user's.</summary>
    static bool Ours(string? book, string? sheet, int row, int col)
    {
        if (_moving) return true;
        var d = _landed;
        if (d is null) return false;
        var (wantBook, wantSheet, wantRow, wantCol) = d.Value;
        // A null book or sheet from the event is not compared, so an event that cannot name them
        // is matched on what it can name.
        if (book is not null && !string.Equals(book, wantBook, StringComparison.OrdinalIgnoreCase)) return false;
        if (sheet is not null && !string.Equals(sheet, wantSheet, StringComparison.OrdinalIgnoreCase)) return false;
        // Row 0 is "no cell known in that direction", which the move never is.
        return row == 0 || (row == wantRow && col == wantCol);
    }

    // The user moving on their own - selection, sheet or workbook - gives the key back to Excel.

    static void OnSelection(object sh, MSExcel.Range target)
    {
        try
        {
            string? sheetName = (sh as Worksheet)?.Name;
            // LiveName is used so the name compares the same way as the _landed book.
            string? bookName = (sh as Worksheet)?.Parent is Workbook w ? Commands.LiveName(w) : null;
            if (!Ours(bookName, sheetName, target.Row, target.Column))
                UserMoved("you moved the selection");
        }
        catch { }
    }

    static void OnSheet(object sh)
    {
        try
        {
            string? sheetName = ((sh as Worksheet)?.Name) ?? ((sh as Chart)?.Name);
            string? bookName = (sh as Worksheet)?.Parent is Workbook w ? Commands.LiveName(w) : null;
            if (!Ours(bookName, sheetName, 0, 0)) UserMoved("you switched sheet");
        }
        catch { }
    }

    static void OnBook(Workbook wb)
    {
        try { if (!Ours(Commands.LiveName(wb), null, 0, 0)) UserMoved("you switched workbook"); }
        catch { }
    }

    static void UserMoved(string why)
    {
        // When the key is not held, or Watch never recorded an app, there is nothing to give back.
        if (!_bound || _app is null) return;
        Log.Info($"Grid jump: Ctrl+Backspace given back to Excel - {why}");
        Unbind(_app);
    }

    static Place? Capture(MSExcel.Application app)
    {
        try
        {
            var wb = app.ActiveWorkbook;
            var ws = app.ActiveSheet as Worksheet;
            var sel = app.ActiveCell;
            var win = app.ActiveWindow;
            // A chart sheet or an empty window gives a null capture, so there is no jump back from
            // it.
            if (wb is null || ws is null || sel is null || win is null) return null;

            var p = new Place
            {
                Book = wb, Sheet = ws, SheetName = ws.Name, Row = sel.Row, Col = sel.Column,
                ScrollRow = win.ScrollRow, ScrollCol = win.ScrollColumn,
            };

            // How far every pane was scrolled, in the window's one-based pane order
            // (a single unsplit window is still one pane).
            try
            {
                int count = win.Panes.Count;
                var rows = new int[count];
                var cols = new int[count];
                for (int i = 0; i < count; i++)
                {
                    // Panes are one-based in Excel, so index i is stored for pane i + 1.
                    var pane = win.Panes[i + 1];
                    rows[i] = pane.ScrollRow;
                    cols[i] = pane.ScrollColumn;
                }
                p.PaneRows = rows;
                p.PaneCols = cols;
            }
            catch
            {
                // When the panes cannot be read, only the window's scroll is kept, and
                // RestoreScroll falls back to it.
                p.PaneRows = null;
                p.PaneCols = null;
            }

            // A block of more than one cell on this sheet is remembered as the block.
            try
            {
                // The block is kept only when the selection is a range on the captured sheet with
                // more than one cell. CountLarge is used because a whole-sheet selection overflows
                // an int count.
                if (app.Selection is Range whole && whole.Worksheet is { } s && s.Name == ws.Name
                    && Convert.ToInt64(whole.CountLarge, CultureInfo.InvariantCulture) > 1)
                    p.Selection = whole.get_Address(false, false, XlReferenceStyle.xlA1);
            }
            catch { }

            return p;
        }
        catch { return null; }
    }

    /// <summary>
    /// Whether the place the user is standing in, as captured, is the single cell the move
    /// lands on - the same book, sheet and cell.
    /// </summary>
    static bool Same(Place here, Workbook wb, Worksheet ws, Range target)
    {
        try
        {
            // If SameBookAnswer gives no answer, the books are treated as different, so the jump
            // is remembered.
            return XBook.SameBookAnswer(here.Book, wb).Is(out bool sameBook) && sameBook
                && string.Equals(here.SheetName, ws.Name, StringComparison.OrdinalIgnoreCase)
                && here.Selection is null
                && here.Row == target.Row && here.Col == target.Column
                && Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture) == 1;
        }
        catch { return false; }
    }

    /// <summary>
    /// Put every pane back where the user left it, or the window's view when the panes no
    /// longer match the ones captured. A pane that cannot be set is left as it is.
    /// </summary>
    static void RestoreScroll(MSExcel.Application app, Place p)
    {
        var win = ((MSExcel._Application)app).ActiveWindow;
        if (win is null) return;

        bool panes;
        // Nothing is written when the view already matches, which avoids scroll events and
        // TraceFollow notices for no change.
        try { if (!ViewDiffers(win, p, out panes)) return; }
        catch { return; }

        // TraceFollow is told before and after the scroll writes.
        TraceFollow.OnScrolled();
        try
        {
            if (panes)
            {
                for (int i = 0; i < p.PaneRows!.Length; i++)
                {
                    try
                    {
                        var pane = win.Panes[i + 1];
                        if (pane.ScrollRow != p.PaneRows[i]) pane.ScrollRow = p.PaneRows[i];
                        if (pane.ScrollColumn != p.PaneCols![i]) pane.ScrollColumn = p.PaneCols[i];
                    }
                    catch { }
                }
                return;
            }

            try { if (win.ScrollRow != p.ScrollRow) win.ScrollRow = p.ScrollRow; } catch { }
            try { if (win.ScrollColumn != p.ScrollCol) win.ScrollColumn = p.ScrollCol; } catch { }
        }
        finally { TraceFollow.OnScrolled(); }
    }

    /// <summary>Whether the window's view is not where the place was captured; <paramref name="panes"/> says pane by pane.</summary>
    static bool ViewDiffers(MSExcel.Window win, Place p, out bool panes)
    {
        // The view is compared pane by pane only when the pane count still matches the captured
        // one, for example after the window has been split or unsplit since. Otherwise the
        // window's overall scroll is compared.
        panes = p.PaneRows is not null && p.PaneCols is not null && win.Panes.Count == p.PaneRows.Length;
        if (!panes)
            return win.ScrollRow != p.ScrollRow || win.ScrollColumn != p.ScrollCol;

        for (int i = 0; i < p.PaneRows!.Length; i++)
        {
            var pane = win.Panes[i + 1];
            if (pane.ScrollRow != p.PaneRows[i] || pane.ScrollColumn != p.PaneCols![i]) return true;
        }
        return false;
    }

    static string CellName(Place p)
    {
        try { return p.Selection ?? ((Range)p.Sheet.Cells[p.Row, p.Col]).get_Address(false, false, XlReferenceStyle.xlA1); }
        catch { return $"row {p.Row}, column {p.Col}"; }
    }

    /// <summary>Bind Ctrl+Backspace to Back while there is somewhere to go back to. Returns a note for the message, empty when all is well.</summary>
    static string Bind(MSExcel.Application app)
    {
        if (Stack.Count == 0) return "";
        // When the key is already bound, a new jump only restarts the idle clock.
        if (_bound) { Rearm(); return ""; }

        var command = CommandRegistry.ById(BackId);
        if (command is null) return " (the jump-back command is not registered)";

        // Back already has Ctrl+Backspace in Settings, so the key is bound there.
        if (KeyCodes.Canonical(Settings.KeyFor(command)) == KeyCodes.Canonical(BackKey)) return "";

        var holder = CommandRegistry.HolderOf(BackKey, BackId, Settings.KeyFor);
        // The key is never taken from another command that holds it in Settings.
        if (holder is not null) return $" (Ctrl+Backspace is {holder.Label} in Settings, so it is not taken)";

        try
        {
            app.OnKey(BackKey, command.Macro);
            _bound = true;
        }
        catch (Exception ex)
        {
            Log.Error("Grid jump: Excel refused Ctrl+Backspace for Back", ex);
            return " (Excel refused Ctrl+Backspace)";
        }
        // The watch and the clock start only after OnKey succeeds, so a refused key does not leave
        // handlers attached.
        Watch(app);
        Rearm();
        return "";
    }

    /// <summary>Restart the clock after which an unused key is given back.</summary>
    static void Rearm()
    {
        try
        {
            // One timer is created lazily and reused. Its callback runs on a pool thread, so the
            // unbind is queued as a macro to run on Excel's thread.
            _idle ??= new System.Threading.Timer(_ =>
            {
                try { ExcelAsyncUtil.QueueAsMacro(() => UserMoved("two minutes without a jump")); }
                catch { }
            }, null, Timeout.Infinite, Timeout.Infinite);
            _idle.Change(Idle, Timeout.InfiniteTimeSpan);
        }
        catch (Exception ex)
        {
            Log.Info($"Grid jump: idle clock not started ({ex.GetType().Name}) - the key goes back on your next move");
        }
    }

    static void Watch(MSExcel.Application app)
    {
        if (Watching) return;
        _app = app;
        try
        {
            ExcelEvents.SheetSelectionChange.Add(EventOrder.Navigation, EventsName, (SheetEvent e) => OnSelection(e.Sheet, e.Target));
            ExcelEvents.SheetActivate.Add(EventOrder.Navigation, EventsName, OnSheet);
            ExcelEvents.WorkbookActivate.Add(EventOrder.Navigation, EventsName, OnBook);
        }
        catch (Exception ex)
        {
            // A partial attach is removed, leaving no handlers, so the idle clock alone gives the
            // key back.
            ExcelEvents.Remove(EventsName);
            Log.Info($"Grid jump: navigation watch not attached ({ex.GetType().Name}) - the key goes back after two minutes");
        }
    }

    static void Unwatch(MSExcel.Application app) => ExcelEvents.Remove(EventsName);

    static void Unbind(MSExcel.Application app)
    {
        try { _idle?.Change(Timeout.Infinite, Timeout.Infinite); } catch { }
        Unwatch(app);
        // The clock and the watch stop even when the key is not bound.
        if (!_bound) return;

        // Another command holds Ctrl+Backspace in Settings now, so its binding is left alone.
        if (CommandRegistry.HolderOf(BackKey, "", Settings.KeyFor) is not null)
        {
            // When another command holds the key in Settings, that command's binding is left alone
            // and only this feature's claim is dropped.
            _bound = false;
            return;
        }

        try
        {
            // Passing Type.Missing to OnKey restores Excel's own handling of the key. If it fails,
            // _bound stays true, so a later Unbind tries again.
            app.OnKey(BackKey, Type.Missing);
            _bound = false;
        }
        catch (Exception ex)
        {
            Log.Info($"Grid jump: Ctrl+Backspace could not be given back yet ({ex.GetType().Name}) - retried at the next Back");
        }
    }

    static string BackWords()
    {
        var command = CommandRegistry.ById(BackId);
        string key = command is null ? "" : Settings.KeyFor(command);
        // The key Back has in Settings is described. With no key set, the fallback text is
        // Ctrl+Backspace.
        return !string.IsNullOrEmpty(key) ? KeyCodes.Describe(key) : "Ctrl+Backspace";
    }

    static string More() =>
        Stack.Count != 0 ? $" · {Stack.Count} more to jump back" : "";

    static void Done(MSExcel.Application app, string msg)
    {
        if (Stack.Count == 0) Unbind(app);
        StatusBarSafe.SetAndLog(app, msg);
    }

    static bool Say(MSExcel.Application app, string msg, bool ok)
    {
        StatusBarSafe.SetAndLog(app, msg);
        return ok;
    }
}
