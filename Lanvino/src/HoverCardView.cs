/*
 * Builds one plan per overlay context, holding the card's layout, theme, text measurer and
 * position, and both Build and CardBody read that cached plan, so the card that is drawn and the
 * body other views avoid come from the same numbers. PlanFor either places the card beside a
 * visible cell or pins it to the client edge the cell lies past, then has HoverCardLayout fit the
 * card into the room left after the shadow inset. Build turns the frame ops and layout ops into
 * scene shapes, offset by the plan's position.
 */
using System;
using System.Drawing;

namespace Lanvino
{
    /// <summary>
    /// The Hover Card over the grid: beside the selected cell, or pinned to the edge it lies past, the card
    /// HoverCardModel words and HoverCardLayout lays out. Other views read its body to keep clear of it.
    /// </summary>
    internal sealed class HoverCardView : IOverlayView, IDrawsCard
    {
        private const string SlotName = "hovercard";

        public TraceWay Way => TraceWay.HoverCard;
        public string Name => SlotName;
        public int Z => 20;
        public bool WantsTrace => true;

        public string OnSwitchedOn()
        {
            return "cymelor: Hover Card on - a card beside the selected cell: its value, its formula with each reference in its colour, and what feeds it. It writes nothing.";
        }

        // One plan per context: Build draws it and CardBody hands its body to the other views.
        private sealed class Plan
        {
            internal CardLayout Layout;
            internal CardTheme Theme;
            internal Gdi Text;
            internal float X, Y, Scale;
        }

        /// <summary>
        /// The cache is keyed by reference identity, so any new context object rebuilds the plan,
        /// even if it holds the same settle.
        /// </summary>
        private OverlayContext _planFor;
        private Plan _plan;

        private Plan PlanFor(OverlayContext ctx)
        {
            if (ReferenceEquals(_planFor, ctx)) return _plan;
            _planFor = ctx;
            // Cleared before building, so an early null return is cached for this context too, and
            // later calls return null without recomputing.
            _plan = null;
            var s = ctx.Settled;
            var a = ctx.Active;
            var client = ctx.Client;
            if (a.Kind == PlaceKind.Hidden || client.IsEmpty) return null;
            var p = new Plan
            {
                Scale = ctx.Px(1f),
                Theme = ctx.HighContrast ? CardTheme.HighContrast() : CardTheme.For(UiTheme.Dark),
            };
            p.Text = new Gdi(p.Scale);
            var m = HoverCardModel.Build(s.Address, s.Precedents, s.Abstain, s.Note, Settings.Current.HoverCardRows);
            // The shadow's inset rings the card on every side.
            float inset = (float)Math.Ceiling(6f * p.Scale) * 2f;
            // The inset is the scaled 6 px rounded up, then doubled. At scale 1.5 that is ceil(9)
            // × 2 = 18 px taken off both the room and the height.
            if (a.IsVisible)
            {
                // Falls back to the clipped part only when the full cell rectangle is empty.
                var cell = a.Rect.IsEmpty ? a.Clipped : a.Rect;
                p.Layout = HoverCardLayout.Build(m, p.Theme, p.Text, p.Scale,
                    HoverCardPlacement.RoomFor(cell, client) - inset, client.Height - inset);
                // Place gets the body plus an inset on each side, so the whole shadowed card fits.
                // The side it picks is written back into the layout.
                var at = HoverCardPlacement.Place(cell, p.Layout.W + p.Layout.Inset * 2f, p.Layout.H + p.Layout.Inset * 2f, client);
                (p.X, p.Y, p.Layout.Side) = (at.X, at.Y, at.Side);
            }
            else
            {
                // An off-screen cell is placed by its position and row/column direction. An empty
                // box means no card.
                var box = HoverCardPlacement.PinBox(client, a.X, a.Y, a.DRow, a.DCol);
                if (box.IsEmpty) return null;
                p.Layout = HoverCardLayout.Build(m, p.Theme, p.Text, p.Scale, box.Width - inset, box.Height - inset);
                var at = HoverCardPlacement.PinToEdge(a.X, a.Y, a.DRow, a.DCol,
                    p.Layout.W + p.Layout.Inset * 2f, p.Layout.H + p.Layout.Inset * 2f, box);
                (p.X, p.Y, p.Layout.Side) = (at.X, at.Y, at.Side);
            }
            return _plan = p;
        }

