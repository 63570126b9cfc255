using System;
using ExcelDna.Integration;

namespace Lanvino
{
    /// <summary>
    /// Reads the Trace Lines scene the selection would draw, without painting it -- so a slice can be checked
    /// by reading the numbers.
    ///
    /// <code>=LanvinoTraceLinesProbe("scene", "Worksheet!B3")</code>
    ///
    /// <c>scene</c> returns the scene's description as text; any other op returns an error string.
    /// </summary>
    public static class TraceLinesProbe
    {
        /// <summary>
        /// Hidden from the function wizard; arg is accepted but not read, so the scene always
        /// follows the current selection.
        /// </summary>
        [ExcelFunction(Name = "LanvinoTraceLinesProbe", IsHidden = true,
            Description = "Trace Lines diagnostics: scene")]
        public static string Run(string op, string arg)
        {
            try
            {
                // A null op is treated as empty, and case and surrounding spaces are ignored, so "
                // Scene " works.
                if ((op ?? "").Trim().ToLowerInvariant() == "scene") return TraceLinesView.Describe();
                return "error: unknown op (scene)";
            }
            catch (Exception ex) { return "error: " + ex.Message; }
        }
    }
}
