using System;
using System.Drawing;

namespace Lanvino
{
    /// <summary>One run of styled text on a wrapped card line.</summary>
    internal readonly struct TextRun
    {
        internal readonly string Text;
        internal readonly Color Colour;
        internal readonly bool Bold;
        internal readonly bool Mono;
        internal TextRun(string text, Color colour, bool bold = false, bool mono = false) { Text = text; Colour = colour; Bold = bold; Mono = mono; }
    }

    /// <summary>A cubic Bézier in device pixels.</summary>
    internal readonly struct OverlayBezier
    {
        internal readonly PointF P0, P1, P2, P3;
        internal OverlayBezier(PointF p0, PointF p1, PointF p2, PointF p3) { P0 = p0; P1 = p1; P2 = p2; P3 = p3; }

        /// <summary>An arc from a to b bent by bend of their distance, to the
        /// perpendicular side — a straight line would slice through the cells between them.</summary>
        internal static OverlayBezier Arc(PointF a, PointF b, float bend = 0.2f)
        {
            float dx = b.X - a.X, dy = b.Y - a.Y;
            // The offset is the chord turned a quarter turn and scaled by bend; for a=(0,0),
            // b=(100,0), bend 0.2 both inner controls move 20 px along y.
            float px = -dy * bend, py = dx * bend;
            return new OverlayBezier(a,
                new PointF(a.X + dx / 3f + px, a.Y + dy / 3f + py),
                new PointF(a.X + 2f * dx / 3f + px, a.Y + 2f * dy / 3f + py), b);
        }

        internal PointF At(float u)
        {
            float v = 1f - u;
            // Bernstein weights; they always sum to one, so u=0 gives P0 and u=1 gives P3.
            float a = v * v * v, b = 3 * v * v * u, c = 3 * v * u * u, d = u * u * u;
            return new PointF(a * P0.X + b * P1.X + c * P2.X + d * P3.X,
                a * P0.Y + b * P1.Y + c * P2.Y + d * P3.Y);
        }

        /// <summary>The direction of travel at u.</summary>
        internal PointF Tangent(float u)
        {
            float v = 1f - u;
            float tx = 3 * v * v * (P1.X - P0.X) + 6 * v * u * (P2.X - P1.X) + 3 * u * u * (P3.X - P2.X);
            float ty = 3 * v * v * (P1.Y - P0.Y) + 6 * v * u * (P2.Y - P1.Y) + 3 * u * u * (P3.Y - P2.Y);
            // Where the derivative vanishes, as when a control point sits on its end, fall back to
            // the chord so callers still get a direction.
            if (tx == 0 && ty == 0) { tx = P3.X - P0.X; ty = P3.Y - P0.Y; }
            return new PointF(tx, ty);
        }

        /// <summary>The power-basis coefficients — c0 + c1·u + c2·u² + c3·u³ on the chosen axis.</summary>
        internal (float d0, float d1, float d2, float d3) Poly(bool x)
        {
            float a = x ? P0.X : P0.Y, b = x ? P1.X : P1.Y, c = x ? P2.X : P2.Y, d = x ? P3.X : P3.Y;
            // Expanded from the Bernstein form; at u=1 the four terms sum to d, the last point.
            return (a, 3 * (b - a), 3 * (a - 2 * b + c), d - a + 3 * (b - c));
        }

        /// <summary>De Casteljau: the piece from fraction u0 to u1, itself a genuine Bézier.</summary>
        internal OverlayBezier Sub(double u0, double u1)
        {
            var q0 = ((double)P0.X, (double)P0.Y);
            var q1 = ((double)P1.X, (double)P1.Y);
            var q2 = ((double)P2.X, (double)P2.Y);
            var q3 = ((double)P3.X, (double)P3.Y);
            // The end is cut first so the start point stays P0 and u0 can be renormalised against
            // it; u1 of 1 or more keeps the whole tail.
            if (u1 < 1)
            {
                var a = Lerp(q0, q1, u1); var b = Lerp(q1, q2, u1); var c = Lerp(q2, q3, u1);
                var d = Lerp(a, b, u1); var e = Lerp(b, c, u1);
                var f = Lerp(d, e, u1);
                q1 = a; q2 = d; q3 = f;
            }
            if (u0 > 0)
            {
                // After the first cut the curve spans only 0..u1 of the original, so u0 must be
                // rescaled onto it; u0=0.2, u1=0.5 cuts at t=0.4.
                double t = u1 < 1 ? u0 / u1 : u0;   // renormalise onto what the last cut left
                var a = Lerp(q0, q1, t); var b = Lerp(q1, q2, t); var c = Lerp(q2, q3, t);
                var d = Lerp(a, b, t); var e = Lerp(b, c, t);
                var f = Lerp(d, e, t);
                q0 = f; q1 = e; q2 = c;
            }
            return new OverlayBezier(ToPointF(q0), ToPointF(q1), ToPointF(q2), ToPointF(q3));
        }

        /// <summary>The curve's bounding rectangle, hull and all (a control point may poke
        /// past the curve, so this over-claims a touch).</summary>
        internal RectangleF Bounds()
        {
            float l = Math.Min(Math.Min(P0.X, P1.X), Math.Min(P2.X, P3.X)),
                t = Math.Min(Math.Min(P0.Y, P1.Y), Math.Min(P2.Y, P3.Y)),
                rgt = Math.Max(Math.Max(P0.X, P1.X), Math.Max(P2.X, P3.X)),
                bot = Math.Max(Math.Max(P0.Y, P1.Y), Math.Max(P2.Y, P3.Y));
            return RectangleF.FromLTRB(l, t, rgt, bot);
        }

        /// <summary>
        /// Linear interpolation of two points at t, done in double so repeated cuts lose less
        /// precision.
        /// </summary>
        internal static (double, double) Lerp((double, double) a, (double, double) b, double t) => (a.Item1 + (b.Item1 - a.Item1) * t, a.Item2 + (b.Item2 - a.Item2) * t);
        internal static PointF ToPointF((double, double) q) => new PointF((float)q.Item1, (float)q.Item2);
    }
}
