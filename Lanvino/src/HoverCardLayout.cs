using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Lanvino
{
    /// <summary>The layout: text in, ops out. Every string is measured and fitted here - the painter draws what it is given. Works in dip, scaled once.</summary>
    internal static class HoverCardLayout
    {
        private const float Sp1 = 4f, Sp2 = 8f, Sp3 = 12f;      // (4 8 12), and nothing else
        internal const float MaxWidthDip = 440f;                 // a hard ceiling, whatever the room
        private const float MinWidthDip = 200f;
        internal const int MaxFormulaLines = 4;                  // the formula box's starting line bound; a longer formula truncates with an ellipsis
        private const float RadiusDip = 6f;
        internal const float AccentDip = 3f;                     // the flip side strip

        /// <summary>Laid out and then FITTED to a height: the formula, the rows, the note and the reason give up lines until the card fits.</summary>
        internal static CardLayout Build(CardModel m, CardTheme th, ICardText tx, float scale, float maxWidth, float maxHeight)
        {
            int rowCount = m.Rows.Count;
            int formulaLines = MaxFormulaLines, noteLines = 2, reasonLines = 3;
            // Yield, in order: the FORMULA down to one line, then the ROWS, then the edge NOTE, then the reason wraps, and last the formula's
            // final line. Full width always: we never narrow the card to fit height.
            while (true)
            {
                CardLayout l = BuildFitted(m, th, tx, scale, maxWidth, rowCount, formulaLines, noteLines, reasonLines);
                if (l.H <= maxHeight) return l;
                // The formula stops at one line here. Its last line only goes at the final step
                // below, after rows, note and reason have all yielded.
                if (formulaLines > 1) { formulaLines--; continue; }
                if (rowCount > 0) { rowCount--; continue; }
                if (noteLines > 0) { noteLines--; continue; }
                if (reasonLines > 1) { reasonLines--; continue; }
                if (formulaLines > 0) { formulaLines--; continue; }
                return l;
            }
        }

        private static CardLayout BuildFitted(CardModel m, CardTheme th, ICardText tx, float scale, float maxWidth,
                                              int rowCount, int formulaLines, int noteLines, int reasonLines)
        {
            // Rows dropped to save height join the model's own overflow in the "+N more" line. For
            // example, 2 from the model plus 3 cut gives "+5 more".
            long more = m.More + (m.Rows.Count - rowCount);
            float g = Sp1 * scale, p = Sp2 * scale, line = Sp3 * scale;
            float accent = HoverCardLayout.AccentDip * scale;       // the flip side strip, outside the padding
            float w = Math.Min(MaxWidthDip * scale, maxWidth);
            // This is the usable text width inside the padding on both sides and the accent strip.
            // At scale 1 and full width it is 440 - 24 - 3 = 413.
            float inner = w - 2f * line - accent;
            List<CardOp> o = new List<CardOp>();
            float x = line + accent, y = line, widest = 0f;

            List<(CardText t, float w)> valueTexts = new List<(CardText t, float w)>();
            float headH = tx.LineHeight(CardFont.Head);
            string name = m.Address;
            float nameW = tx.Width(name, CardFont.Head);
            // A trailing † marks a display-format value; an abstain shows no number - the card explains it below.
            string value = m.Abstain == null ? (m.Shown != null && m.ShownUnformatted ? m.Shown + " †" : m.Shown) : null;
            float valueW = value == null ? 0f : tx.Width(value, CardFont.Ui);
            // The value is shortened so the name keeps its full width and one `line` gap stays
            // between them.
            if (value != null && nameW + line + valueW > inner)
            {
                value = Fit(tx, value, CardFont.Ui, inner - nameW - line);
                valueW = tx.Width(value, CardFont.Ui);
            }
            o.Add(new CardText { X = x, Y = y, Text = name, Font = CardFont.Head, Argb = th.Ink });
            float headW = nameW + (value == null ? 0f : line + valueW);
            widest = Math.Max(widest, headW);
            // X is left unset here because the value is right-aligned once the final width is
            // known.
            CardText valueOp = value == null ? null : new CardText { Y = y + (headH - tx.LineHeight(CardFont.Ui)) / 2f, Text = value, Font = CardFont.Ui, Argb = m.ValueIsError ? th.Err : th.Txt };
            if (valueOp != null) o.Add(valueOp);
            y += headH;

            if (m.Abstain != null)              // the cell abstained (a date argument the evaluator can't reduce): say so and why
            {
                y += g;
                y = Para(o, tx, "No trace - " + m.Abstain, CardFont.Meta, th.Muted, x, y, inner, ref widest, reasonLines);
            }
            else if (m.Origin != null)          // mirrored / external: the rows appear once the target card opens
            {
                y += g;
                y = Para(o, tx, m.Origin, CardFont.Meta, th.Muted, x, y, inner, ref widest, reasonLines);
            }
            else if (m.IsConstant)              // a constant: no formula to show, and it says why
            {
                y += g;
                y = Para(o, tx, "A constant - no formula, nothing feeds it", CardFont.Meta, th.Muted, x, y, inner, ref widest, 1);
            }
            else if (m.FormulaText != null)
            {
                y += p;
                float charW = tx.Width("0", CardFont.Mono);
                // Columns are counted in "0" widths, assuming the mono font is fixed-pitch. The
                // width is floored at 1 so a zero measurement cannot divide by zero, and at least
                // 8 columns are always offered.
                int cols = Math.Max(8, (int)Math.Floor((inner - 2f * p) / Math.Max(1f, charW)));
                // With formulaLines at 0 the box is still drawn, but empty.
                List<List<FormulaRun>> fl = formulaLines > 0 ? Wrap(m.Runs, cols, formulaLines) : new List<List<FormulaRun>>();
                int longest = fl.Count == 0 ? 0 : fl.Max(fline => fline.Sum(run => run.Text.Length));
                // This is the box's natural width. It is only used to widen the card, because the
                // box itself is stretched to full width below.
                float fw = Math.Min(inner, longest * charW + 2f * p);
                float boxH = fl.Count * tx.LineHeight(CardFont.Mono) + 2f * g + g;   // a little more pad so the tail line's descenders (q, y, g) don't clip at the box's bottom edge
                CardRoundRect b = new CardRoundRect { X = x, Y = y, H = boxH, Radius = 4f * scale, Fill = th.FBox, Stroke = th.FLine, StrokeWidth = Math.Max(1f, scale) };
                o.Add(b);
                // The text starts one and a half g below the box top, while the box reserves 3g of
                // padding in total.
                float ty = y + g + g / 2f;
                List<CardOp> lineOps = new List<CardOp>();
                foreach (List<FormulaRun> f in fl)
                {
                    float tx2 = x + p;
                    foreach (FormulaRun r in f)
                    {
                        if (r.Text.Length == 0) continue;
                        lineOps.Add(new CardText { X = tx2, Y = ty, Text = r.Text, Font = CardFont.Mono, Argb = r.Slot >= 0 ? th.RefColour(r.Slot) : th.Txt });
                        // Runs are placed by character count, so every run on a line shares the
                        // same fixed advance.
                        tx2 += r.Text.Length * charW;
                    }
                    ty += tx.LineHeight(CardFont.Mono);
                }
                o.AddRange(lineOps);
                y += boxH;
                widest = Math.Max(widest, fw);
                // A negative W is the marker for "fill to the card width". It is resolved in the
                // final pass over the ops.
                b.W = -1f;  // full width - set once the width is known (below)
                // A gap between the box and the rows, when there are any.
                if (rowCount > 0 || more > 0) y += p;

                // The contribution rows, then "+N more".
                float rowH = Math.Max(tx.LineHeight(CardFont.Ui), tx.LineHeight(CardFont.MonoSmall));
                float mk = Sp2 * scale;             // the marker/chit side
                float textX = x + mk + p;
                foreach (CardRow r in m.Rows.Take(rowCount))
                {
                    float ry = y;
                    float my = ry + (rowH - mk) / 2f;
                    uint slotColour = th.RefColour(r.Slot);
                    // Inferred: the marker colour as a dashed outline; Opaque: a muted "?" badge.
                    switch (r.Tag)
                    {
                        case CardTag.Parsed: o.Add(new CardFill { X = x, Y = my, W = mk, H = mk, Radius = 2f * scale, Argb = slotColour }); break;
                        case CardTag.Inferred: o.Add(new CardOutline { X = x, Y = my, W = mk, H = mk, Width = Math.Max(1f, 1.25f * scale), Radius = 2f * scale, Argb = slotColour, Dashed = true }); break;
                        default:
                            // A dashed frame with a centred "?".
                            float bh = Math.Max(mk, tx.Width("?", CardFont.Badge) + 4f * scale);   // roomier for a bare "?"
                            o.Add(new CardOutline { X = x, Y = my - scale, W = bh, H = mk + 2f * scale, Width = Math.Max(1f, scale), Radius = 2f * scale, Argb = th.Muted, Dashed = true });
                            o.Add(new CardText { X = x + (bh - tx.Width("?", CardFont.Badge)) / 2f, Y = ry + (rowH - tx.LineHeight(CardFont.Badge)) / 2f, Text = "?", Font = CardFont.Badge, Argb = th.Muted });
                            break;
                    }
                    float addrY = ry + (rowH - tx.LineHeight(CardFont.MonoSmall)) / 2f;
                    float textY = ry + (rowH - tx.LineHeight(CardFont.Ui)) / 2f;           // body size within the row
                    float roleY = ry + (rowH - tx.LineHeight(CardFont.Meta)) / 2f;          // roles stay meta size
                    // This is the room from the text start to the right inner edge, which is inner
                    // minus the marker and its gap. Address, role and value share it.
                    float valueColumn = x + inner - textX;                                  // the value column is fixed for every row
                    string shownText = r.Tag == CardTag.Opaque ? null : r.Shown == null ? null : r.Shown + (r.Unformatted ? " †" : "");
                    float vw = shownText == null ? 0f : tx.Width(shownText, CardFont.Ui);
                    // A value never takes more than half the column, so the address always keeps
                    // at least the other half minus the gap.
                    if (shownText != null && vw > valueColumn * 0.5f) { shownText = Fit(tx, shownText, CardFont.Ui, valueColumn * 0.5f); vw = tx.Width(shownText, CardFont.Ui); }
                    float roleW = valueColumn - (shownText == null ? 0f : vw + line);       // the role takes what the value left
                    // The address gets the role's share as well. The role then only uses whatever
                    // the fitted address left over.
                    string shownAddress = Fit(tx, r.Address, CardFont.MonoSmall, roleW);    // the token gets what's left after the role
                    float addrW = tx.Width(shownAddress, CardFont.MonoSmall);
                    o.Add(new CardText { X = textX, Y = addrY, Text = shownAddress, Font = CardFont.MonoSmall, Argb = r.Tag == CardTag.Opaque ? th.Muted : th.Ink });
                    float rowW = addrW;
                    string roleText = r.Tag == CardTag.Opaque ? r.Reason : r.Tag == CardTag.Inferred ? "inferred - " + r.Reason : r.Role;
                    // An opaque row's reason goes on its own line at full column width, with no
                    // value beside it.
                    if (r.Tag == CardTag.Opaque && !string.IsNullOrEmpty(roleText))           // an opaque row: its reason as a second line
                    {
                        string rt = Fit(tx, roleText, CardFont.Meta, valueColumn);
                        o.Add(new CardText { X = textX, Y = ry + rowH, Text = rt, Font = CardFont.Meta, Argb = th.Muted });
                        rowW = Math.Max(rowW, tx.Width(rt, CardFont.Meta));
                        y += tx.LineHeight(CardFont.Meta);  // the second line adds height
                    }
                    else if (!string.IsNullOrEmpty(roleText) && roleW - addrW > p + 3f * tx.Width("0", CardFont.Meta))
                    {
                        string rt = Fit(tx, roleText, CardFont.Meta, roleW - addrW - p);
                        o.Add(new CardText { X = textX + addrW + p, Y = roleY, Text = rt, Font = CardFont.Meta, Argb = th.Muted });
                        rowW += p + tx.Width(rt, CardFont.Meta);
                    }
                    if (shownText != null)
                    {
                        // X is set later, so all row values line up on the card's right inner
                        // edge.
                        CardText vtext = new CardText { Y = textY, Text = shownText, Font = CardFont.Ui, Argb = r.IsError ? th.Err : th.Txt };
                        o.Add(vtext);
                        valueTexts.Add((vtext, vw));
                        rowW += line + vw;                                                  // the gap between role and value
                    }
                    widest = Math.Max(widest, mk + p + rowW);
                    y += rowH + g / 2f;                                                      // half an Sp1 between rows
                }
                if (more > 0)
                {
                    o.Add(new CardText { X = textX, Y = y, Text = string.Format("+{0:N0} more", more), Font = CardFont.Meta, Argb = th.Muted });
                    widest = Math.Max(widest, mk + p + tx.Width(string.Format("+{0:N0} more", more), CardFont.Meta));
                    y += tx.LineHeight(CardFont.Meta);
                }
            }

            // The edge note, wrapped to at most noteLines lines.
            if (noteLines > 0 && !string.IsNullOrEmpty(m.Note))
            {
                y += g;
                y = Para(o, tx, m.Note, CardFont.Meta, th.Muted, x, y, inner, ref widest, noteLines);
            }

            y += line;
            // Widths known: the paragraphs follow the widest line, and the value column is pinned to the full width - one alignment.
            float width = Math.Max(Math.Min(inner, widest), Math.Min(MinWidthDip * scale, w) - 2f * line - accent);
            float outer = width + 2f * line + accent;
            // Values are right-aligned against the final content width, so a narrow card still
            // keeps them flush.
            if (valueOp != null) valueOp.X = x + width - valueW;
            foreach ((CardText t, float tw) v in valueTexts) { CardText t = v.t; float tw = v.tw; t.X = x + width - tw; }
            foreach (CardOp op in o) if (op is CardRoundRect r && r.W < 0f) r.W = width;

            // Size is rounded up to whole pixels so the last line and the right edge are not cut
            // off.
            CardLayout l = new CardLayout { W = (float)Math.Ceiling(outer), H = (float)Math.Ceiling(y), Inset = (float)Math.Ceiling(HoverCardLayout.RadiusDip * scale), Rows = rowCount, More = more };
            l.Ops.AddRange(o);
            return l;
        }

        /// <summary>The drawing order: soft shadow, then fill + 1px neutral outline, then the accent strip on the pointed-at edge.</summary>
        internal static List<CardOp> Frame(CardLayout l, CardTheme th, float scale)
        {
            List<CardOp> o = new List<CardOp>();
            float inset = l.Inset, r = RadiusDip * scale;
            // Soft shadow: rounded rects at growing offsets, one scaled pixel lower.
            for (int s = 3; s >= 1; s--)
            {
                float grow = s * 1.5f * scale;
                // The outer passes are fainter, so the shadow decays with distance.
                byte a = (byte)((th.Shadow >> 24 & 0xFF) / (s + 1));      // a/4, a/3, a/2 from the outside in
                o.Add(new CardFill { X = inset - grow, Y = inset - grow + scale, W = l.W + 2f * grow, H = l.H + 2f * grow, Radius = r + grow, Argb = CardTheme.WithAlpha(th.Shadow, a) });
            }
            o.Add(new CardRoundRect { X = inset, Y = inset, W = l.W, H = l.H, Radius = r, Fill = th.Pop, Stroke = th.PopLine, StrokeWidth = Math.Max(1f, scale) });
            // The accent strip on the pointed-at edge - the side facing the cell.
            float ac = HoverCardLayout.AccentDip * scale;
            switch (l.Side)
            {
                // On the Left side the card sits left of the cell, so the strip goes on the card's
                // right edge, the one facing the cell.
                case CardSide.Left: o.Add(new CardFill { X = inset + l.W - ac, Y = inset, W = ac, H = l.H, Radius = 0f, Argb = th.Accent }); break;
                case CardSide.Below: o.Add(new CardFill { X = inset, Y = inset, W = l.W, H = ac, Radius = 0f, Argb = th.Accent }); break;
                case CardSide.Above: o.Add(new CardFill { X = inset, Y = inset + l.H - ac, W = l.W, H = ac, Radius = 0f, Argb = th.Accent }); break;
                // Right, and any other value, puts the strip on the left edge.
                default: o.Add(new CardFill { X = inset, Y = inset, W = ac, H = l.H, Radius = 0f, Argb = th.Accent }); break;
            }
            return o;
        }

        /// <summary>Wraps a paragraph into at most maxLines lines; the overflow is fitted with an ellipsis.</summary>
        private static float Para(List<CardOp> o, ICardText tx, string text, CardFont f, uint argb,
                                  float x, float y, float width, ref float widest, int maxLines)
        {
            float h = tx.LineHeight(f);
            string[] words = text.Split(' ');
            StringBuilder line = new StringBuilder();
            int lines = 0;
            for (int i = 0; i < words.Length; i++)
            {
                string cand = line.Length == 0 ? words[i] : line + " " + words[i];
                // The first word of a line is always taken, even when it is too wide. It is then
                // shortened when that line is emitted.
                if (tx.Width(cand, f) <= width || line.Length == 0)
                {
                    line.Clear().Append(cand);
                }
                else
                {
                    // On the last allowed line, everything that remains is joined and fitted with
                    // an ellipsis. With maxLines 1, the first overflow ends the paragraph this
                    // way.
                    if (lines == maxLines - 1)
                    {
                        string rest = line + " " + string.Join(" ", words.Skip(i));
                        string fitted = Fit(tx, rest, f, width);
                        o.Add(new CardText { X = x, Y = y, Text = fitted, Font = f, Argb = argb });
                        widest = Math.Max(widest, tx.Width(fitted, f));
                        return y + h;
                    }
                    o.Add(new CardText { X = x, Y = y, Text = line.ToString(), Font = f, Argb = argb });
                    widest = Math.Max(widest, tx.Width(line.ToString(), f));
                    y += h;
                    lines++;
                    line.Clear().Append(words[i]);
                }
            }
            if (line.Length > 0)
            {
                // The final line still passes through Fit, in case a single word is wider than the
                // paragraph.
                string s = Fit(tx, line.ToString(), f, width);
                o.Add(new CardText { X = x, Y = y, Text = s, Font = f, Argb = argb });
                widest = Math.Max(widest, tx.Width(s, f));
                y += h;
            }
            return y;
        }

        /// <summary>The bounded formula wrap: the formula wraps up to maxLines lines and a longer one truncates with an ellipsis. A plain run breaks after a comma, semicolon, operator, bracket or space; a part longer than a line is force-wrapped at cols.</summary>
        internal static List<List<FormulaRun>> Wrap(IReadOnlyList<FormulaRun> runs, int cols, int maxLines)
        {
            // Break a plain run after each break mark.
            List<FormulaRun> parts = new List<FormulaRun>();
            foreach (FormulaRun r in runs)
            {
                // A reference run is never split at break marks. It can still be force-wrapped
                // below, and its pieces keep the slot so their colour stays the same.
                if (r.Slot >= 0) { parts.Add(r); continue; }   // a token is a unit
                int start = 0;
                for (int i = 0; i < r.Text.Length; i++)
                    if (",;+-*/^&=<>( ".IndexOf(r.Text[i]) >= 0)
                    {
                        // The break mark stays at the end of the part, so a line ends after the
                        // comma or operator rather than before it.
                        parts.Add(new FormulaRun(r.Text.Substring(start, i - start + 1), -1));
                        start = i + 1;
                    }
                if (start < r.Text.Length) parts.Add(new FormulaRun(r.Text.Substring(start), -1));
            }
            List<List<FormulaRun>> lines = new List<List<FormulaRun>>();
            List<FormulaRun> line = new List<FormulaRun>();
            int w = 0;
            bool truncated = false;
            foreach (FormulaRun p in parts)
            {
                FormulaRun q = p;
                while (true)
                {
                    if (w + q.Text.Length <= cols) { line.Add(q); w += q.Text.Length; break; }
                    // A part reaches this point only when it overflows an empty line. The first
                    // cols characters are placed, and the loop carries on with the remainder.
                    if (w == 0)                       // a part longer than a line: force-wrap it
                    {
                        line.Add(new FormulaRun(q.Text.Substring(0, cols), q.Slot));
                        q = new FormulaRun(q.Text.Substring(cols), q.Slot);
                    }
                    lines.Add(line);
                    line = new List<FormulaRun>();
                    w = 0;
                    // Truncation is only flagged while text is still waiting to be placed, so a
                    // formula that exactly fills maxLines gets no ellipsis.
                    if (lines.Count == maxLines)
                    {
                        truncated = true;
                        break;
                    }
                    if (q.Text.Length == 0) break;
                }
                if (truncated) break;
            }
            if (!truncated && line.Count > 0) lines.Add(line);
            if (truncated)
            {
                List<FormulaRun> tail = lines[lines.Count - 1];
                // Replace the tail's end with an honest ellipsis.
                int len = tail.Sum(r => r.Text.Length);
                // The tail is trimmed from its end until the ellipsis fits within cols. For
                // example, with cols 10 and a 10-character tail, one character is cut and the "…"
                // added, leaving 10.
                while (len + 1 > cols && tail.Count > 0)
                {
                    FormulaRun last = tail[tail.Count - 1];
                    int cut = Math.Min(last.Text.Length, len + 1 - cols);
                    tail.RemoveAt(tail.Count - 1);
                    if (last.Text.Length > cut)
                        tail.Add(new FormulaRun(last.Text.Substring(0, last.Text.Length - cut), last.Slot));
                    len -= cut;
                }
                tail.Add(new FormulaRun("…", -1));
            }
            return lines;
        }

        /// <summary>Shortens with an ellipsis to fit a width - binary search over length.</summary>
        internal static string Fit(ICardText tx, string s, CardFont f, float width)
        {
            // Text that already fits is returned unchanged, with no ellipsis.
            if (tx.Width(s, f) <= width) return s;
            int lo = 0, hi = s.Length;
            while (lo < hi)
            {
                // The upper midpoint keeps the search moving when lo = mid. It relies on width
                // growing with length, and finds the longest prefix that still fits with "…".
                int mid = (lo + hi + 1) / 2;
                if (tx.Width(s.Substring(0, mid) + "…", f) <= width) lo = mid; else hi = mid - 1;
            }
            // When not even one character fits, a bare "…" is returned, even if it is itself wider
            // than width.
            return lo == 0 ? "…" : s.Substring(0, lo) + "…";
        }
    }
}
