using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// Evaluating a pane path's expression with the host's own Evaluate - no
/// re-implementation, so the results are Excel's own.
internal static class Evaluator
{
    /// The longest expression text handed to Excel's Evaluate; longer ones are
    /// refused by name instead.
    internal const int EvaluateCharLimit = 255;

    /// <summary>The sheet a result may live on, in the traced workbook.</summary>
    public static Excel.Worksheet FindSheet(Excel.Application app, string sheet) =>
        FindSheetIn(FocusHighlight.TracedWorkbook(app), sheet);

    internal static Excel.Worksheet? FindSheetIn(Excel.Workbook? wb, string sheet)
    {
        if (wb is null) return null;
        try { return (Excel.Worksheet)wb.Worksheets[sheet]; } catch { return null; }
    }

    /// <summary>
    /// One row to evaluate. Its home is named by sheet and address or by row and column.
    /// </summary>
    internal sealed class EvalItem
    {
        public string? Sheet;
        public string Expr = "";
        public string HomeSheet = "";
        public string HomeA1 = "";
        public int HomeRow;
        public int HomeCol;
        public string Token = "";
        /// The author-given display hint ("date", "datetime"); null when it gave none.
        public string? Hint;
    }

    /// <summary>
    /// Evaluates every row through one certify_eval answer: the engine certifies each
    /// row's token anchored at its home cell, then each certified expression is
    /// evaluated by the host. A row the engine refused, could not answer, or whose
    /// workbook is not open shows its reason in its own cell; the siblings evaluate
    /// normally. When any certified row carries a display hint, the home cells' and
    /// the root's number formats are classified in one call so a date or time value
    /// renders under a date format.
    /// Returns null when the batch stopped being current.
    /// </summary>
    internal static string?[]? EvaluateBatch(Excel.Application app,
        IReadOnlyList<EvalItem> items, string rootFormat, Func<bool> current,
        Excel.Workbook? book = null)
    {
        // The result array always has one slot per item, so an empty batch returns an empty array
        // rather than null.
        var results = new string?[items.Count];
        if (items.Count == 0) return results;

        string? booksErr = null;
        var bookId = "";
        try
        {
            var wb = book ?? FocusHighlight.TracedWorkbook(app)
                ?? throw new InvalidOperationException("the traced workbook is closed");
            SnapshotBuilder.Instance.Sync(wb);
            bookId = SnapshotBuilder.BookId(wb, true);
        }
        catch (Exception ex) { booksErr = ex.Message; }
        // Currency is checked only after the sync, so a batch that went stale while the workbook
        // was read returns null instead of refusals.
        if (!current()) return null;
        if (booksErr is not null)
        {
            // A missing or unreadable workbook refuses every row with the same reason; no row
            // reaches the engine.
            for (var i = 0; i < results.Length; i++) results[i] = Refused(booksErr);
            return results;
        }

        // The home cell per distinct home: its resolved row and column and its
        // number format. A home whose sheet cannot be found reads as (0, 0).
        var homes = new Dictionary<(string Sheet, string A1, int Row, int Col), (int Row, int Col, string? Fmt)>();
        foreach (var item in items)
        {
            // Rows sharing a home share one lookup, so each distinct home cell is read from Excel
            // once per batch.
            var key = (item.HomeSheet, item.HomeA1, item.HomeRow, item.HomeCol);
            if (!homes.ContainsKey(key)) homes[key] = HomeCell(app, book, item.HomeSheet, item.HomeA1, item.HomeRow, item.HomeCol);
        }
        (int Row, int Col, string? Fmt) rowHome(EvalItem item) =>
            homes[(item.HomeSheet, item.HomeA1, item.HomeRow, item.HomeCol)];

        var verdicts = new (bool Ok, string Detail)[items.Count];
        var unread = new string?[items.Count];
        try
        {
            var rows = new List<object>(items.Count);
            for (var i = 0; i < items.Count; i++)
            {
                var home = rowHome(items[i]);
                // The engine anchors a token at the resolved row and column, so a home given only
                // by address still arrives as numbers; an unfound sheet sends (0, 0).
                rows.Add(new { Sheet = items[i].HomeSheet, row = home.Row, col = home.Col, token = items[i].Token });
            }
            using var reply = EngineAsk.AskBook(bookId, "certify_eval", new { Rows = rows });
            var parsed = CertifyReply.Read(reply.Root);
            if (!parsed.Is(out var report)) throw new InvalidOperationException($"the engine's certify_eval answer could not be read ({parsed.Why})");
            if (!report.Ok) throw new InvalidOperationException(report.Why ?? "the engine refused certify_eval");

            // The answer follows the request in order, so each result belongs to
            // its row by position; a row that could not be read is refused by name.
            if (report.Unread.Count > 0)
                Log.Info($"certify_eval: {report.Unread.Count:N0} row(s) of the engine's answer could not be read - refused by name; the first: {report.Unread[0]}");
            var filled = 0;
            foreach (var cert in report.Results)
            {
                // Extra answers beyond the rows asked are ignored, because results are matched to
                // rows by position alone.
                if (filled >= verdicts.Length) break;
                if (cert is null)
                    verdicts[filled++] = (false, "the engine's answer for this row could not be read");
                else
                {
                    // Only the first closed workbook is recorded for a row; one is enough to
                    // refuse it.
                    foreach (var (name, path) in cert.Books)
                        if (XBook.Find(app, name, path) is null) { unread[filled] = name; break; }
                    // A certified row without expression text is refused rather than evaluated as
                    // empty.
                    verdicts[filled++] = cert.Ok
                        ? cert.Expr is { } expr
                            ? (true, expr)
                            : (false, "the engine certified the row but gave no text to evaluate")
                        : (false, cert.Reason ?? "refused");
                }
            }
            // A short answer refuses the trailing rows by name instead of leaving them null.
            while (filled < verdicts.Length)
                verdicts[filled++] = (false, "the engine answered fewer rows than were asked");
        }
        catch (Exception ex)
        {
            Log.Error("certify_eval failed; the batch is refused by name", ex);
            // Any failure in asking or reading the engine refuses the whole batch, not just the
            // rows past the failure.
            for (var i = 0; i < results.Length; i++) results[i] = Refused(ex.Message);
            return results;
        }

        // The format facts, asked in one call: the home formats and the root's,
        // only when some certified row carries a display hint.
        var anyHint = false;
        // Formats are classified only when a certified row will use a hint; otherwise no engine
        // call is made.
        for (var i = 0; i < items.Count; i++)
            anyHint |= verdicts[i].Ok && items[i].Hint is not null;
        var kinds = anyHint
            ? DateFormatKinds.Classify(homes.Values.Select(h => h.Fmt).Append(rootFormat))
            : DateFormatKinds.None;

        for (var i = 0; i < items.Count; i++)
        {
            // Currency is checked before each row because every evaluation is a call into Excel
            // and the batch may go stale midway.
            if (!current()) return null;
            // A closed workbook outranks the certificate: the row is refused even though the
            // engine accepted it.
            results[i] = verdicts[i].Ok && unread[i] is { } gone
                ? Refused(gone + " is closed; Excel answers #REF! for a closed workbook's cells, not the value this cell shows")
                : verdicts[i].Ok
                ? EvaluateSub(items[i].Sheet, verdicts[i].Detail, rootFormat, rowHome(items[i]).Fmt, items[i].Hint, kinds, book)
                : Refused(verdicts[i].Detail);
        }
        return results;
    }

