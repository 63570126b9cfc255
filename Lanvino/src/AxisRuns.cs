/*
 * Keeps, for one axis of a sheet, a sorted list of non-overlapping runs of rows that share one
 * size, and sums pixels or points over a row range from it. Px walks the range using the stored
 * runs and sends each gap to Fill, which reads the gap through the host's span reader and halves
 * it until each piece reads as uniform, uniform with hidden rows, or pixel-snapped. TryPx,
 * LayoutOf and Covers only read the list. Load writes a known size, and Invalidate drops runs.
 * Repair and SpotCheck compare stored sums with the host and drop runs that disagree, and every
 * new run goes through Insert, which merges equal neighbours.
 */
using System;
using System.Collections.Generic;

namespace Lanvino
{
    // A per-sheet record of row heights (or column widths) as runs of equal size,
    // filled by span reads and kept honest by a rotating spot check.
    internal sealed class AxisRuns
    {
        /// <summary>
        /// Scale of the last Px call; when a call brings another scale, runs tied to the old one
        /// are dropped.
        /// </summary>
        private double _scale;
        /// <summary>
        /// A scale at which snapped heights are stored as scale-free (Scale 0); zero or less skips
        /// it in Snapped.
        /// </summary>
        internal double SnapScale;
        /// <summary>
        /// Rows per read when SpotCheck walks a long run in strides.
        /// </summary>
        internal const int BulkMax = 4096;
        private const double Tolerance = 0.01;

        /// <summary>
        /// Sorted by A with no overlap, which Find's binary search and Insert's merging rely on, so
        /// new runs go only into rows that no run covers.
        /// </summary>
        private readonly List<Run> _runs = new List<Run>();

        // Reader: range a:b → uniform value (or null over several), sum, hidden count.
        internal delegate bool SpanReader(int a, int b, out double? uniform, out double sum, out int hidden);

        /// <summary>
        /// A and B are inclusive rows; Pts is the size of each shown row; Hidden counts hidden rows
        /// inside the run, not where they are; Scale 0 means valid at any scale, else the scale it
        /// was snapped at; Sum and U are what the host reported.
        /// </summary>
        private struct Run
        {
            internal int A, B;
            internal int Hidden;
            internal double Pts;
            internal double Scale;
            internal double Sum;
            internal double? U;
        }

        internal int Count => _runs.Count;

        internal void Clear() => _runs.Clear();

        /// <summary>
        /// The 1e-9 nudge lets a product that lands a hair under .5 through floating error still
        /// round up: 15 pts at scale 1.5 is 22.5, giving 23 px. Each row is rounded alone, so a
        /// run's pixels are its count times this.
        /// </summary>
        internal static int PxOf(double pts, double scale)
            => (int)Math.Round(pts * scale + 1e-9, MidpointRounding.AwayFromZero);

        // Pixels and points over first..last, reading what the record lacks.
        internal bool Px(int first, int last, double scale, SpanReader read, ref int budget, out long px, out double pts)
        {
            px = 0;
            pts = 0;
            // Runs with Scale 0 survive; only snapped runs tied to another scale go.
            if (scale != _scale)
            {
                _scale = scale;
                _runs.RemoveAll(r => r.Scale > 0 && r.Scale != scale);
            }
            int at = first;
            while (at <= last)
            {
                int idx = Find(at);
                if (idx >= 0)
                {
                    var run = _runs[idx];
                    if (run.Hidden > 0 && (at > run.A || last < run.B))
                    {
                        // Hidden rows are counted, not placed: split and read again.
                        _runs.RemoveAt(idx);
                        // The cut falls at the range's edge inside the run: run 10..20 with at 15
                        // splits into 10..14 and 15..20, and with at 10 and last 12 into 10..12
                        // and 13..20; the loop then finds the fresh runs at the same row.
                        int cut = at > run.A ? at - 1 : last;
                        if (Fill(run.A, cut, scale, read, ref budget) && Fill(cut + 1, run.B, scale, read, ref budget))
                            continue;
                        return false;
                    }
                    int end = Math.Min(run.B, last);
                    // Hidden is subtracted only when the range holds the whole run, which the
                    // split above ensures.
                    long shown = end - at + 1 - run.Hidden;
                    px += shown * PxOf(run.Pts, scale);
                    pts += shown * run.Pts;
                    at = end + 1;
                }
                else
                {
                    int next = ~idx;
                    // The gap reaches to the row before the next run, or to last; after Fill the
                    // loop revisits at and now finds runs there.
                    int end = next < _runs.Count ? Math.Min(last, _runs[next].A - 1) : last;
                    if (!Fill(at, end, scale, read, ref budget)) return false;
                }
            }
            return true;
        }

