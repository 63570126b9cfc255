using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class OutlineGroups
    {
        // Collapsed-or-not groups are not the thing that hides text - a
        // collapsed group is exactly how a sheet keeps 500 detail rows but
        // shows 12 totals. They are reported, because hidden cells can be
        // lying cells - "the total" on a sheet whose per-day rows are
        // collapsed is a number nobody computed. The count requires
        // reading outline levels, which is a per-row COM call, so: for at
        // most MaxLevelReads rows in total across both axes, counted; past
        // that, UNKNOWN. Audit does not silently answer clean when it
        // cannot know.
        internal static int MaxLevelReads
        {
            get
            {
                long? n = Settings.EnvLong("LANVINO_OUTLINE_BUDGET");
                // An unset value, or one that does not fit an int, falls back to 20000 reads. A
                // zero or negative setting is taken as it stands and leaves every run unknown.
                return n == null || n > int.MaxValue ? 20000 : (int)n;
            }
        }

        // One axis of one sheet: which parts of the given hidden runs are
        // nested inside a collapsed group. Reads the outline level per row/
        // column, plus the neighbour on each side of a run; a run that is
        // read past the budget, or cannot be read, goes to `unknown`.
        internal static List<(int, int)> Collapsed(Excel.Worksheet ws,
                                                   bool wholeRows, List<(int, int)>? runs, ref int budget, List<(int, int)>? unknown = null)
        {
            var n = new List<(int, int)>();
            int axis = wholeRows ? ws.Rows.Count : ws.Columns.Count;
            long left = 0;
            foreach ((int s, int e) in runs!)
            {
                int len = e - s + 1;
                // A run costs its own length plus the two neighbours. For example, with 10 reads
                // left, a run of 8 rows needs 10 and is read, while a run of 9 needs 11 and is
                // marked unknown. A skipped run does not spend any budget, so a later, shorter run
                // can still be counted.
                if (len + 2 > budget)
                {
                    left += len;
                    unknown?.Add((s, e));
                    continue;
                }

                try
                {
                    // A run at the sheet's first or last row or column has no neighbour on that
                    // side. Level 1 stands in for it, the same as "not grouped", so a group can
                    // end at the sheet edge and still count as folded inside the run.
                    int before = s > 1 ? Level(ws, wholeRows, s - 1) : 1;
                    int after = e < axis ? Level(ws, wholeRows, e + 1) : 1;
                    var lv = new int[len];
                    int deep = 1;
                    for (int k = 0; k < len; k++)
                    {
                        lv[k] = Level(ws, wholeRows, s + k);
                        deep = Math.Max(deep, lv[k]);
                    }
                    // The budget is charged only after every read has succeeded. A run that throws
                    // partway through has its reads left uncharged.
                    budget -= len + 2;

                    // A run deeper than what its neighbours promise is nested.
                    if (deep < 2) continue;
                    var keep = new bool[len];
                    // Each level from 2 up to the deepest one is scanned separately. A stretch
                    // only disqualifies itself at the level where it touches a neighbour of equal
                    // or greater depth. A deeper stretch nested inside can still be kept.
                    for (int lvl = 2; lvl <= deep; lvl++)
                    {
                        for (int k = 0; k < len; k++)
                        {
                            if (lv[k] < lvl) continue;
                            int a = k;
                            while (k < len && lv[k] >= lvl) k++;
                            int b = k - 1;
                            // A level that carries on past the run's edge
                            // is not a group folded inside this run.
                            if ((a == 0 && before >= lvl) || (b == len - 1 && after >= lvl)) continue;
                            for (int u = a; u <= b; u++) keep[u] = true;
                        }
                    }
                    // The kept positions are merged back into contiguous sheet ranges. For
                    // example, with s = 40 and keep set at offsets 2 to 4, the range added is (42,
                    // 44).
                    int i = 0;
                    while ((i < len))
                    {
                        if (!keep[i]) { i++; continue; }
                        int from = i;
                        while (i < len && keep[i]) i++;
                        n.Add((s + from, s + i - 1));
                    }
                }
                catch (Exception ex)
                {
                    unknown?.Add((s, e));
                    Log.Error($"Groups: outline levels of {(wholeRows ? "rows" : "columns")} {s}-{e} on '{ws.Name}' " +
                              "could not be read - UNKNOWN whether a collapsed group is inside", ex);
                }
            }
            if (left > 0)
            {
                // The message quotes the configured budget, not the amount left. The count covers
                // only runs skipped on this call.
                Log.Info($"Groups: {left:N0} hidden {(wholeRows ? "row" : "column")}(s) on '{ws.Name}' were past the " +
                         $"{MaxLevelReads:N0}-read outline budget - UNKNOWN whether a collapsed group is inside");
            }
            return n;
        }

        private static int Level(Excel.Worksheet ws, bool wholeRows, int at)
        {
            object ix = at;
            object o = wholeRows ? ((Excel.Range)ws.Rows[ix, Type.Missing]).OutlineLevel : ((Excel.Range)ws.Columns[ix, Type.Missing]).OutlineLevel;
            return Convert.ToInt32(o, System.Globalization.CultureInfo.InvariantCulture);
        }

        // Runs minus holes: every run with each hole cut out of it,
        // ordered by where it starts.
        internal static List<(int, int)> Minus(List<(int, int)>? runs,
                                               List<(int, int)>? holes)
        {
            // Holes are cut one at a time against the list built so far. A hole that meets a run
            // in its middle splits it in two. A hole that covers a whole run removes it. Both
            // lists must be non-null.
            var left = new List<(int, int)>(runs!);
            foreach ((int h1, int h2) in holes!)
            {
                var next = new List<(int, int)>();
                foreach ((int r1, int r2) in left)
                {
                    if (h2 < r1 || h1 > r2)
                    {
                        next.Add((r1, r2));
                        continue;
                    }
                    if (h1 > r1) next.Add((r1, h1 - 1));
                    if (h2 < r2) next.Add((h2 + 1, r2));
                }
                left = next;
            }
            // Splitting can reorder pieces, so the result is sorted by start position again.
            // Callers compare these lists position by position.
            return left.OrderBy(p => p.Item1).ToList();
        }

        internal static void Toggle() => Sheet(Mode.Toggle);

        internal static void ExpandWorkbook() => Workbook(expand: true);

        internal static void CollapseWorkbook() => Workbook(expand: false);

        // --- The primitives ------------------------------------------------

        private static (List<(int, int)>? rows, List<(int, int)>? cols) Read(Excel.Worksheet ws)
        {
            var rows = TrimEdit.HiddenRunsOf(ws, true, 1, ws.Rows.Count, out _);
            var cols = TrimEdit.HiddenRunsOf(ws, false, 1, ws.Columns.Count, out _);
            return (rows, cols);
        }

        /// <summary>
        /// A list that could not be read never equals anything, not even another unreadable list.
        /// So the toggle never decides "already collapsed" from a failed read.
        /// </summary>
        private static bool Same(List<(int, int)>? a, List<(int, int)>? b) =>
            a != null && b != null && a.SequenceEqual(b);

        // A sheet whose protection does not allow outlining is not touched:
        // it comes back with `Skipped` set to the reason, and `Protected`
        // when the protection flatly denies it.
        private static Outcome Apply(WriteTx tx, Excel.Workbook wb, Excel.Worksheet ws, Mode mode)
        {
            var r = new Outcome();
            ProtectionAnswer ans = Protection.Allows(ws, SheetPermission.Outline);
            if (ans != ProtectionAnswer.Allowed)
            {
                r.Skipped = Protection.Why(ws, ans);
                r.Protected = ans == ProtectionAnswer.Denied;
                return r;
            }
            // Before / after membership by position - what the edit hid and
            // what it showed is the difference between the two reads.
            var (br, bc) = Read(ws);
            r.Expanded = mode == Mode.Expand;
            using ExcelQuiet quiet = new ExcelQuiet(ws.Application, events: true, label: "Groups");
            List<(int, int)>? ar, ac;
            try
            {
                // tx.Attempting is called before the first write. That lets the caller's
                // tx.Attempted tell a no-op apart from a failed try.
                tx.Attempting();
                // Level 8 is the deepest outline level Excel supports, so 8 shows every group.
                // Level 1 folds everything down to the top level.
                ws.Outline.ShowLevels(r.Expanded ? 8 : 1, r.Expanded ? 8 : 1);
                (ar, ac) = Read(ws);

                // Collapsing changed nothing, so everything is already
                // collapsed - ONLY the toggle mode flips to expand. An
                // explicit collapse or expand keeps its own answer.
                if (mode == Mode.Toggle && Same(br, ar) && Same(bc, ac))
                {
                    r.Expanded = true;
                    ws.Outline.ShowLevels(8, 8);
                    (ar, ac) = Read(ws);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Groups: the outline on '{ws.Name}' could not be changed", ex);
                // A sheet whose outline could not be changed is reported as skipped, which is the
                // same result as a protected one. It leaves Changed false and Edit null.
                r.Skipped = "the outline on '" + ws.Name + "' could not be changed - see the log.";
                return r;
            }

            string word = r.Expanded ? "expanded" : "collapsed";
            if (br == null || bc == null || ar == null || ac == null)
            {
                // Still reported as changed: the outline was rewritten, but
                // without readable runs there is nothing to journal.
                r.Changed = true;
                Log.Info($"Groups: '{ws.Name}' {word}, NOT journalled - its hidden runs could not be read");
                return r;
            }
            // Each pair is (hidden by this edit, shown by this edit). After-minus-before gives the
            // runs that became hidden, and before-minus-after gives the ones that became shown.
            // GroupEdit depends on this order.
            var dr = (Minus(ar, br), Minus(br, ar));
            var dc = (Minus(ac, bc), Minus(bc, ac));
            if (dr.Item1.Count + dr.Item2.Count + dc.Item1.Count + dc.Item2.Count == 0)
            {
                return r; // Already entirely this way.
            }

            r.Changed = true;
            r.Edit = new GroupEdit(wb, ws, r.Expanded ? "Expand All Groups" : "Collapse All Groups", dr, dc);
            Log.Info($"Groups: '{ws.Name}' {word} - rows {dr.Item1.Count} run(s) hidden / {dr.Item2.Count} shown, " +
                     $"columns {dc.Item1.Count} hidden / {dc.Item2.Count} shown");
            return r;
        }

        private static void Sheet(Mode mode)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            if (app.ActiveSheet is not Excel.Worksheet ws || ws.Parent is not Excel.Workbook wb)
            {
                StatusBarSafe.Set(app, "Groups: no worksheet is active.");
                return;
            }
            using WriteTx tx = ActionHistory.Begin(app, "Groups");
            Outcome r = Apply(tx, wb, ws, mode);
            // A protected or failed sheet returns before anything is journalled. The transaction
            // is then disposed without being told that nothing was written.
            if (r.Skipped.Length > 0)
            {
                StatusBarSafe.Set(app, "Groups: " + r.Skipped);
                return;
            }
            string word = r.Expanded ? "expanded" : "collapsed";
            if (!r.Changed)
            {
                // The transaction is told whether a write was attempted, so a true no-op is not
                // recorded as an edit. In toggle mode, no change after both passes means there are
                // no groups at all.
                tx.WroteNothing(tx.Attempted);
                StatusBarSafe.Set(app, mode == Mode.Toggle
                                     ? $"Groups: '{ws.Name}' has no groups to collapse or expand."
                                     : $"Groups: every group on '{ws.Name}' is already {word}.");
                return;
            }
            // Edit is null when the outline changed but its runs could not be read. The change is
            // then reported without an undo hint.
            if (r.Edit != null)
            {
                tx.Journal(r.Edit);
            }
            StatusBarSafe.Set(app, $"Groups: every group on '{ws.Name}' {word}" +
                                 (r.Edit == null ? "." : " - Ctrl+Z puts them back as they were."));
        }

        // The book-wide form: every sheet of the active workbook expanded
        // or collapsed, and one undo puts every sheet back.
        private static void Workbook(bool expand)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            Excel.Workbook? wb = app.ActiveWorkbook;
            if (wb == null)
            {
                StatusBarSafe.Set(app, "Groups: no workbook is active.");
                return;
            }

            string word = expand ? "expanded" : "collapsed";
            int sheets = 0;
            int skipped = 0;
            using WriteTx tx = ActionHistory.Begin(app, "Groups (whole workbook)");
            IAction? edit;
            using (new ExcelQuiet(app, screen: false, events: true, label: "Groups"))
            {
                // SheetOrBook.Run combines the edits from every sheet that returns true into one
                // action, so a single undo covers all of them.
                edit = SheetOrBook.Run(wb, expand ? "Expand All Groups" : "Collapse All Groups", ws =>
                {
                    Outcome r = Apply(tx, wb, ws, expand ? Mode.Expand : Mode.Collapse);
                    if (r.Skipped.Length > 0)
                    {
                        skipped++;
                        return (false, (IAction?)null);
                    }

                    if (!r.Changed) return (false, (IAction?)null);
                    sheets++;
                    return (true, r.Edit);
                });
            }

            string sk = skipped > 0 ? $" {skipped} sheet(s) skipped (protected, or see the log)." : "";
            if (sheets == 0)
            {
                // When some sheets were skipped, the transaction is not marked as having written
                // nothing, because an attempt may have failed partway through.
                if (skipped == 0)
                {
                    tx.WroteNothing(tx.Attempted);
                }
                StatusBarSafe.Set(app, $"Groups: every group in the workbook is already {word}." + sk);
                return;
            }
            if (edit != null)
            {
                tx.Journal(edit);
            }
            StatusBarSafe.Set(app, $"Groups: every group {word} on {sheets:N0} sheet(s)" +
                                  (edit == null ? "." : " - one Ctrl+Z puts them all back.") + sk);
        }

        // What expand/collapse-all changed on one sheet: the runs it hid and
        // the runs it showed, per axis, by position - undone, what it hid is
        // shown and what it showed is hidden again.
        private sealed class GroupEdit : IAction
        {
            private readonly Excel.Workbook _wb;
            private readonly Excel.Worksheet _ws;
            private readonly (List<(int, int)> hidden, List<(int, int)> shown) _rows;
            private readonly (List<(int, int)> hidden, List<(int, int)> shown) _cols;

            internal GroupEdit(Excel.Workbook wb, Excel.Worksheet ws, string label, (List<(int, int)> hidden, List<(int, int)> shown) rows, (List<(int, int)> hidden, List<(int, int)> shown) cols)
            {
                _wb = wb;
                _ws = ws;
                Label = label;
                _rows = rows;
                _cols = cols;
                Where = ActionScope.Describe(wb, ws, "the sheet");
            }

            public string Label { get; }
            public string Where { get; }
            public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);
            public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);
            public ActionResult Undo(Excel.Application app, out string note) => Set(undo: true, out note);
            public ActionResult Redo(Excel.Application app, out string note) => Set(undo: false, out note);
            private ActionResult Set(bool undo, out string note)
            {
                int failed = 0;
                string first = "";
                foreach (bool wholeRows in new[] { true, false })
                {
                    (List<(int, int)> hid, List<(int, int)> shown) = wholeRows ? _rows : _cols;
                    // On undo, what the edit hid is shown and what it showed is hidden. On redo,
                    // the original states are written again. Rows are processed before columns.
                    foreach ((List<(int, int)> runs, bool hidden) in new[] { (hid, !undo), (shown, undo) })
                    {
                        TrimEdit.SetHidden(_ws, wholeRows, runs, hidden, (i, ex) =>
                        {
                            // Only the first failure's message goes into the note. Every failure
                            // is still logged and counted.
                            if (failed++ == 0)
                            {
                                first = ex.Message;
                            }
                            Log.Error($"{Label} on {Where}: {(wholeRows ? "rows" : "columns")} {runs[i].Item1}-{runs[i].Item2} could not be " +
                                      (hidden ? "hidden" : "shown"), ex);
                        }, null);
                    }
                }

                note = $"groups on '{_ws.Name}' {(undo ? "put back as they were" : "changed again")}";
                if (failed == 0)
                {
                    return ActionResult.Done;
                }
                note += $" - {failed} block(s) could NOT be written ({first})";
                return ActionResult.Failed;
            }
        }

        private sealed class Outcome
        {
            public bool Protected;
            public bool Expanded;
            public bool Changed;
            public GroupEdit? Edit;
            public string Skipped = "";
        }

        // Collapses one sheet inside the caller's own WriteTx and hands back
        // whether anything changed, the edit to journal, why the sheet was
        // skipped, and whether its protection denied the change.
        internal static (bool, IAction, string, bool) CollapseForView(WriteTx tx, Excel.Workbook wb, Excel.Worksheet ws)
        {
            // The caller owns the transaction and does the journalling. A null Edit with Changed
            // true means the change happened but cannot be undone.
            Outcome r = Apply(tx, wb, ws, Mode.Collapse);
            return (r.Changed, r.Edit, r.Skipped, r.Protected);
        }

        private enum Mode { Toggle, Expand, Collapse }
    }
}
