using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;

namespace Lanvino {
    /// <summary>The Range overlay: what the selected cell reads, and how firmly. Every rectangle it draws is a cell the formula
    /// reads; a vertical bar on a rectangle's LEFT edge means the reference holds its ROW; a horizontal bar on its TOP edge
    /// means it holds its COLUMN.
    /// <para/>
    /// Everything comes from the rows of the engine's structured trace ("node" + "lock"). References on another sheet or in
    /// another book are counted and named in a line, not drawn.
    /// <para/>
    /// It writes nothing.</summary>
    internal sealed class AnchorMarksView : IOverlayView {
        /// <summary>A cap on rectangles marked.</summary>
        internal const int MaxRefs = 40;
        private const float BarDip = 3f;

        /// <summary>What one reference holds. NotWritten: the engine did not say, so no bar is drawn.</summary>
        private enum Lock { NotWritten, None, Some, All }

        private sealed class Ref {
            internal readonly string Address;
            internal readonly int R1, C1, R2, C2, Slot;
            internal readonly Lock Row, Col;
            internal Ref(string address, int r1, int c1, int r2, int c2, int slot, Lock row, Lock col) {
                Address = address; R1 = r1; C1 = c1; R2 = r2; C2 = c2; Slot = slot; Row = row; Col = col;
            }
        }

        /// <summary>The last account - what is on screen, or what has no extent to draw - for the problem lines.</summary>
        internal static string Last { get; private set; } = "none";

        public TraceWay Way { get { return TraceWay.AnchorMarks; } }
        public string Name { get { return "anchors"; } }
        public int Z { get { return 11; } }
        public bool WantsTrace { get { return true; } }

        public string OnSwitchedOn() {
            return "cymelor: $ Anchor Marks on - a light box on each cell the selected formula reads; a vertical bar on its left "
                 + "edge means the row is locked, a horizontal bar on its top edge means the column is locked. It writes nothing.";
        }

