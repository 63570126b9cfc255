using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Findings placed on their worksheet: each finding's 1-based rectangle
    /// as r1,c1,r2,c2, grouped by (sheet, key). A finding without the recorded
    /// rc rectangle is resolved by its A1 cell range, in as few Areas parses
    /// per sheet as the address length allows, rather than one COM call per
    /// finding. Unresolvable ones are counted, not dropped.
    /// </summary>
    internal sealed class FindingRects
    {
        /// <summary>The most findings queued for resolution by address.
        /// Those past it go unresolved and are counted.</summary>
        internal const int MaxResolved = 5000;
        /// <summary>The longest address list one Areas call takes. A list
        /// over it is split into several calls.</summary>
        private const int MaxUnionChars = 250;

        /// <summary>
        /// Sheet names match without regard to case; keys inside a sheet match exactly, as Put
        /// creates them.
        /// </summary>
        internal readonly Dictionary<string, Dictionary<string, List<(int r1, int c1, int r2, int c2)>>> BySheet
            = new Dictionary<string, Dictionary<string, List<(int, int, int, int)>>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<(string key, string cell)>> _toResolve
            = new Dictionary<string, List<(string, string)>>(StringComparer.OrdinalIgnoreCase);

        internal int Unplaced;
        internal int Beyond;
        private int _wanted;

        /// <summary>
        /// Place one finding. It is placed at once when the recorded
        /// rectangle is there; otherwise it is queued for the bulk parse.
        /// A finding without sheet or cell is counted as unplaced.
        /// </summary>
        internal void Add(string sheet, string key, string cell, JsonElement finding)
        {
            // sheet and cell must not be null; only empty strings are handled here.
            if (sheet.Length == 0 || cell.Length == 0) { Unplaced++; return; }
            if (RectOf(finding) is var rc && rc != null)
            {
                Put(sheet, key, rc.Value);
                return;
            }
            // The cap counts queued findings only; findings with a recorded rectangle are placed
            // without limit.
            if (_wanted >= MaxResolved) { Beyond++; return; }
            _wanted++;
            if (!_toResolve.TryGetValue(sheet, out var l))
                _toResolve[sheet] = l = new List<(string, string)>();
            l.Add((key, cell));
        }

        /// <summary>
        /// Resolves the queued addresses sheet by sheet. A sheet that cannot
        /// be found counts all its findings as unplaced.
        /// </summary>
        internal void Resolve(Func<string, Excel.Worksheet> sheetOf)
        {
            foreach (var kv in _toResolve)
            {
                Excel.Worksheet ws = null;
                // A lookup that throws is treated like a sheet that is not found.
                try { ws = sheetOf(kv.Key); } catch { }
                if (ws == null) { Unplaced += kv.Value.Count; continue; }
                // Findings that fail are counted in Unplaced by ResolveBulk; the rest are placed.
                foreach (var (key, r) in ResolveBulk(ws, kv.Value, ref Unplaced))
                    Put(kv.Key, key, r);
            }
            _toResolve.Clear();
        }

        private static List<(string key, (int, int, int, int) r)> ResolveBulk(
            Excel.Worksheet ws, List<(string key, string cell)> places, ref int unplaced)
        {
            var done = new List<(string, (int, int, int, int))>();
            int i = 0;
            while (i < places.Count)
            {
                int j = i;
                // Addresses are joined with commas; a slice always takes at least one address,
                // even one longer than the limit.
                for (int chars = 0; j < places.Count
                    && (j == i || chars + 1 + places[j].cell.Length <= MaxUnionChars); j++)
                    chars += (j == i ? 0 : 1) + places[j].cell.Length;
                var slice = places.GetRange(i, j - i);
                i = j;
                List<(int, int, int, int)> rects = null;
                try
                {
                    var areas = ws.Range[string.Join(",", slice.Select(p => p.cell))].Areas;
                    // areas are mapped to the addresses by position, so only
                    // when there is one per address
                    if (areas.Count == slice.Count)
                    {
                        rects = new List<(int, int, int, int)>();
                        foreach (Excel.Range a in areas) rects.Add(RectOfArea(a));
                    }
                }
                catch { rects = null; }
                if (rects != null)
                {
                    for (int k = 0; k < slice.Count; k++) done.Add((slice[k].key, rects[k]));
                    continue;
                }
                // the union did not survive: resolve each recorded
                // address on its own, exactly as the findings wrote it
                foreach (var p in slice)
                {
                    try { done.Add((p.key, RectOfArea(ws.Range[p.cell]))); }
                    catch { unplaced++; }
                }
            }
            return done;
        }

        /// <summary>
        /// One resolved area to its 1-based rectangle: a one-cell area is its
        /// own corner, any larger one spans its rows and columns.
        /// </summary>
        private static (int r1, int c1, int r2, int c2) RectOfArea(Excel.Range a)
        {
            int r1 = a.Row, c1 = a.Column;
            // A one-cell area may be a merged cell's anchor; it is recorded as that single cell.
            return a.Count == 1 ? (r1, c1, r1, c1)
                : (r1, c1, r1 + a.Rows.Count - 1, c1 + a.Columns.Count - 1);
        }

        /// <summary>Findings placed on a sheet under one key (empty, never null).</summary>
        internal List<(int r1, int c1, int r2, int c2)> On(string sheet, string key)
            => BySheet.TryGetValue(sheet, out var by) && by.TryGetValue(key, out var l)
                ? l : new List<(int, int, int, int)>();

        private void Put(string sheet, string key, (int r1, int c1, int r2, int c2) rect)
        {
            if (!BySheet.TryGetValue(sheet, out var by))
                BySheet[sheet] = by = new Dictionary<string, List<(int, int, int, int)>>(StringComparer.Ordinal);
            if (!by.TryGetValue(key, out var l)) by[key] = l = new List<(int, int, int, int)>();
            l.Add(rect);
        }

        /// <summary>
        /// 1-based rectangle from a finding's "rc" array when it holds four
        /// positive integers; anything else yields null, and the finding is
        /// resolved by its cell range instead.
        /// </summary>
        private static (int, int, int, int)? RectOf(JsonElement f)
        {
            if (!f.TryGetProperty("rc", out var rc) || rc.ValueKind != JsonValueKind.Array
                || rc.GetArrayLength() != 4) return null;
            var v = new int[4];
            for (int k = 0; k < 4; k++)
                if (rc[k].ValueKind != JsonValueKind.Number || !rc[k].TryGetInt32(out v[k]) || v[k] < 1) return null;
            return (v[0], v[1], v[2], v[3]);
        }
    }
}
