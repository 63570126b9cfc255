using System;
using System.Collections.Generic;
using System.Linq;
using Rewrite = Lanvino.BreakNames.Rewrite;
using Substitutions = Lanvino.BreakNames.Substitutions;

namespace Lanvino
{
    /// <summary>
    /// Which rewrites Break Names writes, which it leaves, and which names it may then delete.
    /// No Excel here: the reads come in as plain values, the way SafeDeletePlan takes them.
    /// </summary>
    internal sealed class BreakNamesPlan
    {
        /// <summary>A reader that could not be read keeps every name: it may be the one that uses it.</summary>
        internal const bool UnreadReaderKeepsItsNames = true;

        internal enum Verdict { Unused, CellsRead, NamesUnknown, Redefined, DefinitionUnread, Outside, LargeSheetUnread, ReaderUnread }

        /// <summary>The names the cells still read after the write, and how many cells could not say.</summary>
        internal sealed class CellReads
        {
            internal readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal int Unknown;
            internal string UnknownCost => $"{Unknown:N0} formula(s) whose names could not be read - every name they may use is kept";
        }

        /// <summary>One column run of rewritten cells, as it reads on the sheet before the write.</summary>
        internal sealed class RunSeen
        {
            internal int FirstRow, Col, LastRow;
            internal object[] Formula, Formula2;
            /// <summary>The run holds no array and no spill.</summary>
            internal bool Plain;
            /// <summary>Per row, where the run is not plain: whether that cell alone is.</summary>
            internal bool?[] CellPlain;
            /// <summary>Why the run could not be read; null when it was.</summary>
            internal string Unread;
        }

        /// <summary>Cells written in one block: a column run, with the formulas it held before.</summary>
        internal sealed class Unit
        {
            internal List<Rewrite> Cells;
            internal int FirstRow, LastRow, Col;
            internal object[] Old;
        }

        /// <summary>Everything outside the cells that may still read a name.</summary>
        internal sealed class Witnesses
        {
            /// <summary>Each formula, with the sheet it is read from (null: the workbook).</summary>
            internal readonly List<(string, string)> Outside = new List<(string, string)>();
            internal Dictionary<string, RefTokens.Answer> Answers = new Dictionary<string, RefTokens.Answer>();
            /// <summary>Each name's definition; null where it could not be read.</summary>
            internal Dictionary<string, string> Present = new Dictionary<string, string>(StringComparer.Ordinal);
            /// <summary>Bare names spelled in text the parser could not read.</summary>
            internal readonly HashSet<string> PrefixUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> TextUsed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal int TextNamesUnknown;
            internal readonly List<string> NotRead = new List<string>();
            internal readonly List<string> LargeUnread = new List<string>();
            /// <summary>Why no name may be deleted at all; null when the readers were read.</summary>
            internal string CoreUnread;
        }

        internal readonly Dictionary<string, List<Rewrite>> BySheet = new Dictionary<string, List<Rewrite>>(StringComparer.OrdinalIgnoreCase);
        internal readonly List<Rewrite> LandedCells = new List<Rewrite>();
        internal CellReads Cells { get; private set; }
        internal List<string> Substituted { get; private set; } = new List<string>();
        internal int Written => LandedCells.Count;
        internal int Left { get; private set; }
        internal int Redecided { get; private set; }
        internal int NoLongerRewritten { get; private set; }
        private int _notPutBack;
        internal bool ChangedCells => Written + _notPutBack > 0;

        internal static string Tally(string what, IReadOnlyList<string> items, int shown = 3) => SafeDeletePlan.Tally(what, items, shown);

        internal static BreakNamesPlan Of(Substitutions subs)
        {
            var plan = new BreakNamesPlan { Cells = CellsRead(subs, false), Substituted = subs.Substituted };
            foreach (var c in subs.Cells) plan.Add(c);
            return plan;
        }

        /// <summary>A redo: only the cells that landed, each with the engine's rewrite now. One it rewrites
        /// differently was redecided; one it no longer rewrites is left as it is.</summary>
        internal static BreakNamesPlan Redo(Substitutions subs, List<Rewrite> landed)
        {
            var plan = new BreakNamesPlan { Cells = CellsRead(subs, false), Substituted = subs.Substituted };
            var now = new Dictionary<(string, int, int), Rewrite>();
            foreach (var c in subs.Cells) now[(c.Sheet.ToUpperInvariant(), c.Row, c.Col)] = c;
            foreach (var was in landed)
            {
                if (!now.TryGetValue((was.Sheet.ToUpperInvariant(), was.Row, was.Col), out var c)) { plan.NoLongerRewritten++; continue; }
                if (!string.Equals(c.Formula, was.Formula, StringComparison.Ordinal)) plan.Redecided++;
                plan.Add(c);
            }
            return plan;
        }

