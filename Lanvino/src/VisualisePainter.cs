using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino;

/// <summary>
/// Paints the Visualise Formulas legend: the colour behind each cell and the colour of its
/// numbers. The server classifies; we paint.
/// </summary>
static partial class VisualisePainter
{
    internal const string Feature = "Visualise Formulas";

    const double MinContrast = 3d;

    internal static void Install()
    {
        VisualiseRules.Repaint = Repaint;
    }

    internal static void Toggle()
        => Painting.Toggle(Feature, Feature, (app, wb, ws) => Paint(app, wb, ws, false));

    /// <summary>What <see cref="VisualiseRules"/> calls to repaint; it repaints only when the
    /// active sheet wears the legend.</summary>
    static bool Repaint()
    {
        var app = (Excel.Application)ExcelDnaUtil.Application;
        // This repaints only a worksheet whose parent is a workbook; chart sheets and other sheet
        // types return false.
        if (app.ActiveSheet is not Excel.Worksheet ws || ws.Parent is not Excel.Workbook wb) return false;
        if (Painting.FeatureOn(wb, ws) != Feature) return false;
        Paint(app, wb, ws, race: true);
        return true;
    }

    /// <summary>The server's per-rule map: each rule's cell runs, and its count.</summary>
    static void AskMap(Excel.Workbook wb, Excel.Worksheet ws,
        Dictionary<string, List<(int r1, int c1, int r2, int c2)>> rects,
        Dictionary<string, int> counts, List<string> unread)
    {
        using var doc = Painting.RunOp(wb, Feature, new { op = "map", sheet = ws.Name });
        // A missing or malformed map reply marks only the hardcoded rule as unread. Only the
        // const_num class is kept, and it is filed under hardcoded.
        if (doc == null || PaintResponse.Missing(doc.RootElement, ("classes", PaintResponse.Shape.CountedClasses)) != null) { unread.Add("Hardcoded"); return; }

        ReadClasses(doc.RootElement, name => name == "const_num" ? "hardcoded" : null, rects, counts);
    }

    /// <summary>The classes that go on the sheet, plus the added rules' search answers.</summary>
    static void AskMarks(Excel.Workbook wb, Excel.Worksheet ws,
        List<string> on, List<VisualiseRule> added,
        Dictionary<string, List<(int r1, int c1, int r2, int c2)>> rects,
        Dictionary<string, int> counts, List<string> unread)
    {
        using var doc = Painting.RunOp(wb, Feature,
            new { op = "marks", sheet = ws.Name, extra = added.Select(r => new { key = r.Key, text = r.Text }).ToArray() });
        if (doc == null || PaintResponse.Missing(doc.RootElement, ("classes", PaintResponse.Shape.CountedClasses)) != null)
        { unread.Add("Fallback, # as Text, the totals and the added rules"); return; }

        ReadClasses(doc.RootElement, name => on.Contains(name) ? name : null, rects, counts);

        // With no added rules, a reply that lacks "contains" is not reported as unread.
        if (added.Count == 0) return;
        if (!doc.RootElement.TryGetProperty("contains", out var found) || found.ValueKind != JsonValueKind.Array)
        { unread.Add("the added rules"); return; }

        foreach (var match in found.EnumerateArray())
        {
            var key = match.GetProperty("key").GetString() ?? "";
            // Matches for keys that are not among the added rules are skipped.
            if (!added.Any(r => r.Key == key)) continue;

            var into = Into(rects, key);
            foreach (var rect in match.GetProperty("rects").EnumerateArray())
                into.Add((rect[0].GetInt32(), rect[1].GetInt32(), rect[2].GetInt32(), rect[3].GetInt32()));
            counts[key] = match.GetProperty("cells").GetInt32();
        }
    }

    /// <summary>The rules a response's classes answer to, with their run cells and counts.</summary>
    static void ReadClasses(JsonElement resp, Func<string, string?> ruleOf,
        Dictionary<string, List<(int r1, int c1, int r2, int c2)>> rects,
        Dictionary<string, int> counts)
    {
        foreach (var cls in resp.GetProperty("classes").EnumerateArray())
        {
            var rule = ruleOf(cls.GetProperty("name").GetString() ?? "");
            if (rule == null) continue;

            var into = Into(rects, rule);
            foreach (var rect in cls.GetProperty("rects").EnumerateArray())
                into.Add((rect[0].GetInt32(), rect[1].GetInt32(), rect[2].GetInt32(), rect[3].GetInt32()));
            // The count comes from the server's "cells" value and is not the summed area of the
            // runs, and a later class for the same rule replaces it.
            counts[rule] = cls.GetProperty("cells").GetInt32();
        }
    }

