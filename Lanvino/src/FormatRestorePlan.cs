using System;
using System.Collections.Generic;

namespace Lanvino
{
    // The deterministic core of Format Painter's replay apply — split out of SheetTraceEngine's
    // Excel-bound RestoreFormats.ApplyDirectFormats so its two invariants can be proven without a
    // live Excel: every cell receives the *current* run of its stamped marker, and those range
    // writes are grouped per marker so few writes cover a whole multi-column replay.
    internal static class FormatRestorePlan
    {
        // Groups the stamped markers (grid offsets from the replay origin — the shifted target) into
        // per-marker, maximal horizontal runs, in the order each marker is first met. A run is one
        // range write (FormatRun).
        internal static List<(string Format, List<(int Top, int Left, int Bottom, int Right)> Rects)>
            Group(string?[,] grid, int baseRow, int baseCol)
        {
            var order = new List<string>();
            // Ordinal keys, so markers differing only in case or culture stay separate groups and
            // separate range writes.
            var runsByMarker = new Dictionary<string, List<(int, int, int, int)>>(StringComparer.Ordinal);
            // Keyed by marker plus column span, so only a run with exactly the same left and right
            // columns can be extended down; a wider or narrower strip starts a new run.
            var runIndexAt = new Dictionary<(string Marker, int Row, int Col), int>();

            int rows = grid.GetLength(0), cols = grid.GetLength(1);
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols;)
                {
                    // A null cell and an empty string both mean "no marker here", and neither
                    // starts a run.
                    string marker = grid[r, c] ?? "";
                    if (marker.Length == 0) { c++; continue; }

                    int end = c;
                    // Extends right while the next cell holds the same marker; for example
                    // "A","A","B" at columns 0..2 with baseCol 5 gives a run 5..5+1 for "A", then
                    // "B" at column 7.
                    while (end + 1 < cols && string.Equals(grid[r, end + 1] ?? "", marker, StringComparison.Ordinal))
                        end++;

                    // Grid offsets become sheet coordinates only here; runs are stored in sheet
                    // terms, not grid terms.
                    int sheetRow = baseRow + r, runLeft = baseCol + c, runRight = baseCol + end;
                    if (!runsByMarker.TryGetValue(marker, out var runs))
                    {
                        runs = new List<(int, int, int, int)>();
                        runsByMarker[marker] = runs;
                        order.Add(marker);
                    }
                    // A fill-down of a horizontal strip is one marker, same columns, each row below
                    // continuing — emit it as ONE range write instead of one per row; the vertical
                    // sibling of the horizontal run merge above.
                    if (runIndexAt.TryGetValue((marker, runLeft, runRight), out int run) && runs[run].Item3 == sheetRow - 1)
                        runs[run] = (runs[run].Item1, runLeft, sheetRow, runRight);
                    else
                    {
                        runs.Add((sheetRow, runLeft, sheetRow, runRight));
                        // Re-pointing the key to the newest run means a later row continues this
                        // one, not an older run that ended higher up.
                        runIndexAt[(marker, runLeft, runRight)] = runs.Count - 1;
                    }
                    // Jumps past the whole run, so each cell is visited once per row.
                    c = end + 1;
                }
            }

            var result = new List<(string, List<(int, int, int, int)>)>(order.Count);
            // Output follows first-met order, row by row then left to right, not dictionary order.
            foreach (string marker in order) result.Add((marker, runsByMarker[marker]));
            return result;
        }

        // The *_CHANGED capture discipline of the DirectFormats trace: the target's own capture,
        // cleared of every cell the other capture also recorded. null = no recordable change = the
        // hook silently does nothing. Nulls are decided by the caller, and this core only speaks
        // actionable.
        internal static object? Changed(object? target, object? other)
        {
            // A scalar capture stands for every cell of the grid; a null grid cell reads as empty.
            static string At(object? p, int r, int c) =>
                p is string s ? s : ((string[,])p!)[r, c] ?? "";

            if (target is string a && other is string b)
                return string.Equals(a, b, StringComparison.Ordinal) ? null : a;
            var gridTarget = target as string[,] ?? other as string[,];
            // Neither side is a grid, so the target comes back untouched, which may itself be
            // null.
            if (gridTarget is null) return target;
            // One side recorded nothing, so there is nothing to clear: the target comes back as is.
            if (target is null || other is null) return target;
            int rows = gridTarget.GetLength(0), cols = gridTarget.GetLength(1);
            // Grids of different shapes are not compared cell by cell; the whole target is
            // returned.
            if ((target is string[,] gt && (gt.GetLength(0) != rows || gt.GetLength(1) != cols)) ||
                (other is string[,] go && (go.GetLength(0) != rows || go.GetLength(1) != cols)))
                return target;

            var skipped = new string[rows, cols];
            bool any = false;
            for (int r = 0; r < rows; r++)
            for (int c = 0; c < cols; c++)
            {
                string t = At(target, r, c), o = At(other, r, c);
                // Blanks a cell only where the target recorded something and the other capture
                // recorded the same text; an empty target cell stays empty either way.
                skipped[r, c] = t.Length > 0 && string.Equals(t, o, StringComparison.Ordinal) ? "" : t;
                any |= skipped[r, c].Length > 0;
            }
            // Null when every cell ended empty, so a fully shared change produces no write.
            return any ? (object)skipped : null;
        }
    }
}