        private void Add(Rewrite c)
        {
            if (!BySheet.TryGetValue(c.Sheet, out var list)) BySheet[c.Sheet] = list = new List<Rewrite>();
            list.Add(c);
        }

        /// <summary>What the cells read that the engine does not rewrite; <paramref name="rewritesRead"/>: its rewrites
        /// are cells still reading their names too (the check after a write).</summary>
        internal static CellReads CellsRead(Substitutions subs, bool rewritesRead)
        {
            var reads = new CellReads { Unknown = subs.NamesUnknown };
            reads.Names.UnionWith(subs.StillUsed);
            reads.Names.UnionWith(subs.LeftNames);
            foreach (var c in subs.LeftCells)
                if (c.Names == null) reads.Unknown++; else reads.Names.UnionWith(c.Names);
            if (rewritesRead) foreach (var c in subs.Cells) reads.Names.UnionWith(c.Names);
            return reads;
        }

        /// <summary>The rewrites as column runs of adjacent rows: (first row, column, last row).</summary>
        internal static IEnumerable<(int, int, int)> Runs(List<Rewrite> cells)
        {
            var sorted = cells.OrderBy(c => c.Col).ThenBy(c => c.Row).ToList();
            for (int i = 0; i < sorted.Count;)
            {
                int j = i + 1;
                while (j < sorted.Count && sorted[j].Col == sorted[i].Col && sorted[j].Row == sorted[j - 1].Row + 1) j++;
                yield return (sorted[i].Row, sorted[i].Col, sorted[j - 1].Row);
                i = j;
            }
        }

        /// <summary>Whether one row of a run needs its own look: only where the run as a whole is not plain.</summary>
        internal static bool AskCell(RunSeen run, int i) => run.Unread == null && !run.Plain;

        /// <summary>A sheet's rewrites cut into write units. A cell in an array or spill, or in a run that could
        /// not be read, is left - and the names it uses are kept.</summary>
        internal List<Unit> Cut(string sheet, List<Rewrite> cells, List<RunSeen> runs, List<string> notes)
        {
            var units = new List<Unit>();
            var at = cells.ToDictionary(c => (c.Row, c.Col));
            foreach (var run in runs)
            {
                var mine = Enumerable.Range(run.FirstRow, run.LastRow - run.FirstRow + 1).Select(r => at[(r, run.Col)]).ToList();
                if (run.Unread != null)
                {
                    foreach (var c in mine) CellLeft(c);
                    notes.Add($"'{sheet}' R{run.FirstRow}C{run.Col}:R{run.LastRow}C{run.Col} could not be read ({run.Unread}) - its {mine.Count:N0} formula(s) were left");
                    continue;
                }
                int left = 0;
                for (int i = 0; i < mine.Count;)
                {
                    if (!run.Plain && run.CellPlain[i] != true) { CellLeft(mine[i]); left++; i++; continue; }
                    int j = i + 1;
                    while (j < mine.Count && (run.Plain || run.CellPlain[j] == true)) j++;
                    units.Add(new Unit
                    {
                        Cells = mine.GetRange(i, j - i), FirstRow = run.FirstRow + i, LastRow = run.FirstRow + j - 1, Col = run.Col,
                        Old = (run.Formula2 ?? run.Formula).Skip(i).Take(j - i).Select(o => o as string).ToArray(),
                    });
                    i = j;
                }
                if (left > 0) notes.Add($"{left:N0} formula(s) in '{sheet}' R{run.FirstRow}C{run.Col}:R{run.LastRow}C{run.Col} sit in an array or a spill - left as they are");
            }
            return units;
        }

        internal void Landed(Rewrite c) => LandedCells.Add(c);

        /// <summary>A cell left as it was: it still reads its names.</summary>
        internal void CellLeft(Rewrite c)
        {
            Left++;
            Cells.Names.UnionWith(c.Names);
        }

        /// <summary>A cell whose value changed and whose old formula would not go back: it changed, and what it reads is not known.</summary>
        internal void CellNotPutBack(Rewrite c)
        {
            _notPutBack++;
            Cells.Names.UnionWith(c.Names);
        }

