/*
 * Checks a defined name's RefersTo text for links to another workbook or for decayed references,
 * using RefTokens, and splits a sheet-scoped name into its sheet and bare parts.
 */
using System;
using System.Collections.Generic;

namespace Lanvino
{
    // Defined names whose definition reads another workbook.
    internal static class LinkedNames
    {
        /// <summary>True if the definition is a formula that targets another workbook.</summary>
        internal static bool Targets(string? refersTo, ICollection<string>? localSheets = null, string? ownBook = null)
            => RefTokens.HasExternalBook(refersTo, localSheets, ownBook);

        /// <summary>
        /// Reads the tokens without local sheets or an own book, using only the DecayedReference
        /// flag.
        /// </summary>
        internal static bool IsDecayedReference(string? refersTo)
            => RefTokens.Read(refersTo, null, null).DecayedReference;

        internal static void Split(string fullName, out string? sheet, out string bare)
        {
            // The last '!' separates the name, so any '!' inside the sheet part stays in the
            // sheet.
            var i = fullName.LastIndexOf('!');
            if (i < 0) { sheet = null; bare = fullName; return; }
            bare = fullName.Substring(i + 1);
            var sref = fullName.Substring(0, i);
            // Quotes are stripped only when both ends are quotes. Example: "'Q1''s'!Rate" gives
            // sheet "Q1's" and bare "Rate".
            sheet = sref.Length >= 2 && sref[0] == '\'' && sref[sref.Length - 1] == '\''
                ? sref.Substring(1, sref.Length - 2).Replace("''", "'")
                : sref;
        }
    }
}
