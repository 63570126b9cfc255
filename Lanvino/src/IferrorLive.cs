using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Lanvino;

// Settles the IFERROR / IFNA report.
//
// For each finding with ask = error_now / na_now this asks the workbook what
// the first argument evaluates to RIGHT NOW. An error means Excel is
// substituting the fallback this instant, and the finding is kept with class
// "catching", or "catching_na" when all it catches is #N/A. Findings whose
// first argument does not error now are dropped.
//
// One question per distinct first argument on a sheet, so a model that
// repeats the same guard across many columns is asked once.
internal static class IferrorLive
{
    // A runaway guard; hitting it is recorded as an abstention rather than
    // passing in silence.
    internal const int MaxEvaluations = 2000;

    /// <summary>
    /// Value2 code for #N/A; the only error kept apart, so IFNA findings can be told from IFERROR
    /// ones.
    /// </summary>
    const int ErrNA = -2146826246;

    internal static string Stage(Application app, Workbook wb, string json)
    {
        var sw = Stopwatch.StartNew();
        int evaluations = 0, asks = 0;
        try
        {
            var root = JsonNode.Parse(json)!.AsObject();
            var findings = root["findings"] as JsonArray ?? new JsonArray();
            var asksArr = root["asks"] as JsonArray ?? new JsonArray();

            var abstain = new SortedDictionary<string, int>(StringComparer.Ordinal);
            void Abstain(string why)
            {
                abstain[why] = abstain.TryGetValue(why, out var n) ? n + 1 : 1;
            }

            // finding index -> every asked form of its IFERROR that errored.
            var raised = new Dictionary<int, List<(bool Na, string Fallback, string Shown)>>();
            // Keyed by sheet and text together, because the same expression can give different
            // answers on different sheets.
            var cache = new Dictionary<(string Sheet, string Expr), (int? Error, int? Na)>();
            var sheetsByName = new Dictionary<string, Worksheet>(StringComparer.Ordinal);

            foreach (var node in asksArr)
            {
                if (node is not JsonObject a) continue;
                int findingIdx = (int?)a["finding"] ?? -1;
                string ask = (string?)a["ask"] ?? "";
                string expr = (string?)a["text"] ?? "";
                // Asks pointing outside the findings array, or at a non-object, are skipped
                // without an abstention.
                if (findingIdx < 0 || findingIdx >= findings.Count) continue;
                if (findings[findingIdx] is not JsonObject finding) continue;
                if (ask != "error_now" && ask != "na_now") continue;
                asks++;

                string sheet = (string?)finding["sheet"] ?? "";

                // A closed workbook answers #REF! to anything that reads it.
                if (a["books"] is JsonArray books && books.Count > 0
                    && books.Any(b => XBook.Find(app, (string?)b?["name"], (string?)b?["path"]) is null))
                {
                    Abstain("its first argument reads a workbook that is closed, where Excel answers #REF!");
                    continue;
                }

                if (expr.Length > 255)
                {
                    Abstain("its first argument is over the 255 characters Excel can evaluate on its own");
                    continue;
                }

                // One guard, one question: a model that repeats the same
                // wrapper across a dozen columns is asked once, not a dozen
                // times.
                if (!cache.TryGetValue((sheet, expr), out var r))
                {
                    // The budget counts only real evaluations; cache hits still pass once it is
                    // spent.
                    if (evaluations >= MaxEvaluations)
                    {
                        Abstain($"past the {MaxEvaluations:N0}-evaluation budget for one run");
                        continue;
                    }

                    if (!sheetsByName.TryGetValue(sheet, out var ws))
                        sheetsByName[sheet] = ws = Evaluator.FindSheetIn(wb, sheet);
                    if (ws is null) { Abstain("its sheet could not be found in the workbook"); continue; }

                    evaluations++;
                    try { r = ErrorsIn(ws.Evaluate(expr)); }
                    catch { Abstain("Excel could not evaluate its first argument"); continue; }
                    // Only successful evaluations are cached, so a failed expression is tried
                    // again, and counted again, on its next ask.
                    cache[(sheet, expr)] = r;
                }

                bool na = ask == "na_now";
                // A cached result serves both asks: error_now reads the general code, na_now only
                // the #N/A one, so one evaluation answers either.
                if ((na ? r.Na : r.Error) is not { } code) continue;

                if (!raised.TryGetValue(findingIdx, out var list))
                    raised[findingIdx] = list = [];
                list.Add((na, expr, CellValues.DisplayText(code)));
            }

            // Only findings whose first argument errors right now are kept.
            var kept = new JsonArray();
            for (int i = 0; i < findings.Count; i++)
            {
                if (!raised.TryGetValue(i, out var catches) || findings[i] is not JsonObject f)
                    continue;

                bool anyError = catches.Any(x => !x.Na);
                var causes = catches.Select(x => $"{(x.Na ? "IFNA" : "IFERROR")} is catching {x.Shown}: {Short(x.Fallback)} evaluates to {x.Shown}");
                // Any IFERROR catch makes the finding "catching"; it is "catching_na" only when
                // every catch came from an IFNA ask.
                f["class"] = anyError ? "catching" : "catching_na";
                f["tag"] = "inferred";
                f["detail"] = string.Join("; ", causes) + " in Excel right now, so the cell shows its fallback instead.";
                // Cloned because a JsonNode already has a parent and cannot be added to a second
                // array.
                kept.Add(f.DeepClone());
            }

            root["findings"] = kept;
            // The asks are consumed here; later stages see only the judged findings.
            root.Remove("asks");
            FindingsStage.KeepClasses(root, ("catching", "IFERROR catching an error now"),
                                            ("catching_na", "IFNA catching #N/A now"));
            FindingsStage.MergeAbstentions(root, abstain);

            Log.Info($"[iferror-live] asks={asks} evaluations={evaluations} catching={kept.Count} ms={sw.ElapsedMilliseconds}");
            return root.ToJsonString();
        }
        catch (Exception ex)
        {
            Log.Error("IFERROR live stage failed; the engine's list is shown unjudged", ex);
            try
            {
                // Starts again from the untouched input, since root may have been half rewritten
                // when the exception hit.
                var bad = JsonNode.Parse(json)!.AsObject();
                FindingsStage.MergeAbstentions(bad, new SortedDictionary<string, int>(StringComparer.Ordinal)
                {
                    [$"live Excel could not be asked ({NameDelete.FirstLine(ex.Message)})"] = 1,
                });
                return bad.ToJsonString();
            }
            catch { return json; }
        }
    }

