using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino;

/// <summary>One selected cell and what the answer says it would become.</summary>
internal sealed class SameEditGhost { internal int Row; internal int Col; internal string Old = ""; internal string New = ""; }

/// <summary>
/// One proposed edit, shown over the grid. Every cell it would change gets a stroked panel carrying the cell's
/// current text above its new text, and the offer's pill sits below the edited cell.
/// </summary>
internal static class SameEditView
{
    static readonly Color Ink = Color.FromArgb(253, 81, 8);
    static readonly Color Fill = Color.FromArgb(22, 253, 81, 8);
    // The current text is the quieter line; the new text is the one the offer is about.
    static readonly Color OldInk = Color.FromArgb(176, 96, 96, 96);
    static readonly Color NewInk = Color.FromArgb(224, 184, 58, 0);

    internal static OverlayScene? Build(GridFrame frame, string sheet, int homeRow, int homeCol, IReadOnlyList<SameEditGhost> ghosts, string pill, Action<OverlayRect> onPill)
    {
        // Sheet names compare without regard to case, as Excel's do.
        if (!string.Equals(frame.Sheet, sheet, StringComparison.OrdinalIgnoreCase)) { OverlayKit.Abstain("Same Edit", frame, "the offer belongs to sheet '" + sheet + "'"); return null; }
        var sc = new OverlayScene { CutsAtFrozen = true };
        OffGridReader? far = null;
        var farTried = false;
        // The far geometry is read at most once, and only when a cell is not on screen.
        var hidden = new OverlayKit.Shapes(frame, () => { if (!farTried) { farTried = true; far = OverlayKit.FarGeometry(frame); } return far; });

        float Px(float dip) => dip * (float)frame.Dpi / 96f;
        OverlayKit.PanePart? home = null;
        foreach (var g in ghosts)
            foreach (var p in hidden.Cell(g.Row, g.Col))   // one panel for each pane the cell shows in
            {
                OverlayKit.Frame(sc, p, Ink, Px(1.5f) * (float)(frame.Zoom / 100.0), Fill, true);
                DrawValues(sc, p, g, Px);
                // The last on-screen panel wins, so the pill sits under the last listed changed
                // cell on screen, not always the edited one.
                if (p.OnScreen) home = p;
            }
        // With no changed cell on screen, the pill falls back to the edited cell itself.
        home ??= hidden.Cell(homeRow, homeCol).FirstOrDefault(o => o.OnScreen);
        if (home is null) { OverlayKit.Abstain("Same Edit", frame, "neither the edited cell nor a cell it would change is on screen"); return null; }
        var r = home.Whole;
        OverlayKit.LabelOrPin(sc, home.Clip, new PointF(r.Left + r.Width / 2f, r.Bottom + Px(3)), pill, Color.White, Ink, LabelAnchor.Below, Px(11), false);
        // The caller gets the pill's box rounded outward to whole pixels, for hit testing; nothing
        // is reported when the last item is not a label.
        if (sc.Items[sc.Items.Count - 1] is OverlayScene.LabelItem lb)
        {
            var b = lb.Box();
            onPill(new OverlayRect((int)Math.Floor(b.Left), (int)Math.Floor(b.Top), (int)Math.Ceiling(b.Right), (int)Math.Ceiling(b.Bottom)));
        }
        hidden.Finish(sc, "Same Edit");
        return sc;
    }

    // One proposed value in one cell. A cell tall enough for two lines gets the current text, struck through, above the
    // new one; a lower cell gets the new text alone. On a pane that cuts the cell, only the part the pane shows is drawn.
    static void DrawValues(OverlayScene scene, OverlayKit.PanePart part, SameEditGhost g, Func<float, float> toPx)
    {
        // Drawing goes to the part's pane scene so text is clipped with the pane.
        scene = part.On(scene);
        var r = part.Whole;
        var shown = RectangleF.FromLTRB((float)part.Drawn.L, (float)part.Drawn.T, (float)part.Drawn.R, (float)part.Drawn.B);
        var cut = !part.DAllReal;
        void Put(RectangleF rect, string text, Color colour, float sizePx)
        {
            if (!cut) { scene.Text(rect, text, colour, sizePx, false, false); return; }
            var k = RectangleF.Intersect(rect, shown);
            if (k.Width > 0 && k.Height > 0) scene.CellText(rect, k, text, colour, "Segoe UI", sizePx, false, false, StringAlignment.Near, StringAlignment.Center, false, false, false);
        }
        var px = toPx(9);
        var inset = toPx(3);
        var tw = r.Width - 2 * inset;
        if (tw <= 4) return;                   // too narrow for any text
        // Two lines need at least 26 units of height; at 96 DPI a 20-pixel cell shows only the new
        // text, at 10 rather than 9.
        var half = r.Height >= toPx(26);
        var h = half ? r.Height / 2f : r.Height;
        if (half)
        {
            Put(new RectangleF(r.Left + inset, r.Top, tw, h), g.Old, OldInk, px);
            var taken = Math.Min(OverlayScene.Measure(g.Old, px, false, false).Width, tw);
            // The strike line is one unit thick through the old line's middle, as long as the
            // measured text, capped at the width.
            if (taken > 1) { var k = RectangleF.Intersect(new RectangleF(r.Left + inset, r.Top + h / 2f, taken, Math.Max(1, toPx(1))), shown); if (k.Width > 0 && k.Height > 0) scene.Rect(k, null, 0, OldInk, 0, false); }
        }
        Put(new RectangleF(r.Left + inset, r.Top + (half ? h : 0f), tw, h), g.New, NewInk, half ? px : toPx(10));
    }
}