    /// The reason a result was not computed, shown in that cell and nowhere else.
    internal static string Refused(string reason) => "unevaluated (" + reason + ")";

    private static (int Row, int Col, string? Fmt) HomeCell(Excel.Application app,
        Excel.Workbook? book, string sheet, string a1, int row, int col)
    {
        try
        {
            var ws = book is null ? FindSheet(app, sheet) : FindSheetIn(book, sheet);
            if (ws is null) return (0, 0, null);
            Excel.Range cell;
            // A row or column of zero or less means the home is given by address; an empty address
            // then falls to (0, 0).
            if (row <= 0 || col <= 0)
            {
                if (a1.Length <= 0) throw new InvalidOperationException("no home");
                cell = ws.get_Range(a1);
            }
            else
            {
                cell = (Excel.Range)ws.Cells[row, col];
            }
            // NumberFormat is not a string when the range mixes formats, so such a home reads as
            // having no format.
            return (cell.Row, cell.Column, cell.NumberFormat as string);
        }
        catch { return (0, 0, null); }
    }

    /// Evaluates one certified expression on its sheet (in the given workbook, or
    /// the traced one), or through the application when no sheet is named.
    /// A number with a date or datetime hint renders under the home cell's format
    /// if that is a date format, else the root's if that is one, else a default
    /// date (or date and time) format.
    internal static string EvaluateSub(string? sheet, string expr, string? numberFormat = null,
        string? homeFormat = null, string? displayHint = null, DateFormatKinds? dateFormats = null,
        Excel.Workbook? book = null)
    {
        // The limit is checked before Excel is reached, so overlong text is refused with its
        // length rather than failing inside Evaluate.
        if (expr.Length > EvaluateCharLimit)
            return Refused($"{expr.Length} characters; Excel can evaluate at most {EvaluateCharLimit} on its own");
        try
        {
            var app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
            object raw;
            if (string.IsNullOrEmpty(sheet))
                raw = app.Evaluate(expr);
            else
            {
                var ws = book is null ? FindSheet(app, sheet!) : FindSheetIn(book, sheet!);
                if (ws is null) return "unevaluated";
                raw = ws.Evaluate(expr);
            }
            var fmt = numberFormat;
            // Only numbers take the date treatment; a hinted text or error result keeps the plain
            // format.
            if (raw is double && (displayHint == "date" || displayHint == "datetime"))
            {
                var kinds = dateFormats ?? DateFormatKinds.None;
                // For example, a home of "General" under a root of "d/m/yy" renders with "d/m/yy";
                // if neither is a date format, a "datetime" hint gives "dd-mmm-yyyy hh:mm".
                fmt = kinds.IsDate(homeFormat) ? homeFormat
                    : kinds.IsDate(numberFormat) ? numberFormat
                    : displayHint == "datetime" ? "dd-mmm-yyyy hh:mm" : "dd-mmm-yyyy";
            }
            return FormatEvalResult(raw, fmt);
        }
        catch { return "unevaluated"; }
    }

