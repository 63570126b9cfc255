using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // SheetPicker.Pick - opens the sheet chooser over the given sheet names (in the given order), the given ones ticked
    //   · the caller applies the ticked ones
    //   · unavailable: why no answer came, so the caller's message names the cause
    
    internal static class SheetPicker
    {
        /// <summary>The sheets ticked, in the order given; null when no answer came, with <paramref name="unavailable"/> saying why</summary>
        internal static List<string> Pick(string title, string hint, string okText,
                                          List<string> sheets, ICollection<string> ticked, string glyph, out string unavailable)
        {
            var answered = PromptDialog.Show(new PromptDialog.Spec { Kind = "sheets", Title = title, Glyph = glyph, Hint = hint, OkLabel = okText,
                // A list of sheets, one line each
                BaseSize = new System.Drawing.Size(420, 540),
                Fields = { ["items"] = sheets.Select(s => new { name = s, ticked = ticked.Contains(s) }).ToList() } });
            unavailable = answered.Unavailable;
            // Anything but a JsonElement, null included, is no answer; unavailable then carries
            // the dialog's own reason
            if (answered.Value is not JsonElement answer) return null;

            // Only what the picker offered is taken: an answer that is not a list of names, or names anything else, is void as a whole - nothing is applied. An empty list is the caller's "nothing ticked"
            HashSet<string> chosen = new HashSet<string>(sheets, StringComparer.Ordinal), taken = new HashSet<string>(StringComparer.Ordinal);
            if (answer.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement item in answer.EnumerateArray())
                {
                    string name = item.ValueKind == JsonValueKind.String ? item.GetString() : null;
                    // A single bad entry voids the whole answer; a part-applied selection is never
                    // returned
                    if (name == null || !chosen.Contains(name)) { taken = null; break; }
                    taken.Add(name);
                }
            }
            else taken = null;

            if (taken == null)
            {
                Log.Info($"{title}: the sheet picker's answer named something it did not offer - nothing is done");
                unavailable = "its answer could not be read";
                return null;
            }
            // The result follows the offered order, not the answer's order, and duplicates fold
            // into one
            return sheets.Where(taken.Contains).ToList();
        }

    }
}
