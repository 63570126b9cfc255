using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static partial class SafeDelete
    {
        /// <summary>Every undo holder whose stash may still sit in an open workbook.</summary>
        private static readonly List<IStashHolder> Live = new List<IStashHolder>();

        /// <summary>Books saved with a stash in them, waiting for the second save that leaves it out.</summary>
        private static readonly List<Excel.Workbook> Resaves = new List<Excel.Workbook>();

        /// <summary>The worksheet of that name, case ignored; null when there is none.</summary>
        internal static Excel.Worksheet SheetNamed(Excel.Workbook wb, string name)
        {
            foreach (object o in wb.Worksheets)
                try { if (o is Excel.Worksheet ws && string.Equals(ws.Name, name, StringComparison.OrdinalIgnoreCase)) return ws; }
                catch { }
            return null;
        }

        /// <summary>Whether the sheet is still in its workbook: a deleted one answers nothing.</summary>
        internal static bool Alive(Excel.Worksheet ws)
        {
            if (ws == null) return false;
            try { _ = ws.Name; return ws.Parent is Excel.Workbook; }
            catch { return false; }
        }

        /// <summary>The sheet's visibility; visible where it cannot be read.</summary>
        internal static Excel.XlSheetVisibility SafeVisible(Excel.Worksheet ws)
        {
            try { return ws.Visible; } catch { return Excel.XlSheetVisibility.xlSheetVisible; }
        }

        /// <summary>Deletes one of the add-in's own hidden sheets; true once it is gone. A refusal is logged.</summary>
        internal static bool DeleteHidden(Excel.Worksheet ws, string what)
        {
            if (!Alive(ws)) return true;
            try
            {
                using (new ExcelQuiet(ws.Application, true, true, false, false, "Stash", true))
                    ws.Delete();
            }
            catch (Exception ex) { Log.Warn($"Safe Delete: {what} could not be deleted ({NameDelete.FirstLine(ex.Message)})"); }
            return !Alive(ws);
        }

        /// <summary>Whether a formula's reading reaches one of the sheets; one that could not be read does.</summary>
        private static bool UsesAnySheet(RefTokens.Answer a, HashSet<string> sheets) => a != null && sheets.Any(s => a.UsesSheet(s));

        /// <summary>The first few blocks of other-book cells, for the log.</summary>
        private static string CellList(HashSet<(string S, int L, int T, int R, int B)> cells)
            => string.Join(", ", cells.OrderBy(c => c).Take(5).Select(c => $"'{c.S}'!R{c.L}C{c.T}" + (c.L == c.R && c.T == c.B ? "" : $":R{c.R}C{c.B}")))
               + (cells.Count > 5 ? $" (+{cells.Count - 5:N0} more)" : "");

        /// <summary>A value a name points at, as the constant it is frozen to: a number, a text, a truth value,
        /// an error, or an array of them.</summary>
        private static bool TryLiteral(object value2, out string literal, out string why)
        {
            literal = "";
            why = null;
            if (value2 is Array grid && grid.Rank == 2)
            {
                var rows = new List<string>();
                for (int i = 0; i < grid.GetLength(0); i++)
                {
                    var row = new List<string>();
                    for (int j = 0; j < grid.GetLength(1); j++)
                    {
                        if (!Constant(CellValues.At(grid, i, j), out var one, out why)) return false;
                        row.Add(one);
                    }
                    rows.Add(string.Join(",", row));
                }
                literal = "={" + string.Join(";", rows) + "}";
                return true;
            }
            if (!Constant(value2, out var c, out why)) return false;
            literal = "=" + c;
            return true;
        }

        private static bool Constant(object v, out string text, out string why)
        {
            why = null;
            text = v switch
            {
                null => "0",
                double d => d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                bool b => b ? "TRUE" : "FALSE",
                string s => "\"" + s.Replace("\"", "\"\"") + "\"",
                int e => CellValues.ErrorText(e),
                _ => null,
            };
            if (text != null && text.Length <= 255 + 2) return true;
            why = text == null ? "its value (" + v.GetType().Name + ") has no constant form" : "its text is past the 255 characters a constant holds";
            return false;
        }

        /// <summary>One copy of the whole group of sheets, so the links between them come back with Ctrl+Z.
        /// The copies are index-aligned with the sheets; null, with the reason in problems, when it could not be made whole.</summary>
        private static List<Excel.Worksheet> MakeGroupStash(Excel.Workbook wb, List<Excel.Worksheet> sheets, List<Stash> stashes, List<string> problems)
        {
            var g = new GroupStashes { stashes = stashes, made = new List<Excel.Worksheet>() };
            try
            {
                var before = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (object sh in wb.Sheets) if (sh is Excel.Worksheet w) before.Add(w.Name); else if (sh is Excel.Chart ch) before.Add(ch.Name);
                var bookNames = new HashSet<string>(NameDelete.LiveByName(wb).Keys, StringComparer.Ordinal);
                var tables = sheets.Select(s => s.ListObjects.Cast<Excel.ListObject>().Select(t => t.Name).ToList()).ToList();
                _makingSheet++;
                try { ((Excel.Sheets)wb.Worksheets[sheets.Select(s => (object)s.Name).ToArray()]).Copy(Type.Missing, wb.Sheets[wb.Sheets.Count]); }
                finally { _makingSheet--; }
                foreach (object sh in wb.Sheets)
                    if (sh is Excel.Worksheet w && !before.Contains(w.Name)) g.made.Add(w);
                if (g.made.Count != sheets.Count) { problems.Add($"the group copy made {g.made.Count} sheet(s) for {sheets.Count}"); return g.DropMade(); }
                // Names Excel minted on the copy that are not a sheet-local name the copies carry over are removed.
                foreach (var kv in NameDelete.LiveByName(wb))
                {
                    if (bookNames.Contains(kv.Key) || kv.Key.StartsWith("_xl", StringComparison.OrdinalIgnoreCase)) continue;
                    LinkedNames.Split(kv.Key, out var scope, out _);
                    if (scope == null || !g.made.Any(m => string.Equals(m.Name, scope, StringComparison.OrdinalIgnoreCase)))
                        try { kv.Value.Delete(); } catch { Log.Warn($"Safe Delete: the name '{kv.Key}' Excel minted on the group copy could not be removed"); }
                }
                foreach (var (copy, mine, i) in g.made.Select(g.Pair))
                {
                    var own = copy.ListObjects.Cast<Excel.ListObject>().Select(t => t.Name).ToList();
                    mine.Tables = tables[i].Zip(own, (o, s) => (o, s)).ToList();
                    int num = 1; while (SheetNamed(wb, StashSheets.StashPrefix + num) != null) num++;
                    copy.Name = StashSheets.StashPrefix + num;
                    copy.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
                }
                return g.made;
            }
            catch (Exception ex)
            {
                problems.Add("the group copy: " + NameDelete.FirstLine(ex.Message));
                return g.DropMade();
            }
        }

        /// <summary>One block of formulas to freeze to its values.</summary>
        internal sealed class Unit
        {
            internal Excel.Range Range;
            internal TypedCells Values;
            /// <summary>A spill area or array block, written whole or not at all.</summary>
            internal bool Whole;
            internal string Sheet;
            internal (int, int, int, int) Rect;
        }

        /// <summary>The hidden copy that stands in for one deleted sheet until the undo.</summary>
        internal sealed class Stash
        {
            internal Excel.Worksheet Sheet;
            internal string Name;
            internal int Index;
            internal string CodeName = "";
            internal Excel.XlSheetVisibility Visible = Excel.XlSheetVisibility.xlSheetVisible;
            /// <summary>Each table of the sheet and the name its copy has in the stash.</summary>
            internal List<(string, string)> Tables = new List<(string, string)>();
            internal bool InStash;
            internal bool TablesPending;
        }

        /// <summary>A defined name: what it read before, the constant it was frozen to, and what it reads after.</summary>
        internal sealed class NameRec
        {
            internal string Full, Before, After = "", AfterUnread, BeforeR1C1, Seal;
            internal bool Visible = true, Unread;
            internal SafeDeletePlan.Restore? LeftAtRedo;
            /// <summary>The text to put back (R1C1 where it was read), and whether the name belongs to a sheet.</summary>
            internal (string formula, bool localSheet) Old
            {
                get { LinkedNames.Split(Full, out var sheet, out _); return (BeforeR1C1 ?? Before, sheet != null); }
            }
        }

        internal sealed class SeriesRec
        {
            internal Excel.Series Series;
            internal string Where, Before, After, Title;
            internal object XValues, Values;
            internal SafeDeletePlan.Restore? LeftAtRedo;
        }

        internal sealed class ListRec
        {
            internal string Where, Before, After, Seal;
            internal Excel.Range Cells;
            internal int Alert;
            internal SafeDeletePlan.Restore? LeftAtRedo;
        }

        internal sealed class ValRec
        {
            internal string Where, F1 = "", F2 = "", Seal;
            internal Excel.Range Cells;
            internal int Type, Alert, Operator;
            internal bool Unread;
        }

        internal sealed class ControlRec
        {
            internal object Owner;
            internal string Where = "", Fill = "", Link = "", FillSeal, LinkSeal;
            internal bool Unread;
        }

        internal sealed class CellsRec
        {
            internal string Where;
            internal Excel.Worksheet Sheet;
            internal int R1, C1, R2, C2;
            internal object Before, Seal;
            internal bool Unread;
        }

        /// <summary>What the delete rewrote outside the frozen cells, kept so the undo can put it back, and what it could not keep.</summary>
        internal sealed class Readers
        {
            internal Excel.Workbook Book;
            internal readonly List<NameRec> Names = new List<NameRec>();
            internal readonly List<CellsRec> Cells = new List<CellsRec>();
            internal readonly List<ValRec> Vals = new List<ValRec>();
            internal readonly List<ControlRec> Controls = new List<ControlRec>();
            internal readonly List<CfRules.Rule> Rules = new List<CfRules.Rule>();
            /// <summary>Per deleted sheet, its formulas that read another deleted sheet.</summary>
            internal readonly Dictionary<string, List<CellsRec>> Links = new Dictionary<string, List<CellsRec>>(StringComparer.OrdinalIgnoreCase);
            internal readonly List<string> Uncovered = new List<string>();
            internal int NotChecked, NotKept, LinksNotKept, LinkNames;

            /// <summary>What a redo could not read again, and the next undo leaves.</summary>
            internal int Stale => Names.Count(n => n.Unread) + Vals.Count(v => v.Unread) + Cells.Count(c => c.Unread)
                                  + Controls.Count(c => c.Unread) + Rules.Count(r => r.Unread) + Links.Values.Sum(l => l.Count(c => c.Unread));

            /// <summary>Something that reads the sheet and cannot come back with Ctrl+Z.</summary>
            internal void Lose(string what, int count)
            {
                NotKept += count;
                Uncovered.Add(what);
            }

            internal long ApproxBytes =>
                1024L + Names.Sum(n => 96L + 2L * ((n.Before?.Length ?? 0) + (n.BeforeR1C1?.Length ?? 0) + (n.Seal?.Length ?? 0)))
                + Cells.Concat(Links.Values.SelectMany(l => l)).Sum(c => 128L + 64L * (c.R2 - c.R1 + 1) * (c.C2 - c.C1 + 1))
                + Vals.Sum(v => 128L + 2L * (v.F1.Length + v.F2.Length)) + Controls.Count * 256L + Rules.Sum(r => r.ApproxBytes);
        }

        private sealed partial class RefScope
        {
            public ICollection<string> localSheets;
            public Dictionary<string, InboundReply> inboundOf;
        }

        private sealed partial class Entry
        {
            private readonly Excel.Workbook _wb;
            private readonly List<Stash> _stashes;
            private readonly List<IAction> _edits;
            private readonly List<Unit> _units;
            private readonly List<NameRec> _names;
            private readonly List<SeriesRec> _series;
            private readonly List<ListRec> _lists;
            private readonly Readers _readers;
            private bool _oneCopy;
            /// <summary>The edits a row or column change moved since the delete; their cells stay values.</summary>
            private readonly HashSet<IAction> _moved;
            private bool _gone, _handedOver, _redoStarted;
            private string _goneWhy;

            /// <param name="moved">Null for a new delete: each stash then takes its sheet's place, code name
            /// and visibility from the sheet it stands in for, which is still there.</param>
            internal Entry(Excel.Workbook wb, List<Stash> stashes, List<IAction> edits, List<Unit> units, List<NameRec> names,
                           List<SeriesRec> series, List<ListRec> lists, Readers readers, bool oneCopy, HashSet<IAction> moved)
            {
                _wb = wb; _stashes = stashes; _edits = edits; _units = units; _names = names;
                _series = series; _lists = lists; _readers = readers; _oneCopy = oneCopy;
                _moved = moved ?? new HashSet<IAction>();
                Label = "Safe Delete " + string.Join(", ", stashes.Select(s => "'" + s.Name + "'"));
                Where = ActionScope.DescribeWorkbook(wb, "workbook");
                if (moved != null) return;
                foreach (var s in stashes)
                {
                    var live = SheetNamed(wb, s.Name);
                    if (live != null)
                    {
                        try { s.Index = live.Index; } catch { }
                        s.CodeName = CodeNameOf(live);
                        s.Visible = SafeVisible(live);
                    }
                    s.InStash = s.Sheet != null;
                }
            }

            public string Label { get; }
            public string Where { get; }
            public Excel.Workbook Book => _wb;
            private string GoneWhy => _goneWhy ?? "its undo copy is gone";
        }
    }
}
