using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;

namespace Lanvino
{
    internal sealed partial class TraceLinesView
    {
        private static float PieceLen(OverlayBezier piece, bool straight) => TraceLinePath.LengthOf(piece, straight);

        /// <summary>The line's drawn body: short of its end by the arrowhead when one is reserved there.</summary>
        private static TraceLinePath LineBody(Curve c, bool reserveArrow, float aLen)
        {
            if (!reserveArrow || c.Length <= aLen) return c.Path;
            return c.Path.Sub(0, c.Path.AtLength(c.Length - aLen));
        }

        /// <summary>The stretches of a piece inside the rectangle, or outside it.</summary>
        private static IEnumerable<OverlayBezier> Band(OverlayBezier piece, OverlayRect r, bool inside)
        {
            var spans = TraceLinePath.One(piece).Inside(new[] { r });
            if (!inside)
            {
                var outside = new List<(double, double)>();
                double at = 0;
                foreach (var (a, b) in spans) { if (a > at) outside.Add((at, a)); at = b; }
                if (at < 1) outside.Add((at, 1));
                spans = outside;
            }
            foreach (var (a, b) in spans)
                if (b - a > 1e-6) yield return a <= 0 && b >= 1 ? piece : piece.Sub(a, b);
        }

        private sealed partial class Builder
        {
            private static string Plural(long n, string noun, string plural = null) =>
                n.ToString("N0", CultureInfo.CurrentCulture) + " " + (n == 1 ? noun : plural ?? noun + "s");

            private static string Trim(string s, int max) =>
                s == null || s.Length <= max ? s : s.Substring(0, Math.Max(0, max - 1)) + "…";

            /// <summary>The off-screen arrow toward a cell past the view's edge.</summary>
            private static string Arrow(int dRow, int dCol) =>
                new Placement(PlaceKind.OffScreen, default, default, 0, 0, dRow, dCol, 0).Arrow;

            /// <summary>A label's bounds as the overlay draws it.</summary>
            private static RectangleF Measure(Label l) =>
                new OverlayScene.LabelItem { At = l.At, Text = l.Text ?? "", Size = l.TextSize, Anchor = l.Anchor }.Box();

            private static bool Fits(RectangleF r, OverlayRect area) =>
                r.Left >= area.L + 2 && r.Right <= area.R - 2 && r.Top >= area.T + 2 && r.Bottom <= area.B - 2;

            private static bool TooWide(Label l, string text, OverlayRect area)
            {
                var keep = l.Text;
                l.Text = text;
                var w = Measure(l).Width;
                l.Text = keep;
                return w > area.Width - 4;
            }

            private static bool Overlaps(RectangleF a, RectangleF b) => a.IntersectsWith(b);

            /// <summary>How far a reference lies from the selected cell, in pixels of this view's rows and columns.</summary>
            private double DistTo(int r1, int c1, int r2, int c2)
            {
                int dr = _s.Row < r1 ? r1 - _s.Row : _s.Row > r2 ? _s.Row - r2 : 0;
                int dc = _s.Col < c1 ? c1 - _s.Col : _s.Col > c2 ? _s.Col - c2 : 0;
                double y = dr * (_rowPx > 0 ? _rowPx : 1), x = dc * (_colPx > 0 ? _colPx : 1);
                return Math.Sqrt(x * x + y * y);
            }

            /// <summary>A gentle arc from a to b, bowed by bulge pixels (at least a UI pixel when bowed at all).</summary>
            private static OverlayBezier ArcBetween(PointF a, PointF b, float ui, float bulge)
            {
                float d = (float)Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
                float bow = bulge == 0 ? 0 : Math.Sign(bulge) * Math.Max(ui, Math.Abs(bulge));
                return OverlayBezier.Arc(a, b, d > 0 ? bow / d : 0);
            }
        }
    }
}
