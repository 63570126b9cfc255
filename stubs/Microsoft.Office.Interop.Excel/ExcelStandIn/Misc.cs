// Stands in for Excel: the smaller objects - tables, comments, hyperlinks, filters, validation, worksheet functions, dialogs.
using System.Collections;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using ClosedXML.Excel.Drawings;
using Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace ExcelStandIn
{
    /// <summary>A read-only collection for the object kinds that are only counted, indexed and enumerated.</summary>
    public sealed class Coll : ListObjects, ListColumns, Comments, Hyperlinks, Shapes, ChartObjects, PivotCaches, ProtectedViewWindows, Connections, SeriesCollection
    {
        private readonly List<object> _items;
        internal Coll(IEnumerable<object> items) { _items = items.ToList(); }
        public int Count => _items.Count;
        public IEnumerator GetEnumerator() => _items.GetEnumerator();
        private object At(object index)
        {
            // A name finds only a table here, so looking up a shape, chart object or connection by
            // name is refused, where Excel finds those items by name too.
            if (index is string s) return _items.FirstOrDefault(x => x is ListObject l && string.Equals(l.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("no item " + s);
            int i = Convert.ToInt32(index, CultureInfo.InvariantCulture);
            return i >= 1 && i <= _items.Count ? _items[i - 1] : throw U.Refuse("index out of range");
        }
        [IndexerName("_Default")]
        public ListObject this[object Index] => (ListObject)At(Index);
        public PivotCache Item(object Index) => (PivotCache)At(Index);
        Series SeriesCollection.Item(object Index) => (Series)At(Index);
    }

    public sealed class XList : ListObject
    {
        private readonly Sheet _sh;
        private readonly IXLTable _t;
        internal XList(Sheet sh, IXLTable t) { _sh = sh; _t = t; }
        private XRange Of(IXLRangeBase r) => r == null ? null : new XRange(_sh, Cond.BoxOf(r.AsRange()));
        public string Name { get => _t.Name; set { _t.Name = value; _sh.Bk.Saved = false; } }
        public Range Range => Of(_t.AsRange());
        public Range HeaderRowRange => _t.ShowHeaderRow ? Of(_t.HeadersRow()) : null;
        public Range DataBodyRange => _t.DataRange == null || _t.DataRange.RowCount() == 0 ? null : Of(_t.DataRange);
        public Range TotalsRowRange => _t.ShowTotalsRow ? Of(_t.TotalsRow()) : null;
        public AutoFilter AutoFilter => _t.ShowAutoFilter ? new XAutoFilter(_sh, _t.AutoFilter) : null;
        public ListColumns ListColumns => new Coll(_t.Fields.Select(f => (object)new XListColumn(f.Name, Of(_t.DataRange?.Column(f.Index + 1)))));
    }

    public sealed class XListColumn : ListColumn
    {
        internal XListColumn(string name, Range range) { Name = name; Range = range; }
        public string Name { get; }
        public Range Range { get; }
    }

    public sealed class XAutoFilter : AutoFilter
    {
        private readonly Sheet _sh;
        private readonly IXLAutoFilter _f;
        internal XAutoFilter(Sheet sh, IXLAutoFilter f) { _sh = sh; _f = f; }
        public Range Range => new XRange(_sh, Cond.BoxOf(_f.Range));
        public bool FilterMode => _f.HiddenRows.Any();
    }

    public sealed class XComment : Comment
    {
        private readonly XRange _cell;
        internal XComment(XRange cell) { _cell = cell; }
        private IXLComment C => _cell.Sh.W.Cell(_cell.Row, _cell.Column).GetComment();
        public object Parent => _cell;
        /// <summary>
        /// Each call gives a new frame with fixed defaults that belongs to no note, so setting its
        /// size or place changes nothing; in Excel the note's shape keeps such changes.
        /// </summary>
        public Shape Shape => new XShape(null, null);
        public bool Visible { get => C.Visible; set => C.Visible = value; }
    }

    /// <summary>A drawn object's frame: a note's frame is plain numbers; a picture is placed on its cells.</summary>
    public sealed class XShape : Shape
    {
        private readonly Sheet _sh;
        private readonly IXLPicture _p;
        internal XShape(Sheet sh, IXLPicture p) { _sh = sh; _p = p; }
        public int Type => _p == null ? 4 : 13; // msoComment, msoPicture
        public Range TopLeftCell => At(_p?.TopLeftCell);
        public Range BottomRightCell => At(_p?.BottomRightCell);
        private Range At(IXLCell c) => c == null ? throw U.Refuse("the shape is not placed on cells") : new XRange(_sh, new Box(c.Address.RowNumber, c.Address.ColumnNumber, c.Address.RowNumber, c.Address.ColumnNumber));
        public float Top { get; set; }
        public float Left { get; set; }
        public float Width { get; set; } = 96;
        public float Height { get; set; } = 55;
        public XlPlacement Placement { get; set; } = XlPlacement.xlMoveAndSize;
    }

    public sealed class XHyperlink : Hyperlink
    {
        private readonly Sheet _sh;
        private readonly XLHyperlink _h;
        internal XHyperlink(Sheet sh, XLHyperlink h) { _sh = sh; _h = h; }
        public Range Range => _h.Cell is IXLCell c ? new XRange(_sh, new Box(c.Address.RowNumber, c.Address.ColumnNumber, c.Address.RowNumber, c.Address.ColumnNumber)) : throw U.Refuse("the link is on no cell");
        public string SubAddress { get => _h.InternalAddress ?? ""; set => _h.InternalAddress = value; }
    }

    /// <summary>A cell's data validation; like Excel, reading a cell that has none is refused.</summary>
    public sealed class XValidation : Validation
    {
        private readonly IXLDataValidation _v;
        private readonly XRange _r;
        internal XValidation(IXLDataValidation v, XRange r) { _v = v; _r = r; }
        private IXLDataValidation V => _v ?? throw U.Refuse("no validation");
        public int Type => V.AllowedValues switch
        {
            XLAllowedValues.WholeNumber => 1, XLAllowedValues.Decimal => 2, XLAllowedValues.List => 3, XLAllowedValues.Date => 4,
            XLAllowedValues.Time => 5, XLAllowedValues.TextLength => 6, XLAllowedValues.Custom => 7, _ => 0,
        };
        public int AlertStyle => V.ErrorStyle == XLErrorStyle.Warning ? 2 : V.ErrorStyle == XLErrorStyle.Information ? 3 : 1;
        public int Operator => V.Operator switch
        {
            XLOperator.Between => 1, XLOperator.NotBetween => 2, XLOperator.EqualTo => 3, XLOperator.NotEqualTo => 4, XLOperator.GreaterThan => 5,
            XLOperator.LessThan => 6, XLOperator.EqualOrGreaterThan => 7, _ => 8,
        };
        private static string Shown(string f) => string.IsNullOrEmpty(f) ? "" : f.Length > 1 && f[0] == '"' && f[f.Length - 1] == '"' ? f.Substring(1, f.Length - 2)
            : double.TryParse(f, NumberStyles.Float, CultureInfo.InvariantCulture, out _) ? f : "=" + f;
        private static string Stored(object f, bool list)
        {
            var s = U.Omitted(f) ? "" : Convert.ToString(f, CultureInfo.InvariantCulture);
            return s.StartsWith("=", StringComparison.Ordinal) ? s.Substring(1) : list && s.Length > 0 ? "\"" + s + "\"" : s;
        }
        public string Formula1 => Shown(V.MinValue);
        public string Formula2 => Shown(V.MaxValue);
        public void Delete()
        {
            _r.Sh.CheckFormat();
            foreach (var b in _r.Boxes) _r.Sh.W.Range(b.R1, b.C1, b.R2, b.C2).Clear(XLClearOptions.DataValidation);
        }

        /// <summary>Sets the rule of every cell of the range; its messages, blanks and dropdown stay as they were.</summary>
        public void Modify(object Type = null, object AlertStyle = null, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            var was = V;
            _r.Sh.CheckFormat();
            var kinds = new[] { XLAllowedValues.AnyValue, XLAllowedValues.WholeNumber, XLAllowedValues.Decimal, XLAllowedValues.List, XLAllowedValues.Date, XLAllowedValues.Time, XLAllowedValues.TextLength, XLAllowedValues.Custom };
            var ops = new[] { XLOperator.Between, XLOperator.NotBetween, XLOperator.EqualTo, XLOperator.NotEqualTo, XLOperator.GreaterThan, XLOperator.LessThan, XLOperator.EqualOrGreaterThan, XLOperator.EqualOrLessThan };
            int type = U.Or(Type, this.Type), alert = U.Or(AlertStyle, 1), op = U.Or(Operator, 1);
            if (type < 0 || type >= kinds.Length || alert < 1 || alert > 3 || op < 1 || op > 8) throw U.Refuse("Modify method of Validation class failed");
            foreach (var b in _r.Boxes)
            {
                var dv = _r.Sh.W.Range(b.R1, b.C1, b.R2, b.C2).CreateDataValidation();
                dv.IgnoreBlanks = was.IgnoreBlanks; dv.InCellDropdown = was.InCellDropdown;
                dv.ShowInputMessage = was.ShowInputMessage; dv.InputTitle = was.InputTitle; dv.InputMessage = was.InputMessage;
                dv.ShowErrorMessage = was.ShowErrorMessage; dv.ErrorTitle = was.ErrorTitle; dv.ErrorMessage = was.ErrorMessage;
                dv.AllowedValues = kinds[type];
                dv.ErrorStyle = alert == 2 ? XLErrorStyle.Warning : alert == 3 ? XLErrorStyle.Information : XLErrorStyle.Stop;
                dv.Operator = ops[op - 1];
                dv.MinValue = Stored(Formula1, type == 3);
                dv.MaxValue = op <= 2 && type != 3 && type != 7 ? Stored(Formula2, false) : "";
            }
            _r.Sh.Bk.Saved = false;
        }
    }

    public sealed class XFunctions : WorksheetFunction
    {
        public double CountA(object Arg1, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null)
        {
            var args = new[] { Arg1, Arg2, Arg3, Arg4, Arg5, Arg6, Arg7, Arg8, Arg9, Arg10, Arg11, Arg12, Arg13, Arg14, Arg15, Arg16, Arg17, Arg18, Arg19, Arg20, Arg21, Arg22, Arg23, Arg24, Arg25, Arg26, Arg27, Arg28, Arg29, Arg30 };
            return args.Sum(a => a is XRange r ? r.Used().Count(c => !c.Value.IsBlank) : a is Array arr ? arr.Cast<object>().Count(x => x != null) : U.Omitted(a) ? 0 : 1);
        }

        public string Text(object Arg1, string Arg2)
        {
            var v = Arg1 is XRange r ? r.Value2 : Arg1;
            if (v is string s) return s;
            var fmt = new ExcelNumberFormat.NumberFormat(Arg2);
            if (!fmt.IsValid) throw U.Refuse("Unable to get the Text property of the WorksheetFunction class");
            return fmt.Format(v is bool || v == null ? v : Convert.ToDouble(v, CultureInfo.InvariantCulture), CultureInfo.CurrentCulture);
        }
    }

    /// <summary>Built-in dialogs: no user answers them, so Show returns False (cancelled).</summary>
    public sealed class XDialogs : Dialogs, Dialog
    {
        /// <summary>
        /// Any built-in dialog index gives this same object, where Excel returns the dialog asked
        /// for.
        /// </summary>
        [IndexerName("_Default")]
        public Dialog this[XlBuiltInDialog Index] => this;
        public IEnumerator GetEnumerator() => Enumerable.Empty<object>().GetEnumerator();
        public bool Show(object Arg1 = null, object Arg2 = null, object Arg3 = null, object Arg4 = null, object Arg5 = null, object Arg6 = null, object Arg7 = null, object Arg8 = null, object Arg9 = null, object Arg10 = null,
            object Arg11 = null, object Arg12 = null, object Arg13 = null, object Arg14 = null, object Arg15 = null, object Arg16 = null, object Arg17 = null, object Arg18 = null, object Arg19 = null, object Arg20 = null,
            object Arg21 = null, object Arg22 = null, object Arg23 = null, object Arg24 = null, object Arg25 = null, object Arg26 = null, object Arg27 = null, object Arg28 = null, object Arg29 = null, object Arg30 = null) => false;
    }
}
