/*
 * Holds one cell's content as an immutable value tagged by kind. Each factory sets only the fields
 * its kind uses and leaves the rest at defaults, so Same, ToString and Bytes read only the field
 * that belongs to the kind. Errors keep both their numeric code and their rendering.
 */
using System;
using System.Globalization;

namespace Lanvino
{
    internal readonly struct CellRecord
    {
        public readonly CellKind Kind;
        public readonly TextPrefix Prefix;
        public readonly double Number;
        public readonly bool Bool;
        public readonly int Code;
        public readonly string Text;

        private CellRecord(CellKind kind, TextPrefix prefix, double number, bool b, int code, string text)
        {
            Kind = kind;
            Prefix = prefix;
            Number = number;
            Bool = b;
            Code = code;
            Text = text;
        }

        public static CellRecord OfNumber(double d)
        {
            return new CellRecord(CellKind.Number, TextPrefix.None, d, false, 0, null);
        }

        public static CellRecord OfText(string s, TextPrefix p)
        {
            return new CellRecord(CellKind.Text, p, 0d, false, 0, s);
        }

        public static CellRecord OfBool(bool b)
        {
            return new CellRecord(CellKind.Bool, TextPrefix.None, 0d, b, 0, null);
        }

        public static CellRecord OfError(int code, string rendering)
        {
            return new CellRecord(CellKind.Error, TextPrefix.None, 0d, false, code, rendering);
        }

        public static CellRecord OfFormula(string text)
        {
            return new CellRecord(CellKind.Formula, TextPrefix.None, 0d, false, 0, text);
        }

        /// <summary>
        /// Compares only the field the kind uses. Numbers use ==, so NaN never matches and 0.0
        /// matches -0.0. Errors match on code alone, and text matches ordinally while ignoring
        /// Prefix.
        /// </summary>
        public bool Same(in CellRecord o)
        {
            if (Kind != o.Kind)
                return false;
            switch (Kind)
            {
                case CellKind.Empty:
                    return true;
                case CellKind.Number:
                    return Number == o.Number;
                case CellKind.Bool:
                    return Bool == o.Bool;
                case CellKind.Error:
                    return Code == o.Code;
                default:
                    return string.Equals(Text, o.Text, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// A rough size: 40 bytes fixed plus two per UTF-16 character, so "abc" counts as 46.
        /// </summary>
        public long Bytes
        {
            get { return 40L + (Text?.Length ?? 0) * 2L; }
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case CellKind.Empty:
                    return "empty";
                case CellKind.Number:
                    // The round-trip "R" format with the invariant culture keeps the full double
                    // precision and always uses a dot as the decimal separator.
                    return "number " + Number.ToString("R", CultureInfo.InvariantCulture);
                case CellKind.Text:
                    return "text \"" + Text + "\"";
                case CellKind.Bool:
                    return "boolean " + (Bool ? "TRUE" : "FALSE");
                case CellKind.Error:
                    // Shows the stored rendering, not the code.
                    return "error " + Text;
                default:
                    return "formula " + Text;
            }
        }

        public static readonly CellRecord Empty = new CellRecord(CellKind.Empty, TextPrefix.None, 0d, false, 0, null);
    }
}
