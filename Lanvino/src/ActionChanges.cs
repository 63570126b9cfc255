using System;
using System.Collections.Generic;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The places one user action changed. Excel raises a SheetChange per place (a cut-paste:
    /// the source and the destination) and finishes the action before any queued macro runs,
    /// so every change noted before that macro belongs to the same action.
    /// </summary>
    internal static class ActionChanges
    {
        private static readonly List<(object Book, string BookName, string Sheet)> _places = new();
        private static readonly HashSet<(string, string)> _given = new();
        private static bool _open;
        private static int _ourWrites;

        /// <summary>Notes a change to this sheet and returns the places of the same action
        /// whose readers are not yet marked: nothing while the action has changed one sheet,
        /// every place once it has changed two or more, or one sheet in whole lines.</summary>
        internal static List<(object Book, string BookName, string Sheet)> Note(Excel.Application app, Excel.Workbook book, string bookName, string sheet, bool whole)
        {
            if (!_open)
            {
                _open = true;
                try { ExcelAsyncUtil.QueueAsMacro(Close); }
                catch (Exception ex) { Log.Info($"Action changes: the end of the action could not be queued ({ex.GetType().Name}) - each change stands alone"); _open = false; }
            }
            bool known = false;
            foreach (var p in _places) if (p.BookName == bookName && string.Equals(p.Sheet, sheet, StringComparison.OrdinalIgnoreCase)) { known = true; break; }
            if (!known) _places.Add((book, bookName, sheet));
            var fresh = new List<(object Book, string BookName, string Sheet)>();
            if (_places.Count < 2 && !whole) { if (!_open) Reset(); return fresh; }
            foreach (var p in _places)
                if (_given.Add((p.BookName, p.Sheet.ToUpperInvariant()))) fresh.Add(p);
            if (!_open) Reset();
            return fresh;
        }

        /// <summary>A write of our own made while the action's changes are handled.</summary>
        internal static void NoteOurWrite() => _ourWrites++;

        private static void Close()
        {
            if (_places.Count > 1 || _ourWrites > 0)
                Log.Info($"Action changes: one action changed {_places.Count} sheet(s){(_ourWrites > 0 ? $", {_ourWrites} write(s) of ours with it" : "")}");
            Reset();
        }

        private static void Reset()
        {
            _places.Clear(); _given.Clear(); _open = false; _ourWrites = 0;
        }
    }
}