    /// <summary>One check's findings, placed on the sheet through <see cref="FindingRects"/> and
    /// filed under the rules their classes answer to.</summary>
    static void AskCheck(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws,
        string check, Func<string, string[]?> rulesOf,
        Dictionary<string, List<(int r1, int c1, int r2, int c2)>> rects,
        List<string> unread)
    {
        using var doc = Painting.RunOp(wb, Feature, FindingsRegistry.AskRequest(app, check, ws.Name));
        if (doc == null || !doc.RootElement.TryGetProperty("findings", out var findings)
            || findings.ValueKind != JsonValueKind.Array)
        { unread.Add(check == "plugs" ? "Plug Value" : "'000s and +/-"); return; }

        var onto = new FindingRects();
        var classes = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in findings.EnumerateArray())
        {
            var cls = f.TryGetProperty("class", out var cl) && cl.ValueKind == JsonValueKind.String ? cl.GetString()! : "";
            var cell = f.TryGetProperty("cell", out var cc) && cc.ValueKind == JsonValueKind.String ? cc.GetString()! : "";
            // Findings with no cell, or whose class maps to no rule, are dropped before placement.
            // This keeps the later non-null assertion on rulesOf true.
            if (rulesOf(cls) == null || cell.Length == 0) continue;

            onto.Add(ws.Name, cls, cell, f);
            classes.Add(cls);
        }

        // All findings are placed on this sheet, whatever sheet they name.
        onto.Resolve(_ => ws);
        if (onto.Unplaced > 0 || onto.Beyond > 0)
            Log.Info($"{Feature}: {check}: {onto.Unplaced} Excel could not place, {onto.Beyond} past the {5000:N0}-cell paint budget");

