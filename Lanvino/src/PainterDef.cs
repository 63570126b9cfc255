using System.Collections.Generic;
using System.Linq;

namespace Lanvino {

  /// <summary>
  /// A cell-painting feature as one definition instead of several parallel places: the
  /// palette, the legend and the settings file all read here.
  ///
  /// <see cref="PainterRegistry.All"/> is the authoring surface: a new painter is appended
  /// there once, and its settings, its legend and its toggles follow from its entry.
  /// </summary>
  internal sealed class PainterDef {

    /// <summary>
    /// Only feature, the names, the prefix, the order, entries and colorFor are required. Any
    /// omitted toggle list becomes empty, and omitted legend key commands fall back to the toggles.
    /// </summary>
    public PainterDef(string feature, string legendName, string settingsName,
                      string settingsPrefix, int settingsOrder,
                      System.Func<IEnumerable<System.ValueTuple<string, string>>> entries,
                      System.Func<string, int> colorFor,
                      System.Func<string, string> legendFootnote = null,
                      System.Func<string> currentEntry = null,
                      string ribbonToggleId = null, string[] toggleCommands = null,
                      string[] legendKeyCommands = null,
                      System.Func<IEnumerable<System.ValueTuple<string, string>>> settingsEntries = null,
                      Lanvino.Painting.Repainter repaint = null) {
      _settingsEntries = settingsEntries;
      Repaint = repaint;
      Feature = feature; _legendName = legendName;
      SettingsName = settingsName;
      SettingsPrefix = settingsPrefix; SettingsOrder = settingsOrder;
      Entries = entries; ColorFor = colorFor;
      LegendFootnote = legendFootnote; CurrentEntry = currentEntry;
      RibbonToggleId = ribbonToggleId; ToggleCommands = toggleCommands ?? System.Array.Empty<string>();
      // Model Colours binds its legend hint to colour_auto alone, not its eight toggles; Findings
      // and Trace have no toggles and supply legend commands explicitly.
      _legendKeyCommands = legendKeyCommands ?? ToggleCommands;
    }

    public string Feature          { get; }
    private readonly string _legendName;
    private readonly string[] _legendKeyCommands;
    /// <summary>
    /// The sidebar/palette headline: the name, then any shortcut bound to this
    /// painter's legend commands — derived, so the hint follows the configured key.
    /// </summary>
    public string LegendSection {
      get {
        string keys = CommandRegistry.BoundKeys(_legendKeyCommands);
        // With no bound key the bare name is shown, with no empty "()" after it.
        return keys != null && keys.Length > 0 ? _legendName + " (" + keys + ")" : _legendName;
      }
    }
    /// <summary>The ribbon toggle commands that flip only THIS painter.</summary>
    public string[] ToggleCommands { get; }
    public string SettingsName       { get; }
    public string SettingsPrefix     { get; }
    /// <summary>
    /// Explorer's painter tabs and their order: Formula Map, Formula Types, Trace,
    /// Totals Coverage, Scale and Sign, Reach, Findings, Visualise Formulas. -1 for a
    /// painter with no panel.
    /// </summary>
    public int                SettingsOrder      { get; }
    /// <summary>The key = Value rows the legend shows for this painter — and the settings
    /// panel too, unless the settings rows differ.</summary>
    public System.Func<IEnumerable<System.ValueTuple<string, string>>> Entries { get; }
    /// <summary>The settings rows where they should differ from the legend — Findings,
    /// whose contract is relabelled by tone, and Reach Map.</summary>
    private readonly System.Func<IEnumerable<System.ValueTuple<string, string>>> _settingsEntries;
    public IEnumerable<System.ValueTuple<string, string>> SettingsEntries() {
      // The settings rows are evaluated on each call, so the settings panel tracks the current
      // meanings tables.
      return (_settingsEntries ?? Entries)();
    }
    public System.Func<string, int>        ColorFor           { get; }
    public System.Func<string, string>     LegendFootnote     { get; }
    /// <summary>What the current cell most plausibly is, or null.</summary>
    public System.Func<string>              CurrentEntry       { get; }
    public string                 RibbonToggleId     { get; }

