/*
 * Paints the formulas on one worksheet that the engine flags as rescaling a number, flipping its
 * sign, or both, with each class in its own color. Toggle hands Paint to the shared Painting
 * toggle. Paint asks the engine through FindingsRegistry and reads the "findings" array, dropping
 * entries whose class is unknown or whose cell is empty. It resolves every kept cell once against
 * the sheet, then builds one layer per class in a fixed order. A status line counts each class,
 * plus cells Excel could not place, cells past the paint budget and formulas the engine did not
 * read; if there is no layer, Paint only reports.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Scale/sign: rescale and sign-flip formulas, side by side.
    //
    // A formula with a literal /1000 or a leading minus buried in it is an audit
    // trap: nobody changed it, the number just came out 1000x smaller or the
    // sensitivity ran the wrong way. This pass fills the three classes.
    internal static class ScaleSignPainter
    {
        internal const string Feature = "Scale and Sign";

        /// <summary>
        /// These three keys also act as the list of classes accepted from the engine; any other
        /// class in a finding is skipped.
        /// </summary>
        internal static readonly Dictionary<string, int> ClassColors =
            new Dictionary<string, int>
            {
                { "scale", Painting.Rgb(140, 180, 255) },
                { "sign",  Painting.Rgb(255, 220, 140) },
                { "both",  Painting.Rgb(200, 150, 225) },
            };
        internal static readonly Dictionary<string, string> ClassMeanings =
            new Dictionary<string, string>
            {
                { "scale", "Rescales a number: /1000, *1000, /10^6, /1E3 and the like" },
                { "sign",  "Flips a sign: =-B5, 0-B5, *-1, -1*, /-1" },
                { "both",  "Rescales and flips the sign in one formula" },
            };

        /// <summary>
        /// Reads the "scalesign."+cls setting, falling back to the class's built-in color, or to
        /// the scale color for an unknown name; ColorFor("sign") falls back to Rgb(255, 220, 140).
        /// </summary>
        internal static int ColorFor(string cls)
        {
            int fallback;
            return Settings.Color("scalesign."+cls,
                ClassColors.TryGetValue(cls, out fallback) ? fallback : ClassColors["scale"]);
        }

        internal static void Toggle() { Painting.Toggle(Feature, Feature, Paint); }

        private static void Paint(Application app, Workbook wb, Worksheet ws)
        {
            using (var doc = Painting.RunOp(wb, Feature,
                FindingsRegistry.AskRequest(app, "scale_sign", ws.Name), app, false))
            {
                // Without a document there is nothing to read, so the method returns before the
                // sheet is touched.
                if (doc == null) return;

                var root = doc.RootElement;
                System.Text.Json.JsonElement firstRead;
                // A missing or non-array "findings" is logged and reported, and the sheet is left
                // unpainted.
                if (!root.TryGetProperty("findings", out firstRead) ||
                    firstRead.ValueKind != System.Text.Json.JsonValueKind.Array)
                {
                    Log.Error("Scale and Sign refused: the engine's answer has no findings list", null);
                    StatusBarSafe.SetAndLog(app, "cymelor: Scale and Sign not painted - the engine's answer has no usable 'findings' " +
                        "(add-in and engine out of step) · the sheet is as it was");
                    return;
                }

                {
                var rects = new FindingRects();
                foreach (var el in firstRead.EnumerateArray())
                {
                    System.Text.Json.JsonElement prop;
                    // A missing or non-string class or cell becomes an empty string, so the filter
                    // below skips that finding.
                    string cls = el.TryGetProperty("class", out prop) &&
                                 prop.ValueKind == System.Text.Json.JsonValueKind.String
                        ? prop.GetString() : "";
                    string cell = el.TryGetProperty("cell", out prop) &&
                                  prop.ValueKind == System.Text.Json.JsonValueKind.String
                        ? prop.GetString() : "";
                    if (!ClassColors.ContainsKey(cls) || cell.Length == 0) continue;
                    rects.Add(ws.Name, cls, cell, el);
                }
                // One resolution pass before any y is read: the classes below
                // must not disagree about a cell that exists (or does not).
                rects.Resolve(_ => ws);
                int unplaced = rects.Unplaced, beyond = rects.Beyond;

                var byClass = new Dictionary<string, int>(StringComparer.Ordinal);
                var layers = new List<Painting.Layer>();
                // The fixed order sets the layer order and guarantees byClass holds all three
                // keys, which the status parts index directly. A class with no rectangles still
                // gets a zero count but adds no layer.
                foreach (string cls in new[] { "scale", "sign", "both" })
                {
                    var layer = new Painting.Layer(ColorFor(cls));
                    foreach (var (col, row, endCol, endRow) in rects.On(ws.Name, cls))
                        layer.Add(col, row, endCol, endRow);
                    byClass[cls] = layer.Rects.Count;
                    if (layer.Rects.Count > 0) layers.Add(layer);
                }

                var parts = new List<string> {
                    string.Format("{0} rescale", byClass["scale"]),
                    string.Format("{0} sign flip", byClass["sign"]),
                    string.Format("{0} both", byClass["both"])
                };
                if (unplaced > 0)
                    parts.Add(string.Format("{0} Excel could not place", unplaced));
                if (beyond > 0)
                    parts.Add(string.Format("{0} past the {1:N0}-cell paint budget", beyond, 5000));
                // The count is added only when "abstained" is present, fits an Int32 and is above
                // zero.
                int abstained;
                System.Text.Json.JsonElement abstainedEl;
                if (root.TryGetProperty("abstained", out abstainedEl) &&
                    abstainedEl.TryGetInt32(out abstained) && abstained > 0)
                    parts.Add(string.Format("{0} formula(s) not read", abstained));

                string text = "cymelor scale and sign [" + ws.Name + "]: " + string.Join(" · ", parts);

                // Every class count is zero here, so Skip(3) keeps only the extra notes; with two
                // unplaced cells the message ends "· 2 Excel could not place".
                if (layers.Count == 0)
                {
                    StatusBarSafe.SetAndLog(app, "cymelor scale and sign [" + ws.Name + "]: no formula on this sheet " +
                        "rescales or flips a sign" + (parts.Count > 3
                        ? " · " + string.Join(" · ", parts.Skip(3)) : ""));
                    return;
                }
                // The record carries the per-class counts and ColorFor, so each count can be shown
                // with its class color.
                Painting.PaintSheet(app, wb, ws, Feature, layers,
                    text + "  (press again to restore)",
                    false, true, null,
                    Painting.PaintRecord.Of(byClass, ColorFor, null));
                }
            }
        }
    }
}
