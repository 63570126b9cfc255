using System;
using System.Collections.Generic;
using System.Drawing;

namespace Lanvino
{
    /// <summary>
    /// A drawn line's path: a chain of cubic pieces, each flagged straight or bent. A position on it is a
    /// parameter from 0 (the start) to 1 (the end), piece i holding [i/n, (i+1)/n]; lengths are measured.
    /// </summary>
    internal sealed class TraceLinePath
    {
        private const float Kappa = 0.5523f;   // a cubic's control reach for a quarter circle
        private const int Steps = 24;          // samples for a bent piece's length

        internal readonly List<OverlayBezier> Pieces = new List<OverlayBezier>();
        internal readonly List<bool> Straight = new List<bool>();
        private float[] _lengths;

        internal int Count => Pieces.Count;
        internal PointF P0 => Pieces[0].P0;
        internal PointF P3 => Pieces[Pieces.Count - 1].P3;

        /// <summary>A straight run from a to b, as a cubic.</summary>
        internal static OverlayBezier Run(PointF a, PointF b) => new OverlayBezier(a,
            new PointF(a.X + (b.X - a.X) / 3f, a.Y + (b.Y - a.Y) / 3f),
            new PointF(a.X + 2f * (b.X - a.X) / 3f, a.Y + 2f * (b.Y - a.Y) / 3f), b);

        internal static TraceLinePath One(OverlayBezier b)
        {
            var p = new TraceLinePath();
            p.Add(b, false);
            return p;
        }

        /// <summary>Straight runs through the points, each corner rounded to radius (held to half of either leg).</summary>
        internal static TraceLinePath Polyline(PointF[] pts, float radius)
        {
            var p = new TraceLinePath();
            var from = pts[0];
            for (int i = 1; i < pts.Length; i++)
            {
                var c = pts[i];
                if (i == pts.Length - 1 || radius <= 0) { if (Dist(from, c) > 0) p.Add(Run(from, c), true); from = c; continue; }
                var next = pts[i + 1];
                float r = Math.Min(radius, Math.Min(Dist(pts[i - 1], c), Dist(c, next)) / 2f);
                var inP = Toward(c, pts[i - 1], r);
                var outP = Toward(c, next, r);
                if (Dist(from, inP) > 0) p.Add(Run(from, inP), true);
                if (r > 0) p.Add(new OverlayBezier(inP, Toward(inP, c, r * Kappa), Toward(outP, c, r * Kappa), outP), false);
                from = outP;
            }
            // A path of one point, or all points equal, is one empty run.
            if (p.Count == 0) p.Add(Run(pts[0], pts[pts.Length - 1]), true);
            return p;
        }

        private void Add(OverlayBezier b, bool straight) { Pieces.Add(b); Straight.Add(straight); _lengths = null; }

        private static float Dist(PointF a, PointF b) => (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));

        private static PointF Toward(PointF from, PointF to, float d)
        {
            float l = Dist(from, to);
            return l <= 0 ? from : new PointF(from.X + (to.X - from.X) * d / l, from.Y + (to.Y - from.Y) * d / l);
        }

        /// <summary>A piece's length: the chord when straight, else summed over samples.</summary>
        internal static float LengthOf(OverlayBezier b, bool straight)
        {
            if (straight) return Dist(b.P0, b.P3);
            float len = 0;
            var prev = b.P0;
            for (int i = 1; i <= Steps; i++) { var q = b.At(i / (float)Steps); len += Dist(prev, q); prev = q; }
            return len;
        }

        private float[] Lengths()
        {
            if (_lengths != null) return _lengths;
            _lengths = new float[Count];
            for (int i = 0; i < Count; i++) _lengths[i] = LengthOf(Pieces[i], Straight[i]);
            return _lengths;
        }

        internal float Length()
        {
            float s = 0;
            foreach (var l in Lengths()) s += l;
            return s;
        }

        private int PieceOf(double t, out float u)
        {
            double x = Math.Max(0, Math.Min(1, t)) * Count;
            int i = Math.Min(Count - 1, (int)Math.Floor(x));
            u = (float)(x - i);
            return i;
        }

        internal PointF At(double t) { int i = PieceOf(t, out float u); return Pieces[i].At(u); }

        internal PointF Tangent(double t) { int i = PieceOf(t, out float u); return Pieces[i].Tangent(u); }

        /// <summary>The parameter at a length along the path, clamped to its ends.</summary>
        internal double AtLength(float len)
        {
            var ls = Lengths();
            if (len <= 0) return 0;
            for (int i = 0; i < Count; i++)
            {
                if (len > ls[i]) { len -= ls[i]; continue; }
                if (ls[i] <= 0) return (double)i / Count;
                if (Straight[i]) return (i + len / ls[i]) / Count;
                // A bent piece is walked sample by sample, then interpolated within the sample.
                float walked = 0;
                var prev = Pieces[i].P0;
                for (int k = 1; k <= Steps; k++)
                {
                    var q = Pieces[i].At(k / (float)Steps);
                    float d = Dist(prev, q);
                    if (walked + d >= len) return (i + (k - 1 + (d > 0 ? (len - walked) / d : 0)) / Steps) / Count;
                    walked += d; prev = q;
                }
                return (i + 1.0) / Count;
            }
            return 1;
        }

        /// <summary>The path between parameters a and b, its end pieces cut to fit.</summary>
        internal TraceLinePath Sub(double a, double b)
        {
            var p = new TraceLinePath();
            a = Math.Max(0, Math.Min(1, a)); b = Math.Max(a, Math.Min(1, b));
            int i0 = PieceOf(a, out float u0), i1 = PieceOf(b, out float u1);
            if (i1 > i0 && u1 == 0) { i1--; u1 = 1; }
            for (int i = i0; i <= i1; i++)
            {
                double s = i == i0 ? u0 : 0, e = i == i1 ? u1 : 1;
                p.Add(s <= 0 && e >= 1 ? Pieces[i] : Pieces[i].Sub(s, e), Straight[i]);
            }
            return p;
        }

        internal RectangleF Bounds()
        {
            var r = Pieces[0].Bounds();
            for (int i = 1; i < Count; i++) r = RectangleF.Union(r, Pieces[i].Bounds());
            return r;
        }

        /// <summary>The parameter spans where the path lies inside any of the rectangles, in order.</summary>
        internal List<(double, double)> Inside(IReadOnlyList<OverlayRect> rects)
        {
            var spans = new List<(double, double)>();
            bool In(double t)
            {
                var q = At(t);
                foreach (var r in rects) if (!r.IsEmpty && q.X >= r.L && q.X <= r.R && q.Y >= r.T && q.Y <= r.B) return true;
                return false;
            }
            // Sampled about every 2 px, each change of side found by bisection.
            int n = Math.Max(8, Math.Min(4000, (int)(Length() / 2f)));
            double start = 0, prevT = 0;
            bool prevIn = In(0);
            for (int k = 1; k <= n; k++)
            {
                double t = (double)k / n;
                bool now = In(t);
                if (now != prevIn)
                {
                    double lo = prevT, hi = t;
                    for (int j = 0; j < 20; j++) { double m = (lo + hi) / 2; if (In(m) == prevIn) lo = m; else hi = m; }
                    double edge = prevIn ? lo : hi;
                    if (prevIn) spans.Add((start, edge)); else start = edge;
                    prevIn = now;
                }
                prevT = t;
            }
            if (prevIn) spans.Add((start, 1));
            return spans;
        }
    }
}
