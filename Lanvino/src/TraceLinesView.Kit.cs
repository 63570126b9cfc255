/*
 * Turns a planned Scene into overlay items. ToKit loads one DrawPass with derived sizes and flags,
 * then adds items in layer order. It records the item count before each group, so ElasticFrom and
 * PinFrom tag only the items that group added. The count taken after the line bodies goes to
 * AddHoles before any motion is drawn. BehindKits runs ToKit again for each behind scene, still
 * and with no focus, and adds the resulting items to the kit's behind scene under the same key.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino
{
    internal sealed partial class TraceLinesView
    {
        private const float CmpText = 10f;   // a condition box's text, before the UI scale

        /// <summary>
        /// The scene as the overlay draws it: boxes, brackets and lines first, then their ends, marks, stubs,
        /// labels and condition boxes, then the motion, kept out from under those. Still draws the dots at
        /// rest; a focus dims every other line.
        /// </summary>
        private static OverlayScene ToKit(Scene sc, bool hc, bool still, string focus)
        {
            var st = sc.Style;
            var set = Settings.Current;
            var a = new DrawPass
            {
                k = new OverlayScene { CutsAtFrozen = true }, sc = sc, st = st, ui = sc.Ui, lw = st.Width * sc.Ui,
                focus = focus, highContrast = hc, still = still || !sc.Animate, perLine = Math.Max(1, set.TraceLinesDotsPerLine),
                fps = set.TraceLinesFps, band = sc.FlowBand, banded = !sc.FlowBand.IsEmpty, holes = new List<OverlayRect>(),
            };
            // The arrow is at least 8 UI units or three line widths, whichever is longer. For
            // example, with ui 1.5 and lw 3 this gives max(12, 9) = 12.
            a.aLen = Math.Max(8f * a.ui, 3f * a.lw);
            a.period = (MarchDash + MarchGap) * a.ui;
            a.speed = st.Speed * a.ui;
            // Marching needs the March motion and a scene that is not still. The scene counts as
            // still when the caller asks for it or when the scene does not animate.
            a.marching = st.Motion == TlMotion.March && !a.still;
            a.crowded = sc.Curves.Count > BlockAt;
            // && binds tighter than ||, so ArrowRest gives an arrow only when the scene is still.
            a.arrowNow = st.TargetEnd == TlTargetEnd.Arrow || st.TargetEnd == TlTargetEnd.ArrowRest && a.still;
            var k = a.k;
            foreach (var b in sc.Boxes) DrawBox(b, ref a);
            // A behind scene carries its brackets apart; the main scene's sit on their lines.
            foreach (var c in sc.IsBehind ? sc.Brackets : sc.Curves)
                if (c.BracketSide != Side.None)
                    Bracket(k, c.BracketOf, c.BracketFull.IsEmpty ? null : RectangleF.FromLTRB(c.BracketFull.L, c.BracketFull.T, c.BracketFull.R, c.BracketFull.B),
                        c.BracketSide, LineInk(c, ref a), a.lw, a.ui);
            // Rungs get bodies and motion together with the curves. Only curves get end marks, in
            // the loop below.
            var lines = sc.Curves.Concat(sc.Rungs).ToList();
            // This is the style-wide dot pattern. A curve's own Dotted flag still forces dots on a
            // solid or dashed style.
            float[] dots = st.Stroke == TlStroke.Dotted ? new[] { 1f, 2f } : null;
            foreach (var c in lines)
            {
                // Counting before the halo means ElasticFrom also covers the halo pieces.
                int from = k.Items.Count;
                var col = LineInk(c, ref a);
                // The body is shortened for an arrowhead only on curves, not rungs, whose far end
                // is not cut, and only while arrows show.
                var body = LineBody(c, a.arrowNow && !c.CutB && sc.Curves.Contains(c), a.aLen);
                var ink = c.Tag == Tag.Inferred ? Ink.Inferred : st.Stroke == TlStroke.Dashed ? Ink.Dashed : Ink.Parsed;
                foreach (var piece in body.Pieces)
                {
                    // The halo is added first so it sits beneath. It is white at the line's alpha
                    // and 2 UI units wider, so one unit shows on each side.
                    if (st.Halo) k.Curve(piece, Color.FromArgb(col.A, Color.White), Ink.Parsed, a.lw + 2f * a.ui, false);
                    k.Curve(piece, col, ink, a.lw, false, c.Dotted ? new[] { 1f, 2f } : dots);
                }
                if (c.Elastic) k.ElasticFrom(from);
            }
            // This is the index of the first item after the line bodies. AddHoles receives it once
            // the marks, stubs, labels and condition boxes are in.
            int marks = k.Items.Count;
            foreach (var c in sc.Curves)
            {
                int from = k.Items.Count;
                EndMarks(k, c, LineInk(c, ref a), a.lw, a.ui, a.arrowNow, a.aLen, st);
                if (c.Elastic) k.ElasticFrom(from);
            }
            foreach (var m in sc.Beside)
            {
                int from = k.Items.Count;
                var col = m.Faded ? FadedInk : ContrastInk(StyleColour(m.Colour, m.Flow, m.Tag, ref a), ref a);
                // In: the head rests on the selected cell's side; out: it leaves from there.
                var tip = m.Flow == FlowDir.In ? m.At : new PointF(m.At.X + m.Dir.X * a.aLen, m.At.Y + m.Dir.Y * a.aLen);
                Arrow(k, tip, m.Dir, a.aLen, col);
                if (m.Order > 0) SourceMark(k, m.Bubble, m.Order, m.OrderText, col, a.lw, a.ui, st);
                if (m.Elastic) k.ElasticFrom(from);
            }
            foreach (var s in sc.Stubs)
            {
                // d is clamped above zero so a stub with From equal to Toward does not divide by
                // zero. The "?" sits StubLength·ui along the unit direction.
                float dx = s.Toward.X - s.From.X, dy = s.Toward.Y - s.From.Y, d = Math.Max(1e-3f, (float)Math.Sqrt(dx * dx + dy * dy));
                k.Stub(s.From, s.Toward, OpaqueInk, "", a.lw, StubLength * a.ui, StubText * a.ui);
                k.Label(new PointF(s.From.X + dx / d * StubLength * a.ui, s.From.Y + dy / d * StubLength * a.ui), "?", Color.White, OpaqueInk, LabelAnchor.Centre, StubText * a.ui);
            }
            foreach (var l in sc.Labels)
            {
                k.Label(l.At, l.Text, Color.White, ContrastInk(l.Colour, ref a), l.Anchor, l.TextSize);
                // The label just added is the last item, so only it is pinned.
                if (l.Pinned) k.PinFrom(k.Items.Count - 1);
            }
            foreach (var cm in sc.Cmps)
            {
                int from = k.Items.Count;
                float pad = 3f * a.ui;
                // The ring colour depends only on the State text: "met", "not met", and anything
                // else. The text is struck only for "other".
                var ring = cm.State == "met" ? MetHalo : cm.State == "not met" ? NotMetHalo : AsleepInk;
                // The same pad is used to inflate the rectangle and to inset the text, so the text
                // stays inside the ring.
                k.Rect(cm.Bounds, ring, 1.5f * a.ui, Color.FromArgb(240, 255, 255, 255), pad);
                k.Text(RectangleF.Inflate(cm.Bounds, -pad, -pad), cm.Expr + " = " + cm.Result, cm.State == "other" ? StruckInk : Navy, CmpText * a.ui);
                if (cm.Pinned) k.PinFrom(from);
            }
            AddHoles(marks, ref a);
            if (st.Motion != TlMotion.Still)
                foreach (var c in lines)
                {
                    int from = k.Items.Count;
                    DrawMotion(c, ref a);
                    if (c.Elastic) k.ElasticFrom(from);
                }
            return k.Bleed(sc.Shown, sc.BleedTo);
        }

        // A line's ink: faded grey, or its style's colour, dimmed while another line has the focus.
        private static Color LineInk(Curve c, ref DrawPass a) =>
            Color.FromArgb(FocusAlpha(c, 255, ref a), c.Faded ? FadedInk : ContrastInk(StyleColour(c.Colour, c.Flow, c.Tag, ref a), ref a));

        // A box: a tint for a resolved or referenced block, and its outline open on the sides a pane edge cut.
        private static void DrawBox(Box b, ref DrawPass a)
        {
            // The outline is three quarters of the line width, never under 1.
            var p = new BoxPass { b = b, ink = ContrastInk(b.Colour, ref a), w = Math.Max(1f, a.lw * 0.75f) };
            var d = new BoxStyle { dash = b.Dashed ? Ink.Inferred : Ink.Solid };
            var r = b.Rect;
            Color? fill = b.Kind is BoxKind.Resolved or BoxKind.Ref ? CellFill(p.ink) : null;
            // An uncut box is a single rectangle. A cut box is filled first, then its four edges
            // are drawn clockwise, each tagged with its side so EdgeLine can leave the cut sides
            // open.
            if (b.Cut == Side.None) { a.k.Rect(r, p.ink, p.w, fill, 0f, b.Dashed); return; }
            if (fill != null) a.k.Rect(r, null, 0f, fill);
            EdgeLine(Side.Top, new PointF(r.L, r.T), new PointF(r.R, r.T), ref a, ref p, ref d);
            EdgeLine(Side.Right, new PointF(r.R, r.T), new PointF(r.R, r.B), ref a, ref p, ref d);
            EdgeLine(Side.Bottom, new PointF(r.R, r.B), new PointF(r.L, r.B), ref a, ref p, ref d);
            EdgeLine(Side.Left, new PointF(r.L, r.B), new PointF(r.L, r.T), ref a, ref p, ref d);
        }

        /// <summary>The stretches redrawn behind frozen panes, each in the kit's behind scene for its scroll axes.</summary>
        private static void BehindKits(OverlayScene kit, Scene sc, bool hc)
        {
            foreach (var kv in sc.Behind)
            {
                // Because still is true and there is no focus, a behind stretch is drawn with dots
                // at rest and no dimmed lines.
                var part = ToKit(kv.Value, hc, true, null);
                // An empty part is skipped, so BehindScene is never called for its key.
                if (part.IsEmpty) continue;
                var into = kit.BehindScene(kv.Key);
                into.Items.AddRange(part.Items);
                into.Bleed(sc.Shown, sc.Shown);
            }
        }
    }
}
