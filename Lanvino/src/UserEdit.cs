using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// One of the user's own edits, as the shadow recorder saw it: each area's cells before and
    /// after, on one sheet. Undo writes the before form back, redo the after form, each only
    /// where the area still shows the other side (<see cref="BlockReplay{T}"/>).
    /// </summary>
    internal sealed class UserEdit : IAction, IActionSize, ISnapshotReach
    {
        private readonly Excel.Workbook _wb;
        private readonly Excel.Worksheet _ws;
        private readonly string _wbName, _wsName;
        private readonly List<(string Addr, TypedCells Cells)> _before, _after;
        private readonly BlockReplay<(string Addr, TypedCells Cells)> _replay = new();

        private UserEdit(Excel.Workbook wb, Excel.Worksheet ws, List<(string, TypedCells, TypedCells)> changes)
        {
            _wb = wb;
            _ws = ws;
            _wbName = ActionScope.NameOf(wb, "workbook");
            _wsName = ActionScope.NameOf(ws, "sheet");
            _before = changes.Select(c => (c.Item1, c.Item2)).ToList();
            _after = changes.Select(c => (c.Item1, c.Item3)).ToList();
            // The same form the typing watch and the fill chain build to recognise this edit.
            Where = _wbName + " / " + _wsName + "!" + string.Join(",", _before.Select(b => b.Addr));
        }

        /// <summary>The areas of one change on one sheet, each with its cells before and after.</summary>
        internal static IAction Make(Excel.Workbook wb, Excel.Worksheet ws, List<(string, TypedCells, TypedCells)> changes)
            => new UserEdit(wb, ws, changes);

        public string Label => "Your edit";
        public string Where { get; }
        public long ApproxBytes => 256 + _before.Sum(b => 64 + b.Addr.Length * 2 + b.Cells.Bytes)
            + _after.Sum(a => a.Cells.Bytes) + _replay.RetryBytes(t => t.Cells.Bytes);
        public IReadOnlyList<Excel.Worksheet> ReachedSheets => new[] { _ws };

        /// <summary>Whether the last undo or redo called a write at all.</summary>
        internal bool AttemptedWrite => _replay.AttemptedWrite;

        /// <summary>Excel's own undo or redo did this step: nothing retained is replayed.</summary>
        internal void AcceptNativeCompletion() => _replay.AcceptExternalCompletion();

        /// <summary>The same sheet and the same areas, in order.</summary>
        internal bool AddrsMatch(Excel.Workbook wb, Excel.Worksheet ws, List<string> addrs)
            => OnSheet(ActionScope.NameOf(wb, ""), ActionScope.NameOf(ws, ""))
               && addrs.SequenceEqual(_before.Select(b => b.Addr), StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether a change Excel made itself is this edit undone (the cells show the before form)
        /// or, with <paramref name="redone"/>, done again (the after form).
        /// </summary>
        internal bool MatchesNativeMove(Excel.Workbook wb, Excel.Worksheet ws, List<(string, TypedCells)> incoming, bool redone)
        {
            var side = redone ? _after : _before;
            if (!AddrsMatch(wb, ws, incoming.Select(i => i.Item1).ToList())) return false;
            for (int i = 0; i < side.Count; i++)
                if (!TypedCells.Same(side[i].Cells, incoming[i].Item2)) return false;
            return true;
        }

        /// <summary>The formula before and after, when this edit changed one formula cell at <paramref name="where"/> into another.</summary>
        internal bool TryFormulaEdit(Excel.Workbook wb, Excel.Worksheet ws, string where, out string before, out string after)
        {
            before = after = null;
            if (!AddrsMatch(wb, ws, new List<string> { where })) return false;
            TypedCells b = _before[0].Cells, a = _after[0].Cells;
            if (b.Count != 1 || a.Count != 1 || b.At(0, 0).Kind != CellKind.Formula || a.At(0, 0).Kind != CellKind.Formula) return false;
            before = b.At(0, 0).Text;
            after = a.At(0, 0).Text;
            return true;
        }

        internal bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
            => OnSheet(wbName, wsName) && _before.Any(b => ActionHistory.AddrReaches(b.Addr, wholeRows, index));

        internal Excel.Range TargetRange() => ActionHistory.UnionOf(_ws, _before.Select(b => b.Addr).ToList());

        public bool OnSheet(string wbName, string wsName)
            => string.Equals(wbName, _wbName, StringComparison.OrdinalIgnoreCase)
               && string.Equals(wsName, _wsName, StringComparison.OrdinalIgnoreCase);

        public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);

        public ActionResult Undo(Excel.Application app, out string note) => Run(true, out note);
        public ActionResult Redo(Excel.Application app, out string note) => Run(false, out note);

        private ActionResult Run(bool undoing, out string note)
        {
            int applied = _replay.Run(_before, _after, undoing, t => t.Addr,
                t => (t.Addr, TypedCells.Read(_ws.Range[t.Addr])),
                (x, y) => TypedCells.Same(x.Cells, y.Cells),
                (t, _) => t.Cells.Write(_ws.Range[t.Addr]), out note);
            return applied > 0 ? ActionResult.Done : applied == 0 ? ActionResult.Skip : ActionResult.Failed;
        }
    }
}
