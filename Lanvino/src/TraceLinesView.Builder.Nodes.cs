using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    internal sealed partial class TraceLinesView
    {
        private sealed partial class Builder
        {
            /// <summary>
            /// A trace answer's nodes in the engine's order, with its true count, its refusal (null when it
            /// answered), the books it could not read, and the colour slots of the formula's references.
            /// </summary>
            private List<Node> Nodes(string json, out long total, out string refused, out string booksNote, out RefSlots slots)
            {
                var nodes = new List<Node>();
                total = 0; refused = booksNote = null; slots = new RefSlots();
                if (string.IsNullOrEmpty(json)) { refused = "the engine gave no answer"; return nodes; }
                JsonElement root;
                try { root = TraceFollow.ParsePrecedents(json).Root; }
                catch (Exception ex) { refused = "the engine's answer could not be read (" + ex.Message + ")"; return nodes; }
                if (!JsonRead.Flag(root, "ok")) { refused = JsonRead.Str(root, "error") ?? JsonRead.Str(root, "code") ?? "the engine refused"; return nodes; }
                booksNote = JsonRead.Str(root, "books_note");
                slots = RefSlots.Assign(root);
                if (root.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                    foreach (var c in children.EnumerateArray())
                    {
                        string kind = JsonRead.Str(c, "kind") ?? "", sheet = JsonRead.Str(c, "sheet") ?? "", a1 = JsonRead.Str(c, "address") ?? "";
                        int row = (int)(JsonRead.Long(c, "row") ?? 0), col = (int)(JsonRead.Long(c, "col") ?? 0);
                        var n = new Node { Row = row, R1 = row, C1 = col, R2 = row, C2 = col, Sheet = sheet, Book = JsonRead.Str(c, "book"),
                            Ord = (int)(JsonRead.Long(c, "ord") ?? 0), Slot = slots.Of(c), Roles = slots.RolesOf(c), Tokens = slots.TokensOf(c) };
                        if (c.TryGetProperty("extent", out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 4)
                            (n.R1, n.C1, n.R2, n.C2) = (e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32(), e[3].GetInt32());
                        n.IsRange = n.R2 > n.R1 || n.C2 > n.C1;
                        // A range is drawn as a marked range; the name is its spelling in the formula.
                        n.Ty = n.IsRange ? "marked_range" : kind;
                        n.Name = slots.WrittenRangeOf(c) ?? JsonRead.Str(c, "via_name") ?? a1;
                        if (kind.StartsWith("opaque", StringComparison.Ordinal)) n.Opaque = JsonRead.Str(c, "label") ?? kind.Replace('_', ' ');
                        n.Text = sheet.Length == 0 || SameSheet(sheet) ? a1 : sheet + "!" + a1;
                        if (n.Book != null)
                        {
                            n.BookName = XBook.LiveNameOf(n.Book) ?? n.Book;
                            n.BookText = "[" + n.BookName + "]" + sheet + "!" + a1;
                        }
                        nodes.Add(n);
                    }
                total = Math.Max(nodes.Count, JsonRead.Long(root, "total_children") ?? nodes.Count);
                return nodes;
            }

            /// <summary>Whether a node takes a planned end: a cell or range of this sheet and book.</summary>
            private bool Admit(Node n) => n.Opaque == null && n.Book == null && n.Row > 0 && SameSheet(n.Sheet);

            /// <summary>A precedent's line in its reference's colour; a slot of -1 keeps the node's own.</summary>
            private void Target(Node n, int slot = -1)
            {
                _slot = slot >= 0 ? slot : n.Slot;
                _order = n.Ord > 0 ? n.Ord : _slot + 1;
                LineFrom(n, RefPalette.Slot(_slot), _inferred ? Tag.Inferred : Tag.Reference, FlowDir.In);
                _order = 0;
                _slot = -1;
            }

            /// <summary>A precedent past the view, drawn like one in it unless it lies past the lines' reach; `drawn` hears its order.</summary>
            private void FarAbout(Node n, double dist, Action<int> drawn, int slot)
            {
                if (dist > Reach) { _unplaced++; return; }
                Target(n, slot);
                drawn(n.Ord);
            }

            /// <summary>One node's line and boxes, a range or a cell; a drawn dependent waits for its number.</summary>
            private bool LineFrom(Node n, Color colour, Tag tag, FlowDir dir)
            {
                int curves = _scene.Curves.Count, beside = _scene.Beside.Count;
                if (!Boxing(n.R1, n.C1, n.R2, n.C2, () => n.IsRange ? RangeLine(n, colour, tag, dir) : CellLine(n.R1, n.C1, colour, tag, dir))) return false;
                if (dir == FlowDir.In) { _precLines++; return true; }
                _depLines++;
                _depNumbers.Add((n, _scene.Curves.Count > curves ? _scene.Curves[_scene.Curves.Count - 1] : null,
                    _scene.Beside.Count > beside ? _scene.Beside[_scene.Beside.Count - 1] : null));
                return true;
            }

            /// <summary>Draws the first OffCap of a nearest-first list; returns how many it drew.</summary>
            private static int DrawNearest(int count, Action<int> draw)
            {
                int n = Math.Min(count, OffCap);
                for (int i = 0; i < n; i++) draw(i);
                return n;
            }

            private static PointF Nearest(OverlayRect r, PointF p) => new PointF(Math.Max(r.L, Math.Min(r.R, p.X)), Math.Max(r.T, Math.Min(r.B, p.Y)));

            /// <summary>A number bubble's box, as SourceMark draws it at that point.</summary>
            private RectangleF BubbleAround(PointF at, int number) =>
                new OverlayScene.LabelItem { At = at, Text = number.ToString(CultureInfo.CurrentCulture), Size = 8f * _ui, Square = true }.Box();

            /// <summary>Whether a box sits on a dependent's drawn line, where a number would hide it.</summary>
            private bool OnDayE(RectangleF box) => _scene.Curves.Concat(_scene.Rungs).Where(c => c.Flow == FlowDir.Out)
                .Any(c => c.Segments.Any(p => CurveHitsBox(p.P0, p.P1, p.P2, p.P3, box, 8)));

            /// <summary>One conditional call of the bundle: its references in a branch not taken boxed asleep, an unknown branch said.</summary>
            private void Evaluated(ContribAnswer call, List<Node> nodes)
            {
                if (!call.Supported) { _notes.Add(call.Function + ": live branch not known - " + (call.Reason ?? "the engine declined")); return; }
                if (call.Inferred && !_caveats.Contains(InferredBranch)) _caveats.Add(InferredBranch);
                var asleep = Sleepers(call, nodes);
                if (asleep == null) return;
                foreach (var kv in asleep)
                {
                    var n = kv.Key;
                    if (!Hidden(n) && !_boxesOfRef.ContainsKey((n.R1, n.C1, n.R2, n.C2))) Boxing(n.R1, n.C1, n.R2, n.C2, () => BoxRow(n.R1, n.C1, n.R2, n.C2, kv.Value));
                }
            }

            private const string InferredBranch = "inferred: IF branch read from the last calculated value";

            /// <summary>A reference in a branch not in use: boxed grey where it shows, labelled with why; no line.</summary>
            private bool BoxRow(int r1, int c1, int r2, int c2, string why)
            {
                _asleep++;
                OverlayRect? first = null;
                foreach (var p in _panes)
                {
                    int t = Math.Max(r1, p.Row), l = Math.Max(c1, p.Col), b = Math.Min(r2, p.Row + p.NRows - 1), r = Math.Min(c2, p.Col + p.NCols - 1);
                    if (t <= b && l <= r && AddBox(p, t, l, b, r, (r1, c1, r2, c2), AsleepInk, Tag.Inferred) is { } box) first ??= box;
                }
                if (first is not { } f) { _asleepOff++; return false; }
                _asleepLabels.Add(FitLabel(new PointF(f.L, f.T), LabelAnchor.Above, "asleep: " + why, AsleepInk, 9.9f));
                return true;
            }

            /// <summary>
            /// The cells that feed the number, from the engine's runs: each visible cell its own line (a big
            /// block one box), cells inside a bracketed range marked only, the rest nearest first.
            /// </summary>
            private void Narrowed(IReadOnlyList<FocusHighlight.Ref> reads, long? total)
            {
                var tag = _inferred ? Tag.Inferred : Tag.Confirmed;
                var off = new List<FocusHighlight.Ref>();
                long seen = 0;
                _offCands.Clear(); _offSeen.Clear(); _offBar = double.MaxValue;
                foreach (var r in reads)
                {
                    if (r.Rect is not { } rc) continue;
                    if (!SameSheet(r.Sheet)) { seen++; Away("→ " + Spelled(r), false, new PeekRef(null, r.Sheet, rc.R1, rc.C1)); continue; }
                    _runInRange = InRange(_marked, rc);
                    if (_runInRange && _met >= MarkCap) { _marksMore += (int)Math.Min(int.MaxValue, (long)(rc.R2 - rc.R1 + 1) * (rc.C2 - rc.C1 + 1)); continue; }
                    int boxes = _scene.Boxes.Count;
                    foreach (var p in _panes) seen += VisiblePart(p, rc, tag);
                    if (_runInRange) _met += _scene.Boxes.Count - boxes;
                    else if (!OnSpan(rc.R1, rc.C1, rc.R2, rc.C2)) off.Add(r);
                    _runInRange = false;
                }
                // The off-screen runs are walked within a budget, keeping the nearest cells.
                var cur = new RunCursor(off);
                long scan = Math.Min(cur.Count, (long)OffTries * SpreadMax);
                for (long i = 0; i < scan; i++) { var (_, row, col) = cur.Next(); AddCand(row, col); }
                var cands = SortedCands();
                int drawn = DrawNearest(cands.Count, i =>
                {
                    var (_, _, row, col) = cands[i];
                    _slot = _refSlots.Containing(null, _s.Sheet, row, col);
                    _order = _refSlots.OrdContaining(null, _s.Sheet, row, col);
                    if (CellLine(row, col, _dotted ? TraceColours.Precedent : RefPalette.Slot(_slot), tag, FlowDir.In)) _precLines++;
                    _order = 0;
                    _slot = -1;
                });
                long more = cur.Count - drawn + (total is long t && t > seen + cur.Count ? t - seen - cur.Count : 0);
                _precMore += (int)Math.Min(int.MaxValue, more);
            }
        }
    }
}
