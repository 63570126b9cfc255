using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

// Workbook-authoritative freshness.
//
// The engine lists the rects an answer rests on, each with the value and
// formula digests recorded in the snapshot. Those rects are re-read from the
// workbook and re-hashed; a mismatch marks the sheet dirty and the snapshot is
// re-read before the answer is built. Every resync is logged.
internal static class Freshness
{
    internal readonly struct Result
    {
        internal Result(bool resynced, IEnumerable<string> uncheckedRanges) {
            Resynced = resynced;
            // The ranges are copied into an array, so a lazy source is enumerated only once.
            Unchecked = uncheckedRanges.ToArray();
        }

        // the snapshot was re-read before the call answered
        internal bool Resynced { get; }

        // ranges the check could not re-read and hash, as readable strings
        internal string[] Unchecked { get; }

        // present when the call cannot vouch for every input it read
        internal string Note =>
            Unchecked.Length == 0
                ? null
                : "freshness incomplete: " + string.Join("; ", Unchecked);

        internal string WithNote(string note)
        {
            var clause = Note;
            if (clause == null) return note;
            // A null or empty note yields the clause alone, and no clause leaves the note
            // unchanged.
            return string.IsNullOrEmpty(note) ? clause : note + " · " + clause;
        }
    }

    internal const long MaxCells = 250_000;

