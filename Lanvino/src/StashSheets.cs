/*
 * Tells whether a worksheet is one of this add-in's undo stash or name-repair scratch sheets,
 * judged only by its name prefix.
 */
using System;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static class StashSheets
    {
        internal const string StashPrefix = "LanvinoUndo_";

        internal const string NameDoctorScratchPrefix = "LanvinoRefRestore";

        /// <summary>
        /// Case-sensitive prefix test; any exception while reading the name gives false.
        /// </summary>
        internal static bool IsStash(Excel.Worksheet ws)
        {
            try
            {
                string n = ws.Name;
                return n.StartsWith(StashPrefix, StringComparison.Ordinal)
                || n.StartsWith(NameDoctorScratchPrefix, StringComparison.Ordinal);
            }
            catch
            {
                return false;
            }
        }
    }
}
