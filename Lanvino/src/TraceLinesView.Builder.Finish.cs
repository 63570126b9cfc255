/*
 * Finish completes a Builder's scene once curves and boxes exist. It runs three placement passes
 * and then builds a list of notice lines: the off-screen or hidden selected cell, one line per
 * badge, and "+N more" overflow counts. It stacks that list clear of the Hover Card, clips boxes
 * to a margin around the view, copies the builder's counters into the scene, and writes the
 * summary sentence and caveat. The helpers below do the detailed work: fitting a label by flipping
 * and clamping it, shortening text by binary search, placing a cell through its pane and merge
 * data, testing a Bézier curve against a box by subdivision, walking the cells of rectangular
 * references, and indexing a run of lines from either end.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
	internal sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
	{
		private sealed partial class Builder
		{
			/// <summary>
			/// Function names are matched case-insensitively.
			/// </summary>
			private static readonly HashSet<string> TreeFns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
			{ "SUMIFS", "SUMIF", "COUNTIFS", "COUNTIF", "AVERAGEIFS", "AVERAGEIF",
			  "MAXIFS", "MINIFS" };
			/// <summary>
			/// Copies every TreeFns name with the same ignore-case comparer and adds XLOOKUP, so
			/// HeadFns is always a superset of TreeFns.
			/// </summary>
			private static readonly HashSet<string> HeadFns = new HashSet<string>(TreeFns, StringComparer.OrdinalIgnoreCase)
			{ "XLOOKUP" };

			/// <summary>
			/// Each notice tuple holds text, colour, a count, the selected cell's address
			/// (off-screen case), a PeekRef and an address (hidden and badge cases). The count is 0
			/// for the target line, 1 per badge and the overflow total for each "+N more" line.
			/// </summary>
			internal void Finish()
			{
				BuildBehind();
				StopShort();
				PlaceDependentNumbers();
				var grey=Color.FromArgb(SpreadMax, SpreadMax, SpreadMax);
				var lines=new List<ValueTuple<string, Color, long, string, PeekRef, string>>();
				var b=CellGeometry.A1(_s.Row, _s.Col, _s.Row, _s.Col);
				// The off-screen line is an arrow chosen from the target's row and column offsets,
				// followed by the cell's A1 address. The hidden case instead puts the address in
				// the last slot.
				if (_scene.TargetKind==PlaceKind.OffScreen) lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>(Arrow(_scene.TargetDRow, _scene.TargetDCol)+" "+b, TraceColours.Origin, 0L, b, null, null));
				else if (TargetHidden) lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>("hidden: "+b+" (selected)", Navy, 0L, null, null, b));
				// _badgeValues may be null or shorter than _badges. A badge gets "  =  value" only
				// when its index has a non-empty value, and the result goes to Trim with 56. A
				// badge without a PeekRef is drawn in Navy.
				var values=_badgeValues??Array.Empty<string>();
				for (int i=0;
					i<_badges.Count;
					i++)
				{
					var s=_badges[i];
					lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>(Trim((i<values.Length&&values[i]!=null&&values[i].Length>0)?(s.Item1+"  =  "+values[i]):s.Item1, 56), s.Item2?.Colour??Navy, 1L, null, s.Item2, s.Item4));
				}
				if (_badgeMore>0) lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>(string.Format("+{0} more elsewhere", _badgeMore), grey, _badgeMore, null, null, null));
				if (_hiddenMore>0) lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>(string.Format("+{0} more hidden", _hiddenMore), grey, _hiddenMore, null, null, null));
				// N0 adds group separators and the suffix follows the count: 1 gives "+1 more
				// precedent", 1200 gives "+1,200 more precedents".
				if (_precMore>0) lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>(string.Format("+{0:N0} more precedent{1}", _precMore, _precMore==1?"":"s"), grey, _precMore, null, null, null));
				if (_depMore>0) lines.Add(new ValueTuple<string, Color, long, string, PeekRef, string>(string.Format("+{0:N0} more dependent{1}", _depMore, _depMore==1?"":"s"), grey, _depMore, null, null, null));
				var pad=3*_ui;
				RectangleF? keepOut=null;
				// The card only becomes a keep-out area when the target is off screen. Adding the
				// inflated rectangle to _obstacles also makes FitEdge avoid it later.
				if (Card is RectangleF card) if (_scene.TargetKind==PlaceKind.OffScreen)
				{
					var k=card;
					k.Inflate(pad, pad);
					keepOut=k;
					_obstacles.Add(k);
				}
				// The first StackLines call passes false. The second call, with true, runs only
				// when the first returns a positive value.
				if (StackLines(lines, keepOut, false)>0L) StackLines(lines, keepOut, true);
				LayoutConditions();
				Horizon();
				BoxedSurvivors();
				// Counts both curves and beside marks that are flagged elastic.
				_scene.Elastic=_scene.Curves.Count(c => c.Elastic)+_scene.Beside.Count(m => m.Elastic);
				_scene.Route=_scene.Style.Route;
				_scene.TreeForced=_treeForced;
				_scene.Trunk=_trunk;
				_scene.SpreadOver=_spreadOver;
				_scene.MergeReads=_mergeReads;
				_scene.MergeUnread=_mergeUnread;
				_scene.Sentence=Sentence();
				_scene.Caveat=Caveat();
				LogCases();
				// The rated-log key includes the sheet name, so repeats are throttled per sheet.
				if (_selUnplaced>0) OverlayHost.LogRated("tl-sel-unplaced|"+_s.Sheet, n => "Trace Lines: "+Plural(n, "line")+" not drawn - the selected cell is scrolled out of view on '"+_s.Sheet+"' and its place could not be read");
				if (_mergeUnread>0L) OverlayHost.LogRated("tl-merge-cap|"+_s.Sheet, n => string.Format("Trace Lines: merged-range read stopped at {0} of {1} cells on '{2}' - the rest fall back to one cell each", _mergeReads, _mergeUnread, _s.Sheet));
			}

			/// <summary>
			/// Builds an extent from the shown rectangle, every curve, rung and label, and three
			/// box kinds, then grows it by one view width and height on each side. For example, a
			/// view spanning x 0..100 with a curve reaching 150 gives an extent of -100..250. Boxes
			/// outside the extent are removed; boxes partly outside are clipped.
			/// </summary>
			private void Horizon()
			{
				OverlayRect e=_shown;
				foreach (var curve in _scene.Curves) e=e.Union(ToRect(curve.Path.Bounds()));
				foreach (var r in _scene.Rungs) e=e.Union(ToRect(r.Path.Bounds()));
				foreach (var l in _scene.Labels) e=e.Union(ToRect(l.Bounds));
				foreach (var b in _scene.Boxes)
					if (b.Kind==BoxKind.NewlyVisibleEdge||b.Kind==BoxKind.NewlyVisibleCorner||b.Kind==BoxKind.WholeCell) e=e.Union(b.Rect);
				e=new OverlayRect(e.L-_shown.Width, e.T-_shown.Height, e.R+_shown.Width, e.B+_shown.Height);
				// Walks backwards so RemoveAt does not shift boxes that are still to be visited.
				for (int i=_scene.Boxes.Count-1;
					i>=0;
					i--)
				{
					var b=_scene.Boxes[i];
					var cut=b.Rect.Intersect(e);
					if (cut.IsEmpty)
					{
						_scene.Boxes.RemoveAt(i);
						continue;
					}
					// A box wholly inside the extent is left as it is.
					if (cut.L==b.Rect.L&&cut.T==b.Rect.T&&cut.R==b.Rect.R&&cut.B==b.Rect.B) continue;
					// New side flags are ORed into the existing Cut, so sides clipped earlier stay
					// marked.
					var now=b.Cut|(cut.T>b.Rect.T?Side.Top:default(Side))|(cut.B<b.Rect.B?Side.Bottom:default(Side))|(cut.L>b.Rect.L?Side.Left:default(Side))|(cut.R<b.Rect.R?Side.Right:default(Side));
					b.Rect=cut;
					b.Cut=now;
				}
			}

			/// <summary>
			/// Samples 17 points (t = 0 to 1 in 16 steps, both ends included) on the straight
			/// segment from `from` to the centre of `to`. It returns true at the first point that
			/// lies inside the card.
			/// </summary>
			private static bool CrossesCard(PointF from, RectangleF to, RectangleF card)
			{
				const int samples=16;
				var cx=to.Left+to.Width/2f;
				var cy=to.Top+to.Height/2f;
				for (int s=0;
					s<=samples;
					s++)
				{
					var t=s/(float)samples;
					if (card.Contains(from.X+(cx-from.X)*t, from.Y+(cy-from.Y)*t)) return true;
				}
				return false;
			}

			/// <summary>
			/// Slides a label along its edge, trying offsets 0, -step, +step, -2·step, +2·step and
			/// so on. The step is the label's width (above or below) or height plus the gap. It
			/// returns the first candidate whose bounds, padded by half the gap, clear all labels
			/// and obstacles, and null if none do. The size is divided by _ui because FitLabel
			/// multiplies it back.
			/// </summary>
			private TraceLinesView.Label FitEdge(TraceLinesView.Label edge, float gap)
			{
				bool horiz=edge.Anchor==LabelAnchor.Above||edge.Anchor==LabelAnchor.Below;
				float step=(horiz?edge.Bounds.Width:edge.Bounds.Height)+gap;
				OverlayRect band;
				if (edge.Within is OverlayRect w && !w.IsEmpty) band=w;
				else band=_labelClient;
				// Bounds the search to roughly the band's length in steps each way. Max(1, step)
				// avoids division by zero for an empty label.
				var limit=(int)Math.Ceiling((horiz?band.Width:band.Height)/Math.Max(1f, step));
				for (int n=0;n<=2*limit;++n)
				{
					float delta=((n+1)/2)*((n%2==1)?-step:step);
					var seed=horiz?new PointF(edge.Attach.X+delta, edge.Attach.Y):new PointF(edge.Attach.X, edge.Attach.Y+delta);
					var candidate=FitLabel(seed, edge.Anchor, edge.Text, edge.Colour, edge.TextSize/_ui, edge.Within);
					var padded=candidate.Bounds;
					padded.Inflate(gap/2f, gap/2f);
					if (_scene.Labels.Any(l => padded.IntersectsWith(l.Bounds))) continue;
					if (_obstacles.Any(o => padded.IntersectsWith(o))) continue;
					// The candidate keeps the original edge's attach point, jump and band, and it
					// stays pinned if the original was pinned.
					candidate.Attach=edge.Attach;
					candidate.Jump=edge.Jump;
					candidate.Within=edge.Within;
					candidate.Pinned|=edge.Pinned;
					return candidate;
				}
				return null;
			}

			/// <summary>
			/// LoggedCases records sheet and case together, so each case logs at most once per
			/// sheet while it retains them.
			/// </summary>
			private void LogCases()
			{
				void One(string c, int n, string what)
				{
					if (n<=0||!LoggedCases.Add(_s.Sheet+"|"+c)) return;
					Log.Info($"Trace Lines: case {c} drew {n} line(s) on '{_s.Sheet}' ({what}) at {_s.Address}");
				}

				// Case "a" is the precedent and dependent lines left after removing beside cells
				// and cases b and c, floored at zero.
				var offScreen=Math.Max(0, _precLines+_depLines-_besideIn-_besideOut-_caseB-_caseC);
				One("a", offScreen, "both ends on screen");
				One("b", _caseB, "one end off screen, the true curve to the cell's sheet position, cut by the window");
				One("c", _caseC, "both ends off screen, the true curve crosses the view");
				One("d", _caseD, "both ends off screen, the true curve misses the view - pre-drawn past it only");
			}

			/// <summary>
			/// Pieces are joined with " · ". The precedent and dependent counts exclude the cells
			/// outlined beside the target, and the noun becomes "box" when the target is hidden.
			/// </summary>
			private string Sentence()
			{
				var noun=TargetHidden?"box":"line";
				var prec=_precLines-_besideIn;
				var dep=_depLines-_besideOut;
				var parts=new List<string>
				{
					"Trace Lines ["+_s.Address+"]: "+(_show.Precedents?Plural(prec, "precedent "+noun):"precedents hidden")+", "+(_show.Dependents?Plural(dep, "dependent "+noun):"dependents hidden")
				};
				if (!_show.Conditions) parts.Add("conditions hidden");
				if (_noRoute>0) parts.Add(Plural(_noRoute, "line")+" left out: no clear way to the selected cell");
				if (_scene.TargetKind==PlaceKind.OffScreen) parts.Add("the selected cell is scrolled out of view"+(prec+dep>0?" - lines run toward it":""));
				else if (TargetHidden) parts.Add("the selected cell is in a hidden row or column - boxes only, no lines");
				var more=_precMore+_depMore;
				if (more>0) parts.Add(string.Format("{0:N0} more not drawn (cap {1} each way for cells {2})", more, OffCap, "scrolled out of view"));
				if (_bothOffPrec+_bothOffDep>0)
				{
					var off=new List<string>();
					if (_bothOffPrec>0) off.Add(Plural(_bothOffPrec, "precedent"));
					if (_bothOffDep>0) off.Add(Plural(_bothOffDep, "dependent"));
					parts.Add(string.Join(" and ", off)+" out of view - no line (the selected cell is hidden, so no line can end at it)");
				}
				if (_bothDrawnPrec+_bothDrawnDep>0)
				{
					var drawn=new List<string>();
					if (_bothDrawnPrec>0) drawn.Add(Plural(_bothDrawnPrec, "precedent line"));
					if (_bothDrawnDep>0) drawn.Add(Plural(_bothDrawnDep, "dependent line"));
					parts.Add(string.Join(" and ", drawn)+" (both ends off screen - the part crossing the view)");
				}
				if (_unseenPrec+_unseenDep>0)
				{
					var unseen=new List<string>();
					if (_unseenPrec>0) unseen.Add(Plural(_unseenPrec, "precedent line"));
					if (_unseenDep>0) unseen.Add(Plural(_unseenDep, "dependent line"));
					parts.Add(string.Join(" and ", unseen)+" wholly scrolled out of view (pre-drawn on their true line past the view, not counted above)");
				}
				if (_selUnplaced>0) parts.Add(Plural(_selUnplaced, "line")+" not drawn - the selected cell is scrolled out of view and its place could not be read");
				if (_beside>0) parts.Add(Plural(_beside, "cell")+" beside the selected cell - outlined, no line");
				if (_edgeBoxed>0) parts.Add(string.Format("{0:N0} boxed at the edge toward the selected cell - no line (the box already reaches it)", _edgeBoxed));
				if (_boxedCells>0L) parts.Add(string.Format("{0:N0} visible cells shown as outlined blocks", _boxedCells));
				if (_boxOnly>0) parts.Add(string.Format("{0:N0} visible cells boxed without a line (line limit {1})", _boxOnly, 250));
				if (_away>0) parts.Add(string.Format("{0:N0} on other sheets or books (badged)", _away));
				if (_hidden>0L) parts.Add(string.Format("{0:N0} in hidden rows or columns", _hidden));
				if (_cmps.Count>0) parts.Add(string.Format("conditions: {0} met, {1} not met", _cmpMet, _cmpNotMet)+(_cmpOther>0?string.Format(", {0} other", _cmpOther):"")+(_cmpVolatile>0?string.Format(", {0} volatile (Excel's fresh answer may differ from the cell's)", _cmpVolatile):"")+(_cmpMore>0?string.Format(", +{0} more not shown (cap {1})", _cmpMore, 6):""));
				if (_asleep>0) parts.Add(Plural(_asleep, "reference")+" in a branch not in use (grey, asleep)"+(_asleepOff>0?string.Format(", {0:N0} of them {1}", _asleepOff, "scrolled out of view"):""));
				if (_met>0) parts.Add(string.Format("{0:N0} criteria cell{1} met", _met, _met==1?"":"s"));
				if (_marksMore>0) parts.Add(string.Format("{0:N0} more cells not marked (mark limit {1})", _marksMore, 250));
				if (_rungRows>0) parts.Add("rungs on "+Plural(_rungRows, "met row"));
				if (_rungMore>0) parts.Add(string.Format("+{0:N0} more met row{1} without a rung (cap {2})", _rungMore, _rungMore==1?"":"s", Cap));
				if (_rungSkew>0) parts.Add(string.Format("{0:N0} met row{1} with no rung (the ranges are not on the same rows)", _rungSkew, _rungSkew==1?"":"s"));
				if (_rungOff>0) parts.Add(string.Format("{0:N0} met row{1} not all on screen (no rung)", _rungOff, _rungOff==1?"":"s"));
				parts.AddRange(_notes);
				var note=_s.Note;
				if (note!=null&&note.Length>0) parts.Add(note);
				if (!_scene.Animate) parts.Add("dots still: Windows animation effects are off");
				return string.Join(" · ", parts);
			}

			/// <summary>
			/// Returns an empty string when no caveat applies.
			/// </summary>
			private string Caveat()
			{
				var parts=new List<string>();
				if (_opaque>0) parts.Add(string.Format("{0} opaque (\"?\")", _opaque));
				parts.AddRange(_caveats);
				if (_unplaced>0) parts.Add(string.Format("{0} could not be placed", _unplaced));
				if (_mergeCut>0) parts.Add(Plural(_mergeCut, "merged cell")+" past the view placed on the part in view (the size table lacks the rest)");
				if (_cmpAbstain>0) parts.Add(Plural(_cmpAbstain, "condition")+" can't be checked - "+string.Join("; ", _cmpReasons));
				if (_cmpNoRoom>0) parts.Add(Plural(_cmpNoRoom, "condition box", "condition boxes")+" not shown (no room on screen)");
				// When labels were blocked by the card, the figure shown is the blocked and folded
				// labels together; otherwise only the folded count is reported.
				if (_stackBlocked>0) parts.Add(string.Format("{0} label{1} not shown (no room clear of the Hover Card, so no omission notice either)", _stackBlocked+_labelMore, _stackBlocked+_labelMore==1?"":"s"));
				else if (_labelMore>0) parts.Add(string.Format("{0} edge or opaque label{1} folded into the space omission notice", _labelMore, _labelMore==1?"":"s"));
				return string.Join(" · ", parts);
			}

			/// <summary>
			/// Uses `within` when it is non-empty, otherwise the label client area. The text is
			/// shortened first (at least one character before the ellipsis). Then the size drops by
			/// _ui per step until the label fits 4 units inside the area or reaches 1. If it still
			/// doesn't fit, the opposite anchor is kept only when it fits.
			/// </summary>
			private TraceLinesView.Label FitLabel(PointF at, LabelAnchor anchor, string text, Color colour, float size=11f, OverlayRect? within=null)
			{
				var lc=(within is OverlayRect w&&!w.IsEmpty)?w:_labelClient;
				var l=new TraceLinesView.Label { At=at, Attach=at, Anchor=anchor, Text=text, Colour=colour, TextSize=size*_ui, Within=within };
				l.Text=Shorten(l.Text, 1, t => TooWide(l, t, lc));
				while ((Measure(l).Width>lc.Width-4||Measure(l).Height>lc.Height-4)&&l.TextSize>1f)
					l.TextSize=Math.Max(1f, l.TextSize-_ui);
				var r=Measure(l);
				if (!Fits(r, lc))
				{
					switch (anchor)
					{
						case LabelAnchor.Left:
							l.Anchor=LabelAnchor.Right;
							break;
						case LabelAnchor.Right:
							l.Anchor=LabelAnchor.Left;
							break;
						case LabelAnchor.Above:
							l.Anchor=LabelAnchor.Below;
							break;
						default:
							l.Anchor=LabelAnchor.Above;
							break;
					}
					var flipped=Measure(l);
					if (Fits(flipped, lc)) r=flipped;
					else l.Anchor=anchor;
				}
				// Shifts the label to stay at least 2 units inside the area. A label 10 units left
				// of the edge gets dx = 12, which exceeds 2.5 and so marks it Pinned.
				var dx=Math.Max(lc.L+2, Math.Min(lc.R-2-r.Width, r.Left))-r.Left;
				var dy=Math.Max(lc.T+2, Math.Min(lc.B-2-r.Height, r.Top))-r.Top;
				l.At=new PointF(l.At.X+dx, l.At.Y+dy);
				l.Bounds=Measure(l);
				l.Pinned=Math.Abs(dx)>2.5f||Math.Abs(dy)>2.5f;
				return l;
			}

			/// <summary>
			/// Binary-searches the longest prefix that is not too wide once "…" is appended,
			/// assuming wider text is never narrower. Text already ending in "…" starts one
			/// character shorter so the old ellipsis is not kept. If no prefix fits, minLen-1
			/// characters are returned, which with minLen 1 is "…" alone.
			/// </summary>
			private static string Shorten(string text, int minLen, Func<string, bool> tooWide)
			{
				string Cut(int p)
				{
					return text.Substring(0, p)+"…";
				}

				if (text.Length<=minLen||!tooWide(text)) return text;
				var hi=text.Length-(text.EndsWith("…")?2:1);
				var lo=minLen-1;
				if (hi<=lo) return Cut(lo);
				var best=lo;
				var from=lo+1;
				var to=hi;
				while (from<=to)
				{
					var mid=from+(to-from)/2;
					if (!tooWide(Cut(mid)))
					{
						best=mid;
						from=mid+1;
					}
					else to=mid-1;
				}
				return Cut(best);
			}

			private bool SameSheet(string sheet)
			{
				return string.Equals(sheet, _s.Sheet, StringComparison.OrdinalIgnoreCase);
			}

			/// <summary>
			/// Uses the first pane that contains the cell. With merges in that pane and a worksheet
			/// available, it reads the merge cache and learns the single cell only when the cache
			/// had no answer. Without a pane, or with no merges or no worksheet, it falls back to
			/// the _place delegate.
			/// </summary>
			private bool TryPlace(int row, int col, out Placement p)
			{
				PaneGeom pane=null;
				foreach (var g in _panes)
				{
					if (g.Contains(row, col))
					{
						pane=g;
						break;
					}
				}
				try
				{
					if (pane!=null&&pane.HasMerges&&Ws!=null)
					{
						var merge=MergeAt(row, col, out var known);
						if (!known)
						{
							LearnMerges(row, col, row, col);
							merge=MergeAt(row, col, out _);
						}
						p=merge.HasValue?PlaceOnMerge(pane, merge.Value, row, col):Flat(row, col);
					}
					else p=_place(row, col);
					return true;
				}
				catch (Exception ex)
				{
					// Every failure counts toward _unplaced, but only the first one is logged.
					if (_unplaced++==0) Log.Info($"Trace Lines: R{row}C{col} could not be placed ({ex.GetType().Name}: {ex.Message})");
					p=default(Placement);
					return false;
				}
			}

			/// <summary>
			/// Uses NativeCore.Qualify on the rectangle when one exists, and falls back to "A1 on
			/// Sheet" when there is no rectangle or Qualify returns null.
			/// </summary>
			private static string Spelled(FocusHighlight.Ref r)
			{
				var n=r.Rect;
				var spelled=n.HasValue?NativeCore.Qualify(r.Sheet, n.Value.R1, n.Value.C1, n.Value.R2, n.Value.C2, null):null;
				return spelled??r.A1+" on "+r.Sheet;
			}

			/// <summary>
			/// Comparisons are inclusive, so rectangles that only share an edge count as touching,
			/// unlike RectangleF.IntersectsWith.
			/// </summary>
			internal static bool Touches(System.Drawing.RectangleF a, System.Drawing.RectangleF b) {return a.Left<=b.Right&&a.Right>=b.Left&&a.Top<=b.Bottom&&a.Bottom>=b.Top;}

			/// <summary>
			/// Tests a cubic Bézier a-b-c-d conservatively. The curve lies inside its control
			/// points' bounding box, so a box that misses it is a sure miss. Otherwise the curve is
			/// split at t=0.5 (de Casteljau) and both halves are tested. A hit is reported once
			/// depth reaches zero or the hull shrinks below one unit on both axes.
			/// </summary>
			internal static bool CurveHitsBox(System.Drawing.PointF a, System.Drawing.PointF b, System.Drawing.PointF c, System.Drawing.PointF d, System.Drawing.RectangleF box, int depth)
			{
				var l=Math.Min(Math.Min(a.X, b.X), Math.Min(c.X, d.X));
				var r=Math.Max(Math.Max(a.X, b.X), Math.Max(c.X, d.X));
				var t=Math.Min(Math.Min(a.Y, b.Y), Math.Min(c.Y, d.Y));
				var bo=Math.Max(Math.Max(a.Y, b.Y), Math.Max(c.Y, d.Y));
				if (l>box.Right||r<box.Left||t>box.Bottom||bo<box.Top) return false;
				if (depth==0||r-l<1f&&bo-t<1f) return true;
				var m1=Mid(a, b);
				var m2=Mid(b, c);
				var m3=Mid(c, d);
				var m12=Mid(m1, m2);
				var m23=Mid(m2, m3);
				var m123=Mid(m12, m23);
				return CurveHitsBox(a, m1, m12, m123, box, depth-1)||CurveHitsBox(m123, m23, m3, d, box, depth-1);
			}

			internal static PointF Mid(PointF p, PointF q)
			{
				return new PointF((p.X+q.X)/2f, (p.Y+q.Y)/2f);
			}

			/// <summary>
			/// Yields every cell of each reference's rectangle row by row, skipping references with
			/// no rectangle or an inverted one. Count is the total of those areas, held as long
			/// because a large range can exceed int. Calling Next more than Count times throws.
			/// </summary>
			private sealed class RunCursor
			{
				private readonly IReadOnlyList<FocusHighlight.Ref> _refs;
				private int _r, _c;

				internal readonly long Count;

				private int _i=-1;

				internal RunCursor(IReadOnlyList<FocusHighlight.Ref> refs)
				{
					_refs=refs;
					foreach (var r in refs)
					{
						var n=r.Rect;
						if (n.HasValue&&n.Value.C2>=n.Value.C1&&n.Value.R2>=n.Value.R1) Count+=(long)(n.Value.C2-n.Value.C1+1)*(n.Value.R2-n.Value.R1+1);
					}
				}

				/// <summary>
				/// The first call finds _i at -1 and goes straight to the first usable reference.
				/// Later calls advance the column, then wrap to the next row at C1, then move to
				/// the next reference.
				/// </summary>
				internal (string Sheet, int Row, int Col) Next()
				{
					if (_i>=0)
					{
						var e0=_refs[_i];
						var n=e0.Rect;
						if (n.HasValue)
						{
							if (++_c<=n.Value.C2)
								return (e0.Sheet, _r, _c);
							if (++_r<=n.Value.R2)
							{
								_c=n.Value.C1;
								return (e0.Sheet, _r, _c);
							}
						}
					}
					while (++_i<_refs.Count)
					{
						var e=_refs[_i];
						var m=e.Rect;
						if (m.HasValue&&m.Value.C2>=m.Value.C1&&m.Value.R2>=m.Value.R1)
						{
							_r=m.Value.R1;
							_c=m.Value.C1;
							return (e.Sheet, _r, _c);
						}
					}
					throw new InvalidOperationException("RunCursor read past its cells");
				}
			}

			/// <summary>
			/// Describes a run of indices Lo..Hi. Line(i) counts up from Lo when Side is zero or
			/// positive and down from Hi when it is negative: Lo=3, Hi=5, Side=-1 gives 5, 4, 3.
			/// Gap is zero for Side 0, otherwise Gap0+i.
			/// </summary>
			private readonly struct Part
			{
				internal readonly int Lo, Hi, Side, Gap0;

				internal Part(int lo, int hi, int side, int gap0)
				{
					Lo=lo;
					Hi=hi;
					Side=side;
					Gap0=gap0;
				}

				internal int Count => Hi-Lo+1;

				internal int Line(int i)
				{
					return Side>=0?Lo+i:Hi-i;
				}

				internal int Gap(int i)
				{
					return Side==0?0:Gap0+i;
				}
			}
		}
	}
}
