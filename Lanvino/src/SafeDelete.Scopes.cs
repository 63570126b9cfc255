/*
 * Small holder classes and structs that carry the state shared by the safe-delete steps, so
 * helpers and delegates read one object instead of many loose variables. RefScope reads a formula
 * once and tests it against sheets and tables, and gathers inbound rectangles per referring sheet.
 * SplitScope builds on a RefScope to sort units and records into kept and gone sides, tallying
 * results in its own lists and counter. FormulaBatch writes queued formulas, merging same-row runs
 * into one write. All fields are public and set by callers, so each must be filled before a method
 * that reads it runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static partial class SafeDelete
    {
        private sealed partial class RefScope
        {
            /// <summary>
            /// True when formula text f refers to any listed sheet (judged with localSheets) or any
            /// listed table. The formula is read once and both tests reuse that answer; empty sheet
            /// and table lists give false.
            /// </summary>
            public bool ReachesAny(
            string f, IEnumerable<string> sheets, IEnumerable<string> tables)
            {
                RefTokens.Answer answer = RefTokens.Read(f, null, null);
                return sheets.Any(d => answer.UsesSheet(d, localSheets)) || tables.Any(answer.UsesTable);
            }

            /// <summary>
            /// For each given sheet found in inboundOf, merges its per-sheet inbound rectangles
            /// into one list keyed by the referring sheet. Example: if sheets A and B both record
            /// rectangles from sheet X, the result has one key X holding A's rectangles then B's.
            /// Given sheets absent from inboundOf add nothing.
            /// </summary>
            public Dictionary<string, List<(int, int, int, int)>> InboundRects(IEnumerable<string> sheets)
            {
                // Case-insensitive keys, so referring sheet names that differ only in case share
                // one list.
                var byS =
                new Dictionary<string, List<(int, int, int, int)>>(
                    StringComparer.OrdinalIgnoreCase
                );
                foreach (string d in sheets)
                {
                    if (!inboundOf.TryGetValue(d, out var r))
                    {
                        continue;
                    }

                    foreach (InboundSheet st in r.Sheets)
                    {
                        // Null entries in Sheets are skipped rather than dereferenced.
                        if (st == null)
                        {
                            continue;
                        }

                        // The list is made on first sight of a referring sheet; later entries
                        // append to it.
                        if (!byS.TryGetValue(st.Sheet, out var v))
                        {
                            byS[st.Sheet] = v = new List<(int, int, int, int)>();
                        }

                        v.AddRange(st.Rects);
                    }
                }

                return byS;
            }
        }

        private sealed class SplitScope
        {
            public HashSet<string> keptNames;
            public List<string> keptTables;
            public List<string> goneNames;
            public List<string> goneTables;
            public Dictionary<string, List<(int, int, int, int)>> goneRects;
            public List<(int, int, int, int)> none;
            public Dictionary<string, List<(int, int, int, int)>> keptRects;
            public List<string> cut;
            public int dropped;
            public List<string> unknown;
            public SafeDelete.RefScope refs;

            /// <summary>
            /// Any name not in keptNames counts as gone, including names that appear on neither
            /// side.
            /// </summary>
            public bool IsGoneName(string n) => !keptNames.Contains(n);

            /// <summary>
            /// Needs at least one reach into the kept side and none into the gone side; a formula
            /// reaching neither side gives false.
            /// </summary>
            public bool OnlyReachesKept(string f) => refs.ReachesAny(f, keptNames, keptTables) && !refs.ReachesAny(f, goneNames, goneTables);

            /// <summary>
            /// Returns true when FreezeInPart decides from the gone and kept rectangles on the
            /// unit's sheet. Otherwise the unit is tallied and false returned: added to cut if it
            /// meets a gone rectangle, counted in dropped if it meets only kept ones, else added to
            /// unknown. Gone is tested first, so a unit meeting both sides lands in cut.
            /// </summary>
            public bool IsFrozenInPart(SafeDelete.Unit u)
            {
                // A sheet with no entry falls back to the shared none list, so the checks below
                // get a list rather than a missing value.
                var goneR = goneRects.TryGetValue(u.Sheet, out var v) ? v : none;
                var keptR = keptRects.TryGetValue(u.Sheet, out var w) ? w : none;
                if (SafeDeletePlan.FreezeInPart(u.Rect, u.Whole, goneR, keptR))
                {
                    return true;
                }

                // Quoted sheet name plus address, for example 'Sales'!A1:B2, used only as the text
                // stored in cut or unknown.
                string d = "'" + u.Sheet + "'!" + TypedCells.SafeAddr(u.Range);
                if (SafeDeletePlan.Meets(u.Rect, goneR))
                {
                    cut.Add(d);
                }
                else if (SafeDeletePlan.Meets(u.Rect, keptR))
                {
                    dropped++;
                }
                else
                {
                    unknown.Add(d);
                }

                return false;
            }

            /// <summary>
            /// Names, series and lists are each judged by their Before formula text.
            /// </summary>
            public bool NameOnlyReachesKept(SafeDelete.NameRec n) => OnlyReachesKept(n.Before);

            public bool SeriesOnlyReachesKept(SafeDelete.SeriesRec s) => OnlyReachesKept(s.Before);

            public bool ListOnlyReachesKept(SafeDelete.ListRec l) => OnlyReachesKept(l.Before);
        }

        private sealed class DoomScope
        {
            public HashSet<string> doomedNames;
            public ICollection<string> localSheets;
            public List<string> tableNames;

            public Func<RefTokens.Answer, bool> test;

            /// <summary>
            /// A failed read (Ok false) never counts as hitting a doomed sheet or table.
            /// </summary>
            public bool HitsDoomed(RefTokens.Answer a) => a.Ok && (doomedNames.Any(d => a.UsesSheet(d, localSheets)) || tableNames.Any(a.UsesTable));
            /// <summary>
            /// When no doomed sheet or table is hit, the answer comes from the caller-set test
            /// delegate, which must be assigned.
            /// </summary>
            public bool IsDoomed(RefTokens.Answer a) => HitsDoomed(a) || test(a);
        }

        private sealed class AreaScope
        {
            public Excel.Range area;

            /// <summary>
            /// Reads HasFormula for column c, rows r1 to r2 inclusive, counted from area's top-left
            /// cell; r1 2 and r2 5 give a 4-by-1 block. Typed object because Excel returns true,
            /// false, or null when the block is mixed.
            /// </summary>
            public object HasFormulaIn(int c, int r1, int r2) => area.Cells[r1, c].Resize[r2 - r1 + 1, 1].HasFormula;
        }

        private sealed class SheetScope
        {
            public Excel.Worksheet ws;
            public ICollection<string> allNames;
            public SafeDeletePlan.Left left;
            public SafeDelete.Readers readers;
        }

        private sealed class ListScope
        {
            public RefTokens.Answer asRef;
            public string whereText;
            public Excel.Range rg;
            public SafeDeletePlan.ListStep step;
            public string @where;
            public int type;
            public int alert;
            public string f1;
            public string f2;
            public SafeDelete.SheetScope outer;

            public bool UsesName(string full) => asRef.UsesName(full, outer.ws.Name, outer.allNames);

            /// <summary>
            /// Builds the quoted location text on first call and caches it in whereText.
            /// </summary>
            public string GetWhere() => whereText ?? (whereText = "'" + outer.ws.Name + "'!" + TypedCells.SafeAddr(rg));

            /// <summary>
            /// Records the reason in outer.left; only when step.KeepText is set does it also queue
            /// a ValRec with the saved validation settings on readers.Vals.
            /// </summary>
            public void Leave(string why)
            {
                outer.left.Add(why);
                if (!step.KeepText)
                {
                    return;
                }

                // Operator stays 1 if reading it from the range throws.
                int op = 1;
                try
                {
                    op = rg.Validation.Operator;
                }
                catch { }

                outer.readers.Vals.Add(
                    new SafeDelete.ValRec
                    {
                        Cells = rg,
                        Where = @where,
                        Type = type,
                        Alert = alert,
                        Operator = op,
                        F1 = f1,
                        F2 = f2,
                    }
                );
            }
        }

        private sealed class FormulaBatch
        {
            public List<(int, int, string)> todo;
            public Excel.Worksheet ws;
            public int failed;

            public void WriteAll()
            {
                for (int i = 0; i < todo.Count;)
                {
                    int j = i + 1;
                    while (
                        j < todo.Count
                        && todo[j].Item1 == todo[i].Item1
                        && todo[j].Item2 == todo[j - 1].Item2 + 1
                    )
                    {
                        j++;
                    }

                    int n = j - i;
                    bool ok = false;
                    if (n > 1)
                    {
                        try
                        {
                            var mat = new object[1, n];
                            for (int k = 0; k < n; k++)
                            {
                                mat[0, k] = todo[i + k].Item3;
                            }

                            FormulaAccessor.Write(ws.Cells[todo[i].Item1, todo[i].Item2].Resize[1, n], mat);
                            ok = true;
                        }
                        catch
                        {
                            ok = false;
                        }
                    }

                    if (!ok)
                    {
                        for (int k = i; k < j; k++)
                        {
                            try
                            {
                                FormulaAccessor.Write(ws.Cells[todo[k].Item1, todo[k].Item2], todo[k].Item3);
                            }
                            catch
                            {
                                failed++;
                            }
                        }
                    }

                    // Continues after the run just written.
                    i = j;
                }
            }
        }

        private sealed class GroupStashes
        {
            public List<SafeDelete.Stash> stashes;
            public List<Excel.Worksheet> made;

            /// <summary>
            /// Pairs a sheet with the stash at the same index i.
            /// </summary>
            public (Excel.Worksheet s, SafeDelete.Stash mine, int i) Pair(Excel.Worksheet s, int i) => (s, stashes[i], i);

            /// <summary>
            /// Deletes every sheet in made via DeleteHidden, then returns null.
            /// </summary>
            public List<Excel.Worksheet> DropMade()
            {
                foreach (var m in made)
                {
                    SafeDelete.DeleteHidden(m, "a half-made group stash");
                }

                return null;
            }
        }

        private struct UnitSweep
        {
            public HashSet<string> seen;
            public List<SafeDelete.Unit> units;
            public string sheet;
            public List<(int, int, int, int)> holes;
        }

        private struct ReaderState
        {
            public bool known;
            public SafeDelete.Readers readers;
            public Excel.Worksheet ws;
        }

        /// <summary>
        /// Corner rows and columns of a cell rectangle.
        /// </summary>
        private struct CellRect
        {
            public int r1;
            public int c1;
            public int r2;
            public int c2;
        }

        private struct Counter
        {
            public int n;
        }

        internal interface IStashHolder
        {
            Excel.Workbook Book { get; }
            bool HasStash { get; }

            bool DropStashes(string why);
        }
    }
}
