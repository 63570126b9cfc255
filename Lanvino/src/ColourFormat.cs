using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Lanvino;

/// <summary>Colour a model by what was typed into it: hardcodes, formulas, links.</summary>
internal static class ColourFormat
{
    /// <summary>The classes, in the order of the font cycle.</summary>
    internal static readonly string[] Keys = ["input", "local", "xsheet", "external"];

    /// <summary>What each class means in plain words.</summary>
    internal static readonly Dictionary<string, string> ClassMeanings = new()
    {
        ["input"] = "Hardcode", ["local"] = "Formula",
        ["xsheet"] = "Link", ["external"] = "External link",
    };

    internal const string Feature = "Model Colours";

    /// <summary>Excel's colour index for automatic.</summary>
    private const int XlColorIndexAutomatic = -4105;

    /// <summary>Appended to the status line while the overlay is on.</summary>
    private const string KeepOrRemove = " · Permanent keeps it, Remove takes it off";

    /// <summary>The rectangles' union is captured only while their cells come to at most a quarter of their bounding box.</summary>
    private const int RectsOverBoxRatio = 4;

    /// <summary>One of the four faces: Automatic reads back as 0, so the cycle keeps it as its own word.</summary>
    internal readonly struct Tone(bool auto, int ole, string token)
    {
        internal bool Auto { get; } = auto;

        /// <summary>The BGR colour Excel writes.</summary>
        internal int Ole { get; } = ole;

        internal string Token { get; } = token;

        /// <summary>The colour the face shows: 0 for Automatic.</summary>
        internal int Shown => Auto ? 0 : Ole;
    }

    /// <summary>The four faces from the configured font cycle; a missing token or one that will not parse falls back to
    /// its default.</summary>
    internal static Tone[] Standard()
    {
        var tokens = NumberFormats.EffectiveFontCycle;
        var faces = new Tone[Keys.Length];
        for (int i = 0; i < Keys.Length; i++)
        {
            // A cycle shorter than four tokens leaves the rest empty, which will not parse and
            // takes the default.
            var token = i < tokens.Length ? tokens[i].Trim() : "";
            if (!NumberFormats.TryParseColour(token, out bool auto, out int ole))
            {
                token = NumberFormats.DefaultFontCycle[i];
                // The default token is taken to parse, so its result is not checked.
                NumberFormats.TryParseColour(token, out auto, out ole);
            }
            faces[i] = new Tone(auto, ole, token);
        }
        return faces;
    }

    /// <summary>The token that colours the face for this class.</summary>
    internal static string TokenFor(string key) => Standard()[Array.IndexOf(Keys, key)].Token;

    /// <summary>The font colour the class shows, or 0 for an unknown class.</summary>
    internal static int ColorFor(string key)
    {
        int i = Array.IndexOf(Keys, key);
        return i >= 0 ? Standard()[i].Shown : 0;
    }

    /// <summary>What the engine found: ranges to paint, how many cells each holds, and what it deliberately left alone.</summary>
    private sealed class Plan
    {
        public required Dictionary<string, List<(int top, int left, int bottom, int right)>> Rects;
        public required Dictionary<string, int> Counts;
        public int Axis, Dates, Unchecked, Hardcodes;
        public bool Empty => Rects.Values.All(r => r.Count == 0);

        public string LeftAlone()
        {
            var parts = new List<string>();
            if (Dates > 0) parts.Add($"{Dates:N0} date(s)");
            if (Axis > 0) parts.Add($"{Axis:N0} in constant-step runs");
            if (Unchecked > 0) parts.Add($"{Unchecked:N0} typed number(s) whose format could not be read");
            return parts.Count > 0 ? " · left alone: " + string.Join(", ", parts) : "";
        }
    }