        foreach (var cls in classes)
            foreach (var rule in rulesOf(cls)!)
                foreach (var rect in onto.On(ws.Name, cls))
                    Into(rects, rule).Add(rect);
    }

    static List<(int r1, int c1, int r2, int c2)> Into(
        Dictionary<string, List<(int r1, int c1, int r2, int c2)>> rects, string rule)
    {
        // The list is created on first use, so later lookups through rects[order[i]] only work for
        // rules that some reply or check added runs for.
        if (!rects.TryGetValue(rule, out var into)) rects[rule] = into = [];
        return into;
    }

    /// <summary>
    /// The layers to paint: the overlap map merges the rules' runs first, each cell taking the
    /// rule over it as the fill and, where a second rule covers it, that rule's colour as the text.
    /// </summary>
    static List<Painting.Layer> LayersOf(List<string> order, Dictionary<string, List<(int r1, int c1, int r2, int c2)>> rects)
    {
        var fills = order.Select(VisualiseRules.ColorFor).ToArray();

        var overlap = new Overlap();
        // Rules are placed from last to first, so a piece's fill is the latest-ordered rule over
        // it and the next rule placed there becomes its text colour.
        for (int i = order.Count - 1; i >= 0; i--)
            foreach (var (r1, c1, r2, c2) in rects[order[i]])
                overlap.Place(r1, c1, r2, c2, i);

        if (overlap.Dropped > 0)
            Log.Info($"{Feature}: {overlap.Dropped:N0} cell/rule matches on a cell three or more rules match were not shown " +
                $"(the top rule is the fill, the next the text)");
        if (overlap.OverBudget)
            Log.Info($"{Feature}: the overlap work passed its {Overlap.Budget:N0}-step budget; the remaining rules paint " +
                $"by order alone (the later fill wins, no second rule as text)");

        var fillLayers = new List<Painting.Layer>();
        var fontLayers = new List<Painting.Layer>();
        var pieces = overlap.Live();

        int n = order.Count;
        for (int i = 0; i < n; i++)
        {
            // A cell with no second rule takes white text on a dark fill.
            var layer = new Painting.Layer(fills[i]);
            // A layer that gets white text holds only pieces with no second rule; pieces that have
            // one go in the plain layer and take their text colour from a font layer.
            if (IsDark(fills[i])) layer.FontColor = Painting.Rgb(255, 255, 255);

            var plain = new Painting.Layer(fills[i]);
            foreach (var p in pieces.Where(p => p.Fill == i))
                (p.Font < 0 ? layer : plain).Add(p.R1, p.C1, p.R2, p.C2);

            if (layer.Rects.Count > 0) fillLayers.Add(layer);
            if (plain.Rects.Count > 0) fillLayers.Add(plain);

            // One font layer per distinct colour, made readable against the fill under it.
            foreach (var f in pieces.Where(p => p.Fill == i && p.Font >= 0).GroupBy(p => p.Font))
            {
                var per = new Painting.Layer(0) { FontOnly = true, FontColor = Readable(fills[f.Key], fills[i]) };
                foreach (var p in f) per.Add(p.R1, p.C1, p.R2, p.C2);
                fontLayers.Add(per);
            }
        }

        // The font layers go before the fill layers in the returned list.
        fontLayers.AddRange(fillLayers);
        return fontLayers;
    }

    /// <summary>
    /// The colour a type colour is given over the fill of the cell it sits in: the type colour
    /// where it reads there at a 3:1 contrast ratio, else the colour moved towards black or white
    /// until it does.
    /// </summary>
    static int Readable(int font, int fill)
    {
        var f = ExcelColor.ToColor(font);
        double bg = Luminance(ExcelColor.ToColor(fill));
        if (Ratio(Luminance(f), bg) >= MinContrast) return font;

        // Swing the colour towards the far end until it reads.
        int target = Ratio(1, bg) >= Ratio(0, bg) ? 255 : 0;

        // This tries 5% steps up to the pure target colour. Step 20 is returned even if it is
        // still below 3:1, so the loop always ends with a colour.
        for (int i = 1; i <= 20; i++)
        {
            double t = i / 20d;
            int Mix(int v) => (int)Math.Round(v + (target - v) * t);
            var c = System.Drawing.Color.FromArgb(Mix(f.R), Mix(f.G), Mix(f.B));
            if (Ratio(Luminance(c), bg) >= MinContrast || i == 20)
                return Painting.Rgb(c.R, c.G, c.B);
        }
        return font;
    }

    static double Luminance(System.Drawing.Color c)
    {
        // This is the sRGB linearisation and relative-luminance weighting, and Ratio is the (L1 +
        // 0.05) / (L2 + 0.05) contrast ratio. White on black gives 1.05 / 0.05 = 21.
        static double Lin(int v) { double x = v / 255d; return x <= 0.03928 ? x / 12.92 : Math.Pow((x + 0.055) / 1.055, 2.4); }
        return 0.2126 * Lin(c.R) + 0.7152 * Lin(c.G) + 0.0722 * Lin(c.B);
    }

    static double Ratio(double a, double b) => (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);

    static bool IsDark(int colour)
    {
        var c = ExcelColor.ToColor(colour);
        // The dark test uses the plain weighted RGB average, not the contrast luminance. Mid-grey
        // 128,128,128 gives 128, so it does not count as dark.
        return 0.299 * c.R + 0.587 * c.G + 0.114 * c.B < 128;
    }

    static readonly string[] MarksRules = ["fallback", "text_number", "total", "subtotal", "summed"];

    /// <summary>
    /// One paint piece: a rectangle of cells with a fill rule and, if a second rule covers it,
    /// that rule's index as the text colour (-1 for none).
    /// </summary>
    sealed class Piece
    {
        internal int R1, C1, R2, C2;
        internal int Fill, Font;
        internal int Stamp;
        internal bool Alive = true;
    }

    /// <summary>The overlap map: the sheet's pieces, each cell's fill and type colour merged from
    /// what lands over it. Pieces are found through bands of rows; a piece spanning many bands
    /// sits in one list of its own.</summary>
    sealed class Overlap
    {
        internal const long Budget = 40000000;
        const int Shift = 7;
        const int TallBands = 32;

        readonly Dictionary<int, List<Piece>> bands = new();
        readonly List<Piece> tall = new();
        readonly List<Piece> all = new();
        int stamp;
        long work;

        internal long Dropped { get; private set; }

        internal bool OverBudget => work > Budget;

        internal List<Piece> Live() => all.Where(p => p.Alive).ToList();

        void Add(int r1, int c1, int r2, int c2, int fill, int font)
        {
            var piece = new Piece { R1 = r1, C1 = c1, R2 = r2, C2 = c2, Fill = fill, Font = font };
            all.Add(piece);

            // Bands are 128 rows (1 << Shift). A piece spanning 32 or more bands, for example rows
            // 0 to 4095 (bands 0 to 31), goes into the shared tall list instead of 32 band lists.
            int first = r1 >> Shift, last = r2 >> Shift;
            if (last - first >= TallBands) { tall.Add(piece); return; }

            for (int b = first; b <= last; b++)
            {
                if (!bands.TryGetValue(b, out var band)) bands[b] = band = new List<Piece>();
                band.Add(piece);
            }
        }

        List<Piece> Hits(int r1, int c1, int r2, int c2)
        {
            // A fresh stamp marks each piece visited in this search, so a piece listed under
            // several bands is tested and returned once.
            stamp++;
            var hits = new List<Piece>();

            void Visit(List<Piece> pieces)
            {
                foreach (var p in pieces)
                {
                    // Every piece visited counts towards the budget, even a dead or repeated one,
                    // so the budget bounds the scanning itself.
                    work++;
                    if (!p.Alive || p.Stamp == stamp) continue;
                    p.Stamp = stamp;
                    if (p.R1 <= r2 && p.R2 >= r1 && p.C1 <= c2 && p.C2 >= c1) hits.Add(p);
                }
            }

            for (int b = r1 >> Shift; b <= r2 >> Shift; b++)
                if (bands.TryGetValue(b, out var band)) Visit(band);
            Visit(tall);
            return hits;
        }

        internal void Place(int r1, int c1, int r2, int c2, int i)
        {
            if (OverBudget) { Add(r1, c1, r2, c2, i, -1); return; }

            var rest = new List<(int r1, int c1, int r2, int c2)> { (r1, c1, r2, c2) };
            foreach (var p in Hits(r1, c1, r2, c2))
            {
                var cut = (r1: Math.Max(r1, p.R1), c1: Math.Max(c1, p.C1), r2: Math.Min(r2, p.R2), c2: Math.Min(c2, p.C2));
                // The remainder is what no earlier piece covers. Only that part is added as a new
                // piece with this rule as its fill.
                rest = rest.SelectMany(f => Minus(f, cut)).ToList();
                // A piece already carrying this rule as fill or text is only cut out of the
                // remainder; it must not take the rule again as its own text colour.
                if (p.Fill == i || p.Font == i) continue;

                if (p.Font >= 0)
                {
                    // A piece that already has a text colour can show no third rule, so the
                    // overlapped cells are only counted. With a cut of rows 3-5 and columns 2-3,
                    // that adds 3 × 2 = 6.
                    Dropped += (long)(cut.r2 - cut.r1 + 1) * (cut.c2 - cut.c1 + 1);
                }
                else
                {
                    // The old piece is retired, not edited, because the band lists hold references
                    // to it. Its uncovered parts come back as fresh pieces and the cut takes this
                    // rule as text.
                    p.Alive = false;
                    foreach (var d in Minus((p.R1, p.C1, p.R2, p.C2), cut))
                        Add(d.r1, d.c1, d.r2, d.c2, p.Fill, -1);
                    Add(cut.r1, cut.c1, cut.r2, cut.c2, p.Fill, i);
                }
            }

            foreach (var h in rest)
                Add(h.r1, h.c1, h.r2, h.c2, i, -1);
        }

        static IEnumerable<(int r1, int c1, int r2, int c2)> Minus(
            (int r1, int c1, int r2, int c2) a, (int r1, int c1, int r2, int c2) b)
        {
            if (b.r1 > a.r2 || b.r2 < a.r1 || b.c1 > a.c2 || b.c2 < a.c1)
            {
                yield return a;
                yield break;
            }

            // The strips above and below take the full width of a, and the side strips only the
            // rows they share with b, so the pieces never overlap. Removing the middle cell of a
            // 3×3 leaves a 1×3 strip on top, a 1×3 strip below, and a 1×1 piece on each side.
            if (b.r1 > a.r1) yield return (a.r1, a.c1, b.r1 - 1, a.c2);
            if (b.r2 < a.r2) yield return (b.r2 + 1, a.c1, a.r2, a.c2);

            int top = Math.Max(a.r1, b.r1);
            int bottom = Math.Min(a.r2, b.r2);
            if (b.c1 > a.c1) yield return (top, a.c1, bottom, b.c1 - 1);
            if (b.c2 < a.c2) yield return (top, b.c2 + 1, bottom, a.c2);
        }
    }
}

/// <summary>One rule of the legend: its key, label, meaning, colour, and the text it searches
/// for when it is an added rule.</summary>
sealed class VisualiseRule
{
    internal VisualiseRule(string key, string label, string meaning, int colour, string? text = null, string group = "")
    {
        Key = key;
        Label = label;
        Meaning = meaning;
        Colour = colour;
        Text = text;
        Group = group;
    }

    internal string Key { get; }
    internal string Label { get; }
    internal string Meaning { get; }
    internal int Colour { get; }
    internal string? Text { get; }
    internal string Group { get; }
}