    // Which error (if any) an evaluated value carries. On a range result each
    // area is read where it overlaps the used range; a single cell is read as
    // it is.
    static (int? Error, int? Na) ErrorsIn(object result)
    {
        if (result is not Range r)
            return ErrorsInValue(result);

        (int? Error, int? Na) hit = default;
        var used = r.Worksheet.UsedRange;
        foreach (Range area in r.Areas)
        {
            // A single cell is read whole; a larger area is clipped to the used range so a
            // whole-column reference does not pull a million empty cells.
            Range? part = Convert.ToInt64(area.CountLarge, CultureInfo.InvariantCulture) == 1 ? area : r.Application.Intersect(area, used);
            if (part is null) continue;
            var got = ErrorsInValue(part.Value2);
            // The first area that shows a given kind wins; later areas never overwrite it.
            hit.Error ??= got.Error;
            hit.Na ??= got.Na;
        }
        return hit;
    }

    static (int? Error, int? Na) ErrorsInValue(object? value)
    {
        // Value2: a bare error is a negative int.
        if (value is int bare && bare < 0)
            return (bare, bare == ErrNA ? bare : null);

        int? error = null, na = null;
        if (value is Array array)
            foreach (var cell in array)
                if (cell is int code && code < 0)
                {
                    error ??= code;
                    // Stops at the first #N/A because both slots are then filled; any earlier
                    // non-#N/A code already sits in error.
                    if (code == ErrNA) { na = code; break; }
                }

        return (error, na);
    }

    /// <summary>
    /// 57 characters plus "..." keeps a shortened text at exactly 60.
    /// </summary>
    static string Short(string text) => text.Length > 60 ? text.Substring(0, 57) + "..." : text;
}
