using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

// Lanvino - formulas rewritten in place: the findings' edits, Flip Sign,
// Downscale/Upscale and Strip Scalers.
//
// The engine rewrites the formula text (core op "rewrite" with a batch of
// items) and says how each value should move: value_exp is the power of ten,
// parity the sign. Typed numbers are changed here. Every write is journalled
// as one step, and the values are proved after it: a cell whose value is not
// exactly what the rewrite promised is put back.

namespace Lanvino
{
    internal static class FormulaRewrite
    {
        private sealed class Target
        {
            public Excel.Range Cell;
            public string Id;
            public object After;      // formula text, or the typed number
            public double K = 1.0;
            public int Fix;
        }

        // The findings' verb: each fix's edits are written as given; values that
        // move are reported, since the defect moved them.
        internal static FindingsFixOutcome ApplyFixes(Excel.Application app, Excel.Workbook wb, IReadOnlyList<FindingFix> fixes)
        {
            var outcome = new FindingsFixOutcome();
            var targets = new List<Target>();
            for (int i = 0; i < fixes.Count; i++)
            {
                var planned = new List<Target>();
                try
                {
                    foreach ((string sheet, string cell, string formula) in fixes[i].Edits)
                    {
                        var range = FindingsRun.Resolve(wb, sheet, cell, out var why) ?? throw new InvalidOperationException(why);
                        if (range.HasFormula is not true || range.HasArray is not false)
                            throw new InvalidOperationException("'" + sheet + "'!" + cell + " holds no ordinary formula");
                        planned.Add(new Target { Cell = range, Id = "'" + sheet + "'!" + cell, After = formula, Fix = i });
                    }
                    targets.AddRange(planned);
                }
                catch (Exception ex) { outcome.Refused.Add(fixes[i].Label + ": " + NameDelete.FirstLine(ex.Message)); }
            }
            if (targets.Count == 0) return outcome;
            var failed = Write(app, wb, fixes.Count == 1 ? fixes[0].Label : "Fix findings", targets, ProofRule.Unchanged, false, outcome);
            // Counted by cell: a finding's fix writes one, Smart Anchor's press writes its cells as one fix.
            outcome.Applied = targets.Count(t => !failed.Contains(t.Fix));
            return outcome;
        }

        internal static void FlipSign() => Run("Flip Sign", Selection, new { op = "flip_sign" }, v => -v, -1.0);

        // A typed number is written as a formula carrying the factor: 5000 becomes =5000/10^3.
        internal static void Rescale() => Run("Downscale", Selection, new { op = "rescale", exp = -3 }, v => "=" + v.ToString("R", CultureInfo.InvariantCulture) + "/10^3", 1e-3);

        internal static void RescaleInverse() => Run("Upscale", Selection, new { op = "rescale", exp = 3 }, v => "=" + v.ToString("R", CultureInfo.InvariantCulture) + "*10^3", 1e3);

        internal static void StripSelection() => Run("Strip Scalers", Selection, new { op = "strip_scalers" }, null, double.NaN);

        internal static void StripSheet() => Run("Strip Scalers - Whole Sheet", (app, wb) =>
            app.ActiveSheet is Excel.Worksheet ws ? new List<Excel.Range> { ws.UsedRange } : null, new { op = "strip_scalers" }, null, double.NaN);

        internal static void StripWorkbook() => Run("Strip Scalers - Whole Workbook", (app, wb) =>
            wb.Worksheets.Cast<Excel.Worksheet>().Where(ws => !StashSheets.IsStash(ws)).Select(ws => ws.UsedRange).ToList(),
            new { op = "strip_scalers" }, null, double.NaN);

        // The selection, clipped to the used range so a whole column is its used cells.
        private static List<Excel.Range> Selection(Excel.Application app, Excel.Workbook wb)
            => app.Selection is Excel.Range sel && sel.Worksheet is Excel.Worksheet ws && app.Intersect(sel, ws.UsedRange) is Excel.Range r
                ? new List<Excel.Range> { r } : null;

