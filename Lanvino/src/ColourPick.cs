using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class ColourPick
    {
        /// <summary>
        /// Indexed in step with ColourFormat.Keys, so both must list the kinds in the same order.
        /// </summary>
        private static readonly string[] Kinds = { "hardcode", "formula", "cross-sheet link", "other-workbook link" };

        //=== ACTION ===

        // A colour button was pressed. Its tag is <kind>|<value>, where the value "more" asks
        // for a colour through the colour chooser.
        internal static void Pick(string tag)
        {
            Excel.Application xl = (Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application;
            // A tag with no bar gets kind -1 and is logged below rather than throwing in
            // Substring.
            int bar = tag.IndexOf('|');
            int kind = bar < 0 ? -1 : System.Array.IndexOf(ColourFormat.Keys, tag.Substring(0, bar));
            if (kind < 0) { Log.Error($"Model Colours: a colour row's tag '{tag}' names no kind"); return; }

            // Read before any prompt so the chooser opens on the colour now in force.
            ColourFormat.Tone[] before = ColourFormat.Standard();
            string value = tag.Substring(bar + 1);
            if (value == "more")
            {
                string singular = Kinds[kind], label = char.ToUpperInvariant(singular[0]) + singular.Substring(1) + " colour";
                string picked = PromptDialog.AskColour(label, $"The colour Model Colours gives a {singular}.",
                    before[kind].Shown, out string couldNot);
                if (picked == null) { // cancelled, or the chooser could not open
                    // A null reason means the user cancelled, which is not reported.
                    if (couldNot != null) StatusBarSafe.SetAndLog(xl, $"cymelor: the colour chooser could not open ({couldNot}) - the {singular} colour is unchanged");
                    return;
                }
                value = picked;
            }
            else if (!NumberFormats.TryParseColour(value, out _, out _)) { Log.Error($"Model Colours: a colour row's tag '{tag}' names no colour"); return; }

            // `before` already holds every kind's colour, so carry them over.
            string[] shown = before.Select(t => t.Token).ToArray();
            // Only the pressed kind changes; the other kinds keep their current tokens.
            shown[kind] = value;
            ColourFormat.SaveColours(xl, shown, $"{Kinds[kind]} colour set to {value} · the buttons and Automatic use it from the next press");
        }

        //=== QUERY ===

        // The action's own colour swatch, or null for anything it does not recognise.
        internal static System.Drawing.Bitmap Swatch(string tag)
        {
            string t = tag ?? "";
            int bar = t.IndexOf('|');
            int c;
            // An automatic colour draws as 0; a bad value gives no swatch rather than a wrong one.
            if (bar >= 0) { if (!NumberFormats.TryParseColour(t.Substring(bar + 1), out bool auto, out int colour)) return null; c = auto ? 0 : colour; }
            else if (System.Array.IndexOf(ColourFormat.Keys, t) >= 0) c = ColourFormat.ColorFor(t);
            else return null;
            return RibbonSwatch.Picture(c);
        }
    }
}
