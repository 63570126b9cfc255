/*
 * Builds the precedent part of the trace-lines scene for the settled cell, and resolves merged
 * cells so reference ends can be placed as whole merges. Precedents takes one of two paths: with
 * ranges it uses the contributing-cells answer to narrow them and draws only the cells that feed
 * the value; otherwise it walks each precedent node and boxes it, stubs it, points it away, queues
 * it by distance or targets it. BranchAnswer supplies the engine's live-branch answer and
 * remembers, per workbook version, which prompts the engine refused, so they are not asked again
 * until the version changes. EndCells, LearnMerges, KnownMerge and MergeAt share the _merged and
 * _mergeFree caches, which grow as Excel's MergeCells is read within a read budget. Beside adds a
 * mark when a reference sits right next to the settled cell, and Boxing files the boxes each
 * reference adds so BoxedSurvivors can later tell which references kept one.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Text;
using System.Linq;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino
{
    sealed partial class TraceLinesView : IOverlayView, IOverlayViewOff
    {
        sealed partial class Builder
        {
            // A mark right beside the settled cell, for a reference that touches it: no room for a line.
            bool Beside(Color colour, Tag tag, FlowDir dir, string what, RectangleF? drawn, bool faded = false)
            {
                // Centre of the overlap of span a with span b, or the centre of b when they do not
                // overlap: for a = 10..30 and b = 20..40 it gives 25, for a = 0..10 and b = 20..40
                // it gives 30.
                float MidOf(float a0, float a1, float b0, float b1)
                {
                    float lo = Math.Max(a0, b0), hi = Math.Min(a1, b1);
                    return hi > lo ? (lo + hi) / 2f : (b0 + b1) / 2f;
                }

                // Each early false return below leaves the scene and all counters untouched.
                if (_end == null || TargetHidden) { return false; }
                var end = _end.Value;
                // A non-null route for the same direction and end means a line already serves that
                // end, so no mark is added.
                if (_routes != null && _routes.TryGetValue((dir, end.Item1, end.Item2, end.Item3, end.Item4), out var routed) && routed != null) { return false; }
                var cells = EndCells(end);
                if (!Adjacent(cells)) { return false; }
                // The end's whole rect is preferred; the rect passed in as drawn is only the
                // fallback.
                var box = EndWhole(cells, false) ?? drawn;
                if (box == null) { return false; }
                // _selTrue wins over SettledRect when it is set.
                var settled = _selTrue ?? SettledRect;
                if (settled == null) { return false; }
                RectangleF f = box.Value, g = settled.Value;
                var sel = _selExt;
                // Rows meet when the reference's row span overlaps the selection's; the side is
                // then chosen from the columns, otherwise from the rows.
                bool rowsMeet = cells.Item1 <= sel.Item3 && cells.Item3 >= sel.Item1;
                bool tree = _scene.Style.Route == TlRoute.Tree;
                PointF at, toward;
                // The reference ends in the column just left of the selection, so the mark sits on
                // the left edge pointing right; in tree style with _linesIn set it sits three
                // quarters down the edge instead of at the middle of the shared rows.
                if (rowsMeet && cells.Item4 + 1 == sel.Item2)
                {
                    at = new PointF(g.Left, tree && _linesIn ? g.Top + g.Height * 0.75f : MidOf(f.Top, f.Bottom, g.Top, g.Bottom));
                    toward = new PointF(1f, 0f);
                }
                else if (rowsMeet)
                {
                    // Rows meet but the reference is not on the left, so it is taken as lying to
                    // the right: mark on the right edge, pointing left.
                    at = new PointF(g.Right, tree && _linesOut ? g.Top + g.Height * 0.75f : MidOf(f.Top, f.Bottom, g.Top, g.Bottom));
                    toward = new PointF(-1f, 0f);
                }
                else if (cells.Item3 + 1 == sel.Item1)
                {
                    // The reference ends on the row just above: mark on the top edge at the middle
                    // of the shared columns, pointing down.
                    at = new PointF(MidOf(f.Left, f.Right, g.Left, g.Right), g.Top);
                    toward = new PointF(0f, 1f);
                }
                else
                {
                    // Every remaining case is treated as below the selection: bottom edge,
                    // pointing up.
                    at = new PointF(MidOf(f.Left, f.Right, g.Left, g.Right), g.Bottom);
                    toward = new PointF(0f, -1f);
                }
                // A mark already there moves the new one along its side's axis, a few times at most.
                var along = new PointF(Math.Abs(toward.Y), Math.Abs(toward.X));
                // along swaps the pointing components, so marks on a left or right edge step down
                // and marks on a top or bottom edge step right, by TrunkGap scaled by _ui, while
                // any mark lies within 8 scaled units; after four steps the mark stays where it is
                // even if still close.
                for (int tries = 0; tries < 4 && _scene.Beside.Any(m => Dist(m.At, at) < 8f * _ui); tries++)
                {
                    at = new PointF(at.X + along.X * TrunkGap * _ui, at.Y + along.Y * TrunkGap * _ui);
                }
                // Outgoing marks point away from the settled cell, so the direction is reversed
                // only after the spot is chosen.
                if (dir == FlowDir.Out) { toward = new PointF(-toward.X, -toward.Y); }
                var endPane = PaneOfCellGeom(cells.Item1, cells.Item2);
                var ownPane = PaneOfCellGeom(_s.Row, _s.Col);
                // The bubble goes on the top side of the end's box; the flag tells MarkOf whether
                // the end spans more than one cell.
                var bubble = MarkOf(f, cells.Item3 > cells.Item1 || cells.Item4 > cells.Item2, Side.Top);
                var allowed = Allowed(endPane);
                bool inView = bubble.X >= allowed.L && bubble.X <= allowed.R && bubble.Y >= allowed.T && bubble.Y <= allowed.B;
                // Only incoming, unfaded marks whose bubble lies inside the end pane's allowed
                // bounds carry the current order and slot; others get order 0 and slot -1, though
                // OrderText is still built from _order.
                bool numbered = dir == FlowDir.In && !faded && inView;
                // Elastic is true only when both panes are known and differ, so the mark joins
                // cells in two panes.
                _scene.Beside.Add(new BesideMark
                {
                    At = at, Dir = toward, Colour = colour, Tag = tag, Flow = dir, Faded = faded, What = what,
                    Order = numbered ? _order : 0, Slot = numbered ? _slot : -1, OrderText = PairMark(_order),
                    Bubble = bubble, Box = f,
                    Elastic = endPane != null && ownPane != null && !ReferenceEquals(endPane, ownPane)
                });
                // _beside counts every mark; the in and out counters count only unfaded ones.
                _beside++;
                if (!faded)
                {
                    if (dir == FlowDir.In) { _besideIn++; }
                    else { _besideOut++; }
                }
                return true;
            }

            // A single end cell grows to its merge, when its pane has merges at all.
            (int, int, int, int) EndCells((int, int, int, int) e)
            {
                // Only a single cell can grow; a range, or a null Ws, comes back unchanged.
                if (e.Item1 != e.Item3 || e.Item2 != e.Item4 || Ws == null) { return e; }
                // The first pane holding the cell decides: a pane without merges keeps the cell as
                // it is. A cell in no pane still goes on to the merge lookup.
                foreach (var pane in _panes)
                {
                    if (pane.Contains(e.Item1, e.Item2))
                    {
                        if (pane.HasMerges) { break; }
                        return e;
                    }
                }
                // The caches answer first; only when neither holds the cell is Excel read, for
                // that one cell, and the caches asked again.
                var merge = MergeAt(e.Item1, e.Item2, out bool known);
                if (!known)
                {
                    LearnMerges(e.Item1, e.Item2, e.Item1, e.Item2);
                    merge = MergeAt(e.Item1, e.Item2, out known);
                }
                // A cell found merge-free, or still unknown after a failed read, returns as
                // itself.
                return merge ?? e;
            }

            /// <summary>
            /// Fills _merged and _mergeFree for a rectangle by reading MergeCells over
            /// sub-rectangles kept on a stack; each read uses one of MergeReadMax, and once they
            /// are spent, or when a read throws, the cells not read are added to _mergeUnread.
            /// </summary>
            void LearnMerges(int r1, int c1, int r2, int c2)
            {
                if (Ws == null) { return; }
                var stack = new Stack<(int, int, int, int)>();
                stack.Push((r1, c1, r2, c2));
                while (stack.Count > 0)
                {
                    var w = stack.Pop();
                    // Empty rectangles, and those wholly inside one cached merge or merge-free
                    // rectangle, need no read.
                    if (w.Item1 > w.Item3 || w.Item2 > w.Item4 || KnownMerge(w)) { continue; }
                    if (_mergeReads >= MergeReadMax) { _mergeUnread += (long)(w.Item3 - w.Item1 + 1) * (w.Item4 - w.Item2 + 1); continue; }
                    _mergeReads++;
                    // The finally block adds the elapsed time to MergeMs on every path, including
                    // the continue statements inside the try.
                    long t0 = Stopwatch.GetTimestamp();
                    try
                    {
                        // MergeCells is a bool when the rectangle is all merged or all free, and a
                        // non-bool value when it is mixed.
                        object m = ((Range)Ws.Cells[w.Item1, w.Item2]).Resize[w.Item3 - w.Item1 + 1, w.Item4 - w.Item2 + 1].MergeCells;
                        // A false answer marks the whole rectangle free, so later cells inside it
                        // are known without a read.
                        if (m is bool && !((bool)m)) { _mergeFree.Add(w); continue; }
                        // A single cell, or an all-merged rectangle, is resolved through the merge
                        // area of its top-left cell.
                        if ((w.Item1 == w.Item3 && w.Item2 == w.Item4) || (m is bool && (bool)m))
                        {
                            var a = ((Range)Ws.Cells[w.Item1, w.Item2]).MergeArea;
                            // bb and bc are the merge area's last row and column, never before the
                            // work rectangle's first row and column; the recorded rect also
                            // reaches back to the work rectangle's top-left corner.
                            int r = a.Row, c = a.Column, bb = Math.Max(w.Item1, r + a.Rows.Count - 1), bc = Math.Max(w.Item2, c + a.Columns.Count - 1);
                            _merged.Add((Math.Min(r, w.Item1), Math.Min(c, w.Item2), bb, bc));
                            // The rest of the work rectangle goes back on the stack as a right
                            // strip and a bottom strip. Example: work (1,1,4,4) with a merge of
                            // rows 1-2, columns 1-3 records (1,1,2,3) and pushes (1,4,2,4) and
                            // (3,1,4,4).
                            if (bc < w.Item4) { stack.Push((w.Item1, bc + 1, Math.Min(w.Item3, bb), w.Item4)); }
                            if (bb < w.Item3) { stack.Push((bb + 1, w.Item2, w.Item3, w.Item4)); }
                            continue;
                        }
                        // A mixed range: split its longer axis and ask again.
                        if (w.Item3 - w.Item1 >= w.Item4 - w.Item2)
                        {
                            // Rows split when the row span is at least the column span; the second
                            // half is pushed first so the first half pops next. Rows 1-10 split
                            // into 1-5, read first, then 6-10.
                            int mid = (w.Item1 + w.Item3) / 2;
                            stack.Push((mid + 1, w.Item2, w.Item3, w.Item4));
                            stack.Push((w.Item1, w.Item2, mid, w.Item4));
                        }
                        else
                        {
                            // Columns split the same way, left half first.
                            int mid = (w.Item2 + w.Item4) / 2;
                            stack.Push((w.Item1, mid + 1, w.Item3, w.Item4));
                            stack.Push((w.Item1, w.Item2, w.Item3, mid));
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failed read leaves the rectangle out of both caches, counts its cells
                        // as unread and logs at a rate per sheet; those cells are then placed as
                        // single cells.
                        _mergeUnread += (long)(w.Item3 - w.Item1 + 1) * (w.Item4 - w.Item2 + 1);
                        OverlayHost.LogRated("tl-merge|" + _s.Sheet, t => "Trace Lines: merges could not be read at " + _s.Address + " (" + ex.GetType().Name + ") - those cells placed as their own cell (#" + t + ")");
                    }
                    finally
                    {
                        _scene.MergeMs += TraceFollow.MsSince(t0);
                    }
                }
            }

            /// <summary>
            /// True only when the rectangle lies wholly inside one cached merge or one cached
            /// merge-free rectangle; cover pieced together from several does not count.
            /// </summary>
            bool KnownMerge((int, int, int, int) b)
            {
                foreach (var m in _merged) { if (b.Item1 >= m.Item1 && b.Item3 <= m.Item3 && b.Item2 >= m.Item2 && b.Item4 <= m.Item4) { return true; } }
                foreach (var f in _mergeFree) { if (b.Item1 >= f.Item1 && b.Item3 <= f.Item3 && b.Item2 >= f.Item2 && b.Item4 <= f.Item4) { return true; } }
                return false;
            }

            (int, int, int, int)? MergeAt(int row, int col, out bool known)
            {
                // Merges are searched before merge-free rectangles; known is false only when
                // neither cache covers the cell, and the result is then null too.
                foreach (var m in _merged) { if (row >= m.Item1 && row <= m.Item3 && col >= m.Item2 && col <= m.Item4) { known = true; return m; } }
                foreach (var f in _mergeFree) { if (row >= f.Item1 && row <= f.Item3 && col >= f.Item2 && col <= f.Item4) { known = true; return null; } }
                known = false;
                return null;
            }

            // A merge is placed as one cell: its part in the pane, extended by the size table when it
            // runs past the view, and clipped to the pane.
            Placement PlaceOnMerge(PaneGeom g, (int, int, int, int) m, int row, int col)
            {
                // Clamps the merge to the pane's rows and columns, then takes the placements of
                // the clamped corners.
                int top = Math.Max(m.Item1, g.Row), left = Math.Max(m.Item2, g.Col);
                int bottom = Math.Min(m.Item3, g.Row + g.NRows - 1), right = Math.Min(m.Item4, g.Col + g.NCols - 1);
                var first = Flat(top, left);
                var last = Flat(bottom, right);
                // If either corner has no rect, the cell is placed on its own.
                if (first.Rect.IsEmpty || last.Rect.IsEmpty) { return Flat(row, col); }
                var rect = first.Rect.Union(last.Rect);
                // A clamped merge runs past the pane; each edge moves by the rounded gap between
                // the size table's whole and in-pane rects. Example: whole.Left 40.4 units left of
                // part.Left moves L left by 40.
                if (top != m.Item1 || left != m.Item2 || bottom != m.Item3 || right != m.Item4)
                {
                    if (Theo != null && Theo.RectIn(g, m.Item1, m.Item2, m.Item3, m.Item4, out RectangleF whole) && Theo.RectIn(g, top, left, bottom, right, out RectangleF part))
                    {
                        rect = new OverlayRect(rect.L + (int)Math.Round((double)(whole.Left - part.Left)), rect.T + (int)Math.Round((double)(whole.Top - part.Top)),
                            rect.R + (int)Math.Round((double)(whole.Right - part.Right)), rect.B + (int)Math.Round((double)(whole.Bottom - part.Bottom)));
                    }
                    else
                    {
                        // Without the size table the merge keeps only its in-pane part, counted in
                        // _mergeCut and logged at a rate per sheet.
                        _mergeCut++;
                        OverlayHost.LogRated("tl-merge-extent|" + _s.Sheet, t => "Trace Lines: a merge past the view (" + CellGeometry.A1(m.Item1, m.Item2, m.Item3, m.Item4) + ") could not be extended by the size table at " + _s.Address + " - its line leaves the part in view this settle (#" + t + ")");
                    }
                }
                // The full rect is kept while the anchor is the centre of its clipped part; a
                // merge wholly outside the clip falls back to the single cell.
                var clip = rect.Intersect(g.Clip);
                if (clip.IsEmpty) { return Flat(row, col); }
                return new Placement(PlaceKind.Visible, rect, clip, clip.CX, clip.CY, 0, 0, first.Pane);
            }

            internal void Precedents()
            {
                // Caveats from the books note and from a refusal are added before anything is
                // drawn; a refusal ends the method.
                if (!_show.Precedents) { return; }
                var nodes = _precNodes;
                long total = _precTotal;
                string booksNote = _precBooksNote;
                if (!string.IsNullOrEmpty(booksNote)) { _caveats.Add(booksNote); }
                string refused = _precRefused;
                if (refused != null) { _caveats.Add("precedents not drawn - " + refused); return; }
                bool open = _anyRange;
                // The branch answer is asked for only on the node path, with a selector, at least
                // one node and CarryBranchAnswer set.
                ContribAnswer own = !open && _refSlots.HasSelector && nodes.Count > 0 && CarryBranchAnswer ? BranchAnswer() : null;

                if (open)
                {
                    // With ranges, the contributing answer replaces own and is stored in the
                    // scene.
                    var narrowing = _s.Contributes;
                    _scene.Contrib = own = ContributingCells.AnswerOf(narrowing);
                    var reads = narrowing.Refs;
                    // Without narrowed references a caveat is added and control falls through to
                    // the per-node walk below, with own still holding this answer.
                    if (reads == null)
                    {
                        _caveats.Add(string.IsNullOrEmpty(narrowing.Note) ? "whole ranges - not narrowed" : "whole ranges - " + narrowing.Note);
                    }
                    else
                    {
                        _inferred = narrowing.Inferred;
                        // Bracket ranges are taken before Narrowed and handed to it through
                        // _marked, which is reset to an empty list right after.
                        var marked = MarkedRanges(nodes, own);
                        _marked = marked;
                        Narrowed(reads, narrowing.TotalCells);
                        _marked = new List<Node>();
                        foreach (var n in marked)
                        {
                            // Each bracket line is numbered by the node's Ord, or by slot plus one
                            // when Ord is not positive; _bare is set only around the call, and
                            // order, slot and flag are reset after each line.
                            _order = n.Ord > 0 ? n.Ord : n.Slot + 1;
                            _slot = n.Slot;
                            _bare = true;
                            if (RangeLine(n, RefPalette.Slot(n.Slot), _inferred ? Tag.Inferred : Tag.Reference, FlowDir.In, true))
                            { _precLines++; }
                            _bare = false;
                            _order = 0;
                            _slot = -1;
                        }
                        if (own != null) { UnreadStubs(own.Unread, nodes); }
                        // The note tells whether any reference fed the number and whether some
                        // cells could not be read.
                        bool unread = own != null && own.Unread != null && own.Unread.Count > 0;
                        _notes.Add(reads.Count == 0
                            ? (unread ? "no cell it could read feeds the number" : "no cell feeds the number")
                            : (unread ? "only the cells read that feed the number" : "only the cells that feed the number"));
                        // A narrowing note wins; without one an inferred answer gets the default
                        // IF-branch caveat.
                        if (!string.IsNullOrEmpty(narrowing.Note)) { _caveats.Add(_inferred ? "inferred: " + narrowing.Note : narrowing.Note); }
                        else if (_inferred) { _caveats.Add("inferred: IF branch read from the last calculated value"); }
                        if (own != null)
                        {
                            foreach (var o in own.Calls) { Evaluated(o, nodes); }
                            // References named only as not taken get a box with their reason
                            // instead of a line; hidden ones are skipped.
                            var sleeping = Sleepers(own, nodes);
                            if (sleeping != null) { foreach (var kv in sleeping) { if (Hidden(kv.Key)) { continue; } Boxing(kv.Key.R1, kv.Key.C1, kv.Key.R2, kv.Key.C2, () => BoxRow(kv.Key.R1, kv.Key.C1, kv.Key.R2, kv.Key.C2, kv.Value)); } }
                            // Deciding references are drawn dotted only when conditions are shown;
                            // the finally clears the dotted flag even if drawing throws.
                            var deciders = DecidersOf(own);
                            if (deciders.Count > 0 && _show.Conditions)
                            { _dotted = true; try { Narrowed(deciders, null); } finally { _dotted = false; } }
                        }
                        // The narrowed path is complete here; the walk below serves the non-range
                        // case and ranges that could not be narrowed.
                        return;
                    }
                }

                // References the engine put to sleep are boxed instead of drawn.
                var asleep = own != null ? Sleepers(own, nodes) : null;
                // The inferred caveat is added only when some reference is asleep.
                bool inferredBranch = asleep != null && own.Inferred;
                if (inferredBranch) { _caveats.Add("inferred: IF branch read from the last calculated value"); }

                // off counts every node visited, hidden and boxed ones included, so total minus
                // off is the number of nodes never listed.
                int off = 0, near = -1;
                var far = new List<(double, int, Node)>();
                foreach (var n in nodes)
                {
                    off++;
                    // Checks run in order: hidden, asleep, opaque, another book, another sheet or
                    // no row, off the visible span, and only then a target on screen.
                    if (Hidden(n)) { continue; }
                    if (asleep != null && asleep.TryGetValue(n, out var why)) { Boxing(n.R1, n.C1, n.R2, n.C2, () => BoxRow(n.R1, n.C1, n.R2, n.C2, why)); continue; }
                    var opaque = n.Opaque;
                    if (opaque != null) { OpaqueStub(n.Text, opaque); continue; }
                    if (n.Book != null) { Away("→ " + n.BookText, false, PeekOf(n), false); continue; }
                    if (!SameSheet(n.Sheet) || n.Row <= 0) { Away("→ " + n.Text, false, PeekOf(n), false); continue; }
                    // Far nodes keep their distance and arrival index, so the sort below keeps
                    // arrival order for equal distances.
                    if (!OnSpan(n.R1, n.C1, n.R2, n.C2)) { far.Add((DistTo(n.R1, n.C1, n.R2, n.C2), far.Count, n)); continue; }
                    Target(n);
                }
                far.Sort((x, y) => x.Item1 != y.Item1 ? x.Item1.CompareTo(y.Item1) : x.Item2.CompareTo(y.Item2));
                // DrawNearest draws the nearest far nodes; those left undrawn go to the more
                // count.
                int drawn = DrawNearest(far.Count, i => FarAbout(far[i].Item3, far[i].Item1, k => near = k, -1));
                _precMore += far.Count - drawn;
                // Nodes beyond those listed add to the same count, capped at int.MaxValue; total
                // 120 with 100 listed adds 20.
                if (total > off) { _precMore += (int)Math.Min(int.MaxValue, total - off); }
            }

            // Asks the engine once more to learn whether it refused the cell outright; a book it does not
            // hold, a missing snapshot or a busy engine is not a refusal.
            string EngineRefused(string bookId)
            {
                try
                {
                    using (var asked = EngineAsk.AskBook(bookId, "contributes",
                        new { sheet = _s.Sheet, row = _s.Row, col = _s.Col, shape = "" }))
                    {
                        // An ok answer, or a book not held, a missing full snapshot or a busy
                        // engine, is not a refusal and returns null.
                        if (asked.Ok) { return null; }
                        string code = JsonRead.Str(asked.Root, "code");
                        if (code == "book_not_held" || code == "full_snapshot_required" || code == "busy")
                        { return null; }
                        // Any other failure returns the error text, or "ok:false" when there is
                        // none.
                        string error = JsonRead.Str(asked.Root, "error") ?? "";
                        return error.Length > 0 ? error : "ok:false";
                    }
                }
                catch (Exception ex)
                {
                    // A failed ask is logged and treated as no refusal.
                    Log.Info("Trace Lines: the live-branch re-ask could not run - " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Returns the live-branch answer, or null with a note when the engine gave none or
            /// refused this prompt earlier under the same workbook version; an unsupported answer
            /// gets a note but is still returned.
            /// </summary>
            ContribAnswer BranchAnswer()
            {
                string bookId = null, version = null;
                // A failure here leaves bookId and version null, which skips both the refusal
                // memory and the re-ask.
                try { var wb = _s.Book; if (wb != null) { bookId = XBook.IdOf(wb); version = SnapshotBuilder.Instance.VersionOf(bookId); } }
                catch (Exception ex) { Log.Info("Trace Lines: the book's id could not be read - " + ex.Message); }
                // The key joins sheet, cell and formula text with a control character, so the same
                // cell with a changed formula is a new prompt.
                string promptKey = _s.Sheet + "\x0001" + _s.Row + "," + _s.Col + "\x0001" + _refSlots.FormulaText;
                (string RefusedVersion, HashSet<string> Prompts) failed;
                // A matching version with this key abstains at once, before the answer is read.
                if (bookId != null && BranchFailed.TryGetValue(bookId, out failed))
                {
                    // Any workbook change clears the memory.
                    if (failed.RefusedVersion != version) { BranchFailed.Remove(bookId); }
                    else if (failed.Prompts.Contains(promptKey))
                    {
                        BranchAbstentions++;
                        _notes.Add("live branch not shown (the engine refused this cell earlier; in the log)");
                        return null;
                    }
                }
                var narrowing = _s.Contributes;
                var own = ContributingCells.AnswerOf(narrowing);
                _scene.Contrib = own;
                if (own == null)
                {
                    // The engine is asked again only for a current selection with a known book and
                    // version.
                    if (_s.IsCurrent && bookId != null && version != null)
                    {
                        var refused = EngineRefused(bookId);
                        if (refused != null)
                        {
                            (string, HashSet<string>) record;
                            // A record under an older version is replaced by a fresh set; the log
                            // line is written only the first time a key is added.
                            if (!BranchFailed.TryGetValue(bookId, out record) || record.Item1 != version)
                            { BranchFailed[bookId] = record = (version, new HashSet<string>(StringComparer.Ordinal)); }
                            if (record.Item2.Add(promptKey))
                            { Log.Info($"Trace Lines: the engine refused the live-branch ask for {_s.Address} ({refused}); not asked again until the workbook changes"); }
                        }
                    }
                    BranchAbstentions++;
                    _notes.Add("live branch not shown - " + (narrowing.Note ?? "the engine gave no answer"));
                    return null;
                }
                if (!own.Supported)
                {
                    BranchAbstentions++;
                    _notes.Add("live branch not known - " + (own.Reason ?? "the engine declined"));
                }
                return own;
            }

            /// <summary>
            /// Ranges get brackets only when BracketOn; each must be on this sheet and book, have a
            /// row, and be neither opaque, hidden nor asleep.
            /// </summary>
            List<Node> MarkedRanges(List<Node> nodes, ContribAnswer a)
            {
                if (!BracketOn) { return new List<Node>(); }
                var asleep = a == null ? null : Sleepers(a, nodes);
                return nodes.Where(n => n.IsRange && n.Opaque == null && n.Book == null && n.Row > 0 && SameSheet(n.Sheet) && !Hidden(n)
                    && (asleep == null || !asleep.ContainsKey(n))).ToList();
            }

            static bool InRange(List<Node> ranges, (int, int, int, int) rc)
            {
                // True when any range fully contains the rectangle.
                return ranges.Any(n => n.R1 <= rc.Item1 && n.C1 <= rc.Item2 && n.R2 >= rc.Item3 && n.C2 >= rc.Item4);
            }

            // The references that decide an IF, with their cell rects.
            static List<FocusHighlight.Ref> DecidersOf(ContribAnswer a)
            {
                var outs = new List<FocusHighlight.Ref>();
                foreach (var r in a.Refs)
                {
                    // Only references marked as deciding that carry a rect are kept.
                    if (r.Use != "decides" || r.Rect == null) { continue; }
                    var (r1, c1, r2, c2) = r.Rect.Value;
                    outs.Add(FocusHighlight.Ref.Run(r.Sheet, r1, c1, r2, c2));
                }
                return outs;
            }

            // Same cell? Sheet names compare without case.
            static bool Names(ContribRef u, Node n)
            {
                if (u.Rect == null) { return false; }
                var (ur1, uc1, ur2, uc2) = u.Rect.Value;
                // Only nodes in this workbook can match, and rows and columns must match exactly.
                return n.Book == null && string.Equals(u.Sheet, n.Sheet, StringComparison.OrdinalIgnoreCase)
                    && ur1 == n.R1 && uc1 == n.C1 && ur2 == n.R2 && uc2 == n.C2;
            }

            // The nodes the answer only names as not taken, with why; null when there are none.
            Dictionary<Node, string> Sleepers(ContribAnswer a, List<Node> nodes)
            {
                // _live is rebuilt on each call and holds the nodes named with any use other than
                // not taken.
                _live = new HashSet<Node>();
                var outs = new Dictionary<Node, string>();
                foreach (var n in nodes)
                {
                    foreach (var u in a.Refs)
                    {
                        if (!Names(u, n)) { continue; }
                        // The first not-taken reason is kept, with "asleep" when the reference
                        // gives none.
                        if (u.Use == "not_taken") { if (!outs.ContainsKey(n)) { outs[n] = u.Asleep ?? "asleep"; } }
                        else { _live.Add(n); }
                    }
                }
                // A node named both as not taken and with another use counts as live and is
                // dropped from the result.
                foreach (var r in _live) { outs.Remove(r); }
                return outs.Count > 0 ? outs : null;
            }

            // The boxes a reference drew are filed under its address.
            bool Boxing(int r1, int c1, int r2, int c2, Func<bool> draw)
            {
                // The boxes added by draw are those past the count taken before it; they are
                // appended to any already filed under the same rectangle.
                int mark = _scene.Boxes.Count;
                bool result = draw();
                if (_scene.Boxes.Count > mark)
                {
                    List<Box> onThis;
                    if (!_boxesOfRef.TryGetValue((r1, c1, r2, c2), out onThis)) { _boxesOfRef[(r1, c1, r2, c2)] = onThis = new List<Box>(); }
                    onThis.AddRange(_scene.Boxes.Skip(mark));
                }
                return result;
            }

            // A reference counts as boxed if any of its boxes is still in the scene.
            void BoxedSurvivors()
            {
                if (_boxesOfRef.Count == 0) { return; }
                // A set of the scene's boxes makes each lookup a hash check; each reference with
                // at least one box still present is added to Boxed.
                var alive = new HashSet<Box>(_scene.Boxes);
                foreach (var kv in _boxesOfRef) { if (kv.Value.Exists(alive.Contains)) { _scene.Boxed.Add(kv.Key); } }
            }
        }
    }
}
