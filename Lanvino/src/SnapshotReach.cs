using System.Collections.Generic;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class SnapshotReach
    {
        /// <summary>Union the reached sheets of everything an ask answered from,
        /// or null when ANY answer lacks a reach.</summary>
        internal static IReadOnlyList<Worksheet> Union(IEnumerable<object> parts)
        {
            var union = new List<Worksheet>();
            foreach (var part in parts)
            {
                // Any part that cannot report a reach makes the whole union unknown, never a
                // partial list.
                if (!(part is ISnapshotReach reach)) return null;
                var sheets = reach.ReachedSheets;
                if (sheets == null) return null; // unknown reach => unsettled
                // Sheets are appended as given, so one reached by two parts appears twice.
                union.AddRange(sheets);
            }
            return union;
        }
    }
}
