using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// The selection either way: a pair of conditional formats that paint a cell green where
/// its test is true and red where it is not. Where this module's rules already stand on
/// the selection they are taken off it; otherwise both are written. The pair is one
/// control: a failure while writing the second takes the first back out. Neither rule
/// keeps StopIfTrue, so order alone decides which one shows.
/// </summary>
internal static class TrueFalse
{
    // Appended to the anchor cell's relative reference.
    private const string TrueTail = "=(1=1)";
    private const string FalseTail = "=(1=0)";

    // Bumped by every change Excel's own undo cannot take back; a step compares it before
    // and after to tell whether native undo survived.
    private static long Unkept;

    /// <summary>The per-rule journal ceilings, from JournalCaps.</summary>
    private static JournalCap Cap => JournalCaps.TrueFalse;

    /// <summary>The expression rules in the collection, each with its index, its formula
    /// text and the shape FormulaShape reads from that formula.</summary>
    private static List<(int I, FormatCondition Fc, string Formula, FormulaShape.Shape Sh)> Shaped(FormatConditions fcs)
    {
        var col = new List<(int I, FormatCondition Fc, string F)>();
        for (int i = 1, n = fcs.Count; i <= n; i++)
        {
            try
            {
                if (fcs[i] is not FormatCondition fc) continue;
                if ((XlFormatConditionType)fc.Type != XlFormatConditionType.xlExpression) continue;
                // The index is recorded before any rules are removed, so it is valid only for this
                // read of the collection.
                col.Add((i, fc, fc.Formula1?.ToString() ?? ""));
            }
            catch { /* keep going */ }
        }

        // Every formula is parsed in one call, so the shapes come back in the same order as col
        // and are matched by position k.
        var shapes = FormulaShape.Of(col.Select(r => r.F).ToArray());
        return col.Select((r, k) => (r.I, r.Fc, r.F, shapes[k])).ToList();
    }

    /// <summary>The rules this module owns in the scope: a cell test with a known truth,
    /// painted in the matching colour pair. withRects is false where only the identity is
    /// needed.</summary>
    private static List<Found> Ours(Range scope, bool withRects = true)
    {
        var list = new List<Found>();
        foreach (var row in Shaped(scope.FormatConditions))
        {
            var fc = row.Fc;
            var f = row.Formula;
            var sh = row.Sh;
            try
            {
                // Only a cell test whose truth the shape reads as known can be claimed; any other
                // kind is skipped.
                if (sh is not { Kind: "cell_is", Truth: { } isTrue }) continue;
                // Both fill and font must match the colour pair for that truth, so a rule with the
                // same test but other colours is not claimed.
                if (Convert.ToInt32(fc.Interior.Color, CultureInfo.InvariantCulture) != (isTrue ? GoodFill : BadFill)) continue;
                if (Convert.ToInt32(fc.Font.Color, CultureInfo.InvariantCulture) != (isTrue ? GoodFont : BadFont)) continue;
                var applies = fc.AppliesTo;
                list.Add(new Found
                {
                    Fc = fc,
                    IsTrue = isTrue,
                    Formula = f,
                    Priority = fc.Priority,
                    Applies = applies,
                    Rects = withRects ? AreasOf(applies) : [],
                });
            }
            catch { /* a rule that cannot be read or parsed is not ours to claim */ }
        }
        return list;
    }

    private static List<(int R1, int C1, int R2, int C2)> AreasOf(Range r)
    {
        var list = new List<(int, int, int, int)>();
        foreach (Range a in r.Areas)
        {
            int r1 = a.Row, c1 = a.Column;
            list.Add((r1, c1, r1 + a.Rows.Count - 1, c1 + a.Columns.Count - 1));
        }
        return list;
    }

