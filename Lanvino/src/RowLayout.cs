using System.Collections.Generic;

namespace Lanvino
{
    // The strip's rows as runs of labels: each run covers labels first..last at a fixed
    // pixel pitch, stacked from offset zero; a run with missing rows has no known positions.
    internal sealed class RowLayout
    {
        private readonly int[] _first;
        private readonly int[] _last;
        private readonly int[] _px;
        private readonly long[] _top;
        private readonly bool[] _known;

        /// <summary>
        /// The last label of the final run, or 0 when there are no runs.
        /// </summary>
        internal int KnownTo => _last.Length != 0 ? _last[_last.Length - 1] : 0;

        internal RowLayout(IReadOnlyList<(int first, int last, int px, int missing)> runs)
        {
            int n = runs.Count;
            _first = new int[n]; _last = new int[n]; _px = new int[n]; _top = new long[n]; _known = new bool[n];
            long top = 0;
            for (int i = 0; i < n; i++)
            {
                var run = runs[i];
                _first[i] = run.first; _last[i] = run.last; _px[i] = run.px;
                _top[i] = top;
                _known[i] = run.missing == 0;
                // A run with missing rows still advances the offset by the rows it has, so later
                // runs keep their places. Example: labels 1..10 at 20 px with 2 missing add 160.
                top += (long)(run.last - run.first + 1 - run.missing) * run.px;
            }
        }

        // The rows in a window of n pixels starting at offset k: (label, the row's last
        // pixel within the window, pitch). False when a run of unknown positions reaches
        // the window or the layout ends inside it.
        internal bool RowsIn(long k, int n, List<(int first, int last, int px)> into)
        {
            into.Clear();
            if (_first.Length == 0 || k < 0) return false;
            int lo = 0, hi = _first.Length - 1;
            while (lo < hi)
            {
                // Rounds up so lo always moves when _top[mid] <= k; rounding down would loop
                // forever on lo + 1 == hi.
                int mid = (lo + hi + 1) / 2;
                if (_top[mid] <= k) lo = mid; else hi = mid - 1;
            }
            for (int d = lo; d < _first.Length; d++)
            {
                // This run starts past the window's last pixel, so every row in the window has
                // been listed.
                if (_top[d] - k >= n) return true;
                int px = _px[d];
                // A run with no pitch covers no pixels and is passed over.
                if (px <= 0) continue;
                if (!_known[d])
                {
                    long end = _top[d] + (long)(_last[d] - _first[d] + 1) * px;
                    // An unknown run that overlaps the window leaves its rows unplaceable, so the
                    // whole window is unknown.
                    if (_top[d] - k - 1 < n && end > k) return false;
                }
                else
                {
                    // Starts at the first row whose last pixel can reach k. Example: top 100, k
                    // 145, px 20 gives g = 2, the row ending at pixel 159.
                    for (long g = k > _top[d] ? (k - _top[d]) / px : 0; g <= _last[d] - _first[d]; g++)
                    {
                        long h = _top[d] + (g + 1) * px - k - 1;
                        // A row ending past the window closes it; rows ending before k (h < 0) are
                        // skipped.
                        if (h >= n) return true;
                        if (h >= 0)
                        {
                            into.Add((_first[d] + (int)g, (int)h, px));
                            if (h == n - 1) return true;
                        }
                    }
                }
            }
            // Reached when the layout runs out before the window's end.
            return false;
        }
    }
}
