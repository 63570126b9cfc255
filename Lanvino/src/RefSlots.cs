/*
 * Turns one evaluation response into lookup tables for one host formula. Assign walks the
 * response's "structure" tree in source order to collect references, comparison operators and
 * functions. It then matches each reference, ordered by span start, against the placed nodes in
 * the response's "children". Home-sheet nodes of the host book that one reference hits share one
 * slot: a slot already given, else the response's own "slot", else the next free number. Home
 * nodes that no reference reached get slots afterwards, and callers then query by node (Of,
 * TokensOf, RolesOf, WrittenRangeOf) or by cell (Containing, OrdContaining).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    // The slot of every placed reference of one host formula, taken from ONE evaluation response.
    internal sealed class RefSlots
    {
        /// <summary>
        /// Next free slot number, kept one above the highest slot assigned so far.
        /// </summary>
        private int _next;
        /// <summary>
        /// Slot per node, keyed by Key (book, sheet and rectangle), so two elements describing the
        /// same rectangle share an entry.
        /// </summary>
        private readonly Dictionary<string, int> _slots = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// One entry per home-sheet child in response order; Book is always null because those
        /// children are filtered to the host book, so PlaceOf matches only a null book.
        /// </summary>
        private readonly List<(string Book, string Sheet, int Top, int Left, int Bottom, int Right, int Slot, int Ord)> _places = new List<(string, string, int, int, int, int, int, int)>();
        /// <summary>
        /// Host-formula span of each reference that received a slot, with that slot as Identity; a
        /// reference without a usable span adds nothing.
        /// </summary>
        internal readonly List<(int Start, int End, int Identity)> Spans = new List<(int, int, int)>();
        /// <summary>
        /// Written text of each directly referenced range, keyed by Key; the first reference to a
        /// range keeps its text.
        /// </summary>
        private readonly Dictionary<string, string> _writtenRanges = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _functions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Every comparison operator in the host formula, ordered by its start offset. Text is the
        // operator's source span in the host formula; an operator without token or source text is absent.
        internal readonly List<Comparison> Comparisons = new List<Comparison>();

        // The formula's single-cell reference operands in the host book, keyed by the "sheet\x01row,col"
        // key: the operand's source TOKEN and the operand TEXT of its source span.
        internal readonly Dictionary<string, (string Token, string Text)> RefTokens =
            new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The root's "formula" text; the offsets in Comparisons and Spans index into it.
        /// </summary>
        internal string FormulaText { get; private set; } = "";

        /// <summary>
        /// Distinct reference tokens per placed node of any book or sheet, in the order the
        /// references were visited.
        /// </summary>
        private readonly Dictionary<string, List<string>> _tokens =
            new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Distinct argument roles per placed node, gathered like _tokens from references that
        /// carry "role" or "arg_excel".
        /// </summary>
        private readonly Dictionary<string, List<ArgRole>> _roles =
            new Dictionary<string, List<ArgRole>>(StringComparer.OrdinalIgnoreCase);

        // The functions the host formula references, upper-cased.
        internal IReadOnlyCollection<string> Functions => _functions;

        // Whether the host formula contains an operand-selector function (CHOOSE/SWITCH/IF/...).
        internal bool HasSelector { get; private set; }

        /// <summary>
        /// Membership is case-insensitive, so "if" in the response also sets HasSelector.
        /// </summary>
        internal static readonly HashSet<string> SelectorFns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "CHOOSE", "SWITCH", "IF", "IFS", "IFERROR", "IFNA" };

        private static readonly HashSet<string> ComparisonOps = new HashSet<string>(StringComparer.Ordinal) { "=", "<>", "<", ">", "<=", ">=" };

        // Whether an operator's operand is an array or volatile. Descends reference-operand positions
        // only through non-function nodes: a multi-ref or multi-cell reference, or an array node, is an
        // array operand; a volatile function anywhere below makes the operand volatile.
        internal static void CollectOperandShape(JsonElement n, bool operandPath, ref bool array, ref bool volatileOp)
        {
            string kind = JsonRead.Str(n, "kind");
            // Reference shape is read only while the path has not passed through a function, so a
            // ref inside SUM(...) leaves array unchanged.
            if (kind == "ref" && operandPath)
            {
                // A multi-node ref, or a multi-cell node, is an array reference operand.
                if (n.TryGetProperty("refs", out var refs) && refs.ValueKind == JsonValueKind.Array && refs.GetArrayLength() > 1) array = true;
                if (n.TryGetProperty("node", out var rn) && rn.ValueKind == JsonValueKind.Object)
                {
                    // Example: extent [1,1,2,2] has Top 1 and Bottom 2, so the operand is an
                    // array.
                    var rr = Rect(rn);
                    if (rr.Top != rr.Bottom || rr.Left != rr.Right) array = true;
                }
            }
            // The array-node and volatile checks are not gated by operandPath, so they also apply
            // below a function.
            if (kind == "array") array = true;
            if (kind == "func" && JsonRead.Flag(n, "volatile")) volatileOp = true;
            // Once a func node is entered, operandPath stays false for its whole subtree.
            if (n.TryGetProperty("children", out var children) && children.ValueKind == JsonValueKind.Array)
                foreach (var c in children.EnumerateArray())
                    CollectOperandShape(c, operandPath && kind != "func", ref array, ref volatileOp);
        }

        // The local slot of `n`, or -1 when no slot was assigned there.
        internal int Of(JsonElement n) => _slots.TryGetValue(Key(n), out var s) ? s : -1;

        // The slot of the place holding the cell, or -1 when none does.
        internal int Containing(string book, string sheet, int row, int col) =>
            PlaceOf(book, sheet, row, col) is { } hit ? hit.Item1 : -1;

        /// <summary>
        /// Ord of the place holding the cell, found by the same two passes, or 0 when none does.
        /// </summary>
        internal int OrdContaining(string book, string sheet, int row, int col) =>
            PlaceOf(book, sheet, row, col) is { } hit ? hit.Item2 : 0;

        /// <summary>
        /// Returns the matching place's (slot, ord); book and sheet compare case-insensitively, and
        /// a null book equals a null book.
        /// </summary>
        private (int, int)? PlaceOf(string book, string sheet, int row, int col)
        {
            // Pass 1 is a place that is exactly the cell; pass 2 is any place whose rectangle holds it.
            bool SameSheet((string Book, string Sheet, int Top, int Left, int Bottom, int Right, int Slot, int Ord) p) =>
                string.Equals(book, p.Book, StringComparison.OrdinalIgnoreCase)
                && string.Equals(sheet, p.Sheet, StringComparison.OrdinalIgnoreCase);

            // The exact pass runs first so a single-cell place beats an earlier, larger place:
            // with a (1,1)-(3,3) place as slot 0 before a (2,2) place as slot 1, cell (2,2) gives
            // 1 and (3,3) gives 0.
            foreach (var p in _places)
                if (SameSheet(p) && p.Top == row && p.Bottom == row && p.Left == col && p.Right == col)
                    return (p.Slot, p.Ord);
            // Among several enclosing places, the first in response order wins.
            foreach (var p in _places)
                if (SameSheet(p) && row >= p.Top && row <= p.Bottom && col >= p.Left && col <= p.Right)
                    return (p.Slot, p.Ord);
            return null;
        }

        /// <summary>
        /// Null for nodes that are not directly written ranges, for ranges reached through a
        /// defined name, and for ranges without a valid span.
        /// </summary>
        internal string WrittenRangeOf(JsonElement n) =>
            _writtenRanges.TryGetValue(Key(n), out var s) ? s : null;

        /// <summary>
        /// Key for RefTokens; unlike Key it has no book part and names one cell.
        /// </summary>
        internal static string RefKey(string sheet, int row, int col) => $"{sheet}\x01{row},{col}";

        /// <summary>
        /// Returns an empty list, never null, for nodes without tokens.
        /// </summary>
        internal IReadOnlyList<string> TokensOf(JsonElement n) =>
            _tokens.TryGetValue(Key(n), out var t) ? t : Array.Empty<string>();

        internal IReadOnlyList<ArgRole> RolesOf(JsonElement n) =>
            _roles.TryGetValue(Key(n), out var r) ? r : Array.Empty<ArgRole>();

        /// <summary>
        /// The order of steps matters: the structure walk must fill refs before matching, and
        /// reference slots are given before the leftover home children take carried or fresh ones.
        /// </summary>
        internal static RefSlots Assign(JsonElement response)
        {
            var result = new RefSlots();
            // Empty when the root or its sheet is missing; then no child qualifies, because Placed
            // requires a non-empty sheet.
            var home = response.TryGetProperty("root", out var rt) ? (JsonRead.Str(rt, "sheet") ?? "") : "";
            // The placed nodes on the home sheet of the host's own book: these take slots.
            var children = response.TryGetProperty("children", out var ch) && ch.ValueKind == JsonValueKind.Array
                ? ch.EnumerateArray().Where(n => Placed(n) && JsonRead.Str(n, "book") == null
                    && string.Equals(home, JsonRead.Str(n, "sheet"), StringComparison.OrdinalIgnoreCase)).ToList()
                : new List<JsonElement>();
            // Every ref node of the structure in source preorder; re-sorted by span before
            // matching.
            var refs = new List<JsonElement>();
            var formulaText = JsonRead.Str(rt, "formula") ?? "";
            result.FormulaText = formulaText;

            // The host formula text under a [start, end) span property, or null when absent or out of range.
            string SpanText(JsonElement item, string key)
            {
                // Any shape other than a two-element array yields null.
                if (!item.TryGetProperty(key, out var span) || span.ValueKind != JsonValueKind.Array || span.GetArrayLength() != 2)
                    return null;
                int start = span[0].GetInt32();
                int end = span[1].GetInt32();
                // Example: for a 10-character formula, [3,5] gives the 2 characters at offsets 3
                // and 4, while [5,5] or [8,11] give null.
                if (start < 0 || end <= start || end > formulaText.Length)
                    return null;
                return formulaText.Substring(start, end - start);
            }

            // Walks the formula structure in source order: collects references, reference tokens,
            // comparison operators, functions and selectors.
            void CollectStructure(JsonElement arr)
            {
                // Items are pushed in reverse so they pop in source order, giving a preorder walk
                // with each node before its children.
                var pending = new Stack<JsonElement>(arr.EnumerateArray().Reverse());
                while (pending.Count > 0)
                {
                    var item = pending.Pop();
                    string kind = JsonRead.Str(item, "kind");
                    if (kind == "ref")
                    {
                        refs.Add(item);
                        // A token and non-empty source text are both required before the operand
                        // is recorded in RefTokens.
                        string token = JsonRead.Str(item, "token");
                        if (token != null && token.Length > 0)
                        {
                            string text = SpanText(item, "source_span");
                            if (text != null && text.Length > 0 && item.TryGetProperty("node", out var refNode)
                                && refNode.ValueKind == JsonValueKind.Object && JsonRead.Str(refNode, "book") == null)
                            {
                                string sheet = JsonRead.Str(refNode, "sheet");
                                if (!string.IsNullOrEmpty(sheet))
                                {
                                    var (top, left, bottom, right) = Rect(refNode);
                                    // Only a single cell with a positive row in the host book is
                                    // keyed; a later ref to the same cell overwrites the earlier
                                    // token and text.
                                    if (top > 0 && top == bottom && left == right)
                                        result.RefTokens[RefKey(sheet, top, left)] = (token, text);
                                }
                            }
                        }
                    }
                    else if (kind == "op")
                    {
                        string op = JsonRead.Str(item, "op");
                        // Only the six comparison operators are recorded, but the children of
                        // every op are still walked.
                        if (op != null && ComparisonOps.Contains(op))
                        {
                            string token = JsonRead.Str(item, "token");
                            if (token != null && token.Length > 0)
                            {
                                string text = SpanText(item, "source_span");
                                // This second lookup only fetches the span that SpanText already
                                // validated, for its start offset.
                                if (text != null && text.Length > 0 && item.TryGetProperty("source_span", out var opSpan))
                                {
                                    bool array = false;
                                    bool volatileOp = false;
                                    // The shape is computed from the operator node down, so
                                    // operands on both sides count.
                                    CollectOperandShape(item, true, ref array, ref volatileOp);
                                    result.Comparisons.Add(new Comparison(op, text, token, JsonRead.Str(item, "eval_sheet"), opSpan[0].GetInt32(), array, volatileOp));
                                }
                            }
                        }
                    }
                    if (kind == "func")
                    {
                        string fn = JsonRead.Str(item, "func");
                        // Stored upper-cased, although the set's comparer already ignores case.
                        if (fn != null) result._functions.Add(fn.ToUpperInvariant());
                        if (fn != null && SelectorFns.Contains(fn)) result.HasSelector = true;
                    }
                    // Children are pushed last-first so the first child pops next, before any
                    // later sibling of this node.
                    if (item.TryGetProperty("children", out var kids) && kids.ValueKind == JsonValueKind.Array)
                    {
                        var list = kids.EnumerateArray().ToList();
                        for (int i = list.Count - 1; i >= 0; i--)
                            pending.Push(list[i]);
                    }
                }
            }

            // Without a "structure" array, refs, RefTokens, Comparisons and Functions stay empty,
            // and slots come only from the leftover-children loop.
            if (response.TryGetProperty("structure", out var st) && st.ValueKind == JsonValueKind.Array) CollectStructure(st);
            // List.Sort is not stable, so comparisons sharing a start offset may end in either
            // order.
            result.Comparisons.Sort((x, y) => x.Start.CompareTo(y.Start));
            // All placed children of any book or sheet; these serve tokens and roles, while the
            // home-only children decide slots.
            var placed = response.TryGetProperty("children", out var pc) && pc.ValueKind == JsonValueKind.Array
                ? pc.EnumerateArray().Where(Placed).ToList() : new List<JsonElement>();
            // OrderBy is stable: refs without a span go last and ties keep source order, so
            // earlier references claim fresh slots first.
            foreach (var r in refs.OrderBy(x => Span(x)?.Start ?? int.MaxValue))
            {
                // The reference's targets are its own node plus each object in its "refs" list.
                var u = new List<JsonElement>();
                if (r.TryGetProperty("node", out var nd) && nd.ValueKind == JsonValueKind.Object) u.Add(nd);
                if (r.TryGetProperty("refs", out var rs) && rs.ValueKind == JsonValueKind.Array) u.AddRange(rs.EnumerateArray().Where(n => n.ValueKind == JsonValueKind.Object));
                // A range written in the host formula (not through a defined name): its written text.
                if (r.TryGetProperty("node", out var nk) && JsonRead.Str(nk, "kind") == "range" && JsonRead.Str(nk, "via_name") == null)
                    if (Span(r) is { } sp && JsonRead.Str(rt, "formula") is { } host && sp.Start >= 0 && sp.End <= host.Length)
                    {
                        // The offsets come from the ref's "span" and are checked against the root
                        // formula before slicing.
                        string nkKey = Key(nk);
                        if (!result._writtenRanges.ContainsKey(nkKey)) result._writtenRanges[nkKey] = host.Substring(sp.Start, sp.End - sp.Start);
                    }
                var role = JsonRead.Str(r, "role");
                var roleCat = JsonRead.Str(r, "role_cat");
                var argExcel = JsonRead.Str(r, "arg_excel");
                // A target matches a placed node by exact Key first, then the first placed node
                // whose rectangle contains it; unmatched targets are skipped.
                foreach (var target in u.Where(Placed))
                {
                    var hit = placed.FirstOrDefault(n => Key(n) == Key(target));
                    if (hit.ValueKind == JsonValueKind.Undefined)
                        hit = placed.FirstOrDefault(n => Contains(n, target));
                    if (hit.ValueKind == JsonValueKind.Undefined) continue;
                    var tok = JsonRead.Str(r, "token");
                    if (tok != null && tok.Length > 0)
                    {
                        if (!result._tokens.TryGetValue(Key(hit), out var ts))
                            result._tokens[Key(hit)] = ts = new List<string>();
                        // Tokens are deduplicated per node; roles below are deduplicated with
                        // ArgRole's own equality.
                        if (!ts.Contains(tok)) ts.Add(tok);
                    }
                    if (role != null || argExcel != null)
                    {
                        if (!result._roles.TryGetValue(Key(hit), out var rl))
                            result._roles[Key(hit)] = rl = new List<ArgRole>();
                        var rk = new ArgRole(role, roleCat, argExcel);
                        if (!rl.Contains(rk)) rl.Add(rk);
                    }
                }
                // A second matching pass runs against the home-sheet children only; these hits
                // decide the slot.
                var hits = new List<JsonElement>();
                foreach (var target in u.Where(Placed))
                {
                    var hit = children.FirstOrDefault(n => Key(n) == Key(target));
                    if (hit.ValueKind == JsonValueKind.Undefined)
                        hit = children.FirstOrDefault(n => Contains(n, target));
                    if (hit.ValueKind != JsonValueKind.Undefined) hits.Add(hit);
                }
                if (hits.Count != 0)
                {
                    // An already assigned slot wins, then a slot the response carries, then a fresh one.
                    int slot = hits.Select(n => result.Of(n)).Where(n => n >= 0).DefaultIfEmpty(-1).First();
                    if (slot < 0)
                    {
                        // Consulted only when no hit has a slot yet; the first hit carrying a
                        // "slot" value supplies it.
                        long? carried = hits.Select(n => JsonRead.Long(n, "slot")).FirstOrDefault(v => v.HasValue);
                        slot = carried.HasValue ? (int)carried.Value : result._next;
                    }
                    // Example: a carried slot 4 with _next at 1 raises _next to 5, so later fresh
                    // slots stay above it.
                    result._next = Math.Max(result._next, slot + 1);
                    foreach (var hit in hits) result._slots[Key(hit)] = slot;
                    // A reference with no home-sheet hit gets no slot and leaves no span.
                    if (Span(r) is { } span) result.Spans.Add((span.Start, span.End, slot));
                }
            }
            // Children no reference reached get a carried or fresh slot here, and every home child
            // becomes a place for cell lookups.
            foreach (var n in children)
            {
                var key = Key(n);
                if (!result._slots.TryGetValue(key, out int slot))
                {
                    result._slots[key] = slot = (int)(JsonRead.Long(n, "slot") ?? result._next);
                    result._next = Math.Max(result._next, slot + 1);
                }
                var (ptTop, ptLeft, ptBottom, ptRight) = Rect(n);
                // Ord defaults to 0 when the child has none.
                result._places.Add((JsonRead.Str(n, "book"), JsonRead.Str(n, "sheet"), ptTop, ptLeft, ptBottom, ptRight, slot, (int)(JsonRead.Long(n, "ord") ?? 0)));
            }
            return result;
        }

        private static bool Placed(JsonElement n)
        {
            // A node whose kind begins with "opaque", or that has no sheet, is never placed and so
            // never gets a slot.
            var kind = JsonRead.Str(n, "kind") ?? "";
            return !kind.StartsWith("opaque", StringComparison.Ordinal) && !string.IsNullOrEmpty(JsonRead.Str(n, "sheet"));
        }

        // The node's rectangle: its `extent` when it carries one, otherwise the single cell at `row`/`col`.
        private static (int Top, int Left, int Bottom, int Right) Rect(JsonElement n)
        {
            // An extent must have exactly four entries in top, left, bottom, right order; anything
            // else falls back to row and col.
            if (n.TryGetProperty("extent", out var e) && e.ValueKind == JsonValueKind.Array && e.GetArrayLength() == 4)
                return (e[0].GetInt32(), e[1].GetInt32(), e[2].GetInt32(), e[3].GetInt32());
            // A missing row or col gives 0, which Contains treats as not a cell.
            int r0 = (int)(JsonRead.Long(n, "row") ?? 0), c0 = (int)(JsonRead.Long(n, "col") ?? 0);
            return (r0, c0, r0, c0);
        }

        /// <summary>
        /// Joins book, sheet and rectangle with a control character; a null book becomes an empty
        /// part, and the node kind is not included.
        /// </summary>
        private static string Key(JsonElement n)
        {
            var (t, l, b, rt) = Rect(n);
            return $"{JsonRead.Str(n, "book")}\x01{JsonRead.Str(n, "sheet")}\x01{t},{l},{b},{rt}";
        }

        private static bool Contains(JsonElement range, JsonElement target)
        {
            // A null book matches only another null book.
            if (!string.Equals(JsonRead.Str(range, "book"), JsonRead.Str(target, "book"), StringComparison.OrdinalIgnoreCase)
                || !string.Equals(JsonRead.Str(range, "sheet"), JsonRead.Str(target, "sheet"), StringComparison.OrdinalIgnoreCase))
                return false;
            // Example: a range of (1,1)-(10,3) holds a target of (2,2)-(4,3), but not (2,2)-(4,4)
            // or a target at (0,0).
            var (t0, l0, b0, r0) = Rect(range);
            var (t1, l1, b1, r1) = Rect(target);
            // A node at (0,0) is not a cell; cells are 1-based.
            return t1 > 0 && l1 > 0 && t1 >= t0 && b1 <= b0 && l1 >= l0 && !(r1 > r0);
        }

        // The node's [start, end) span in the host formula, or null when absent or empty.
        private static (int Start, int End)? Span(JsonElement n)
        {
            // Reads "span", not "source_span"; it orders refs and feeds Spans and the written
            // ranges.
            if (!n.TryGetProperty("span", out var s) || s.ValueKind != JsonValueKind.Array || s.GetArrayLength() != 2)
                return null;
            int start = s[0].GetInt32();
            int end = s[1].GetInt32();
            // Empty or reversed spans are dropped; unlike SpanText, nothing here checks the
            // formula length.
            if (end <= start)
                return null;
            return (start, end);
        }
    }
}
