// Stands in for Excel: shared helpers (A1 addresses, error values, refusals) for the ClosedXML-backed object model.
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using ClosedXML.Excel;

namespace ExcelStandIn
{
    /// <summary>One rectangular area, 1-based and inclusive.</summary>
    internal readonly struct Box
    {
        internal readonly int R1, C1, R2, C2;
        internal Box(int r1, int c1, int r2, int c2) { R1 = Math.Min(r1, r2); C1 = Math.Min(c1, c2); R2 = Math.Max(r1, r2); C2 = Math.Max(c1, c2); }
        internal static readonly Box All = new Box(1, 1, U.MaxRow, U.MaxCol);
        internal int Rows => R2 - R1 + 1;
        internal int Cols => C2 - C1 + 1;
        internal long Cells => (long)Rows * Cols;
        internal bool WholeRows => C1 == 1 && C2 == U.MaxCol;
        internal bool WholeCols => R1 == 1 && R2 == U.MaxRow;
        internal bool Has(int r, int c) => r >= R1 && r <= R2 && c >= C1 && c <= C2;
        internal Box? Meet(Box o)
        {
            int r1 = Math.Max(R1, o.R1), c1 = Math.Max(C1, o.C1), r2 = Math.Min(R2, o.R2), c2 = Math.Min(C2, o.C2);
            return r1 <= r2 && c1 <= c2 ? new Box(r1, c1, r2, c2) : (Box?)null;
        }
    }

    internal static class U
    {
        internal const int MaxRow = 1048576, MaxCol = 16384;

        /// <summary>Excel's answer to a refused or unsupported request.</summary>
        internal static COMException Refuse(string what) => new COMException(what, unchecked((int)0x800A03EC));

        /// <summary>The value all items share, else null (Excel's answer for a mixed range).</summary>
        internal static object Same(IEnumerable<object> values)
        {
            object first = null; bool any = false;
            foreach (var v in values)
            {
                if (!any) { first = v; any = true; }
                else if (!Equals(first, v)) return null;
            }
            return first;
        }

        internal static bool Omitted(object o) => o == null || o is System.Reflection.Missing;

        internal static T Or<T>(object o, T dflt) => Omitted(o) ? dflt : (T)Convert.ChangeType(o, typeof(T), CultureInfo.InvariantCulture);

        internal static string Col(int c)
        {
            var s = "";
            for (; c > 0; c = (c - 1) / 26) s = (char)('A' + (c - 1) % 26) + s;
            return s;
        }

        internal static int ColNum(string s) => s.ToUpperInvariant().Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1);

        internal static readonly (XLError Err, int Code, string Text)[] Errors =
        {
            (XLError.NullValue, -2146826288, "#NULL!"), (XLError.DivisionByZero, -2146826281, "#DIV/0!"),
            (XLError.IncompatibleValue, -2146826273, "#VALUE!"), (XLError.CellReference, -2146826265, "#REF!"),
            (XLError.NameNotRecognized, -2146826259, "#NAME?"), (XLError.NumberInvalid, -2146826252, "#NUM!"),
            (XLError.NoValueAvailable, -2146826246, "#N/A"),
        };

        internal static int CvErr(XLError e) => Errors.First(x => x.Err == e).Code;

        /// <summary>A cell value as COM hands it out: double, string, bool, CVErr int, DateTime (Value) or null.</summary>
        internal static object Com(XLCellValue v, bool value2)
        {
            switch (v.Type)
            {
                case XLDataType.Blank: return null;
                case XLDataType.Boolean: return v.GetBoolean();
                case XLDataType.Number: return v.GetNumber();
                case XLDataType.Text: return v.GetText();
                case XLDataType.Error: return CvErr(v.GetError());
                case XLDataType.DateTime: return value2 ? (object)v.GetUnifiedNumber() : v.GetDateTime();
                default: return v.GetUnifiedNumber();
            }
        }

