using System;

namespace Lanvino
{
    // The motion model of a scroll mirror: a thin band of grey cells of the captured surface,
    // scored against a reference frame at candidate shifts; a lower mean absolute difference is a
    // better match. Scans data only, owns no windows or handles.
    internal sealed class MirrorStrip
    {
        internal readonly int Along;          // cells along the travel axis
        internal readonly int Across;         // cells across it (row stride of the grey arrays)
        internal readonly int Lo, Hi;         // usable range along the travel axis
        private const int MinOverlap = 60;    // cells of real content to believe a score
        private const int MinAcross = 6;      // cells across the scan

        internal MirrorStrip(int along, int across, int lo, int hi)
        {
            Along = along; Across = across;
            // Lo and Hi are clamped to 0..along, but lo > hi is not rejected; Usable is false
            // then.
            Lo = Math.Max(0, lo); Hi = Math.Min(along, hi);
        }

        /// <summary>
        /// At least 80 cells are required, which leaves room for MinOverlap (60) after a shift.
        /// </summary>
        internal bool Usable => Hi - Lo >= 80;

        // Mean absolute grey difference of cur against rf, with rf read at a fractional shift s
        // along the travel axis (bilinear between neighbouring rows) and `across` whole cells across
        // it. A refPhase above 0 also blends cur's neighbouring rows by that fraction; refPhase 0
        // is the plain scan. NaN when the overlap is too small to score.
        internal double MadAt(float[] cur, float[] rf, double s, int across = 0, double refPhase = 0)
        {
            double t = refPhase + s;
            int whole = (int)Math.Floor(t);
            // Example: t = 2.3 gives whole 2, other 0.3, own 0.7, so rows v+2 and v+3 are mixed
            // 70/30.
            float other = (float)(t - whole), own = 1f - other;
            float fp = (float)refPhase, fq = 1f - fp;
            // The row range keeps v+whole and v+whole+1 inside Lo..Hi; with a blend of cur rows it
            // also keeps v+1 below Hi.
            int lo = Math.Max(Lo, Lo - whole);
            int hi = Math.Min(fp > 0 ? Hi - 1 : Hi, Hi - whole - 1);
            if (hi - lo < MinOverlap) return double.NaN;
            // Columns are limited so that i+across stays within 0..Across.
            int d0 = Math.Max(0, -across), d1 = Math.Min(Across, Across - across);
            if (d1 - d0 < MinAcross) return double.NaN;
            double sum = 0; int n = 0;
            for (int v = lo; v < hi; v++)
            {
                int ci = v * Across, ni = ci + Across;
                int ri = (v + whole) * Across + across, rj = ri + Across;
                if (fp > 0)                      // bilinear: the current frame by refPhase too
                    for (int i = d0; i < d1; i += 2)
                    {
                        sum += Math.Abs(fq * cur[ci + i] + fp * cur[ni + i]
                            - (own * rf[ri + i] + other * rf[rj + i])); n++;
                    }
                else
                    for (int i = d0; i < d1; i += 2)
                    {
                        sum += Math.Abs(cur[ci + i] - (own * rf[ri + i] + other * rf[rj + i])); n++;
                    }
            }
            return sum / Math.Max(1, n);
        }

        // Integer-cell score with NO interpolation: mean absolute difference at a whole-cell shift.
        internal double MadFixed(float[] cur, float[] rf, int shift)
        {
            // The shift is not interpolated; the overlap floor is 8 rows here, not MinOverlap, and
            // Lo is not applied.
            int v0 = Math.Max(0, -shift), v1 = Math.Min(Hi, Hi - shift);
            if (v1 - v0 < 8) return double.NaN; // too little overlap to score
            double sum = 0; int n = 0;
            for (int v = v0; v < v1; v++)
            {
                int ci = v * Across, rj = (v + shift) * Across;
                for (int i = 0; i < Across; i += 2) { sum += Math.Abs(cur[ci + i] - rf[rj + i]); n++; }
            }
            return sum / Math.Max(1, n);
        }

        internal static double Phase(double offset)
        {
            double r = offset - Math.Floor(offset);
            // Example: 3.9995 gives 0 and 3.25 gives 0.25. Values within 0.001 of a whole cell
            // take the cheaper plain path.
            return r < 0.001 || r > 0.999 ? 0 : r;     // near a whole cell: a plain shift
        }
    }
}
