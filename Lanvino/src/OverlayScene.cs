using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;

namespace Lanvino
{
    internal sealed class OverlayScene
    {
        /// <summary>
        /// The 1x1 bitmap exists only to give MeasureString a Graphics. Nothing is ever drawn into
        /// it.
        /// </summary>
        private static readonly Bitmap MeasureBmp = new Bitmap(1, 1);
        private static readonly Graphics MeasureG = MakeMeasurer();
        internal static readonly StringFormat Typo = MakeTypo();

        private static Graphics MakeMeasurer()
        {
            var g = Graphics.FromImage(MeasureBmp);
            // The hint matches the one text is drawn with, since the hint changes measured widths.
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            return g;
        }

        private static StringFormat MakeTypo()
        {
            // GenericTypographic is a shared instance, so the flags are set on a clone. NoWrap
            // together with the int.MaxValue layout width keeps every measure on one line.
            var f = (StringFormat)StringFormat.GenericTypographic.Clone();
            f.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            return f;
        }

        private static readonly FontLru<(float size, bool bold, bool mono)> Fonts =
            new FontLru<(float size, bool bold, bool mono)>();

        internal static Font FontOf(float sizePx, bool bold, bool mono)
        {
            // Sizes are keyed to a tenth of a pixel, so 11.96 and 12.04 both share the 12.0 font.
            // Callers that differ only by float noise therefore don't each hold a native handle.
            var key = ((float)Math.Round(sizePx, 1), bold, mono);
            lock (MeasureG)
            {
                if (Fonts.TryGet(key, out var f)) return f;
                f = new Font(mono ? "Consolas" : "Segoe UI", key.Item1, bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
                Fonts.Add(key, f);
                return f;
            }
        }

        private static readonly FontLru<(string family, float size, FontStyle style)> FamilyFonts =
            new FontLru<(string, float, FontStyle)>();

        internal static Font FontOf(string family, float sizePx, bool bold, bool italic)
        {
            var style = (bold ? FontStyle.Bold : FontStyle.Regular) | (italic ? FontStyle.Italic : FontStyle.Regular);
            // An empty family maps to Segoe UI before the key is built, so "" and "Segoe UI" share
            // one cache entry.
            var key = (family.Length == 0 ? "Segoe UI" : family, (float)Math.Round(sizePx, 1), style);
            lock (MeasureG)
            {
                if (FamilyFonts.TryGet(key, out var f)) return f;
                try
                {
                    // Math.Max keeps the size at least 1 px. A zero or negative size would make the
                    // Font constructor throw.
                    f = new Font(key.Item1, Math.Max(1f, key.Item2), style, GraphicsUnit.Pixel);
                    // A Font built from a missing family comes back carrying a different Name, so
                    // comparing names is how a substitution is detected.
                    if (!string.Equals(f.Name, key.Item1, StringComparison.OrdinalIgnoreCase))
                    {
                        // Windows hands back Microsoft Sans Serif for a name it doesn't have, which is never a honest
                        // approximation, so ask font linking for its own list and take the first one installed
                        foreach (var alt in GdiText.Closest(key.Item1))
                        {
                            var e = new Font(alt, Math.Max(1f, key.Item2), style, GraphicsUnit.Pixel);
                            // A linked alternative that is itself substituted is thrown away, and the
                            // next one is tried. If none is installed, f keeps the substitute Windows
                            // chose.
                            if (!string.Equals(e.Name, alt, StringComparison.OrdinalIgnoreCase)) { e.Dispose(); continue; }
                            f.Dispose(); f = e; break;
                        }
                        var asked = key.Item1; var got = f.Name;
                        OverlayHost.LogRated("font-substitute|" + asked, k =>
                            $"Overlay: font '{asked}' is not installed - its text is drawn in '{got}' and will not match Excel's (#{k})");
                    }
                }
                catch (ArgumentException)
                {
                    // This fallback keeps the same rounded size and style, so only the face differs
                    // from what was asked.
                    f = new Font("Segoe UI", Math.Max(1f, key.Item2), style, GraphicsUnit.Pixel);
                }
                FamilyFonts.Add(key, f);
                return f;
            }
        }

        // a tiny least-recently-used cache of GDI objects
        // an unbounded dictionary of fonts grows for as long as the add-in runs, and each one is a native GDI handle
        private sealed class FontLru<TKey>
        {
            private readonly Dictionary<TKey, LinkedListNode<(TKey Key, Font Font)>> _map = new();
            private readonly LinkedList<(TKey Key, Font Font)> _order = new();

            internal bool TryGet(TKey key, out Font font)
            {
                if (_map.TryGetValue(key, out var node))
                {
                    // A hit moves the node to the front, so the tail always holds the least
                    // recently used entry and the trim loop below removes that one first.
                    if (!ReferenceEquals(_order.First, node)) { _order.Remove(node); _order.AddFirst(node); }
                    font = node.Value.Font;
                    return true;
                }
                font = null;
                return false;
            }

            internal void Add(TKey key, Font font)
            {
                _map[key] = _order.AddFirst((key, font));
                // trimming happens here; a bound that is only looked at never holds anything
                while (_map.Count > FontCap)
                {
                    var last = _order.Last;
                    if (last is null) break;
                    _order.RemoveLast();
                    _map.Remove(last.Value.Key);
                    // An evicted font is disposed here. A Font returned by FontOf earlier can
                    // become unusable once 64 newer keys have pushed it out of the cache, so draw
                    // with it rather than keep it.
                    try { last.Value.Font.Dispose(); } catch { }
                }
            }
        }

        internal const int FontCap = 64;
        // the counts above have no bound, so the cache that keeps them as long as the add-in lives does
        private const int MeasureCap = 4096;

        private static readonly Dictionary<(string s, float size, bool bold, bool mono), SizeF> Measured = new();

        internal static SizeF Measure(string text, float sizePx, bool bold = false, bool mono = false)
        {
            var key = (text, (float)Math.Round(sizePx, 1), bold, mono);
            // The lock guards only the dictionary. Measuring happens outside it, so two threads
            // can measure the same key, and the later write wins with an equal value.
            lock (Measured) { if (Measured.TryGetValue(key, out var hit)) return hit; }

            SizeF size;
            lock (MeasureG)
            {
                var f = FontOf(sizePx, bold, mono);
                // measure the real run, fitted to nothing, rather than the character grid times its advance: MeasureString
                // gives the string its own burst of GDI, which is the width the same string gets when it is written,
                // measured this way the two disagree in proportion to the length of the string, so the item floated drifted
                var s = MeasureG.MeasureString(text.Length == 0 ? " " : text, f, int.MaxValue, Typo);
                // The height is the font's line height on the measuring Graphics, not the measured
                // box. Every run of one size and style therefore stacks to the same height whatever
                // its glyphs.
                size = new SizeF(text.Length == 0 ? 0f : s.Width, f.GetHeight(MeasureG));
            }
            // When the cache is full it is emptied wholesale rather than trimmed, so the 4097th
            // distinct string starts a new cache of one.
            lock (Measured) { if (Measured.Count >= MeasureCap) Measured.Clear(); Measured[key] = size; }
            return size;
        }

        internal static SizeF MeasureCell(string text, string family, float sizePx, bool bold, bool italic)
        {
            // build the exact font the writer will build, width and layout alignment are properties of that object and
            // of nothing else; MeasureString against any other font gives a different width
            var f = FontOf(family, sizePx, bold, italic);
            var s = MeasureG.MeasureString(text.Length == 0 ? " " : text, f, int.MaxValue, Typo);
            return new SizeF(text.Length == 0 ? 0f : s.Width, f.GetHeight(MeasureG));
        }

        internal static SizeF MeasureLine(IReadOnlyList<TextRun> line, float sizePx)
        {
            float w = 0;
            // The line starts at the plain font's height, so a line with no runs still takes one
            // line of height in a card.
            float h;
            lock (MeasureG) h = FontOf(sizePx, false, false).GetHeight(MeasureG);
            foreach (var r in line)
            { var m = Measure(r.Text, sizePx, r.Bold, r.Mono); w += m.Width; h = Math.Max(h, m.Height); }
            return new SizeF(w, h);
        }

        internal static SizeF CardSize(IReadOnlyList<IReadOnlyList<TextRun>> lines, float textSize = 13f, float padding = 8f, float lineGap = 2f)
        {
            float w = 0, h = 0;
            foreach (var l in lines)
            {
                var m = MeasureLine(l, textSize);
                w = Math.Max(w, m.Width); h += m.Height + lineGap;
            }
            // The gap sits between lines only, so the trailing one is removed. Two 16 px lines
            // with gap 2 and padding 8 give 16+2+16 = 34, then 50 after padding.
            if (lines.Count > 0) h -= lineGap;
            // Rounding up keeps fractional text from being clipped by a card a pixel too small.
            return new SizeF((float)Math.Ceiling(w + 2 * padding), (float)Math.Ceiling(h + 2 * padding));
        }

        private static RectangleF Pad(RectangleF r, float d) =>
            new RectangleF(r.X - d, r.Y - d, r.Width + 2 * d, r.Height + 2 * d);

        internal readonly List<Item> Items = new();

        // present the scene from here out behind shaded cells instead of above them, merged by the axes the shaft lets through
        internal int BehindAxes;

        internal bool CutsAtFrozen;
        internal const int BehindX = 0x1, BehindY = 0x2;
        internal Dictionary<int, OverlayScene> Behind;
        /// <summary>
        /// One behind-scene is created lazily per axes mask (BehindX, BehindY, or both) and reused
        /// on later calls.
        /// </summary>
        internal OverlayScene BehindScene(int axes) =>
            (Behind ??= new()).TryGetValue(axes, out var s) ? s : Behind[axes] = new OverlayScene { BehindAxes = axes };

        /// <summary>
        /// This rounds half up, not to even: 2.5 gives 3 and -0.5 gives 0.
        /// </summary>
        internal static int PixelAt(float v) => (int)Math.Floor(v + 0.5);
        /// <summary>
        /// A width never rounds to zero, so 0.3 still covers one pixel.
        /// </summary>
        internal static int PixelsWide(float width) => Math.Max(1, PixelAt(width));

        /// <summary>Cut each item in two, what the shaft lets through is shown once, what the cells cover stays for the
        /// door below. Not separable: a line ending behind the shaft reaches its end at the walls, and splitting its
        /// width in half shears the head off.</summary>
        internal OverlayRect? Shown { get; private set; }
        internal OverlayRect? BleedTo { get; private set; }
        // the existence suffix's own scissor, separate from BleedTo: the gap suffix past the compass settles the FAB's
        // head (a triangle at the cap on the dot) where the compass fades a line out, an item past both clips gets the
        // union of the two, so the clip keeps the settled shape and the fade's bottom edge is never flat
        internal OverlayRect? FullTo { get; private set; }
        internal bool IsEmpty => Items.Count == 0;

        internal OverlayScene Bleed(OverlayRect shown, OverlayRect bleed)
        {
            // An empty shown rect clears all three clips together, including FullTo from an
            // earlier three-argument call.
            if (shown.IsEmpty) Shown = BleedTo = FullTo = null;
            else (Shown, BleedTo, FullTo) = (shown, bleed.Union(shown), null);
            return this;
        }

        internal OverlayScene Bleed(OverlayRect shown, OverlayRect near, OverlayRect full)
        {
            Bleed(shown, near);                                               // the mapping both of them reach
            // FullTo is set only when the shown rect was not empty; otherwise it stays null from
            // the call above.
            if (Shown.HasValue) FullTo = full.Union(near).Union(shown);       // the full fade's own scissor
            return this;
        }

        /// <summary>What follows <param name="from"/> keeps a source end at the in-load position together with a
        /// departure at the settled position: the projection lands past <param name="from"/> on an unbroken rate rule
        /// and only takes the earlier mapping where the rule would cross the mapping off screen. A linear interpolation,
        /// not a shrink about a pivot.</summary>
        internal OverlayScene ElasticFrom(int from)
        { for (int i = Math.Max(0, from); i < Items.Count; i++) Items[i].Elastic = true; return this; }

        internal OverlayScene Line(PointF from, PointF to, Color colour, Ink ink = Ink.Parsed,
                                   float width = 2f, float bend = 0.2f, bool arrow = true) =>
            Curve(OverlayBezier.Arc(from, to, bend), colour, ink, width, arrow);

        internal OverlayScene Curve(OverlayBezier path, Color colour, Ink ink = Ink.Parsed,
                                    float width = 2f, bool arrow = true, float[] pattern = null, bool flat = false)
        {
            Items.Add(new LineItem { Path = path, Colour = colour, Ink = ink,
                                     Width = width, ArrowEnd = arrow, Pattern = pattern, Flat = flat });
            // Opaque ink also adds a "?" label at the curve's start. Its size is at least 10, and
            // width 2 gives 12. That makes two items, which matters to callers that record
            // Items.Count for ElasticFrom or PinFrom.
            if (ink == Ink.Opaque)
                Items.Add(new LabelItem { At = path.P0, Text = "?", Fg = Color.White, Bg = colour,
                                          Size = Math.Max(10f, width * 6), Anchor = LabelAnchor.Centre });
            return this;
        }

        /// <summary>Where a referent was looked for and not found: a short stroke from the endpoint outward, out where
        /// the eye falls rather than hidden behind the coloured cells, with the reason saying what the endpoint was.</summary>
        internal OverlayScene Stub(PointF at, PointF toward, Color colour, string reason,
                                   float width = 2f, float length = 28f, float textSize = 12f)
        {
            Items.Add(new StubItem { At = at, Toward = toward, Colour = colour, Reason = reason ?? "",
                                     Width = width, Length = length, Size = textSize });
            return this;
        }

        /// <summary>Dots travelling along a curve toward its head in a steady loop: the curve's direction plot, drawn by
        /// its endpoints and not by sampled positions, so external and unparsed curves read the same as read-out ones.</summary>
        internal OverlayScene Flow(OverlayBezier path, Color colour, int dots = 3, double seconds = 1.6, float radius = 3.5f, int fps = 0)
        {
            // Zero dots or a non-positive period add nothing. Dots are capped at 12 and the radius
            // is raised to at least 1.5, so a tiny dot stays visible.
            if (dots > 0 && seconds > 0)
                Items.Add(new FlowItem { Path = path, Colour = colour, Dots = Math.Min(dots, 12),
                                         Seconds = seconds, Radius = Math.Max(1.5f, radius), Fps = Math.Max(0, fps) });
            return this;
        }

        /// <summary>Marks working their way along a curve: a run of rounded rules lined up along it, spaced evenly,
        /// slanted off the tangent, and drifting toward the head by one spacing per cycle.</summary>
        internal OverlayScene Dashes(OverlayBezier path, Color colour, int count, double seconds,
                                     float length, float width, float angleDeg)
        {
            // a near-straight span belongs to a pixel: the fractional row it lands on renders different rows behind it
            // on different models, which is exactly what put the same transit bar one screen pixel apart
            if (Math.Abs(path.P0.X - path.P3.X) < 0.01f)
            {
                float x = PixelAt(path.P0.X);
                path = new OverlayBezier(new(x, path.P0.Y), new(x, path.P1.Y), new(x, path.P2.Y), new(x, path.P3.Y));
            }
            else if (Math.Abs(path.P0.Y - path.P3.Y) < 0.01f)
            {
                float y = PixelAt(path.P0.Y);
                path = new OverlayBezier(new(path.P0.X, y), new(path.P1.X, y), new(path.P2.X, y), new(path.P3.X, y));
            }

            // The cap here is 256, not the 12 used for flow dots. The stored radius is half the
            // pen width, with a floor of 0.5, so the dash is its length by its width.
            if (count > 0 && seconds > 0 && length > 0)
                Items.Add(new FlowItem { Path = path, Colour = colour, Dots = Math.Min(count, 256), Seconds = seconds,
                                         // a rule lands one width off-beam when its width is the old 1.2pt multiplier's
                                         // fraction and the beam tip is pixel-aligned, so take the geometric pen width
                                         Radius = Math.Max(0.5f, width / 2f), DashLen = length, Angle = angleDeg });
            return this;
        }

        internal OverlayScene Circle(PointF centre, float r, Color fill, Color? stroke = null, float strokeWidth = 1f)
        { Items.Add(new CircleItem { Centre = centre, R = r, Fill = fill, Stroke = stroke, StrokeW = stroke is null ? 0f : strokeWidth }); return this; }

        internal OverlayScene Polygon(PointF[] points, Color fill, Color? stroke = null, float strokeWidth = 1f)
        { if (points.Length >= 3) Items.Add(new PolyItem { Points = points, Fill = fill, Stroke = stroke, StrokeW = stroke is null ? 0f : strokeWidth }); return this; }

        internal OverlayScene Rect(RectangleF rect, Color? stroke, float width = 1f, Color? fill = null, float radius = 0f, bool dashed = false)
        { Items.Add(new RectItem { Rect = rect, Stroke = stroke, Width = width, Fill = fill, Radius = radius, Dashed = dashed }); return this; }

        internal OverlayScene Rect(OverlayRect r, Color? stroke, float width = 1f, Color? fill = null, float radius = 0f, bool dashed = false) =>
            Rect(RectangleF.FromLTRB((float)r.L, (float)r.T, (float)r.R, (float)r.B), stroke, width, fill, radius, dashed);

        internal OverlayScene Card(RectangleF rect, IReadOnlyList<IReadOnlyList<TextRun>> lines, float textSize = 13f,
                                   Color? fill = null, Color? border = null, float padding = 8f, float radius = 6f)
        {
            Items.Add(new CardItem { Rect = rect, Lines = lines, Size = textSize, Padding = padding, Radius = radius,
                                     Fill = fill ?? Color.FromArgb(246, 255, 255, 255),
                                     Border = border ?? Color.FromArgb(255, 127, 127, 127) });
            return this;
        }

        internal OverlayScene Text(RectangleF rect, string text, Color colour, float textSize = 11f, bool mono = false, bool bold = false)
        { if (rect.Width > 0 && rect.Height > 0 && !string.IsNullOrEmpty(text)) Items.Add(new TextItem { Rect = rect, Text = text, Colour = colour, Size = textSize, Mono = mono, Bold = bold }); return this; }

        internal OverlayScene CellText(RectangleF rect, RectangleF clip, string text, Color colour, string family,
                                       float sizePx, bool bold, bool italic, StringAlignment align, StringAlignment vAlign,
                                       bool onOpaque = false, bool sharp = false, bool ellipsis = false)
        {
            // Empty text or a zero-area rect or clip adds no item, so the drawing side never sees
            // a degenerate cell.
            if (rect.Width > 0 && rect.Height > 0 && clip.Width > 0 && clip.Height > 0 && !string.IsNullOrEmpty(text))
                Items.Add(new CellTextItem { Rect = rect, Clip = clip, Text = text, Colour = colour, Family = family,
                                             Size = sizePx, Bold = bold, Italic = italic, Align = align, VAlign = vAlign,
                                             // sharp text on a coloured ground stems from the coloured ground and opaque dots,
                                             // not from the cell's subpixel layout, so it draws ClearType over the colour
                                             // rather than drawing a mask that can only come out coloured at whole pixels
                                             OnOpaque = onOpaque || sharp, Sharp = sharp, Ellipsis = ellipsis });
            return this;
        }

        internal OverlayScene Label(PointF at, string text, Color fg, Color bg,
                                    LabelAnchor anchor = LabelAnchor.Centre, float textSize = 11f, bool square = false)
        { Items.Add(new LabelItem { At = at, Text = text ?? "", Fg = fg, Bg = bg, Size = textSize, Anchor = anchor, Square = square }); return this; }

        internal OverlayScene PinFrom(int from)
        { for (int i = Math.Max(0, from); i < Items.Count; i++) Items[i].Pinned = true; return this; }

        internal RectangleF StaticBounds()
        {
            RectangleF? b = null;
            foreach (var it in Items)
            {                     // an animated dot rides a curve reaching into the label it crosses: out by a dot's radius
                // Flow items are left out, so the bounds cover only what stays still between
                // animation frames.
                if (it is FlowItem) continue;
                var r = it.Bounds();
                b = b.HasValue ? RectangleF.Union(b.Value, r) : r;
            }
            // With no static items the result is RectangleF.Empty at the origin, not null.
            return b ?? RectangleF.Empty;
        }

        internal abstract class Item
        {
            internal bool Pinned;       // chrome: the old-scale card during a zoom, laid in the settled chain
            internal bool Elastic;      // following data: in the old-scale card, at the settled position at motion end
            internal abstract RectangleF Bounds();
        }

        internal sealed class LineItem : Item
        {
            internal OverlayBezier Path;
            internal Color Colour;
            internal float Width;
            internal Ink Ink;                 // how truthful a stir this is
            internal bool ArrowEnd;           // an arrowhead at the far end only, which end that is being the curve's direction
            internal bool Flat;               // one full arrowhead instead of the two-rule chevron, a compass bearing is wind direction
            internal float[] Pattern;         // dash/gap lengths in pixels, or null for a solid stroke
            /// <summary>
            /// The padding covers the arrowhead and antialiasing. A 2 px line grows by 20 px on
            /// every side.
            /// </summary>
            internal override RectangleF Bounds() => Pad(Path.Bounds(), Width * 4 + 12);
        }

        internal sealed class StubItem : Item
        {
            internal PointF At, Toward;       // the anchor end out to the direction of the stub
            internal Color Colour;
            internal float Width;
            internal float Length;
            internal float Size;              // em of the reason label
            internal string Reason = "";
            internal override RectangleF Bounds()
            {
                var r = Pad(RectangleF.FromLTRB(Math.Min(At.X, Toward.X), Math.Min(At.Y, Toward.Y),
                    Math.Max(At.X, Toward.X), Math.Max(At.Y, Toward.Y)), Length + Size * 2);
                // the label sits off the outer end and centred there, so the bounds go well past the line itself
                return Reason.Length == 0 ? r : RectangleF.Union(r, Pad(r, Measure(Reason, Size).Width + Size * 2));
            }
        }

        internal sealed class CircleItem : Item
        {
            internal PointF Centre;
            internal float R;
            internal Color Fill;
            internal Color? Stroke;
            internal float StrokeW;
            /// <summary>
            /// The radius is grown by the stroke and a pixel of antialiasing. With r 4 and stroke 1
            /// the box is 12 wide.
            /// </summary>
            internal override RectangleF Bounds() => new(Centre.X - R - StrokeW - 1, Centre.Y - R - StrokeW - 1, 2 * (R + StrokeW + 1), 2 * (R + StrokeW + 1));
        }

        internal sealed class RectItem : Item
        {
            internal RectangleF Rect;
            internal Color? Stroke;
            internal float Width;
            internal Color? Fill;
            internal float Radius;
            internal bool Dashed;             // hairline dashes: a range with no full column or row inside it
            internal override RectangleF Bounds() => Pad(Rect, Width + 1);
        }

        internal sealed class PolyItem : Item
        {
            internal PointF[] Points = Array.Empty<PointF>();
            internal Color Fill;
            internal Color? Stroke;
            internal float StrokeW;
            internal override RectangleF Bounds()
            {
                // An empty point array gives Empty rather than letting Min throw on an empty
                // sequence.
                if (Points.Length == 0) return RectangleF.Empty;
                var minX = Points.Min(p => p.X); var minY = Points.Min(p => p.Y);
                var maxX = Points.Max(p => p.X); var maxY = Points.Max(p => p.Y);
                return Pad(RectangleF.FromLTRB(minX, minY, maxX, maxY), StrokeW + 1);
            }
        }

        internal sealed class CardItem : Item
        {
            internal RectangleF Rect;
            internal IReadOnlyList<IReadOnlyList<TextRun>> Lines = Array.Empty<IReadOnlyList<TextRun>>();
            internal float Size, Padding, Radius;
            internal Color Fill, Border;
            internal override RectangleF Bounds() => Pad(Rect, 3);   // stroke straddles the edge: half width plus antialias margin
        }

        internal sealed class LabelItem : Item
        {
            internal PointF At;
            internal Color Fg, Bg;
            internal float Size;
            internal LabelAnchor Anchor;
            internal bool Square;
            internal string Text = "";

            internal RectangleF Box()
            {
                var m = Measure(Text, Size, bold: true);
                // Padding scales with the font size. At size 11 a round label adds 9.9 px across
                // and 3.3 px down, while a square one adds 4.4 and 1.1.
                float w = m.Width + Size * (Square ? 0.4f : 0.9f), h = m.Height + Size * (Square ? 0.1f : 0.3f);
                // The offset keeps anchored labels clear of the point itself. At size 11 the gap
                // is 3.85 px.
                float off = Size * 0.35f;
                // A square label is made at least as wide as tall, so a single glyph sits in a
                // square rather than a narrow box.
                if (Square) w = Math.Max(w, h);
                return Anchor switch
                {
                    LabelAnchor.Left  => new(At.X - w - off, At.Y - h / 2, w, h),
                    LabelAnchor.Right => new(At.X + off, At.Y - h / 2, w, h),
                    LabelAnchor.Above => new(At.X - w / 2, At.Y - h - off, w, h),
                    LabelAnchor.Below => new(At.X - w / 2, At.Y + off, w, h),
                    _                 => new(At.X - w / 2, At.Y - h / 2, w, h),
                };
            }
            internal override RectangleF Bounds() => Pad(Box(), 2);
        }

        internal sealed class TextItem : Item
        {
            internal RectangleF Rect;
            internal string Text = "";
            internal Color Colour;
            internal float Size;
            internal bool Mono;
            internal bool Bold;
            internal override RectangleF Bounds() => Rect;
        }

        internal sealed class CellTextItem : Item
        {
            internal RectangleF Rect;
            internal RectangleF Clip;        // the cell: glyphs past its edge are trimmed where they full-hide (Excel cuts there, it does not draw under the neighbour)
            internal string Text = "";
            internal string Family = "";
            internal Color Colour;
            internal float Size;
            internal bool Bold, Italic;
            internal StringAlignment Align, VAlign;
            internal bool OnOpaque;          // the cell has its own fill, so draw without the tinted backing
            internal bool Sharp;             // 100% zoom: opaque glyphs on that fill, ClearType's rgb layout would recolour it
            internal bool Ellipsis;
            /// <summary>
            /// Only the part inside the cell counts, so text overflowing its rect does not widen
            /// the static bounds.
            /// </summary>
            internal override RectangleF Bounds() => RectangleF.Intersect(Rect, Clip);
        }

        internal sealed class FlowItem : Item
        {
            internal OverlayBezier Path;
            internal Color Colour;
            internal int Dots;
            internal double Seconds;
            internal float Radius;
            internal int Fps;
            internal float DashLen;          // > 0: a slanted rule instead of a dot, DashLen x (2*Radius) pixels
            internal float Angle;
            /// <summary>
            /// The padding covers whichever is larger, the dot radius or half a dash length, plus a
            /// pixel.
            /// </summary>
            internal override RectangleF Bounds() => Pad(Path.Bounds(), Math.Max(Radius, DashLen / 2) + 1);
        }
    }
}
