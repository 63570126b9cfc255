using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    /// <summary>
    /// The hover Card. This half reads ONE trace and decides what the card
    /// SAYS — which neighbours it lists, in what order, under what heading, and what its
    /// abstention reasons are; the layout that turns it into light on the pixels is the next
    /// half. Having no ExcelDna reference and no UI is the point: it can be compiled and
    /// driven against fixtures with nothing else but System.Text.Json beneath it.
    ///
    /// Targets arrive in formula mentions order; the card state MACHINE stays in the
    /// shell.
    /// </summary>
    internal static class HoverCardModel
    {
        /// <summary>Rows the card shows before it renders its own "+N more" row.</summary>
        internal const int DefaultRows = 8, MinRows = 3, MaxRows = 20;

        /// <summary>
        /// Decide a card's words from one trace's raw JSON, one address's result, a
        /// pre-abstained reason, and a selection-formula note.
        ///
        /// Precedence: the pre-abstained reason wins over anything the json says (a card
        /// can say precisely WHY it holds nothing). Then an engine "ok":false, or
        /// no root at all, is something the trace SAYS: the abstention the engine gave is
        /// the card's one root row. A formula-free root is not a dead end — it is the
        /// constant or the empty cell the slot exists to be read as.
        /// </summary>
        /// <param name="address">The cell or range the model answers for.</param>
        /// <param name="json">Raw JSON from the engine; null when none came back.</param>
        /// <param name="abstain">A pre-made abstention (callerAbstain, missingByNameParam); null when none.</param>
        /// <param name="note">A note on the selection formula, e.g. not-static-named-ranges.</param>
        /// <param name="cap">Rows before "+N more"; clamped to MinRows..MaxRows.</param>
        internal static CardModel Build(string address, string json, string abstain, string note, int cap)
        {
            var m = new CardModel { Address = address, Note = note };
            // A pre-made abstention returns before the json is looked at, so even valid json is
            // ignored when one is given.
            if (abstain != null) { m.Abstain = abstain; return m; }
            if (string.IsNullOrEmpty(json)) { m.Abstain = "no trace was asked for this cell"; return m; }
            try
            {
                var parsed = TraceFollow.ParsePrecedents(json);
                var r = parsed.Root;
                // Only a literal JSON true counts as an answer; a missing "ok", a string "true" or
                // a number all fall to the abstention row.
                if (!r.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                    { m.Abstain = JsonRead.Str(r, "error") ?? JsonRead.Str(r, "reason") ?? "the engine did not answer for this cell"; return m; }
                if (!r.TryGetProperty("root", out var root) || root.ValueKind != JsonValueKind.Object)
                    { m.Abstain = "the engine's answer has no root cell"; return m; }
                var rootSheet = JsonRead.Str(root, "sheet") ?? "";
                m.Shown = JsonRead.Str(root, "value");
                m.ValueIsError = JsonRead.Flag(root, "is_error");
                m.FormulaText = JsonRead.Str(root, "formula");
                if (m.FormulaText == null)
                {
                    var kind = JsonRead.Str(root, "kind") ?? "";
                    // No formula and no value reads as an empty cell even when kind says
                    // otherwise; any value without a formula is a constant.
                    if (kind == "empty" || m.Shown == null) m.Empty = true;
                    else                                    m.IsConstant = true;
                    // A formula-free root returns with no rows, runs or More, so the card shows
                    // the value alone.
                    return m;
                }
                // Slots by ANCHOR, not list index: the list is what traces return,
                // and a list is allowed to differ — one unbounded element key, unordered
                // prose, or a second trace of a second target later. List-order slots would
                // silently measure the formula's i-th token with the j-th reference's
                // extent: a green card whose highlights and arrows name the wrong cells.
                // Out-of-range spans shade nothing, and the line's row keeps its own slot;
                // the model is a pure function of one trace (engine contract, cite:[E]).
                var slots = parsed.Memo(RefSlots.Assign);
                var children = r.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array
                    ? ch.EnumerateArray().ToList() : new List<JsonElement>();
                var rows = children.Select(c => RowOf(c, rootSheet, slots.Of(c), Role(c),
                                                      slots.WrittenRangeOf(c))).ToList();
                // Runs is lazy; adding it here forces it while the try block is still active, so a
                // bad span is caught and logged rather than raised during rendering.
                m.Runs.AddRange(Runs(m.FormulaText, slots.Spans));
                // The engine's listing is already in formula order. total_children is
                // the item count; next_offset is the highest offset it printed and NOT an
                // item count, so next_offset + 1 is a floor on what it shows, never a
                // substitute for the count.
                long total = Math.Max(rows.Count, JsonRead.Long(r, "total_children") ?? rows.Count);
                // With next_offset 14 and ten children parsed, total becomes at least 15; a
                // reported total above that is kept as it is.
                if (JsonRead.Long(r, "next_offset") is long last) total = Math.Max(total, last + 1);
                // The cap is clamped before use, so 0 or a negative cap shows 3 rows and anything
                // above 20 shows 20; a caller cannot turn the card's list off or make it
                // unbounded.
                int show = Math.Max(MinRows, Math.Min(MaxRows, cap));
                // Keep room for the "+N more" row: a list that fits shows whole and says so.
                int keep = total > show ? Math.Min(rows.Count, show - 1) : rows.Count;
                m.Rows.AddRange(rows.Take(keep));
                // More counts every tuple not drawn, including those the engine listed but never
                // sent, so it can exceed rows.Count minus keep.
                m.More = total - keep;
            }
            catch (Exception ex)
            {
                Log.Error($"Hover Card: the trace of {address} could not be read", ex);
                // Only the exception's type name reaches the card; the message and stack go to the
                // log alone.
                m.Abstain = "the trace could not be read (" + ex.GetType().Name + ")";
            }
            return m;
        }

        /// <summary>The owner's short word — the attribute the engine actually recorded —
        /// never the long display name. The chrome says it once.</summary>
        private static string Role(JsonElement s)
        {
            var r = JsonRead.Str(s, "role");
            // An empty role and the plain "Function" role both become null, so a row only shows a
            // role word when it adds something.
            return string.IsNullOrEmpty(r) || r == "Function" ? null : r;
        }

        /// <summary>
        /// One stop and its STATUS. What a row says is exactly what it
        /// knows: a parsed reference says where it points; an open/3-D/external opacity in a
        /// parsed formula says what it almost determines and why this path stops; every other
        /// engine-seen opacity says the engine named the cell as the road it cannot take and
        /// why. The three are never one shape. `slot` is the formula token the row came from
        /// (< 0 for engine opacities and formula-free roots), matching the reference's
        /// highlight colour with the token's.
        /// </summary>
        private static CardRow RowOf(JsonElement n, string rootSheet, int slot, string role, string written)
        {
            var kind = JsonRead.Str(n, "kind") ?? "";
            var row = new CardRow { Role = role, Slot = slot };
            if (kind.StartsWith("opaque", StringComparison.Ordinal))
            {
                row.Tag = CardTag.Opaque;
                row.Reason = JsonRead.Str(n, "label") ?? "the engine cannot see through this";
                // The written spelling when the formula wrote one: the named range's own
                // address reads "peers!$R$5" wherever it is rooted, and nothing about a
                // document wrote that spelling.
                row.Address = written ?? JsonRead.Str(n, "address") ?? "?";
                // This overrides the slot passed in, so an opaque row is always muted whatever the
                // slot assignment produced for it.
                row.Slot = -1;   // an engine opacity got no token; claiming one would paint it
                return row;
            }
            row.Tag = CardTag.Parsed;
            // The sheet the reference names (sheet_ref — the reference's own spelling, case
            // preserved) versus the nearest sheet that addressed the cell (sheet): a name
            // this host cannot resolve walks up and reaches the root's own sheet, and
            // treating THAT as the dependency's home re-roots its rows there — "in Sheet1 /
            // A1" for a value that lives on another sheet entirely. The walked-up sheet
            // stays as a last-resort fallback for reads that CARRY no sheet_ref: those are
            // the root's own cells and were right by construction.
            var sheet = JsonRead.Str(n, "sheet") ?? "";
            // An empty sheet_ref counts as absent, falling back to the walked-up sheet.
            var home = JsonRead.Str(n, "sheet_ref") is { Length: >0 } named ? named : sheet;
            var book = JsonRead.Str(n, "book");
            int row0 = (int)(JsonRead.Long(n, "row") ?? 0);
            int col0 = (int)(JsonRead.Long(n, "col") ?? 0);
            // The range's full extent: a range is a dependency of its whole
            // rectangle, so naming its first corner alone told a reader where to LOOK while
            // navigating to exactly that corner — the one row they could correct was the one
            // that could not be told to them.
            string cite;
            if (n.TryGetProperty("extent", out var ext) && ext.ValueKind == JsonValueKind.Array && ext.GetArrayLength() == 4)
            {
                cite = CellGeometry.A1(ext[0].GetInt32(), ext[1].GetInt32(), ext[2].GetInt32(), ext[3].GetInt32());
                // A four-number extent whose two corners match is one cell; its corner then
                // replaces row and col so the jump target and the citation agree.
                row.IsRange = ext[0].GetInt32() != ext[2].GetInt32() || ext[1].GetInt32() != ext[3].GetInt32();
                if (!row.IsRange) { row0 = ext[0].GetInt32(); col0 = ext[1].GetInt32(); }
            }
            else if (row0 > 0 && col0 > 0) cite = CellGeometry.A1(row0, col0, row0, col0);
            else                           cite = JsonRead.Str(n, "address") ?? "?";
            // A lone range kind without extent is still a range (contract tolerance; a
            // collapsed range is indistinguishable from its corner and gets the corner's
            // treatment).
            row.IsRange |= kind == "range" && (row0 <= 0 || col0 <= 0);
            // Where it lives: a reference that names ANOTHER workbook (its `book` field)
            // always carries the prefix it reads with elsewhere — "[Plan.xlsx]Revenue!B2" —
            // because "Revenue!B2" on its own reads like a cell on this sheet. Without a
            // book, a different sheet is prefixed as before.
            bool crossBook = book != null;
            // The written spelling of a name that resolved to cells:
            // "=SUM(Rates!Tax)" targets SOMETHING, and that something must keep its
            // spelling in a citation that names it — never the definition's address.
            row.Address = row.IsRange && written is { Length: >0 }
                ? written : (crossBook || !string.Equals(sheet, rootSheet, StringComparison.OrdinalIgnoreCase) ? (home.Length > 0 ? home + "!" : "") : "") + cite;
            // Through a name, the TARGET's role — the target is a different cell to the
            // formula, and "→ Revenue" names the road without answering what it IS there.
            var via = JsonRead.Str(n, "via_name");
            // The name the reference went through comes first, then the role, joined by " · "; a
            // single cell's written spelling is used the same way only when no via_name exists.
            if (!string.IsNullOrEmpty(via)) row.Role = row.Role == null ? via : via + " · " + row.Role;
            else if (!row.IsRange && written is { Length: >0 }) row.Role = row.Role == null ? written : written + " · " + row.Role;
            // A range's card names its AREA, never one of its values: the resolver holds
            // no value for a range without exporting every cell in it — an unbounded cost
            // the card is not allowed to pay (SP-N4, a SECRETS.md promise). showing
            // values["sheet!A1"] under a row that says A1:C90 is the same lie as a stale
            // precedent, so a range row prints nothing where its value would be.
            row.Shown = row.IsRange ? null : JsonRead.Str(n, "value");
            row.IsError = JsonRead.Flag(n, "is_error");
            row.Unformatted = JsonRead.Flag(n, "unformatted");
            // The jump target, CellReference-shaped — present only for a
            // dependency this workbook holds in hand.
            if (!row.IsRange && kind is "formula" or "constant" or "range" && row0 > 0 && col0 > 0 && sheet.Length > 0)
            {
                row.Sheet = sheet; row.Row = row0; row.Col = col0; row.Book = book;
            }
            return row;
        }

        /// <summary>
        /// The formula as (start, end, slot) spans, sorted, that do not overlap.
        /// </summary>
        internal static IEnumerable<FormulaRun> Runs(string formula, List<(int s, int e, int slot)> spans)
        {
            int at = 0;
            foreach (var (s, e, slot) in spans.OrderBy(x => x.s))
            {
                // A span starting inside the previous one, or running past the formula's end, is
                // dropped whole; its text stays inside the surrounding plain runs, so the formula
                // is still printed exactly once.
                if (s < at || e > formula.Length) continue;   // a token it cannot place, never a lie
                // The text between spans becomes a run with slot -1, which RefColour paints Muted.
                if (s > at) yield return new FormulaRun(formula.Substring(at, s - at), -1);
                yield return new FormulaRun(formula.Substring(s, e - s), slot);
                at = e;
            }
            if (at < formula.Length) yield return new FormulaRun(formula.Substring(at), -1);
        }
    }

    // ------------------------------------------------------------------
    // The colours through the card, named where they are APPLIED.
    // ------------------------------------------------------------------

    /// <summary>
    /// The card's colours, an ARGB uint like the palette's. Chrome, not highlight: chrome
    /// carries WHAT is wrong and colour is the reinforcing cue. A card is a box over whatever
    /// the host paints: LIGHT theme on LIGHT ground, DARK theme on DARK ground, and the
    /// system's own colours under high contrast.
    /// </summary>
    internal sealed class CardTheme
    {
        internal uint Pop, PopLine, Ink, Txt, Muted, FBox, FLine, Err, Accent, Line, Shadow;
        /// <summary>The legible colour CYCLE for token spans: the Excel palette,
        /// each colour darkened, or lightened in dark mode, until it reads against this box
        /// (≥4.5:1). ADVISORY; the trace stripes stay the graph truth. Index by token
        /// position. Built by <see cref="Legible"/> for the light and dark themes.</summary>
        internal uint[] Refs = Array.Empty<uint>();
        internal bool Dark;
        internal static CardTheme For(bool dark) => dark ? DarkTheme : Light;
        /// <summary>The system's high-contrast colours: window ground, window text, highlight
        /// and grey text, one reference colour and no shadow.</summary>
        internal static CardTheme HighContrast()
        {
            // Alpha is forced opaque, because a system colour's alpha is not trusted to be 255.
            static uint S(Color f) => 0xFF000000u | ((uint)f.ToArgb() & 0xFFFFFFu);
            uint ground = S(SystemColors.Window), text = S(SystemColors.WindowText);
            uint highlight = S(SystemColors.Highlight), grey = S(SystemColors.GrayText);
            return new CardTheme {
                Pop = ground, PopLine = text, Ink = text, Txt = text,
                Muted = grey, FBox = ground, FLine = text, Err = text,
                Accent = highlight, Line = text, Shadow = 0u,
                Refs = new[] { text }, Dark = Lum(ground) < 0.2,
            };
        }
        internal static readonly CardTheme Light = new CardTheme {
            Pop = 0xFFFFFFFFu, PopLine = 0xFFE7E9ECu, Ink = 0xFF17191Du, Txt = 0xFF333941u,
            Muted = 0xFF8B929Bu, FBox = 0xFFF7F8FAu, FLine = 0xFFE7E9ECu, Err = 0xFFE5484Du,
            Accent = 0xFF3A6FF0u, Line = 0xFFEEF0F2u, Shadow = 0x1F0B1220u, Dark = false,
            Refs = Legible(RefPalette.Excel.Select(c => (uint)c.ToArgb()).ToArray(), 0xFFF7F8FAu),
        };
        internal static readonly CardTheme DarkTheme = new CardTheme {
            Pop = 0xFF20242Bu, PopLine = 0xFF333A44u, Ink = 0xFFEEF0F4u, Txt = 0xFFC7CCD4u,
            Muted = 0xFF828A95u, FBox = 0xFF12151Au, FLine = 0xFF2A2F37u, Err = 0xFFFF6369u,
            Accent = 0xFF6B97FFu, Line = 0xFF262A31u, Shadow = 0x59000000u, Dark = true,
            Refs = Legible(RefPalette.Excel.Select(c => (uint)c.ToArgb()).ToArray(), 0xFF12151Au),
        };
        /// <summary>The colour for a span carrying <paramref name="slot"/>:
        /// Muted beside no reference (opaque rows and the arrows that follow them).</summary>
        internal uint RefColour(int slot) => slot >= 0 ? Refs[slot % Refs.Length] : Muted;
        /// <summary>The contract, enforced HERE rather than once at a literal: whatever a
        /// caller hands in is pushed toward black (white on a dark ground) until it reads
        /// against the card ground (≥4.5:1), in at most 20 steps.</summary>
        private static uint[] Legible(uint[] cols, uint ground)
        {
            var @out = new uint[cols.Length];
            bool dark = Lum(ground) < 0.2;
            for (int i = 0; i < cols.Length; i++)
            {
                uint col = cols[i];
                // Each step moves 8% of the way toward black or white; after 20 steps the colour
                // is kept even if it still falls short of 4.5:1.
                for (int n = 0; n < 20 && Contrast(col, ground) < 4.5; n++)
                    col = Mix(col, dark ? 0xFFFFFFFFu : 0xFF000000u, 0.08);
                @out[i] = col;
            }
            return @out;
        }
        internal static uint Mix(uint a, uint b, double t)
        {
            // Each channel is blended and rounded separately; Mix(0xFF000000, 0xFFFFFFFF, 0.5)
            // gives 0xFF808080.
            byte Ch(int sh) => (byte)Math.Round((((a >> sh) & 0xFF) * (1 - t)) + (((b >> sh) & 0xFF) * t));
            // The result is always opaque, whatever alpha either input carried.
            return 0xFF000000u | ((uint)Ch(16) << 16) | ((uint)Ch(8) << 8) | Ch(0);
        }
        /// <summary>
        /// The colour's own alpha is replaced, not multiplied.
        /// </summary>
        internal static uint WithAlpha(uint c, byte a) => (c & 0xFFFFFFu) | ((uint)a << 24);
        /// <summary>sRGB relative luminance: below 0.2 a ground counts as dark.</summary>
        private static double Lum(uint c)
        {
            static double L(double c)
            {
                c /= 255;
                // Each channel is linearised by the sRGB curve before weighting, so pure white has
                // luminance 1 and pure black 0.
                return c <= 0.03928 ? c / 12.92 : Math.Pow((c + 0.055) / 1.055, 2.4);
            }
            return 0.2126 * L((c >> 16) & 0xFF) + 0.7152 * L((c >> 8) & 0xFF) + 0.0722 * L(c & 0xFF);
        }
        internal static double Contrast(uint a, uint b)
        {
            double l1 = Lum(a), l2 = Lum(b);
            // The 0.05 terms keep black from dividing by zero: white on black gives (1.05)/(0.05)
            // = 21.
            return (Math.Max(l1, l2) + 0.05) / (Math.Min(l1, l2) + 0.05);
        }
    }

    /// <summary>
    /// The card's PIXELS as a rendering list: pure geometry,
    /// no GDI, no screen coordinates, no ExcelDna reference — the seam drawn one
    /// step further, so the layout can be built and its list read without a window.
    /// </summary>
    internal abstract class CardOp { }
    internal sealed class CardRoundRect : CardOp
    {
        internal float X, Y, W, H, Radius, StrokeWidth;   // StrokeWidth 0 — no stroke
        internal uint Fill, Stroke;
    }
    internal sealed class CardFill : CardOp { internal float X, Y, W, H, Radius; internal uint Argb; }
    /// <summary>An OUTLINE, not a fill: the formula highlight on the range a card
    /// names. Same rounded-rectangle path seam as CardFill, so ink presence can be read
    /// without a window.</summary>
    internal sealed class CardOutline : CardOp
    {
        internal float X, Y, W, H, Width, Radius;
        internal uint Argb;
        internal bool Dashed;   // an unchecked consequence — "downstream"
    }
    internal sealed class CardText : CardOp
    {
        internal float X, Y;          // the text block's top-left
        internal CardFont Font;
        internal uint Argb;
        internal string Text = "";
    }

    /// <summary>
    /// The layout's output. W/H are the ops' own bounds; Inset nonzero only under
    /// side:"auto" (the HOST chart sits in the inset with the card behind it,
    /// TRANSPARENT over the host: the plot is the card's ground, not an island).
    /// </summary>
    internal sealed class CardLayout
    {
        internal float W, H, Inset;
        internal CardSide Side;
        internal readonly List<CardOp> Ops = new();
        internal int Rows;            // tuples actually drawn (the "+N more" row excluded)
        internal long More;           // tuples NOT drawn
    }
}
