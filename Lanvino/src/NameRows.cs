using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Lanvino
{
    /// <summary>
    /// One name in the workbook, flattened out of Excel's interop objects into plain text.
    ///
    /// Every string this row carries is formatted in the invariant culture, so a date, a number
    /// and an error read the same way on every machine. A name that cannot be read turns into
    /// an empty cell instead of an exception.
    /// </summary>
    internal sealed class NameRow
    {
        internal string Full = "";        // the name together with its sheet, when it has one
        internal string Name = "";        // the name itself, shown on its own
        internal string Scope = "";       // "Workbook" or the sheet's own name
        internal string RefersTo = "";    // the definition, with the leading "="
        internal bool SheetScoped;
        internal string Unread;           // why RefersTo could not be read, or null
        internal bool IsTable;            // a ListObject's range, not a name the author wrote

        // Filled only when a filter needs them.
        internal string Value;            // MaxValueChars characters, "..." appended when cut
        internal string Comment;          // the whole of it, newlines and all: this one belongs in a tooltip
        internal string CommentUnread;    // why the comment could not be read; a cell says this, never ""
        internal bool? Error;             // null when the value could not be read at all
        internal object Live;             // Range.Value2 as Excel hands it over
    }

    internal static class NameRows
    {
        internal const string WorkbookScope = "Workbook";

        internal const int MaxValueChars = 255;
        internal const int MaxDefinitionChars = 255;

        /// <summary>
        /// A choice collapses back to "all" when it is already on. Choices come in pairs that
        /// exclude each other: scope, errors, and defined names against tables.
        /// </summary>
        internal static NameFilter Toggle(NameFilter current, NameFilter choice)
        {
            // None clears every filter, whatever current holds.
            if (choice == NameFilter.None) return NameFilter.None;
            var group = choice == NameFilter.ScopedToSheet || choice == NameFilter.ScopedToBook
                ? NameFilter.ScopedToSheet | NameFilter.ScopedToBook
                : choice == NameFilter.WithErrors || choice == NameFilter.WithoutErrors
                    ? NameFilter.WithErrors | NameFilter.WithoutErrors
                    : NameFilter.DefinedNames | NameFilter.TableNames;
            // The flag is tested before its group is cleared. With current = ScopedToSheet |
            // WithErrors, choosing ScopedToSheet again returns WithErrors alone, while choosing
            // ScopedToBook returns ScopedToBook | WithErrors.
            bool was = (current & choice) != 0;
            // Clearing the whole group keeps the two choices of a pair from ever both being set.
            current &= ~group;
            return was ? current : current | choice;
        }

        /// <summary>Reading a value runs the name's refers-to text as a formula; only when asked.</summary>
        internal static bool NeedsErrors(NameFilter f) =>
            (f & (NameFilter.WithErrors | NameFilter.WithoutErrors)) != 0;

        internal static bool Passes(NameRow r, NameFilter f)
        {
            // A table's range counts as neither sheet-scoped nor as something this filter shows,
            // even when SheetScoped is set on it.
            if ((f & NameFilter.ScopedToSheet) != 0 && (!r.SheetScoped || r.IsTable)) return false;
            if ((f & NameFilter.ScopedToBook) != 0 && r.SheetScoped) return false;
            // Error is null when the value could not be read. Such a row fails both error filters,
            // so it only shows when neither is on.
            if ((f & NameFilter.WithErrors) != 0 && r.Error != true) return false;
            if ((f & NameFilter.WithoutErrors) != 0 && r.Error != false) return false;
            if ((f & NameFilter.DefinedNames) != 0 && r.IsTable) return false;
            if ((f & NameFilter.TableNames) != 0 && !r.IsTable) return false;
            return true;
        }

        internal static List<NameRow> Apply(IEnumerable<NameRow> all, NameFilter f)
        {
            var keep = new List<NameRow>();
            foreach (var r in all) if (Passes(r, f)) keep.Add(r);
            return keep;
        }

        /// <summary>
        /// Value and Comment are null until a filter fills them. Sorting them as "" puts unfilled
        /// rows together instead of throwing.
        /// </summary>
        private static string Key(NameRow r, NameColumn c) => c switch
        {
            NameColumn.Name => r.Name,
            NameColumn.Value => r.Value ?? "",
            NameColumn.RefersTo => r.RefersTo,
            NameColumn.Scope => r.Scope,
            _ => r.Comment ?? "",
        };

        /// <summary>
        /// Stable, and then by name and scope, so that two equal keys never make a list move on
        /// a refresh. OrdinalIgnoreCase throughout and without touching the cultures: the same
        /// list has to read the same in a Turkish Windows as in an English one.
        /// </summary>
        internal static void Sort(List<NameRow> rows, NameColumn column, bool ascending)
        {
            // LINQ's OrderBy is stable, so rows whose keys tie keep their relative order after the
            // Name and Scope tiebreaks.
            var sorted = (ascending
                    ? rows.OrderBy(r => Key(r, column), StringComparer.OrdinalIgnoreCase)
                    : rows.OrderByDescending(r => Key(r, column), StringComparer.OrdinalIgnoreCase))
                .ThenBy(r => r.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(r => r.Scope, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // The sorted rows are copied back into the same list object, so callers holding that
            // list see the new order.
            rows.Clear();
            rows.AddRange(sorted);
        }

        /// <summary>
        /// Range.Value2 rendered as formula text, capped at MaxValueChars.
        ///
        /// Deliberately not the value's string conversion: that is culture-sensitive, turns TRUE
        /// into "True", and collapses an array to its first element. So:
        ///
        /// - Doubles use 15 significant digits in the invariant culture; dates become their
        ///   serial number the same way.
        /// - TRUE and FALSE are spelled as Excel spells them.
        /// - Error codes become Excel's error texts (#DIV/0! #N/A #NAME? #NULL! #NUM! #REF! #VALUE!).
        /// - Everything else goes through the invariant conversion.
        /// - Arrays become brace-list array constants, element text quoted and doubled exactly
        ///   as a string atom is, and the walk stops once the cap is passed.
        /// </summary>
        internal static string FormatValue(object v, bool truncated = false)
        {
            string text;
            if (v is object[,] grid)
            {
                int rLo = grid.GetLowerBound(0), rHi = grid.GetUpperBound(0);
                int cLo = grid.GetLowerBound(1), cHi = grid.GetUpperBound(1);
                var sb = new System.Text.StringBuilder("{");
                for (int r = rLo; r <= rHi; r++)
                {
                    if (r > rLo) sb.Append(';');
                    for (int c = cLo; c <= cHi; c++)
                    {
                        if (c > cLo) sb.Append(',');
                        sb.Append(FormatScalar(grid[r, c]));
                        // Stopping here keeps a huge array from being formatted in full only to be
                        // cut to MaxValueChars at the end.
                        if (sb.Length > MaxValueChars) break; // past the cap is an undifferentiated lump
                    }
                    if (sb.Length > MaxValueChars) break;
                }
                // With truncated set and room left, ",..." marks elements the caller never passed
                // in. Once past the cap, nothing is added, because the cut in the return line
                // supplies the "..." instead.
                if (truncated || sb.Length > MaxValueChars) sb.Append(sb.Length > MaxValueChars ? "" : ",...");
                sb.Append('}');
                text = sb.ToString();
            }
            else text = FormatScalar(v);
            // A scalar over the cap, or an array that overshot it, ends up as exactly
            // MaxValueChars characters plus "...", so the returned text is at most MaxValueChars +
            // 3 characters.
            return text.Length <= MaxValueChars ? text : text.Substring(0, MaxValueChars) + "...";
        }

        private static string FormatScalar(object v) => v switch
        {
            null => "\"\"",
            string s => "\"" + s.Replace("\"", "\"\"") + "\"",
            bool b => b ? "TRUE" : "FALSE",
            double d => d.ToString("G15", CultureInfo.InvariantCulture),
            float f => f.ToString("G7", CultureInfo.InvariantCulture),
            int i => ErrorText(i) ?? i.ToString(CultureInfo.InvariantCulture),
            DateTime dt => dt.ToOADate().ToString("G15", CultureInfo.InvariantCulture),
            System.Runtime.InteropServices.ErrorWrapper ew => ErrorText(ew.ErrorCode) ?? "#VALUE!",
            _ => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "",
        };

        internal static string ErrorText(int code) => code switch
        {
            -2146826281 => "#DIV/0!",
            -2146826246 => "#N/A",
            -2146826259 => "#NAME?",
            -2146826288 => "#NULL!",
            -2146826252 => "#NUM!",
            -2146826265 => "#REF!",
            -2146826273 => "#VALUE!",
            _ => null,
        };

        /// <summary>True when the name's value is an error, anywhere in it.</summary>
        internal static bool IsError(object v)
        {
            // One error element anywhere in the array makes the whole value an error.
            if (v is object[,] grid)
            {
                for (int r = grid.GetLowerBound(0); r <= grid.GetUpperBound(0); r++)
                    for (int c = grid.GetLowerBound(1); c <= grid.GetUpperBound(1); c++)
                        if (IsError(grid[r, c])) return true;
                return false;
            }
            // An int counts as an error only when it is one of the codes ErrorText maps. Any other
            // int is an ordinary value.
            return v is int i && ErrorText(i) != null || v is System.Runtime.InteropServices.ErrorWrapper;
        }

        /// <summary>
        /// Why a name is not one Excel can accept, or null when it is.
        ///
        /// Excel's own rule is the first letter or underscore or backslash, the rest letters,
        /// digits, periods, underscores, backslashes or question marks, 255 at most. Checking that
        /// up front names the problem instead of "Excel rejected it".
        /// </summary>
        internal static string InvalidName(string name)
        {
            if (name.Length == 0) return "empty";
            if (name.Length > MaxDefinitionChars) return "longer than 255 characters";
            char f = name[0];
            if (!char.IsLetter(f) && f != '_' && f != '\\')
                return "begins with a character a name cannot begin with";
            foreach (char c in name)
                if (!char.IsLetterOrDigit(c) && c != '_' && c != '.' && c != '\\' && c != '?')
                    return "contains a space or another character a name cannot hold";
            // This runs after the character checks, so it only ever sees names made of valid
            // characters.
            if (name.Equals("R", StringComparison.OrdinalIgnoreCase)
                || name.Equals("C", StringComparison.OrdinalIgnoreCase))
                // These are the current-row/current-column names Excel keeps for itself; defining
                // one is refused, and "Excel reserved it" is less useful than saying so.
                return "is a name Excel keeps for itself";
            if (LooksLikeA1(name) || LooksLikeR1C1(name))
                return "looks like a cell reference";
            return null;
        }

        // ASCII on purpose: a cell reference is spelled in ASCII letters and digits.
        private static bool AsciiLetter(char c) => c is >= 'a' and <= 'z' or >= 'A' and <= 'Z';
        private static bool AsciiDigit(char c) => c is >= '0' and <= '9';

        /// <summary>
        /// Excel's own rule for a cell address: up to three letters of the column, up to 1048576
        /// of the row, XFD as the highest column. "G3", "XFD1048576" and "AAA1" are all addresses;
        /// "GG" is not (no row), "XFE1" is not (past XFD), "R1C2" is not (letters after the row).
        /// </summary>
        private static bool LooksLikeA1(string s)
        {
            int i = 0;
            while (i < s.Length && i < 4 && AsciiLetter(s[i])) i++;
            // No letters, too many letters, or letters with no row after them: none of these is an
            // address.
            if (i == 0 || i > 3 || i == s.Length) return false;
            for (int j = i; j < s.Length; j++) if (!AsciiDigit(s[j])) return false;
            var cols = s.Substring(0, i).ToUpperInvariant();
            // Both strings are three uppercase letters here, so ordinal order is column order. For
            // example, "XFE" compares above "XFD".
            if (cols.Length == 3 && string.CompareOrdinal(cols, "XFD") > 0) return false;
            // NumberStyles.None rejects signs and spaces. A row too long for a long fails the
            // parse and is treated as not an address.
            return long.TryParse(s.Substring(i), NumberStyles.None, CultureInfo.InvariantCulture, out long row)
                   && row >= 1 && row <= SheetSizes.LastRow;
        }

        /// <summary>
        /// "R5", "C3"-style row and column references in R1C1 notation: "R5", "R5C10" and "RC".
        /// </summary>
        private static bool LooksLikeR1C1(string s)
        {
            // A lone "R" is left for the reserved-name check above.
            if (s.Length < 2 || char.ToUpperInvariant(s[0]) != 'R') return false;
            int i = 1;
            while (i < s.Length && AsciiDigit(s[i])) i++;
            // "R" followed only by digits is a row reference, provided at least one digit follows.
            if (i == s.Length) return i > 1;                       // "R5"
            if (char.ToUpperInvariant(s[i]) != 'C') return false;
            i++;
            while (i < s.Length && AsciiDigit(s[i])) i++;
            // "RC", "R5C" and "RC10" all reach here and count as references. A relative row or
            // column needs no number.
            return i == s.Length;
        }

        /// <summary>
        /// A value as a refers-to formula that evaluates to exactly it: the same variant through
        /// Range.Value2 rather than a string conversion that would round-trip through the sheet's
        /// regional settings, one element per cell of an array.
        ///
        /// Null on a blank cell or an error cell, with why saying which: a constant holds numbers,
        /// text, booleans and dates.
        /// </summary>
        internal static string ConstantDefinition(object v, out string why)
        {
            why = null;
            string body;
            if (v is object[,] grid)
            {
                int rLo = grid.GetLowerBound(0), rHi = grid.GetUpperBound(0);
                int cLo = grid.GetLowerBound(1), cHi = grid.GetUpperBound(1);
                var sb = new System.Text.StringBuilder("{");
                for (int r = rLo; r <= rHi; r++)
                {
                    if (r > rLo) sb.Append(';');
                    for (int c = cLo; c <= cHi; c++)
                    {
                        if (c > cLo) sb.Append(',');
                        // The first element that cannot be a constant ends the whole definition,
                        // and why keeps its reason.
                        var item = ConstantItem(grid[r, c], out why);
                        if (item == null) return null;
                        sb.Append(item);
                    }
                }
                body = sb.Append('}').ToString();
            }
            else
            {
                body = ConstantItem(v, out why);
            }
            if (body == null) return null;
            var def = "=" + body;
            // The cap applies to the full text, including "=" and the braces. For example, a
            // 254-character string literal becomes 255 with the "=", and that is still allowed.
            if (def.Length > MaxDefinitionChars)
            {
                why = $"its value is {def.Length} characters as a definition, past Excel's {MaxDefinitionChars}-character limit";
                return null;
            }
            return def;
        }

        private static string ConstantItem(object v, out string why)
        {
            why = null;
            switch (v)
            {
                case string s: return "\"" + s.Replace("\"", "\"\"") + "\"";
                case bool b: return b ? "TRUE" : "FALSE";
                // "R" round-trips the double exactly, unlike the G15 display in FormatValue, so
                // the constant evaluates to the same number.
                case double d: return d.ToString("R", CultureInfo.InvariantCulture);
                // A date is stored as its serial number, which is how a cell holds it, so the
                // constant reads back as the same date value.
                case DateTime dt: return dt.ToOADate().ToString("R", CultureInfo.InvariantCulture);
                case null:
                    why = "it holds a blank cell, which a constant cannot hold"; return null;
                default:
                    if (IsError(v))
                    {
                        // An ErrorWrapper has no int to look up, so it is reported as #VALUE!.
                        string kind = v is int i ? (ErrorText(i) ?? i.ToString(CultureInfo.InvariantCulture)) : "#VALUE!";
                        why = "its value is an error (" + kind + ")";
                    }
                    else why = "its value is a kind a constant cannot hold (" + v.GetType().Name + ")";
                    return null;
            }
        }

        /// <summary>
        /// The sheet part before the exclamation mark, quoted only when Excel would not accept
        /// it bare: a sheet name with a space in it needs the quotes exactly as it does in a formula.
        /// </summary>
        internal static string FullName(string sheet, string bare) =>
            sheet == null
                ? bare
                : (sheet.Length > 0 && !AsciiDigit(sheet[0]) && !LooksLikeA1(sheet) && !LooksLikeR1C1(sheet) && sheet.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '.')
                    ? sheet
                    : "'" + sheet.Replace("'", "''") + "'") + "!" + bare;

        /// <summary>
        /// A refers-to formula from whatever the author typed: the leading "=" is what an
        /// interop Value read for a defined name always carries, so adding it here keeps the
        /// edit from arriving as a constant named "Rate" whose text is "=0.05".
        /// </summary>
        internal static string AsDefinition(string text)
        {
            // Surrounding spaces are trimmed first, so " =A1" is recognised as already starting
            // with "=" and is not doubled.
            text = text.Trim();
            return text.StartsWith("=", StringComparison.Ordinal) ? text : "=" + text;
        }

        /// <summary>
        /// A cell address takes the same sheet prefix and quoting as a name does.
        /// </summary>
        internal static string SheetRef(string sheet, string address) => FullName(sheet, address);
    }
}