    /// <summary>
    /// A repaint for this painter's cells, or null when it has none; see
    /// <see cref="Lanvino.Painting.Repainter"/> for the contract.
    /// </summary>
    public Lanvino.Painting.Repainter Repaint { get; }
  }

  /// <summary>
  /// Every painter. Adding a painter is appending one <see cref="PainterDef"/>:
  /// settings and legend follow from it.
  /// </summary>
  internal static class PainterRegistry {

    /// <summary>Whether <paramref name="commandId"/> is one of ANY painter's toggles.</summary>
    internal static bool IsToggleCommand(string commandId) {
      // Model Colours has no ribbon id but still owns toggle commands, so this searches toggle
      // lists rather than ribbon ids.
      return All.Any(p => System.Array.IndexOf(p.ToggleCommands, commandId) >= 0);
    }

    /// <summary>The repainter for <paramref name="feature"/>, or null for a painter
    /// with nothing of its own to recolour.</summary>
    internal static Lanvino.Painting.Repainter RepainterOf(string feature) {
      // Features are matched by exact ordinal comparison, so a difference in case finds no painter
      // and gives null.
      PainterDef painter = All.FirstOrDefault(p => string.Equals(p.Feature, feature, System.StringComparison.Ordinal));
      return painter == null ? null : painter.Repaint;
    }

    /// <summary>The painters with a settings panel, in tab order.</summary>
    internal static IEnumerable<PainterDef> InSettingsOrder {
      // Negative orders are excluded, which keeps Model Colours out of the settings tabs; the
      // OrderBy sort is stable, so two painters with the same order keep their order in All.
      get { return All.Where(p => p.SettingsOrder >= 0).OrderBy(p => p.SettingsOrder); }
    }

    /// <summary>The painter a ribbon toggle id belongs to — the id is
    /// <see cref="PainterDef.RibbonToggleId"/>, so a painter cannot answer to a
    /// different id.</summary>
    internal static PainterDef ByRibbonId(string id) {
      // Both null and empty ids return null up front, so the painters with no ribbon id never
      // match.
      return string.IsNullOrEmpty(id) ? null
           : All.FirstOrDefault(p => string.Equals(p.RibbonToggleId, id, System.StringComparison.Ordinal));
    }