    internal static Result Refresh(Excel.Workbook wb, string? sheet, int row, int col,
        IEnumerable<(string Sheet, int R1, int C1, int R2, int C2)>? rects = null)
    {
        // The rare concurrent-change case can age the first engine read before
        // the sheet snapshot is read. Bound the retry: a workbook that keeps
        // changing is not one answer's freshness problem, and an unbounded
        // freshness loop during a trace is a worse failure than an explicit
        // "could not prove a fresh workbook" error.
        var moved = false;
        // The rects are materialized once, so every retry sends the same list even if the caller's
        // sequence is lazy.
        var given = rects?.ToArray();
        // Each pass that resyncs is followed by a fresh check. After three passes that all found
        // changes, the call gives up instead of looping.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var result = RefreshOnce(wb, sheet, row, col, given);
            moved |= result.Resynced;
            // A clean pass ends the loop. Resynced reports whether any earlier pass re-read the
            // snapshot, not just this one.
            if (!result.Resynced) return new Result(moved, result.Unchecked);
        }
        throw new InvalidOperationException(
            "The workbook kept changing while cymelor checked freshness; retry the trace.");
    }

    // Several roots in one engine call: the staleness check is batched, and
    // each root then answers with its own list of unchecked ranges.
    internal static Result[] RefreshMany(Excel.Workbook wb, IReadOnlyList<(string Sheet, int Row, int Col)> roots)
    {
        if (roots.Count == 0) return Array.Empty<Result>();
        var moved = false;
        string queryMany()
            => JsonSerializer.Serialize(new Dictionary<string, object?>
            {
                ["op"] = "freshness",
                ["max_cells"] = MaxCells,
                ["roots"] = roots.Select(r => new object?[] { r.Sheet, r.Row, r.Col }).ToArray(),
            });
        for (var attempt = 0; attempt < 3; attempt++)
        {
            var sw = Stopwatch.StartNew();
            // The book id is recomputed on each attempt, after any resync the previous pass
            // triggered.
            var raw = NativeCore.QueryBook(SnapshotBuilder.BookId(wb, true), queryMany());
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
                throw new InvalidOperationException("cymelor could not list what the answer rests on: " + raw);
            var notRead = new List<string>();
            // The batched path reads every listed rect regardless of size, since uncapped is set.
            var stale = StaleIn(wb, root.GetProperty("rects"), notRead, out var totalCells, out var rectCount, uncapped: true);
            if (stale.Count == 0)
            {
                var perRoot = root.GetProperty("roots").EnumerateArray().ToArray();
                // Per-root answers are matched to roots by position, so the lengths must agree.
                if (perRoot.Length != roots.Count)
                    throw new InvalidOperationException("the engine answered for a different selection");
                var out2 = perRoot
                    .Select(r => new Result(moved, r.EnumerateArray().Select(x => x.GetString() ?? "unidentified dependency")))
                    .ToArray();
                Log.Info($"[freshness] {roots.Count:N0} cell(s) in one call: {rectCount} rect(s), {totalCells:N0} cell(s) re-read — unchanged ({sw.ElapsedMilliseconds} ms)");
                return out2;
            }
            // Any later clean pass reports Resynced for every root, because a re-read already
            // happened in this call.
            moved = true;
            Resync(wb, stale, sw);
        }
        throw new InvalidOperationException(
            "The workbook kept changing while cymelor checked freshness; retry the command.");
    }

    private static Result RefreshOnce(Excel.Workbook wb, string? sheet, int row, int col,
        IEnumerable<(string Sheet, int R1, int C1, int R2, int C2)>? rects)
    {
        var sw = Stopwatch.StartNew();

        // One native call for the dependency list: the engine expands the
        // target's ranges to cell rects against the current book. The rects
        // are then read from Excel and re-hashed against their digests.
        var query = new Dictionary<string, object?>
        {
            ["op"] = "freshness",
            ["max_cells"] = MaxCells,
        };
        // The root cell is sent only with a named sheet and positive row and column. Otherwise the
        // engine checks just the explicit rects.
        if (!string.IsNullOrEmpty(sheet) && row > 0 && col > 0)
        {
            query["sheet"] = sheet;
            query["row"] = row;
            query["col"] = col;
        }
        // explicit rects given by the caller are checked alongside the engine's own
        query["rects"] = (rects ?? Enumerable.Empty<(string, int, int, int, int)>())
            .Select(r => new object?[] { r.Sheet, r.R1, r.C1, r.R2, r.C2 })
            .ToArray();

        var raw = NativeCore.QueryBook(SnapshotBuilder.BookId(wb, true), JsonSerializer.Serialize(query));
        using var doc = JsonDocument.Parse(raw);
        var root = doc.RootElement;
        if (!root.TryGetProperty("ok", out var ok) || ok.ValueKind != JsonValueKind.True)
            throw new InvalidOperationException("cymelor could not list what the answer rests on: " + raw);

        // Ranges the engine declined are seeded into the list first. Rects over the cap are
        // appended after them by StaleIn.
        var notRead = Skipped(root);
        var rectsEl = root.GetProperty("rects");
        var stale = StaleIn(wb, rectsEl, notRead, out var cells, out var count);
        if (stale.Count == 0)
        {
            Log.Info($"[freshness] {count} rect(s), {cells:N0} cell(s) re-read — unchanged ({sw.ElapsedMilliseconds} ms)");
            return new Result(false, notRead);
        }

        Resync(wb, stale, sw);
        return new Result(true, notRead);
    }

    // A stale model sheet is marked dirty on its own; a stale sheet outside
    // the model sheets marks the whole book dirty. The snapshot is then
    // re-read before the answer is built.
    private static void Resync(Excel.Workbook wb, HashSet<string> stale, Stopwatch sw)
    {
        var sheets = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var ws in ModelSheets.Of(wb))
            sheets.Add(ws.Name);
        foreach (var s in stale)
        {
            // A stale sheet that is not a model sheet marks the whole book dirty. This can happen
            // once per such sheet in the loop.
            if (sheets.Contains(s)) SnapshotBuilder.Instance.MarkDirty(wb, s);
            else SnapshotBuilder.Instance.MarkAllDirty(wb);
        }
        Log.Info($"[freshness] changed with no Excel event on [{string.Join(", ", stale)}] — re-reading before answering ({sw.ElapsedMilliseconds} ms to detect)");
        SnapshotBuilder.Instance.Resync(wb);
    }

    // What the engine could not hash, as readable range strings for the
    // caller's note
    private static List<string> Skipped(JsonElement root)
        => root.TryGetProperty("skipped", out var sk) && sk.ValueKind == JsonValueKind.Array
            ? sk.EnumerateArray().Select(x => x.GetString() ?? "unidentified dependency").ToList()
            : new List<string>();

    // Freshness after a write: the prepared sheets are marked dirty, the held
    // rects are digested by the engine and compared with the workbook, and
    // every changed sheet is marked dirty. If the check fails, the whole book
    // is marked dirty.
    internal static void OnReturn(Excel.Workbook wb)
    {
        var sw = Stopwatch.StartNew();
        string? book = null;
        try
        {
            var plan = SnapshotBuilder.Instance.ReturnPlan(wb);
            if (plan is null) return;
            var (heldBook, prepared, rects) = plan.Value;
            book = heldBook;
            // Prepared sheets always end up dirty. The digest comparison can only add sheets to
            // this set, never remove them.
            var changed = new HashSet<string>(prepared, StringComparer.OrdinalIgnoreCase);
            var cells = 0L;
            var skipped = new List<string>();
            if (rects.Count > 0)
            {
                var q = JsonSerializer.Serialize(new Dictionary<string, object?>
                {
                    ["op"] = "freshness",
                    ["max_cells"] = MaxCells * rects.Count,
                    ["rects"] = rects.Select(r => new object?[] { r.Sheet, r.R1, r.C1, r.R2, r.C2 }).ToArray(),
                });
                using var doc = JsonDocument.Parse(NativeCore.QueryHeld(heldBook, q));
                var root0 = doc.RootElement;
                if (!root0.TryGetProperty("ok", out var okEl) || okEl.ValueKind != JsonValueKind.True)
                    throw new InvalidOperationException("the engine could not digest the held sheets: " + root0.GetRawText());
                skipped = Skipped(root0);
                changed.UnionWith(StaleIn(wb, root0.GetProperty("rects"), skipped, out cells, out _, perBlock: true));
            }
            foreach (var sheet in changed)
                SnapshotBuilder.Instance.MarkDirty(wb, sheet);
            Log.Info($"[return-check] book={heldBook} sheets={prepared.Count + rects.Count} cells={cells:N0} " +
                        $"changed=[{string.Join(",", changed)}] unchecked={skipped.Count} ({sw.ElapsedMilliseconds} ms)");
        }
        catch (Exception ex)
        {
            // If marking the book dirty itself throws, that is swallowed so the failure is still
            // logged.
            try { SnapshotBuilder.Instance.MarkAllDirty(wb); } catch { /* fail closed anyway */ }
            Log.Error($"[return-check] book={book} could not be checked — it re-reads in full", ex);
        }
    }

    // Which of the listed rects no longer match their recorded digests in
    // this workbook. A sheet the workbook does not have counts as stale.
    // Rects over the cell cap are not read; they are added to `notRead`.
    private static HashSet<string> StaleIn(
        Excel.Workbook wb, JsonElement rects, List<string> notRead,
        out long cells, out int count, bool perBlock = false, bool uncapped = false)
    {
        var stale = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        cells = 0;
        count = 0;
        foreach (var r in rects.EnumerateArray())
        {
            var sheet = r.GetProperty("sheet").GetString() ?? "";
            int r1 = r.GetProperty("r1").GetInt32(), c1 = r.GetProperty("c1").GetInt32(),
                r2 = r.GetProperty("r2").GetInt32(), c2 = r.GetProperty("c2").GetInt32();
            // The area is computed in long because a full-sheet rect is 1,048,576 × 16,384 cells,
            // which is far past int range.
            var area = (long)(r2 - r1 + 1) * (c2 - c1 + 1);
            // The cap has three modes. Uncapped reads every rect. Per block tests each rect alone
            // against MaxCells. Otherwise the running total is tested, so with 250,000 as the cap,
            // two rects of 150,000 cells each leave the second unread.
            if (!uncapped && (perBlock ? area : cells + area) > MaxCells)
            {
                notRead.Add($"{sheet} R{r1}C{c1}:R{r2}C{c2} ({area:N0} cells)");
                continue;
            }
            cells += area;
            count++;
            Excel.Worksheet ws;
            // A sheet the workbook cannot resolve by name is treated as changed rather than as an
            // error.
            try { ws = (Excel.Worksheet)wb.Worksheets[sheet]; }
            catch { stale.Add(sheet); continue; }
            // Once a sheet is known stale, its later rects are skipped without reading. They still
            // count toward cells and count, so the cumulative cap fills as if they were read.
            if (stale.Contains(sheet)) continue;
            var rng = (Excel.Range)ws.Range[ws.Cells[r1, c1], ws.Cells[r2, c2]];
            var vals = SnapshotBuilder.As2D(rng.Value2, r2 - r1 + 1, c2 - c1 + 1)
                ?? throw new InvalidOperationException("Excel returned an unreadable value grid during freshness validation");
            if (string.Equals(
                    SnapshotBuilder.RectDigest(vals, r2 - r1 + 1, c2 - c1 + 1, r1, c1).ToString("x16", CultureInfo.InvariantCulture),
                    r.GetProperty("digest").GetString(), StringComparison.Ordinal)
                && string.Equals(FormulaDigest(rng, vals, r2 - r1 + 1, c2 - c1 + 1, r1, c1),
                    r.GetProperty("formula_digest").GetString(), StringComparison.Ordinal))
                continue;
            stale.Add(sheet);
        }
        if (notRead.Count > 0)
            Log.Info($"[freshness] not re-read: {string.Join("; ", notRead)}");
        return stale;
    }

    // The formula side of a rect's digest: formula text or its absence.
    private static string FormulaDigest(Excel.Range area, object[,] values, int rows, int cols, int r1, int c1)
    {
        object hf = area.HasFormula;
        // HasFormula is true or false for a uniform range. Any other value means the range is
        // mixed, and only that case needs per-cell classification.
        if (hf is bool plain && !plain)
            // a pure value rect: no formula exists to change
            return SnapshotBuilder
                .FormulaDigest(null, null, rows, cols, r1, c1)
                .ToString("x16", CultureInfo.InvariantCulture);
        var texts = SnapshotBuilder.As2D(FormulaAccessor.Read(area), rows, cols)
            ?? throw new InvalidOperationException("Excel returned an unreadable formula grid during freshness validation");
        // The array is sized rows+1 by cols+1 so indexing is 1-based, matching Excel's grid; row
        // and column 0 go unused.
        var isF = new bool[rows + 1, cols + 1];
        if (hf is bool hfAll && hfAll)
        {
            // all cells are formulas: skip the Range.Cells probe
            for (var i = 1; i <= rows; i++)
                for (var j = 1; j <= cols; j++) isF[i, j] = true;
        }
        else if (!SnapshotBuilder.ClassifyFormulas(texts, values, isF, rows, cols,
                     (c, first, last) => ((Excel.Range)area.Cells[first, c]).Resize[last - first + 1, 1].HasFormula,
                     out var ambiguous))
            throw new InvalidOperationException(
                "Excel could not classify a formula during freshness validation: " + ambiguous);
        return SnapshotBuilder.FormulaDigest(texts, isF, rows, cols, r1, c1)
            .ToString("x16", CultureInfo.InvariantCulture);
    }
}