    /// <summary>The rule itself, for handling by identity - re-derived at the moment of the
    /// act from what it covers. Only a rule whose extent matches the range exactly.</summary>
    private static FormatCondition? LocateAt(Application app, bool isTrue, Range? at)
    {
        if (at is null) return null;
        long total = Convert.ToInt64(at.CountLarge, CultureInfo.InvariantCulture);
        // Only the first area's conditions are searched; a rule that covers the whole range must
        // also stand on that area.
        foreach (var f in Ours(at.Areas[1], false))
        {
            if (f.IsTrue != isTrue) continue;
            // Comparing cell counts first, then the intersection, requires the rule's extent to
            // equal the range, not just overlap it: for example a 10-cell range matches a 10-cell
            // rule only where all 10 cells are shared.
            if (Convert.ToInt64(f.Applies.CountLarge, CultureInfo.InvariantCulture) != total) continue;
            var common = app.Intersect(f.Applies, at);
            if (common is not null && Convert.ToInt64(common.CountLarge, CultureInfo.InvariantCulture) == total) return f.Fc;
        }
        return null;
    }

    /// <summary>Removes a rule that covers its recorded extent exactly: it is shrunk to the
    /// first area, found again there and deleted.</summary>
    private static void DeleteWhole(Application app, bool isTrue, FormatCondition fc, Range at)
    {
        var area = at.Areas[1];
        // Shrinking to one area first lets LocateAt find the rule again by an exact, single-area
        // match before Delete runs on it.
        fc.ModifyAppliesToRange(area);
        var live = LocateAt(app, isTrue, area)
            ?? throw new InvalidOperationException("the shrunk TRUE / FALSE rule could not be found again");
        live.Delete();
    }

    /// <summary>Takes this module's rules off the scope's cells: each such rule's extent
    /// minus those cells, as one union range, or nothing where it had nothing past them.
    /// Cuts are recorded for the history; the rules are found by identity before each
    /// change.</summary>
    private static void Strip(Application app, Worksheet ws, Range sel, List<Found> found, List<Cut> cuts)
    {
        var holes = AreasOf(sel).Select(t => (t.Item1, t.Item2, t.Item3, t.Item4)).ToList();
        foreach (var f in found)
        {
            // Each rectangle the rule covers, minus the selected cells, gives what the rule keeps;
            // an empty result means the rule lay wholly inside the selection.
            var rest = f.Rects.SelectMany(r => Painting.Minus(r, holes)).Select(t => (t.Item1, t.Item2, t.Item3, t.Item4)).ToList();
            var live = LocateAt(app, f.IsTrue, f.Applies);
            // A rule no longer found at its recorded extent is left alone and not recorded as a
            // cut.
            if (live is null) continue;
            Range? after = null;
            if (rest.Count == 0)
            {
                // Deleting a rule outright cannot be taken back by Excel's own undo.
                Unkept++;
                DeleteWhole(app, f.IsTrue, live, f.Applies);
            }
            else
            {
                after = Painting.UnionOf(app, ws, rest);
                live.ModifyAppliesToRange(after);
            }
            // Before and after are both kept so undo and redo can find the rule at either extent
            // and restore the other.
            cuts.Add(new Cut { IsTrue = f.IsTrue, Formula = f.Formula, Priority = f.Priority, BeforeRange = f.Applies, AfterRange = after, Before = f.Rects, After = rest });
        }
    }

    /// <summary>Whether a rule with the same test as this formula and these colours stands
    /// anywhere in the scope.</summary>
    private static bool Has(Range r, string formula, int fill, int font)
    {
        var shape = FormulaShape.Of(formula);
        foreach (var row in Shaped(r.FormatConditions))
        {
            var fc = row.Fc;
            var sh = row.Sh;
            try
            {
                if (!sh.SameTest(shape)) continue;
                if (Convert.ToInt32(fc.Interior.Color, CultureInfo.InvariantCulture) != fill ||
                    Convert.ToInt32(fc.Font.Color, CultureInfo.InvariantCulture) != font) continue;
                return true;
            }
            catch { /* keep going */ }
        }
        return false;
    }

    /// <summary>Whether any of the rectangles reaches the inclusive line at the index along
    /// the axis.</summary>
    private static bool Reaches(List<(int R1, int C1, int R2, int C2)> rects, bool wholeRows, int index)
        => rects.Any(t => (wholeRows ? t.R2 : t.C2) >= index);

