/*
 * Marks on-screen cells whose formulas read the same cell as the selected formula with small
 * corner wedges, and outlines in red the nearby copies that read a different cell. Build checks
 * the settled selection, works out the on-screen window from the grid panes, and sends one
 * "shared_refs" question to the engine. It then checks again that the answer still belongs to the
 * current selection. Divergent copies are laid first and reader wedges second, sharing one set of
 * used cells. Counts go to Last and the log, summaries and problems go through TraceFollow, and an
 * empty result goes to ctx.Empty instead of a scene.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    /// <summary>Shared reference - the selected formula's reference form highlighted on the other copies of it.</summary>
    internal sealed class SharedRefView : IOverlayView
    {
        /// <summary>The wedges one drawing may lay.</summary>
        internal const int MaxWedges = 600;

        /// <summary>
        /// Leg length of a reader wedge before ctx.Px scales it. Divergent wedges use 1.15 times
        /// this value.
        /// </summary>
        private const float LegDip = 7f;

        /// <summary>
        /// Reader colour used when the shared cell matches no single-cell precedent slot of the
        /// selection.
        /// </summary>
        private static readonly Color Neutral = Color.FromArgb(90, 95, 107);
        /// <summary>
        /// Stroke colour of the outlined wedges on divergent copies, unless high contrast is on.
        /// </summary>
        private static readonly Color Alarm = Color.FromArgb(208, 2, 27);

        public TraceWay Way
        {
            get { return TraceWay.SharedRef; }
        }

        public string Name
        {
            get { return "sharedref"; }
        }

        public int Z
        {
            get { return 12; }
        }

        public bool WantsTrace
        {
            get { return true; }
        }

        /// <summary>What the last drawing counted.</summary>
        internal static string Last { get; private set; } = "none";

        public string OnSwitchedOn()
        {
            return "cymelor: Shared Reference on - a corner wedge on every formula on screen that reads the "
                 + "same cell as the selected one; a red-outlined wedge on a neighbouring copy that reads a "
                 + "different cell. It writes nothing.";
        }

        public OverlayScene Build(OverlayContext ctx)
        {
            var s = ctx.Settled;
            // An abstained settle goes through ctx.Empty with its own reason. The failures below
            // go through ctx.Abstain.
            if (s.Abstain is not null)
            {
                ctx.Empty("the settle abstained (" + s.Abstain + ")");
                return null;
            }
            if (!s.IsCurrent)
            {
                ctx.Abstain("the selection or the model moved since this answer");
                return null;
            }

            // One ask over the view: the union of what is on screen, not the
            // selection's range, because a wedge off screen is a wasted one.
            var panes = ctx.Frame.Panes;
            if (panes.Count == 0)
            {
                ctx.Abstain("no grid pane could be read");
                return null;
            }
            // The window is the bounding box of all panes. For example, panes covering rows 1–3
            // and rows 10–29, both over columns 1–5, give [1, 1, 29, 5]. Rows 4–9 fall inside the
            // box even though no pane shows them.
            int r0 = panes.Min(p => p.Row), c0 = panes.Min(p => p.Col);
            int r1 = panes.Max(p => p.Row + p.NRows - 1), c1 = panes.Max(p => p.Col + p.NCols - 1);

            if (s.Book is null)
            {
                ctx.Abstain("the settled cell's workbook is not known");
                return null;
            }
            EngineAsk.Reply reply;
            try
            {
                // Only the selected cell is asked about, as a one-cell A1 range. The window limits
                // which readers and copies the engine reports.
                reply = EngineAsk.AskBook(XBook.IdOf(s.Book), "shared_refs", new
                {
                    sheet = s.Sheet,
                    range = CellGeometry.A1(s.Row, s.Col, s.Row, s.Col),
                    window = new[] { r0, c0, r1, c1 }
                });
            }
            catch (Exception e)
            {
                Log.Error($"Shared Reference: the engine ask for {s.Address} failed", e);
                ctx.Abstain("the engine could not answer (" + e.GetType().Name + ")");
                return null;
            }

            // The reply is disposed when this block ends, so root and every element taken from it
            // are used only inside the block.
            using (reply)
            {
                if (!s.IsCurrent)
                {
                    // The ask can outlive the moment that asked it; an answer about
                    // the cell a row ago does not make a highlight of this one.
                    ctx.Abstain("the selection or the model moved while the engine answered");
                    return null;
                }
                var root = reply.Root;
                if (!reply.Ok)
                {
                    ctx.Abstain(JsonRead.Str(root, "error") ?? "the engine refused the question");
                    return null;
                }
                // A cell without a formula has no references to share, so it abstains instead of
                // drawing nothing.
                if (!JsonRead.Flag(root, "formula"))
                {
                    ctx.Abstain("the selected cell holds no formula");
                    return null;
                }
                if (JsonRead.Str(root, "tag") == "opaque")
                {
                    // A formula the engine could not read says nothing about what
                    // the neighbouring copies share with it; an empty drawing here
                    // would read as "no copies".
                    ctx.Abstain(JsonRead.Str(root, "reason") ?? "a formula cymelor could not read");
                    return null;
                }

                // The selection's own precedents, by sheet and cell, so a reader
                // wedge takes the colour of the reference it shares.
                var slots = ReferenceSlots(s.Precedents);

                var scene = new OverlayScene();
                float px = ctx.Px(LegDip);
                // Cells that already carry a wedge. Both loops use it, so each cell gets at most
                // one wedge, and a divergent copy claims its cell before any reader wedge can.
                var laidOut = new HashSet<(int, int)>();
                int wedges = 0, more = 0, readers = 0, diverged = 0, diverging = 0;
                // A missing ranges_skipped counts as zero. The value is used only in Last and the
                // summary.
                int ranges = (int)JsonRead.Long(root, "ranges_skipped").GetValueOrDefault();
                var phrases = new List<string>();

                // This loop does not check MaxWedges, but its wedges add to the wedge count, which
                // leaves fewer places for reader wedges below.
                if (root.TryGetProperty("diverge", out var diverge) && diverge.ValueKind == JsonValueKind.Array)
                    foreach (var d in diverge.EnumerateArray())
                    {
                        int dr = RowOf(d), dc = ColOf(d);
                        diverging++;
                        // RowOf returns 0 when "rc" is missing or malformed. Such an entry still
                        // counts in diverging but is never drawn.
                        if (dr <= 0 || !laidOut.Add((dr, dc))) continue;
                        if (!Wedge(scene, ctx, dr, dc, px * 1.15f, Alarm, outlined: true))
                        {
                            // The claim is released when the corner is off screen or too small, so
                            // the cell counts as unmarked.
                            laidOut.Remove((dr, dc));
                            continue;
                        }
                        diverged++; wedges++;
                        string at = JsonRead.Str(d, "cell") ?? "?";
                        string reads = JsonRead.Str(d, "reads"), expected = JsonRead.Str(d, "expected");
                        phrases.Add(Phrase(at, JsonRead.Str(d, "kind"), reads, expected, s.Address));
                    }

                if (root.TryGetProperty("reads", out var peers) && peers.ValueKind == JsonValueKind.Array)
                    foreach (var peer in peers.EnumerateArray())
                    {
                        string psheet = JsonRead.Str(peer, "sheet") ?? "";
                        int pr = RowOf(peer), pc = ColOf(peer);
                        // High contrast replaces all reader colours with the system highlight.
                        // Otherwise a reader takes the palette slot of the precedent on the same
                        // sheet and cell, or Neutral when there is none or the slot is negative.
                        var colour = ctx.HighContrast ? SystemColors.Highlight
                            : slots.TryGetValue(Key(psheet, pr, pc), out var sl) && sl >= 0 ? RefPalette.Slot(sl) : Neutral;
                        if (!peer.TryGetProperty("readers", out var rs) || rs.ValueKind != JsonValueKind.Array) continue;
                        foreach (var rc in rs.EnumerateArray())
                        {
                            // Each reader is a [row, col] pair. Any other shape is skipped without
                            // being counted.
                            if (rc.ValueKind != JsonValueKind.Array || rc.GetArrayLength() != 2) continue;
                            int r = rc[0].GetInt32(), c = rc[1].GetInt32();
                            if (!laidOut.Add((r, c))) continue;
                            // Past the cap, a reader is counted in more and left unmarked. The
                            // summary reports it as "+N more not marked".
                            if (wedges >= MaxWedges) { more++; laidOut.Remove((r, c)); continue; }
                            if (!Wedge(scene, ctx, r, c, px, colour, outlined: false)) { laidOut.Remove((r, c)); continue; }
                            wedges++;
                            readers++;
                        }
                    }

                // For example, "readers=4 diverge=1/2 more=0 ranges=0" means four reader wedges,
                // and one of two reported divergent copies drawn.
                Last = $"readers={readers} diverge={diverged}/{diverging} more={more} ranges={ranges}";
                // With one divergent wedge and no readers, this reads "1 wedge (0 readers, 1
                // near-copy)".
                string outcome = wedges == 0 && more == 0
                    ? "no other on-screen cell reads this cell"
                    : $"{wedges} wedge{(wedges == 1 ? "" : "s")} ({readers} reader{(readers == 1 ? "" : "s")}, {diverged} near-cop{(diverged == 1 ? "y" : "ies")})";
                // The rate key combines the sheet with whether anything was found, so messages are
                // grouped by those two. k is passed into the message text.
                OverlayHost.LogRated($"shared|{ctx.Frame.Sheet}|{(wedges == 0 && more == 0)}",
                    k => $"Shared Reference: {outcome} at {s.Address} on '{ctx.Frame.Sheet}' (#{k})");

                if (wedges > 0 || more > 0)
                {
                    string say = $"cymelor: Shared Reference [{s.Address}]: {readers} other formula{(readers == 1 ? "" : "s")} on screen read the same cell"
                        + (more > 0 ? $" (+{more} more not marked)" : "");
                    long readsTotal = JsonRead.Long(root, "reads_total").GetValueOrDefault();
                    int readsShown = root.TryGetProperty("reads", out var shownReads) && shownReads.ValueKind == JsonValueKind.Array
                        ? shownReads.GetArrayLength() : 0;
                    // If the engine reports 12 cells read but lists only 8, the note reads "only
                    // the first 8 of the 12 cells it reads".
                    if (readsTotal > readsShown)
                        say += $"; only the first {readsShown} of the {readsTotal} cells it reads";
                    if (ranges > 0)
                        say += $"; {ranges} range{(ranges == 1 ? "" : "s")} it reads not counted";
                    TraceFollow.Say(say, wrote: false, TraceFollow.Part.Summary);
                }
                if (phrases.Count > 0)
                {
                    // At most three phrases are spelled out. With five, the first three are shown,
                    // followed by "(+2 more)".
                    TraceFollow.Say("cymelor: Shared Reference [" + s.Address + "]: "
                        + string.Join("; ", phrases.Take(3))
                        + (phrases.Count > 3 ? $" (+{phrases.Count - 3} more)" : "")
                        + " (inferred)",
                        wrote: false, TraceFollow.Part.Problem);
                }
                // The scene stays empty only when no wedge was laid. The outcome text is then the
                // reason given to ctx.Empty.
                if (scene.IsEmpty)
                {
                    ctx.Empty(outcome);
                    return null;
                }
                return scene;
            }
        }

        /// <summary>
        /// Turns one divergence entry into a sentence. For example, "other_cell" with reads B4 and
        /// expected B3 gives "C5 reads B4 where C4 reads B3". When "other_cell" lacks either value,
        /// or the kind is not listed, the generic sentence is returned.
        /// </summary>
        private static string Phrase(string at, string kind, string reads, string expected, string selected)
        {
            switch (kind)
            {
                case "other_cell":
                    if (reads != null && expected != null)
                        return at + " reads " + reads + " where " + selected + " reads " + expected;
                    break;
                case "relative":
                    return at + " has a reference free where " + selected + "'s is locked";
                case "locked":
                    return at + " has a reference locked where " + selected + "'s is free";
                case "lock_differs":
                    return at + " locks a reference differently from " + selected;
            }
            return at + " differs from " + selected + " in one reference";
        }

        /// <summary>Lays a corner wedge on the cell's top-left corner; false when that corner is not on screen or the cell is too small.</summary>
        private static bool Wedge(OverlayScene scene, OverlayContext ctx, int row, int col, float leg, Color colour, bool outlined)
        {
            var place = ctx.Place(row, col);
            if (!place.IsVisible)
                return false;
            // A wedge is drawn only when the cell's top-left corner itself is visible, not clipped
            // away by the pane edge.
            if (place.Clipped.L != place.Rect.L || place.Clipped.T != place.Rect.T)
                return false;
            // The wedge is never larger than half the smaller visible side. With leg 7 on a 20×12
            // cell, the size is min(7, 6) = 6. On a 5-pixel-high cell it would be 2.5, which the
            // next check rejects.
            float size = Math.Min(leg, Math.Min(place.Clipped.Width, place.Clipped.Height) / 2f);
            if (size < 3f)
                return false;
            float x = place.Clipped.L, y = place.Clipped.T;
            var points = new[] { new PointF(x, y), new PointF(x + size, y), new PointF(x, y + size) };
            if (outlined)
            {
                // The outlined wedge is filled almost opaque white, or the system window colour in
                // high contrast. Its stroke is never thinner than 1.5.
                var fill = ctx.HighContrast ? SystemColors.Window : Color.FromArgb(235, 255, 255, 255);
                var stroke = ctx.HighContrast ? SystemColors.WindowText : colour;
                scene.Polygon(points, fill, stroke, Math.Max(1.5f, ctx.ZoomPx(1.5f)));
            }
            else
            {
                // Reader wedges are almost opaque in their colour, with a thin half-transparent
                // white edge that separates them from the cell.
                scene.Polygon(points, Color.FromArgb(235, colour), Color.FromArgb(150, 255, 255, 255), 1f);
            }
            return true;
        }

        private static int RowOf(JsonElement e)
        {
            // Returns 0 when "rc" is not a two-element array. Callers treat a row of 0 or less as
            // missing.
            if (!e.TryGetProperty("rc", out var rc) || rc.ValueKind != JsonValueKind.Array || rc.GetArrayLength() != 2)
                return 0;
            return rc[0].GetInt32();
        }

        private static int ColOf(JsonElement e)
        {
            if (!e.TryGetProperty("rc", out var rc) || rc.ValueKind != JsonValueKind.Array || rc.GetArrayLength() != 2)
                return 0;
            return rc[1].GetInt32();
        }

        private static string Key(string sheet, int row, int col)
        {
            // The sheet is upper-cased so keys match regardless of the sheet name's case, and a
            // control character separates it from the coordinates. For example, "Sheet1", 3, 4
            // gives "SHEET1", that separator, then "3,4".
            return $"{sheet.ToUpperInvariant()}\u0001{row},{col}";
        }

        /// <summary>The colour slot of each single-cell precedent of the selection, keyed by sheet and cell.</summary>
        private static Dictionary<string, int> ReferenceSlots(string precedents)
        {
            // Ordinal comparison is enough here because Key has already upper-cased the sheet.
            var slots = new Dictionary<string, int>(StringComparer.Ordinal);
            if (string.IsNullOrEmpty(precedents))
                return slots;
            try
            {
                var parsed = TraceFollow.ParsePrecedents(precedents);
                var root = parsed.Root;
                // Parsed precedents that are not ok or have no children array give no colours, so
                // every reader falls back to Neutral.
                if (!JsonRead.Flag(root, "ok") || !root.TryGetProperty("children", out var children) || children.ValueKind != JsonValueKind.Array)
                    return slots;
                // The slot numbers come from RefSlots.Assign, stored through the parsed
                // precedents' Memo.
                var refSlots = parsed.Memo<RefSlots>(RefSlots.Assign);
                foreach (var child in children.EnumerateArray())
                {
                    // Precedents in another workbook are skipped, since keys hold only sheet, row
                    // and column.
                    if (JsonRead.Str(child, "book") != null)
                        continue;
                    string sheet = JsonRead.Str(child, "sheet");
                    if (string.IsNullOrEmpty(sheet))
                        continue;
                    if (child.TryGetProperty("extent", out var extent) && extent.ValueKind == JsonValueKind.Array && extent.GetArrayLength() == 4)
                    {
                        // Only an extent whose two corners are the same cell gets a slot.
                        // Multi-cell ranges give no colour.
                        if (extent[0].GetInt32() == extent[2].GetInt32() && extent[1].GetInt32() == extent[3].GetInt32())
                            slots[Key(sheet, extent[0].GetInt32(), extent[1].GetInt32())] = refSlots.Of(child);
                    }
                    else
                    {
                        // Without an extent, the precedent needs both row and col, or it is
                        // skipped.
                        long? row = JsonRead.Long(child, "row");
                        if (!row.HasValue)
                            continue;
                        long? col = JsonRead.Long(child, "col");
                        if (!col.HasValue)
                            continue;
                        slots[Key(sheet, (int)row.Value, (int)col.Value)] = refSlots.Of(child);
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure is logged, and the slots filled before it are still returned.
                Log.Info($"Shared Reference: reference colours unavailable ({e.GetType().Name})");
            }
            return slots;
        }
    }
}
