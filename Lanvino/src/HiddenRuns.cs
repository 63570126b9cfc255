using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    /// <summary>
    /// The collapsed parts of the model: an inclusive row/column run the view
    /// may not show. Hidden is a view fact, not an element and not an edge.
    /// Recorded by exact coordinates: hide, outline-collapse, filter and group
    /// state are each one row's worth of facts, and a range remembered would
    /// lie about every one of them.
    /// </summary>
    internal sealed class HiddenRuns
    {
        internal HiddenRuns(List<(int Lo, int Hi)> rows, List<(int Lo, int Hi)> cols)
        {
            Rows = rows;
            Cols = cols;
            // Key is "lo-hi" pairs joined by commas, rows then cols split by '|'; rows [(3,5)] and
            // cols [(2,2)] give "3-5|2-2". Two instances with the same runs in the same order get
            // the same Key.
            Key = string.Join(",", rows.Select(r => r.Lo + "-" + r.Hi)) + "|"
                + string.Join(",", cols.Select(c => c.Lo + "-" + c.Hi));
        }

        internal List<(int Lo, int Hi)> Rows { get; }
        internal List<(int Lo, int Hi)> Cols { get; }
        internal string Key { get; }

        /// <summary>
        /// The sub-ranges of [lo,hi] that none of the shown runs covers.
        /// </summary>
        internal static List<(int Lo, int Hi)> Gaps(List<(int Lo, int Hi)> shown, int lo, int hi)
        {
            var gaps = new List<(int Lo, int Hi)>();
            int cursor = lo;
            foreach (var h in shown.OrderBy(x => x.Lo))
            {
                // With lo=1, hi=10 and shown runs (3,4),(6,12), the gaps are (1,2) and (5,5); the
                // break stops before the tail.
                if (h.Lo > cursor)
                    gaps.Add((cursor, Math.Min(h.Lo - 1, hi)));
                // The cursor only moves forward, so overlapping or nested runs never make a gap go
                // backwards or repeat.
                cursor = Math.Max(cursor, h.Hi + 1);
                if (cursor > hi) break;
            }
            // With no shown runs the whole [lo,hi] is one gap; when lo > hi nothing is added.
            if (cursor <= hi)
                gaps.Add((cursor, hi));
            return gaps;
        }

        internal static void Write(Utf8JsonWriter w, string name, List<(int Lo, int Hi)> runs)
        {
            // Emits name: [[lo,hi],...], one two-number array per run, in list order.
            w.WritePropertyName(name);
            w.WriteStartArray();
            foreach (var (lo, hi) in runs)
            {
                w.WriteStartArray();
                w.WriteNumberValue(lo);
                w.WriteNumberValue(hi);
                w.WriteEndArray();
            }
            w.WriteEndArray();
        }
    }
}