        public OverlayScene Build(OverlayContext ctx) {
            var s = ctx.Settled;
            if (s.Abstain != null) { ctx.Empty("the settle abstained (" + s.Abstain + ")"); return null; }
            if (string.IsNullOrEmpty(s.Precedents)) { ctx.Abstain("the trace returned nothing"); return null; }

            // Every cell the formula reads, walked off the engine's structured tree.
            var refs = new List<Ref>();
            var skippedAway = 0;    // the tree references a cell on another sheet (or another book): not drawn here, named in a line
            var skippedUnread = 0;  // references with no $ reading of their own (names, tables and the like)
            try {
                var parsed = s.Parsed;
                var root = parsed.Root;
                if (!JsonRead.Flag(root, "ok")) {
                    ctx.Abstain(JsonRead.Str(root, "reason") ?? JsonRead.Str(root, "error") ?? "the engine refused the trace");
                    return null;
                }
                var slots = parsed.Memo(RefSlots.Assign);
                if (root.TryGetProperty("structure", out var structure) && structure.ValueKind == JsonValueKind.Array) {
                    Walk(structure, s.Sheet, slots, refs, ref skippedAway, ref skippedUnread);
                }
            } catch (Exception ex) {
                Log.Error($"$ Anchor Marks: the trace of {s.Address} could not be read", ex);
                ctx.Abstain("the trace could not be read (" + ex.GetType().Name + ")"); return null;
            }
            // The three abstain lines are ordered by what was skipped: nothing at all, some away,
            // then only unread references.
            if (refs.Count == 0 && skippedAway == 0 && skippedUnread == 0) { ctx.Abstain("the selected cell's formula reads no cell"); return null; }
            // Reached only with nothing drawable and at least one reference away; the tail is
            // added when unread ones were skipped too.
            if (refs.Count == 0 && skippedAway > 0) { ctx.Abstain("all of its references are on another sheet" + (skippedUnread > 0 ? " or carry no $ reading" : "")); return null; }
            if (refs.Count == 0) { ctx.Abstain("its references (names, tables, other books) carry no $ reading"); return null; }

            // CutsAtFrozen is set because a range may be split across frozen panes, as the loop
            // below expects.
            var scene = new OverlayScene { CutsAtFrozen = true };
            // Bars are at least 2 px thick so they stay visible when the zoom shrinks the 3 px
            // base.
            var bar = Math.Max(2f, ctx.ZoomPx(BarDip));
            int marked = 0;
            int capped = 0;
            int nothingOnScreen = 0;
            int full = 0, row = 0, col = 0, hand = 0;
            int mixed = 0;
            int barsLeftOut = 0; // half bars whose whole range side could not be measured

            // OverlayRefMarks.Boxed leaves a range's box to the overlay that already draws it, so the two do not paint over
            // one another.
            var shapes = new OverlayKit.Shapes(ctx.Frame, ctx.FarGeometry);
            foreach (var rf in refs) {
                // Past the cap the rest are only counted, so the summary can report "+N more not
                // marked".
                if (marked >= MaxRefs) { capped++; continue; }
                bool last = false;
                // A range can be split into several pieces by frozen panes; it counts as marked if
                // any piece is on screen.
                foreach (var part in shapes.Range(rf.R1, rf.C1, rf.R2, rf.C2)) last |= Draw(scene, ctx, part, rf, bar, ref barsLeftOut);
                if (!last) { nothingOnScreen++; continue; }      // every piece of it scrolled off screen, or covered by a panel
                marked++;
                // Counted apart as well: a partly locked reference also falls into the row, column
                // or full tallies below.
                if (rf.Row == Lock.Some || rf.Col == Lock.Some) mixed++;
                // Some counts as locked here, so a partly locked side still sorts the reference
                // into a locked group.
                var rowLocked = rf.Row == Lock.All || rf.Row == Lock.Some;
                var colLocked = rf.Col == Lock.All || rf.Col == Lock.Some;
                if (rowLocked && colLocked) full++;
                else if (rowLocked) row++;
                else if (colLocked) col++;
                else hand++;
            }
            // Kept for the problem lines and the rated log below; it is rewritten on every build
            // that gets this far.
            Last = $"marked={marked} locked={full} row={row} col={col} rel={hand} unread={skippedUnread} away={skippedAway} more={capped}";

            // Half bars whose range's far end could not be measured: logged rated per sheet.
            if (barsLeftOut > 0) OverlayHost.LogRated("anchors|bar|" + ctx.Frame.Sheet, k =>
                $"$ Anchor Marks: {barsLeftOut} half bar(s) left out at {s.Address} on '{ctx.Frame.Sheet}' - the range's far end could not be read exactly, so half of its whole side is unknown (#{k})");

            var parts = new List<string>();
            if (full > 0) parts.Add($"{full} fully locked");
            if (row > 0) parts.Add($"{row} row-locked");
            if (col > 0) parts.Add($"{col} column-locked");
            if (hand > 0) parts.Add($"{hand} relative");
            var summary = marked == 0 ? $"cymelor: $ Anchor Marks [{s.Address}]: none of its references is on screen"
                        : $"cymelor: $ Anchor Marks [{s.Address}]: {string.Join(", ", parts)} (vertical bar = row locked, horizontal = column locked"
                        + (mixed > 0 ? $"; {mixed} partly locked" : "") + ")";
            if (capped > 0) summary += $"; +{capped} more not marked";
            TraceFollow.Say(summary, false, TraceFollow.Part.Summary);
            if (skippedUnread + skippedAway > 0)
                TraceFollow.Say($"cymelor: $ Anchor Marks [{s.Address}]: "
                              + (skippedUnread > 0 ? $"{skippedUnread} name/table/other-book reference{(skippedUnread == 1 ? "" : "s")} carry no $ reading" : "")
                              + (skippedUnread > 0 && skippedAway > 0 ? ", " : "")
                              + (skippedAway > 0 ? $"{skippedAway} on another sheet not drawn" : ""), false, TraceFollow.Part.Problem);

            // Logged rated per sheet and per whether anything was marked
            OverlayHost.LogRated($"anchors|{ctx.Frame.Sheet}|{marked == 0}", k => $"$ Anchor Marks: {(marked == 0 ? "no $ anchors on screen" : marked + " mark" + (marked == 1 ? "" : "s"))} ({Last}) at {s.Address} on '{ctx.Frame.Sheet}' (#{k})");

            if (scene.IsEmpty) {
                // With nothing on screen the overlay abstains; an empty scene with some on screen
                // has no box or bar to draw.
                if (marked == 0 && nothingOnScreen > 0) { ctx.Abstain("no $ anchors on screen (its references are scrolled out of view or hidden)"); return null; }
                ctx.Empty("nothing to mark: its on-screen references carry no $ anchor to draw");
                return null;
            }
            shapes.Finish(scene, "$ Anchor Marks");
            return scene;
        }