    /// <summary>
    /// Position in this array is not tab order; SettingsOrder decides that. Trace sits last here
    /// and is still tab 2. The non-negative orders 0 to 7 are distinct.
    /// </summary>
    internal static readonly IReadOnlyList<PainterDef> All = new[] {

      new PainterDef(
        feature:        "Formula Map",
        legendName:     "Formula Map",
        settingsName:   "Formula Map",
        settingsPrefix: "map",
        settingsOrder:  0,
        entries:        () => MapPainter.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       MapPainter.ColorFor,
        legendFootnote: _ => "Data-validation cells are not classified (validation isn't in the snapshot).",
        ribbonToggleId: "formulaMap",
        toggleCommands: new[] { "formula_map" }
      ),

      new PainterDef(
        feature:        "Formula Types",
        legendName:     "Formula Types",
        settingsName:   "Formula Types",
        settingsPrefix: "types",
        settingsOrder:  1,
        entries:        () => TypeMapPainter.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       TypeMapPainter.ColorFor,
        legendFootnote: _ => "Constants are not painted — the Formula Map answers what a cell is. " +
                             "A formula using several families takes the first colour listed above; " +
                             "taboo is an overlay and wins over whatever it wraps.",
        ribbonToggleId: "typeMap",
        toggleCommands: new[] { "type_map" }
      ),

      new PainterDef(
        feature:        "Totals Coverage",
        legendName:     "Totals Coverage",
        settingsName:   "Totals Coverage",
        settingsPrefix: "coverage",
        settingsOrder:  3,
        entries:        () => CoveragePainter.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       CoveragePainter.ColorFor,
        legendFootnote: CoveragePainter.LegendNote,
        ribbonToggleId: "totalsCoverage",
        toggleCommands: new[] { "totals_coverage" },
        repaint:        CoveragePainter.Again
      ),

      new PainterDef(
        feature:        "Model Colours",
        legendName:     "Model Colours (Automatic)",
        settingsName:   "Model Colours",
        settingsPrefix: "colourformat",
        settingsOrder:  -1, // a legend with no settings panel of its own
        entries:        () => ColourFormat.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       ColourFormat.ColorFor,
        legendFootnote: _ => "These are FONT colours. Typed text is never coloured; dates and " +
                             "constant-step runs (year headers, period counters) are left alone. " +
                             "Change the colours on the arrows of Hardcode, Formula and Link.",
        toggleCommands: new[] { "colour_auto", "colour_auto_workbook", "colour_remove", "colour_remove_workbook",
                                "colour_hardcode", "colour_formula", "colour_link", "colour_link_book" },
        legendKeyCommands: new[] { "colour_auto" }
      ),

      new PainterDef(
        feature:        "Scale and Sign",
        legendName:     "Scale and Sign",
        settingsName:   "Scale and Sign",
        settingsPrefix: "scalesign",
        settingsOrder:  4,
        entries:        () => ScaleSignPainter.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       ScaleSignPainter.ColorFor,
        legendFootnote: _ => "Read from the formula's tokens: =B5-1000 is a subtraction, and a " +
                             "minus inside a comparison or an exponent is arithmetic, so neither " +
                             "is painted.",
        ribbonToggleId: "scaleSign",
        toggleCommands: new[] { "scale_sign_map" }
      ),

      // Reach Map — a cell's routes, downstream or (mirrored) upstream; its settings
      // leave out the driver row that its legend shows.
      new PainterDef(
        feature:        "Reach Map",
        legendName:     "Reach Map",
        settingsName:   "Reach Map",
        settingsPrefix: "reach",
        settingsOrder:  5,
        entries:        () => ReachPainter.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       ReachPainter.ColorFor,
        legendFootnote: note => (note == null ? "" : note + " ")
                              + "Walked from the selected cell - downstream, or upstream with Shift+click - " +
                                "narrowed by what each number is made of. A gap in a painted block is a line " +
                                "that ignores the driver. Amber cells use INDIRECT or OFFSET (upstream: or " +
                                "another workbook): the chain cannot be told past them.",
        ribbonToggleId: "reachMap",
        toggleCommands: new[] { "reach_map", "reach_map_precedents" },
        settingsEntries: () => ReachPainter.ClassMeanings.Where(kv => kv.Key != "driver").Select(kv => (kv.Key, kv.Value)),
        repaint: ReachPainter.Again
      ),

      new PainterDef(
        feature:        "Findings",
        legendName:     "Findings",
        settingsName:   "Findings",
        settingsPrefix: "findings",
        settingsOrder:  6,
        entries:        FindingsPainter.Entries,
        colorFor:       FindingsPainter.ColorFor,
        legendFootnote: FindingsPainter.LegendNote,
        legendKeyCommands: new[] { "findings" },
        settingsEntries: () => FindingsPainter.ToneEntries
      ),

      new PainterDef(
        feature:        "Visualise Formulas",
        legendName:     "Visualise Formulas",
        settingsName:   "Visualise Formulas",
        settingsPrefix: "visualise",
        settingsOrder:  7,
        entries:        () => VisualiseRules.Rules.Select(r => (r.Key, r.Meaning)),
        colorFor:       VisualiseRules.ColorFor,
        legendFootnote: _ => "Only the rules ticked on the ribbon are painted. " +
                             "A cell two rules match wears the lower one in this list as its fill " +
                             "and the other as its text colour (a third is not shown).",
        ribbonToggleId: "visualiseFormulas",
        toggleCommands: new[] { "visualise_formulas" }
                          .Concat(VisualiseRules.All.Select(r => "vis_" + r.Key)).ToArray()
      ),

      // Trace: "Trace Precedents" and "Trace Dependents" share one legend; the legend
      // entries are the meanings table itself.
      new PainterDef(
        feature:        "Trace",
        legendName:     "Trace",
        settingsName:   "Trace",
        settingsPrefix: "trace",
        settingsOrder:  2,
        entries:        () => TracePainter.ClassMeanings.Select(kv => (kv.Key, kv.Value)),
        colorFor:       TracePainter.ColorFor,
        legendFootnote: note => note ?? "Only the traced cell is coloured on opening — selecting Explorer rows lights what feeds it.",
        legendKeyCommands: new[] { "trace_precedents", "trace_dependents" }
      ),
    };
  }
}
