/*
 * Turns the traced sources and dependents of the selected cell into scene pieces: boxes around
 * ranges, a line from each range's visible part or from an off-screen edge cell, and number
 * bubbles for dependents. Dependents sorts each node into an away note, a line drawn at once when
 * it overlaps a pane, or a queue of off-pane nodes drawn nearest first within a budget. RangeLine,
 * CellLine and VisiblePart each choose between a box with a line, a box alone, and a hidden note,
 * with VisibleEnd and LineFromBox making the final call. Builder fields such as _order, _slot and
 * _end are set just before a line call and reset after it, so the line helpers read them as
 * implicit arguments. PlaceDependentNumbers reads the curves and beside marks already in the
 * scene, so it only has something to place once those exist.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace Lanvino;

/// <summary>Trace Lines view - precedent sources run along a line and stop at the selected cell, dependents at their own.</summary>
internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
{
	private sealed partial class Builder
	{
		/// <summary>
		/// Offers one cell as an off-screen candidate and keeps a bounded list of the nearest ones;
		/// returns false when the cell is beyond the current distance bar or was offered before.
		/// </summary>
		private bool AddCand(int row, int col)
		{
			var d = DistTo(row, col, row, col);
			// Because || stops early, a cell rejected on distance is never added to _offSeen, so
			// it can be offered again later.
			if (d > _offBar || !_offSeen.Add((row, col)))
			{
				return false;
			}
			// The sequence number breaks distance ties by arrival order.
			_offCands.Add((d, _offSeq++, row, col));
			// Pruning once the list reaches four times OffTries bounds its size: with OffTries 10
			// it is cut from 40 entries to 10, and the bar drops to the tenth distance.
			if (_offCands.Count >= OffTries * 4)
			{
				PruneCands();
			}
			return true;
		}

		private void PruneCands()
		{
			// Nearest first, with ties kept in arrival order by the sequence number.
			_offCands.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2));
			if (_offCands.Count > OffTries)
			{
				_offCands.RemoveRange(OffTries, _offCands.Count - OffTries);
			}
			// The bar is tightened only when the list is exactly full, so a short list leaves it
			// where it was.
			if (_offCands.Count == OffTries)
			{
				_offBar = _offCands[OffTries - 1].Item1;
			}
		}

		/// <summary>
		/// Returns the live _offCands list itself after a final prune, not a copy.
		/// </summary>
		private List<(double, long, int, int)> SortedCands()
		{
			PruneCands();
			return _offCands;
		}

		/// <summary>
		/// Tests a cell on pane p: false with col moved to the pane's last column when the row has
		/// no height, false when the column has no width, true when the row has height but lies
		/// outside the clip, and otherwise false with col moved to the end of the visible column
		/// band when the cell is inside that band, else true.
		/// </summary>
		private bool UnderEdge(PaneGeom p, int row, ref int col)
		{
			var last = p.Col + p.NCols - 1;
			var t0 = p.RowEdge[row - p.Row]; var b0 = p.RowEdge[row - p.Row + 1];
			if (b0 <= t0)
			{
				col = last;
				return false;
			}
			var clip = p.Clip.Intersect(_client);
			var crumbed = Math.Min(b0, clip.B) > Math.Max(t0, clip.T);
			if (p.ColEdge[col - p.Col + 1] <= p.ColEdge[col - p.Col])
			{
				return false;
			}
			if (!crumbed)
			{
				return true;
			}
			// The band of columns that intersect the clip is computed once per pane and cached in
			// _colBand; when no column intersects, it stays (int.MaxValue, int.MinValue) and the
			// band test never matches.
			if (!_colBand.TryGetValue(p, out var band))
			{
				var bmin = int.MaxValue; var bmax = int.MinValue;
				for (var c = p.Col; c <= last; c++)
				{
					if (Math.Min(p.ColEdge[c - p.Col + 1], clip.R) > Math.Max(p.ColEdge[c - p.Col], clip.L))
					{
						bmin = Math.Min(bmin, c);
						bmax = c;
					}
				}
				_colBand[p] = band = (bmin, bmax);
			}
			if (col >= band.Item1 && col <= band.Item2)
			{
				col = band.Item2;
				return false;
			}
			return true;
		}

		/// <summary>Draws the visible cells of a source range on <paramref name="p"/> and returns the range's cell count on the pane, hidden cells included.</summary>
		private long VisiblePart(PaneGeom p, (int R1, int C1, int R2, int C2) rc, Tag tag)
		{
			// Clamps the range to this pane; a range that misses the pane draws nothing and counts
			// 0.
			var r1 = Math.Max(rc.R1, p.Row); var r2 = Math.Min(rc.R2, p.Row + p.NRows - 1);
			var c1 = Math.Max(rc.C1, p.Col); var c2 = Math.Min(rc.C2, p.Col + p.NCols - 1);
			if (r1 > r2 || c1 > c2)
			{
				return 0;
			}
			var clip = p.Clip.Intersect(_client);
			var rows = new List<int>();
			var cols = new List<int>();
			long crows = 0;
			long ccols = 0;
			// crows and ccols count rows and columns with nonzero size, while rows and cols keep
			// just those that also meet the clip.
			for (var r = r1; r <= r2; r++)
			{
				if (p.RowEdge[r - p.Row + 1] > p.RowEdge[r - p.Row])
				{
					crows++;
					if (Math.Min(p.RowEdge[r - p.Row + 1], clip.B) > Math.Max(p.RowEdge[r - p.Row], clip.T))
					{
						rows.Add(r);
					}
				}
			}
			for (var c = c1; c <= c2; c++)
			{
				if (p.ColEdge[c - p.Col + 1] > p.ColEdge[c - p.Col])
				{
					ccols++;
					if (Math.Min(p.ColEdge[c - p.Col + 1], clip.R) > Math.Max(p.ColEdge[c - p.Col], clip.L))
					{
						cols.Add(c);
					}
				}
			}
			// Hidden cells are all clamped cells minus those in both a sized row and a sized
			// column: a 3x4 range with one zero-height row gives 12 - 2*4 = 4.
			var hidden = (long)(r2 - r1 + 1) * (c2 - c1 + 1) - crows * ccols;
			if (hidden > 0)
			{
				_hidden += hidden;
				Away($"hidden: {hidden:N0} in {CellGeometry.A1(r1, c1, r2, c2)}", true, null, false, CellGeometry.A1(r1, c1, r2, c2));
			}
			// Sized cells scrolled outside the clip are not counted: with 4 hidden, 2 clipped rows
			// and 3 clipped columns, cells is 4 + 2*3 = 10.
			var cells = hidden + (long)rows.Count * cols.Count;
			if (rows.Count == 0 || cols.Count == 0)
			{
				return cells;
			}
			// Past 100 visible cells (for example 11 rows by 10 columns, 110) the range gets one
			// box and one line instead of a line per cell; its slot and order come from the first
			// visible cell.
			if ((long)rows.Count * cols.Count > 100)
			{
				// Above the cap: one box for the visible part of the range, and one line from it.
				var slot = _refSlots.Containing(null, _s.Sheet, rows[0], cols[0]);
				var colour = _dotted ? TraceColours.Precedent : RefPalette.Slot(slot);
				var crumb = AddBox(p, rows[0], cols[0], rows[rows.Count - 1], cols[cols.Count - 1], rc, colour, tag);
				if (_runInRange)
				{
					// AddBox appended its box last, so that entry is relabelled Resolved, and in
					// run-in-range mode no line is drawn.
					if (crumb != null)
					{
						_scene.Boxes[_scene.Boxes.Count - 1].Kind = BoxKind.Resolved;
					}
					return cells;
				}
				_boxedCells += (long)rows.Count * cols.Count;
				_order = _refSlots.OrdContaining(null, _s.Sheet, rows[0], cols[0]);
				_slot = slot;
				// Clearing _end keeps LineFromBox from treating the missing whole rectangle as an
				// unplaced range, so the line is drawn from the clipped box.
				_end = null;
				if (crumb != null && LineFromBox(crumb.Value, colour, tag, FlowDir.In, CellGeometry.A1(r1, c1, r2, c2)))
				{
					_precLines++;
				}
				// Resets the shared order and slot so later lines do not inherit this range's
				// values.
				_order = 0;
				_slot = -1;
				return cells;
			}
			if (p.HasMerges)
			{
				LearnMerges(rows[0], cols[0], rows[rows.Count - 1], cols[cols.Count - 1]);
			}
			foreach (var row in rows)
			{
				foreach (var col in cols)
				{
					var ref_ = _refSlots.Containing(null, _s.Sheet, row, col);
					var colour = _dotted ? TraceColours.Precedent : RefPalette.Slot(ref_);
					_order = _refSlots.OrdContaining(null, _s.Sheet, row, col);
					_slot = ref_;
					// Each visible cell goes through Boxing with its own colour, slot and order,
					// and a true result from the per-cell leg counts as a precedent line.
					if (Boxing(row, col, row, col, () => VisibleCellLine(p, row, col, colour, tag)))
					{
						_precLines++;
					}
					_order = 0;
					_slot = -1;
				}
			}
			return cells;
		}

		/// <summary>The per-cell leg of a visible source range.</summary>
		private bool VisibleCellLine(PaneGeom p, int row, int col, Color colour, Tag tag)
		{
			// The selected cell is never a source of its own line.
			if (row == _s.Row && col == _s.Col)
			{
				return false;
			}
			BehindCells(row, col, row, col, colour, tag, _runInRange ? BoxKind.Resolved : BoxKind.Cell);
			_end = (row, col, row, col);
			// The whole cell rectangle comes from the pane's edge arrays and is then clipped to
			// the allowed area, and cuts marks the sides the clip trimmed.
			var whole = new OverlayRect(p.ColEdge[col - p.Col], p.RowEdge[row - p.Row], p.ColEdge[col - p.Col + 1], p.RowEdge[row - p.Row + 1]);
			var rect = whole.Intersect(Allowed(p));
			var at = new PointF(whole.CX, whole.CY);
			var cuts = CutSides(whole, rect);
			if (p.HasMerges && TryPlace(row, col, out var m) && m.Kind == PlaceKind.Visible)
			{
				// Merged source cell: box and tip sit at the block's visible whole.
				rect = WholeBox(m);
				at = WholeCentre(m);
				cuts = m.Rect.IsEmpty ? Side.None : CutSides(m.Rect, rect);
			}
			if (_runInRange)
			{
				// Run-in-range mode adds a resolved box and returns false, so no line is counted.
				_scene.Boxes.Add(new Box { Rect = rect, Colour = colour, Kind = BoxKind.Resolved, Cut = cuts });
				return false;
			}
			return VisibleEnd(rect, at, colour, tag, FlowDir.In, CellGeometry.A1(row, col, row, col), cuts);
		}

		/// <summary>
		/// Decides what a visible source end becomes, taking the first test that holds; returns
		/// true when a line or beside mark counts as drawn, and true for a hidden selection even
		/// though only a box is added.
		/// </summary>
		private bool VisibleEnd(OverlayRect rect, PointF at, Color colour, Tag tag, FlowDir dir, string a1, Side cut = Side.None)
		{
			// An end within one pixel of the target centre would be a zero-length line.
			if (TargetShown && Math.Abs(at.X - _scene.Target.X) < 1f && Math.Abs(at.Y - _scene.Target.Y) < 1f)
			{
				// No self-distances, ever.
				return false;
			}
			if (Beside(colour, tag, dir, a1, ToF(rect), false))
			{
				_scene.Boxes.Add(new Box { Rect = rect, Colour = colour, Dashed = tag == Tag.Inferred, Kind = BoxKind.Cell, Cut = cut });
				return true;
			}
			// The 6-pixel reach is scaled by _ui.
			if (ReachesTargetEdge(rect) && Dist(at, _scene.TargetEdge) < 6f * _ui)
			{
				// The source's own box covers the selected cell's edge marker: box only.
				_edgeBoxed++;
				_scene.Boxes.Add(new Box { Rect = rect, Colour = colour, Dashed = tag == Tag.Inferred, Kind = BoxKind.Cell, Cut = cut });
				return false;
			}
			if (SelUnplaced)
			{
				// Box only: the selected cell has no place to end the leg at.
				_selUnplaced++;
				_scene.Boxes.Add(new Box { Rect = rect, Colour = colour, Dashed = tag == Tag.Inferred, Kind = BoxKind.Cell, Cut = cut });
				return false;
			}
			// _visLines caps curves at 250: once it reaches 250, further ends get a box and add to
			// _boxOnly instead.
			if (TargetHidden || _visLines >= 250)
			{
				// Box only: a hidden-selection leg, or past the 250 line cap - boxes do not count against the cap.
				if (!TargetHidden)
				{
					_boxOnly++;
				}
				_scene.Boxes.Add(new Box { Rect = rect, Colour = colour, Dashed = tag == Tag.Inferred, Kind = BoxKind.Cell, Cut = cut });
				return TargetHidden;
			}
			_visLines++;
			_scene.Boxes.Add(new Box { Rect = rect, Colour = colour, Dashed = tag == Tag.Inferred, Kind = BoxKind.Cell, Cut = cut });
			AddCurve(CellAround(rect, at), false, colour, tag, dir, a1, null);
			return true;
		}

		/// <summary>
		/// Straight-line (Euclidean) distance between two points.
		/// </summary>
		private static float Dist(PointF a, PointF b) => (float)Math.Sqrt((a.X - b.X) * (a.X - b.X) + (a.Y - b.Y) * (a.Y - b.Y));

		/// <summary>Whether <paramref name="rect"/> reaches the off-screen selected cell's edge point in the direction the selected cell lies.</summary>
		private bool ReachesTargetEdge(OverlayRect rect)
		{
			if (_scene.TargetKind != PlaceKind.OffScreen)
			{
				return false;
			}
			var edge = _scene.TargetEdge;
			var dr = _scene.TargetDRow;
			var dc = _scene.TargetDCol;
			// When the selected cell lies below (dr > 0) the rect's bottom must reach the edge
			// point, when above its top must reach it within one pixel, and with dr = 0 this is
			// false.
			var inDayS = dr > 0 ? rect.B >= edge.Y : dr < 0 && rect.T <= edge.Y + 1f;
			var inDayE = dc > 0 ? rect.R >= edge.X : dc < 0 && rect.L <= edge.X + 1f;
			// gridH and gridV test whether the edge point falls within the rect's horizontal or
			// vertical span, with one pixel of slack.
			var gridH = rect.L - 1 <= edge.X && edge.X <= rect.R + 1;
			var gridV = rect.T - 1 <= edge.Y && edge.Y <= rect.B + 1;
			// A diagonal target needs reach both ways; a purely sideways one, such as dr = 0 and
			// dc = 1, needs rect.R >= edge.X and the edge's Y inside the rect's vertical span.
			return dr != 0 && dc != 0 ? inDayS && inDayE : dr == 0 ? inDayE && gridV : inDayS && gridH;
		}

		/// <summary>A line from an on-screen box to the selected cell.</summary>
		/// <param name="whole">The range's whole rectangle, when it can be placed.</param>
		private bool LineFromBox(OverlayRect rect, Color colour, Tag tag, FlowDir dir, string a1, RectangleF? whole = null)
		{
			// A hidden selection has nowhere to end the line, so this counts as drawn without
			// adding a curve.
			if (TargetHidden)
			{
				return true;
			}
			if (Beside(colour, tag, dir, a1, whole ?? ToF(rect), false))
			{
				return true;
			}
			if (SelUnplaced)
			{
				_selUnplaced++;
				return false;
			}
			if (ReachesTargetEdge(rect) && Dist(Nearest(rect, _scene.TargetEdge), _scene.TargetEdge) < 6f * _ui)
			{
				_edgeBoxed++;
				return false;
			}
			// _end set with no whole rectangle means a range whose full extent could not be
			// placed; the rated log keys on the sheet name.
			if (whole == null && _end is not null)
			{
				// The range's whole rectangle could not be placed: no line this settle.
				_unplaced++;
				OverlayHost.LogRated("tl-range-true|" + _s.Sheet, n => $"Trace Lines: {a1}'s whole rectangle could not be placed at {_s.Address} - its line is not drawn this settle (#{n})");
				return false;
			}
			// The whole rectangle, when known, shapes the curve, and the clipped box is passed
			// alongside it.
			AddCurve(whole ?? ToF(rect), true, colour, tag, dir, a1, rect);
			return true;
		}

		/// <summary>The clipped part of a range on one pane, boxed - sides that stop short of the full rectangle are marked cut, after hidden rows and columns at its edges are skipped.</summary>
		private OverlayRect? AddBox(PaneGeom p, int r1, int c1, int r2, int c2, (int R1, int C1, int R2, int C2) full, Color colour, Tag tag)
		{
			// True when every row or column from 'from' to 'limit' lies on this pane and has zero
			// size; any index off the pane or with size ends the scan with false.
			bool HiddenOnly(bool rows, int from, int step, int limit)
			{
				var low = rows ? p.Row : p.Col;
				var high = low + (rows ? p.NRows : p.NCols) - 1;
				var edges = rows ? p.RowEdge : p.ColEdge;
				for (var i = from; step < 0 ? i >= limit : i <= limit; i += step)
				{
					if (i < low || i > high)
					{
						return false;
					}
					if (edges[i - low + 1] > edges[i - low])
					{
						return false;
					}
				}
				return true;
			}
			var box = PartRect(p, r1, c1, r2, c2, out var unclipped);
			if (box.IsEmpty)
			{
				return null;
			}
			var cut = Side.None;
			// When the box's top is not clipped and every row between the range's top and this
			// part is hidden here, the range is treated as starting at r1 so its top is not marked
			// cut; full is a local tuple copy, so the caller's range is untouched.
			if (box.T == unclipped.T && r1 > full.R1 && HiddenOnly(true, r1 - 1, -1, full.R1))
			{
				full.R1 = r1;
			}
			if (box.B == unclipped.B && r2 < full.R2 && HiddenOnly(true, r2 + 1, 1, full.R2))
			{
				full.R2 = r2;
			}
			if (box.L == unclipped.L && c1 > full.C1 && HiddenOnly(false, c1 - 1, -1, full.C1))
			{
				full.C1 = c1;
			}
			if (box.R == unclipped.R && c2 < full.C2 && HiddenOnly(false, c2 + 1, 1, full.C2))
			{
				full.C2 = c2;
			}
			// A side is cut when the range runs past this part or the clip trimmed the box: rows
			// 1-20 shown here from row 5, with rows 1-4 sized, give a cut top.
			if (r1 > full.R1 || box.T > unclipped.T)
			{
				cut |= Side.Top;
			}
			if (r2 < full.R2 || box.B < unclipped.B)
			{
				cut |= Side.Bottom;
			}
			if (c1 > full.C1 || box.L > unclipped.L)
			{
				cut |= Side.Left;
			}
			if (c2 < full.C2 || box.R < unclipped.R)
			{
				cut |= Side.Right;
			}
			_scene.Boxes.Add(new Box { Rect = box, Colour = colour, Dashed = tag == Tag.Inferred, Cut = cut });
			return box;
		}

		/// <summary>Whether the range overlaps any pane.</summary>
		private bool OnSpan(int r1, int c1, int r2, int c2)
		{
			foreach (var q in _panes)
			{
				// Inclusive overlap of the range with the pane's row and column span.
				if (r1 <= q.Row + q.NRows - 1 && r2 >= q.Row && c1 <= q.Col + q.NCols - 1 && c2 >= q.Col)
				{
					return true;
				}
			}
			return false;
		}

		internal void Dependents()
		{
			if (!_show.Dependents)
			{
				return;
			}
			// An abstain reason or a refusal replaces all dependents with a caveat; the book note
			// is added once however often this runs.
			var abstain = _s.Dependents.Abstain;
			if (abstain != null)
			{
				_caveats.Add($"dependents not drawn - {abstain}");
				return;
			}
			var nodes = _depNodes;
			var total = _depTotal;
			var note = _depBooksNote;
			if (note is { Length: > 0 } && !_caveats.Contains(note))
			{
				_caveats.Add(note);
			}
			var refused = _depRefused;
			if (refused != null)
			{
				_caveats.Add($"dependents not drawn - {refused}");
				return;
			}
			// Dependents number 1..N in cell order; on-span ones draw at once, off-span ones nearest first within the budget.
			var seen = 0;
			var off = new List<(double Dist, int Order, Node N)>();
			int depN = 0;
			foreach (var n in nodes)
			{
				seen++;
				// Opaque nodes become stubs, other-book nodes and nodes on another sheet or with
				// row <= 0 become away notes, and none of these take a number.
				if (n.Opaque is { } o)
				{
					OpaqueStub(n.Text, o);
				}
				else if (n.Book != null)
				{
					Away(n.BookText, false, PeekOf(n), true);
				}
				else if (!SameSheet(n.Sheet) || n.Row <= 0)
				{
					Away(n.Text, false, PeekOf(n), true);
				}
				else
				{
					// Numbers run 1..N over placeable same-sheet dependents in node order, whether
					// they draw now or later.
					n.Number = ++depN;
					if (!OnSpan(n.R1, n.C1, n.R2, n.C2))
					{
						// off.Count at insertion serves as the tie-break that keeps node order
						// among equal distances.
						off.Add((DistTo(n.R1, n.C1, n.R2, n.C2), off.Count, n));
					}
					else
					{
						LineFrom(n, Color.SeaGreen, Tag.Confirmed, FlowDir.Out);
					}
				}
			}
			off.Sort((x, y) => x.Dist != y.Dist ? x.Dist.CompareTo(y.Dist) : x.Order.CompareTo(y.Order));
			var offDrawn = DrawNearest(off.Count, i =>
			{
				var n = off[i].N;
				LineFrom(n, Color.SeaGreen, Tag.Confirmed, FlowDir.Out);
			});
			// Queued dependents beyond the draw budget count as more.
			_depMore += off.Count - offDrawn;
			if (total > seen)
			{
				// Dependents past the ones read count as more.
				_depMore += (int)Math.Min(int.MaxValue, total - seen);
			}
		}

		/// <summary>Places the dependents' number bubbles clear of the bubbles already drawn.</summary>
		private void PlaceDependentNumbers()
		{
			// Numbers are placed only when the style ends sources with a number.
			if (_depNumbers.Count == 0 || _scene.Style.SourceEnd != TlSourceEnd.Number)
			{
				return;
			}
			var pieces = new List<OverlayBezier>();
			AddPieces(_scene.Curves);
			AddPieces(_scene.Rungs);
			// The bubbles already on the map - never overlapped; later bubbles dodge these via the list's growth.
			var bubbles = new List<RectangleF>();
			// Precedent numbers already drawn, on inbound curves not cut at their source end, are
			// obstacles that every dependent number must avoid.
			foreach (var d in _scene.Curves)
			{
				if (d is { Flow: FlowDir.In, CutA: false, Order: > 0 })
				{
					bubbles.Add(BubbleAround(d.SourceAt, d.Order));
				}
			}
			foreach (var m in _scene.Beside)
			{
				if (m.Order > 0)
				{
					bubbles.Add(BubbleAround(m.Bubble, m.Order));
				}
			}
			// Candidate slots in order of preference: side midpoints first, then quarter points on
			// the bottom and top.
			var sides = new (Side S, float At)[]
			{
				(Side.Right, 0.5f),
				(Side.Bottom, 0.5f),
				(Side.Top, 0.5f),
				(Side.Left, 0.5f),
				(Side.Bottom, 0.75f),
				(Side.Top, 0.75f),
				(Side.Bottom, 0.25f),
				(Side.Top, 0.25f),
			};
			// Lower numbers claim slots first.
			foreach (var (n, c, m) in _depNumbers.OrderBy(d => d.Item1.Number))
			{
				if (c is { CutB: true })
				{
					// A curve clipped at its far end holds no point - the number drops.
					continue;
				}
				// A curve that carries its own mark point takes the number there without a
				// collision check, but the bubble still joins the obstacles.
				if (c?.MarkAt is { } mark)
				{
					c.DepNumber = n.Number;
					c.DepBubble = mark;
					bubbles.Add(BubbleAround(mark, n.Number));
				}
				else if ((c?.RectB ?? m?.Box) is { } rect)
				{
					// Slots outside the pane's allowed area are skipped.
					var a = Allowed(PaneOfCellGeom(n.R1, n.C1));
					PointF? pad = null;
					PointF? stand = null;
					var boxAt = default(RectangleF);
					foreach (var (side, at) in sides)
					{
						var p0 = SidePoint(rect, side, at);
						if (p0.X < a.L || p0.X > a.R || p0.Y < a.T || p0.Y > a.B)
						{
							continue;
						}
						var box = BubbleAround(p0, n.Number);
						// The candidate bubble is padded by 2*_ui before the overlap test.
						var pad2 = RectangleF.Inflate(box, 2f * _ui, 2f * _ui);
						if (bubbles.Any(b => Overlaps(b, pad2)))
						{
							continue;
						}
						// stand keeps the first clear slot, while pad keeps the first clear slot
						// that also passes the OnDayE test and wins over stand.
						if (stand == null)
						{
							stand = p0;
							boxAt = box;
						}
						if (!OnDayE(pad2))
						{
							pad = p0;
							boxAt = box;
							break;
						}
					}
					var at2 = pad ?? stand;
					if (at2 == null)
					{
						// Every slot collides: the dependent reads unnumbered.
						OverlayHost.LogRated("tl-depnum|" + _s.Sheet, k => $"Trace Lines: dependent #{n.Number}'s ref number refused - {_s.Sheet}!{CellGeometry.A1(n.R1, n.C1, n.R2, n.C2)} will read unnumbered (every slot collided)");
						continue;
					}
					// Recording the chosen bubble makes later numbers dodge it.
					bubbles.Add(boxAt);
					if (c != null)
					{
						c.DepNumber = n.Number;
						c.DepBubble = at2.Value;
					}
					else
					{
						// With no curve, the rect came from m.Box, so m is set here.
						m!.Order = n.Number;
						m.Bubble = at2.Value;
					}
				}
			}

			void AddPieces(IEnumerable<Curve> cs)
			{
				foreach (var c in cs)
				{
					if (c.Flow == FlowDir.Out)
					{
						pieces.AddRange(c.Segments);
					}
				}
			}
		}

		private bool CellLine(int row, int col, Color colour, Tag tag, FlowDir dir)
		{
			// In frozen mode the box goes behind the end cells before the self check, so the
			// selected cell can still get one.
			if (Frozen)
			{
				var e = EndCells((row, col, row, col));
				BehindCells(e.Item1, e.Item2, e.Item3, e.Item4, colour, tag, BoxKind.Cell);
			}
			if (row == _s.Row && col == _s.Col)
			{
				// No self-distances, ever.
				return false;
			}
			_end = (row, col, row, col);
			if (!TryPlace(row, col, out var pl))
			{
				return false;
			}
			var a1 = CellGeometry.A1(row, col, row, col);
			// A visible cell ends at its whole (merged) box, an off-screen cell gets an edge line,
			// and anything else counts as hidden with an away note.
			switch (pl.Kind)
			{
				case PlaceKind.Visible:
					return VisibleEnd(WholeBox(pl), WholeCentre(pl), colour, tag, dir, a1, pl.Rect.IsEmpty ? Side.None : CutSides(pl.Rect, WholeBox(pl)));
				case PlaceKind.OffScreen:
					return EdgeLine(pl, row, col, a1, colour, tag, dir);
				default:
					_hidden++;
					Away("hidden: " + a1, true, null, false, a1);
					return false;
			}
		}

		/// <summary>One source or target range: boxes on each pane it reaches, then a line from its visible part, or from an edge cell when none of it shows. Returns whether anything drew.</summary>
		/// <param name="bare">Draws the line without the range's boxes.</param>
		private bool RangeLine(Node n, Color colour, Tag tag, FlowDir dir, bool bare = false)
		{
			// Boxes the range behind the cells unless bare; _end is set before any line helper
			// runs.
			if (!bare)
			{
				BehindCells(n.R1, n.C1, n.R2, n.C2, colour, tag, BoxKind.Ref);
			}
			_end = (n.R1, n.C1, n.R2, n.C2);
			var a1 = CellGeometry.A1(n.R1, n.C1, n.R2, n.C2);
			foreach (var p in _panes)
			{
				var rr1 = Math.Max(n.R1, p.Row);
				var cc1 = Math.Max(n.C1, p.Col);
				var rr2 = Math.Min(n.R2, p.Row + p.NRows - 1);
				var cc2 = Math.Min(n.C2, p.Col + p.NCols - 1);
				if (rr1 <= rr2 && cc1 <= cc2)
				{
					var crumb = AddBox(p, rr1, cc1, rr2, cc2, (n.R1, n.C1, n.R2, n.C2), colour, tag);
					// AddBox appends its box, so bare mode removes that entry at once.
					if (crumb != null && bare)
					{
						_scene.Boxes.RemoveAt(_scene.Boxes.Count - 1);
					}
				}
			}
			// A range with a visible part on some pane draws its line from that clipped part, with
			// a bleed fill over the whole rectangle unless bare.
			var pane = PartPane(n.R1, n.C1, n.R2, n.C2, out var clipped);
			var crumb2 = pane != null ? clipped : default(OverlayRect?);
			var whole = WholeIn(pane, n.R1, n.C1, n.R2, n.C2);
			if (crumb2 != null)
			{
				if (!bare && whole is { } wb)
				{
					BleedFill(wb, colour, tag, BoxKind.Ref);
				}
				return LineFromBox(crumb2.Value, colour, tag, dir, a1, whole);
			}
			// Both corners must place; when both are hidden the range is reported hidden.
			if (!TryPlace(n.R1, n.C1, out var r) || !TryPlace(n.R2, n.C2, out var c))
			{
				return false;
			}
			if (r.Kind == PlaceKind.Hidden && c.Kind == PlaceKind.Hidden)
			{
				_hidden++;
				Away("hidden: " + a1, true, null, false, a1);
				return false;
			}
			// Midpoint of the range: rows 3 to 10 give mr = 3 + 7/2 = 6.
			var mr = n.R1 + (n.R2 - n.R1) / 2;
			var mc = n.C1 + (n.C2 - n.C1) / 2;
			Placement p2;
			int er, ec;
			// The edge line starts from the midpoint if it is off-screen, else the top-left corner
			// if that is, else the bottom-right corner whatever its kind.
			if (TryPlace(mr, mc, out var m) && m.Kind == PlaceKind.OffScreen)
			{
				p2 = m; er = mr; ec = mc;
			}
			else if (r.Kind == PlaceKind.OffScreen)
			{
				p2 = r; er = n.R1; ec = n.C1;
			}
			else
			{
				p2 = c; er = n.R2; ec = n.C2;
			}
			return EdgeLine(p2, er, ec, a1, colour, tag, dir, whole);
		}
	}
}