        public RectangleF? CardBody(OverlayContext ctx)
        {
            var p = PlanFor(ctx);
            if (p == null) return null;
            // The body excludes the shadow inset, so other views keep clear of the card face only.
            return new RectangleF(p.X + p.Layout.Inset, p.Y + p.Layout.Inset, p.Layout.W, p.Layout.H);
        }

        public OverlayScene Build(OverlayContext ctx)
        {
            // A settle whose selection or model has since moved is abstained from rather than
            // drawn stale.
            if (!ctx.Settled.IsCurrent)
            {
                ctx.Abstain("the selection or the model moved since this answer");
                return null;
            }
            var p = PlanFor(ctx);
            if (p == null)
            {
                ctx.Empty(ctx.Active.Kind == PlaceKind.Hidden ? "the selected cell is hidden" : "no room for the card in the grid");
                return null;
            }
            var scene = new OverlayScene();
            // Frame ops draw from the plan origin, which includes the shadow. Layout ops are
            // shifted in by the inset.
            foreach (var op in HoverCardLayout.Frame(p.Layout, p.Theme, p.Scale)) Draw(scene, op, p, p.X, p.Y);
            foreach (var op in p.Layout.Ops) Draw(scene, op, p, p.X + p.Layout.Inset, p.Y + p.Layout.Inset);
            return scene;
        }

        /// <summary>
        /// Reinterprets the bit pattern, so an opaque colour such as 0xFF202020, which exceeds
        /// int.MaxValue, maps to alpha 255 instead of overflowing.
        /// </summary>
        private static Color C(uint argb) => Color.FromArgb(unchecked((int)argb));

        private static void Draw(OverlayScene scene, CardOp op, Plan p, float ox, float oy)
        {
            switch (op)
            {
                case CardRoundRect r:
                    // A stroke colour is passed only when the stroke has width; otherwise the
                    // rectangle is fill only.
                    scene.Rect(new RectangleF(ox + r.X, oy + r.Y, r.W, r.H), r.StrokeWidth > 0 ? C(r.Stroke) : (Color?)null, r.StrokeWidth, C(r.Fill), r.Radius);
                    break;
                case CardFill f:
                    scene.Rect(new RectangleF(ox + f.X, oy + f.Y, f.W, f.H), null, 0f, C(f.Argb), f.Radius);
                    break;
                case CardOutline o:
                    scene.Rect(new RectangleF(ox + o.X, oy + o.Y, o.W, o.H), C(o.Argb), o.Width, null, o.Radius, o.Dashed);
                    break;
                case CardText t:
                    var (size, bold, mono) = Gdi.Style(t.Font, p.Scale);
                    var m = OverlayScene.Measure(t.Text, size, bold, mono);
                    // One pixel is added to the measured width so the rendered text is not clipped
                    // at its right edge.
                    scene.Text(new RectangleF(ox + t.X, oy + t.Y, m.Width + 1f, m.Height), t.Text, C(t.Argb), size, mono, bold);
                    break;
            }
        }

        /// <summary>The card's text measured by GDI, in the overlay's fonts at the card's scale.</summary>
        internal sealed class Gdi : ICardText
        {
            private readonly float _scale;
            internal Gdi(float scale) { _scale = scale; }

            /// <summary>
            /// Sizes scale linearly: at scale 2, Head is 26 bold and unknown fonts fall back to 12
            /// × 2 = 24 regular.
            /// </summary>
            internal static (float Size, bool Bold, bool Mono) Style(CardFont f, float scale) => f switch
            {
                CardFont.Head => (13f * scale, true, false),
                CardFont.Meta => (11f * scale, false, false),
                CardFont.Mono => (12f * scale, false, true),
                CardFont.MonoSmall => (11f * scale, false, true),
                CardFont.Badge => (10f * scale, true, false),
                _ => (12f * scale, false, false),
            };

            public float Width(string text, CardFont font)
            {
                var (size, bold, mono) = Style(font, _scale);
                return OverlayScene.Measure(text, size, bold, mono).Width;
            }

            public float LineHeight(CardFont font)
            {
                var (size, bold, mono) = Style(font, _scale);
                // Measuring an empty string yields the font's line height without depending on any
                // glyph.
                return OverlayScene.Measure("", size, bold, mono).Height;
            }
        }
    }
}
