// Stands in for Excel: Range, one or more areas of a sheet kept in ClosedXML.
using System.Collections;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelStandIn
{
    public sealed class XRange : Range
    {
        internal readonly Sheet Sh;
        internal readonly Box[] Boxes;
        private readonly int _mode; // 0 cells, 1 rows, 2 columns

        internal XRange(Sheet sh, IEnumerable<Box> boxes, int mode = 0) { Sh = sh; Boxes = boxes.ToArray(); _mode = mode; }
        internal XRange(Sheet sh, Box b, int mode = 0) : this(sh, new[] { b }, mode) { }

        internal Box B => Boxes[0];
        private IXLWorksheet W => Sh.W;
        private IXLRange X(Box b) => W.Range(b.R1, b.C1, b.R2, b.C2);
        private IXLCell First => W.Cell(B.R1, B.C1);
        private XRange Of(Box b) => new XRange(Sh, b);
        private XRange Of(IEnumerable<Box> bs) => new XRange(Sh, bs);
        private XRange Cell(int r, int c) => r >= 1 && c >= 1 && r <= U.MaxRow && c <= U.MaxCol ? Of(new Box(r, c, r, c)) : throw U.Refuse("outside the sheet");

        internal IEnumerable<IXLCell> EachCell()
        {
            foreach (var b in Boxes)
                for (int r = b.R1; r <= b.R2; r++)
                    for (int c = b.C1; c <= b.C2; c++) yield return W.Cell(r, c);
        }

        /// <summary>Every cell of a small range; of a large one the used cells and the first.</summary>
        internal IEnumerable<IXLCell> Sample() => Boxes.Sum(b => b.Cells) <= 65536 ? EachCell()
            : new[] { First }.Concat(Boxes.SelectMany(b => X(b).CellsUsed(XLCellsUsedOptions.All)));

        internal IEnumerable<IXLCell> Used() => Boxes.SelectMany(b => X(b).CellsUsed(XLCellsUsedOptions.Contents));

        internal Fmt F => new Fmt(Styles, Restyle, EdgeOf);

        /// <summary>The styles of the cells; of whole rows or columns those of the used cells and of the lines that hold them.</summary>
        private IEnumerable<IXLStyle> Styles() => Boxes.Any(b => b.WholeRows || b.WholeCols) ? Boxes.SelectMany(LineStyles) : Sample().Select(c => c.Style);

        private IEnumerable<IXLStyle> LineStyles(Box b)
        {
            var rows = Sh.HeldRows.Where(r => r >= b.R1 && r <= b.R2).ToList();
            var cols = Sh.HeldCols.Where(c => c >= b.C1 && c <= b.C2).ToList();
            // Where a held row meets a held column ClosedXML keeps a cell; elsewhere a cell of no held column takes its row's
            // style, one of no held row its column's, one of neither the sheet's.
            var s = X(b).CellsUsed(XLCellsUsedOptions.All).Select(c => c.Style);
            if (cols.Count < b.Cols) s = s.Concat(rows.Select(r => W.Row(r).Style));
            if (rows.Count < b.Rows) s = s.Concat(cols.Select(c => W.Column(c).Style));
            return rows.Count < b.Rows && cols.Count < b.Cols ? s.Concat(new[] { W.Style }) : s;
        }

        private void Restyle(Action<IXLStyle> a)
        {
            Sh.CheckFormat();
            foreach (var b in Boxes) a(b.WholeRows && b.WholeCols ? W.Style : b.WholeRows ? W.Rows(b.R1, b.R2).Style : b.WholeCols ? W.Columns(b.C1, b.C2).Style : X(b).Style);
            Sh.Bk.Saved = false;
        }

        // The cells a border edge of this range lies on: Excel's edge and inside borders are drawn on
        // the outer rows/columns and between cells, not on every cell.
        private Fmt EdgeOf(XlBordersIndex i)
        {
            Box? Part(Box b) => i switch
            {
                XlBordersIndex.xlEdgeLeft => new Box(b.R1, b.C1, b.R2, b.C1),
                XlBordersIndex.xlEdgeRight => new Box(b.R1, b.C2, b.R2, b.C2),
                XlBordersIndex.xlEdgeTop => new Box(b.R1, b.C1, b.R1, b.C2),
                XlBordersIndex.xlEdgeBottom => new Box(b.R2, b.C1, b.R2, b.C2),
                XlBordersIndex.xlInsideVertical => b.C2 > b.C1 ? new Box(b.R1, b.C1, b.R2, b.C2 - 1) : (Box?)null,
                XlBordersIndex.xlInsideHorizontal => b.R2 > b.R1 ? new Box(b.R1, b.C1, b.R2 - 1, b.C2) : (Box?)null,
                _ => b,
            };
            var parts = Boxes.Select(Part).Where(p => p.HasValue).Select(p => p.Value).ToArray();
            var sub = new XRange(Sh, parts.Length > 0 ? parts : new[] { B });
            return new Fmt(() => parts.Length == 0 ? Enumerable.Empty<IXLStyle>() : sub.Styles(), sub.Restyle, null);
        }

        public Application Application => Sh.Bk.App;
        public Worksheet Worksheet => Sh;

        [IndexerName("_Default")]
        public Range this[object RowIndex, object ColumnIndex = null] => get_Item(RowIndex, ColumnIndex);

        public Range get_Item(object RowIndex, object ColumnIndex = null)
        {
            if (RowIndex is string a && U.Omitted(ColumnIndex)) return get_Range(_mode == 2 && !a.Contains(":") ? a + ":" + a : a);
            int i = Convert.ToInt32(RowIndex, CultureInfo.InvariantCulture);
            if (!U.Omitted(ColumnIndex))
                return Cell(B.R1 + i - 1, B.C1 + (ColumnIndex is string cs ? U.ColNum(cs) : Convert.ToInt32(ColumnIndex, CultureInfo.InvariantCulture)) - 1);
            if (_mode == 1) return Of(new Box(B.R1 + i - 1, B.C1, B.R1 + i - 1, B.C2));
            if (_mode == 2) return Of(new Box(B.R1, B.C1 + i - 1, B.R2, B.C1 + i - 1));
            return Cell(B.R1 + (i - 1) / B.Cols, B.C1 + (i - 1) % B.Cols);
        }

        public IEnumerator GetEnumerator()
        {
            if (_mode == 0) { foreach (var b in Boxes) for (int r = b.R1; r <= b.R2; r++) for (int c = b.C1; c <= b.C2; c++) yield return Cell(r, c); }
            else foreach (var b in Boxes)
                    for (int i = 0; i < (_mode == 1 ? b.Rows : b.Cols); i++)
                        yield return Of(_mode == 1 ? new Box(b.R1 + i, b.C1, b.R1 + i, b.C2) : new Box(b.R1, b.C1 + i, b.R2, b.C1 + i));
        }

        // A Long while the count fits one, else a Double (what the add-in reads, MakeInput.PickCell).
        public object CountLarge => (_mode == 1 ? B.Rows : _mode == 2 ? B.Cols : Boxes.Sum(b => b.Cells)) is var n && n <= int.MaxValue ? (int)n : (object)(double)n;
        public int Count => Convert.ToInt64(CountLarge) is var n && n <= int.MaxValue ? (int)n : throw U.Refuse("overflow");
        public int Row => B.R1;
        public int Column => B.C1;
        public Range Rows => new XRange(Sh, Boxes, 1);
        public Range Columns => new XRange(Sh, Boxes, 2);
        public Range Cells => new XRange(Sh, Boxes);
        public Areas Areas => new AreaList(Boxes.Select(b => (Range)Of(b)).ToList());
        public Range EntireRow => Of(Boxes.Select(b => new Box(b.R1, 1, b.R2, U.MaxCol)));
        public Range EntireColumn => Of(Boxes.Select(b => new Box(1, b.C1, U.MaxRow, b.C2)));

        public Range MergeArea
        {
            get
            {
                var m = First.IsMerged() ? First.MergedRange().RangeAddress : null;
                return m == null ? Cell(B.R1, B.C1) : Of(new Box(m.FirstAddress.RowNumber, m.FirstAddress.ColumnNumber, m.LastAddress.RowNumber, m.LastAddress.ColumnNumber));
            }
        }

        /// <summary>The block around the first cell bounded by empty rows and columns (diagonal neighbours join).</summary>
        public Range CurrentRegion
        {
            get
            {
                bool Filled(int r1, int c1, int r2, int c2)
                {
                    for (int r = Math.Max(1, r1); r <= Math.Min(U.MaxRow, r2); r++)
                        for (int c = Math.Max(1, c1); c <= Math.Min(U.MaxCol, c2); c++)
                            if (W.Cell(r, c) is var x && (x.HasFormula || !x.Value.IsBlank)) return true;
                    return false;
                }
                int t = B.R1, l = B.C1, b = B.R1, rt = B.C1;
                for (bool grew = true; grew;)
                {
                    grew = false;
                    if (t > 1 && Filled(t - 1, l - 1, t - 1, rt + 1)) { t--; grew = true; }
                    if (b < U.MaxRow && Filled(b + 1, l - 1, b + 1, rt + 1)) { b++; grew = true; }
                    if (l > 1 && Filled(t - 1, l - 1, b + 1, l - 1)) { l--; grew = true; }
                    if (rt < U.MaxCol && Filled(t - 1, rt + 1, b + 1, rt + 1)) { rt++; grew = true; }
                }
                return Of(new Box(t, l, b, rt));
            }
        }

        public Range CurrentArray => First.HasArrayFormula && First.FormulaReference is IXLRangeAddress a
            ? Of(new Box(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber))
            : throw U.Refuse("the cell is not part of an array");

        public Range get_Range(object Cell1, object Cell2 = null)
        {
            if (!(Cell1 is string)) return Sh.get_Range(Cell1, Cell2);
            var r = (XRange)Sh.get_Range(Cell1, Cell2);
            return Of(r.Boxes.Select(b => new Box(b.R1 + B.R1 - 1, b.C1 + B.C1 - 1, b.R2 + B.R1 - 1, b.C2 + B.C1 - 1)));
        }

        public Range get_Resize(object RowSize = null, object ColumnSize = null)
        {
            int rows = U.Or(RowSize, B.Rows), cols = U.Or(ColumnSize, B.Cols);
            if (rows < 1 || cols < 1 || B.R1 + rows - 1 > U.MaxRow || B.C1 + cols - 1 > U.MaxCol) throw U.Refuse("bad size");
            return Of(new Box(B.R1, B.C1, B.R1 + rows - 1, B.C1 + cols - 1));
        }

        public Range get_Offset(object RowOffset = null, object ColumnOffset = null)
        {
            int dr = U.Or(RowOffset, 0), dc = U.Or(ColumnOffset, 0);
            if (Boxes.Any(b => b.R1 + dr < 1 || b.C1 + dc < 1 || b.R2 + dr > U.MaxRow || b.C2 + dc > U.MaxCol)) throw U.Refuse("outside the sheet");
            return Of(Boxes.Select(b => new Box(b.R1 + dr, b.C1 + dc, b.R2 + dr, b.C2 + dc)));
        }

        public string get_Address(object RowAbsolute = null, object ColumnAbsolute = null, XlReferenceStyle ReferenceStyle = XlReferenceStyle.xlA1, object External = null, object RelativeTo = null)
        {
            bool r1c1 = ReferenceStyle == XlReferenceStyle.xlR1C1;
            var anchor = RelativeTo as XRange;
            var text = string.Join(",", Boxes.Select(b => U.Address(b, U.Or(RowAbsolute, true), U.Or(ColumnAbsolute, true), r1c1, anchor?.Row ?? 1, anchor?.Column ?? 1)));
            if (!U.Or(External, false)) return text;
            var inner = "[" + Sh.Bk.Name + "]" + Sh.Name;
            bool quote = U.Quote(Sh.Name) != Sh.Name || Sh.Bk.Name.Any(ch => !char.IsLetterOrDigit(ch) && ch != '_' && ch != '.');
            return (quote ? "'" + inner.Replace("'", "''") + "'" : inner) + "!" + text;
        }

        public string Address => get_Address();

        public Characters get_Characters(object Start = null, object Length = null) => new XChars(this, U.Or(Start, 1), Length);

        /// <summary>
        /// Only the default value type and the XML spreadsheet form are read; any other type, such
        /// as xlRangeValueMSPersistXML, is refused here, where Excel returns it.
        /// </summary>
        public object get_Value(object RangeValueDataType = null) =>
            U.Omitted(RangeValueDataType) || Convert.ToInt32(RangeValueDataType, CultureInfo.InvariantCulture) == (int)XlRangeValueDataType.xlRangeValueDefault
                ? Read(c => U.Com(Val(c), false))
                : U.Or(RangeValueDataType, 0) == (int)XlRangeValueDataType.xlRangeValueXMLSpreadsheet ? Xmlss.Of(this) : throw U.Refuse("value type not supported");

        /// <summary>
        /// The value type argument is ignored on writing in this stub, unlike Excel, which applies
        /// it.
        /// </summary>
        public void set_Value(object RangeValueDataType = null, object value = null) => Write(value, Put);

        public object Value2 { get => Read(c => U.Com(Val(c), true)); set => Write(value, Put); }

        // A cell on a circular chain reads 0, as Excel leaves it with iteration off.
        internal static XLCellValue Val(IXLCell c)
        {
            if (c.HasFormula && Book.Written.TryGetValue(Book.Key(c), out var w) && w.Held == c.FormulaA1 && w.Bk.Held(Book.Key(c), w.F) is var h && h != w.Held) c.FormulaA1 = h;
            try { return c.Value; }
            catch (InvalidOperationException e) when (e.Message.Contains("cycle")) { return 0; }
        }
        public object Formula { get => Read(c => FormulaOf(c, false)); set => Write(value, (c, v) => PutFormula(c, v, false)); }
        public object FormulaR1C1 { get => Read(c => FormulaOf(c, true)); set => Write(value, (c, v) => PutFormula(c, v, true)); }
        /// <summary>
        /// Formula2 reads and writes the same text as Formula here, with no dynamic-array handling;
        /// in Excel setting Formula uses implicit intersection and Formula2 dynamic-array
        /// evaluation, so the same text can act differently.
        /// </summary>
        public object Formula2 { get => Formula; set => Formula = value; }
        public object Formula2R1C1 { get => FormulaR1C1; set => FormulaR1C1 = value; }
        /// <summary>
        /// These are fixed values because nothing spills in this stub, whereas in Excel a
        /// dynamic-array formula can spill, which makes HasSpill true and these two ranges
        /// non-null.
        /// </summary>
        public bool HasSpill => false;
        public Range SpillingToRange => null;
        public Range SpillParent => null;

        public object FormulaArray
        {
            get => First.HasArrayFormula ? U.Shown(First.FormulaA1) : Formula;
            set { Sh.CheckEdit(this); X(B).FormulaArrayA1 = Convert.ToString(value, CultureInfo.InvariantCulture).TrimStart('='); Sh.Changed(this); }
        }

        internal object FormulaOf(IXLCell c, bool r1c1)
        {
            // A formula reading another workbook reads as written.
            if (c.HasFormula && Book.Text(c) is var f && f != c.FormulaA1) return U.Shown(Sh.Bk.LinkShown(r1c1 ? Sh.Bk.App.ToR1C1(f, c.Address.RowNumber, c.Address.ColumnNumber) : f));
            if (c.HasFormula) return U.Shown(r1c1 ? c.FormulaR1C1 : c.FormulaA1);
            var v = c.Value;
            return v.IsBlank ? "" : v.IsBoolean ? (v.GetBoolean() ? "TRUE" : "FALSE") : v.IsError ? U.Errors.First(e => e.Err == v.GetError()).Text
                : v.IsText ? (c.Style.IncludeQuotePrefix ? "'" : "") + v.GetText() : v.GetUnifiedNumber().ToString(CultureInfo.InvariantCulture);
        }

        private void Put(IXLCell c, object v)
        {
            if (v is string s && s.Length > 1 && s[0] == '=') { Sh.Bk.Put(c, Sh.Bk.LinkStored(s.Substring(1))); return; }
            if (v is string q && q.Length > 0 && q[0] == '\'') { c.Value = q.Substring(1); c.Style.IncludeQuotePrefix = true; return; }
            c.Value = U.Cell(v);
        }

        private void PutFormula(IXLCell c, object v, bool r1c1)
        {
            if (!(r1c1 && v is string s && s.Length > 1 && s[0] == '=')) Put(c, v);
            else if (Book.BookPart.IsMatch(s)) Put(c, Sh.Bk.App.FromR1C1(s, c.Address.RowNumber, c.Address.ColumnNumber));
            else c.FormulaR1C1 = s.Substring(1);
        }

        /// <summary>A scalar for one cell, else a 1-based object[,] of the first area.</summary>
        private object Read(Func<IXLCell, object> f)
        {
            if (B.R1 == B.R2 && B.C1 == B.C2) return f(First);
            if (B.Cells > 50_000_000) throw U.Refuse("range too large");
            var a = (object[,])Array.CreateInstance(typeof(object), new[] { B.Rows, B.Cols }, new[] { 1, 1 });
            for (int r = 0; r < B.Rows; r++) for (int c = 0; c < B.Cols; c++) a[r + 1, c + 1] = f(W.Cell(B.R1 + r, B.C1 + c));
            return a;
        }

        /// <summary>Writes a scalar to every cell or an array cell by cell, then tells the application.</summary>
        private void Write(object value, Action<IXLCell, object> put)
        {
            Sh.CheckEdit(this);
            if (value is Array arr && arr.Rank == 2)
            {
                int r0 = arr.GetLowerBound(0), c0 = arr.GetLowerBound(1);
                foreach (var b in Boxes)
                    for (int r = 0; r < b.Rows; r++)
                        for (int c = 0; c < b.Cols; c++)
                        {
                            bool inside = r < arr.GetLength(0) && c < arr.GetLength(1);
                            put(W.Cell(b.R1 + r, b.C1 + c), inside ? arr.GetValue(r0 + r, c0 + c) : (object)U.CvErr(XLError.NoValueAvailable));
                        }
            }
            else if (value is Array one && one.Rank == 1)
            {
                foreach (var b in Boxes)
                    for (int r = 0; r < b.Rows; r++)
                        for (int c = 0; c < b.Cols; c++)
                            put(W.Cell(b.R1 + r, b.C1 + c), c < one.Length ? one.GetValue(one.GetLowerBound(0) + c) : null);
            }
            else if (U.Omitted(value) || value is string s && s.Length == 0) foreach (var b in Boxes) X(b).Clear(XLClearOptions.Contents);
            else foreach (var c in EachCell()) put(c, value);
            Sh.Changed(this);
        }

        private object Same<T>(IEnumerable<IXLCell> cells, Func<IXLCell, T> f) => U.Same(cells.Select(c => (object)f(c)));

        public object HasFormula => Boxes.Sum(b => b.Cells) == 1 ? First.HasFormula
            : Used().Any(c => c.HasFormula) ? (Used().All(c => c.HasFormula) && Used().Count() == Boxes.Sum(b => b.Cells) ? (object)true : null) : false;
        public object HasArray => First.HasArrayFormula;
        public object Text => Same(Sample(), c => c.GetFormattedString());
        public object PrefixCharacter => First.Style.IncludeQuotePrefix ? "'" : "";

        public object NumberFormat { get => F.Get(s => XStyle.NumFmt(s)); set => F.Set(s => s.NumberFormat.Format = Convert.ToString(value, CultureInfo.InvariantCulture)); }
        public object NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }
        public Font Font => new XFont(F);
        public Interior Interior => new XInterior(F);
        public Borders Borders => new XBorders(F);
        public FormatConditions FormatConditions => new CondList(Sh, this);

        public object Style
        {
            get => Sh.Bk.StyleOf(Sh, B.R1, B.C1);
            set
            {
                var st = value as XStyle ?? (XStyle)Sh.Bk.Styles[value];
                F.Set(st.ApplyTo);
                Sh.Bk.Styled.Add((Sh, Boxes, st.Name));
            }
        }

        public object HorizontalAlignment { get => F.Get(s => (int)XStyle.HAlign(s.Alignment.Horizontal)); set => F.Set(s => s.Alignment.Horizontal = XStyle.HAlign(Convert.ToInt32(value, CultureInfo.InvariantCulture))); }
        public object VerticalAlignment { get => F.Get(s => (int)XStyle.VAlign(s.Alignment.Vertical)); set => F.Set(s => s.Alignment.Vertical = XStyle.VAlign(Convert.ToInt32(value, CultureInfo.InvariantCulture))); }
        public object WrapText { get => F.Get(s => s.Alignment.WrapText); set => F.Set(s => s.Alignment.WrapText = Convert.ToBoolean(value, CultureInfo.InvariantCulture)); }
        public object Orientation { get => F.Get(s => XStyle.RotOut(s.Alignment.TextRotation)); set => F.Set(s => s.Alignment.TextRotation = XStyle.RotIn(Convert.ToInt32(value, CultureInfo.InvariantCulture))); }
        public object IndentLevel { get => F.Get(s => s.Alignment.Indent); set => F.Set(s => s.Alignment.Indent = Convert.ToInt32(value, CultureInfo.InvariantCulture)); }
        public object ShrinkToFit { get => F.Get(s => s.Alignment.ShrinkToFit); set => F.Set(s => s.Alignment.ShrinkToFit = Convert.ToBoolean(value, CultureInfo.InvariantCulture)); }
        /// <summary>
        /// AddIndent always reads False and only False can be set, unlike Excel, which keeps the
        /// flag on the cell.
        /// </summary>
        public object AddIndent { get => false; set { if (Convert.ToBoolean(value, CultureInfo.InvariantCulture)) throw U.Refuse("AddIndent is not kept"); } }
        public int ReadingOrder { get => XStyle.Reading(First.Style.Alignment.ReadingOrder); set => F.Set(s => s.Alignment.ReadingOrder = XStyle.Reading(value)); }
        public object Locked { get => F.Get(s => s.Protection.Locked); set => F.Set(s => s.Protection.Locked = Convert.ToBoolean(value, CultureInfo.InvariantCulture)); }
        public object FormulaHidden { get => F.Get(s => s.Protection.Hidden); set => F.Set(s => s.Protection.Hidden = Convert.ToBoolean(value, CultureInfo.InvariantCulture)); }

        public object MergeCells
        {
            get => Same(Sample(), c => c.IsMerged());
            set
            {
                Sh.CheckFormat();
                foreach (var b in Boxes) if (Convert.ToBoolean(value, CultureInfo.InvariantCulture)) X(b).Merge(); else X(b).Unmerge();
            }
        }

        public void Merge(object Across = null)
        {
            if (!U.Or(Across, false)) { MergeCells = true; return; }
            Sh.CheckFormat();
            foreach (var b in Boxes) for (int r = b.R1; r <= b.R2; r++) W.Range(r, b.C1, r, b.C2).Merge();
        }

        public void UnMerge() => MergeCells = false;

        /// <summary>
        /// Only the first 100,000 rows of each area are read for row height, standard height,
        /// hidden state and outline level, where Excel checks every row.
        /// </summary>
        private IEnumerable<int> RowNums => Boxes.SelectMany(b => Enumerable.Range(b.R1, Math.Min(b.Rows, 100_000)));
        private IEnumerable<int> ColNums => Boxes.SelectMany(b => Enumerable.Range(b.C1, b.Cols));
        private void EachRow(Action<IXLRow> a) { Sh.CheckFormat(); foreach (var b in Boxes) foreach (var r in W.Rows(b.R1, b.R2)) a(r); }
        private void EachCol(Action<IXLColumn> a) { Sh.CheckFormat(); foreach (var b in Boxes) foreach (var c in W.Columns(b.C1, b.C2)) a(c); }

        // Lines ClosedXML doesn't hold read as the sheet's defaults.
        private IEnumerable<object> PerRow(Func<IXLRow, object> f, object dflt, object tail = null) { var held = Sh.HeldRows; int t = Sh.TailRow; return RowNums.Select(r => held.Contains(r) ? f(W.Row(r)) : tail != null && t > 0 && r >= t ? tail : dflt); }
        private IEnumerable<object> PerCol(Func<IXLColumn, object> f, object dflt, object tail = null) { var held = Sh.HeldCols; int t = Sh.TailCol; return ColNums.Select(c => held.Contains(c) ? f(W.Column(c)) : tail != null && t > 0 && c >= t ? tail : dflt); }

        public object RowHeight { get => U.Same(PerRow(r => r.Height, W.RowHeight)); set => EachRow(r => r.Height = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        public object ColumnWidth { get => U.Same(PerCol(c => c.Width, W.ColumnWidth)); set => EachCol(c => c.Width = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        public object UseStandardHeight { get => U.Same(PerRow(r => r.Height == W.RowHeight, true)); set { if (Convert.ToBoolean(value, CultureInfo.InvariantCulture)) EachRow(r => r.ClearHeight()); } }
        public object UseStandardWidth { get => U.Same(PerCol(c => c.Width == W.ColumnWidth, true)); set { if (Convert.ToBoolean(value, CultureInfo.InvariantCulture)) EachCol(c => c.Width = W.ColumnWidth); } }

        // Hidden and OutlineLevel belong to whole rows or whole columns.
        private bool OnColumns => Boxes.All(b => b.WholeCols && !b.WholeRows) || _mode == 2;
        public object Hidden
        {
            get => OnColumns ? U.Same(PerCol(c => c.IsHidden, false, true)) : U.Same(PerRow(r => r.IsHidden, false, true));
            set
            {
                bool h = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
                if (OnColumns) foreach (var b in Boxes) Sh.TailCol = Hide(b.C1, b.C2, U.MaxCol, h, Sh.TailCol, () => Sh.HeldCols, (x, y, v) => { foreach (var c in W.Columns(x, y)) if (v) c.Hide(); else c.Unhide(); });
                else if (Boxes.All(b => b.WholeRows) || _mode == 1) foreach (var b in Boxes) Sh.TailRow = Hide(b.R1, b.R2, U.MaxRow, h, Sh.TailRow, () => Sh.HeldRows, (x, y, v) => { foreach (var r in W.Rows(x, y)) if (v) r.Hide(); else r.Unhide(); });
                else throw U.Refuse("Hidden needs whole rows or columns");
            }
        }

        // Lines a..z shown or hidden; a band to the sheet's end moves the tail and sets only the lines held in it. Returns the new tail.
        private int Hide(int a, int z, int max, bool h, int tail, Func<ICollection<int>> held, Action<int, int, bool> set)
        {
            Sh.CheckFormat();
            if (z < max) { set(a, z, h); return tail; }
            bool before = tail > 0 && tail < a;
            if (!h && before) set(tail, a - 1, true);
            foreach (int i in held().Where(i => i >= a).ToList()) set(i, i, h);
            return !h ? 0 : before ? tail : a;
        }

        // A delete (n < 0) or insert of lines a..z moves the tail with the lines past them; a delete to the sheet's end leaves none.
        private static int Moved(int tail, int a, int z, int n, int max) =>
            tail <= 0 || tail < a ? tail : n < 0 && tail <= z ? (z >= max ? 0 : a) : tail + n > max ? 0 : tail + n;

        public object OutlineLevel
        {
            get => OnColumns ? U.Same(PerCol(c => c.OutlineLevel + 1, 1)) : U.Same(PerRow(r => r.OutlineLevel + 1, 1));
            set
            {
                int n = Convert.ToInt32(value, CultureInfo.InvariantCulture) - 1;
                if (n < 0 || n > 7) throw U.Refuse("outline level 1 to 8");
                if (OnColumns) EachCol(c => c.OutlineLevel = n); else EachRow(r => r.OutlineLevel = n);
            }
        }

        // Geometry in points: column width in characters of a 7-pixel digit plus 5 pixels of padding.
        private double ColPts(int c) => W.Column(c).IsHidden ? 0 : Xmlss.Pts(W.Column(c).Width);
        private double RowPts(int r) => W.Row(r).IsHidden ? 0 : W.Row(r).Height;
        /// <summary>
        /// Spans of more than 20,000 lines are costed at a fixed 48 points per column or 15 per
        /// row, with held sizes and hidden lines ignored except the tail, so Width, Height, Left
        /// and Top can differ from Excel's sums.
        /// </summary>
        private static double Span(int from, int to, Func<int, double> size, double dflt, ICollection<int> held, int tail, double plain) => to - from > 20000 ? Math.Max(0, Math.Min(to, tail > 0 ? tail - 1 : to) - from + 1) * dflt
            : Enumerable.Range(from, Math.Max(0, to - from + 1)).Sum(i => held.Contains(i) ? size(i) : tail > 0 && i >= tail ? 0 : plain);
        public object Width => Span(B.C1, B.C2, ColPts, 48, Sh.HeldCols, Sh.TailCol, Xmlss.Pts(W.ColumnWidth));
        public object Height => Span(B.R1, B.R2, RowPts, 15, Sh.HeldRows, Sh.TailRow, W.RowHeight);
        public object Left => Span(1, B.C1 - 1, ColPts, 48, Sh.HeldCols, Sh.TailCol, Xmlss.Pts(W.ColumnWidth));
        public object Top => Span(1, B.R1 - 1, RowPts, 15, Sh.HeldRows, Sh.TailRow, W.RowHeight);

        public Validation Validation => new XValidation(First.HasDataValidation ? First.GetDataValidation() : null, this);
        public ListObject ListObject => W.Tables.Where(t => t.RangeAddress.Contains(First.Address)).Select(t => (ListObject)new XList(Sh, t)).FirstOrDefault();
        public Comment Comment => First.HasComment ? new XComment(this) : null;

        public object Select()
        {
            Sh.Bk.App.Select(Sh, this, Cell(B.R1, B.C1));
            return true;
        }

        public object Activate()
        {
            var sel = Sh.Selection;
            if (sel != null && sel.Boxes.Any(b => b.Has(B.R1, B.C1)) && Boxes.Sum(b => b.Cells) == 1) Sh.Bk.App.Select(Sh, sel, this);
            else Select();
            return true;
        }

        public object Calculate()
        {
            foreach (var c in Used().Where(c => c.HasFormula)) c.InvalidateFormula();
            Sh.Bk.App.Calculated(Sh);
            return true;
        }

        public object ClearContents() { Write(null, Put); return true; }

        public object ClearComments()
        {
            Sh.CheckEdit(this);
            foreach (var b in Boxes) X(b).Clear(XLClearOptions.Comments);
            return true;
        }

        public object Delete(object Shift = null)
        {
            Sh.CheckStructure();
            foreach (var b in Boxes.OrderByDescending(b => b.R1).ThenByDescending(b => b.C1))
            {
                // Lines past the last one the sheet holds are blank either way: only those up to it are deleted.
                var u = W.RangeUsed(XLCellsUsedOptions.All)?.RangeAddress.LastAddress;
                int lastR = Math.Max(u?.RowNumber ?? 0, Sh.HeldRows.DefaultIfEmpty(0).Max());
                int lastC = Math.Max(u?.ColumnNumber ?? 0, Sh.HeldCols.DefaultIfEmpty(0).Max());
                if (b.WholeRows) { if (b.R1 <= lastR) W.Rows(b.R1, Math.Min(b.R2, lastR)).Delete(); Sh.TailRow = Moved(Sh.TailRow, b.R1, b.R2, -b.Rows, U.MaxRow); }
                else if (b.WholeCols) { if (b.C1 <= lastC) W.Columns(b.C1, Math.Min(b.C2, lastC)).Delete(); Sh.TailCol = Moved(Sh.TailCol, b.C1, b.C2, -b.Cols, U.MaxCol); }
                else X(b).Delete(U.Or(Shift, b.Cols >= b.Rows ? (int)XlDeleteShiftDirection.xlShiftUp : (int)XlDeleteShiftDirection.xlShiftToLeft) == (int)XlDeleteShiftDirection.xlShiftUp
                    ? XLShiftDeletedCells.ShiftCellsUp : XLShiftDeletedCells.ShiftCellsLeft);
            }
            Sh.Changed(this);
            return true;
        }

        public object Insert(object Shift = null, object CopyOrigin = null)
        {
            Sh.CheckStructure();
            // CopyOrigin is ignored in this stub; Excel uses it to choose which neighbour's format
            // the new cells take.
            if (B.WholeRows) { W.Row(B.R1).InsertRowsAbove(B.Rows); Sh.TailRow = Moved(Sh.TailRow, B.R1, B.R2, B.Rows, U.MaxRow); }
            else if (B.WholeCols) { W.Column(B.C1).InsertColumnsBefore(B.Cols); Sh.TailCol = Moved(Sh.TailCol, B.C1, B.C2, B.Cols, U.MaxCol); }
            else if (U.Or(Shift, B.Cols >= B.Rows ? (int)XlInsertShiftDirection.xlShiftDown : (int)XlInsertShiftDirection.xlShiftToRight) == (int)XlInsertShiftDirection.xlShiftDown)
                X(B).InsertRowsAbove(B.Rows);
            else X(B).InsertColumnsBefore(B.Cols);
            Sh.Changed(this);
            return true;
        }

        public object Copy(object Destination = null)
        {
            if (Destination is XRange d) { d.PasteFrom(this, XlPasteType.xlPasteAll); return true; }
            // Without a destination the range is kept on the application object, not put on the
            // system clipboard as Excel does.
            Sh.Bk.App.Clip = this;
            Sh.Bk.App.CutCopyMode = XlCutCopyMode.xlCopy;
            return true;
        }

        public object PasteSpecial(XlPasteType Paste = XlPasteType.xlPasteAll, XlPasteSpecialOperation Operation = XlPasteSpecialOperation.xlPasteSpecialOperationNone, object SkipBlanks = null, object Transpose = null)
        {
            var src = Sh.Bk.App.Clip ?? throw U.Refuse("nothing to paste");
            // Arithmetic paste operations, Transpose and SkipBlanks are refused here, though Excel
            // carries all of them out.
            if (Operation != XlPasteSpecialOperation.xlPasteSpecialOperationNone || U.Or(Transpose, false) || U.Or(SkipBlanks, false)) throw U.Refuse("paste option not supported");
            PasteFrom(src, Paste);
            return true;
        }

        private void PasteFrom(XRange src, XlPasteType what)
        {
            Sh.CheckEdit(this);
            var from = src.W.Range(src.B.R1, src.B.C1, src.B.R2, src.B.C2);
            // Only a full paste or a comments paste is done; other types, such as values, formats
            // or column widths, are refused, where Excel pastes them.
            if (what == XlPasteType.xlPasteAll) from.CopyTo(First);
            else if (what == XlPasteType.xlPasteComments)
            {
                foreach (var c in from.CellsUsed(XLCellsUsedOptions.Comments, c => c.HasComment))
                {
                    var to = W.Cell(B.R1 + c.Address.RowNumber - src.B.R1, B.C1 + c.Address.ColumnNumber - src.B.C1);
                    to.Clear(XLClearOptions.Comments);
                    to.CreateComment().AddText(c.GetComment().Text);
                }
            }
            else throw U.Refuse("paste type not supported");
            Sh.Changed(this);
        }

        /// <summary>
        /// Data tables are always refused in this stub; Excel builds a what-if table from the input
        /// cells.
        /// </summary>
        public object Table(object RowInput = null, object ColumnInput = null) => throw U.Refuse("data tables are not kept");

        public Range SpecialCells(XlCellType Type, object Value = null)
        {
            var scope = Boxes.Sum(b => b.Cells) == 1 ? (XRange)Sh.UsedRange : this;
            int want = U.Or(Value, 23);
            bool Kind(IXLCell c)
            {
                var v = c.Value;
                int k = v.IsNumber || v.IsDateTime || v.IsTimeSpan ? 1 : v.IsText ? 2 : v.IsBoolean ? 4 : v.IsError ? 16 : 0;
                return (k & want) != 0;
            }
            IEnumerable<(int R, int C)> hits;
            switch (Type)
            {
                case XlCellType.xlCellTypeConstants: hits = scope.Used().Where(c => !c.HasFormula && Kind(c)).Select(c => (c.Address.RowNumber, c.Address.ColumnNumber)); break;
                case XlCellType.xlCellTypeFormulas: hits = scope.Used().Where(c => c.HasFormula && Kind(c)).Select(c => (c.Address.RowNumber, c.Address.ColumnNumber)); break;
                case XlCellType.xlCellTypeAllValidation:
                    hits = scope.Boxes.SelectMany(b => W.DataValidations.SelectMany(dv => dv.Ranges).Select(r => r.RangeAddress)
                        .Select(a => new Box(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber).Meet(b))
                        .Where(m => m.HasValue).SelectMany(m => CellsOf(m.Value))); break;
                case XlCellType.xlCellTypeAllFormatConditions:
                    hits = scope.Boxes.SelectMany(b => W.ConditionalFormats.SelectMany(cf => cf.Ranges).Select(r => r.RangeAddress)
                        .Select(a => new Box(a.FirstAddress.RowNumber, a.FirstAddress.ColumnNumber, a.LastAddress.RowNumber, a.LastAddress.ColumnNumber).Meet(b))
                        .Where(m => m.HasValue).SelectMany(m => CellsOf(m.Value))); break;
                case XlCellType.xlCellTypeVisible:
                    // Only rows and columns the sheet holds can be hidden; the rest are not asked one by one.
                    Func<int, bool> hidR = Sh.Hides(false), hidC = Sh.Hides(true);
                    var boxes = scope.Boxes.SelectMany(b => Runs(Enumerable.Range(b.R1, b.Rows).Where(r => !hidR(r)))
                        .SelectMany(rr => Runs(Enumerable.Range(b.C1, b.Cols).Where(c => !hidC(c))).Select(cc => new Box(rr.A, cc.A, rr.Z, cc.Z)))).ToList();
                    return boxes.Count > 0 ? Of(boxes) : throw U.Refuse("No cells were found.");
                // Only constants, formulas, validation, conditional formats and visible cells are
                // found; other kinds Excel supports, such as blanks, comments and the last cell,
                // are refused here.
                default: throw U.Refuse("cell type not supported");
            }
            var found = Pack(hits.Distinct().ToList());
            return found.Count > 0 ? Of(found) : throw U.Refuse("No cells were found.");
        }

        /// <summary>
        /// An area of over a million cells adds no cells here, so SpecialCells can miss large
        /// validated or conditionally formatted areas that Excel would return.
        /// </summary>
        private static IEnumerable<(int R, int C)> CellsOf(Box b) =>
            b.Cells > 1_000_000 ? Enumerable.Empty<(int, int)>() : Enumerable.Range(b.R1, b.Rows).SelectMany(r => Enumerable.Range(b.C1, b.Cols).Select(c => (r, c)));

        private static IEnumerable<(int A, int Z)> Runs(IEnumerable<int> sorted)
        {
            int a = -1, z = -1;
            foreach (var n in sorted)
            {
                if (n == z + 1 && a > 0) { z = n; continue; }
                if (a > 0) yield return (a, z);
                a = z = n;
            }
            if (a > 0) yield return (a, z);
        }

        /// <summary>Cells to areas: runs along each row, then equal runs of adjacent rows joined.</summary>
        internal static List<Box> Pack(List<(int R, int C)> cells)
        {
            var rows = cells.GroupBy(c => c.R).OrderBy(g => g.Key)
                .Select(g => (Row: g.Key, Runs: Runs(g.Select(c => c.C).OrderBy(c => c)).ToList())).ToList();
            var open = new List<Box>(); var done = new List<Box>();
            foreach (var (row, runs) in rows)
            {
                var next = new List<Box>();
                foreach (var (a, z) in runs)
                {
                    int i = open.FindIndex(b => b.C1 == a && b.C2 == z && b.R2 == row - 1);
                    if (i >= 0) { next.Add(new Box(open[i].R1, a, row, z)); open.RemoveAt(i); }
                    else next.Add(new Box(row, a, row, z));
                }
                done.AddRange(open);
                open = next;
            }
            done.AddRange(open);
            return done.OrderBy(b => b.R1).ThenBy(b => b.C1).ToList();
        }
    }

    public sealed class AreaList : Areas
    {
        private readonly List<Range> _areas;
        internal AreaList(List<Range> areas) { _areas = areas; }
        public int Count => _areas.Count;
        [IndexerName("_Default")]
        public Range this[int Index] => get_Item(Index);
        public Range get_Item(int Index) => Index >= 1 && Index <= _areas.Count ? _areas[Index - 1] : throw U.Refuse("no such area");
        public IEnumerator GetEnumerator() => _areas.GetEnumerator();
    }
}
