using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Contributing cells: wire FocusHighlight's narrowing hook to the engine's
    /// "contributes" request and turn its JSON answer into the ranges the
    /// highlight applies.
    ///
    /// An answer the engine marks unsupported narrows nothing and carries the
    /// engine's reason as its note; a failed request is logged and thrown.
    /// </summary>
    internal static class ContributingCells
    {
        // Each request's full engine answer, keyed on the returned Narrowing so it
        // lives exactly as long as the narrowing; read by the task pane.
        private static readonly ConditionalWeakTable<FocusHighlight.Narrowing, ContribAnswer>
            Full = new();

        internal static void Install()
        {
            // The hook always uses the traced workbook and a fresh sync.
            FocusHighlight.Contributing = req => Ask(req, null);
        }

        /// <summary>Ask about a specific sheet's cell (the panel's worksheet context).</summary>
        internal static FocusHighlight.Narrowing AskIn(Workbook wb,
            FocusHighlight.Request req, bool fresh = true) => Ask(req, wb, fresh);

        /// <summary>The engine's full answer behind a narrowing (null when none).</summary>
        internal static ContribAnswer AnswerOf(FocusHighlight.Narrowing n)
            => n != null && Full.TryGetValue(n, out var a) ? a : null;

        private static FocusHighlight.Narrowing Ask(FocusHighlight.Request req,
            Workbook book, bool fresh = true)
        {
            ContribAnswer full = null;
            var n = AskCore(req, book, fresh, ref full);
            // The full answer is kept against the narrowing it produced, so the
            // panel only reads it while that narrowing is the one in use.
            if (full != null && !ReferenceEquals(n, FocusHighlight.Narrowing.Silent))
                Full.Add(n, full);
            return n;
        }

        private static FocusHighlight.Narrowing AskCore(FocusHighlight.Request req,
            Workbook book, bool fresh, ref ContribAnswer full)
        {
            var app = (Application)ExcelDnaUtil.Application;
            // The workbook is passed explicitly by the panel; the highlight
            // path falls back to the one the trace last ran against.
            var wb = book ?? FocusHighlight.TracedWorkbook(app);
            if (wb == null) return FocusHighlight.Narrowing.Silent;
            // A cached answer is only taken when the book has an id and no
            // snapshot is pending for it.
            if (!fresh)
            {
                var bookId = SnapshotBuilder.BookId(wb, false);
                // A book without an id, or one with a pending snapshot, is synced anyway,
                // overriding the caller's request for a cached answer.
                if (bookId == null || SnapshotBuilder.Instance.HasPending(bookId)) fresh = true;
            }
            if (fresh) SnapshotBuilder.Instance.Sync(wb);

            try
            {
                if (!FocusedCell(wb, req, out int row, out int col))
                    return new FocusHighlight.Narrowing(null,
                        "showing every range — the focused cell could not be placed", null,
                        false, false, null);
                var liveness = fresh
                    ? Freshness.Refresh(wb, req.AtSheet, row, col, null)
                    : new Freshness.Result(false, Array.Empty<string>());
                // The request asks for a bundle only when the whole root is wanted and no token
                // picks a node.
                using var r = EngineAsk.Ask(wb, "contributes",
                    new
                    {
                        sheet = req.AtSheet, row, col, token = req.Token,
                        bundle = req.WholeRoot && string.IsNullOrEmpty(req.Token),
                    }, false);
                var root = r.Root;
                // The count is read before Ok is checked so a failed answer still exits through
                // the throw below, with the engine's text.
                var total = JsonRead.Long(root, "total_cells");
                if (!r.Ok)
                    throw new InvalidOperationException(
                        "The engine could not confirm the contributing cells: " + r.Text);
                // The full answer, read once here and kept (via Full) for the pane.
                full = ReadAll(root, req);
                // "supported": false narrows nothing; the answer says why.
                if (!JsonRead.Flag(root, "supported"))
                    return new FocusHighlight.Narrowing(null, liveness.WithNote(Note(root, req, null)),
                        total, false, false, null);
                // The primary target's runs when the answer names one, else the
                // top-level runs.
                var applied2 = Primary(root) ?? Runs(root, required: false);
                var supplied = JsonRead.Str(root, "note");
                var present = supplied is { Length: > 0 } ? supplied : null;
                // An empty list still narrows, showing nothing, unlike the null list used for
                // unsupported answers, which shows everything.
                if (applied2 == null || applied2.Count == 0)
                    return new FocusHighlight.Narrowing(Array.Empty<FocusHighlight.Ref>(),
                        liveness.WithNote(present ?? "no cell meets every condition of this " + Fn(root, req)),
                        total, false, false, null);
                var truncated = null as string;
                if (JsonRead.Flag(root, "truncated"))
                    truncated = $"showing the first {applied2.Sum(c => c.Cells):N0}" +
                        $" of {(total ?? JsonRead.Long(root, "matched") ?? 0):N0} contributing cells";
                else if (JsonRead.Flag(root, "clipped"))
                    truncated = "a whole-column reference was clipped to the used range";
                if (present != null)
                    truncated = (truncated is { Length: > 0 } pre ? pre + " · " : "") + present;
                // The IF branch the engine inferred from the cell's cached value.
                string backup = JsonRead.Str(root, "inferred") is { Length: > 0 } inf ? inf : null;
                if (backup != null)
                {
                    // The inferred-branch note always comes first, ahead of any truncation or
                    // engine note.
                    truncated = "IF branch taken read from the cell's last calculated value" +
                        (truncated is { Length: > 0 } before ? " · " + before : "");
                    Log.Info($"Contributing cells: {Fn(root, req)} at {req.AtSheet}!{req.AtA1} inferred — {backup}");
                }
                // The runs of the branch(es) not taken.
                var notApplied = new List<FocusHighlight.Ref>();
                if (root.TryGetProperty("targets", out var tgs) && tgs.ValueKind == JsonValueKind.Array)
                    foreach (var t in tgs.EnumerateArray())
                        if (JsonRead.Flag(t, "not_taken"))
                            notApplied.AddRange(Runs(t, false) ?? new List<FocusHighlight.Ref>());
                return new FocusHighlight.Narrowing(applied2, liveness.WithNote(truncated), total,
                    backup != null, JsonRead.Flag(root, "branch"), notApplied);
            }
            catch (Exception ex)
            {
                Log.Error("Contributing-cells query failed — highlight refused", ex);
                // Any failure above, including a contract break in Runs, ends up here, so callers
                // see one exception type with the original as its inner exception.
                throw new InvalidOperationException(
                    "cymelor could not confirm the contributing cells; the highlight stopped.", ex);
            }
        }

        /// <summary>The engine's stated reason for an unsupported answer, logged
        /// and turned into the note. Null when the answer carries no reason.</summary>
        private static string Note(JsonElement r, FocusHighlight.Request req, string fallback)
        {
            // The reason is tried first, then the error, then the fallback.
            var reason = JsonRead.Str(r, "reason") ?? JsonRead.Str(r, "error") ?? fallback;
            if (reason == null) return null;
            Log.Info($"Contributing cells: not narrowing {Fn(r, req)} at {req.AtSheet}!{req.AtA1} — " +
                     reason + ((JsonRead.Str(r, "detail") is { Length: > 0 } d) ? " · " + d : ""));
            return "showing every range — " + reason;
        }

        /// <summary>The full answer in one pass: the root answer, its calls, the
        /// references the walk found and those it could not read. Null when the
        /// answer cannot be read.</summary>
        private static ContribAnswer ReadAll(JsonElement r, FocusHighlight.Request req)
        {
            try
            {
                // The root answer is read by the same code as each call in a bundle.
                var root = ReadOne(r, Fn(r, req));
                var calls = new List<ContribAnswer>();
                if (r.TryGetProperty("calls", out var cs) && cs.ValueKind == JsonValueKind.Array)
                    foreach (var c in cs.EnumerateArray())
                        calls.Add(ReadOne(c, JsonRead.Str(c, "function") ?? "formula"));
                return new ContribAnswer(root.Function, root.Supported, root.Inferred, root.Reason,
                    root.Targets, JsonRead.Str(r, "token"),
                    calls.Count > 0 ? calls : new List<ContribAnswer> { root },
                    ReadRefs(r), ReadUnread(r));
            }
            catch (Exception ex)
            {
                Log.Info($"Contributing cells: the full answer for {req.AtSheet}!{req.AtA1} could not be read " +
                    $"({ex.GetType().Name})");
                // A reading failure drops only the pane's detail; the highlight itself still
                // proceeds.
                return null;
            }
        }

        /// <summary>One answer's targets, read from any answer element carrying
        /// the engine's shape (the top-level one, or each bundle call).</summary>
        private static ContribAnswer ReadOne(JsonElement r, string function)
        {
            var targets = new List<ContribTarget>();
            if (r.TryGetProperty("targets", out var tgs) && tgs.ValueKind == JsonValueKind.Array)
                foreach (var t in tgs.EnumerateArray())
                    targets.Add(new ContribTarget(
                        JsonRead.Str(t, "role") ?? "", JsonRead.Flag(t, "primary"),
                        JsonRead.Str(t, "address") ?? "", JsonRead.Long(t, "total_cells") ?? 0,
                        Runs(t, false) ?? new List<FocusHighlight.Ref>(),
                        JsonRead.Flag(t, "not_taken"), JsonRead.Flag(t, "driver"),
                        JsonRead.Str(t, "token")));
            return new ContribAnswer(function,
                JsonRead.Flag(r, "supported"),
                JsonRead.Str(r, "inferred") is { Length: > 0 },
                JsonRead.Str(r, "reason"), targets, JsonRead.Str(r, "token"),
                null, Array.Empty<ContribRef>(), null);
        }

        /// <summary>Every reference the read walk found, in the engine's order —
        /// empty when the answer carries none.</summary>
        private static IReadOnlyList<ContribRef> ReadRefs(JsonElement r)
        {
            var list = new List<ContribRef>();
            if (!r.TryGetProperty("refs", out var rs) || rs.ValueKind != JsonValueKind.Array) return list;
            foreach (var x in rs.EnumerateArray())
            {
                (int, int, int, int)? rect = null;
                if (x.TryGetProperty("rect", out var cr) && cr.ValueKind == JsonValueKind.Array
                    && cr.GetArrayLength() == 4)
                {
                    // A non-integer corner becomes 0 before the grid check, not an error.
                    var b = cr.EnumerateArray().Select(e => e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var v) ? v : 0).ToArray();
                    rect = FocusHighlight.GridRect(b[0], b[1], b[2], b[3]);
                }
                list.Add(new ContribRef(
                    JsonRead.Str(x, "token") ?? "", JsonRead.Str(x, "sheet") ?? "",
                    rect, JsonRead.Str(x, "use") ?? "feeds", JsonRead.Str(x, "asleep"),
                    JsonRead.Str(x, "text")));
            }
            return list;
        }

        /// <summary>Every reference the walk could not read.</summary>
        private static IReadOnlyList<ContribUnread> ReadUnread(JsonElement r)
        {
            var list = new List<ContribUnread>();
            if (!r.TryGetProperty("unread_refs", out var us) || us.ValueKind != JsonValueKind.Array) return list;
            foreach (var x in us.EnumerateArray())
                list.Add(new ContribUnread(
                    JsonRead.Str(x, "token") ?? "", JsonRead.Str(x, "text") ?? "",
                    JsonRead.Str(x, "why") ?? ""));
            return list;
        }

        /// <summary>The primary target's runs — null when no target is primary.</summary>
        private static List<FocusHighlight.Ref> Primary(JsonElement r)
        {
            if (!r.TryGetProperty("targets", out var tgs) || tgs.ValueKind != JsonValueKind.Array) return null;
            foreach (var t in tgs.EnumerateArray())
                if (JsonRead.Flag(t, "primary")) return Runs(t, required: true);
            return null;
        }

        /// <summary>The run rects from one answer element (the top-level one or
        /// a target), strictly validated against the grid — a malformed run is a
        /// contract break, never clipped or skipped.</summary>
        private static List<FocusHighlight.Ref> Runs(JsonElement owner, bool required)
        {
            if (!owner.TryGetProperty("rects", out var rs) || rs.ValueKind != JsonValueKind.Array)
            {
                if (required)
                    throw new InvalidOperationException(
                        "the engine's answer carries no coordinates (rects) — the engine and the add-in disagree on the contributes shape");
                return new List<FocusHighlight.Ref>();
            }
            var list = new List<FocusHighlight.Ref>();
            long applied = 0;
            foreach (var run in rs.EnumerateArray())
            {
                if (run.ValueKind != JsonValueKind.Array || run.GetArrayLength() != 5)
                    throw new InvalidOperationException(
                        "the engine sent a run that is not [sheet, r1, c1, r2, c2]: " + run.GetRawText());
                var e = run.EnumerateArray().ToArray();
                var sheet = e[0].GetString() ?? "";
                // Every corner must be an integer and pass GridRect, otherwise the whole answer is
                // refused; nothing is clipped.
                if (!(e[1].TryGetInt64(out var a) && e[2].TryGetInt64(out var b)
                      && e[3].TryGetInt64(out var c) && e[4].TryGetInt64(out var d))
                    || FocusHighlight.GridRect(a, b, c, d) is not (var r1, var c1, var r2, var c2))
                    throw new InvalidOperationException(
                        "the engine sent a run outside the grid: " + run.GetRawText());
                // Computed in long so a very large run cannot overflow before the limit check,
                // e.g. rows 1..10, columns 1..3 add 30.
                applied += (long)(c2 - c1 + 1) * (r2 - r1 + 1);
                // The cap is the running total over all runs of one owner, not per run.
                if (applied > 1048576L * 16384L)
                    throw new InvalidOperationException(
                        "the engine sent more contributing cells than a sheet holds");
                list.Add(FocusHighlight.Ref.Run(sheet, r1, c1, r2, c2));
            }
            return list;
        }

        /// <summary>The focused cell's row and column: the request's own when it
        /// carries them, else resolved from its sheet name and A1 address.</summary>
        private static bool FocusedCell(Workbook wb, FocusHighlight.Request req,
            out int row, out int col)
        {
            row = req.AtRow; col = req.AtCol;
            // The request's own row and column win only when both are positive; otherwise both are
            // reset and looked up.
            if (row > 0 && col > 0) return true;
            row = col = 0;
            if (string.IsNullOrEmpty(req.AtSheet) || string.IsNullOrEmpty(req.AtA1)) return false;
            try
            {
                // _Worksheet binding (not Worksheet) so the optional Range args stay
                // omittable.
                var range = ((_Worksheet)wb.Worksheets[req.AtSheet]).Range[req.AtA1];
                // A multi-cell address has no single focused cell, so it is refused instead of
                // taking its top-left.
                if (range.Count != 1) return false;
                row = range.Row;
                col = range.Column;
                return row > 0 && col > 0;
            }
            catch
            {
                // An unknown sheet name or bad address ends up here as "not placed".
                return false;
            }
        }

        /// <summary>The formula name for labels: the engine's "function" when
        /// the answer carries one, else the request's, else "formula".</summary>
        private static string Fn(JsonElement r, FocusHighlight.Request req)
        {
            var f = JsonRead.Str(r, "function");
            // An empty request name counts as none.
            return f ?? (req.Fn.Length > 0 ? req.Fn : "formula");
        }
    }
}