        internal void LeaveSheet(string sheet)
        {
            if (BySheet.TryGetValue(sheet, out var cells)) foreach (var c in cells) CellLeft(c);
        }

        /// <summary>Each name against the cells' reads and, where given, the definitions now: one redefined since
        /// (or gone) is not the name that was captured.</summary>
        internal static IEnumerable<(string, Verdict)> Candidates(IEnumerable<(string, string)> names, CellReads reads, Dictionary<string, string> present)
        {
            foreach (var (name, refersTo) in names)
            {
                if (present != null)
                {
                    if (!present.TryGetValue(name, out var now)) { yield return (name, Verdict.Redefined); continue; }
                    if (now == null) { yield return (name, Verdict.DefinitionUnread); continue; }
                    if (refersTo != null && !string.Equals(now, refersTo, StringComparison.Ordinal)) { yield return (name, Verdict.Redefined); continue; }
                }
                yield return (name, reads.Names.Contains(name) ? Verdict.CellsRead
                                  : reads.Unknown > 0 ? Verdict.NamesUnknown : Verdict.Unused);
            }
        }

        /// <summary>Each candidate against everything outside the cells.</summary>
        internal static List<(string, Verdict)> Deletes(List<string> candidates, Witnesses w)
        {
            var names = w.Present.Keys.ToList();
            return candidates.Select(name =>
            {
                var bare = NameDelete.Bare(name);
                bool used = w.TextUsed.Contains(bare) || w.TextUsed.Contains(name) || w.PrefixUsed.Contains(bare)
                    || w.Outside.Any(o => o.Item1.Length > 0 && w.Answers.TryGetValue(o.Item1, out var a) && a.UsesName(name, o.Item2, names));
                var verdict = used ? Verdict.Outside
                    : w.TextNamesUnknown > 0 ? Verdict.NamesUnknown
                    : w.LargeUnread.Count > 0 ? Verdict.LargeSheetUnread
                    : UnreadReaderKeepsItsNames && w.NotRead.Count > 0 ? Verdict.ReaderUnread
                    : !w.Present.TryGetValue(name, out var def) || def == null ? Verdict.DefinitionUnread
                    : Verdict.Unused;
                return (name, verdict);
            }).ToList();
        }

        internal static string FirstUnreadReader(Witnesses w) => w.NotRead.FirstOrDefault();

        /// <summary>The outside formulas the parser could not read.</summary>
        internal static List<string> Refused(Witnesses w)
            => w.Outside.Select(o => o.Item1).Where(f => f.Length > 0 && w.Answers.TryGetValue(f, out var a) && !a.Ok).Distinct().ToList();

        internal string NothingToRewrite(string scope) => "Break Names: no formula on " + scope + " uses a name that can be replaced by its cells. Nothing was changed.";

        internal string NoneWritable() => $"Break Names: none of the {BySheet.Values.Sum(l => l.Count):N0} formula(s) could be written (see the log). Nothing was changed.";

        /// <summary>The outcome line of one run.</summary>
        internal string Line(string scope, int deleted, int kept, int inUse, string keptBecause, int unreadKept, string unreadReader)
            => $"Break Names: {Written:N0} formula(s) on {scope} now read their cells directly"
               + (Left > 0 ? $" · {Left:N0} left as they were" : "")
               + (_notPutBack > 0 ? $" · {_notPutBack:N0} could NOT be put back - see the log" : "")
               + (deleted > 0 ? $" · {deleted:N0} unused name(s) deleted" : "")
               + (kept > 0 ? $" · {kept:N0} name(s) kept" + (inUse > 0 ? $" ({inUse:N0} still in use)" : "") : "")
               + (keptBecause != null ? " - " + keptBecause : "")
               + (unreadKept > 0 && unreadReader != null ? $" · {unreadKept:N0} kept as {unreadReader} could not be read" : "");

        internal string RedoLine(int kept, string keptBecause)
            => $"{Written:N0} formula(s) read their cells again"
               + (Redecided > 0 ? $" ({Redecided:N0} with what their names point at now)" : "")
               + (Left + NoLongerRewritten > 0 ? $" · {Left + NoLongerRewritten:N0} left as they are" : "")
               + (kept > 0 ? $" · {kept:N0} name(s) kept" + (keptBecause != null ? " - " + keptBecause : "") : "");
    }
}
