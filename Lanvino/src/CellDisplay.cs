using System;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// How Excel shows a cell's value: the cell's text, or the number formatted with the
    /// cell's number format when the text is only a run of `#` marks.
    /// </summary>
    internal static class CellDisplay
    {
        /// <summary>Reads the cell's value and returns how Excel shows it.</summary>
        internal static string Of(Excel.Application app, Excel.Range cell)
        {
            return Of(app, cell, cell.Value2);
        }

        /// <summary>As <see cref="Of(Application, Range)"/> with the value already in hand.</summary>
        internal static string Of(Excel.Application app, Excel.Range cell, object value)
        {
            string referenceBased = (cell.Text as string)?.Trim();

            if (value is double number)
            {
                // A non-empty text that is not all `#` marks is already what Excel shows, so only
                // a narrow-column text needs the number formatted again.
                if (!string.IsNullOrEmpty(referenceBased) && !Hashes(referenceBased))
                    return referenceBased;

                string format = cell.NumberFormat as string;
                try
                {
                    // Text is reached through the _Application interface because Application's
                    // WorksheetFunction member clashes with an event name in the interop; an empty
                    // or missing format falls back to "General".
                    return ((Excel._Application)app).WorksheetFunction
                        .Text(number, string.IsNullOrEmpty(format) ? "General" : format)?.Trim();
                }
                catch
                {
                    // The sheet function raised; no rendering is guessed.
                    return null;
                }
            }

            if (value == null)
                return null;

            // A non-numeric value shows as its text; blank text gives null, not an empty string.
            return !string.IsNullOrEmpty(referenceBased) ? referenceBased : null;
        }

        /// <summary>Excel draws a column too narrow to show a value as a bare `####`.</summary>
        private static bool Hashes(string text)
        {
            foreach (char c in text)
                if (c != '#') return false;
            // An empty string also counts as hashes, though the caller checks for empty first.
            return true;
        }
    }
}