        /// <summary>A COM value (or the text a user would type) as a cell value.</summary>
        internal static XLCellValue Cell(object o)
        {
            switch (o)
            {
                case null: return Blank.Value;
                case bool b: return b;
                case string s:
                    if (s.Length == 0) return Blank.Value;
                    if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var d)) return d;
                    if (s.Equals("TRUE", StringComparison.OrdinalIgnoreCase)) return true;
                    if (s.Equals("FALSE", StringComparison.OrdinalIgnoreCase)) return false;
                    var err = Errors.FirstOrDefault(x => x.Text == s.ToUpperInvariant());
                    return err.Text != null ? (XLCellValue)err.Err : s;
                case DateTime t: return t;
                case TimeSpan t: return t;
                case ErrorWrapper e: return Errors.FirstOrDefault(x => x.Code == e.ErrorCode).Err;
                default:
                    if (o is IConvertible) return Convert.ToDouble(o, CultureInfo.InvariantCulture);
                    return o.ToString();
            }
        }

        /// <summary>A sheet name as it stands in a reference, quoted when Excel would quote it.</summary>
        internal static string Quote(string name) =>
            Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_.]*$") && !Regex.IsMatch(name, @"^[A-Za-z]{1,3}\d+$|^[Rr]\d*[Cc]\d*$")
                ? name : "'" + name.Replace("'", "''") + "'";

        internal static string Unquote(string s) =>
            s.Length > 1 && s[0] == '\'' && s[s.Length - 1] == '\'' ? s.Substring(1, s.Length - 2).Replace("''", "'") : s;

        /// <summary>One area in A1 (absolute flags) or R1C1 (relative to an anchor cell when given).</summary>
        internal static string Address(Box b, bool rowAbs, bool colAbs, bool r1c1, int anchorRow = 1, int anchorCol = 1)
        {
            string R(int r) => r1c1 ? (rowAbs ? "R" + r : r == anchorRow ? "R" : "R[" + (r - anchorRow) + "]") : (rowAbs ? "$" : "") + r;
            string C(int c) => r1c1 ? (colAbs ? "C" + c : c == anchorCol ? "C" : "C[" + (c - anchorCol) + "]") : (colAbs ? "$" : "") + Col(c);
            if (b.WholeRows) return !r1c1 || b.R1 != b.R2 ? R(b.R1) + ":" + R(b.R2) : R(b.R1);
            if (b.WholeCols) return !r1c1 || b.C1 != b.C2 ? C(b.C1) + ":" + C(b.C2) : C(b.C1);
            var first = r1c1 ? R(b.R1) + C(b.C1) : C(b.C1) + R(b.R1);
            return b.R1 == b.R2 && b.C1 == b.C2 ? first : first + ":" + (r1c1 ? R(b.R2) + C(b.C2) : C(b.C2) + R(b.R2));
        }

        private static readonly Regex A1Part = new Regex(@"^\$?([A-Za-z]{1,3})?\$?(\d+)?$");

        /// <summary>Parses "A1", "$A$1:B2", "A:C", "3:5" into an area; null when the text is no A1 reference.</summary>
        internal static Box? ParseArea(string s)
        {
            var ends = s.Trim().Split(':');
            if (ends.Length > 2) return null;
            var m = ends.Select(e => A1Part.Match(e.Trim())).ToArray();
            if (m.Any(x => !x.Success || x.Value.Length == 0)) return null;
            int Row(Match x, int dflt) => x.Groups[2].Success ? int.Parse(x.Groups[2].Value, CultureInfo.InvariantCulture) : dflt;
            int ColOf(Match x, int dflt) => x.Groups[1].Success ? ColNum(x.Groups[1].Value) : dflt;
            var a = m[0]; var z = m[m.Length - 1];
            bool rowsOnly = !a.Groups[1].Success && !z.Groups[1].Success, colsOnly = !a.Groups[2].Success && !z.Groups[2].Success;
            if ((rowsOnly || colsOnly) && m.Length == 1) return null;
            if (!rowsOnly && !colsOnly && (!a.Groups[1].Success || !a.Groups[2].Success || !z.Groups[1].Success || !z.Groups[2].Success)) return null;
            var box = new Box(Row(a, 1), ColOf(a, 1), Row(z, rowsOnly || !colsOnly ? Row(a, 1) : MaxRow), ColOf(z, colsOnly || !rowsOnly ? ColOf(a, 1) : MaxCol));
            if (colsOnly) box = new Box(1, box.C1, MaxRow, box.C2);
            if (rowsOnly) box = new Box(box.R1, 1, box.R2, MaxCol);
            return box.R2 <= MaxRow && box.C2 <= MaxCol && box.R1 >= 1 && box.C1 >= 1 ? box : (Box?)null;
        }

        /// <summary>Splits on commas that stand outside quotes.</summary>
        internal static List<string> SplitTop(string s, char sep = ',')
        {
            var parts = new List<string>(); var cur = new StringBuilder(); bool q = false;
            foreach (var ch in s)
            {
                if (ch == '\'') q = !q;
                if (ch == sep && !q) { parts.Add(cur.ToString()); cur.Clear(); } else cur.Append(ch);
            }
            parts.Add(cur.ToString());
            return parts;
        }

        /// <summary>Splits "'[Book.xlsx]Sheet'!A1" into sheet name (or null) and address.</summary>
        internal static (string Sheet, string Addr) SplitSheet(string s)
        {
            int bang = s.LastIndexOf('!');
            if (bang < 0) return (null, s);
            var sheet = Unquote(s.Substring(0, bang).Trim());
            int close = sheet.IndexOf(']');
            return (close >= 0 ? sheet.Substring(close + 1) : sheet, s.Substring(bang + 1));
        }

        private static readonly Regex SheetRef = new Regex(@"(?<![\w.'\]])('(?:[^']|'')+'|[^\W\d][\w.]*)!");

        /// <summary>A formula with its sheet references renamed by the map (old name to new; to null, a deleted sheet, #REF!), string literals untouched.</summary>
        internal static string Retarget(string f, Dictionary<string, string> map)
        {
            var parts = f.Split('"');
            for (int i = 0; i < parts.Length; i += 2)
                parts[i] = SheetRef.Replace(parts[i], m => map.TryGetValue(Unquote(m.Groups[1].Value), out var to) ? (to == null ? "#REF!" : Quote(to) + "!") : m.Value);
            return string.Join("\"", parts);
        }

        /// <summary>A formula with a defined name respelled (not a sheet, function or part of a longer word), string literals untouched.</summary>
        internal static string Respell(string f, string from, string to)
        {
            var word = new Regex(@"(?<![\w.$'\]\[])" + Regex.Escape(from) + @"(?![\w.(!\[])", RegexOptions.IgnoreCase);
            var parts = f.Split('"');
            for (int i = 0; i < parts.Length; i += 2) parts[i] = word.Replace(parts[i], to);
            return string.Join("\"", parts);
        }

        /// <summary>Rewrites a sheet's formulas and its own names' definitions, as written.</summary>
        internal static void Rewrite(Book bk, IXLWorksheet w, Func<string, string> edit)
        {
            foreach (var c in w.CellsUsed(XLCellsUsedOptions.Contents, c => c.HasFormula && !c.HasArrayFormula).ToList())
                if (Book.Text(c) is var t && edit(t) is var f && f != t) bk.Put(c, f);
            foreach (var n in w.DefinedNames) bk.Define(n, edit(Book.Text(n)));
        }

        /// <summary>Formula text as Excel shows it: leading "=", no storage prefixes.</summary>
        internal static string Shown(string f) => "=" + f.Replace("_xlfn._xlws.", "").Replace("_xlfn.", "").Replace("_xlws.", "");
    }
}