        // The same sum from the record alone; false wherever it is incomplete.
        internal bool TryPx(int first, int last, double scale, out long px, out double pts)
        {
            px = 0;
            pts = 0;
            int at = first;
            while (at <= last)
            {
                int idx = Find(at);
                if (idx < 0) return false;
                var run = _runs[idx];
                // Unlike Px it never drops or reads: a gap, a run tied to another scale or a
                // partly covered hidden run makes the whole answer false.
                if (run.Scale > 0 && run.Scale != scale) return false;
                if (run.Hidden > 0 && (at > run.A || last < run.B)) return false;
                int end = Math.Min(run.B, last);
                long shown = end - at + 1 - run.Hidden;
                px += shown * PxOf(run.Pts, scale);
                pts += shown * run.Pts;
                at = end + 1;
            }
            return true;
        }

        // The unbroken prefix of runs from row 1, in pixels at this scale.
        internal RowLayout LayoutOf(double scale)
        {
            var spans = new List<(int, int, int, int)>();
            int expect = 1;
            foreach (var run in _runs)
            {
                // Each tuple holds first row, last row, pixels per row and hidden count.
                if (run.A != expect) break;
                if (run.Scale > 0 && run.Scale != scale) break;
                spans.Add((run.A, run.B, PxOf(run.Pts, scale), run.Hidden));
                expect = run.B + 1;
            }
            return new RowLayout(spans);
        }

        /// <summary>
        /// Checks only that each row lies in some run, jumping run by run; sizes and scale are not
        /// looked at.
        /// </summary>
        internal bool Covers(int first, int last)
        {
            int at = first;
            while (at <= last)
            {
                int idx = Find(at);
                if (idx < 0) return false;
                at = _runs[idx].B + 1;
            }
            return true;
        }

        /// <summary>
        /// Drops whole runs that touch first..last, including their parts outside it.
        /// </summary>
        internal void Invalidate(int first, int last)
            => _runs.RemoveAll(r => r.B >= first && r.A <= last);

        // Records first..last as one uniform run, keeping the visible ends of runs it cuts.
        internal void Load(int first, int last, double pts)
        {
            // Sum is recomputed as Pts times the new count; Hidden is not copied, as only runs
            // without hidden rows are cut here.
            Run Part(Run r, int x, int y)
                => new Run { A = x, B = y, Pts = r.Pts, Scale = r.Scale, U = r.U, Sum = r.Pts * (y - x + 1) };

            if (first > last) return;
            var kept = new List<Run>();
            foreach (var run in _runs)
            {
                // Runs with hidden rows are dropped whole. Example: runs 1..100 at 15 pts and
                // Load(40, 60, 20) leave 1..39 at 15, 40..60 at 20 and 61..100 at 15.
                if (run.B >= first && run.A <= last && run.Hidden <= 0)
                {
                    if (run.A < first) kept.Add(Part(run, run.A, first - 1));
                    if (run.B > last) kept.Add(Part(run, last + 1, run.B));
                }
            }
            Invalidate(first, last);
            foreach (var run in kept) Insert(run);
            Insert(new Run { A = first, B = last, Pts = pts, Sum = pts * (last - first + 1), U = pts });
        }

        // Index ranges of runs that follow one another without a gap.
        internal List<(int, int)> Blocks()
        {
            // Runs 1..5, 6..10 and 20..30 give index ranges (0,1) and (2,2).
            var blocks = new List<(int, int)>();
            int start = 0;
            while (start < _runs.Count)
            {
                int end = start;
                while (end + 1 < _runs.Count && _runs[end + 1].A == _runs[end].B + 1) end++;
                blocks.Add((start, end));
                start = end + 1;
            }
            return blocks;
        }