    /// <summary>Removes the scope's first rule with this test and these colours - the same
    /// match Has uses.</summary>
    private static int Drop(Range r, string formula, int fill, int font)
    {
        var shape = FormulaShape.Of(formula);
        foreach (var row in Shaped(r.FormatConditions))
        {
            var fc = row.Fc;
            var sh = row.Sh;
            try
            {
                if (!sh.SameTest(shape)) continue;
                if (Convert.ToInt32(fc.Interior.Color, CultureInfo.InvariantCulture) != fill ||
                    Convert.ToInt32(fc.Font.Color, CultureInfo.InvariantCulture) != font) continue;
                Unkept++;
                fc.Delete();
                return 1;
            }
            catch { /* keep going */ }
        }
        return 0;
    }

    /// <summary>The last row and column the areas reach, or null where the capture clock
    /// runs out during the walk.</summary>
    private static (int, int)? BoundsOf(Range r, CaptureClock clock)
    {
        int maxRow = 0, maxCol = 0, n = 0;
        foreach (Range a in r.Areas)
        {
            // The clock is checked for each area, so a very large multi-area selection stops being
            // walked once time runs out.
            if (JournalCap.DecideTime(clock, out string late) is not CaptureOutcome.Bounded)
            {
                clock.Off(() => Log.Info($"TRUE / FALSE: {late}, {n:N0} area(s) in - the rules are added unjournalled"));
                return null;
            }
            maxRow = Math.Max(maxRow, a.Row + a.Rows.Count - 1);
            maxCol = Math.Max(maxCol, a.Column + a.Columns.Count - 1);
            n++;
        }
        return (maxRow, maxCol);
    }

    /// <summary>Both rules, or neither.</summary>
    private static void Write(Range sel, string fTrue, string fFalse)
    {
        // The true half first, so it takes the higher priority.
        Add(sel, fTrue, GoodFill, GoodFont, 1);
        try
        {
            // The false half is given first-within 2, so if it lands behind other rules it is
            // moved forward to sit just after the true half.
            Add(sel, fFalse, BadFill, BadFont, 2);
        }
        catch
        {
            // A half control is worse than an error: take the green one back out.
            try { Drop(sel, fTrue, GoodFill, GoodFont); } catch { /* best effort */ }
            // The original error is rethrown, so the caller still sees the failure after the
            // rollback.
            throw;
        }
    }

    /// <summary>One rule, fully painted, with StopIfTrue cleared. Where firstWithin is
    /// positive and the new rule's priority lands past it, the rule is moved to the front.
    /// A rule whose paint cannot be set is deleted again.</summary>
    private static FormatCondition Add(Range sel, string formula, int fill, int font, int firstWithin)
    {
        var fc = (FormatCondition)sel.FormatConditions.Add(XlFormatConditionType.xlExpression, Type.Missing, formula);
        try
        {
            fc.Interior.Color = fill;
            fc.Font.Color = font;
            // StopIfTrue is cleared only where it is set, so an unchanged rule does not count
            // against native undo.
            if (fc.StopIfTrue)
            {
                Unkept++;
                fc.StopIfTrue = false;
            }
        }
        catch
        {
            Unkept++;
            try { fc.Delete(); } catch { /* best effort */ }
            throw;
        }
        // A new rule normally goes last; where firstWithin is positive and it lands past that
        // slot, it is moved to the front so it is not hidden behind older rules.
        if (firstWithin > 0 && fc.Priority > firstWithin)
        {
            Unkept++;
            fc.SetFirstPriority();
        }
        return fc;
    }