    /// <summary>Reads the sheet and classifies every face's cells. On a refusal returns null with why.</summary>
    private static Plan? Classify(Application app, Workbook wb, Worksheet ws, out string? failed)
    {
        failed = null;
        // The snapshot must carry this sheet's formats before the engine reads it.
        SnapshotBuilder.Instance.WantFormats(wb, ws.Name);
        using var doc = Painting.RunOp(wb, Feature, new { op = "colour_format", sheet = ws.Name });
        if (doc is null) { failed = "the engine refused (see the log)"; return null; }
        var root = doc.RootElement;
        if (!Painting.ResponseReady(app, root, Feature, out failed,
            ("axis_cells", PaintResponse.Shape.Int), ("date_cells", PaintResponse.Shape.Int),
            ("unknown_format_cells", PaintResponse.Shape.Int), ("hardcode_cells", PaintResponse.Shape.Int),
            ("classes", PaintResponse.Shape.Classes)))
        {
            return null;
        }
        var plan = new Plan
        {
            Axis = root.GetProperty("axis_cells").GetInt32(),
            Dates = root.GetProperty("date_cells").GetInt32(),
            Unchecked = root.GetProperty("unknown_format_cells").GetInt32(),
            Hardcodes = root.GetProperty("hardcode_cells").GetInt32(),
            Rects = [],
            Counts = [],
        };
        foreach (var key in Keys) plan.Rects[key] = [];
        foreach (var entry in root.GetProperty("classes").EnumerateArray())
        {
            var key = entry.GetProperty("name").GetString() ?? "";
            // A class name outside the four keys is skipped; the four lists are set up first so
            // every key is present even when absent from the response.
            if (plan.Rects.TryGetValue(key, out var list))
            {
                foreach (var r in entry.GetProperty("rects").EnumerateArray())
                {
                    list.Add((r[0].GetInt32(), r[1].GetInt32(), r[2].GetInt32(), r[3].GetInt32()));
                }
            }
        }
        // Counts are summed rectangle areas, so cells in overlapping rectangles are counted twice.
        foreach (var key in Keys) plan.Counts[key] = plan.Rects[key].Sum(Area);
        return plan;
    }

    private static int Area((int top, int left, int bottom, int right) r) => (r.right - r.left + 1) * (r.bottom - r.top + 1);

    /// <summary>What the overlay currently paints, per class, or empty when the sheet wears someone else's rules.</summary>
    private static Dictionary<string, List<(int top, int left, int bottom, int right)>> Current(Workbook wb, Worksheet ws)
    {
        var laid = new Dictionary<string, List<(int top, int left, int bottom, int right)>>();
        // Anything but this feature's own four layers counts as no overlay, so another feature's
        // rules are never merged into the result.
        if (Painting.PaintOn(wb, ws) is (var feature, var layers, _)
            && feature == Feature && layers.Count == Keys.Length)
        {
            for (int i = 0; i < Keys.Length; i++) laid[Keys[i]] = [.. layers[i].Rects];
        }
        return laid;
    }

    /// <summary>The selection's rectangles, or null when there is no range selection at all. A single selected cell counts as no
    /// selection when the caller asked for that, so the ribbon paints the whole sheet rather than one cell.</summary>
    private static List<(int top, int left, int bottom, int right)>? Selected(Application app, bool sheetIfOneCell)
    {
        if (app.Selection is not Range sel) return null;
        var rects = new List<(int top, int left, int bottom, int right)>();
        long cells = 0;
        foreach (Range area in sel.Areas)
        {
            int top = area.Row, left = area.Column, rows = area.Rows.Count, cols = area.Columns.Count;
            rects.Add((top, left, top + rows - 1, left + cols - 1));
            // Counted as long, since one whole-sheet area alone has more cells than an int holds.
            cells += (long)rows * cols;
        }
        // An empty list rather than null lets the caller tell a single cell from no range
        // selection; both callers turn empty into null, and with sheetIfOneCell that makes a
        // one-cell selection colour the whole sheet.
        return sheetIfOneCell && cells <= 1 ? [] : rects;
    }

    /// <summary>The rectangles with the region's cells cut out.</summary>
    internal static List<(int top, int left, int bottom, int right)> Outside(
        IEnumerable<(int top, int left, int bottom, int right)> rects,
        IReadOnlyList<(int top, int left, int bottom, int right)> region)
    {
        var all = rects.ToList();
        foreach (var cut in region) all = all.SelectMany(r => Less(r, cut)).ToList();
        return all;
    }