        // Compares the host's sum over runs i..j with the record, halving where they
        // disagree; drops exactly the runs found wrong. -1 when the host gave no sum.
        internal int Repair(int i, int j, Func<int, int, double?> sumOf)
        {
            // Wrong runs are kept as row ranges and dropped only after the search, so run indices
            // stay valid while it runs.
            var wrong = new List<(int, int)>();
            var stack = new Stack<(int, int)>();
            stack.Push((i, j));
            while (stack.Count > 0)
            {
                var (lo, hi) = stack.Pop();
                double recorded = 0;
                for (int n = lo; n <= hi; n++) recorded += _runs[n].Sum;
                int first = _runs[lo].A;
                int last = _runs[hi].B;
                var host = sumOf(first, last);
                // A missing host sum ends the search with nothing dropped, even runs already found
                // wrong.
                if (!host.HasValue) return -1;
                // Written as not-within so that a NaN sum counts as a mismatch.
                if (!(Math.Abs(host.Value - recorded) <= Tol(last - first + 1)))
                {
                    if (lo == hi) wrong.Add((first, last));
                    else
                    {
                        int mid = lo + (hi - lo) / 2;
                        stack.Push((mid + 1, hi));
                        stack.Push((lo, mid));
                    }
                }
            }
            foreach (var (first, last) in wrong) Invalidate(first, last);
            return wrong.Count;
        }

        // One read per call on one run, in rotation; a long run is checked in
        // BulkMax strides. When the host disagrees, that run is dropped.
        internal bool SpotCheck(SpanReader read, ref int k)
        {
            if (_runs.Count == 0) return true;
            // Read as unsigned so a counter that wrapped negative still picks a valid index; k is
            // advanced for the caller.
            uint turn = (uint)k++;
            var run = _runs[(int)(turn % (uint)_runs.Count)];
            // A failed read counts as a pass and leaves the record as it is.
            if (!read(run.A, run.B, out var uniform, out var sum, out _)) return true;
            long n = (long)run.B - run.A + 1;
            if (n > BulkMax)
            {
                long strides = (n + BulkMax - 1) / BulkMax;
                // Successive passes of the rotation over one run pick successive strides: with
                // three runs and a first run of 10000 rows, turns 0, 3 and 6 start at A, A+4096
                // and A+8192, and turn 9 starts over.
                int from = run.A + (int)((turn / (uint)_runs.Count) % strides * BulkMax);
                int to = (int)Math.Min(run.B, from + (long)BulkMax - 1);
                // This read only supplies the uniform value; the sum compared below is from the
                // whole-run read.
                if (!read(from, to, out uniform, out _, out _)) return true;
            }
            bool sumOk = Math.Abs(sum - run.Sum) <= Tol(n);
            bool uniformOk = run.U.HasValue
                ? uniform.HasValue && Math.Abs(uniform.Value - run.U.Value) < 1e-9
                : true;
            if (sumOk && uniformOk) return true;
            Invalidate(run.A, run.B);
            return false;
        }

        /// <summary>
        /// 0.01 points of slack plus 1e-7 per row, so 1000 rows allow 0.0101.
        /// </summary>
        private static double Tol(long n) => Tolerance + n * 1e-7;

        // Binary search by row; ~(index) where the run covering it would go.
        private int Find(int i)
        {
            // The negative result is the index where a run holding i would go, which Px uses to
            // end a gap and Insert to place a run.
            int lo = 0, hi = _runs.Count - 1;
            while (lo <= hi)
            {
                int mid = (lo + hi) >> 1;
                var run = _runs[mid];
                if (run.B < i) lo = mid + 1;
                else if (run.A > i) hi = mid - 1;
                else return mid;
            }
            return ~lo;
        }

