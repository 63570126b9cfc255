using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Trim's undo entry: the rows (or columns) from a line to the sheet's end, deleted and hidden.
    /// Before the delete it holds what the delete takes - the used part's formats, line sizes and
    /// levels, merges, the defined names wholly inside, the band's hidden runs and the window's
    /// gridlines. Undo shows the band and puts those back; redo deletes and hides it again.
    /// The static helpers read and write hidden runs for Unhide and Groups as well.
    /// </summary>
    internal sealed class TrimEdit : IAction, IActionSize, ISealableAction, IStructuralAction
    {
        /// <summary>The wall-clock ceiling for one trim's capture; past it the trim runs unjournalled.</summary>
        internal static long BudgetMs { get; set; } = 2000;

        /// <summary>The most visible areas a hidden-run read walks before it gives up.</summary>
        private const int MaxAreas = 20000;
        /// <summary>Cells per formats capture, so each XML read stays small.</summary>
        private const int ChunkCells = 50000;

        private readonly Excel.Workbook _wb;
        private readonly Excel.Worksheet _ws;
        private readonly bool _rows;
        private readonly int _line, _end;
        private readonly ViewCapture _view;
        private readonly List<(int, int)> _hiddenBefore;
        private readonly List<ICaptured> _parts = new List<ICaptured>();
        private bool _sealed;

        private TrimEdit(Excel.Workbook wb, Excel.Worksheet ws, bool wholeRows, int line, int end, ViewCapture view, List<(int, int)> hidden)
        {
            _wb = wb; _ws = ws; _rows = wholeRows; _line = line; _end = end; _view = view; _hiddenBefore = hidden;
            Where = ActionScope.Describe(wb, ws, "the sheet");
        }

        public string Label => "Trim";
        public string Where { get; }
        /// <summary>Half of a trim that cut rows and columns both; the other half is its neighbour in one composite.</summary>
        internal bool TwoAxis { get; set; }
        /// <summary>What the capture could not read; Ctrl+Z leaves it as the delete left it.</summary>
        internal List<string> NotRead { get; } = new List<string>();
        internal List<string> NamesNotReadInFull { get; } = new List<string>();
        internal string Summary => $"{Noun} {_line:N0}-{_end:N0} on '{ActionScope.NameOf(_ws, "sheet")}': {_parts.Count} capture(s), "
            + $"{_hiddenBefore.Count} hidden run(s) before" + (_view != null ? ", gridlines" : "") + (TwoAxis ? " (one half of a two-axis trim)" : "");
        public long ApproxBytes => 512 + _hiddenBefore.Count * 16L + _parts.Sum(p => p.ApproxBytes);
        private string Noun => _rows ? "rows" : "columns";

        public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);
        public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);
        public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index) => OnSheet(wbName, wsName);

        /// <summary>Reads the after-state of every capture, once the band is deleted, hidden and the gridlines set.</summary>
        internal void Seal()
        {
            if (_sealed) return;
            _sealed = true;
            foreach (ICaptured p in _parts)
                try { p.Seal(); }
                catch (Exception ex) { Log.Error($"Trim: the after-state of {p.What} could not be sealed", ex); }
            try { _view?.Seal(); } catch { }
        }

        public void SealAfter() => Seal();

        internal bool SetGridlines(bool on, out string note)
        {
            note = "";
            return _view == null || _view.Set(on, out note);
        }

        internal bool HideBand(out string note) => HideBand(_ws, _rows, _line, _end, out note);

        public ActionResult Undo(Excel.Application app, out string note)
        {
            var failed = new List<string>();
            try
            {
                Band(_ws, _rows, _line, _end).Hidden = false;
                SetHidden(_ws, _rows, _hiddenBefore, true, (i, ex) => failed.Add($"{Noun} {_hiddenBefore[i].Item1:N0}-{_hiddenBefore[i].Item2:N0} could not be hidden again"));
            }
            catch (Exception ex) { failed.Add($"the {Noun} could not be shown ({NameDelete.FirstLine(ex.Message)})"); }
            Put(Side.Before, failed);
            if (_view != null && _view.Restore(Side.Before, out string grid) == Restored.Failed) failed.Add(grid);
            return Done(failed, "put back", out note);
        }

        public ActionResult Redo(Excel.Application app, out string note)
        {
            var failed = new List<string>();
            Excel.Range zone = Band(_ws, _rows, _line, _end);
            // The zone was empty when it was cut; anything typed there since is not deleted blind.
            double filled;
            try { filled = app.WorksheetFunction.CountA(zone); } catch { filled = double.NaN; }
            if (filled != 0d)
            {
                note = $"Trim on {Where}: {Noun} {_line:N0}-{_end:N0} no longer count as empty - nothing was deleted";
                return ActionResult.Failed;
            }
            try { zone.Delete(); }
            catch (Exception ex) { note = $"Trim on {Where}: {Noun} could not be deleted again ({NameDelete.FirstLine(ex.Message)})"; return ActionResult.Failed; }
            // The names inside took #REF! with the delete; their sealed after-state says so.
            Put(Side.After, failed, p => p is NameCapture);
            if (!HideBand(out string hide)) failed.Add(hide);
            if (_view != null && _view.Restore(Side.After, out string grid) == Restored.Failed) failed.Add(grid);
            return Done(failed, "trimmed again", out note);
        }

        private void Put(Side side, List<string> failed, Func<ICaptured, bool> only = null)
        {
            foreach (ICaptured p in _parts)
            {
                if (only != null && !only(p)) continue;
                try { if (p.Restore(side, out string w) == Restored.Failed) failed.Add(w); }
                catch (Exception ex) { failed.Add(p.What + ": " + NameDelete.FirstLine(ex.Message)); }
            }
        }

        private ActionResult Done(List<string> failed, string verb, out string note)
        {
            note = $"{Noun} {_line:N0}-{_end:N0} on '{ActionScope.NameOf(_ws, "sheet")}' {verb}";
            if (failed.Count == 0) return ActionResult.Done;
            note += $" - {failed.Count} part(s) could NOT be written ({failed[0]})";
            return ActionResult.Failed;
        }

        /// <summary>
        /// Reads what the cut would take. Refused when authored content lies in the zone; unjournalled
        /// when something it would take cannot be put back; otherwise the edit to journal.
        /// </summary>
        internal static CaptureOutcome TryCapture(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws, Excel.Range zone, bool wholeRows,
            int line, int end, List<string> namesInside, ViewCapture view, out TrimEdit edit, out string refusal, out string lost,
            out string tableLost, out List<string> uncovered)
        {
            edit = null;
            uncovered = new List<string>();
            var clock = Stopwatch.StartNew();
            TrimFacts f = Facts(ws, wholeRows, line, out tableLost);
            CaptureOutcome outcome = TrimRules.Decide(f, out refusal, out lost);
            if (outcome != CaptureOutcome.Journalled) return outcome;
            int doomed = TrimRules.DoomedRules(f).Count;
            if (doomed > 0) uncovered.Add($"{doomed} conditional-format rule(s) wholly past the line");
            uncovered.AddRange(f.CfUnread);
            if (TrimRules.NotChecked(f) is string unchecked_ && unchecked_.Length > 0) uncovered.Add(unchecked_);

            string noun = wholeRows ? "rows" : "columns";
            List<(int, int)> hidden = HiddenRunsOf(ws, wholeRows, line, end, out string why);
            if (hidden == null) { lost = $"the hidden {noun} past the line ({why})"; return CaptureOutcome.Unjournalled; }
            var te = new TrimEdit(wb, ws, wholeRows, line, end, view, hidden);
            try
            {
                Excel.Range used = ws.UsedRange;
                int last = wholeRows ? used.Row + used.Rows.Count - 1 : used.Column + used.Columns.Count - 1;
                int lo = wholeRows ? used.Column : used.Row;
                int hi = lo + (wholeRows ? used.Columns.Count : used.Rows.Count) - 1;
                if (last >= line)
                {
                    // Only the used part holds formats or sizes of its own; past it every line is as
                    // Excel makes it, which the delete puts back anyway.
                    Answer<LinesCapture> lineRead = LinesCapture.Of(wb, ws, Band(ws, wholeRows, line, last), wholeRows);
                    if (!lineRead.Is(out LinesCapture lines)) { lost = $"the {noun}' sizes ({lineRead.Why})"; return CaptureOutcome.Unjournalled; }
                    te._parts.Add(lines);
                    int step = Math.Max(1, ChunkCells / (hi - lo + 1));
                    for (int a = line; a <= last; a += step)
                    {
                        Excel.Range area = Part(ws, wholeRows, a, Math.Min(last, a + step - 1), lo, hi);
                        Answer<XmlFormatsCapture> read = XmlFormatsCapture.Of(wb, ws, area, new CaptureClock());
                        if (!read.Is(out XmlFormatsCapture formats)) { lost = $"the formats of {TypedCells.SafeAddr(area)} ({read.Why})"; return CaptureOutcome.Unjournalled; }
                        te._parts.Add(formats);
                        if (clock.ElapsedMilliseconds > BudgetMs) { lost = $"the capture passed its {BudgetMs:N0} ms budget"; return CaptureOutcome.Unjournalled; }
                    }
                    Excel.Range region = Part(ws, wholeRows, line, last, lo, hi);
                    if (TrimRules.Touching(f.Merges, wholeRows, line) > 0)
                    {
                        Answer<MergesCapture> read = MergesCapture.Of(wb, ws, region);
                        if (read.Is(out MergesCapture merges)) te._parts.Add(merges);
                        else te.NotRead.Add($"the merged cells past the line ({read.Why})");
                    }
                }
                foreach (string full in namesInside)
                {
                    Excel.Name n = wb.Names.Cast<Excel.Name>().FirstOrDefault(x => string.Equals(x.Name, full, StringComparison.OrdinalIgnoreCase));
                    NameCapture nc = n != null ? NameCapture.Read(wb, n, full, false) : null;
                    if (nc == null || nc.BeforeUnread != null) te.NamesNotReadInFull.Add(full);
                    else te._parts.Add(nc);
                }
            }
            catch (Exception ex)
            {
                Log.Error($"Trim: the capture of '{ActionScope.NameOf(ws, "sheet")}' failed", ex);
                lost = "the capture failed (" + NameDelete.FirstLine(ex.Message) + ")";
                return CaptureOutcome.Unjournalled;
            }
            if (clock.ElapsedMilliseconds > BudgetMs) { lost = $"the capture passed its {BudgetMs:N0} ms budget"; return CaptureOutcome.Unjournalled; }
            Log.Info($"Trim: captured in {clock.ElapsedMilliseconds} ms - {te.Summary}");
            edit = te;
            return CaptureOutcome.Journalled;
        }

        /// <summary>What lies in or about the zone, read for <see cref="TrimRules.Decide"/>; a kind that cannot be read is named, not guessed.</summary>
        private static TrimFacts Facts(Excel.Worksheet ws, bool wholeRows, int line, out string tableLost)
        {
            var f = new TrimFacts { WholeRows = wholeRows, Line = line };
            string sheet = ActionScope.NameOf(ws, "sheet"), table = "";
            void Read(string what, List<string> unread, Action read)
            {
                try { read(); }
                catch (Exception ex) { unread.Add($"{what} on '{sheet}' (unread: {NameDelete.FirstLine(ex.Message)})"); }
            }
            Read("the notes", f.AuthoredUnread, () => { foreach (Excel.Comment c in ws.Comments) f.Notes.Add(Rect((Excel.Range)c.Parent)); });
            Read("the threaded comments", f.AuthoredUnread, () =>
            {
                if (!TryMember(ws, "CommentsThreaded", out object threads, out bool absent)) { if (absent) return; throw new InvalidOperationException("not readable"); }
                int n = threads != null && TryMember(threads, "Count", out object count, out _) ? Convert.ToInt32(count, CultureInfo.InvariantCulture) : 0;
                for (int i = 1; i <= n; i++)
                    if (TryCall(threads, "Item", out object tc, new object[] { i }) && TryMember(tc, "Parent", out object at, out _) && at is Excel.Range r) f.Threaded.Add(Rect(r));
                    else throw new InvalidOperationException("a thread could not be placed");
            });
            Read("the shapes", f.AuthoredUnread, () =>
            {
                foreach (object s in ws.Shapes)
                {
                    if (!TryMember(s, "TopLeftCell", out object a, out _) || !TryMember(s, "BottomRightCell", out object b, out _) || !(a is Excel.Range tl) || !(b is Excel.Range br))
                        throw new InvalidOperationException("a shape could not be placed");
                    int? type = TryMember(s, "Type", out object t, out _) ? Convert.ToInt32(t, CultureInfo.InvariantCulture) : (int?)null;
                    bool? text = TryMember(s, "TextFrame2", out object frame, out _) && frame != null && TryMember(frame, "HasText", out object has, out _) ? Convert.ToInt32(has, CultureInfo.InvariantCulture) != 0 : (bool?)null;
                    var r = new TrimRect(tl.Row, tl.Column, br.Row, br.Column);
                    (TrimRules.ShapeAuthored(type, text) ? f.AuthoredShapes : f.Shapes).Add(r);
                }
            });
            Read("the hyperlinks", f.Unreadable, () =>
            {
                foreach (object h in ws.Hyperlinks)
                    if (TryMember(h, "Range", out object r, out _) && r is Excel.Range at) f.Hyperlinks.Add(Rect(at));
            });
            Read("the data validation", f.Unreadable, () =>
            {
                Answer<Excel.Range> v = SheetRead.Special(ws, Excel.XlCellType.xlCellTypeAllValidation);
                if (!v.Is(out Excel.Range cells)) throw new InvalidOperationException(v.Why);
                if (cells != null) foreach (Excel.Range a in cells.Areas) f.Validation.Add(Rect(a));
            });
            Read("the conditional formats", f.CfUnread, () =>
            {
                foreach (Excel.FormatCondition c in ws.Cells.FormatConditions)
                    f.CfRules.Add(c.AppliesTo.Areas.Cast<Excel.Range>().Select(Rect).ToArray());
            });
            Read("the merged cells", f.Unreadable, () =>
            {
                // Only whether the used part past the line holds a merge is asked; its shape is
                // the merges capture's to read.
                Excel.Range used = ws.UsedRange;
                int last = wholeRows ? used.Row + used.Rows.Count - 1 : used.Column + used.Columns.Count - 1;
                int lo = wholeRows ? used.Column : used.Row;
                if (last < line) return;
                Excel.Range past = Part(ws, wholeRows, line, last, lo, lo + (wholeRows ? used.Columns.Count : used.Rows.Count) - 1);
                if (!(past.MergeCells is bool none && !none)) f.Merges.Add(Rect(past));
            });
            try { foreach (Excel.ListObject lo in ws.ListObjects) { table = lo.Name; _ = lo.Range.Row; } table = ""; }
            catch (Exception ex) { Log.Info($"Trim: Excel table '{table}' on '{sheet}' could not be read ({ex.Message})"); }
            tableLost = table.Length > 0 ? "Excel table '" + table + "'" : "";
            return f;
        }

        private static TrimRect Rect(Excel.Range r) => new TrimRect(r.Row, r.Column, r.Row + r.Rows.Count - 1, r.Column + r.Columns.Count - 1);

        private static Excel.Range Part(Excel.Worksheet ws, bool wholeRows, int a, int b, int lo, int hi)
            => wholeRows ? ws.Range[ws.Cells[a, lo], ws.Cells[b, hi]] : ws.Range[ws.Cells[lo, a], ws.Cells[hi, b]];

        /// <summary>Whole rows (or columns) <paramref name="from"/> to <paramref name="to"/>.</summary>
        internal static Excel.Range Band(Excel.Worksheet ws, bool wholeRows, int from, int to)
            => wholeRows ? ws.Range[ws.Rows[from], ws.Rows[to]] : ws.Range[ws.Columns[from], ws.Columns[to]];

        internal static bool HideBand(Excel.Worksheet ws, bool wholeRows, int line, int end, out string note)
        {
            string noun = wholeRows ? "rows" : "columns";
            try
            {
                Band(ws, wholeRows, line, end).Hidden = true;
                note = $"{noun} {line:N0}-{end:N0} hidden";
                return true;
            }
            catch (Exception ex)
            {
                note = $"the {noun} from {line:N0} could not be hidden ({Protection.Classify(ws, SheetPermission.Outline, ex).Text})";
                return false;
            }
        }

        /// <summary>
        /// The hidden runs of rows (or columns) <paramref name="from"/> to <paramref name="to"/>, in order;
        /// null, with <paramref name="why"/>, when they could not be read.
        /// </summary>
        internal static List<(int, int)> HiddenRunsOf(Excel.Worksheet ws, bool wholeRows, int from, int to, out string why)
        {
            why = null;
            Answer<Excel.Range> read = SheetRead.Special(Band(ws, wholeRows, from, to), Excel.XlCellType.xlCellTypeVisible, null, ws);
            if (!read.Is(out Excel.Range shown)) { why = read.Why; return null; }
            var runs = new List<(int Lo, int Hi)>();
            try
            {
                if (shown != null)
                {
                    int areas = 0;
                    foreach (Excel.Range a in shown.Areas)
                    {
                        if (++areas > MaxAreas) { why = $"more than {MaxAreas:N0} visible blocks"; return null; }
                        int at = wholeRows ? a.Row : a.Column;
                        runs.Add((at, at + (wholeRows ? a.Rows.Count : a.Columns.Count) - 1));
                    }
                }
            }
            catch (Exception ex) { why = NameDelete.FirstLine(ex.Message); return null; }
            // No visible cell at all leaves the whole span as one hidden run.
            return HiddenRuns.Gaps(runs, from, to).Select(g => (g.Lo, g.Hi)).ToList();
        }

        /// <summary>Writes the hidden state run by run; a run that fails goes to <paramref name="failed"/> by its index and the rest carry on.</summary>
        internal static void SetHidden(Excel.Worksheet ws, bool wholeRows, List<(int, int)> runs, bool hidden, Action<int, Exception> failed, Action attempting = null)
        {
            for (int i = 0; i < runs.Count; i++)
            {
                try
                {
                    attempting?.Invoke();
                    Band(ws, wholeRows, runs[i].Item1, runs[i].Item2).Hidden = hidden;
                }
                catch (Exception ex) { failed(i, ex); }
            }
        }

        /// <summary>
        /// The last line Trim must keep: the content's, or an Excel table's where one runs further
        /// (<paramref name="table"/> names it). Null, with <paramref name="unread"/>, when either cannot be read.
        /// </summary>
        internal static int? KeepEdge(Excel.Worksheet ws, bool wholeRows, out string unread, out string table)
        {
            unread = "";
            int content;
            try { content = SheetExtent.LastContent(ws, wholeRows); }
            catch (Exception ex) { table = ""; unread = "the last " + (wholeRows ? "row" : "column") + " with content (" + NameDelete.FirstLine(ex.Message) + ")"; return null; }
            int? tables = TableEdge(ws, wholeRows, out table);
            if (!tables.HasValue) { unread = "the Excel tables"; return null; }
            if (tables.Value <= content) { table = ""; return content; }
            return tables.Value;
        }

        /// <summary>The last line any Excel table reaches, 0 with none; <paramref name="table"/> names the one that reaches it. Null when the tables cannot be read.</summary>
        internal static int? TableEdge(Excel.Worksheet ws, bool wholeRows, out string table)
        {
            table = "";
            int edge = 0;
            try
            {
                foreach (Excel.ListObject lo in ws.ListObjects)
                {
                    Excel.Range r = lo.Range;
                    int last = wholeRows ? r.Row + r.Rows.Count - 1 : r.Column + r.Columns.Count - 1;
                    if (last > edge) { edge = last; table = lo.Name; }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Trim: the Excel tables on '{ActionScope.NameOf(ws, "sheet")}' could not be read ({ex.Message})");
                return null;
            }
            return edge;
        }

        /// <summary>A late-bound read: true with the value, or false with <paramref name="absent"/> set when the member is not there at all.</summary>
        internal static bool TryMember(object target, string name, out object value, out bool absent)
        {
            LateOutcome got = Late.TryGet(target, name, out value);
            absent = got == LateOutcome.NotApplicable;
            return got == LateOutcome.Value;
        }

        internal static bool TryCall(object target, string name, out object value, object[] args)
            => Late.TryCall(target, name, out value, args) == LateOutcome.Value;
    }
}
