using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using System.Runtime.InteropServices;

namespace Lanvino
{
    /// <summary>
    /// One named layer of a grid's view: a container visual holding the scene's still items on a
    /// canvas, its pinned items on a second one, and one visual per flow dot, each dot gliding on
    /// animations the composition device plays.
    /// </summary>
    internal sealed class OverlaySlot : IDisposable
    {
        /// <summary>A piece the mirror copies: a canvas content at its place (Sx 0: unscaled), or a dot.</summary>
        internal struct MirrorPart
        {
            internal MirrorDot Dot;
            internal bool Pinned;
            internal IntPtr Content;
            internal int X, Y;
            internal float Sx, Sy;
        }

        /// <summary>A flow dot: its sprite, its visual and its place, animated or still.</summary>
        internal sealed class MirrorDot
        {
            internal DCompLayer.IDCompositionAnimation AX, AY;
            internal DCompLayer.IDCompositionVisual Visual;
            internal object Sprite;
            internal object Key;
            internal float X, Y;
        }

        internal readonly string Name;
        internal int Z;
        internal bool Visible;
        internal string Last = "";
        internal int BehindAxes;
        internal bool CutsAtFrozen;
        internal DCompLayer.IDCompositionVisual Container { get; private set; }

        private readonly SheetCanvas _body = new SheetCanvas(), _pins = new SheetCanvas();
        private readonly List<MirrorDot> _dots = new List<MirrorDot>();
        private readonly HashSet<MirrorDot> _taken = new HashSet<MirrorDot>();

        private OverlaySlot(string name, int z, DCompLayer.IDCompositionVisual container) { Name = name; Z = z; Container = container; }

        internal static OverlaySlot Create(string name, int z, out string why)
        {
            var v = DCompLayer.NewVisual(out why);
            return v == null ? null : new OverlaySlot(name, z, v);
        }

        /// <summary>Draws the scene into the slot; "" on success, else why it could not.</summary>
        internal string Render(OverlayScene scene, OverlayRect client, bool animate, SpriteCache sprites)
        {
            BehindAxes = scene.BehindAxes;
            CutsAtFrozen = scene.CutsAtFrozen;
            OverlayRect? clip = scene.FullTo ?? scene.BleedTo;
            var shown = Rectangle.FromLTRB(client.L, client.T, client.R, client.B);
            var still = scene.Items.Where(i => !(i is OverlayScene.FlowItem)).ToList();
            string err = Draw(_body, still.Where(i => !i.Pinned), clip, shown, out Rectangle box);
            if (err.Length == 0) err = Draw(_pins, still.Where(i => i.Pinned), clip, shown, out _);
            if (err.Length > 0) { Last = ""; return err; }
            err = Dots(scene.Items.OfType<OverlayScene.FlowItem>(), animate, sprites);
            if (err.Length > 0) { Last = ""; return err; }
            int hr = Container.RemoveAllVisuals();
            foreach (var c in new[] { _body, _pins })
                if (hr == 0 && c.Placed && c.Root != IntPtr.Zero) hr = MirrorGpu.VAdd(Raw(Container), c.Root);
            foreach (var d in _dots)
                if (hr == 0 && !_taken.Contains(d)) hr = Container.AddVisual(d.Visual, false, null);
            if (hr != 0) { Last = ""; return $"the slot's visuals 0x{hr:X8}{DCompLayer.Explain(hr)}"; }
            Last = $"items={scene.Items.Count} dots={_dots.Count} box=[{box.Left},{box.Top},{box.Right},{box.Bottom}] {_body.Describe()}";
            return "";
        }