        /// <summary>
        /// Each read costs one unit of budget. Example: rows 1..8 with no uniform value are read
        /// again as 1..4, then as 5..8. It returns false once the budget is spent or a read fails,
        /// keeping the runs already stored.
        /// </summary>
        private bool Fill(int first, int last, double scale, SpanReader read, ref int budget)
        {
            if (first > last) return true;
            var stack = new Stack<(int, int)>();
            stack.Push((first, last));
            while (stack.Count > 0)
            {
                var (lo, hi) = stack.Pop();
                if (budget <= 0) return false;
                budget--;
                if (!read(lo, hi, out var uniform, out var sum, out var hidden)) return false;
                long n = hi - lo + 1;
                if (lo == hi)
                {
                    // A single row keeps its reported sum as its size.
                    Insert(new Run { A = lo, B = hi, Pts = sum, Sum = sum, U = uniform });
                    continue;
                }
                if (uniform.HasValue)
                {
                    double h = uniform.Value;
                    if (Math.Abs(sum - n * h) <= Tol(n))
                    {
                        Insert(new Run { A = lo, B = hi, Pts = h, Sum = sum, U = h });
                        continue;
                    }
                    // A hidden count outside 1..n-1 is treated as none hidden.
                    long shown = hidden > 0 && hidden < n ? n - hidden : n;
                    if (shown < n && Math.Abs(sum - shown * h) <= Tol(n))
                    {
                        // The sum fits only the shown rows: ten rows of 15 pts with 2 hidden sum
                        // to 120, stored as Hidden 2.
                        Insert(new Run { A = lo, B = hi, Pts = h, Hidden = (int)(n - shown), Sum = sum, U = h });
                        continue;
                    }
                    if (Snapped(sum, shown, h, scale, out var snapPts, out var atScale))
                    {
                        Insert(new Run { A = lo, B = hi, Pts = snapPts, Hidden = (int)(n - shown), Scale = atScale, Sum = sum, U = h });
                        continue;
                    }
                }
                int mid = lo + (hi - lo) / 2;
                stack.Push((mid + 1, hi));
                // The left half is pushed last, so runs arrive in row order and Insert can merge
                // each with the one before.
                stack.Push((lo, mid));
            }
            return true;
        }

        // A height the host reports but draws whole-pixel: the sum matches the snapped value.
        private bool Snapped(double sum, long shown, double h, double scale, out double snapPts, out double atScale)
        {
            snapPts = h;
            atScale = 0;
            if (shown <= 0) return false;
            foreach (var s in new[] { SnapScale, scale })
            {
                if (s <= 0) continue;
                // The height rounded to whole pixels and turned back into points: 15 pts at scale
                // 1.5 is 22.5, rounded to 23 px, giving 15.333 pts, so ten shown rows must sum to
                // about 153.33.
                double snap = PxOf(h, s) / s;
                if (Math.Abs(snap - h) > 1e-9 && Math.Abs(sum - shown * snap) <= Tol(shown))
                {
                    snapPts = snap;
                    // A match at SnapScale stores 0 so the run survives scale changes; a match at
                    // the current scale holds only there, so Px drops it when the scale changes.
                    atScale = s == SnapScale ? 0 : scale;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ignores a run whose first row is already covered; otherwise it merges with a touching
        /// neighbour when neither has hidden rows and their Scale, Pts and U agree, adding the
        /// Sums.
        /// </summary>
        private void Insert(Run run)
        {
            bool Joins(Run x, Run y)
            {
                if (!(x.Hidden == 0 && y.Hidden == 0 && x.Scale == y.Scale && Math.Abs(x.Pts - y.Pts) < 1e-9))
                    return false;
                if (!x.U.HasValue) return !y.U.HasValue;
                return y.U.HasValue && Math.Abs(x.U.Value - y.U.Value) < 1e-9;
            }

            int at = Find(run.A);
            if (at >= 0) return;
            at = ~at;
            if (at > 0 && _runs[at - 1].B == run.A - 1 && Joins(_runs[at - 1], run))
            {
                run.A = _runs[at - 1].A;
                run.Sum += _runs[at - 1].Sum;
                _runs.RemoveAt(--at);
            }
            if (at < _runs.Count && _runs[at].A == run.B + 1 && Joins(_runs[at], run))
            {
                run.B = _runs[at].B;
                run.Sum += _runs[at].Sum;
                _runs.RemoveAt(at);
            }
            _runs.Insert(at, run);
        }
    }
}
