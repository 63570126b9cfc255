using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>The conditional formats of a sheet that read a deleted sheet: read before the delete, kept
    /// with their formulas, sealed as the delete left them, and written back by Safe Delete's undo.</summary>
    internal static class CfRules
    {
        // Only these kinds take their formulas back through Modify.
        private const int XlCellValue = 1, XlExpression = 2;

        /// <summary>One rule as read off the sheet.</summary>
        internal sealed class Found
        {
            internal object Condition;
            internal CfRuleParts.Parts Parts;
        }

        /// <summary>A sheet's readable rules, and the ones it would not give (where, count).</summary>
        internal sealed class SheetRules
        {
            internal readonly List<Found> Rules = new List<Found>();
            internal readonly List<(string, int)> Missed = new List<(string, int)>();
        }

        /// <summary>Where each rule applies, read once per sheet.</summary>
        internal sealed class Keys
        {
            internal readonly string[] Applies;

            internal Keys(List<Found> rules)
                => Applies = rules.Select(r => Late.TryGet(r.Condition, "AppliesTo", out var at) == LateOutcome.Value
                                               && at is Excel.Range range ? TypedCells.SafeAddr(range) : null).ToArray();
        }

        /// <summary>A rule kept for the undo: its formulas before the delete, and as the delete left them.</summary>
        internal sealed class Rule
        {
            internal object Condition;
            internal Excel.Worksheet Sheet;
            internal string Where;
            internal int Type, Operator;
            internal string F1 = "", F2 = "";
            internal string Seal;
            /// <summary>A redo could not read it again, so the next undo leaves it.</summary>
            internal bool Unread;
            internal long ApproxBytes => 256L + 2L * (F1.Length + F2.Length + (Seal?.Length ?? 0));
        }

        internal static SheetRules Read(Excel.Worksheet ws)
        {
            var read = new SheetRules();
            string sheet = ActionScope.NameOf(ws, "a sheet");
            Excel.FormatConditions all;
            int n;
            try { all = ws.Cells.FormatConditions; n = all.Count; }
            catch (Exception ex) { read.Missed.Add(($"the conditional formats on '{sheet}' ({NameDelete.FirstLine(ex.Message)})", 1)); return read; }
            for (int i = 1; i <= n; i++)
            {
                object fc;
                try { fc = all.Item(i); }
                catch (Exception ex) { read.Missed.Add(($"conditional format {i} on '{sheet}' ({NameDelete.FirstLine(ex.Message)})", 1)); continue; }
                if (fc == null) { read.Missed.Add(($"conditional format {i} on '{sheet}' (Excel gave nothing for it)", 1)); continue; }
                read.Rules.Add(new Found { Condition = fc, Parts = CfRuleParts.Read(fc) });
            }
            return read;
        }

        internal static string Where(Excel.Worksheet ws, Keys keys, int i)
            => "'" + ActionScope.NameOf(ws, "a sheet") + "'!" + (keys.Applies[i] ?? "?") + " (rule " + (i + 1) + ")";

        /// <summary>The rule kept for the undo, or null with why it cannot be.</summary>
        internal static Rule Capture(Excel.Application app, Excel.Worksheet ws, List<Found> rules, Keys keys, int i, out string why)
        {
            why = null;
            var fc = rules[i].Condition;
            if (Late.TryGet(fc, "Type", out var t) != LateOutcome.Value || !(t is int type) || (type != XlCellValue && type != XlExpression))
            { why = "only a cell-value or formula rule can have its formulas put back"; return null; }
            var rule = new Rule { Condition = fc, Sheet = ws, Where = Where(ws, keys, i), Type = type };
            if (Late.TryGet(fc, "Operator", out var op) == LateOutcome.Value && op is int o) rule.Operator = o;
            var now = Text(fc);
            if (now == null) { why = "its formulas could not be read"; return null; }
            (rule.F1, rule.F2) = now.Value;
            return rule;
        }

        /// <summary>Both formulas, or null where they cannot be read.</summary>
        private static (string, string)? Text(object fc)
        {
            if (Late.TryGet(fc, "Formula1", out var f1) != LateOutcome.Value) return null;
            // A rule with one formula refuses the second; it reads as none.
            string f2 = Late.TryGet(fc, "Formula2", out var v) == LateOutcome.Value ? v as string ?? "" : "";
            return (f1 as string ?? "", f2);
        }

        private static string Joined((string, string)? t) => t.HasValue ? t.Value.Item1 + "\0" + t.Value.Item2 : null;

        /// <summary>What each rule reads as the delete left it.</summary>
        internal static void Seal(Excel.Application app, List<Rule> rules)
        {
            foreach (var r in rules) r.Seal = Joined(Text(r.Condition));
        }

        /// <summary>After a redo put the sheets back and the delete runs again: each rule's formulas read anew.</summary>
        internal static void Recapture(Excel.Application app, List<Rule> rules, Action<string, string> stale)
        {
            foreach (var r in rules)
            {
                var now = Text(r.Condition);
                r.Unread = now == null;
                if (now.HasValue) (r.F1, r.F2) = now.Value;
                else stale("conditional format " + r.Where, "Excel would not give its formulas");
            }
        }

        /// <summary>Writes back each rule still as the delete left it; one changed since is left as kept, one
        /// that cannot be read as unread (where, why). Writes go through <paramref name="unlocked"/>.</summary>
        internal static void Restore(Excel.Application app, List<Rule> rules, List<string> problems, List<string> kept,
                                     List<(string, string)> unread, Action<Excel.Worksheet, string, Action> unlocked)
        {
            foreach (var r in rules)
            {
                if (r.Unread) continue;
                string what = "conditional format " + r.Where;
                var act = SafeDeletePlan.Of(Joined(Text(r.Condition)), r.F1 + "\0" + r.F2, r.Seal);
                if (act == SafeDeletePlan.Restore.Already) continue;
                if (act == SafeDeletePlan.Restore.Unread) { unread.Add((what, null)); continue; }
                if (act == SafeDeletePlan.Restore.Changed) { kept.Add(what); continue; }
                try
                {
                    unlocked(r.Sheet, what, () =>
                    {
                        if (Late.TryCall(r.Condition, "Modify", out _, r.Type, r.Operator == 0 ? Type.Missing : (object)r.Operator,
                                         r.F1, r.F2.Length > 0 ? r.F2 : Type.Missing) != LateOutcome.Value)
                            problems.Add(what + ": Excel did not take its formulas back");
                    });
                }
                catch (Exception ex) { problems.Add(what + ": " + NameDelete.FirstLine(ex.Message)); }
            }
        }
    }
}
