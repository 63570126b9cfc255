using System;
using System.Collections.Generic;
using System.Linq;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// A legend for the paint the add-in applies: every painter's colours, with the
/// active sheet's painted counts.
/// </summary>
internal static class Legend
{
    internal static event Action? Changed;

    internal static void RefreshIfOpen()
    {
        try
        {
            Changed?.Invoke();
        }
        catch (Exception ex)
        {
            Log.Error("Legend refresh failed", ex);
        }
    }

    internal static string ActiveHeader()
    {
        var (feature, _, where) = Active();
        return Header(feature, where);
    }

    // The feature whose paint is on the active sheet, or null when nothing is
    // painted.
    internal static string? ActiveFeature() => Active().Feature;

    private static (string? Feature, Painting.PaintRecord? Record, string Where) Active()
    {
        try
        {
            // The pattern matches only when the active sheet is a worksheet. A chart sheet, or
            // having no workbook open, falls through to the empty result.
            if (ExcelDnaUtil.Application is Excel.Application { ActiveSheet: Excel.Worksheet sheet }
                && sheet.Parent is Excel.Workbook wb)
            {
                return (Painting.FeatureOn(wb, sheet), Painting.RecordOn(wb, sheet), sheet.Name);
            }
        }
        catch (Exception ex)
        {
            Log.Info($"Legend: the active sheet's paint was not read ({ex.GetType().Name}); showing the palettes without counts");
        }
        // An empty result means no feature and no counts, so the legend shows every palette.
        return (null, null, "");
    }

    internal static string Header(string? feature, string where)
    {
        return feature == null
            ? "Nothing is painted right now — this is every cymelor palette."
            : $"{feature} — painted on '{where}'. Counts and colours are this sheet's paint.";
    }

    /// <summary>
    /// One line per legend row, with its painted count where there is one, then
    /// each section's note. <paramref name="feature"/> selects which painter's
    /// entries to show; null or unmatched shows every painter.
    /// </summary>
    internal static string RowsText(string? feature)
    {
        feature = string.IsNullOrEmpty(feature) ? null : feature;
        var (activeFeature, record, _) = Active();
        // Counts are attached only when the requested feature is the one painted on the active
        // sheet. Otherwise the rows carry colours only.
        var sections = Build(feature, activeFeature == feature ? record : null);
        return string.Join("\n", sections.SelectMany(section =>
            section.Rows.Select(r => r.Count is { } c
                ? $"{r.Label} ({c})"
                : r.Label)
            .Concat(section.Note.Length > 0 ? new[] { section.Note } : Array.Empty<string>())));
    }

    internal static (string Where, string? Feature, string Header, List<Section> Sections) ForSettings()
    {
        var (feature, record, where) = Active();
        // Every registered painter: the settings panel shows the whole catalogue,
        // with the active sheet's counts on the painter whose feature is painted.
        var sections = new List<Section>();
        foreach (PainterDef painter in PainterRegistry.All)
        {
            sections.AddRange(Build(painter.Feature, painter.Feature == feature ? record : null));
        }
        return (where, feature, Header(feature, where), sections);
    }

    private static List<Section> Build(string? feature, Painting.PaintRecord? record)
    {
        // Only the asked-for feature's painters; none asked or none matched
        // shows every painter.
        IReadOnlyList<PainterDef> pick = feature != null
            ? PainterRegistry.All.Where(p => p.Feature == feature).ToList()
            : PainterRegistry.All;
        // A feature that matches no painter falls back to every painter, as it does when none is
        // asked. In that case no painter's feature equals the requested one, so the rows have no
        // counts.
        if (pick.Count == 0) { pick = PainterRegistry.All; }
        var sections = new List<Section>();
        foreach (PainterDef painter in pick)
        {
            // Only painters of the asked feature receive the record. Other painters in the same
            // pick show default colours and no counts.
            Painting.PaintRecord? own = painter.Feature == feature ? record : null;
            string? shown = painter.CurrentEntry?.Invoke();
            var rows = new List<Row>();
            foreach ((string key, string label) in painter.Entries())
            {
                // Marks the entry the painter is showing now.
                string mark = shown != null && key == shown ? "  ← showing now" : "";
                bool painted = own != null && own.Classes.ContainsKey(key);
                // A painted key takes the record's own colour and count. An unpainted key takes
                // the painter's default colour, and its Count stays null rather than zero.
                var (count, colour) = painted ? own!.Classes[key] : (0, painter.ColorFor(key));
                rows.Add(new Row(
                    painter.SettingsPrefix + "." + key, colour, label + mark,
                    painted ? count : null));
            }
            string note = painter.LegendFootnote?.Invoke(own?.Note) ?? "";
            sections.Add(new Section
            {
                Feature = painter.Feature,
                Painter = painter.SettingsName,
                Title = painter.LegendSection,
                Painted = own != null,
                Rows = rows,
                Note = note,
            });
        }
        return sections;
    }

    internal readonly struct Row
    {
        public Row(
            string key,
            int color,
            string label,
            int? count)
        {
            Key = key;
            Color = color;
            Label = label;
            Count = count;
        }

        public string Key { get; }
        public int Color { get; }
        public string Label { get; }
        public int? Count { get; }
    }

    // One painter's slice of the legend: its own colour set and its own painted counts.
    internal sealed class Section
    {
        public required string Feature { get; set; }
        public required string Painter { get; set; }
        public required string Title { get; set; }
        public required bool Painted { get; set; }
        public required List<Row> Rows { get; set; }
        public required string Note { get; set; }
    }
}

public static class LegendSeam
{
    [ExcelFunction(Name = "LanvinoLegendText", IsHidden = true, Description = "Legend header when open, or a painter's legend rows")]
    public static string Run(string feature)
    {
        // An empty argument returns the header; any other value returns that painter's rows.
        return string.IsNullOrEmpty(feature) ? Legend.ActiveHeader() : Legend.RowsText(feature);
    }
}
