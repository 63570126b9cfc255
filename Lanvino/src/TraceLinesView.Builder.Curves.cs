// Draws what a TraceLines answer found: a line from the cell to everything it ties with, and a
// corner pill naming everything no line reaches.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Lanvino
{
    internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
    {
        private sealed partial class Builder
        {
            private void AddCurve(RectangleF otherCell, bool isRange, Color colour, Tag tag,
                FlowDir dir, string what, OverlayRect? shownBox = null)
            {
                // A named range draws its edges in brackets - but the edge has to be where the settled
                // end is. With nothing settled, or settled somewhere the edge cannot come out of, the
                // single edge a line has stays in force, so those states are untouched.
                bool bracketed = isRange && shownBox.HasValue && BracketOn;

                PaneGeom targetPane = PaneAt(shownBox != null
                    ? new PointF(shownBox.Value.CX, shownBox.Value.CY)
                    : Mid(otherCell));

                // Which panel the untruncated ends settle in, and the whole path checked against it.
                // Beyond the view it cannot be drawn at all; beyond the panel it is drawn over the rows
                // of a panel it is not visiting. Either gets it cut clean at the pane's edge and the
                // rest recorded - never a line past the card, never a card hidden under one.
                PointF? selShift = TargetShown ? new PointF() : SplitShift(targetPane, _s.Row, _s.Col);
                // With no shift that places the selection for this pane, the line has no shown end
                // to start from. It is counted as unplaced and nothing is added to the scene.
                if (selShift == null) { _selUnplaced++; return; }
                // Join reads _settledShift when there is no settled card, so it must be set before
                // PlannedLine and Join run.
                _settledShift = selShift.Value;
                PlannedLine(dir, out bool unroutable);
                if (unroutable)
                {
                    // A replay that cannot resolve this flow's plotted cell to a built anchor has no
                    // route. A zero offset would draw a straight route to no target - a line that ends
                    // at the cell's centre and claims a tie to a cell not drawn anywhere. Count it like
                    // the other can't-draw-as-claimed cases, so no invented link reads as a result.
                    _settledShift = new PointF();
                    _noRoute++;
                    return;
                }
                // `attachPane` asks Join for the bracket marker only when the range is bracketed
                // and has a shown box. Every other case keeps the ordinary single attach point.
                Curve attached = Join(otherCell, isRange, dir, 0f, attachPane: bracketed);
                // The shift above positions only this line's shown end.
                _settledShift = new PointF();
                attached.Colour = colour;
                attached.Tag = tag;
                attached.Flow = dir;
                attached.What = what;

                // Only precedents carry an order and slot. Dependents get order 0 and slot -1, and
                // PairMark labels them from that.
                attached.Order = dir == FlowDir.In ? _order : 0;
                attached.Slot = dir == FlowDir.In ? _slot : -1;
                attached.OrderText = PairMark(attached.Order);

                attached.Dotted = _dotted && dir == FlowDir.In;

                // An empty shift means the selection sits in its own pane. Otherwise the shown end
                // was moved into the target's pane.
                PaneGeom shownPane = selShift.Value.IsEmpty ? PaneOfCellGeom(_s.Row, _s.Col) : targetPane;

                // Ends that settle in different panes give an elastic line whose span can change
                // between the two panes.
                if (targetPane != null && shownPane != null && !ReferenceEquals(targetPane, shownPane))
                    attached.Elastic = true;

                // ClipBracket has to run before the path is split, because the split keeps the
                // bracket fields set here.
                ClipBracket(attached, targetPane);
                if (TargetShown && !isRange)
                {
                    KeepInPane(attached);
                    NoteBehind(attached, attached.Path, targetPane, shownPane);
                    _scene.Curves.Add(attached);
                }
                else
                {
                    TraceLinePath whole = attached.Path;
                    NoteBehind(attached, whole, targetPane, shownPane);
                    var panes = LinePanes(whole, targetPane, shownPane, true);
                    var runs = whole.Inside(panes.Select(Allowed).ToList());
                    // For a precedent the shown end is at path fraction 1, because the path runs
                    // from the range into the shown cell. For a dependent it is at 0. `far` is
                    // always the other end.
                    double pre = dir == FlowDir.In ? 1 : 0;
                    double far = 1 - pre;
                    // While something is selected the selection keeps its real rows; nothing selected
                    // keeps the far end.
                    (double a, double b)? stay = TargetShown
                        ? (Holding(runs, pre) ?? Holding(runs, far))
                        : (Holding(runs, far) ?? Holding(runs, pre));
                    (double a, double b)? seg = stay ?? Longest(runs);
                    // No run of the path lies inside any allowed pane, so nothing is drawn. The
                    // line still counts toward the unseen precedents or dependents by its flow.
                    if (seg == null)
                    {
                        if (dir == FlowDir.In) _unseenPrec++; else _unseenDep++;
                    }
                    else if (TargetShown && seg.Value.a <= 1e-6 && seg.Value.b >= 1 - 1e-6)
                    {
                        KeepInPane(attached); // whole inside the end pane.
                        _scene.Curves.Add(attached);
                    }
                    else
                    {
                        // Only the chosen run is drawn. CutA and CutB record which ends were cut,
                        // so StopShort leaves those ends at the pane edge and does not pull them
                        // back from a card.
                        attached.Path = whole.Sub(seg.Value.a, seg.Value.b);
                        attached.CutA = seg.Value.a > 1e-6;
                        attached.CutB = seg.Value.b < 1 - 1e-6;
                        // Sub changes the path, so whatever Retune derives from it is redone
                        // before the pane marks are placed.
                        Retune(attached);
                        MarkLeftItsPanes(attached, panes);
                        _scene.Curves.Add(attached);
                    }
                }
            }

            private static RectangleF ToF(OverlayRect r) => RectangleF.FromLTRB((float)r.L, (float)r.T, (float)r.R, (float)r.B);
            private static PointF Mid(RectangleF r) => new PointF(r.Left + r.Width / 2, r.Top + r.Height / 2);

            private static RectangleF CellAround(OverlayRect rect, PointF at)
            {
                float hx = Math.Max(at.X - rect.L, rect.R - at.X);
                float hy = Math.Max(at.Y - rect.T, rect.B - at.Y);
                return RectangleF.FromLTRB(at.X - hx, at.Y - hy, at.X + hx, at.Y + hy);
            }

            private Curve Join(RectangleF other, bool isRange, FlowDir dir, float bulge, bool attachPane = false)
            {
                _dirNow = dir;

                // The shown end is where the settled cell card is - where a click put it - and the
                // range's the other way round from that, so the arrow goes in toward it.
                PointF shown = SettledRect != null ? Mid(SettledRect.Value) : new PointF(_scene.Target.X + _settledShift.X, _scene.Target.Y + _settledShift.Y);
                PointF a = shown;
                PointF b;
                // For a bracket the shown-end attach side is settled first so the far range only has to
                // find room on whatever side that leaves open - the cell end keeps its own side, the
                // way it does for a single-cell line.
                Side endSide;
                b = attachPane ? BracketAt(other, a, out endSide, dir, _end) : Attach(other, isRange, a, out endSide);
                Side shownSide = Side.None;
                // With a settled card, the shown end moves to the card's edge toward b. Otherwise
                // it stays at the shifted target centre and its side stays None.
                PointF a2 = SettledRect == null ? a : SettledEnd(SettledRect.Value, b, dir, out shownSide);

                bool treeBracket = attachPane && dir == FlowDir.In && _scene.Style.Route == TlRoute.Tree;
                if (treeBracket && SettledRect != null)
                {
                    var hub = SettledRect.Value;
                    // The bracketed marker stays on the edge it was placed on. Choosing a nearby hub
                    // side after the fact can reverse the route and leave a following spread to clamp
                    // the line back across that same marker.
                    (a2, shownSide) = MarkerLanding(hub, b);
                }

                // A precedent's line runs from it into the shown cell; a dependent's runs out of the
                // shown cell.
                var (start, end, sa, sb) = dir == FlowDir.In ? (b, a2, endSide, shownSide) : (a2, b, shownSide, endSide);
                float rad = PlannedBow(dir);
                var planned = PlannedLine(dir, out _);
                // A planned route can leave from a different side than the one Attach picked. The
                // marker and bracket follow the planned side.
                if (planned != null && attachPane)
                    endSide = SideOf(planned);
                var curve = NewCurve(planned != null ? PathOf(planned, dir)
                    : treeBracket ? MarkerPath(start, end)
                    : Route(start, end, sa, sb, bulge + rad, dir != FlowDir.In));
                // Dependents get a mark only when there is a planned route. Plain dependent lines
                // carry none.
                if (dir == FlowDir.In || planned != null)
                    curve.MarkAt = MarkFor(other, attachPane, endSide, planned);
                curve.Bulge = bulge + rad;
                if (dir == FlowDir.In) { curve.RectA = other; curve.RectB = SettledRect; }
                else { curve.RectA = SettledRect; curve.RectB = other; }
                // Only precedent brackets record BracketOf. ClipBracket returns at once for
                // anything whose side is None.
                if (attachPane && dir == FlowDir.In)
                {
                    curve.BracketOf = ToRect(other);
                    curve.BracketSide = endSide;
                }
                return curve;
            }

            private bool BracketOn => _scene.Style.RangeEnd == TlRangeEnd.Bracket;

            /// The marker of a bracket's line. For a precedent it stands just above the far range -
            /// below it where the shown cell lies underneath or the range starts in the first row. For
            /// a dependent it stands just off the side that faces the shown cell.
            private PointF BracketAt(RectangleF whole, PointF toward, out Side side, FlowDir dir,
                (int R1, int C1, int R2, int C2)? ext)
            {
                if (dir != FlowDir.In)
                {
                    side = _scene.Style.Route == TlRoute.Tree ? TreeSide(whole, toward) : Facing(whole, toward, false);
                    return Outside(SidePoint(whole, side, 0.5f), side, 4f * _ui);
                }
                float reach = 4f * _ui;
                float mx = Mid(whole).X;
                // A range that spans columns puts its marker over the middle of its shown end.
                if (ext.HasValue && ext.Value.C2 > ext.Value.C1 &&
                    EndWhole(ext.Value, true) is { Width: > 0 } endWhole)
                    mx = Mid(endWhole).X;
                // The shown cell lies directly below the range, within its columns. The marker
                // goes under the range at the cell's own x, so the line drops straight down.
                if (toward.Y > whole.Bottom && toward.X >= whole.Left && toward.X <= whole.Right)
                {
                    side = Side.Bottom;
                    return new PointF(toward.X, whole.Bottom + reach);
                }
                // A range starting in row 1 has no room above its top edge, so the marker goes
                // below it.
                if (ext.HasValue && ext.Value.R1 == 1)
                {
                    side = Side.Bottom;
                    return new PointF(mx, whole.Bottom + reach);
                }
                side = Side.Top;
                return new PointF(mx, whole.Top - reach);
            }

            /// A tree's marker can land anywhere along its hub. If it pokes above or below the
            /// rectangle, lead out to that vertical face; otherwise keep the side nearer its actual
            /// horizontal position.
            private static (PointF Attach, Side Side) MarkerLanding(
                RectangleF hub, PointF marker) =>
                marker.X >= hub.Left && marker.X <= hub.Right
                    ? (marker.Y < hub.Top
                        ? (new PointF(marker.X, hub.Top), Side.Top)
                        : (new PointF(marker.X, hub.Bottom), Side.Bottom))
                    : marker.Y < hub.Top ? (SidePoint(hub, Side.Top, .25f), Side.Top)
                    : marker.Y > hub.Bottom ? (SidePoint(hub, Side.Bottom, .25f), Side.Bottom)
                    : marker.X < hub.Left
                        ? (new PointF(hub.Left, marker.Y), Side.Left)
                        : (new PointF(hub.Right, marker.Y), Side.Right);

            /// A marker-ended line: straight where its ends are aligned, otherwise one corner.
            private TraceLinePath MarkerPath(PointF a, PointF b)
            {
                // Ends within half a pixel on either axis are treated as aligned. This avoids a
                // corner of near-zero length.
                if (Math.Abs(a.X - b.X) < 0.5f || Math.Abs(a.Y - b.Y) < 0.5f)
                    return TraceLinePath.Polyline([a, b], 0f);
                // The corner runs horizontally first, at a's y, and then vertically into b.
                return TraceLinePath.Polyline([a, new(b.X, a.Y), b], _scene.Style.CornerRadius * _ui);
            }

            /// A bracket that does not fit its pane is dropped, so the line draws plain; one that
            /// fits is clipped to the pane. The whole bracket is kept beside it.
            private void ClipBracket(Curve c, PaneGeom pane)
            {
                if (c.BracketSide == Side.None) return;
                c.BracketFull = c.BracketOf;
                c.BracketFullSide = c.BracketSide;
                c.BracketPane = pane;
                // A bracket is dropped when its open edge plus reach crosses the allowed area, or
                // when the edge lies wholly outside it. The full bracket stays in BracketFull
                // either way.
                if (!BracketFits(c.BracketOf, c.BracketSide, Allowed(pane), out var clipped))
                {
                    c.BracketSide = Side.None;
                    c.BracketOf = default;
                    return;
                }
                c.BracketOf = clipped;
            }

            private bool BracketFits(OverlayRect w, Side side, OverlayRect a, out OverlayRect r)
            {
                // The bracket's open edge and its reach must stay inside the allowed area.
                int reach = (int)Math.Ceiling(4f * _ui);
                bool off = side switch
                {
                    Side.Left => w.L - reach < a.L || w.L > a.R,
                    Side.Right => w.R + reach > a.R || w.R < a.L,
                    Side.Top => w.T - reach < a.T || w.T > a.B,
                    _ => w.B + reach > a.B || w.B < a.T,
                };
                r = w.Intersect(a);
                return !off && !r.IsEmpty;
            }

            private static PointF Outside(PointF p, Side side, float d) => side switch
            {
                Side.Left => new PointF(p.X - d, p.Y),
                Side.Right => new PointF(p.X + d, p.Y),
                Side.Top => new PointF(p.X, p.Y - d),
                Side.Bottom => new PointF(p.X, p.Y + d),
                _ => p,
            };

            /// Which side of `r` faces as seen from `toward`. The shape case picks by angle - the
            /// marker faces the cell along the straight line between them - and a cell's own reach
            /// picks by the relative offset, so its longer axis is just as much a face as its
            /// shorter one.
            private static Side Facing(RectangleF r, PointF toward, bool angular)
            {
                var c = Mid(r);
                float dx = toward.X - c.X, dy = toward.Y - c.Y;
                // Half-sizes are floored at 0.5 so a zero-width or zero-height rectangle cannot
                // divide by zero.
                float hw = Math.Max(0.5f, r.Width / 2), hh = Math.Max(0.5f, r.Height / 2);
                // Dividing by the half-size compares offsets in proportion to the shape. A point
                // 30 right and 10 down of a 100×10 cell gives 30/50=0.6 against 10/5=2, so the
                // result is Bottom.
                bool horizontal = angular ? Math.Abs(dx) >= Math.Abs(dy)
                                          : Math.Abs(dx) / hw >= Math.Abs(dy) / hh;
                return horizontal
                    ? (dx >= 0 ? Side.Right : Side.Left)
                    : (dy >= 0 ? Side.Bottom : Side.Top);
            }

            private static PointF SidePoint(RectangleF r, Side side, float f) => side switch
            {
                Side.Left => new PointF(r.Left, r.Top + r.Height * f),
                Side.Right => new PointF(r.Right, r.Top + r.Height * f),
                Side.Top => new PointF(r.Left + r.Width * f, r.Top),
                _ => new PointF(r.Left + r.Width * f, r.Bottom),
            };

            /// Where a line meets a cell, by the style: the middle of the side facing `toward`, the
            /// border point on the way to it, or the centre. A tree leg takes its tree side.
            private PointF Attach(RectangleF r, bool isRange, PointF toward, out Side side)
            {
                var style = _scene.Style;
                side = Facing(r, toward, style.Angular);
                if (style.Route == TlRoute.Tree)
                {
                    side = TreeSide(r, toward);
                    return SidePoint(r, side, 0.5f);
                }
                switch (style.Attach)
                {
                    case TlAttach.Centre:
                        side = Side.None;
                        // A range has no single centre worth aiming at, so the line lands on its
                        // nearest point to `toward` instead.
                        return isRange ? NearestF(r, toward) : Mid(r);
                    case TlAttach.Border:
                        {
                            var c = Mid(r);
                            float dx = toward.X - c.X, dy = toward.Y - c.Y;
                            // When `toward` sits on the centre there is no direction, so the
                            // centre itself is returned.
                            if (Math.Abs(dx) < 0.001f && Math.Abs(dy) < 0.001f) return c;
                            // t is the smaller scale that reaches a vertical or horizontal border.
                            // For example, a 40×20 cell with dx=40, dy=5 gives min(0.5, 2)=0.5,
                            // which lands on the right edge.
                            float t = Math.Min(Math.Abs(dx) > 0.001f ? r.Width / 2 / Math.Abs(dx) : float.MaxValue,
                                               Math.Abs(dy) > 0.001f ? r.Height / 2 / Math.Abs(dy) : float.MaxValue);
                            return new PointF(c.X + dx * t, c.Y + dy * t);
                        }
                    default:
                        return SidePoint(r, side, 0.5f);
                }
            }

            /// The path between two ends, shaped by the style's route.
            private TraceLinePath Route(PointF a, PointF b, Side sa, Side sb, float bulge, bool dependent = false)
            {
                var style = _scene.Style;
                float radius = style.CornerRadius * _ui;
                float dx = b.X - a.X, dy = b.Y - a.Y;
                float adx = Math.Abs(dx), ady = Math.Abs(dy);
                // Whether the line leaves across, to the left or right, rather than up or down.
                bool across = sa == Side.Left || sa == Side.Right
                    || sa == Side.None && (sb == Side.Left || sb == Side.Right || sb == Side.None && adx >= ady);
                switch (style.Route)
                {
                    case TlRoute.Tree when sa == Side.Left && sb == Side.Left:
                        {
                            if (ady < 0.5f) return TraceLinePath.Polyline([a, b], 0f);
                            // A NaN trunk means none is shared yet. The leg then runs TrunkGap
                            // left of the leftmost end.
                            float x = float.IsNaN(_trunk) ? Math.Min(a.X, b.X) - TrunkGap * _ui : _trunk;
                            return TraceLinePath.Polyline([a, new(x, a.Y), new(x, b.Y), b], radius);
                        }
                    case TlRoute.Tree when sa == Side.Right && sb == Side.Right:
                        {
                            if (ady < 0.5f) return TraceLinePath.Polyline([a, b], 0f);
                            float x = float.IsNaN(_trunkRight) ? Math.Max(a.X, b.X) + TrunkGap * _ui : _trunkRight;
                            return TraceLinePath.Polyline([a, new(x, a.Y), new(x, b.Y), b], radius);
                        }
                    case TlRoute.Tree when (sa == Side.Top || sa == Side.Bottom) && (sb == Side.Top || sb == Side.Bottom):
                        {
                            float gap = (dependent ? 9f : 6f) * _ui;
                            // Matching sides share a rail level just beyond the nearer end.
                            // Opposite sides take the rail from the dependent's far end or the
                            // precedent's own end.
                            float y = sa == sb
                                ? (sa == Side.Bottom ? Math.Min(a.Y, b.Y) + gap : Math.Max(a.Y, b.Y) - gap)
                                : dependent ? RailBy(b, sb, gap) : RailBy(a, sa, gap);
                            return TraceLinePath.Polyline([a, new(a.X, y), new(b.X, y), b], radius);
                        }
                    case TlRoute.Straight:
                        return TraceLinePath.Polyline([a, b], 0f);
                    case TlRoute.Tree:
                    case TlRoute.Elbow:
                        {
                            float mx = (a.X + b.X) / 2, my = (a.Y + b.Y) / 2;
                            return across
                                ? TraceLinePath.Polyline([a, new(mx, a.Y), new(mx, b.Y), b], radius)
                                : TraceLinePath.Polyline([a, new(a.X, my), new(b.X, my), b], radius);
                        }
                    case TlRoute.Metro:
                        {
                            // A zero delta counts as positive, so the diagonal still has a
                            // direction.
                            float sx = Math.Sign(dx) == 0 ? 1 : Math.Sign(dx);
                            float sy = Math.Sign(dy) == 0 ? 1 : Math.Sign(dy);
                            if (across && adx >= ady)
                            {
                                // The straight run is split evenly around a 45° diagonal of length
                                // ady. For example, adx=100 and ady=20 give runs of 40, a diagonal
                                // of 20 and a run of 40.
                                float run = (adx - ady) / 2;
                                return TraceLinePath.Polyline([a, new(a.X + sx * run, a.Y), new(a.X + sx * (run + ady), b.Y), b], radius);
                            }
                            if (!across && ady >= adx)
                            {
                                float run = (ady - adx) / 2;
                                return TraceLinePath.Polyline([a, new(a.X, a.Y + sy * run), new(b.X, a.Y + sy * (run + adx)), b], radius);
                            }
                            // Here the dominant axis is the other one, so the diagonal takes half
                            // the span at each end with a straight middle.
                            if (across)
                            {
                                float half = adx / 2;
                                return TraceLinePath.Polyline([a, new(a.X + sx * half, a.Y + sy * half), new(a.X + sx * half, b.Y - sy * half), b], radius);
                            }
                            float step = ady / 2;
                            return TraceLinePath.Polyline([a, new(a.X + sx * step, a.Y + sy * step), new(b.X - sx * step, a.Y + sy * step), b], radius);
                        }
                    default:
                        return TraceLinePath.One(ArcBetween(a, b, _ui, bulge));
                }
            }

            // The side a tree leg leaves `r` from, toward `toward`. Only meaningful in the tree
            // route - elsewhere the attach ignores the side.
            private Side TreeSide(RectangleF r, PointF toward)
            {
                float reach = 4f * _ui + 0.5f; // a little stub's length, reaching a row above or below
                // Level with the hub: a precedent leaves from above unless the selection starts in the
                // first row; a dependent leaves from below.
                bool levelWithHub = Math.Abs(toward.Y - Mid(r).Y) < .5f;
                bool forward = _dirNow == FlowDir.In;
                // Level with the hub, a precedent leaves from below only when the selection starts
                // in row 1. That row has no room above.
                if (levelWithHub && (!forward || _selExt.R1 <= 1))
                    return Side.Bottom;
                if (levelWithHub)
                    return Side.Top;
                if (toward.Y >= r.Bottom - .5f && toward.Y <= r.Bottom + reach)
                    return Side.Bottom;                                         // the row below
                if (toward.Y <= r.Top + .5f && toward.Y >= r.Top - reach)
                    return Side.Top;                                            // and the row above, symmetrically
                // On a rail's own row, or just off a rail's edge: leave on the side `toward` lies.
                if (_rails.Any(x => Math.Abs(x.Top - r.Top) < RailRowTol && Math.Abs(x.Bottom - r.Bottom) < RailRowTol)
                    || _rails.Any(x => toward.Y >= x.Bottom - .5f && toward.Y <= x.Bottom + reach
                                    || toward.Y <= x.Top + .5f && toward.Y >= x.Top - reach))
                    return toward.Y > Mid(r).Y ? Side.Bottom : Side.Top;
                // Otherwise precedents leave left and dependents leave right, toward their own
                // trunks.
                return forward ? Side.Left : Side.Right;
            }

            /// A leg's level, `gap` beyond `end` on `side` - or beyond a rail's edge when `end`
            /// sits on one.
            private float RailBy(PointF end, Side side, float gap)
            {
                // The rail the endpoint sits on is the one other endpoints share a level with:
                // another leg having already claimed that row means landing on it would crowd
                // the rail.
                float rowTol = 4f * _ui + 0.5f; // a little stub's length, as in TreeSide
                foreach (var g in _rails)
                {
                    float edge = side == Side.Bottom ? g.Bottom : g.Top;
                    // The end counts as on this rail only within about a stub's length of its
                    // edge. The first matching rail wins.
                    if (Math.Abs(end.Y - edge) > rowTol) continue;
                    return side == Side.Bottom ? edge + gap : edge - gap;
                }
                return side == Side.Bottom ? end.Y + gap : end.Y - gap;
            }

            private Curve NewCurve(TraceLinePath path)
            {
                var line = new Curve { Path = path, Full = path };
                Retune(line);
                return line;
            }

            /// Once every line is settled, pulls each uncut end back from its card by a small guard.
            /// Lines too short to spare it are left whole.
            private void StopShort()
            {
                if (!_scene.Style.StopShort) return;
                float guard = 3f * _ui;
                foreach (var c in _scene.Curves.Concat(_scene.Behind.Values.SelectMany(b => b.Curves)))
                {
                    // The guard is taken from both ends, so a line of four guards or less would
                    // lose too much and is skipped.
                    if (c.Length <= 4f * guard) continue;
                    double a = c.CutA ? 0 : c.Path.AtLength(guard);
                    double b = c.CutB ? 1 : c.Path.AtLength(c.Length - guard);
                    // Skips a degenerate sub-range when the two trimmed positions meet.
                    if (b - a < 1e-6) continue;
                    c.Path = c.Path.Sub(a, b);
                    Retune(c);
                }
            }

            private void UnreadStubs(IReadOnlyList<ContribUnread> unread, IReadOnlyList<Node> nodes)
            {
                // A node may stand for several unread details: it gets one stub, with its own reason
                // where it has one. Details no node stands for get a stub each.
                var shown = new HashSet<Node>();
                foreach (var u in unread)
                {
                    // A node matches on its token when the detail has one, and otherwise on exact
                    // text. Only opaque nodes are candidates.
                    var n = nodes.FirstOrDefault(x => x.Opaque != null &&
                        ((u.Token.Length > 0 && x.Tokens.Contains(u.Token)) ||
                         string.Equals(x.Text, u.Text, StringComparison.Ordinal)));
                    if (n == null)
                    {
                        OpaqueStub(u.Text, u.Why);
                    }
                    else if (shown.Add(n))
                    {
                        OpaqueStub(n.Text, n.Opaque ?? u.Why);
                    }
                }
            }

            private void OpaqueStub(string text, string reason)
            {
                // Every unreadable detail is counted, even when no stub is drawn. Without a shown
                // target, or after four stubs, only the count grows.
                _opaque++;
                if (!TargetShown || _stubIndex >= 4) return;
                // Stubs fan out at 40° steps from -150°, which on screen with y downward is up and
                // to the left. The four angles are -150, -110, -70 and -30.
                double ang = (-150 + 40 * _stubIndex++) * Math.PI / 180;
                var t = _scene.Target;
                var dir = new PointF((float)Math.Cos(ang), (float)Math.Sin(ang));
                var end = new PointF(t.X + dir.X * 40f * _ui, t.Y + dir.Y * 40f * _ui);
                string label = Trim(text, 28) + ": " + Trim(reason, 48);
                _scene.Stubs.Add(new Stub { From = t, Toward = end, Reason = label });

                // A "?" sign at the stub's end, with the reason to its outer side so it reads without
                // hovering. Its box joins the layout's obstacles, so marks and walls keep clear.
                var sign = new PointF(t.X + dir.X * StubLength * _ui, t.Y + dir.Y * StubLength * _ui);
                var glyph = new OverlayScene.LabelItem { At = sign, Text = "?", Size = 11f * _ui, Anchor = LabelAnchor.Centre }.Box();
                _obstacles.Add(glyph);
                // The label goes on the outer side of the sign, so it never sits across its own
                // stub.
                bool left = dir.X < 0;
                var lab = FitLabel(new PointF(left ? glyph.Left : glyph.Right, sign.Y),
                    left ? LabelAnchor.Left : LabelAnchor.Right, label, Color.FromArgb(45, 45, 45), 9.9f);
                lab.Attach = new PointF(left ? glyph.Left : glyph.Right, sign.Y);
                _stubLabels.Add(lab);
            }

            // Named in the panel. Hidden references are not counted as away but still take a pill;
            // past four pills a reference is only counted.
            private void Away(string text, bool hidden = false, PeekRef peek = null, bool dependent = false,
                string reveal = null)
            {
                // Hidden references still take a pill slot but are kept out of the away count.
                if (!hidden) _away++;
                if (peek != null)
                    peek.Colour = PeekColour(peek, dependent);
                // Four pills at most. Overflow is tallied separately for hidden and counted
                // references.
                if (_badges.Count >= 4)
                {
                    if (hidden) _hiddenMore++;
                    else _badgeMore++;
                }
                else
                {
                    // A reference in this book carries the token its slot was given, so the panel can
                    // name it the way the formula does.
                    string token = peek is { Book: null } tp && _refSlots.RefTokens.TryGetValue(
                        RefSlots.RefKey(tp.Sheet, tp.Row, tp.Col), out var hit) ? hit.Text : null;
                    _badges.Add((text, peek, token, reveal));
                }
            }

            // The colour the sheet and the panel share for this reference: the flow's fixed colour
            // for the directional modes, and the reference's own slot otherwise - outside the grey,
            // which is the colour dependents carry everywhere. A reference with no slot of its own
            // is navy.
            private Color PeekColour(PeekRef p, bool dependent)
            {
                switch (_scene.Style.Colour)
                {
                    case TlColour.Direction: return dependent ? Dependent : DirectionIn;
                    case TlColour.Book:
                    case TlColour.BookOpen: return Navy;
                    default:
                        if (dependent) return Dependent;
                        int slot = _refSlots.Containing(p.Book, p.Sheet, p.Row, p.Col);
                        return slot >= 0 ? RefPalette.Slot(slot) : Navy;
                }
            }

            /// <summary>A head is its own cell; a range head is pointed at its first cell, since that
            /// is where its line lands and where the panel's click sends the selection.</summary>
            private static PeekRef PeekOf(Node n)
            {
                string sheet = n.Sheet;
                // A reference with no sheet, or a non-positive row or column, has no cell to point
                // at and gets no peek.
                return sheet == null || sheet.Length == 0 || n.R1 <= 0 || n.C1 <= 0
                    ? null
                    : new PeekRef(n.Book == null ? null : n.BookName, sheet, n.R1, n.C1);
            }
        }
    }
}