        // ------------------------------------------------------------------ reading the tree

        private static void Walk(JsonElement rows, string sheet, RefSlots slots, List<Ref> into, ref int away, ref int unread) {
            foreach (var node in rows.EnumerateArray()) {
                if (JsonRead.Str(node, "kind") == "ref") {
                    if (node.TryGetProperty("node", out var a) && a.ValueKind == JsonValueKind.Object
                      && node.TryGetProperty("lock", out var lk) && lk.ValueKind == JsonValueKind.Object) {
                        var r = One(a, lk, sheet, slots, JsonRead.Str(node, "text") ?? "");
                        if (r != null) into.Add(r);
                        else away++;              // on another sheet (or another book): not drawn here
                    } else unread++;              // no reading of its own
                }
                // Children are walked even below a ref node, so nested references inside function
                // arguments are all collected.
                if (node.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
                    Walk(kids, sheet, slots, into, ref away, ref unread);
            }
        }

        private static Ref One(JsonElement node, JsonElement lk, string sheet, RefSlots slots, string text) {
            if (JsonRead.Str(node, "book") != null) return null;                                  // another open book
            // Sheet names are compared without regard to case; only references on the sheet being
            // drawn are kept.
            if (!string.Equals(JsonRead.Str(node, "sheet"), sheet, StringComparison.OrdinalIgnoreCase)) return null;
            var kind = JsonRead.Str(node, "kind") ?? "";
            // An opaque reference could not be pinned to cells, so it is treated as not drawn
            // rather than boxed in the wrong place.
            if (kind.StartsWith("opaque", StringComparison.Ordinal)) return null;                 // a reference we could not pin down: never mark something wrong
            int r1, c1, r2, c2;
            if (node.TryGetProperty("extent", out var ext) && ext.ValueKind == JsonValueKind.Array && ext.GetArrayLength() == 4) {
                r1 = ext[0].GetInt32(); c1 = ext[1].GetInt32(); r2 = ext[2].GetInt32(); c2 = ext[3].GetInt32();
            } else {
                // Without a four-number extent the node is a single cell; a missing row or column
                // becomes 0 and is rejected below.
                r1 = r2 = (int)(JsonRead.Long(node, "row") ?? 0);
                c1 = c2 = (int)(JsonRead.Long(node, "col") ?? 0);
            }
            // Row and column are 1-based; anything at or below zero has no cell to box and is
            // counted as away by the caller.
            if (r1 <= 0 || c1 <= 0) return null;
            return new Ref(text, r1, c1, r2, c2, slots.Of(node),
                AxisOf(lk, "row"), AxisOf(lk, "col"));
        }

        private static Lock AxisOf(JsonElement lk, string name) {
            switch (JsonRead.Str(lk, name)) {
                case "all": return Lock.All;
                case "some": return Lock.Some;
                case "none": return Lock.None;
                default: return Lock.NotWritten;
            }
        }

        // ------------------------------------------------------------------ drawing

        /// <summary>One visible piece of a rectangle: the box around it, then a bar on each edge whose lock is confirmed. A
        /// half-locked side takes its half of the whole range's side, clipped to the piece on screen.</summary>
        private static bool Draw(OverlayScene scene, OverlayContext ctx, OverlayKit.PanePart part, Ref rf, float bar, ref int barsLeftOut) {
            var v = part.Drawn;
            if (v.IsEmpty) return false;
            // High contrast uses the system highlight; otherwise a reference with no assigned slot
            // (Slot < 0) falls back to a fixed grey.
            var col = ctx.HighContrast ? SystemColors.Highlight : (rf.Slot >= 0 ? RefPalette.Slot(rf.Slot) : Color.FromArgb(90, 95, 107));

            // The box is skipped where another overlay already boxes this range; the bars are drawn either way.
            if (!OverlayRefMarks.Boxed(ctx, rf.R1, rf.C1, rf.R2, rf.C2))
                OverlayKit.Frame(scene, part, Color.FromArgb(255, col), ctx.ZoomPx(1f), Color.FromArgb(22, col));

            var c = Color.FromArgb(255, col);
            var on = part.On(scene);

            // Left edge of the visible part: its row is locked, so the bar runs down that edge.
            if (rf.Row != Lock.NotWritten && rf.Row != Lock.None && part.DLeft) {
                if (Extent(part.Full, v.T, v.B, vertical: true, rf.Row == Lock.Some, bar, out var a1, out var a2, out var unread))
                    on.Rect(new RectangleF(v.L, a1, bar, a2 - a1), null, 0, c);
                else if (unread && part.OnScreen) barsLeftOut++;
            }
            // Top edge of the visible part: its column is locked, so the bar runs across that edge.
            if (rf.Col != Lock.NotWritten && rf.Col != Lock.None && part.DTop) {
                if (Extent(part.Full, v.L, v.R, vertical: false, rf.Col == Lock.Some, bar, out var b1, out var b2, out var unread))
                    on.Rect(new RectangleF(b1, v.T, b2 - b1, bar), null, 0, c);
                else if (unread && part.OnScreen) barsLeftOut++;
            }
            // The result reports whether the piece is on screen, even if no bar fitted, so the
            // caller can tell scrolled-off references from unlocked ones.
            return part.OnScreen;
        }

        /// <summary>Whole locked side = its whole visible extent; a half-locked side keeps only its half of the whole range's
        /// side, clipped to the visible part; where that whole range cannot be measured nothing is drawn.</summary>
        /// <returns>True when the bar has some width to draw; <paramref name="unread"/> when the whole range's side could not
        /// be measured.</returns>
        private static bool Extent(RectangleF? full, int visLo, int visHi, bool vertical,
            bool half, float bar, out float lo, out float hi, out bool unread) {
            lo = hi = 0;
            unread = false;
            // A fully locked side runs the bar along the whole visible edge; an empty or inverted
            // span yields no bar.
            if (!half) { lo = visLo; hi = visHi; return hi > lo; }
            // A half-locked side needs the whole range's rectangle, not just this piece; without
            // it the half cannot be placed, so nothing is drawn and the caller counts it as left
            // out.
            RectangleF f; if (full.HasValue) f = full.Value; else { unread = true; return false; }
            var start = vertical ? f.Top : f.Left;
            var span = vertical ? f.Height : f.Width;
            // Half of the whole side, never shorter than the bar's own thickness: a 100 px tall
            // range with a 3 px bar gives a 50 px bar from its top, while a 4 px tall one still
            // gets 3 px.
            var end = start + Math.Max(span * 0.5f, bar);
            // Clipped to the visible piece, so a range split across panes shows only the part of
            // its half that falls in this piece; if the half lies wholly off this piece, hi <= lo
            // and no bar is drawn.
            lo = Math.Max(start, visLo); hi = Math.Min(end, visHi);
            return hi > lo;
        }
    }
}
