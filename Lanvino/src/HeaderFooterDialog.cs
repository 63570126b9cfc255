using System.Collections.Generic;
using System.Linq;

namespace Lanvino
{
    /// <summary>One (header field, label) pair the prompt offers the user.</summary>
    internal sealed class HeaderFooterField
    {
        /// <summary>The field's tag, the key its value is kept under.</summary>
        public string Name { get; set; } = "";
        /// <summary>What the prompt calls the field on its line.</summary>
        public string Label { get; set; } = "";
    }

    /// <summary>The "set headers / footers" form: one line per field, a preview of the resulting
    /// text, and a checkbox for whether to overwrite what somebody already typed into the
    /// header/footer by hand.</summary>
    internal static class HeaderFooterDialog
    {
        /// <returns>null when the user cancels or the answer cannot be read - nothing typed is kept;
        /// <paramref name="unavailable"/> says why no answer came.</returns>
        internal static Answer Ask(HeaderFooter.Band band, List<HeaderFooterField> fields,
            Dictionary<string, string> templates, Dictionary<string, string> values, int sheetCount, bool firstAdoption,
            out string unavailable)
        {
            // The word names the band in the checkbox label and in the log line, so both read
            // "header" or "footer" to match the band.
            var word = HeaderFooter.Word(band);
            var spec = new PromptDialog.Spec
            {
                Kind = "headers",
                Title = band == HeaderFooter.Band.Header ? "Headers" : "Footers",
                Glyph = "sheets",
                BaseSize = new System.Drawing.Size(600, 620),
                Resizable = true,
                Fields =
                {
                    ["fields"] = fields.Select(f => new
                        { name = f.Name, label = f.Label, value = values.TryGetValue(f.Name, out var v) ? v : "" }).ToList(),
                    ["note"] = "Each value is kept in this workbook as a defined name. The fields and the layout are in Settings.",
                    ["overwrite"] = new { label = firstAdoption
                        ? "Replace whatever is in the " + word + "s now (nothing is stored in this workbook yet)"
                        : "Also replace " + word + "s somebody typed by hand", check = firstAdoption },
                    ["preview"] = Preview(templates, Trimmed(fields, values), sheetCount),
                },
                Preview = typed => Preview(templates, Trimmed(fields, typed), sheetCount)
            };
            var result = PromptDialog.Show(spec);
            unavailable = result.Unavailable;
            // A missing value means the prompt was cancelled or could not be shown; unavailable
            // already holds the prompt's own reason.
            if (result.Value is not { } json) return null;
            // The answer must be an object with a "values" object and a true or false "overwrite";
            // any other shape is treated as unreadable rather than guessed at.
            if (json.ValueKind == System.Text.Json.JsonValueKind.Object
                && json.TryGetProperty("values", out var answered) && answered.ValueKind == System.Text.Json.JsonValueKind.Object
                && json.TryGetProperty("overwrite", out var overwrite)
                && overwrite.ValueKind is System.Text.Json.JsonValueKind.True or System.Text.Json.JsonValueKind.False)
            {
                // Keys are matched without regard to case, the same way Trimmed builds its
                // dictionary, so a value's lookup does not depend on how the field name is cased.
                var typed = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
                var complete = true;
                // Every offered field must come back as a string. One missing or non-string value
                // rejects the whole answer, so a partial set of values is never written.
                foreach (var field in fields)
                {
                    if (answered.TryGetProperty(field.Name, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String)
                        typed[field.Name] = (v.GetString() ?? "").Trim();
                    else { complete = false; break; }
                }
                // Only reached with every field read; any other path falls through to the log and
                // a null result.
                if (complete) return new Answer(typed, overwrite.ValueKind == System.Text.Json.JsonValueKind.True);
            }
            Log.Info($"HeaderFooter: the {word}s prompt's answer did not read - nothing was written");
            // This overwrites the reason from the prompt, because the prompt itself did answer.
            unavailable = "its answer could not be read";
            return null;
        }

        /// <summary>The trimmed value of each given field; a field without a value is empty.</summary>
        private static Dictionary<string, string> Trimmed(List<HeaderFooterField> fields, Dictionary<string, string> values)
        {
            var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
            // A field absent from values, or held as null, previews as empty rather than failing,
            // so the preview works before anything is typed.
            foreach (var field in fields) result[field.Name] = values.TryGetValue(field.Name, out var v) ? (v ?? "").Trim() : "";
            return result;
        }

        private static PromptDialog.PreviewText Preview(Dictionary<string, string> templates,
            Dictionary<string, string> values, int sheetCount)
        {
            // Render is indexed 0 to 2 below and labelled L, C and R, so it must return at least
            // three sections in that order.
            var parts = HeaderFooter.Render(templates, values);
            var shown = new List<string>();
            for (var i = 0; i < 3; i++)
            {
                // Line breaks are shown as a visible mark so a multi-line section stays on one
                // preview line.
                var text = parts[i].Replace("\n", " ⏎ ");
                if (text.Length > 0) shown.Add($"{"LCR"[i]}  {text}");
            }
            var total = parts.Sum(p => p.Length);
            var widest = parts.Max(p => p.Length);
            // Two separate limits apply: 253 for any one section and 249 for all sections
            // together. For example, sections of 200, 30 and 30 give a total of 260, which is too
            // long even though each section fits.
            var tooLong = widest > 253 || total > 249;
            var status = tooLong
                ? $"Too long — {total}/{249} characters used, longest section {widest}/{253}"
                : $"{total}/{249} characters used · applies to {sheetCount} sheet(s)";
            return new PromptDialog.PreviewText(shown, status, tooLong);
        }

        /// <summary>What the user answered: the typed values and whether to overwrite text
        /// somebody typed by hand.</summary>
        internal sealed class Answer
        {
            /// <summary>
            /// The dictionary is kept as passed, not copied.
            /// </summary>
            internal Answer(Dictionary<string, string> values, bool overwriteCustom)
            {
                Values = values;
                OverwriteCustom = overwriteCustom;
            }
            internal Dictionary<string, string> Values { get; }
            internal bool OverwriteCustom { get; }
        }
    }
}