        private static void Run(string label, Func<Excel.Application, Excel.Workbook, List<Excel.Range>> where,
            object edit, Func<double, object> typed, double k)
        {
            var app = (Excel.Application)ExcelDnaUtil.Application;
            var wb = app.ActiveWorkbook;
            var areas = wb == null ? null : where(app, wb);
            if (areas == null || areas.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: " + label + " - select cells on a worksheet first");
                return;
            }
            var outcome = new FindingsFixOutcome();
            var targets = new List<Target>();
            var formulas = new List<(Excel.Range Cell, string Id, string Formula)>();
            foreach (var area in areas)
                foreach (Excel.Range cell in area.Cells)
                {
                    var id = "'" + ActionScope.NameOf((Excel.Worksheet)cell.Worksheet, "sheet") + "'!" + cell.Address[false, false];
                    if (cell.HasFormula is true)
                    {
                        if (cell.HasArray is true) outcome.Refused.Add(id + ": array formula left as it is");
                        else formulas.Add((cell, id, FormulaAccessor.Read(cell) as string ?? ""));
                    }
                    else if (typed != null && cell.Value2 is double v)
                        targets.Add(new Target { Cell = cell, Id = id, After = typed(v), K = k });
                }
            if (formulas.Count > 0)
            {
                using var reply = EngineAsk.Ask((Excel.Workbook)null, "rewrite", new
                {
                    items = formulas.Select(f => new { formula = f.Formula, sheet = ((Excel.Worksheet)f.Cell.Worksheet).Name, cell = f.Cell.Address[false, false] }),
                    edit,
                }, true);
                var read = RewriteReply.Read(reply.Root);
                if (!read.Is(out var rewrite) || !rewrite.Ok || rewrite.Items.Count != formulas.Count)
                {
                    StatusBarSafe.SetAndLog(app, "cymelor: " + label + " - the engine could not rewrite the formulas ("
                        + (read.Why ?? rewrite?.Why ?? "its answer did not match the cells") + ") · nothing was changed");
                    return;
                }
                for (int i = 0; i < formulas.Count; i++)
                {
                    var item = rewrite.Items[i];
                    if (item == null || !item.Ok) { outcome.Refused.Add(formulas[i].Id + ": " + (item?.Reason ?? "unread")); continue; }
                    if (!item.Changed) continue;
                    // The engine's own account of the move wins; without one only a known move is proved.
                    double ki = item.ValueExp is int e && item.Parity is "odd" or "even"
                        ? Math.Pow(10, e) * (item.Parity == "odd" ? -1 : 1) : k;
                    if (double.IsNaN(ki)) { outcome.Refused.Add(formulas[i].Id + ": the engine could not say how the value moves"); continue; }
                    // A formula that comes back as a bare number is written back as that typed number.
                    object after = double.TryParse(item.Formula.TrimStart('='), NumberStyles.Float, CultureInfo.InvariantCulture, out var n) ? n : item.Formula;
                    targets.Add(new Target { Cell = formulas[i].Cell, Id = formulas[i].Id, After = after, K = ki });
                }
            }
            if (targets.Count == 0)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: " + label + " - nothing to change" + (outcome.Refused.Count > 0 ? " · " + outcome.Refused[0] : ""));
                return;
            }
            for (int i = 0; i < targets.Count; i++) targets[i].Fix = i;
            var failed = Write(app, wb, label, targets, ProofRule.Numeric, true, outcome);
            outcome.Applied = targets.Count - failed.Count;
            StatusBarSafe.SetAndLog(app, "cymelor: " + outcome.Note(label));
        }

        // Writes the targets as one journalled step and proves the values. With
        // putBack a cell that is not exactly right is restored and refused;
        // without it a moved value is reported. Returns the fixes not applied.
        private static HashSet<int> Write(Excel.Application app, Excel.Workbook wb, string label, List<Target> targets,
            ProofRule rule, bool putBack, FindingsFixOutcome outcome)
        {
            var failed = new HashSet<int>();
            using var tx = ActionHistory.Begin(app, label);
            using var quiet = new ExcelQuiet(app, true, false, false, true, label, false);
            var set = new CaptureSet(label);
            set.Fits(JournalCaps.Formulas, targets.Count, targets.Count);
            foreach (var t in targets) { var c = t.Cell; set.Take(t.Id, () => CellsCapture.Of(c)); }
            var entry = set.Entry(label, ActionScope.NameOf(wb, "workbook"), null);
            if (entry != null) tx.Journal(entry);
            var groups = targets.GroupBy(t => t.K).Select(g => (Targets: g.ToList(), Proof: ValueProof.Begin(app, g.Select(t => t.Cell)))).ToList();
            foreach (var t in targets)
                try
                {
                    tx.Attempting();
                    if (t.After is string formula)
                    {
                        FormulaAccessor.Write(t.Cell, formula);
                        if (!string.Equals(FormulaAccessor.Read(t.Cell) as string, formula, StringComparison.Ordinal))
                            throw new InvalidOperationException("Excel did not retain the rewritten formula");
                    }
                    else t.Cell.Value2 = t.After;
                    t.Cell.Calculate();
                }
                catch (Exception ex) { failed.Add(t.Fix); outcome.Failed.Add(t.Id + ": " + NameDelete.FirstLine(ex.Message)); }
            foreach (var (group, proof) in groups)
            {
                var moved = proof.Check(rule, group[0].K);
                if (moved.Count == 0) continue;
                if (!putBack) { outcome.Changed.AddRange(moved.Select(m => m.ToString())); continue; }
                tx.Attempting();
                foreach (var m in moved.GroupBy(m => m.Area).Select(g => g.First()))
                {
                    failed.Add(group[m.Area].Fix);
                    var back = proof.RestoreMoved(new[] { m }, out var notes) == 1;
                    outcome.Refused.Add(m + (back ? "; put back" : "; could not be put back (" + string.Join("; ", notes.Skip(1)) + ")"));
                }
            }
            if (targets.Count > failed.Count) outcome.UndoClause = tx.UndoClause(" · Ctrl+Z undoes it");
            return failed;
        }
    }
}
