/*
 * Translates between values read from or written to Excel through interop and CellRecord. It
 * converts between error codes and their display strings, builds the object to write for a record,
 * and decides whether text needs a leading apostrophe. The DisplayRows table covers more errors
 * than the seven named constants.
 */
using System;
using System.Runtime.InteropServices;

namespace Lanvino
{
    internal static class CellValues
    {
        internal const int ErrorBase = -2146828288;
        internal const int ErrNull = -2146826288;
        internal const int ErrDiv0 = -2146826281;
        internal const int ErrValue = -2146826273;
        internal const int ErrRef = -2146826265;
        internal const int ErrName = -2146826259;
        internal const int ErrNum = -2146826252;
        internal const int ErrNA = -2146826246;

        /// <summary>
        /// Anything that is not a two-dimensional array counts as a single value at (0, 0). Indices
        /// are offset by the array's lower bounds, so callers pass zero-based positions even for
        /// 1-based interop arrays.
        /// </summary>
        internal static object At(object grid, int i, int j)
        {
            Array array = grid as Array;
            if (array == null || array.Rank != 2)
            {
                if (i != 0 || j != 0)
                    return null;
                return grid;
            }
            return array.GetValue(array.GetLowerBound(0) + i, array.GetLowerBound(1) + j);
        }

        /// <summary>
        /// Covers only the seven named codes and returns null for the rest, unlike DisplayText.
        /// </summary>
        internal static string ErrorText(int code)
        {
            switch (code)
            {
                case ErrNull: return "#NULL!";
                case ErrDiv0: return "#DIV/0!";
                case ErrValue: return "#VALUE!";
                case ErrRef: return "#REF!";
                case ErrName: return "#NAME?";
                case ErrNum: return "#NUM!";
                case ErrNA: return "#N/A";
                default: return null;
            }
        }

        /// <summary>
        /// Rows without a code never match an int, so an unlisted code falls back to "#ERROR".
        /// </summary>
        internal static string DisplayText(int code)
        {
            foreach (var row in DisplayRows)
            {
                if (row.Item2 == code)
                    return row.Item1;
            }
            return "#ERROR";
        }

        /// <summary>
        /// Text that is empty, starts with "unevaluated" or equals any display string is wrapped in
        /// double quotes. A text "#N/A" therefore comes back as "\"#N/A\"" and cannot be read as an
        /// error.
        /// </summary>
        internal static string TextResult(string s)
        {
            bool quote = s.Length == 0 || s.StartsWith("unevaluated", StringComparison.Ordinal);
            foreach (var row in DisplayRows)
                quote |= s == row.Item1;
            if (!quote)
                return s;
            return "\"" + s + "\"";
        }

        internal static bool IsErrorCode(int code)
        {
            foreach (var row in DisplayRows)
            {
                if (row.Item2 == code)
                    return true;
            }
            return false;
        }

        internal static int? ErrorCode(string rendering)
        {
            switch (rendering)
            {
                case "#NULL!": return ErrNull;
                case "#DIV/0!": return ErrDiv0;
                case "#VALUE!": return ErrValue;
                case "#REF!": return ErrRef;
                case "#NAME?": return ErrName;
                case "#NUM!": return ErrNum;
                case "#N/A": return ErrNA;
                default: return null;
            }
        }

        /// <summary>
        /// An ErrorWrapper is marshalled by COM as an error value, so the cell receives a real
        /// error and not text. Formula text is passed unchanged for Excel to parse.
        /// </summary>
        internal static object Slot(in CellRecord rec)
        {
            switch (rec.Kind)
            {
                case CellKind.Empty:
                    return null;
                case CellKind.Number:
                    return rec.Number;
                case CellKind.Bool:
                    return rec.Bool;
                case CellKind.Error:
                    return new ErrorWrapper(rec.Code);
                case CellKind.Formula:
                    return rec.Text;
                default:
                    return NeedsQuote(in rec) ? "'" + rec.Text : rec.Text;
            }
        }

        /// <summary>
        /// Excel treats a leading apostrophe as a text prefix and drops it. Adding one keeps empty
        /// text, an existing leading apostrophe, or an "=" carried with a prefix from being lost or
        /// read as a formula.
        /// </summary>
        internal static bool NeedsQuote(in CellRecord rec)
        {
            string text = rec.Text;
            if (rec.Prefix == TextPrefix.Quote)
                return true;
            if (text.Length == 0 || text[0] == '\'')
                return true;
            return text[0] == '=' && rec.Prefix != TextPrefix.None;
        }

        /// <summary>
        /// Returns true for errors, empty text, text not starting with a letter, TRUE or FALSE in
        /// any case, and text containing a digit or any of / - : . ,. For example "Jan 5" gives
        /// true and "Total" gives false. Other kinds give false.
        /// </summary>
        internal static bool MayCoerce(in CellRecord rec)
        {
            if (rec.Kind == CellKind.Error)
                return true;
            if (rec.Kind != CellKind.Text)
                return false;
            string text = rec.Text;
            if (text.Length == 0)
                return true;
            if (!char.IsLetter(text[0]))
                return true;
            if (text.Equals("TRUE", StringComparison.OrdinalIgnoreCase))
                return true;
            if (text.Equals("FALSE", StringComparison.OrdinalIgnoreCase))
                return true;
            foreach (char ch in text)
            {
                if (char.IsDigit(ch) || ch == '/' || ch == '-' || ch == ':' || ch == '.' || ch == ',')
                    return true;
            }
            return false;
        }

        /// <summary>
        /// The two rows with a null code match only by string in TextResult and are skipped by the
        /// code lookups.
        /// </summary>
        internal static readonly (string, int?)[] DisplayRows = new (string, int?)[]
        {
            ("#DIV/0!", ErrDiv0),
            ("#N/A", ErrNA),
            ("#NAME?", ErrName),
            ("#NULL!", ErrNull),
            ("#NUM!", ErrNum),
            ("#REF!", ErrRef),
            ("#VALUE!", ErrValue),
            ("#SPILL!", -2146826243),
            ("#CALC!", -2146826238),
            ("#GETTING_DATA", -2146826245),
            ("#BUSY!", null),
            ("#CONNECT!", -2146826242),
            ("#FIELD!", -2146826239),
            ("#BLOCKED!", -2146826241),
            ("#UNKNOWN!", -2146826240),
            ("#ERROR", null),
        };
    }
}