    /// <summary>
    /// Renders an Evaluate() result as display text. A number is rendered through its
    /// number format first; a single-cell reference renders its value.
    /// </summary>
    public static string FormatEvalResult(object? result, string? numberFormat = null)
    {
        switch (result)
        {
            case null: return "empty";
            case double d: return FormatNumber(d, numberFormat);
            case string s: return CellValues.TextResult(s);
            case bool b: return b ? "TRUE" : "FALSE";
            // Evaluate returns an error value as an int, so every int here is shown as an error
            // name.
            case int e: return CvErrName(e);
            case object[,] arr: return $"array {arr.GetLength(0)}×{arr.GetLength(1)}";
            case Excel.Range rng:
                // A reference shows the value of its cell; several cells read as "range".
                return FormatEvalResult(rng.Count == 1 ? rng.Value2 : "range", numberFormat);
            default: return "unevaluated";
        }
    }

    /// Excel's own rendering of a number: the given number format first, then
    /// General, then the invariant 15-digit form.
    private static string FormatNumber(double d, string? fmt)
    {
        foreach (var pattern in new[] { fmt, "General" })
        {
            // A format that renders blank falls through to General, and then to 15 significant
            // invariant digits.
            if (string.IsNullOrEmpty(pattern)) continue;
            var text = ExcelText.Render(d, pattern!).Text;
            if (!string.IsNullOrWhiteSpace(text)) return text.Trim();
        }
        return d.ToString("G15", CultureInfo.InvariantCulture);
    }

    /// The error name itself, for display.
    public static string CvErrName(int code) => CellValues.DisplayText(code);

    /// <summary>Goes to the token's operand, where its certificate says it is one, or
    /// shows the named refusal that says why there is nowhere to go.</summary>
    public static void TokenJump(string token, string text, string sheet)
    {
        var app = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        try
        {
            var reason = Commands.RootHome() is (var homeSheet, var row, var col)
                ? TokenJumpAt(app, token, text, homeSheet, row, col)
                : Refusal(text, "there is no traced formula cell to read it from");
            // An empty reason means the jump succeeded, so the status bar is left untouched.
            if (reason.Length > 0) StatusBarSafe.Set(app, reason);
        }
        catch (Exception ex)
        {
            Log.Error("Token navigation failed", ex);
            StatusBarSafe.Set(app, Refusal(text, ex.Message));
        }
    }

    internal static string TokenJumpAt(Excel.Application app, string token, string text,
        string homeSheet, int row, int col)
    {
        if (string.IsNullOrEmpty(token)) return Refusal(text, "the engine gave this operand no identity");
        // The traced pane's own workbook: a token names cells of that workbook.
        var book = FocusHighlight.TracedWorkbook(app);
        if (book is null) return Refusal(text, "the traced workbook is closed");
        using var reply = EngineAsk.Ask(book, "certify_eval",
            new { Rows = new[] { new { Sheet = homeSheet, row, col, token } } });
        var doc = reply.Root;
        if (!reply.Ok) return Refusal(text, JsonRead.Str(doc, "error") ?? "the engine refused certify_eval");
        var first = doc.GetProperty("results").EnumerateArray().FirstOrDefault();
        if (first.ValueKind != JsonValueKind.Object) return Refusal(text, "the engine answered no row");
        if (!JsonRead.Flag(first, "ok")) return Refusal(text, JsonRead.Str(first, "reason") ?? "refused");
        var expr = JsonRead.Str(first, "expr") ?? "";
        // An empty or overlong expression is refused before evaluation, under the same limit as
        // the batch path.
        if (expr.Length == 0 || expr.Length > EvaluateCharLimit)
            return Refusal(text, "the engine's text for it cannot be evaluated");
        // The expression is evaluated on the home sheet.
        var ws = FindSheetIn(book, homeSheet);
        if (ws is null) return Refusal(text, $"sheet '{homeSheet}' is unavailable");
        object? result;
        // An evaluation that throws is treated as a non-reference, so it is reported as "it is not
        // a reference".
        try { result = ws.Evaluate(expr); }
        catch { result = null; }
        if (result is not Excel.Range dest)
            return Refusal(text, "it is not a reference");
        return Reveal.To(app, dest) ? "" : Refusal(text, "Excel could not show it");
    }

    private static string Refusal(string text, string why) =>
        "cymelor: cannot go to " + (string.IsNullOrEmpty(text) ? "that operand" : text) + " — " + why;
}