    /// <summary>The selection either way - taken off again when this module's rules already
    /// stand on it, written otherwise.</summary>
    internal static void Apply()
    {
        var app = (Application)ExcelDnaUtil.Application!;
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet");
            return;
        }
        if (app.Selection is not Range rawSel)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: select the checks first");
            return;
        }

        string selDescr;
        try { int n = rawSel.Areas.Count; selDescr = n == 1 ? rawSel.get_Address(false, false) : $"{n} areas"; }
        catch { selDescr = "the selection"; }

        // Painting raw rows behind a filter is the same mistake the fill and lock make.
        var sel = FilterView.Visible(app, ws, rawSel, out long hidden, out bool rowsDoNotGo);
        if (hidden > 0) Log.Info($"TRUE / FALSE: {FilterView.Clause(hidden, rowsDoNotGo)}");
        if (sel is null)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: TRUE / FALSE not changed - every selected cell is hidden by a filter.");
            return;
        }

        // Whether the action is journalled is decided once, here at the start, from the
        // visible cells, so the choice is the same whichever branch runs.
        long cells;
        // CellsInUse may return null; the full cell count of the visible selection is used then,
        // and a failure counts as too many, which turns journalling off.
        try { cells = SheetAxes.CellsInUse(ws, sel) ?? Convert.ToInt64(sel.CountLarge, CultureInfo.InvariantCulture); }
        catch { cells = long.MaxValue; }
        long areas;
        try { areas = sel.Areas.Count; }
        catch { areas = long.MaxValue; }
        var verdict = Cap.Decide(cells, areas, out string reason);

        List<Found> found;
        // The search runs on the visible cells only, so rules that stand only on hidden rows do
        // not switch this run to removal.
        try { found = Ours(sel); }
        catch (Exception ex)
        {
            Log.Error("TRUE / FALSE: the selection's conditional formats could not be read", ex);
            StatusBarSafe.SetAndLog(app, "cymelor: TRUE / FALSE could not read the selection - see the log");
            return;
        }
        if (found.Count > 0)
        {
            if (verdict is not CaptureOutcome.Bounded) Log.Info($"TRUE / FALSE: {reason} - the rules are taken off unjournalled");
            Off(app, wb, ws, sel, found, verdict, selDescr);
            return;
        }

        // Refer to the formula's own anchor - top-left of what is visible - with no $ at
        // all, so each cell tests itself.
        if (verdict is not CaptureOutcome.Bounded) Log.Info($"TRUE / FALSE: {reason} - the rules are added unjournalled");

        string addr;
        // The anchor is the top-left visible cell, which matches the formula's relative reference
        // to where Excel applies it.
        try { addr = ((Range)sel.Cells[1, 1]).get_Address(false, false); }
        catch { StatusBarSafe.SetAndLog(app, "cymelor: could not read the selection"); return; }

        string fTrue = "=" + addr + TrueTail;
        string fFalse = "=" + addr + FalseTail;

        using var tx = ActionHistory.Begin(app, "TRUE / FALSE");
        // On a failure, what is on the sheet is read separately: a half that is there gets
        // its own history entry, so Ctrl+Z can take it off.
        long unkept0 = Unkept;
        try
        {
            tx.Attempting();
            Write(sel, fTrue, fFalse);
            // If nothing counted against Unkept, every change was one Excel's own undo can
            // reverse.
            if (Unkept == unkept0) tx.NativeUndoPreserved();
        }
        catch (Exception ex)
        {
            Log.Error("TRUE / FALSE could not be applied", ex);
            bool either;
            // If the sheet cannot be read, a half is assumed to be there, so the partial-failure
            // path and its journal entry are used.
            try { either = Has(sel, fTrue, GoodFill, GoodFont) || Has(sel, fFalse, BadFill, BadFont); }
            catch { either = true; }
            if (!either)
            {
                // Nothing went on, so there is no history step at all: Ctrl+Z would have
                // nothing of its own to undo and would undo something else.
                if (Unkept == unkept0) tx.WroteNothing(false);
                StatusBarSafe.SetAndLog(app, "cymelor: TRUE / FALSE not applied - " + Protection.Classify(ws, SheetPermission.FormatCells, ex, sel).Text);
                return;
            }
            // One of them went on: where the action is journalled and the bounds can be
            // taken, it is recorded so Ctrl+Z can remove it.
            {
                // Bounds are taken from the raw selection, hidden rows included, so structural
                // checks cover every row the step spans.
                var b = verdict is CaptureOutcome.Bounded ? BoundsOf(rawSel, new CaptureClock()) : null;
                if (b is { } rb) tx.Journal(new Entry(wb, ws, sel, rb, selDescr, fTrue, fFalse));
            }
            StatusBarSafe.SetAndLog(app, "cymelor: TRUE / FALSE only partly applied - a rule went on and could not be taken back off; see the log" + tx.UndoClause(" · Ctrl+Z removes it"));
            return;
        }
        string ok = $"cymelor: TRUE / FALSE on {selDescr} - green for TRUE, red for FALSE, and it stays live. ";
        var bounds = verdict is CaptureOutcome.Bounded ? BoundsOf(rawSel, new CaptureClock()) : null;
        if (bounds is { } bb)
        {
            tx.Journal(new Entry(wb, ws, sel, bb, selDescr, fTrue, fFalse));
            StatusBarSafe.SetAndLog(app, ok + "Ctrl+Z removes it" + tx.AfterOwnSteps + "; Erase cymelor leaves it alone.");
        }
        else StatusBarSafe.SetAndLog(app, ok + "Erase cymelor leaves it alone.");
    }

    /// <summary>Takes this module's rules off the selection. The cuts are what the journal
    /// entry reverses, so the put-back targets exactly the rules this changed. A half is
    /// taken off on its own: a failure part-way can leave one.</summary>
    private static void Off(Application app, Workbook wb, Worksheet ws, Range sel, List<Found> found,
        CaptureOutcome verdict, string addr)
    {
        var cuts = new List<Cut>();
        using var tx = ActionHistory.Begin(app, "TRUE / FALSE (off)");
        long unkept0 = Unkept;
        try
        {
            tx.Attempting();
            Strip(app, ws, sel, found, cuts);
        }
        catch (Exception ex)
        {
            // On failure, native undo is kept only where no step outside it had run.
            if (Unkept == unkept0) tx.NativeUndoPreserved();
            Log.Error("TRUE / FALSE could not be taken off", ex);
            if (cuts.Count == 0)
            {
                // As in Apply: nothing was taken off, so there must not be a history step
                // it could not have taken back.
                if (Unkept == unkept0) tx.WroteNothing(false);
                StatusBarSafe.SetAndLog(app, "cymelor: TRUE / FALSE not taken off - " + Protection.Classify(ws, SheetPermission.FormatCells, ex, sel).Text);
                return;
            }
            // The cuts already made are journalled, so Ctrl+Z can restore exactly those rules even
            // though the rest failed.
            if (verdict is CaptureOutcome.Bounded) tx.Journal(new StripEntry(wb, ws, cuts, addr));
            StatusBarSafe.SetAndLog(app, $"cymelor: TRUE / FALSE only partly taken off {addr} ({cuts.Count} of {found.Count} rule(s)) - see the log" + tx.UndoClause(" · Ctrl+Z puts back what came off"));
            return;
        }

        if (Unkept == unkept0) tx.NativeUndoPreserved();
        string msg = "cymelor: TRUE / FALSE taken off " + addr + ".";
        // A run that cut nothing has nothing to restore, so no journal entry is made.
        if (verdict is CaptureOutcome.Bounded && cuts.Count > 0)
        {
            tx.Journal(new StripEntry(wb, ws, cuts, addr));
            StatusBarSafe.SetAndLog(app, msg + " Ctrl+Z puts it back" + tx.AfterOwnSteps + ".");
        }
        else StatusBarSafe.SetAndLog(app, msg);
    }

    internal static readonly int GoodFill = Painting.Rgb(198, 239, 206); // light green
    internal static readonly int GoodFont = Painting.Rgb(0, 97, 0);      // dark green
    internal static readonly int BadFill = Painting.Rgb(255, 199, 206);  // light red
    internal static readonly int BadFont = Painting.Rgb(156, 0, 6);      // dark red

    private sealed class Found
    {
        public required FormatCondition Fc;
        public bool IsTrue;
        public string Formula = "";
        public int Priority;
        public required Range Applies;
        public List<(int R1, int C1, int R2, int C2)> Rects = [];
    }

    private sealed class Cut
    {
        public bool IsTrue;
        public string Formula = "";
        public int Priority;
        public required Range BeforeRange;
        public Range? AfterRange;
        public List<(int R1, int C1, int R2, int C2)> Before = [];
        public List<(int R1, int C1, int R2, int C2)> After = [];
    }

    /// <summary>The history entry for taking the rules off: undo puts each cut rule back to
    /// its extent before, redo takes it off again.</summary>
    private sealed class StripEntry : IAction, IStructuralAction, IKeepsNativeUndo
    {
        private readonly Workbook _wb;
        private readonly Worksheet _ws;
        private readonly List<Cut> _cuts;
        private readonly string _shown;

        public bool LastStepKeptNativeUndo { get; private set; }

        public StripEntry(Workbook wb, Worksheet ws, List<Cut> cuts, string shown)
        {
            _wb = wb;
            _ws = ws;
            _cuts = cuts;
            _shown = shown;
            Where = ActionScope.Describe(wb, ws, "the sheet");
        }

        public string Label => "TRUE / FALSE off";
        public string Where { get; }
        public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);

        public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
            => OnSheet(wbName, wsName) && _cuts.Any(c => Reaches(c.Before, wholeRows, index) || Reaches(c.After, wholeRows, index));

        public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);
        public ActionResult Undo(Application app, out string note) => Run(app, true, out note);
        public ActionResult Redo(Application app, out string note) => Run(app, false, out note);

        private ActionResult Run(Application app, bool undo, out string note)
        {
            note = "";
            long unkept0 = Unkept;
            try
            {
                var todo = new List<Cut>();
                foreach (var c in _cuts)
                {
                    // A cut already in the state being returned to is skipped; one whose
                    // current extent cannot be found was changed by someone else.
                    var pastRange = undo ? c.AfterRange : c.BeforeRange;
                    var wantRange = undo ? c.BeforeRange : c.AfterRange;
                    var past = LocateAt(app, c.IsTrue, pastRange);
                    var want = LocateAt(app, c.IsTrue, wantRange);
                    // A cut is skipped when the state it returns to already stands: for a wanted
                    // extent, a rule exactly covering it; for a wanted deletion, no rule left on
                    // the old extent.
                    if (wantRange is not null ? want is not null : past is null) continue;
                    // The old extent was recorded but no rule covers it exactly any more, so
                    // something else changed the rule; the step stops rather than touching a rule
                    // it cannot identify.
                    if (pastRange is not null && past is null)
                    {
                        note = $"the TRUE / FALSE rules on {_shown} were changed after they came off - left as they are";
                        return ActionResult.Failed;
                    }
                    todo.Add(c);
                }
                if (todo.Count == 0)
                {
                    note = undo ? $"TRUE / FALSE on {_shown} was already back" : $"TRUE / FALSE was already off {_shown}";
                    return ActionResult.Skip;
                }

                // Rules go back lowest priority number first, so each re-made rule can take its
                // old place without pushing a later one out of position.
                foreach (var c in todo.OrderBy(c => c.Priority))
                {
                    var want = undo ? c.BeforeRange : c.AfterRange;
                    var past = undo ? c.AfterRange : c.BeforeRange;
                    // No rule stood before this step, so it is made again; priority 0 keeps Add
                    // from moving it to the front.
                    if (past is null)
                    {
                        var re = Add(want!, c.Formula, c.IsTrue ? GoodFill : BadFill, c.IsTrue ? GoodFont : BadFont, 0);
                        try
                        {
                            // Setting the priority is a change Excel's undo cannot take back, so
                            // it counts against native undo.
                            if (re.Priority != c.Priority) { Unkept++; re.Priority = c.Priority; }
                        }
                        catch (Exception ex)
                        {
                            Log.Warn($"True/False checks: a re-made rule could not take its old priority {c.Priority} back ({ex.Message})");
                        }
                        continue;
                    }
                    if (want is null)
                    {
                        Unkept++;
                        // The null-forgiving lookup relies on the pre-check above having found
                        // this rule on its past extent.
                        DeleteWhole(app, c.IsTrue, LocateAt(app, c.IsTrue, past)!, past);
                    }
                    else LocateAt(app, c.IsTrue, past)!.ModifyAppliesToRange(want);
                }
                note = undo ? $"TRUE / FALSE put back on {_shown}" : $"TRUE / FALSE taken off {_shown} again";
                return ActionResult.Done;
            }
            catch (Exception ex)
            {
                Log.Error(undo ? "TRUE / FALSE could not be put back" : "TRUE / FALSE could not be taken off again", ex);
                note = "the conditional formats could not be changed - see the log";
                return ActionResult.Failed;
            }
            finally
            {
                LastStepKeptNativeUndo = Unkept == unkept0;
            }
        }
    }

    private sealed class Entry : IAction, IStructuralAction, IKeepsNativeUndo
    {
        private readonly Workbook _wb;
        private readonly Worksheet _ws;
        private readonly Range _applied;
        private readonly int _maxRow, _maxCol;
        private readonly string _shown;
        private readonly string _fTrue;
        private readonly string _fFalse;

        public bool LastStepKeptNativeUndo { get; private set; }

        public Entry(Workbook wb, Worksheet ws, Range applied, (int, int) bounds, string shown, string fTrue, string fFalse)
        {
            _wb = wb;
            _ws = ws;
            _fTrue = fTrue;
            _fFalse = fFalse;
            _applied = applied;
            _maxRow = bounds.Item1;
            _maxCol = bounds.Item2;
            _shown = shown;
            Where = ActionScope.Describe(wb, ws, "the sheet");
        }

        /// <summary>The first area the rules were applied to.</summary>
        private Range Scope() => _applied.Areas[1];

        /// <summary>Removes one half where it covers its extent exactly, else the scope's
        /// rule with this recorded test and colours.</summary>
        private int Take(Application app, bool isTrue, string formula, int fill, int font)
        {
            var at = LocateAt(app, isTrue, _applied);
            if (at is not null)
            {
                Unkept++;
                DeleteWhole(app, isTrue, at, _applied);
                return 1;
            }
            // When no rule covers the recorded extent exactly, the first rule on the first area
            // with the same test and colours is removed instead.
            return Drop(Scope(), formula, fill, font);
        }

        public string Label => "TRUE / FALSE";
        public string Where { get; }
        public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);

        public bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
        {
            if (!OnSheet(wbName, wsName)) return false;
            // Any row or column insert at or before the furthest line reached would shift these
            // rules, so the entry is marked as affected.
            return (wholeRows ? _maxRow : _maxCol) >= index;
        }

        public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);

        public ActionResult Undo(Application app, out string note)
        {
            note = "";
            long unkept0 = Unkept;
            try
            {
                // Each half is removed on its own, so a result of 1 means the other half was
                // already gone.
                int took = Take(app, true, _fTrue, GoodFill, GoodFont) + Take(app, false, _fFalse, BadFill, BadFont);
                if (took == 0)
                {
                    note = "TRUE / FALSE rules on " + _shown + " were already gone";
                    return ActionResult.Skip;
                }
                note = took == 2 ? "TRUE / FALSE removed from " + _shown : "one of the two TRUE / FALSE rules on " + _shown + " was already gone";
                return ActionResult.Done;
            }
            catch (Exception ex)
            {
                Log.Error("TRUE / FALSE could not be undone", ex);
                note = "the conditional formats could not be removed - see the log";
                return ActionResult.Failed;
            }
            finally
            {
                LastStepKeptNativeUndo = Unkept == unkept0;
            }
        }

        public ActionResult Redo(Application app, out string note)
        {
            note = "";
            long unkept0 = Unkept;
            try
            {
                // Checked half by half: only a half that is missing is written again, and
                // the other is left exactly as it stands.
                var whole = _applied;
                bool haveTrue = LocateAt(app, true, whole) is not null;
                bool haveFalse = LocateAt(app, false, whole) is not null;
                if (haveTrue && haveFalse)
                {
                    note = "TRUE / FALSE was already on " + _shown;
                    return ActionResult.Skip;
                }
                int wrote = 0;
                // The counter is raised only for a half that is written, so the first rule added
                // goes first-within 1 and a second goes first-within 2.
                if (!haveTrue) Add(whole, _fTrue, GoodFill, GoodFont, ++wrote);
                if (!haveFalse) Add(whole, _fFalse, BadFill, BadFont, ++wrote);
                note = haveTrue || haveFalse ? "the missing TRUE / FALSE rule re-applied to " + _shown : "TRUE / FALSE re-applied to " + _shown;
                return ActionResult.Done;
            }
            catch (Exception ex)
            {
                Log.Error("TRUE / FALSE could not be re-applied", ex);
                return ActionResult.Failed;
            }
            finally
            {
                LastStepKeptNativeUndo = Unkept == unkept0;
            }
        }
    }
}