    /// <summary>The parts of the rectangles that sit inside the region, each region cell counted once even where the
    /// region's rectangles overlap.</summary>
    internal static List<(int top, int left, int bottom, int right)> Inside(
        IEnumerable<(int top, int left, int bottom, int right)> rects,
        IReadOnlyList<(int top, int left, int bottom, int right)> region)
    {
        var all = rects.ToList();
        var kept = new List<(int top, int left, int bottom, int right)>();
        for (int i = 0; i < region.Count; i++)
        {
            var through = new List<(int top, int left, int bottom, int right)> { region[i] };
            // Each region rectangle is first trimmed of the region rectangles before it, so where
            // two region rectangles overlap the shared cells are kept once, not once per
            // rectangle. Region (1,1,2,2) and (2,2,3,3) keep 4 + 3 = 7 cells, not 8.
            foreach (var cut in Outside(through, region.Take(i).ToList()))
            {
                foreach (var r in all)
                {
                    int top = Math.Max(r.top, cut.top), bottom = Math.Min(r.bottom, cut.bottom);
                    int left = Math.Max(r.left, cut.left), right = Math.Min(r.right, cut.right);
                    // Overlapping input rectangles are not merged, so a cell held by two of them
                    // is kept twice; the region alone is deduplicated.
                    if (top <= bottom && left <= right) kept.Add((top, left, bottom, right));
                }
            }
        }
        return kept;
    }

    /// <summary>Each class's coverage after a scoped pass: <paramref name="current"/> outside the region where one was
    /// given, <paramref name="fresh"/> narrowed to it. No region means <paramref name="fresh"/> as it is.</summary>
    internal static Dictionary<string, List<(int top, int left, int bottom, int right)>> Laid(
        IReadOnlyDictionary<string, List<(int top, int left, int bottom, int right)>> current,
        IReadOnlyList<(int top, int left, int bottom, int right)>? region,
        IReadOnlyDictionary<string, List<(int top, int left, int bottom, int right)>> fresh)
    {
        var laid = new Dictionary<string, List<(int top, int left, int bottom, int right)>>();
        // The union of keys keeps a class that only the current overlay holds, so its cells
        // outside the region are not dropped.
        foreach (var key in current.Keys.Union(fresh.Keys))
        {
            // With no region nothing of the current overlay survives, so a whole-sheet pass
            // replaces it outright; with a region only the cells outside it keep their old class.
            var keep = region is not null && current.TryGetValue(key, out var o)
                ? Outside(o, region) : [];
            if (fresh.TryGetValue(key, out var n)) keep.AddRange(region is null ? n : Inside(n, region));
            laid[key] = keep;
        }
        return laid;
    }

