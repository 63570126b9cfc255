using System;
using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    // Were the scrolling rows' digits drawn where the layout puts them at a given scroll offset?
    //
    // Learn takes a frame at rest and fits the background level, the row line, the digit
    // amplitude, the digit window's rows and columns, and one stencil per digit. Begin
    // normalises a frame's strip, and Check overlays the layout's rows at the offset
    // (integer part and fraction) against those stencils.
    internal sealed class MirrorRowCheck
    {
        internal const int MinRows = 12;
        private const double LineMax = 0.08;  // of the row line's amplitude
        private const int MinCols = 3;        // columns a digit window needs inside the strip
        private const float MinInk = 0.08f;   // mean stencil ink below which a window is not counted

        // Bad rows over rows checked above which the frame does not fit.
        private const int MaxBadDiv = 25;

        private float _bg, _line, _amp;
        private int _b0, _b1, _gw;
        private double _badAt;
        private float[][] _dig = Array.Empty<float[]>();
        private float[][] _blend = Array.Empty<float[]>();

        internal bool Ready { get; private set; }

        private readonly List<(int first, int last, int px)> _rows = new List<(int, int, int)>();

        // Per-frame normalised strip, per-row means, the expected row-line profile and
        // the mask of rows outside the digit windows.
        private float[] _p = Array.Empty<float>();
        private int _pH, _pW, _pOff;
        private float[] _lp = Array.Empty<float>(), _e = Array.Empty<float>();
        private bool[] _mask = Array.Empty<bool>();

        internal readonly struct Verdict
        {
            internal readonly bool Fits;
            internal readonly bool Unknown;
            internal readonly double Line, Digits;
            internal readonly int Rows, Slots, Bad;

            internal Verdict(bool fits, bool unknown, double line, double digits,
                             int rows, int slots, int bad)
            {
                Fits = fits; Unknown = unknown;
                Line = line; Digits = digits; Rows = rows; Slots = slots; Bad = bad;
            }
        }

        internal bool Learn(float[] s, int across, int lo, int hi, long v,
                            RowLayout lay, out string why)
        {
            int bh = hi - lo, W = across;
            if (!lay.RowsIn(v, bh, _rows)) { why = "the row layout does not reach the rest's rows"; return false; }
            // Whole rows only, in any window position.
            var R = _rows.Where(r => r.last - r.px >= 0).ToList();
            if (R.Count < MinRows) { why = "fewer than 12 whole rows at rest"; return false; }
            // The photometric scale: the rest's own median grey level and the row line's
            // deviation from it.
            float bg = MedianGrey(s, lo * W, bh * W);
            float[] row = new float[R.Count];
            for (int i = 0; i < R.Count; i++) row[i] = RowMean(s, (lo + R[i].last) * W, W);
            float line = Median(row) - bg;
            // Both grey levels are in the frame's units; a line within 8 of the background cannot
            // be told from it.
            if (Math.Abs(line) < 8f) { why = "no row line at the layout's places at rest"; return false; }
            // Digit rows: for each pixel row above the row line, the strongest deviation
            // across the strip, averaged over the rows.
            int ww = Math.Min(R.Min(r => r.px) - 1, 24);
            var fCol = new double[ww];
            foreach (var r in R)
                for (int h = 0; h < ww; h++)
                {
                    int o = (lo + r.last - ww + h) * W; float m = 0;
                    for (int c = 0; c < W; c++) m = Math.Max(m, Math.Abs(s[o + c] - bg));
                    fCol[h] += m;
                }

            double worst = 0;
            for (int h = 0; h < ww; h++) { fCol[h] /= R.Count; if (fCol[h] > worst) worst = fCol[h]; }
            if (worst < 8) { why = "no digits at rest"; return false; }
            int c0 = -1, c1 = -1;
            for (int h = 0; h < ww; h++)
                if (fCol[h] > worst * 0.35) { if (c0 < 0) c0 = h; c1 = h; }
            // The digit window relative to the row's last pixel.
            int b0 = c0 - ww, b1 = c1 + 1 - ww, bh2 = b1 - b0;
            // The amplitude: the 99.5th percentile magnitude over the digit window, signed
            // by the side the extremes fall on.
            float[] abs = new float[R.Count * (c1 - c0 + 1) * W];
            int ai = 0;
            float mx = float.MinValue, mn = float.MaxValue;
            foreach (var r in R)
                for (int h = c0; h <= c1; h++)
                {
                    int o = (lo + r.last - ww + h) * W;
                    for (int c = 0; c < W; c++)
                    {
                        float v0 = s[o + c] - bg;
                        mx = Math.Max(mx, v0);
                        mn = Math.Min(mn, v0);
                        abs[ai++] = Math.Abs(v0);
                    }
                }
            Array.Sort(abs);
            // The index is clamped so a short sample still reads its last element. A negative
            // amplitude means dark digits on a light ground, and dividing by it keeps the
            // stencils' ink positive.
            float amp0 = (mx > -mn ? 1 : -1) * abs[Math.Min(abs.Length - 1, (int)(abs.Length * 0.995))];
            if (Math.Abs(amp0) < 8) { why = "no digits at rest"; return false; }
            // The most common label length, so the columns found below belong to one digit layout.
            var L = R.GroupBy(r => Digits(r.first)).OrderByDescending(g => g.Count()).First().ToList();
            if (L.Count < 10) { why = "fewer than 10 rows of one label length at rest"; return false; }
            // One column profile per decade of at least five rows: per column, the widest
            // spread between the decade's rows over the digit window.
            var profs = new List<float[]>();
            foreach (var g in L.GroupBy(r => r.first / 10))
            {
                // Fewer than five rows in a decade may not vary the units digit enough to show its
                // columns.
                if (g.Count() < 5) continue;
                var pr = new float[W];
                for (int h = 0; h < W; h++)
                    for (int k = 0; k < bh2; k++)
                    {
                        float mna = float.MaxValue, mxa = float.MinValue;
                        foreach (var r in g)
                        {
                            // Within a decade only the units digit changes, so the spread picks
                            // out that digit's columns.
                            float v0 = s[(lo + r.last + b0 + k) * W + h];
                            mna = Math.Min(mna, v0); mxa = Math.Max(mxa, v0);
                        }
                        pr[h] = Math.Max(pr[h], mxa - mna);
                    }
                profs.Add(pr);
            }
            if (profs.Count == 0) { why = "no decade of 5 rows at rest"; return false; }
            // Per column: the median over the decades.
            var profile = new float[W]; float pmax = 0;
            for (int h = 0; h < W; h++)
            {
                // The median across decades keeps one odd decade from widening the columns.
                profile[h] = Median(profs.Select(a => a[h]).ToArray());
                pmax = Math.Max(pmax, profile[h]);
            }
            // The units digit's columns.
            int c0i = -1, c1i = W;
            for (int h = 0; h < W; h++)
                if (profile[h] > pmax * 0.25) { if (c0i < 0) c0i = h; c1i = h + 1; }
            if (c0i < 0) { why = "no units column"; return false; }
            // A units digit touching either strip edge may be clipped, so its width cannot be
            // trusted.
            if (c0i == 0 || c1i == W) { why = "the strip cuts the units digit"; return false; }

            int gw = c1i - c0i;
            // One stencil per digit: per cell, the median over the rows whose units digit it
            // is, in amplitude units.
            var dig = new float[10][];
            for (int dg = 0; dg < 10; dg++)
            {
                var rd = L.Where(r => r.first % 10 == dg).ToList();
                // Every digit needs at least one row at rest, or its stencil would be empty.
                if (rd.Count == 0) { why = $"digit {dg} not at rest"; return false; }
                dig[dg] = new float[bh2 * gw];
                var col = new float[rd.Count];
                for (int y = 0; y < bh2; y++)
                    for (int c = 0; c < gw; c++)
                    {
                        for (int x = 0; x < rd.Count; x++) col[x] = s[(lo + rd[x].last + b0 + y) * W + c0i + c];
                        dig[dg][y * gw + c] = (Median(col) - bg) / amp0;
                    }
            }

            // The closest two stencils' mean absolute difference per cell.
            double minErr = double.MaxValue;
            for (int d1 = 0; d1 < 10; d1++)
                for (int d2 = 0; d2 < d1; d2++)
                {
                    double e = 0;
                    for (int t = 0; t < bh2 * gw; t++) e += Math.Abs(dig[d1][t] - dig[d2][t]);
                    minErr = Math.Min(minErr, e / (bh2 * gw));
                }
            _bg = bg; _line = line; _amp = amp0; _b0 = b0; _b1 = b1; _gw = gw;
            _dig = dig;
            // A row further than this from its own stencil is nearer another digit than its own.
            _badAt = 0.5 * minErr; // a row misfits by over half the distance between the closest two digits
            _blend = new float[10][];
            for (int dg = 0; dg < 10; dg++) _blend[dg] = new float[bh2 * gw];
            Ready = true; why = "";
            return true;
        }

        // Normalises a frame's strip against the learned background and amplitude, and
        // keeps each row's mean for the row-line test.
        internal void Begin(float[] s, int across, int lo, int hi)
        {
            int bh = hi - lo, W = across;
            // Buffers are reallocated only when the strip's size changes, so frames of one size
            // share them.
            if (_p.Length != bh * W) { _p = new float[bh * W]; _lp = new float[bh]; _e = new float[bh]; _mask = new bool[bh]; }
            (_pH, _pW, _pOff) = (bh, W, lo * W);
            for (int r = 0; r < bh; r++)
            {
                int o = _pOff + r * W, n = r * W;
                float t = 0;
                // Dividing by the signed amplitude turns ink positive, as in the stencils.
                for (int c = 0; c < W; c++) { float q = (s[o + c] - _bg) / _amp; _p[n + c] = q; t += q; }
                _lp[r] = t / W;
            }
        }

        internal Verdict Check(double v, RowLayout lay)
        {
            int bh = _pH, W = _pW;
            long k = (long)Math.Floor(v);
            // a lies in [0, 1); the rows are placed at k and moved down by a pixel fraction.
            float a = (float)(v - k);

            // Unknown is set only when the layout cannot place the window; other failures are
            // misfits.
            if (!lay.RowsIn(k, bh, _rows)) return new Verdict(false, true, double.NaN, double.NaN, 0, 0, 0);
            if (_rows.Count < MinRows) return new Verdict(false, false, double.NaN, double.NaN, _rows.Count, 0, 0);

            // The row line's expected profile, split between two pixel rows by the fraction.
            float lineN = _line / _amp;
            Array.Clear(_e, 0, bh);
            foreach (var r in _rows)
            {
                _e[r.last] += (1 - a) * lineN;
                // A row line at pixel 0 loses its fractional share, which falls above the strip.
                if (r.last >= 1) _e[r.last - 1] += a * lineN;
            }
            // The digit windows are left out of the row-line test.
            for (int j = 0; j < bh; j++) _mask[j] = true;
            foreach (var r in _rows)
            {
                // One row of margin each side allows for the blend's shift into the next row.
                int lo = Math.Max(0, r.last + _b0 - 1), hi = Math.Max(0, r.last + _b1 + 1);
                for (int j = lo; j < hi && j < bh; j++) _mask[j] = false;
            }
            double num = 0; int n = 0;
            for (int r = 0; r < bh; r++)
                if (_mask[r]) { num += Math.Abs(_lp[r] - _e[r]); n++; }
            double line = n > 0 ? num / n : double.PositiveInfinity;
            // Puts the line error in row-line units, so LineMax reads as a fraction of it. The
            // 0.001 floor avoids dividing by zero.
            line /= Math.Max(Math.Abs(lineN), 0.001);
            if (line > LineMax) return new Verdict(false, false, line, double.NaN, _rows.Count, 0, 0);

            int bhs = _b1 - _b0;
            // The stencils at the offset's fraction: each row blended with the next.
            for (int d = 0; d < 10; d++)
                for (int r = 0; r < bhs; r++)
                    for (int c = 0; c < _gw; c++)
                    {
                        float tx = _dig[d][r * _gw + c];
                        _blend[d][r * _gw + c] = a > 1e-3f
                            ? (1 - a) * tx + a * (r + 1 < bhs ? _dig[d][(r + 1) * _gw + c] : 0f) : tx;
                    }

            double worst = 0; int slots = 0, total = 0, bad = 0;
            for (int L = 1; L <= 7; L++)
            {
                // Every label of this length in the rows whose digit window lies inside the strip.
                var rs = new List<(int first, int last)>();
                foreach (var r in _rows)
                    if (Digits(r.first) == L && r.last + _b0 >= 1 && r.last + _b1 < bh)
                        rs.Add((r.first, r.last));
                // Lengths with fewer than three rows are skipped and do not count toward total.
                if (rs.Count < 3) continue;
                total += rs.Count;
                Label(L, rs, W, bhs, ref worst, ref slots, ref bad);
            }
            if (total < MinRows || slots == 0) return new Verdict(false, false, line, worst, total, slots, bad);
            // One bad row is always tolerated; beyond that, one per 25 rows checked. Example: 60
            // rows allow 2.
            return new Verdict(bad <= Math.Max(1, total / MaxBadDiv), false, line, worst, total, slots, bad);
        }

        // Places the L digit windows of one label length by dynamic programming over the
        // column position, advancing by the digit width or one more, and counts the rows
        // whose digits misfit their stencils.
        private void Label(int L, List<(int first, int last)> rs, int W, int bh,
                           ref double worst, ref int slots, ref int badRows)
        {
            int gw = _gw, R = rs.Count;
            // costs[j, t4]: over all rows, digit j's misfit at window start t4 - gw, relative
            // to an empty window.
            double[,] costs = new double[L, W + 2 * gw];
            byte[,] dgt = new byte[R, L];
            for (int t = 0; t < R; t++)
            {
                int f = rs[t].first;
                // Digits are filled from the right, so j = 0 is the label's leading digit.
                for (int j = L - 1; j >= 0; j--) { dgt[t, j] = (byte)(f % 10); f /= 10; }
            }
            for (int j = 0; j < L; j++)
                for (int t4 = 0; t4 < W + 2 * gw; t4++)
                {
                    int z = t4 - gw, h0 = Math.Max(0, z), h1 = Math.Min(W, z + gw);
                    if (h1 <= h0) continue;
                    double cost = 0;
                    for (int t = 0; t < R; t++)
                    {
                        var tb = _blend[dgt[t, j]];
                        int posW = (rs[t].last + _b0) * W;
                        for (int c3 = 0; c3 < bh; c3++)
                        {
                            int pb = posW + c3 * W, st = c3 * gw - z; // p - tb[c + st]
                            // Subtracting |x| makes a window cost negative only when the stencil
                            // fits better than empty ground.
                            for (int h = h0; h < h1; h++) { float x = _p[pb + h]; cost += Math.Abs(x - tb[st + h]) - Math.Abs(x); }
                        }
                    }
                    costs[j, t4] = cost;
                }
            var dp = new double[W + 2 * gw];
            var bk = new int[L, W + 2 * gw];
            for (int t4 = 0; t4 < W + 2 * gw; t4++) dp[t4] = costs[0, t4];
            var ok = new bool[W + 2 * gw];
            for (int t4 = 0; t4 < ok.Length; t4++) ok[t4] = true; // the first digit may start anywhere
            for (int j = 1; j < L; j++)
            {
                var nd = new double[W + 2 * gw]; var nk = new bool[W + 2 * gw];
                for (int t4 = 0; t4 < nd.Length; t4++) nd[t4] = double.PositiveInfinity;
                for (int t0 = 0; t0 < dp.Length; t0++)
                    if (ok[t0])
                        for (int k2 = gw; k2 <= gw + 1; k2++)
                        {
                            int t4 = t0 + k2;
                            if (t4 >= W + 2 * gw) continue;
                            double c = dp[t0] + costs[j, t4];
                            if (c < nd[t4]) { nd[t4] = c; nk[t4] = true; bk[j, t4] = t0; }
                        }
                dp = nd; ok = nk;
            }
            int end = -1; double best = double.PositiveInfinity;
            for (int t4 = 0; t4 < dp.Length; t4++) if (ok[t4] && dp[t4] < best) { best = dp[t4]; end = t4; }
            // Never true in practice, since the first digit may start anywhere and L of at least 1
            // leaves some end reachable.
            if (end < 0) return;
            var draw = new int[L];
            draw[L - 1] = end;
            for (int j = L - 1; j >= 1; j--) draw[j - 1] = bk[j, draw[j]];
            var bads = new bool[R];
            for (int j = 0; j < L; j++)
            {
                // The digit's window clipped to the strip.
                int z = draw[j] - gw, h0 = Math.Max(0, z), h1 = Math.Min(W, z + gw);
                // Windows mostly clipped by the strip edge give too few columns to judge.
                if (h1 - h0 < MinCols) continue;
                double e = 0, wm = 0;
                double r0 = bh * (h1 - h0);
                bool[] bad = new bool[R];
                for (int t = 0; t < R; t++)
                {
                    var tb = _blend[dgt[t, j]];
                    int posW = (rs[t].last + _b0) * W;
                    double er = 0;
                    for (int c = 0; c < bh; c++)
                    {
                        int pb = posW + c * W, st = c * gw - z;
                        for (int h = h0; h < h1; h++) { er += Math.Abs(_p[pb + h] - tb[st + h]); wm += Math.Abs(tb[st + h]); }
                    }
                    er /= r0; e += er;
                    bad[t] = er > _badAt;
                }
                // Digits with almost no ink in their window cannot be judged, so they neither
                // count as slots nor mark rows bad.
                if (wm / (R * r0) < MinInk) continue; // no ink in the window
                // A row is bad once if any of its digits misfits, so badRows counts rows, not
                // digits.
                for (int t = 0; t < R; t++) bads[t] |= bad[t];
                slots++;
                worst = Math.Max(worst, e / R);
            }
            foreach (bool b2 in bads) if (b2) badRows++;
        }

        private static int Digits(int row)
        {
            int d = 1;
            while (row >= 10) { row /= 10; d++; }
            return d;
        }

        private static float RowMean(float[] s, int o, int w)
        {
            float t = 0;
            for (int c = 0; c < w; c++) t += s[o + c];
            return t / w;
        }

        private static float Median(float[] a)
        {
            // Sorts a copy so the caller's order survives. Needs at least one element.
            var b = (float[])a.Clone(); Array.Sort(b);
            int n = b.Length;
            return n % 2 == 1 ? b[n / 2] : 0.5f * (b[n / 2 - 1] + b[n / 2]);
        }

        private static float MedianGrey(float[] s, int o, int n)
        {
            var b = new float[n];
            Array.Copy(s, o, b, 0, n);
            Array.Sort(b);
            return n % 2 == 1 ? b[n / 2] : 0.5f * (b[n / 2 - 1] + b[n / 2]);
        }
    }
}
