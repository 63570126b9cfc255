using System;

namespace Lanvino
{
    /// <summary>Picks where the card goes and which edge it points from. Side order is right, left, below, above; Flipped marks a position
    /// that had to be clamped into the clip.</summary>
    internal static class HoverCardPlacement
    {
        internal static (float X, float Y, CardSide Side, bool Flipped) Place(OverlayRect cell, float w, float h, OverlayRect clip)
        {
            // These clamp a coordinate so the whole card stays inside the clip. The lower bound
            // wins when the card is larger than the clip.
            float Y(float v) => Math.Max(clip.T, Math.Min(v, clip.B - h));
            float X(float v) => Math.Max(clip.L, Math.Min(v, clip.R - w));
            (float, float, CardSide, bool) Out(float cx, float cy, float ux, float uy, CardSide s)
                => (cx, cy, s, cx != ux || cy != uy);

            float rightRoom = clip.R - cell.R, leftRoom = cell.L - clip.L, belowRoom = clip.B - cell.B, aboveRoom = cell.T - clip.T;
            bool fits = h <= clip.Height;
            // A side placement needs both the horizontal room and the whole clip height. Its top
            // is then clamped to the clip.
            if (w <= rightRoom && fits) return Out(cell.R, Y(cell.T), cell.R, cell.T, CardSide.Right);
            if (w <= leftRoom && fits) return Out(cell.L - w, Y(cell.T), cell.L - w, cell.T, CardSide.Left);
            // Below and above only check height. The X is clamped, so a wide card can shift
            // sideways and report Flipped.
            if (h <= belowRoom) return Out(X(cell.L), cell.B, cell.L, cell.B, CardSide.Below);
            if (h <= aboveRoom) return Out(X(cell.L), cell.T - h, cell.L, cell.T - h, CardSide.Above);
            // No side fits: beside the cell on the roomier side, clamped.
            if (rightRoom >= leftRoom) return Out(Math.Max(clip.L, Math.Min(cell.R, clip.R - w)), Y(cell.T), cell.R, cell.T, CardSide.Right);
            return Out(Math.Max(clip.L, cell.L - w), Y(cell.T), cell.L - w, cell.T, CardSide.Left);
        }

        /// <summary>The card's pinned position when its cell lies past an edge of the box: against the crossed edge (dRow/dCol give which),
        /// centred on the edge point along an uncrossed axis, and kept inside the box.</summary>
        internal static (float X, float Y, CardSide Side) PinToEdge(float edgeX, float edgeY, int dRow, int dCol,
                                                                    float w, float h, OverlayRect box)
        {
            // The card is set against whichever box edge the cell lies past. On an axis that isn't
            // crossed, it is centred on the edge point.
            float x = dCol < 0 ? box.L : dCol > 0 ? box.R - w : edgeX - w / 2f;
            float y = dRow < 0 ? box.T : dRow > 0 ? box.B - h : edgeY - h / 2f;
            x = Math.Max(box.L, Math.Min(x, box.R - w));
            y = Math.Max(box.T, Math.Min(y, box.B - h));
            // At a corner, where both dRow and dCol are set, the row direction decides the side.
            CardSide side = dRow < 0 ? CardSide.Above : dRow > 0 ? CardSide.Below : dCol < 0 ? CardSide.Left : CardSide.Right;
            return (x, y, side);
        }

        /// <summary>The pin's box: the visible area, its left/top edge moved to the edge point when the cell lies past that edge;
        /// empty when nothing is left.</summary>
        internal static OverlayRect PinBox(OverlayRect area, float edgeX, float edgeY, int dRow, int dCol)
        {
            // The edge point is floored to a whole pixel, and the box only ever shrinks from the
            // left or top.
            int boxL = dCol < 0 ? Math.Max(area.L, (int)Math.Floor(edgeX)) : area.L;
            int boxT = dRow < 0 ? Math.Max(area.T, (int)Math.Floor(edgeY)) : area.T;
            // The default rectangle stands for "no room left"; no box is made when there is no
            // width or height.
            if (boxL >= area.R || boxT >= area.B) return default;
            return new OverlayRect(boxL, boxT, area.R, area.B);
        }

        /// <summary>The room beside the cell: the wider side if it is at least 200, else the clip's whole width.</summary>
        internal static float RoomFor(OverlayRect cell, OverlayRect clip)
        {
            float side = Math.Max(clip.R - cell.R, cell.L - clip.L);
            // For example, with 150 on the right and 120 on the left, the whole clip width is
            // offered, and the card is then placed above or below.
            return side >= 200f ? side : clip.Width;
        }
    }
}