        private static string Draw(SheetCanvas canvas, IEnumerable<OverlayScene.Item> items, OverlayRect? clip, Rectangle shown, out Rectangle extent)
        {
            var pieces = new List<SheetCanvas.Piece>();
            extent = Rectangle.Empty;
            RectangleF? cut = clip is OverlayRect c ? RectangleF.FromLTRB(c.L, c.T, c.R, c.B) : (RectangleF?)null;
            foreach (var it in items)
            {
                RectangleF fp = it.Bounds();
                if (cut is RectangleF k) fp = RectangleF.Intersect(fp, k);
                if (fp.Width <= 0 || fp.Height <= 0) continue;
                var item = it;
                var r = it as OverlayScene.RectItem;
                pieces.Add(new SheetCanvas.Piece
                {
                    Footprint = fp,
                    Key = SheetCanvas.KeyOf(it, Point.Empty),
                    Elastic = it.Elastic,
                    Thin = it is OverlayScene.LineItem l && (Math.Abs(l.Path.P0.X - l.Path.P3.X) < 0.01f || Math.Abs(l.Path.P0.Y - l.Path.P3.Y) < 0.01f),
                    Solid = r != null && r.Stroke == null && r.Radius <= 0 && cut == null ? r.Fill : null,
                    SolidRect = r?.Rect ?? RectangleF.Empty,
                    What = it.GetType().Name,
                    Paint = g => { if (cut is RectangleF k2) g.IntersectClip(k2); OverlaySource.Paint(g, item); },
                });
                var o = SheetCanvas.Outward(fp);
                extent = extent.IsEmpty ? o : Rectangle.Union(extent, o);
            }
            if (pieces.Count == 0) { canvas.Clear(); return ""; }
            return canvas.Draw(pieces, extent, shown, shown, SheetCanvas.Budget);
        }

        // Each flow item's dots ride its curve: a linear key per step, the loop repeated for ever.
        private string Dots(IEnumerable<OverlayScene.FlowItem> flows, bool animate, SpriteCache sprites)
        {
            ReleaseDots(_dots);
            _dots.Clear();
            _taken.Clear();
            const int Steps = 24;
            foreach (var f in flows)
            {
                int side = (int)Math.Ceiling(2 * Math.Max(f.Radius, f.DashLen / 2) + 2);
                var key = (f.Colour.ToArgb(), f.Radius, f.DashLen, f.Angle);
                IntPtr surface = sprites.Get(key, () => Sprite(f, side));
                if (surface == IntPtr.Zero) return "a dot sprite could not be made";
                for (int i = 0; i < f.Dots; i++)
                {
                    var v = DCompLayer.NewVisual(out string why);
                    if (v == null) return why;
                    var d = new MirrorDot { Visual = v, Key = key, Sprite = Marshal.GetObjectForIUnknown(surface) };
                    _dots.Add(d);
                    double lead = (double)i / f.Dots;
                    PointF at = f.Path.At((float)lead);
                    d.X = at.X - side / 2f; d.Y = at.Y - side / 2f;
                    int hr = v.SetContent(d.Sprite);
                    if (hr == 0 && animate)
                    {
                        d.AX = DCompLayer.NewAnimation(out why);
                        d.AY = DCompLayer.NewAnimation(out why);
                        if (d.AX == null || d.AY == null) return why;
                        for (int s = 0; s < Steps && hr == 0; s++)
                        {
                            double u0 = (lead + (double)s / Steps) % 1.0, u1 = u0 + 1.0 / Steps;
                            PointF a = f.Path.At((float)u0), b = f.Path.At((float)Math.Min(1.0, u1));
                            double t = f.Seconds * s / Steps, dt = f.Seconds / Steps;
                            hr = d.AX.AddCubic(t, a.X - side / 2f, (float)((b.X - a.X) / dt), 0, 0)
                               | d.AY.AddCubic(t, a.Y - side / 2f, (float)((b.Y - a.Y) / dt), 0, 0);
                        }
                        if (hr == 0) hr = d.AX.AddRepeat(f.Seconds, f.Seconds) | d.AY.AddRepeat(f.Seconds, f.Seconds);
                        if (hr == 0) hr = v.SetOffsetXAnim(d.AX) | v.SetOffsetYAnim(d.AY);
                    }
                    else if (hr == 0) hr = v.SetOffsetX(d.X) | v.SetOffsetY(d.Y);
                    if (hr != 0) return $"a flow dot 0x{hr:X8}{DCompLayer.Explain(hr)}";
                }
            }
            return "";
        }

