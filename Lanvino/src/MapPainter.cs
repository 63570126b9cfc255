/*
 * Paints a worksheet's formula classes as cell fills, switched on and off by one toggle. Toggle
 * hands Paint to Painting.Toggle. Paint runs the "map" operation for the given sheet and stops
 * unless the response has counted classes, a hardcode cell count and hardcode rectangles. It then
 * lets Painting.PaintClassMap fill cells using ClassColors membership, ColorFor and a status-line
 * builder. ColorFor reads a "map." setting for each class and falls back to the built-in colour.
 */
using System.Collections.Generic;
using Excel = Microsoft.Office.Interop.Excel;

// The formula map: one taxonomy colour per classified cell. Hardcoded numbers
// get the overlay-wins treatment — painted on top of the class colour.

namespace Lanvino
{
    internal static class MapPainter
    {
        /// <summary>
        /// Serves as the toggle's key, its label and the operation name passed to Painting.
        /// </summary>
        internal const string Feature = "Formula Map";

        /// <summary>
        /// Kept out of ClassColors, so ClassColors.ContainsKey rejects it as a base class and
        /// ColorFor picks HardcodeColor for it.
        /// </summary>
        internal const string HardcodeClass = "hardcode";

        // The scout's taxonomy, one colour each.
        internal static readonly Dictionary<string, int> ClassColors = new Dictionary<string, int>
        {
            ["iferror"] = Painting.Rgb(215, 190, 235),
            ["copied"] = Painting.Rgb(198, 239, 206),
            ["unique_local"] = Painting.Rgb(255, 235, 156),
            ["unique_xsheet"] = Painting.Rgb(248, 203, 173),
            ["unique_external"] = Painting.Rgb(255, 199, 206),
            ["unique_norefs"] = Painting.Rgb(217, 217, 217),
            ["const_num"] = Painting.Rgb(221, 235, 247),
            ["const_text"] = Painting.Rgb(242, 242, 242),
        };

        /// <summary>
        /// Also the fallback in ColorFor for any class missing from ClassColors, so an unknown
        /// class such as "foo" with no "map.foo" setting paints like a hardcode.
        /// </summary>
        internal static readonly int HardcodeColor = Painting.Rgb(255, 128, 128);

        internal static readonly Dictionary<string, string> ClassMeanings = new Dictionary<string, string>
        {
            ["iferror"] = "IFERROR formula — fallback numbers are exempt from hardcode warnings",
            ["copied"] = "Copied formula — matches a neighbour's fingerprint",
            ["unique_local"] = "Unique formula, references only this sheet",
            ["unique_xsheet"] = "Unique formula reaching another sheet",
            ["unique_external"] = "Unique formula reaching another workbook",
            ["unique_norefs"] = "Formula with no references (a quasi-input)",
            ["const_num"] = "Typed number",
            ["const_text"] = "Typed text",
            ["hardcode"] = "Hardcoded number outside IFERROR fallbacks (overlay — wins over the base colour)",
        };

        // Current colour: own override, else the built-in.
        internal static int ColorFor(string cls) =>
            Settings.Color("map." + cls, cls == HardcodeClass ? HardcodeColor : ClassColors.TryGetValue(cls, out int c) ? c : HardcodeColor);

        internal static void Toggle() => Painting.Toggle(Feature, Feature, Paint);

        private static void Paint(Excel.Application app, Excel.Workbook wb, Excel.Worksheet ws)
        {
            // A null document ends Paint with nothing painted; otherwise the document is disposed
            // when Paint returns.
            using var doc = Painting.RunOp(wb, Feature, new NamedArg<string, string>("map", ws.Name), app, false);
            if (doc is null)
                return;
            var root = doc.RootElement;
            if (!Painting.ResponseReady(app, root, Feature, ("classes", PaintResponse.Shape.CountedClasses), ("hardcode_cells", PaintResponse.Shape.Int), ("hardcodes", PaintResponse.Shape.Rects)))
                return;
            // An empty binding drops the removal hint, so the status line reads e.g. "cymelor map
            // [Sheet1]: a · b" with nothing after it.
            string keys = CommandRegistry.BoundKeys("formula_map");
            Painting.PaintClassMap(app, wb, ws, Feature, root, HardcodeClass, "HARDCODED", "hardcode_cells",
                "hardcodes", ClassColors.ContainsKey, ColorFor,
                parts => "cymelor map [" + ws.Name + "]: " + string.Join(" · ", parts) + (keys.Length > 0 ? "  (" + keys + " to remove)" : ""));
        }
    }
}
