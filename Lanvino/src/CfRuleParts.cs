using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>The formulas one conditional format reads, read late-bound from whichever kind of rule it is:
    /// its one or two condition formulas, and the thresholds of a colour scale, data bar or icon set.</summary>
    internal static class CfRuleParts
    {
        // Excel's rule kinds that carry formulas or thresholds.
        private const int XlCellValue = 1, XlExpression = 2, XlColorScale = 3, XlDatabar = 4, XlIconSets = 6;

        internal sealed class Parts
        {
            internal string F1, F2;
            internal readonly List<string> Thresholds = new List<string>();
            /// <summary>Some part could not be read; Why says which.</summary>
            internal bool Unread;
            internal string Why;

            internal void Miss(string why) { Unread = true; Why ??= why; }
        }

        internal static Parts Read(object rule)
        {
            var p = new Parts();
            if (Late.TryGet(rule, "Type", out var t) != LateOutcome.Value || !(t is int type)) { p.Miss("its kind could not be read"); return p; }
            switch (type)
            {
                case XlCellValue:
                case XlExpression:
                    if (Late.TryGet(rule, "Formula1", out var f1) == LateOutcome.Value) p.F1 = f1 as string;
                    else p.Miss("its formula could not be read");
                    // A second formula exists only for the between operators; a refusal means none.
                    if (Late.TryGet(rule, "Formula2", out var f2) == LateOutcome.Value) p.F2 = f2 as string;
                    break;
                case XlColorScale: Criteria(rule, "ColorScaleCriteria", p); break;
                case XlIconSets: Criteria(rule, "IconCriteria", p); break;
                case XlDatabar:
                    foreach (var end in new[] { "MinPoint", "MaxPoint" })
                        if (Late.TryGet(rule, end, out var point) != LateOutcome.Value || point == null) p.Miss("its " + end + " could not be read");
                        else Threshold(point, p);
                    break;
            }
            return p;
        }

        private static void Criteria(object rule, string list, Parts p)
        {
            if (Late.TryGet(rule, list, out var all) != LateOutcome.Value || all == null
                || Late.TryGet(all, "Count", out var n) != LateOutcome.Value || !(n is int count)) { p.Miss("its thresholds could not be read"); return; }
            for (int i = 1; i <= count; i++)
                if (Late.TryCall(all, "Item", out var one, i) != LateOutcome.Value || one == null) p.Miss("threshold " + i + " could not be read");
                else Threshold(one, p);
        }

        // A threshold given as a formula is one the rule reads; a number or a percent reads nothing.
        private static void Threshold(object criterion, Parts p)
        {
            if (Late.TryGet(criterion, "Value", out var v) != LateOutcome.Value) { p.Miss("a threshold could not be read"); return; }
            if (v is string s && s.StartsWith("=", StringComparison.Ordinal)) p.Thresholds.Add(s);
        }
    }
}
