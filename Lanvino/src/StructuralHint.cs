using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Slide-to-keep: the user's own row and column inserts and deletes, and the Cut or Copy an
    /// Insert Cut/Copied Cells moves, left as a hint in the undo chain before Excel runs them, so
    /// its recorded positions slide with the change instead of being dropped. From the ribbon's
    /// repurposed commands the band is read off the selection; from a key, the right-click menu
    /// or a dialog it is read off the change event (<see cref="CompletePending"/>).
    /// </summary>
    internal static class StructuralHint
    {
        private const string Label = "Slide-to-keep";
        private const int WM_RBUTTONDOWN = 0x0204, VK_SHIFT = 0x10, VK_CONTROL = 0x11, VK_MENU = 0x12;
        private static readonly TimeSpan PendingFor = TimeSpan.FromSeconds(10);

        // The whole-line block the last Cut or Copy took.
        private sealed class Source
        {
            internal Workbook Wb = null!;
            internal Worksheet Ws = null!;
            internal bool IsCut, WholeRows;
            internal int Top, Count;
        }

        // An insert or delete whose band only its change event can tell. IsInsert null: the
        // right-click menu, where Excel's undo list says which it was.
        private sealed class Pending
        {
            internal bool? IsInsert;
            internal string From = "";
            internal int Row, Col, Rows, Cols;
            internal DateTime At;
        }

        private static Source? _source;
        private static Pending? _pending;
        private static DismissHooks? _keys, _menu;

        [DllImport("user32.dll")] private static extern short GetKeyState(int vk);

        internal static void LeaveForCommand(Application app, string command, string from)
        {
            try
            {
                if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb || app.Selection is not Range sel) return;
                switch (command)
                {
                    case "Cut":
                    case "Copy":
                        if (Settings.Current.SlideMoves) NoteSource(wb, ws, sel, command == "Cut");
                        return;
                    case "CellsInsertSmart":
                    case "CellsInsertDialog":
                        if (LeavePasteInsert(app, wb, ws, sel, from)) return;
                        // On whole lines the insert is that many lines; on cells Excel (or its dialog) picks the shift.
                        var whole = command == "CellsInsertSmart" ? WholeBand(ws, sel.Areas[1], true) : null;
                        if (whole is { } w) Hint(wb, ws, new List<(bool, int, int, bool)> { w }, command, from);
                        else Pend(true, from, sel);
                        return;
                    default:
                        bool rows = command.StartsWith("SheetRows", StringComparison.Ordinal);
                        var bands = new List<(bool, int, int, bool)>();
                        foreach (Range a in sel.Areas)
                            if (AddrMath.CommandBand(command, rows ? a.Row : a.Column, rows ? a.Rows.Count : a.Columns.Count) is { } b) bands.Add(b);
                        // Applied from the bottom up, each band's index holds as the ones before it land.
                        if (bands.Count > 0) Hint(wb, ws, bands.OrderByDescending(b => b.Item2).ToList(), command, from);
                        return;
                }
            }
            catch (Exception ex) { Log.Info($"{Label}: {command} from the {from} left no hint ({ex.GetType().Name}: {ex.Message}) - the undo chain takes it as a gap"); }
        }

        /// <summary>The change event a pending insert or delete raised: its band is the event's
        /// whole rows or columns. A partial shift, or a pending hint older than 10 s, leaves none.</summary>
        internal static void CompletePending(object sh, Range target)
        {
            var p = _pending;
            if (p is null) return;
            _pending = null;
            try
            {
                if (DateTime.UtcNow - p.At > PendingFor || sh is not Worksheet ws || ws.Parent is not Workbook wb) return;
                bool wholeRows = Convert.ToInt64(target.Columns.Count) >= ws.Columns.Count;
                if (!wholeRows && Convert.ToInt64(target.Rows.Count) < ws.Rows.Count) return;
                bool? isInsert = p.IsInsert ?? FromUndoList(wb.Application);
                if (isInsert is not bool ins) { Log.Info($"{Label}: the {p.From}'s change could not be told an insert or a delete - the undo chain takes it as a gap"); return; }
                int index = wholeRows ? target.Row : target.Column, count = wholeRows ? target.Rows.Count : target.Columns.Count;
                var band = p.Row > 0 ? AddrMath.DialogBand(ins, p.Row, p.Col, p.Rows, p.Cols, wholeRows, index, count) : (wholeRows, index, count, ins);
                if (band is { } b) Hint(wb, ws, new List<(bool, int, int, bool)> { b }, ins ? "insert" : "delete", p.From);
            }
            catch (Exception ex) { Log.Info($"{Label}: the {p.From}'s change could not be read ({ex.GetType().Name})"); }
        }

        internal static void InstallContextMenuAtIdle()
        {
            if (!Settings.Current.SlideContextMenu) return;
            ExcelAsyncUtil.QueueAsMacro(() =>
            {
                if (_menu is not null) return;
                _menu = new DismissHooks(() => { }, onMouse: (msg, _) =>
                {
                    // The right-click menu's Insert or Delete runs with no callback of ours; its change event completes this.
                    if (msg == WM_RBUTTONDOWN && Settings.Current.SlideContextMenu) _pending = new Pending { From = "right-click menu", At = DateTime.UtcNow };
                    return false;
                });
                _menu.Start();
                if (!_menu.Installed) Log.Info($"{Label}: the right-click hook was refused - inserts and deletes from the menu are taken as gaps");
            });
        }

        internal static void UninstallContextMenu() { _menu?.Stop(); _menu = null; }

        internal static void InstallInputHooks()
        {
            if (_keys is not null || !(Settings.Current.SlideKeyboard || Settings.Current.SlideMoves)) return;
            _keys = new DismissHooks(() => { }, onKey: OnKey);
            _keys.Start();
            if (!_keys.Installed) Log.Info($"{Label}: the keyboard hook was refused - Ctrl+- and Ctrl++ are taken as gaps");
        }

        internal static void UninstallInputHooks() { _keys?.Stop(); _keys = null; _pending = null; _source = null; }

        // Inside the hook no COM is called: an insert or delete waits for its change event, a
        // cut or copy reads the selection once Excel is idle again. No key is ever swallowed.
        private static bool OnKey(int vk)
        {
            bool Down(int k) => (GetKeyState(k) & 0x8000) != 0;
            switch (AddrMath.KeyGesture(vk, Down(VK_CONTROL), Down(VK_SHIFT), Down(VK_MENU)))
            {
                case "insert" when Settings.Current.SlideKeyboard:
                    _pending = new Pending { IsInsert = true, From = "keyboard", At = DateTime.UtcNow }; break;
                case "delete" when Settings.Current.SlideKeyboard:
                    _pending = new Pending { IsInsert = false, From = "keyboard", At = DateTime.UtcNow }; break;
                case "cut" when Settings.Current.SlideMoves:
                case "copy" when Settings.Current.SlideMoves:
                    bool cut = AddrMath.KeyGesture(vk, Down(VK_CONTROL), Down(VK_SHIFT), false) == "cut";
                    ExcelAsyncUtil.QueueAsMacro(() => LeaveForCommand((Application)ExcelDnaUtil.Application, cut ? "Cut" : "Copy", "keyboard"));
                    break;
            }
            return false;
        }

        private static void NoteSource(Workbook wb, Worksheet ws, Range sel, bool isCut)
        {
            _source = null;
            if (sel.Areas.Count != 1 || WholeBand(ws, sel, true) is not { } b) return;
            _source = new Source { Wb = wb, Ws = ws, IsCut = isCut, WholeRows = b.Item1, Top = b.Item2, Count = b.Item3 };
        }

        // An Insert Cut/Copied Cells: the bands come from the noted source and the destination.
        private static bool LeavePasteInsert(Application app, Workbook wb, Worksheet ws, Range sel, string from)
        {
            var s = _source;
            if (s is null || !ClipboardKeep.ExcelCopyLive(app)) return false;
            int destTop = s.WholeRows ? sel.Row : sel.Column, destCount = s.WholeRows ? sel.Rows.Count : sel.Columns.Count;
            bool same = XBook.SameSheet(s.Ws, ws);
            if (s.IsCut) _source = null;
            if (s.IsCut && !same)
            {
                if (AddrMath.CrossCutBands(s.WholeRows, s.Top, s.Count, destTop) is not { } x) return true;
                var steps = new List<StructuralHintQueue.Step> { new(wb.Name, ws.Name, x.shelf.Select(b => (b.wholeRows, b.index, b.count, b.isInsert)).ToList()) };
                if (x.shrink is { } shrink) steps.Add(new(s.Wb.Name, s.Ws.Name, shrink.Select(b => (b.wholeRows, b.index, b.count, b.isInsert)).ToList()));
                steps.Add(new(wb.Name, ws.Name, x.land.Select(b => (b.wholeRows, b.index, b.count, b.isInsert)).ToList()));
                ActionHistory.HintStructuralMulti(steps);
                Log.Info($"{Label}: Insert Cut Cells from '{s.Ws.Name}' to '{ws.Name}' ({from}) hinted on both sheets");
                return true;
            }
            var bands = AddrMath.PasteInsertBands(s.IsCut, s.WholeRows, s.Top, s.Count, destTop, destCount, same);
            if (bands is not null) Hint(wb, ws, bands.Select(b => (b.wholeRows, b.index, b.count, b.isInsert)).ToList(), s.IsCut ? "Insert Cut Cells" : "Insert Copied Cells", from);
            return true;
        }

        private static (bool, int, int, bool)? WholeBand(Worksheet ws, Range a, bool isInsert)
        {
            if (Convert.ToInt64(a.Columns.Count) >= ws.Columns.Count) return (true, a.Row, a.Rows.Count, isInsert);
            if (Convert.ToInt64(a.Rows.Count) >= ws.Rows.Count) return (false, a.Column, a.Columns.Count, isInsert);
            return null;
        }

        private static void Pend(bool isInsert, string from, Range sel)
            => _pending = new Pending { IsInsert = isInsert, From = from, Row = sel.Row, Col = sel.Column, Rows = sel.Rows.Count, Cols = sel.Columns.Count, At = DateTime.UtcNow };

        // Excel's newest undo entry names the menu's choice.
        private static bool? FromUndoList(Application app)
        {
            ExcelUndoList.Depth(app, out var top);
            return top.IndexOf("Insert", StringComparison.OrdinalIgnoreCase) >= 0 ? true
                : top.IndexOf("Delete", StringComparison.OrdinalIgnoreCase) >= 0 ? false : null;
        }

        private static void Hint(Workbook wb, Worksheet ws, List<(bool, int, int, bool)> bands, string what, string from)
        {
            ActionHistory.HintStructuralSequence(wb.Name, ws.Name, bands);
            Log.Info($"{Label}: {what} from the {from} on '{ws.Name}' hinted ({string.Join(", ", bands.Select(b => (b.Item4 ? "+" : "-") + b.Item3 + (b.Item1 ? " row(s) at " : " col(s) at ") + b.Item2))})");
        }
    }
}