        // A dot or slanted dash painted once into a premultiplied composition surface.
        private static IntPtr Sprite(OverlayScene.FlowItem f, int side)
        {
            if (DCompLayer.RawDevice == IntPtr.Zero || DCompLayer.D3DContext == IntPtr.Zero) return IntPtr.Zero;
            using var bmp = new Bitmap(side, side, PixelFormat.Format32bppPArgb);
            using (var g = Graphics.FromImage(bmp))
            {
                OverlaySource.Rasterise(g);
                using var b = new SolidBrush(f.Colour);
                g.TranslateTransform(side / 2f, side / 2f);
                if (f.DashLen > 0)
                {
                    g.RotateTransform(f.Angle);
                    using var p = new Pen(f.Colour, 2 * f.Radius) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
                    g.DrawLine(p, -f.DashLen / 2 + f.Radius, 0, f.DashLen / 2 - f.Radius, 0);
                }
                else g.FillEllipse(b, -f.Radius, -f.Radius, 2 * f.Radius, 2 * f.Radius);
            }
            lock (DCompLayer.Gate)
            {
                if (MirrorGpu.DCreateSurfacePremultiplied(DCompLayer.RawDevice, side, side, out IntPtr s) != 0) return IntPtr.Zero;
                if (MirrorGpu.BeginDraw(s, 0, 0, side, side, out IntPtr tex, out int ox, out int oy) != 0) { MirrorGpu.Release(ref s); return IntPtr.Zero; }
                var data = bmp.LockBits(new Rectangle(0, 0, side, side), ImageLockMode.ReadOnly, PixelFormat.Format32bppPArgb);
                try { MirrorGpu.Upload(DCompLayer.D3DContext, tex, ox, oy, side, side, data.Scan0, data.Stride); }
                finally { bmp.UnlockBits(data); MirrorGpu.Release(ref tex); }
                if (MirrorGpu.EndDraw(s) != 0) { MirrorGpu.Release(ref s); return IntPtr.Zero; }
                return s;
            }
        }

        /// <summary>
        /// The pictures now shown are to be replaced: their release waits in retired until the
        /// new ones are committed; held keeps the canvases' surfaces for the mirror's copies.
        /// </summary>
        internal void RetirePictures(List<Action> retired, bool held)
        {
            if (held) { _body.Hold(); _pins.Hold(); }
            var old = _dots.ToList();
            _dots.Clear();
            _taken.Clear();
            if (old.Count > 0) retired.Add(() => ReleaseDots(old));
        }

        /// <summary>What the mirror copies of this slot: every canvas content, pinned ones marked, then the dots.</summary>
        internal void MirrorParts(List<MirrorPart> into)
        {
            foreach (var (c, pinned) in new[] { (_body, false), (_pins, true) })
            {
                var parts = new List<(IntPtr T, int X, int Y, float W, float H)>();
                c.Parts(parts);
                foreach (var p in parts) into.Add(new MirrorPart { Content = p.T, X = p.X, Y = p.Y, Sx = p.W, Sy = p.H, Pinned = pinned });
            }
            foreach (var d in _dots) into.Add(new MirrorPart { Dot = d, X = (int)d.X, Y = (int)d.Y });
        }

        /// <summary>The mirror takes the slot's own dot visual: it leaves the container, the slot still owns it.</summary>
        internal bool TakeDot(MirrorDot dot)
        {
            if (!_dots.Contains(dot) || !_taken.Add(dot)) return false;
            try { return Container.RemoveVisual(dot.Visual) == 0; }
            catch { _taken.Remove(dot); return false; }
        }

        internal void SpritesInUse(HashSet<object> keep)
        {
            foreach (var d in _dots) keep.Add(d.Key);
        }

        internal string Describe() =>
            $"src={Name} z={Z} {(Visible ? "shown" : "hidden")} behind={BehindAxes} {Last}";

        private static void ReleaseDots(List<MirrorDot> dots)
        {
            foreach (var d in dots)
            {
                DCompLayer.Release(d.AX); DCompLayer.Release(d.AY);
                DCompLayer.Release(d.Visual); DCompLayer.Release(d.Sprite);
            }
        }

        private static IntPtr Raw(object com)
        {
            IntPtr p = Marshal.GetComInterfaceForObject(com, typeof(DCompLayer.IDCompositionVisual));
            Marshal.Release(p);
            return p;
        }

        public void Dispose()
        {
            try { Container?.RemoveAllVisuals(); } catch { }
            ReleaseDots(_dots);
            _dots.Clear();
            _body.Dispose();
            _pins.Dispose();
            DCompLayer.Release(Container);
            Container = null;
            Visible = false;
        }
    }
}
