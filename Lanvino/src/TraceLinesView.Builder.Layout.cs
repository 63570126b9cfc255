using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lanvino;

internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff {
	private sealed partial class Builder {
		// The ends, both flows: precedents in, dependents out; ranges too large for the spread only widen the
		// trunk columns and the count.
		private List<(FlowDir, (int R1, int C1, int R2, int C2) E, bool Bracket)> TraceEnds(out SortedSet<int> cols, out SortedSet<int> rightCols, out long count) {
			List<(FlowDir, (int, int, int, int), bool)> ends = new();
			// Both sets start with the selection's own columns, so the trunk can always fall back
			// to the hub.
			SortedSet<int> left = new() { _selExt.C1 }, right = new() { _selExt.C2 };
			long n = 0;
			bool Add(FlowDir dir, (int R1, int C1, int R2, int C2) e, bool bracket) {
				ends.Add((dir, e, bracket));
				n++;
				// Add always returns false; callers never use the result.
				return false;
			}
			if (_precRefused == null) {
				IReadOnlyList<FocusHighlight.Ref> plain = _anyRange ? _s.Contributes.Refs : null;
				if (plain != null) {	// direct ranges the cell points at
					List<TraceLinesView.Node> marked = MarkedRanges(_precNodes, ContributingCells.AnswerOf(_s.Contributes));
					foreach (TraceLinesView.Node cm in marked) Add(FlowDir.In, (cm.R1, cm.C1, cm.R2, cm.C2), bracket: true);
					foreach (FocusHighlight.Ref fr in plain) {
						if (SameSheet(fr.Sheet) && fr.Rect is { } rct) {
							// Ranges already drawn as marked brackets are not traced again cell by
							// cell.
							if (InRange(marked, rct)) continue;
							// Cell count in long, so a whole-sheet range cannot overflow; a 3-row
							// by 4-column range gives 12.
							long i = (long)(rct.R2 - rct.R1 + 1) * (rct.C2 - rct.C1 + 1);
							// The one over SpreadMax still lets a range be split into single
							// cells; past that the range is only counted, its column widens the
							// trunk and the lines fall back to the trunk.
							if (n + i > SpreadMax + 1) {
								n += i;
								left.Add(rct.C1);
								_linesIn = true;
								continue;
							}
							for (int y = rct.R1; y <= rct.R2; y++) for (int x = rct.C1; x <= rct.C2; x++)
								Add(FlowDir.In, (y, x, y, x), bracket: false);
						}
					}
					foreach (ContribRef u in ContributingCells.AnswerOf(_s.Contributes)?.Refs ?? Array.Empty<ContribRef>()) {	// a formula's tests' and conditions' own cells
						if ((u.Use is "decides" or "not_taken") && SameSheet(u.Sheet) && u.Rect is { } rct) {
							if (u.Use == "decides" && !_show.Conditions) continue;
							// A not-taken branch is left out when conditions are hidden and a
							// marked range of the same name already draws it.
							if (u.Use == "not_taken" && !_show.Conditions && _precNodes.Any(n => n.Name == u.Text && n.Ty == "marked_range")) continue;
							long p = (long)(rct.R2 - rct.R1 + 1) * (rct.C2 - rct.C1 + 1);
							// Not-taken ranges are never split into cells; a range of more than
							// one cell is drawn as a bracket.
							if (u.Use == "not_taken") {
								Add(FlowDir.In, rct, bracket: p > 1);
								continue;
							}
							if (n + p > SpreadMax + 1) {
								n += p;
								left.Add(rct.C1);
								_linesIn = true;
								continue;
							}
							for (int y = rct.R1; y <= rct.R2; y++) for (int x = rct.C1; x <= rct.C2; x++)
								Add(FlowDir.In, (y, x, y, x), bracket: false);
						}
					}
				} else foreach (TraceLinesView.Node m in _precNodes)
					if (Admit(m) && !Hidden(m)) Add(FlowDir.In, (m.R1, m.C1, m.R2, m.C2), m.IsRange);
			}
			if (_depRefused == null) foreach (TraceLinesView.Node m in _depNodes)
				if (Admit(m)) Add(FlowDir.Out, (m.R1, m.C1, m.R2, m.C2), m.IsRange);
			cols = left;
			rightCols = right;
			count = n;
			return ends;
		}
		// The trunk sits left of the first of the given columns this screen can place; none - NaN.
		private void PlanTrunk(SortedSet<int> cols) {
			int lost = 0;
			foreach (int c in cols) {
				float? left = SheetLeft(c);
				if (left is not { } l) { lost++; continue; }
				_trunk = l - TrunkGap * _ui;
				if (lost > 0) {
					int at = c;
					OverlayHost.LogRated("tl-trunk-skip|" + _s.Sheet, k => $"Trace Lines: {lost} column(s) left of column {at} could not be placed at {_s.Address} - the tree's trunk sits left of column {c}, so their lines run right to it (#{k})");
				}
				return;
			}
			// NaN marks "no shared trunk"; every line then draws its own.
			_trunk = float.NaN;
			OverlayHost.LogRated("tl-trunk|" + _s.Sheet, k => $"Trace Lines: none of the tree's {cols.Count} trunk column(s) could be placed at {_s.Address} - each line drawn with its own trunk this settle (#{k})");
		}
		private void PlanTrunkRight(SortedSet<int> cols) {
			int lost = 0;
			foreach (int c in cols.Reverse()) {
				// Columns are walked right to left, so the trunk sits right of the rightmost
				// column whose right neighbour can be placed; column 16384 has no right neighbour
				// on a worksheet, so it is always counted as lost.
				if (c < SheetSizes.LastCol && SheetLeft(c + 1) is { } left) {
					_trunkRight = left + TrunkGap * _ui;
					if (lost > 0) {
						int at = c;
						OverlayHost.LogRated("tl-trunk-skip|" + _s.Sheet, k => $"Trace Lines: {lost} column(s) right of column {at} could not be placed at {_s.Address} - the dependents' trunk sits right of column {c} (#{k})");
					}
					return;
				}
				lost++;
			}
			_trunkRight = float.NaN;
			OverlayHost.LogRated("tl-trunk|" + _s.Sheet, k => $"Trace Lines: none of the dependents' {cols.Count} trunk column(s) could be placed at {_s.Address} - each line drawn with its own trunk this settle (#{k})");
		}
		// The row rails: one per row, off the selected cell's row, that holds two or more single-row ends of one flow.
		private void PlanRails(List<(FlowDir, (int R1, int C1, int R2, int C2) E, bool Bracket)> ends, long count) {
			// Counted-only ranges make count exceed the ends list, and then rows cannot be judged
			// from the list alone.
			if (count > ends.Count) {	// ranges' extra lines outcount the ends - no rails, every line takes the trunk
				OverlayHost.LogRated("tl-rails|" + _s.Sheet, k => $"Trace Lines: {count:N0} trace ends at {_s.Address}, over the {SpreadMax} planned - no row rails, every line takes the trunk (#{k})");
				return;
			}
			int unread = 0;	// rails whose place the sheet could not be read for - their lines fall back to the trunks
			foreach (var g in ends.Where(e => e.E.R1 == e.E.R2 && e.E.R1 != _s.Row).GroupBy(e => (e.Item1, e.E.R1))
				.Where(g => g.Count() >= 2)) {
				(int, int, int, int) m = g.First().E;
				// A row with no height, such as a hidden row, gets no rail and is counted as
				// unread.
				if (EndWhole(m) is { } o && o.Height > 0) _rails.Add(o);
				else unread++;
			}
			if (unread > 0) OverlayHost.LogRated("tl-rails-read|" + _s.Sheet, k => $"Trace Lines: {unread} row(s)' place could not be read at {_s.Address} - their lines take the trunk this settle (#{k})");
		}
		// The left edge of a worksheet column on this screen; a column outside the hub's pane is read through the
		// pane left of it, corrected by that pane's framing.
		private float? SheetLeft(int col) {
			if (_panes.Count == 0) return null;
			PaneGeom own = _panes[_panes.Count - 1];
			if (_panes.Count > 1 && !own.HasCol(col)) {
				foreach (PaneGeom lp in _panes) {
					// A pane whose edge array does not hold one more entry than its column count
					// cannot be measured and is passed over.
					if (lp == own || !lp.HasCol(col) || lp.ColEdge.Length != lp.NCols + 1) continue;
					int ec = lp.Col + lp.NCols;
					// Panes are taken in order, and a pane reaching past the hub's first column is
					// not a pane to the hub's left, so the search stops there.
					if (ec > own.Col) break;
					// The column is read through the pane's right edge: the shared edge column's
					// left in the hub's frame, less the pane's own width from col to that edge;
					// for example 400 less (300 - 120) gives 220.
					return SheetLeft(ec) is { } l ? l - (lp.ColEdge[lp.NCols] - lp.ColEdge[col - lp.Col]) : null;
				}
			}
			if (Theo == null)									// frozen frames: the pane's captured geometry
				return own.HasCol(col) && own.ColEdge.Length == own.NCols + 1 ? (float)own.ColEdge[col - own.Col] : null;
			return Theo.Rect(own.Row, col, own.Row, col, out RectangleF r) ? r.Left : null;
		}

		// The selected cell's sides' spread: each end is judged to the side it faces, and the ends on one side share
		// it in order along that side.
		private void PlanSpread(List<(FlowDir, (int R1, int C1, int R2, int C2) E, bool Bracket)> ends, long count) {
			if (count > SpreadMax) {
				_spreadOver = count;
				OverlayHost.LogRated("tl-spread|" + _s.Sheet, k => $"Trace Lines: {count:N0} trace ends at {_s.Address}, over the spread's {SpreadMax} - its lines meet the selected cell's sides at their middles (#{k})");
				return;
			}
			RectangleF? hub = _selTrue;
			if (hub == null && TargetShown && !_scene.TargetWhole.IsEmpty) hub = ToF(_scene.TargetWhole);
			if (hub is not { } sel || Theo == null) {
				OverlayHost.LogRated("tl-spread-hub|" + _s.Sheet, k => $"Trace Lines: the selected cell {_s.Address} has no readable place - its lines meet its sides at their middles (#{k})");
				return;
			}
			PointF mid = Mid(sel);
			var sides = new Dictionary<Side, List<(float At, int I)>>();
			int unread = 0;
			for (int i = 0; i < ends.Count; i++) {
				if (EndWhole(ends[i].E) is not { } box) { unread++; continue; }
				// A box with no width or height is left out of the spread without being counted as
				// unread.
				if (box.Width <= 0 || box.Height <= 0) continue;
				PointF at = ends[i].Bracket && BracketOn ? BracketAt(box, mid, out _, ends[i].Item1, ends[i].E) : Attach(box, ends[i].Bracket, mid, out _);
				Side side = HubSideChoice ? OriginSide(sel, at, ends[i].Item1) : Facing(sel, at, _scene.Style.Angular);
				if (!sides.TryGetValue(side, out List<(float At, int I)> list)) sides[side] = list = new();
				// Ends on the top or bottom are ordered by their box's middle X, ends on the sides
				// by its middle Y, so the lines do not cross near the hub.
				list.Add((side is Side.Top or Side.Bottom ? Mid(box).X : Mid(box).Y, i));
			}
			foreach (KeyValuePair<Side, List<(float At, int I)>> kv in sides) {
				// Ties in position break on list order, so the slots stay the same from one settle
				// to the next.
				List<(float At, int I)> order = kv.Value.OrderBy(v => v.At).ThenBy(v => v.I).ToList();
				for (int w = 0; w < order.Count; w++) {
					var (dir, e, _) = ends[order[w].I];
					var key = (dir, e.R1, e.C1, e.R2, e.C2);
					// Ends with the same flow and extent share one key; their slots queue in
					// order, and SettledEnd dequeues one per line drawn.
					if (!_slots.TryGetValue(key, out Queue<(Side, float)> q)) _slots[key] = q = new();
					// Ends share a side in even steps: three ends on one side sit at 1/4, 2/4 and
					// 3/4 of its length.
					q.Enqueue((kv.Key, (w + 1f) / (order.Count + 1)));
				}
			}
			if (unread > 0)
				OverlayHost.LogRated("tl-spread-read|" + _s.Sheet, k => $"Trace Lines: {unread} trace end(s)' place could not be read at {_s.Address} - left out of the spread, their lines meet the selected cell's sides at their middles this settle (#{k})");
		}
		private RectangleF? SettledRect {
			get {
				if (TargetShown && !_scene.TargetWhole.IsEmpty) return ToF(_scene.TargetWhole);
				return TargetHidden ? null : Shifted(_selTrue, _settledShift);
			}
		}
		// The offset between a cell's place in the given pane and in the hub's pane; null when either can't be read.
		private PointF? SplitShift(PaneGeom g, int row, int col) {
			// With frozen panes or a single pane, or when the pane is the hub's own, there is no
			// offset at all; null only means that a place could not be read.
			if (Frozen || _panes.Count < 2 || g == null || g == _panes[_panes.Count - 1] || Theo == null) return PointF.Empty;
			if (!Theo.RectIn(g, row, col, out RectangleF inPane) || !Theo.RectIn(_panes[_panes.Count - 1], row, col, out RectangleF inHub)) return null;
			return new PointF(inPane.Left - inHub.Left, inPane.Top - inHub.Top);
		}
		private RectangleF? WholeIn(PaneGeom g, int r1, int c1, int r2, int c2) {
			if (Theo == null) return null;
			if (PanesApart) return Theo.RectIn(g ?? _panes[_panes.Count - 1], r1, c1, r2, c2, out RectangleF inPane) ? inPane : null;
			return Theo.Rect(r1, c1, r2, c2, out RectangleF r) ? r : null;
		}
		private bool PanesApart => !Frozen && _panes.Count > 1;
		// An end's box, read in the pane that shows it; firstCell reads only its top-left cell.
		private RectangleF? EndWhole((int R1, int C1, int R2, int C2) e, bool firstCell = false) {
			PaneGeom pane = null;
			if (PanesApart) {
				if (e.R1 == e.R2 && e.C1 == e.C2) {
					pane = _panes.FirstOrDefault(p => p.Contains(e.R1, e.C1));
					// A pane that holds the cell but shows none of it on screen is not used; the
					// range search below takes its place.
					if (pane != null && PartRect(pane, e.R1, e.C1, e.R1, e.C1, out _).IsEmpty) pane = null;
				} else pane = PartPane(e.R1, e.C1, e.R2, e.C2, out _);
				// When no pane shows the end, the pane under the target is used, and failing that
				// the hub's pane.
				if (pane == null) pane = TargetShown ? PaneAt(_scene.Target) : null;
			}
			return firstCell ? WholeIn(pane, e.R1, e.C1, e.R1, e.C1) : WholeIn(pane, e.R1, e.C1, e.R2, e.C2);
		}
		// The pane whose visible part of the range lies nearest the target.
		private PaneGeom PartPane(int r1, int c1, int r2, int c2, out OverlayRect part) {
			PaneGeom best = null;
			part = default;
			float bestDist = float.MaxValue;
			foreach (PaneGeom p in _panes) {
				int top = Math.Max(r1, p.Row), left = Math.Max(c1, p.Col);
				int bottom = Math.Min(r2, p.Row + p.NRows - 1), right = Math.Min(c2, p.Col + p.NCols - 1);
				if (top > bottom || left > right) continue;
				OverlayRect seen = PartRect(p, top, left, bottom, right, out _);
				if (seen.IsEmpty) continue;
				PointF near = Nearest(seen, _scene.Target);
				// Squared distance is enough to compare panes, so no square root is taken.
				float dist = (near.X - _scene.Target.X) * (near.X - _scene.Target.X) + (near.Y - _scene.Target.Y) * (near.Y - _scene.Target.Y);
				if (dist < bestDist) {
					bestDist = dist;
					best = p;
					part = seen;
				}
			}
			return best;
		}
		private OverlayRect PartRect(PaneGeom p, int r1, int c1, int r2, int c2, out OverlayRect whole) {
			whole = new OverlayRect(p.ColEdge[c1 - p.Col], p.RowEdge[r1 - p.Row], p.ColEdge[c2 - p.Col + 1], p.RowEdge[r2 - p.Row + 1]);
			// Only the part inside both the pane's clip and the client area counts as seen.
			return whole.Intersect(p.Clip).Intersect(_client);
		}
		private static RectangleF? Shifted(RectangleF? r, PointF by) =>
			r is { } a ? new RectangleF(a.X + by.X, a.Y + by.Y, a.Width, a.Height) : null;
		// Where a line meets the hub: its planned slot when the spread gave it one, else the route's own point.
		private PointF SettledEnd(RectangleF hub, PointF toward, FlowDir dir, out Side side) {
			if (_end is { } e && _slots.TryGetValue((dir, e.R1, e.C1, e.R2, e.C2), out Queue<(Side, float)> q) && q.Count > 0) {
				var (on, at) = q.Dequeue();
				side = on;
				return SidePoint(hub, on, at);
			}
			return HubPoint(hub, toward, dir, out side);
		}
		private PointF HubPoint(RectangleF hub, PointF toward, FlowDir dir, out Side side) {
			if (_scene.Style.Route == TlRoute.Tree) {
				side = TreeSide(hub, toward);
				// On the tree route, precedents and dependents meet the top or bottom at a quarter
				// and three quarters so the two flows do not overlap; a side that is marked in
				// _besideOn moves to a quarter.
				float at = side is Side.Top or Side.Bottom ? (dir == FlowDir.In ? 0.25f : 0.75f) : (_besideOn & side) != 0 ? 0.25f : 0.5f;
				return SidePoint(hub, side, at);
			}
			if (HubSideChoice) {
				side = OriginSide(hub, toward, dir);
				return SidePoint(hub, side, 0.5f);
			}
			return Attach(hub, false, toward, out side);
		}
		private bool HubSideChoice =>
			_scene.Style.Route is TlRoute.Elbow or TlRoute.Straight && _scene.Style.Attach is TlAttach.Middle or TlAttach.Edge;
		// Precedents leave the hub's left or top, dependents its right or bottom, where the line's direction allows.
		private static Side OriginSide(RectangleF hub, PointF toward, FlowDir dir) {
			bool Wanted(Side s) => dir == FlowDir.In ? s is Side.Left or Side.Top : s is Side.Right or Side.Bottom;
			Side facing = Facing(hub, toward, false);
			// When the target lies within the hub's column span or row span, only the facing side
			// gives a straight line, so the flow preference is not applied.
			if (toward.X >= hub.Left && toward.X <= hub.Right || toward.Y >= hub.Top && toward.Y <= hub.Bottom) return facing;
			if (Wanted(facing)) return facing;
			// Otherwise the other horizontal side and then the other vertical side are tried,
			// keeping the facing side when neither suits the flow.
			Side across = toward.X > hub.Right ? Side.Right : Side.Left;
			Side upDown = toward.Y > hub.Bottom ? Side.Bottom : Side.Top;
			if (Wanted(across)) return across;
			return Wanted(upDown) ? upDown : facing;
		}
		// The selected cell's extent: its merge area when it is merged, else the cell alone.
		private (int R1, int C1, int R2, int C2) SettledExtent() {
			int row = _s.Row, col = _s.Col;
			if (Ws == null) return (row, col, row, col);
			try {
				Range cell = (Range)Ws.Cells[row, col];
				// MergeCells comes back as an object; only a true boolean counts as merged, so a
				// mixed or null reading is taken as one cell.
				if (cell.MergeCells is bool merged && merged) {
					Range area = cell.MergeArea;
					int top = area.Row, left = area.Column;
					return (top, left, top + area.Rows.Count - 1, left + area.Columns.Count - 1);
				}
			} catch (Exception ex) {
				// A COM failure while reading the merge area is logged, and the cell then counts
				// as one cell.
				OverlayHost.LogRated("tl-selmerge|" + _s.Sheet, k => $"Trace Lines: {_s.Address}'s merge area could not be read ({ex.GetType().Name}) - judged as one cell (#{k})");
			}
			return (row, col, row, col);
		}
		// Whether a range touches the selection's extent edge to edge without overlapping it.
		private bool Adjacent((int R1, int C1, int R2, int C2) e) {
			var sel = _selExt;
			bool rowsMeet = e.R1 <= sel.R2 && e.R2 >= sel.R1;
			bool colsMeet = e.C1 <= sel.C2 && e.C2 >= sel.C1;
			// An overlapping range is not adjacent, even when its edge lines up with the
			// selection.
			if (rowsMeet && colsMeet) return false;
			// Ranges that only touch at a corner are not adjacent: rows or columns have to overlap
			// as well as meet.
			return rowsMeet && (e.C2 + 1 == sel.C1 || sel.C2 + 1 == e.C1) || colsMeet && (e.R2 + 1 == sel.R1 || sel.R2 + 1 == e.R1);
		}
	}
}