    /// <summary>Show the selection as one class, keeping the overlay elsewhere as it was.</summary>
    internal static void LayKind(string key)
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet");
            return;
        }
        var selection = Selected(app, sheetIfOneCell: false) is { Count: > 0 } s ? s : null;
        if (selection is null) { StatusBarSafe.SetAndLog(app, "cymelor: select the cells to colour first"); return; }
        var current = Current(wb, ws);
        // Only the chosen class takes the selection.
        var take = new Dictionary<string, List<(int top, int left, int bottom, int right)>> { [key] = selection };
        var laid = Laid(current, selection, take);
        // The selection's areas can overlap; intersecting it with itself counts each selected cell
        // once. Two selected areas (1,1,2,2) and (2,2,3,3) report 7 cells.
        long cells = Inside(selection, selection).Sum(r => (long)Area(r));
        if (Lay(app, wb, ws, laid,
            $"cymelor model colours [{ws.Name}]: {cells:N0} cell(s) shown as {Short(key)}{KeepOrRemove}",
            out string? failed) || failed is null) return;
        StatusBarSafe.SetAndLog(app, "cymelor: Model Colours not painted - " + failed + " · the sheet is as it was");
    }

    private static string Short(string key) => key switch
    {
        "input" => "hardcode",
        "local" => "formula",
        "xsheet" => "cross-sheet link",
        _ => "other-workbook link",
    };

    /// <summary>Colour the whole sheet by cell type, or the selected range when there is one.</summary>
    internal static void Automatic()
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet");
            return;
        }
        var selection = Selected(app, sheetIfOneCell: true) is { Count: > 0 } s ? s : null;
        if (selection is null)
        {
            // A whole-sheet run either repaints or refuses and leaves what was on the sheet.
            if (!Paint(app, wb, ws, out string? failed) && failed is not null)
            {
                StatusBarSafe.SetAndLog(app, "cymelor: Model Colours not painted - " + failed + " · the sheet is as it was");
            }
            return;
        }
        var plan = Classify(app, wb, ws, out string? reasonFailed);
        if (plan is null)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: Model Colours not painted - " + reasonFailed + " · the sheet is as it was");
            return;
        }
        var byKey = Keys.ToDictionary(k => k, k => Inside(plan.Rects[k], selection).Sum(Area));
        var laid = Laid(Current(wb, ws), selection, plan.Rects);
        var summary = $"cymelor model colours [{ws.Name}], selection: {byKey["input"]:N0} input · "
            + $"{byKey["local"]:N0} formula · {byKey["xsheet"]:N0} cross-sheet · {byKey["external"]:N0} external{KeepOrRemove}";
        if (Lay(app, wb, ws, laid, summary, out reasonFailed) || reasonFailed is null) return;
        StatusBarSafe.SetAndLog(app, "cymelor: Model Colours not painted - " + reasonFailed + " · the sheet is as it was");
    }

    /// <summary>Paints the overlay: the four faces over <paramref name="laid"/>, or a clear where there is nothing to paint.
    /// False is the sheet as it was; the text says why, on top of the log line the caller already has.</summary>
    private static bool Lay(
        Application app, Workbook wb, Worksheet ws,
        Dictionary<string, List<(int top, int left, int bottom, int right)>> laid,
        string summary, out string? failed, WriteTx? tx = null, List<IAction>? collect = null)
    {
        failed = null;
        var tones = Standard();
        var layers = new List<Painting.Layer>();
        var counts = new Dictionary<string, int>();
        for (int i = 0; i < Keys.Length; i++)
        {
            var layer = new Painting.Layer(0)
            {
                FontOnly = true,
                FontColor = tones[i].Shown,
            };
            var rects = laid.TryGetValue(Keys[i], out var found) ? found : [];
            foreach (var (top, left, bottom, right) in rects) layer.Add(top, left, bottom, right);
            layers.Add(layer);
            counts[Keys[i]] = rects.Sum(Area);
        }
        // An all-empty pass clears only an overlay this feature owns, then still reports false
        // with a null reason, which callers read as nothing to colour rather than a failure.
        if (counts.Values.All(n => n == 0))
        {
            // Only this feature's own overlay is cleared.
            if (Painting.FeatureOn(wb, ws) == Feature)
            {
                Painting.ClearSheet(app, wb, ws, out _);
            }
            StatusBarSafe.SetAndLog(app, $"cymelor: nothing on '{ws.Name}' for Model Colours to colour");
            return false;
        }
        tx?.Attempting();
        var history = new Painting.PaintRecord(Keys.Select((k, i) => (k, i)).ToDictionary(
            t => t.k, t => (counts[t.k], tones[t.i].Shown)), null, null);
        if (!Painting.PaintSheet(app, wb, ws, Feature, layers, summary, out var fail, true, true,
            collect, history, false, false))
        {
            failed = fail ?? "the paint did not land";
            return false;
        }
        return true;
    }

    /// <summary>Colour a sheet by cell type. The faces go on font colour rather than fill.</summary>
    private static bool Paint(Application app, Workbook wb, Worksheet ws, out string? failed, WriteTx? tx = null, List<IAction>? collect = null)
    {
        var plan = Classify(app, wb, ws, out failed);
        if (plan is null) return false;
        var summary = $"cymelor model colours [{ws.Name}]: {plan.Counts["input"]:N0} input · "
            + $"{plan.Counts["local"]:N0} formula · {plan.Counts["xsheet"]:N0} cross-sheet · "
            + $"{plan.Counts["external"]:N0} external" + plan.LeftAlone()
            + (plan.Hardcodes > 0 ? $" · {plan.Hardcodes:N0} formula(s) carry a hardcoded number (Formula Map shows them)" : "")
            + KeepOrRemove;
        // A sheet with nothing to paint returns before Lay, so an overlay already there stays in
        // place on a whole-sheet or workbook run.
        if (plan.Empty)
        {
            StatusBarSafe.SetAndLog(app, $"cymelor: nothing on '{ws.Name}' for Model Colours to colour" + plan.LeftAlone());
            return false;
        }
        return Lay(app, wb, ws, plan.Rects, summary, out failed, tx, collect);
    }

    /// <summary>" · not reached: 'Sheet', ... (see the log)": every entry goes to the log, up to four are named here.
    /// Empty when every candidate sheet was reached.</summary>
    private static string NotReached(List<(string sheet, string reason)> failed)
    {
        if (failed.Count == 0) return "";
        foreach (var (sheet, reason) in failed) Log.Info($"{Feature}: '{sheet}' not reached - {reason}");
        var names = string.Join(", ", failed.Take(4).Select(f => $"'{f.sheet}'"));
        return $" · not reached: {names}{(failed.Count > 4 ? $" +{failed.Count - 4} more" : "")} (see the log)";
    }

    /// <summary>Colour the whole workbook by cell type. One journalled action per colouring, every sheet's refusal
    /// named in the status line instead of the last one standing.</summary>
    internal static void AutomaticWorkbook()
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveWorkbook is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no workbook");
            return;
        }
        int written = 0, untouched = 0;
        var failed = new List<(string sheet, string reason)>();
        using var tx = ActionHistory.Begin(app, "Model Colours (whole workbook)");
        var journal = new List<IAction>();
        foreach (Worksheet sheet in wb.Worksheets)
        {
            if (StashSheets.IsStash(sheet)) continue;
            // Passing the shared transaction and journal collects every sheet's paint, so the
            // workbook becomes one journalled action.
            if (Paint(app, wb, sheet, out var reason, tx, journal)) written++;
            else if (reason is not null) failed.Add((ActionScope.NameOf(sheet, "?"), reason));
            else untouched++;
        }
        // No journal entry is made when no sheet painted; a single paint is journalled as itself
        // rather than wrapped in a composite.
        if (journal.Count > 0)
            tx.Journal(journal.Count == 1 ? journal[0]
                : new CompositeAction("Model Colours (whole workbook)", ActionScope.NameOf(wb, "the workbook"), journal, false, true));
        StatusBarSafe.SetAndLog(app, $"cymelor: model colours on {written} sheet(s)"
            + (untouched > 0 ? $" · {untouched} with nothing to colour" : "") + NotReached(failed) + KeepOrRemove);
    }

    /// <summary>Remove the overlay from the active sheet: only this feature's own rules, leaving anything else on the sheet.</summary>
    internal static void Remove()
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet");
            return;
        }
        if (Painting.FeatureOn(wb, ws) != Feature)
        {
            StatusBarSafe.SetAndLog(app, $"cymelor: no {Feature} overlay on '{ws.Name}'");
            return;
        }
        var result = Painting.ClearSheet(app, wb, ws, out _, out var removeReason);
        Log.Info($"{Feature}: Remove on '{ws.Name}' - {result}");
        StatusBarSafe.SetAndLog(app, result == Painting.ClearResult.Failed
            ? $"cymelor: model colours not removed from '{ws.Name}' - " + (removeReason ?? "the rules could not be hidden")
            : $"cymelor: model colours removed from '{ws.Name}'");
    }

    /// <summary>Remove the overlay from every sheet that wears it. A sheet whose rules belong to another feature is left
    /// alone.</summary>
    internal static void RemoveWorkbook()
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveWorkbook is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no workbook");
            return;
        }
        RemoveFromWorkbook(app, wb);
    }

    private static void RemoveFromWorkbook(Application app, Workbook wb)
    {
        int changed = 0, failed = 0;
        using var tx = ActionHistory.Begin(app, "Model Colours (remove, whole workbook)");
        // One attempt for the whole walk, not one per sheet.
        tx.Attempting();
        foreach (Worksheet sheet in wb.Worksheets)
        {
            if (StashSheets.IsStash(sheet)) continue;
            if (Painting.FeatureOn(wb, sheet) != Feature) continue;
            var result = Painting.ClearSheet(app, wb, sheet, out _);
            if (result == Painting.ClearResult.Restored) changed++;
            else failed++;
        }
        // No sheet wore the overlay, so nothing is recorded in the undo history.
        if (changed == 0 && failed == 0) { tx.WroteNothing(false); StatusBarSafe.SetAndLog(app, $"cymelor: no {Feature} overlay in this workbook"); return; }
        StatusBarSafe.SetAndLog(app, $"cymelor: model colours removed from {changed} sheet(s)" + (failed > 0 ? $" · {failed} could not be cleared" : ""));
    }

    /// <summary>A sheet whose overlay is to be made permanent: the rectangles per class, the colours its layers show, and
    /// the edit that records what the fonts looked like before.</summary>
    private sealed class Prepared
    {
        public required Worksheet Ws;
        public required Plan Plan;
        public required int[] Shown;
        /// <summary>Null when the fonts could not be captured.</summary>
        public FormatEdit? Edit;
    }

    private static Prepared? Prepare(Application app, Workbook wb, Worksheet ws, out string? refusal)
    {
        refusal = null;
        if (Painting.PaintOn(wb, ws) is not (var feature, var layers, _)
            || feature != Feature || layers.Count != Keys.Length) return null;
        var plan = new Plan { Rects = [], Counts = [] };
        for (int i = 0; i < Keys.Length; i++) plan.Rects[Keys[i]] = [.. layers[i].Rects];
        foreach (var key in Keys) plan.Counts[key] = plan.Rects[key].Sum(Area);
        if (plan.Empty) return null;
        // The colours come from the layers as they were painted, not from the current cycle, so a
        // cycle changed since painting does not alter what is made permanent.
        var shown = layers.Select(l => l.FontColor.GetValueOrDefault()).ToArray();
        var all = plan.Rects.Values.SelectMany(x => x).ToList();
        var target = CaptureTarget(app, ws, all);
        var r = FormatEdit.TryCapture(wb, ws, target,
            FormatEdit.Kind.FontColor, out var edit, out refusal, out _, false);
        // Only a refusal stops the sheet; any other outcome goes on, with Edit left null when
        // nothing was captured, and the refusal text is cleared so the caller reads it as no
        // refusal.
        if (r == CaptureOutcome.Refused) return null;
        refusal = null;
        return new Prepared { Ws = ws, Plan = plan, Shown = shown, Edit = edit };
    }

    /// <summary>The range whose fonts are captured: the rectangles' union while they are few enough and cover at most a
    /// quarter of their bounding box, else the bounding box itself.</summary>
    private static Range CaptureTarget(Application app, Worksheet ws,
        List<(int top, int left, int bottom, int right)> all)
    {
        int t = all.Min(r => r.top), l = all.Min(r => r.left), b = all.Max(r => r.bottom), rt = all.Max(r => r.right);
        long box = (long)(b - t + 1) * (rt - l + 1);
        long cells = all.Sum(r => (long)(r.right - r.left + 1) * (r.bottom - r.top + 1));
        // A union of many scattered rectangles is costly to capture; past the area cap, or once
        // the rectangles fill more than a quarter of their box, the box is captured instead.
        // Rectangles of 30 cells in a 100-cell box give 30 × 4 = 120 > 100, so the box is taken.
        if (all.Count <= JournalCaps.NumberFormat.MaxAreas && cells * RectsOverBoxRatio <= box)
        {
            try
            {
                return Painting.UnionOf(app, ws, all);
            }
            catch (Exception ex)
            {
                // A failed join falls back to the box, which covers every rectangle, so the
                // capture still holds all the cells written.
                Log.Error("Model Colours: the rectangles could not be joined - capturing the box", ex);
            }
        }
        return ws.Range[CellGeometry.A1(t, l, b, rt)];
    }

    /// <summary>Each class's cells get the font colour its layer shows; reports what the sheet would not accept. An
    /// Automatic face is set through ColorIndex, since Font.Color = 0 writes black.</summary>
    private static int Write(Application app, Prepared p, out int failed, out WriteFailure? why)
    {
        failed = 0;
        why = null;
        int colored = 0;
        var tones = Standard();
        for (int i = 0; i < Keys.Length; i++)
        {
            var rects = p.Plan.Rects[Keys[i]];
            if (rects.Count == 0) continue;
            try
            {
                var union = Painting.UnionOf(app, p.Ws, rects);
                // Automatic reads back as 0 and is written through ColorIndex, since Font.Color =
                // 0 writes black. The check against Shown means a layer that now shows a colour
                // other than the configured Automatic face is written as that colour.
                if (tones[i].Auto && p.Shown[i] == tones[i].Shown) union.Font.ColorIndex = XlColorIndexAutomatic;
                else union.Font.Color = p.Shown[i];
                colored += p.Plan.Counts[Keys[i]];
            }
            catch (Exception exception)
            {
                failed += p.Plan.Counts[Keys[i]];
                why ??= Protection.Classify(p.Ws, SheetPermission.FormatCells, exception, null);
                Log.Error($"{Feature}: Permanent could not write '{Keys[i]}' on '{p.Ws.Name}'", exception);
            }
        }
        return colored;
    }

    /// <summary>Make the overlay permanent on the active sheet: each class's cells get the font colour it paints and the
    /// overlay goes. A captured change is journalled as a FormatEdit.</summary>
    internal static void MakeReal()
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveSheet is not Worksheet ws || ws.Parent is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no active worksheet");
            return;
        }
        var prepared = Prepare(app, wb, ws, out var refusal);
        if (prepared is null)
        {
            StatusBarSafe.SetAndLog(app, refusal is not null
                ? "cymelor: model colours not applied - " + refusal
                : $"cymelor: no {Feature} overlay on '{ws.Name}' to make permanent");
            return;
        }
        using var tx = ActionHistory.Begin(app, "Model Colours (make permanent)");
        // The edit is journalled before any write, so the recorded fonts are the ones from before
        // the change.
        if (prepared.Edit is not null) tx.Journal(prepared.Edit);
        int colored, failed;
        WriteFailure? why;
        using (new ExcelQuiet(app, true, false, false, false, Feature, false))
        {
            tx.Attempting();
            colored = Write(app, prepared, out failed, out why);
            // The overlay is cleared only after at least one class was written, so a sheet where
            // every write failed keeps its overlay.
            if (colored > 0 && Painting.FeatureOn(wb, ws) == Feature)
            {
                Painting.ClearSheet(app, wb, ws, out _);
            }
        }
        if (colored == 0)
        {
            // Nothing changed, so the transaction records nothing.
            tx.WroteNothing(false);
            StatusBarSafe.SetAndLog(app, $"cymelor: model colours not applied on '{ws.Name}' - "
                + (why?.Text ?? "could not be written") + " - see the log");
            return;
        }
        var summary = $"cymelor: model colours applied to {colored:N0} cell(s) of '{ws.Name}'"
            + (failed > 0 ? $" · {failed:N0} not coloured - {why?.Text ?? "could not be written"}" : "");
        StatusBarSafe.SetAndLog(app, summary + prepared.Plan.LeftAlone()
            + (prepared.Edit is not null ? " · Ctrl+Z undoes it" : ""));
    }

    /// <summary>Make the overlay permanent on every sheet that wears it, as one Ctrl+Z. Every sheet is prepared before any
    /// write, and one sheet's refusal stops the run before anything changes.</summary>
    internal static void MakeRealWorkbook()
    {
        var app = (Application)ExcelDna.Integration.ExcelDnaUtil.Application!;
        if (app.ActiveWorkbook is not Workbook wb)
        {
            StatusBarSafe.SetAndLog(app, "cymelor: no workbook");
            return;
        }
        var prepared = new List<Prepared>();
        bool captured = true;
        foreach (Worksheet ws in wb.Worksheets)
        {
            if (StashSheets.IsStash(ws)) continue;
            var p = Prepare(app, wb, ws, out var refusal);
            if (p is null)
            {
                // One refusal stops the run here, before the transaction opens and before any
                // sheet is written.
                if (refusal is not null)
                {
                    StatusBarSafe.SetAndLog(app, $"cymelor: model colours refused on '{ws.Name}' - {refusal} · nothing was changed");
                    return;
                }
                continue;
            }
            // One sheet without a captured edit drops the journal for the whole run, since a
            // composite with a missing step could not undo every sheet.
            if (p.Edit is null) captured = false;
            prepared.Add(p);
        }
        if (prepared.Count == 0)
        {
            StatusBarSafe.SetAndLog(app, $"cymelor: no {Feature} overlay in this workbook to make permanent");
            return;
        }
        int colored = 0, failed = 0, sheets = 0;
        WriteFailure? why = null;
        using var tx = ActionHistory.Begin(app, "Model Colours (make permanent, whole workbook)");
        // The composite goes in before the writes, so one Ctrl+Z covers every sheet; the Edit! is
        // only reached when every prepared sheet has a captured edit.
        if (captured) tx.Journal(new CompositeAction("Model Colours (whole workbook)",
            ActionScope.NameOf(wb, "the workbook"), prepared.Select<Prepared, IAction>(p => p.Edit!).ToList(), false, true));
        using (new ExcelQuiet(app, true, false, false, false, Feature, false))
        {
            foreach (var p in prepared)
            {
                tx.Attempting();
                int n = Write(app, p, out int f, out var w);
                colored += n;
                failed += f;
                why ??= w;
                // A sheet where every class failed keeps its overlay and is not counted among the
                // sheets written.
                if (n == 0) continue;
                sheets++;
                if (Painting.FeatureOn(wb, p.Ws) == Feature)
                {
                    Painting.ClearSheet(app, wb, p.Ws, out _);
                }
            }
        }
        if (colored == 0)
        {
            tx.WroteNothing(false);
            StatusBarSafe.SetAndLog(app, "cymelor: model colours not applied on any sheet - "
                + (why?.Text ?? "could not be written") + " - see the log");
            return;
        }
        if (!captured) Log.Info($"{Feature}: a sheet's fonts could not be captured, so the whole workbook ran unjournalled");
        StatusBarSafe.SetAndLog(app, $"cymelor: model colours applied to {colored:N0} cell(s) across {sheets} sheet(s)"
            + (failed > 0 ? $" · {failed:N0} not coloured - {why?.Text ?? "could not be written"}" : "")
            + (captured ? " · Ctrl+Z undoes it" : ""));
    }

    /// <summary>Puts the tokens into the font cycle; a cycle equal to the defaults is stored as empty.</summary>
    internal static void Apply(IReadOnlyList<string> tokens)
    {
        var cycle = NumberFormats.EffectiveFontCycle.ToList();
        for (int i = 0; i < Keys.Length; i++)
        {
            // Tokens past the four classes in a longer configured cycle are kept as they were;
            // tokens must hold at least four entries.
            if (i < cycle.Count) cycle[i] = tokens[i];
            else cycle.Add(tokens[i]);
        }
        // Compared case-insensitively, so a cycle that differs from the defaults only in letter
        // case is stored as empty.
        Settings.Current.FontColorCycle = cycle.SequenceEqual(NumberFormats.DefaultFontCycle, StringComparer.OrdinalIgnoreCase)
            ? [] : cycle;
    }

    /// <summary>Applies the tokens, saves the settings, reports the outcome and refreshes the legend and the ribbon's
    /// colour faces.</summary>
    internal static void SaveColours(Application app, IReadOnlyList<string> tokens, string saved)
    {
        Apply(tokens);
        // The new colours already apply in this session even when saving fails.
        bool persisted = Settings.Save();
        StatusBarSafe.SetAndLog(app, persisted
            ? "cymelor: " + saved
            : "cymelor: colours changed for this session, but settings could not be written - see the log");
        Legend.RefreshIfOpen();
        Ribbon.RefreshColourFaces();
    }

    // --- Cell sets as rectangles ---

    /// <summary>The parts of <paramref name="rect"/> that lie outside <paramref name="cut"/>: up to four rectangles.</summary>
    internal static IEnumerable<(int top, int left, int bottom, int right)> Less(
        (int top, int left, int bottom, int right) rect, (int top, int left, int bottom, int right) cut)
    {
        int top = Math.Max(rect.top, cut.top), bottom = Math.Min(rect.bottom, cut.bottom);
        int left = Math.Max(rect.left, cut.left), right = Math.Min(rect.right, cut.right);
        // The rectangles do not meet, so the whole rectangle lies outside the cut and comes back
        // unchanged.
        if (top > bottom || left > right) { yield return rect; yield break; }
        // The band above the overlap and the band below it take the full width; the side pieces
        // take only the overlap's rows, so no cell is returned twice. Cutting (1,1,5,5) by
        // (2,2,3,3) gives (1,1,1,5), (4,1,5,5), (2,1,3,1) and (2,4,3,5): 5 + 10 + 2 + 4 = 21
        // cells, the 25 less the 4 cut.
        if (rect.top < top) yield return (rect.top, rect.left, top - 1, rect.right);
        if (bottom < rect.bottom) yield return (bottom + 1, rect.left, rect.bottom, rect.right);
        if (rect.left < left) yield return (top, rect.left, bottom, left - 1);
        if (right < rect.right) yield return (top, right + 1, bottom, rect.right);
    }
}
