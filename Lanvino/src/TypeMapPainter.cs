/*
 * Colours each formula cell on a sheet by the structural class that a cymelor "type_map" operation
 * reports for it, with taboo cells painted as a separate overlay. Toggle hands Paint to
 * Painting.Toggle under the feature name. Paint runs the operation and checks the response's
 * shape, then passes the result to Painting.PaintClassMap together with the colour lookup and a
 * status-line summary. Each class colour is read from settings under types.<class>, with the
 * built-in table as the default.
 */
using System.Collections.Generic;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino {
  // The formula-type overlay: each formula's structural kind painted over its own cell.
  internal static class TypeMapPainter {
    internal const string Feature = "Formula Types";
    internal const string TabooClass = "taboo";
    // Overridable colours, keyed types.<class name>.
    internal static int ColorFor(string cls) => Settings.Color(
        "types." + cls,
        cls == TabooClass
            ? TabooColor
            : (ClassColors.TryGetValue(cls, out int c) ? c : TabooColor));
    internal static void Toggle() => Painting.Toggle(Feature, Feature, Paint);

    /// <summary>
    /// Default base colours; "taboo" is absent from this table because ColorFor handles it
    /// separately, and ContainsKey here is the known-class test given to PaintClassMap.
    /// </summary>
    internal static readonly Dictionary<string, int> ClassColors = new Dictionary<string, int> {
      ["discouraged"] = Painting.Rgb(250, 180, 120),
      ["volatile"]    = Painting.Rgb(250, 225, 120),
      ["lookup"]      = Painting.Rgb(200, 180, 235),
      ["cond_agg"]    = Painting.Rgb(160, 200, 240),
      ["subtotal"]    = Painting.Rgb(150, 215, 205),
      ["sum"]         = Painting.Rgb(170, 215, 160),
      ["agg_other"]   = Painting.Rgb(195, 210, 220),
      ["logic"]       = Painting.Rgb(215, 230, 150),
      ["text_date"]   = Painting.Rgb(225, 205, 180),
      ["other"]       = Painting.Rgb(205, 205, 205),
      ["arith"]       = Painting.Rgb(232, 232, 232),
      ["unparsed"]    = Painting.Rgb(230, 120, 210)
    };
    /// <summary>
    /// Also the default for any class not in ClassColors, so ColorFor("foo") with no setting falls
    /// back to Rgb(255, 128, 128).
    /// </summary>
    internal static readonly int TabooColor = Painting.Rgb(255, 128, 128);
    // What each class of the legend means.
    internal static readonly Dictionary<string, string> ClassMeanings = new Dictionary<string, string> {
      ["taboo"] = "VLOOKUP / HLOOKUP / LOOKUP / OFFSET / INDIRECT (overlay — wins over the base colour)",
      ["discouraged"] = "SUMIF / COUNTIF / AVERAGEIF, or a suppressed error (IFERROR / IFNA / ISERROR)",
      ["volatile"] = "Recalculates on every edit — NOW / TODAY / RAND / CELL / INFO",
      ["lookup"] = "XLOOKUP / XMATCH / INDEX / MATCH / CHOOSE / FILTER",
      ["cond_agg"] = "Conditional aggregation — SUMIFS / COUNTIFS / AVERAGEIFS / MAXIFS / MINIFS",
      ["subtotal"] = "SUBTOTAL / AGGREGATE",
      ["sum"] = "SUM / SUMPRODUCT",
      ["agg_other"] = "Other aggregation or statistics — AVERAGE / MIN / MAX / COUNT / STDEV",
      ["logic"] = "IF / IFS / AND / OR / NOT / SWITCH",
      ["text_date"] = "Text or date handling — TEXT / LEFT / CONCAT / EOMONTH / YEAR",
      ["other"] = "A function outside the classified families (ROUND, ABS, ROW, LET …)",
      ["arith"] = "No function at all — plain references and operators (=A1*B1)",
      ["unparsed"]
                   = "A formula cymelor could not parse — its kind is unknown, not arithmetic"
    };

    static void Paint(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws) {
      // The operation is named "type_map" and takes the sheet name; using disposes the returned
      // document when painting ends.
      using (var doc = Painting.RunOp(wb, Feature, new NamedArg<string, string>("type_map", ws.Name), app)) {
        if (doc == null) return;   // nothing to paint; say nothing
        var root = doc.RootElement;
      // The response must carry a class count, an integer taboo_cells and rectangles under
      // "taboo"; otherwise nothing is painted.
      if (!Painting.ResponseReady(app, root, Feature,
            ("classes", PaintResponse.Shape.CountedClasses),
            ("taboo_cells", PaintResponse.Shape.Int),
            (TabooClass, PaintResponse.Shape.Rects)))
          return;
      string hint = CommandRegistry.BoundKeys("type_map");
      // An empty hint adds no tail; a hint of "Ctrl+T" gives "  (Ctrl+T to remove)".
      string tail = hint.Length > 0 ? "  (" + hint + " to remove)" : "";
      // The summary reports "no formulas" when there are no parts, otherwise joins them with " ·
      // ", and the tail is appended in both cases.
      Painting.PaintClassMap(app, wb, ws, Feature, root,
          overlayClass: TabooClass, overlayLabel: "TABOO", overlayCountField: "taboo_cells", overlayRectsField: TabooClass,
          known: ClassColors.ContainsKey,
          colorFor: ColorFor,
          summaryOf: parts => (parts.Count == 0 ? "cymelor types [" + ws.Name + "]: no formulas on this sheet"
              : "cymelor types [" + ws.Name + "]: " + string.Join(" · ", parts)) + tail);
      }
    }
  }
}
