// Stands in for Excel: cell formats (Font, Interior, Borders, named Styles, conditional formats) over ClosedXML styles.
using System.Collections;
using System.Runtime.CompilerServices;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;
using Font = Microsoft.Office.Interop.Excel.Font;
using Range = Microsoft.Office.Interop.Excel.Range;
using Style = Microsoft.Office.Interop.Excel.Style;

namespace ExcelStandIn
{
    /// <summary>Where a format object reads (every styled cell) and writes (the whole target).</summary>
    internal sealed class Fmt
    {
        internal readonly Func<IEnumerable<IXLStyle>> Read;
        internal readonly Action<Action<IXLStyle>> Write;
        private readonly Func<XlBordersIndex, Fmt> _edge;
        internal Fmt(Func<IEnumerable<IXLStyle>> read, Action<Action<IXLStyle>> write, Func<XlBordersIndex, Fmt> edge)
        {
            Read = read; Write = write; _edge = edge;
        }
        internal static Fmt Of(IXLStyle s) => new Fmt(() => new[] { s }, a => a(s), null);
        internal object Get(Func<IXLStyle, object> f) => U.Same(Read().Select(f));
        internal void Set(Action<IXLStyle> a) => Write(a);
        internal Fmt Edge(XlBordersIndex i) => _edge?.Invoke(i) ?? this;
    }

    internal static class Colors
    {
        internal static int Bgr(XLColor c, int none)
        {
            // Automatic (index 64) reads as the default colour, as Excel gives: black for a font.
            if (c == null || !c.HasValue || c.ColorType == XLColorType.Indexed && c.Indexed == 64) return none;
            try { var d = c.Color; return d.R | d.G << 8 | d.B << 16; } catch { return none; }
        }

        internal static XLColor FromBgr(object v)
        {
            int n = Convert.ToInt32(v, CultureInfo.InvariantCulture);
            return XLColor.FromArgb(n & 0xFF, n >> 8 & 0xFF, n >> 16 & 0xFF);
        }

        // Excel's theme numbers run dark 1, light 1, dark 2, light 2, accents, hyperlinks.
        private static readonly XLThemeColor[] Themes =
        {
            XLThemeColor.Text1, XLThemeColor.Background1, XLThemeColor.Text2, XLThemeColor.Background2, XLThemeColor.Accent1, XLThemeColor.Accent2,
            XLThemeColor.Accent3, XLThemeColor.Accent4, XLThemeColor.Accent5, XLThemeColor.Accent6, XLThemeColor.Hyperlink, XLThemeColor.FollowedHyperlink,
        };
        internal static object Theme(XLColor c) => c != null && c.HasValue && c.ColorType == XLColorType.Theme ? Array.IndexOf(Themes, c.ThemeColor) + 1 : (object)null;
        internal static XLColor FromTheme(object v, double tint = 0) => XLColor.FromTheme(Themes[Convert.ToInt32(v, CultureInfo.InvariantCulture) - 1], tint);
        internal static object Tint(XLColor c) => c != null && c.HasValue && c.ColorType == XLColorType.Theme ? c.ThemeTint : 0.0;
        /// <summary>
        /// A non-zero tint on a colour that is not a theme colour is refused here. Excel's
        /// TintAndShade also lightens or darkens an RGB or indexed colour. A tint of zero leaves
        /// the colour as it is.
        /// </summary>
        internal static XLColor Retint(XLColor c, object v) => c != null && c.HasValue && c.ColorType == XLColorType.Theme
            ? XLColor.FromTheme(c.ThemeColor, Convert.ToDouble(v, CultureInfo.InvariantCulture)) : Math.Abs(Convert.ToDouble(v, CultureInfo.InvariantCulture)) < 1e-9 ? c : throw U.Refuse("tint needs a theme colour");
        internal static object Index(XLColor c, int auto) => c != null && c.HasValue && c.ColorType == XLColorType.Indexed ? (c.Indexed == 64 ? auto : c.Indexed)
            : c != null && c.HasValue && c.ColorType == XLColorType.Color ? Enumerable.Range(1, 56).OrderBy(i => Near(XLColor.FromIndex(i).Color, c.Color)).First() : auto;
        // An RGB colour reads back as the nearest palette entry, as Excel's ColorIndex does.
        private static int Near(System.Drawing.Color a, System.Drawing.Color b) => (a.R - b.R) * (a.R - b.R) + (a.G - b.G) * (a.G - b.G) + (a.B - b.B) * (a.B - b.B);
        internal static XLColor FromIndex(object v) => XLColor.FromIndex(Convert.ToInt32(v, CultureInfo.InvariantCulture));
    }

    /// <summary>Font of a range, a style, a conditional format, or some characters of a cell.</summary>
    public sealed class XFont : Font
    {
        private readonly Func<IEnumerable<IXLFontBase>> _read;
        private readonly Action<Action<IXLFontBase>> _write;
        internal XFont(Fmt f) : this(() => f.Read().Select(s => (IXLFontBase)s.Font), a => f.Write(s => a(s.Font))) { }
        internal XFont(Func<IEnumerable<IXLFontBase>> read, Action<Action<IXLFontBase>> write) { _read = read; _write = write; }
        private object Get(Func<IXLFontBase, object> f) => U.Same(_read().Select(f));
        private static bool B(object v) => Convert.ToBoolean(v, CultureInfo.InvariantCulture);

        public object Name { get => Get(f => f.FontName); set => _write(f => f.FontName = Convert.ToString(value, CultureInfo.InvariantCulture)); }
        public object Size { get => Get(f => f.FontSize); set => _write(f => f.FontSize = Convert.ToDouble(value, CultureInfo.InvariantCulture)); }
        public object Bold { get => Get(f => f.Bold); set => _write(f => f.Bold = B(value)); }
        public object Italic { get => Get(f => f.Italic); set => _write(f => f.Italic = B(value)); }
        public object Strikethrough { get => Get(f => f.Strikethrough); set => _write(f => f.Strikethrough = B(value)); }
        public object Superscript { get => Get(f => f.VerticalAlignment == XLFontVerticalTextAlignmentValues.Superscript); set => _write(f => f.VerticalAlignment = B(value) ? XLFontVerticalTextAlignmentValues.Superscript : XLFontVerticalTextAlignmentValues.Baseline); }
        public object Subscript { get => Get(f => f.VerticalAlignment == XLFontVerticalTextAlignmentValues.Subscript); set => _write(f => f.VerticalAlignment = B(value) ? XLFontVerticalTextAlignmentValues.Subscript : XLFontVerticalTextAlignmentValues.Baseline); }

        private static readonly (XLFontUnderlineValues X, XlUnderlineStyle E)[] Lines =
        {
            (XLFontUnderlineValues.None, XlUnderlineStyle.xlUnderlineStyleNone), (XLFontUnderlineValues.Single, XlUnderlineStyle.xlUnderlineStyleSingle),
            (XLFontUnderlineValues.Double, XlUnderlineStyle.xlUnderlineStyleDouble), (XLFontUnderlineValues.SingleAccounting, XlUnderlineStyle.xlUnderlineStyleSingleAccounting),
            (XLFontUnderlineValues.DoubleAccounting, XlUnderlineStyle.xlUnderlineStyleDoubleAccounting),
        };
        public object Underline
        {
            get => Get(f => (int)Lines.First(l => l.X == f.Underline).E);
            set => _write(f => f.Underline = value is bool b ? (b ? XLFontUnderlineValues.Single : XLFontUnderlineValues.None)
                : Lines.First(l => (int)l.E == Convert.ToInt32(value, CultureInfo.InvariantCulture)).X);
        }

        public object Color { get => Get(f => Colors.Bgr(f.FontColor, 0)); set => _write(f => f.FontColor = Colors.FromBgr(value)); }
        public object ColorIndex { get => Get(f => Colors.Index(f.FontColor, (int)XlColorIndex.xlColorIndexAutomatic)); set => _write(f => f.FontColor = Convert.ToInt32(value, CultureInfo.InvariantCulture) == (int)XlColorIndex.xlColorIndexAutomatic ? XLColor.FromIndex(64) : Colors.FromIndex(value)); }
        // A colour that isn't a theme colour raises an error in Excel; a mix of colours reads as null.
        public object ThemeColor { get => Get(f => Colors.Theme(f.FontColor)) ?? (_read().Any(f => Colors.Theme(f.FontColor) != null) ? null : throw U.Refuse("not a theme colour")); set => _write(f => f.FontColor = Colors.FromTheme(value)); }
        public object TintAndShade { get => Get(f => Colors.Tint(f.FontColor)); set => _write(f => f.FontColor = Colors.Retint(f.FontColor, value)); }
    }

    public sealed class XInterior : Interior
    {
        private readonly Fmt _f;
        internal XInterior(Fmt f) { _f = f; }

        private static readonly (XLFillPatternValues X, XlPattern E)[] Patterns =
        {
            (XLFillPatternValues.None, XlPattern.xlPatternNone), (XLFillPatternValues.Solid, XlPattern.xlPatternSolid),
            (XLFillPatternValues.DarkGray, XlPattern.xlPatternGray75), (XLFillPatternValues.MediumGray, XlPattern.xlPatternGray50),
            (XLFillPatternValues.LightGray, XlPattern.xlPatternGray25), (XLFillPatternValues.Gray125, XlPattern.xlPatternGray16),
            (XLFillPatternValues.Gray0625, XlPattern.xlPatternGray8), (XLFillPatternValues.DarkHorizontal, XlPattern.xlPatternHorizontal),
            (XLFillPatternValues.DarkVertical, XlPattern.xlPatternVertical), (XLFillPatternValues.DarkDown, XlPattern.xlPatternDown),
            (XLFillPatternValues.DarkUp, XlPattern.xlPatternUp), (XLFillPatternValues.LightHorizontal, XlPattern.xlPatternLightHorizontal),
            (XLFillPatternValues.LightVertical, XlPattern.xlPatternLightVertical), (XLFillPatternValues.LightDown, XlPattern.xlPatternLightDown),
            (XLFillPatternValues.LightUp, XlPattern.xlPatternLightUp), (XLFillPatternValues.LightGrid, XlPattern.xlPatternGrid),
            (XLFillPatternValues.LightTrellis, XlPattern.xlPatternCrissCross),
        };

        private static bool None(IXLStyle s) => s.Fill.PatternType == XLFillPatternValues.None;
        private static void Solid(IXLStyle s) { if (None(s)) s.Fill.PatternType = XLFillPatternValues.Solid; }

        public object Pattern
        {
            // A ClosedXML fill pattern with no row in the table reads as 0 here. Excel's Pattern
            // always gives one of its XlPattern constants, and none of them is 0.
            get => _f.Get(s => (int)Patterns.FirstOrDefault(p => p.X == s.Fill.PatternType).E);
            set
            {
                int n = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                // Any XlPattern constant missing from the table is refused here. That includes
                // xlPatternAutomatic, xlPatternChecker, xlPatternSemiGray75 and the gradient
                // patterns, all of which Excel accepts.
                var p = Patterns.Where(x => (int)x.E == n).Select(x => (XLFillPatternValues?)x.X).FirstOrDefault() ?? throw U.Refuse("pattern not kept");
                _f.Set(s => s.Fill.PatternType = p);
            }
        }

        public object Color { get => _f.Get(s => None(s) ? 16777215 : Colors.Bgr(s.Fill.BackgroundColor, 16777215)); set => _f.Set(s => { Solid(s); s.Fill.BackgroundColor = Colors.FromBgr(value); }); }
        public object ColorIndex
        {
            get => _f.Get(s => None(s) ? (int)XlColorIndex.xlColorIndexNone : Colors.Index(s.Fill.BackgroundColor, (int)XlColorIndex.xlColorIndexAutomatic));
            set => _f.Set(s =>
            {
                int n = Convert.ToInt32(value, CultureInfo.InvariantCulture);
                if (n == (int)XlColorIndex.xlColorIndexNone) s.Fill.PatternType = XLFillPatternValues.None;
                else { Solid(s); s.Fill.BackgroundColor = Colors.FromIndex(n); }
            });
        }
        public object ThemeColor { get => _f.Get(s => None(s) ? null : Colors.Theme(s.Fill.BackgroundColor)); set => _f.Set(s => { Solid(s); s.Fill.BackgroundColor = Colors.FromTheme(value); }); }
        public object TintAndShade { get => _f.Get(s => Colors.Tint(s.Fill.BackgroundColor)); set => _f.Set(s => s.Fill.BackgroundColor = Colors.Retint(s.Fill.BackgroundColor, value)); }
        public object PatternColor { get => _f.Get(s => Colors.Bgr(s.Fill.PatternColor, 0)); set => _f.Set(s => s.Fill.PatternColor = Colors.FromBgr(value)); }
        public object PatternColorIndex { get => _f.Get(s => Colors.Index(s.Fill.PatternColor, (int)XlColorIndex.xlColorIndexAutomatic)); set => _f.Set(s => s.Fill.PatternColor = Colors.FromIndex(value)); }
        public object PatternThemeColor { get => _f.Get(s => Colors.Theme(s.Fill.PatternColor)); set => _f.Set(s => s.Fill.PatternColor = Colors.FromTheme(value)); }
        public object PatternTintAndShade { get => _f.Get(s => Colors.Tint(s.Fill.PatternColor)); set => _f.Set(s => s.Fill.PatternColor = Colors.Retint(s.Fill.PatternColor, value)); }
    }

    public sealed class XBorders : Borders
    {
        private readonly Fmt _f;
        internal XBorders(Fmt f) { _f = f; }
        private static readonly XlBordersIndex[] Around =
            { XlBordersIndex.xlEdgeLeft, XlBordersIndex.xlEdgeTop, XlBordersIndex.xlEdgeBottom, XlBordersIndex.xlEdgeRight, XlBordersIndex.xlInsideVertical, XlBordersIndex.xlInsideHorizontal };

        [IndexerName("_Default")]
        public Border this[XlBordersIndex Index] => new XBorder(_f.Edge(Index), Index);
        public object LineStyle
        {
            get => U.Same(Around.Take(4).Select(i => this[i].LineStyle));
            set { foreach (var i in Around) this[i].LineStyle = value; }
        }
        public IEnumerator GetEnumerator() => Around.Take(4).Select(i => this[i]).GetEnumerator();
    }

    public sealed class XBorder : Border
    {
        private readonly Fmt _f;
        private readonly XlBordersIndex _i;
        internal XBorder(Fmt f, XlBordersIndex i) { _f = f; _i = i; }

        private XLBorderStyleValues Style(IXLStyle s) => _i switch
        {
            XlBordersIndex.xlEdgeLeft => s.Border.LeftBorder, XlBordersIndex.xlEdgeTop => s.Border.TopBorder,
            XlBordersIndex.xlEdgeRight or XlBordersIndex.xlInsideVertical => s.Border.RightBorder,
            XlBordersIndex.xlEdgeBottom or XlBordersIndex.xlInsideHorizontal => s.Border.BottomBorder,
            XlBordersIndex.xlDiagonalUp => s.Border.DiagonalUp ? s.Border.DiagonalBorder : XLBorderStyleValues.None,
            _ => s.Border.DiagonalDown ? s.Border.DiagonalBorder : XLBorderStyleValues.None,
        };
        private XLColor ColorOf(IXLStyle s) => _i switch
        {
            XlBordersIndex.xlEdgeLeft => s.Border.LeftBorderColor, XlBordersIndex.xlEdgeTop => s.Border.TopBorderColor,
            XlBordersIndex.xlEdgeRight or XlBordersIndex.xlInsideVertical => s.Border.RightBorderColor,
            XlBordersIndex.xlEdgeBottom or XlBordersIndex.xlInsideHorizontal => s.Border.BottomBorderColor,
            _ => s.Border.DiagonalBorderColor,
        };
        private void Put(IXLStyle s, XLBorderStyleValues v)
        {
            switch (_i)
            {
                case XlBordersIndex.xlEdgeLeft: s.Border.LeftBorder = v; break;
                case XlBordersIndex.xlEdgeTop: s.Border.TopBorder = v; break;
                case XlBordersIndex.xlEdgeRight: case XlBordersIndex.xlInsideVertical: s.Border.RightBorder = v; break;
                case XlBordersIndex.xlEdgeBottom: case XlBordersIndex.xlInsideHorizontal: s.Border.BottomBorder = v; break;
                default:
                    if (_i == XlBordersIndex.xlDiagonalUp) s.Border.DiagonalUp = v != XLBorderStyleValues.None; else s.Border.DiagonalDown = v != XLBorderStyleValues.None;
                    if (v != XLBorderStyleValues.None) s.Border.DiagonalBorder = v;
                    break;
            }
        }
        private void PutColor(IXLStyle s, XLColor c)
        {
            switch (_i)
            {
                case XlBordersIndex.xlEdgeLeft: s.Border.LeftBorderColor = c; break;
                case XlBordersIndex.xlEdgeTop: s.Border.TopBorderColor = c; break;
                case XlBordersIndex.xlEdgeRight: case XlBordersIndex.xlInsideVertical: s.Border.RightBorderColor = c; break;
                case XlBordersIndex.xlEdgeBottom: case XlBordersIndex.xlInsideHorizontal: s.Border.BottomBorderColor = c; break;
                default: s.Border.DiagonalBorderColor = c; break;
            }
        }

        // ClosedXML keeps one style per edge; Excel splits it into a line style and a weight.
        internal static readonly (XLBorderStyleValues X, XlLineStyle Line, XlBorderWeight Weight)[] Kinds =
        {
            (XLBorderStyleValues.None, XlLineStyle.xlLineStyleNone, XlBorderWeight.xlThin),
            (XLBorderStyleValues.Thin, XlLineStyle.xlContinuous, XlBorderWeight.xlThin),
            (XLBorderStyleValues.Medium, XlLineStyle.xlContinuous, XlBorderWeight.xlMedium),
            (XLBorderStyleValues.Thick, XlLineStyle.xlContinuous, XlBorderWeight.xlThick),
            (XLBorderStyleValues.Hair, XlLineStyle.xlContinuous, XlBorderWeight.xlHairline),
            (XLBorderStyleValues.Dashed, XlLineStyle.xlDash, XlBorderWeight.xlThin),
            (XLBorderStyleValues.MediumDashed, XlLineStyle.xlDash, XlBorderWeight.xlMedium),
            (XLBorderStyleValues.Dotted, XlLineStyle.xlDot, XlBorderWeight.xlThin),
            (XLBorderStyleValues.Double, XlLineStyle.xlDouble, XlBorderWeight.xlThick),
            (XLBorderStyleValues.DashDot, XlLineStyle.xlDashDot, XlBorderWeight.xlThin),
            (XLBorderStyleValues.MediumDashDot, XlLineStyle.xlDashDot, XlBorderWeight.xlMedium),
            (XLBorderStyleValues.DashDotDot, XlLineStyle.xlDashDotDot, XlBorderWeight.xlThin),
            (XLBorderStyleValues.MediumDashDotDot, XlLineStyle.xlDashDotDot, XlBorderWeight.xlMedium),
            (XLBorderStyleValues.SlantDashDot, XlLineStyle.xlSlantDashDot, XlBorderWeight.xlMedium),
        };
        private static XLBorderStyleValues Kind(XlLineStyle line, XlBorderWeight weight) =>
            Kinds.Where(k => k.Line == line).OrderBy(k => k.Weight == weight ? 0 : 1).Select(k => (XLBorderStyleValues?)k.X).FirstOrDefault() ?? throw U.Refuse("line style not kept");

        public object LineStyle
        {
            get => _f.Get(s => (int)Kinds.First(k => k.X == Style(s)).Line);
            set => _f.Set(s => Put(s, Kind((XlLineStyle)Convert.ToInt32(value, CultureInfo.InvariantCulture), Kinds.First(k => k.X == Style(s)).Weight)));
        }
        public object Weight
        {
            get => _f.Get(s => (int)Kinds.First(k => k.X == Style(s)).Weight);
            set => _f.Set(s =>
            {
                var line = Kinds.First(k => k.X == Style(s)).Line;
                Put(s, Kind(line == XlLineStyle.xlLineStyleNone ? XlLineStyle.xlContinuous : line, (XlBorderWeight)Convert.ToInt32(value, CultureInfo.InvariantCulture)));
            });
        }
        public object Color { get => _f.Get(s => Colors.Bgr(ColorOf(s), 0)); set => _f.Set(s => PutColor(s, Colors.FromBgr(value))); }
        public object ColorIndex { get => _f.Get(s => Colors.Index(ColorOf(s), (int)XlColorIndex.xlColorIndexAutomatic)); set => _f.Set(s => PutColor(s, Colors.FromIndex(value))); }
    }

    /// <summary>A named cell style; its format lives on a cell of the application's scratch sheet.</summary>
    public sealed class XStyle : Style
    {
        private readonly IXLStyle _s;
        internal XStyle(string name, IXLStyle s) { Name = name; _s = s; }
        private Fmt F => Fmt.Of(_s);
        internal IXLStyle S => _s;

        public string Name { get; }
        public bool IncludeNumber { get; set; } = true;
        public bool IncludeFont { get; set; } = true;
        public bool IncludeAlignment { get; set; } = true;
        public bool IncludeBorder { get; set; } = true;
        public bool IncludePatterns { get; set; } = true;
        public bool IncludeProtection { get; set; } = true;
        public Interior Interior => new XInterior(F);
        public Font Font => new XFont(F);
        public Borders Borders => new XBorders(F);
        public string NumberFormat { get => NumFmt(_s); set => _s.NumberFormat.Format = value; }
        /// <summary>
        /// Here the local format is the same string as NumberFormat in both directions. Excel reads
        /// and writes NumberFormatLocal in the user's language, with local separators and codes.
        /// </summary>
        public string NumberFormatLocal { get => NumberFormat; set => NumberFormat = value; }
        public XlHAlign HorizontalAlignment { get => HAlign(_s.Alignment.Horizontal); set => _s.Alignment.Horizontal = HAlign((int)value); }
        public XlVAlign VerticalAlignment { get => VAlign(_s.Alignment.Vertical); set => _s.Alignment.Vertical = VAlign((int)value); }
        public bool WrapText { get => _s.Alignment.WrapText; set => _s.Alignment.WrapText = value; }
        public XlOrientation Orientation { get => (XlOrientation)RotOut(_s.Alignment.TextRotation); set => _s.Alignment.TextRotation = RotIn((int)value); }
        public int IndentLevel { get => _s.Alignment.Indent; set => _s.Alignment.Indent = value; }
        public bool ShrinkToFit { get => _s.Alignment.ShrinkToFit; set => _s.Alignment.ShrinkToFit = value; }
        /// <summary>
        /// This always reads false, and setting true is refused. In Excel, AddIndent is an ordinary
        /// read/write flag on a style.
        /// </summary>
        public bool AddIndent { get => false; set { if (value) throw U.Refuse("AddIndent is not kept"); } }
        public bool Locked { get => _s.Protection.Locked; set => _s.Protection.Locked = value; }
        public bool FormulaHidden { get => _s.Protection.Hidden; set => _s.Protection.Hidden = value; }

        /// <summary>Copies the included parts of this style onto a target style.</summary>
        internal void ApplyTo(IXLStyle t)
        {
            if (IncludeNumber) t.NumberFormat = _s.NumberFormat;
            if (IncludeFont) t.Font = _s.Font;
            if (IncludeAlignment) t.Alignment = _s.Alignment;
            if (IncludeBorder) t.Border = _s.Border;
            if (IncludePatterns) t.Fill = _s.Fill;
            if (IncludeProtection) t.Protection = _s.Protection;
        }

        private static readonly Dictionary<int, string> BuiltIn = new Dictionary<int, string>
        {
            [0] = "General", [1] = "0", [2] = "0.00", [3] = "#,##0", [4] = "#,##0.00", [9] = "0%", [10] = "0.00%", [11] = "0.00E+00",
            [12] = "# ?/?", [13] = "# ??/??", [14] = "m/d/yyyy", [15] = "d-mmm-yy", [16] = "d-mmm", [17] = "mmm-yy", [18] = "h:mm AM/PM",
            [19] = "h:mm:ss AM/PM", [20] = "h:mm", [21] = "h:mm:ss", [22] = "m/d/yyyy h:mm", [45] = "mm:ss", [46] = "[h]:mm:ss", [47] = "mm:ss.0",
            [48] = "##0.0E+0", [49] = "@",
        };
        internal static string NumFmt(IXLStyle s) =>
            !string.IsNullOrEmpty(s.NumberFormat.Format) ? s.NumberFormat.Format : BuiltIn.TryGetValue(s.NumberFormat.NumberFormatId, out var f) ? f : "General";

        private static readonly (XLAlignmentHorizontalValues X, XlHAlign E)[] HAligns =
        {
            (XLAlignmentHorizontalValues.General, XlHAlign.xlHAlignGeneral), (XLAlignmentHorizontalValues.Left, XlHAlign.xlHAlignLeft),
            (XLAlignmentHorizontalValues.Center, XlHAlign.xlHAlignCenter), (XLAlignmentHorizontalValues.Right, XlHAlign.xlHAlignRight),
            (XLAlignmentHorizontalValues.Fill, XlHAlign.xlHAlignFill), (XLAlignmentHorizontalValues.Justify, XlHAlign.xlHAlignJustify),
            (XLAlignmentHorizontalValues.CenterContinuous, XlHAlign.xlHAlignCenterAcrossSelection), (XLAlignmentHorizontalValues.Distributed, XlHAlign.xlHAlignDistributed),
        };
        internal static XlHAlign HAlign(XLAlignmentHorizontalValues x) => HAligns.First(h => h.X == x).E;
        internal static XLAlignmentHorizontalValues HAlign(int e) => HAligns.Where(h => (int)h.E == e).Select(h => (XLAlignmentHorizontalValues?)h.X).FirstOrDefault() ?? throw U.Refuse("alignment");

        private static readonly (XLAlignmentVerticalValues X, XlVAlign E)[] VAligns =
        {
            (XLAlignmentVerticalValues.Bottom, XlVAlign.xlVAlignBottom), (XLAlignmentVerticalValues.Top, XlVAlign.xlVAlignTop),
            (XLAlignmentVerticalValues.Center, XlVAlign.xlVAlignCenter), (XLAlignmentVerticalValues.Justify, XlVAlign.xlVAlignJustify),
            (XLAlignmentVerticalValues.Distributed, XlVAlign.xlVAlignDistributed),
        };
        internal static XlVAlign VAlign(XLAlignmentVerticalValues x) => VAligns.First(h => h.X == x).E;
        internal static XLAlignmentVerticalValues VAlign(int e) => VAligns.Where(h => (int)h.E == e).Select(h => (XLAlignmentVerticalValues?)h.X).FirstOrDefault() ?? throw U.Refuse("alignment");

        // Excel: degrees, or xlHorizontal / xlVertical (stacked) / xlUpward / xlDownward; ClosedXML: 0-180 and 255 for stacked.
        internal static int RotOut(int x) => x == 255 ? (int)XlOrientation.xlVertical : x > 90 ? 90 - x : x == 0 ? (int)XlOrientation.xlHorizontal : x;
        internal static int RotIn(int e) => e switch
        {
            (int)XlOrientation.xlHorizontal => 0, (int)XlOrientation.xlVertical => 255, (int)XlOrientation.xlUpward => 90,
            (int)XlOrientation.xlDownward => 180, < 0 => 90 - e, _ => e,
        };

        internal static int Reading(XLAlignmentReadingOrderValues x) => x == XLAlignmentReadingOrderValues.LeftToRight ? -5003 : x == XLAlignmentReadingOrderValues.RightToLeft ? -5004 : -5002;
        internal static XLAlignmentReadingOrderValues Reading(int e) => e == -5003 ? XLAlignmentReadingOrderValues.LeftToRight : e == -5004 ? XLAlignmentReadingOrderValues.RightToLeft : XLAlignmentReadingOrderValues.ContextDependent;
    }

    public sealed class StyleList : Styles
    {
        private readonly Book _bk;
        internal StyleList(Book bk) { _bk = bk; }
        public int Count => _bk.NamedStyles.Count;
        [IndexerName("_Default")]
        public Style this[object Index] => Index is string s
            ? _bk.NamedStyles.FirstOrDefault(x => string.Equals(x.Name, s, StringComparison.OrdinalIgnoreCase)) ?? throw U.Refuse("no style " + s)
            : Convert.ToInt32(Index, CultureInfo.InvariantCulture) is var i && i >= 1 && i <= Count ? _bk.NamedStyles[i - 1] : throw U.Refuse("no such style");
        /// <summary>
        /// Excel's BasedOn takes a cell range and copies that cell's format. Here a range given as
        /// BasedOn fails both the string test and the XStyle cast, so the new style copies Normal
        /// instead. Only a style name or a style object is honoured as a base.
        /// </summary>
        public Style Add(string Name, object BasedOn = null)
        {
            if (_bk.NamedStyles.Any(x => string.Equals(x.Name, Name, StringComparison.OrdinalIgnoreCase))) throw U.Refuse("style exists");
            var st = _bk.App.NewStyle(Name);
            ((XStyle)(BasedOn is string b ? this[b] : BasedOn as XStyle ?? this["Normal"])).ApplyTo(st.S);
            _bk.NamedStyles.Add(st);
            return st;
        }
        public IEnumerator GetEnumerator() => _bk.NamedStyles.GetEnumerator();
    }

    /// <summary>The conditional formats that touch a range (all of the sheet's, in priority order).</summary>
    public sealed class CondList : FormatConditions
    {
        private readonly Sheet _sh;
        private readonly XRange _r;
        internal CondList(Sheet sh, XRange r) { _sh = sh; _r = r; }
        private List<IXLConditionalFormat> Mine => _sh.W.ConditionalFormats.Where(cf => cf.Ranges.Any(x => _r.Boxes.Any(b => Cond.BoxOf(x).Meet(b).HasValue))).ToList();
        public int Count => Mine.Count;
        [IndexerName("_Default")]
        public object this[object Index] => Item(Index);
        public object Item(object Index) => Convert.ToInt32(Index, CultureInfo.InvariantCulture) is var i && i >= 1 && i <= Count ? new Cond(_sh, Mine[i - 1]) : throw U.Refuse("no such format condition");
        public IEnumerator GetEnumerator() => Mine.Select(cf => new Cond(_sh, cf)).GetEnumerator();

        /// <summary>
        /// Only xlCellValue and xlExpression rules can be made here; any other type is refused.
        /// Excel also builds text, blank, error, time-period, top-10, average and duplicate rules
        /// through this call. The String, TextOperator, DateOperator and ScopeType arguments are
        /// accepted but ignored.
        /// </summary>
        public object Add(XlFormatConditionType Type, object Operator = null, object Formula1 = null, object Formula2 = null, object String = null, object TextOperator = null, object DateOperator = null, object ScopeType = null)
        {
            _sh.CheckFormat();
            IXLConditionalFormat cf = null;
            foreach (var b in _r.Boxes)
            {
                if (cf == null) cf = _sh.W.Range(b.R1, b.C1, b.R2, b.C2).AddConditionalFormat();
                else cf.Ranges.Add(_sh.W.Range(b.R1, b.C1, b.R2, b.C2));
            }
            Cond.Set(cf, Type, Operator, Formula1, Formula2);
            return new Cond(_sh, cf);
        }

        public void Delete()
        {
            _sh.CheckFormat();
            var mine = Mine;
            _sh.W.ConditionalFormats.Remove(cf => mine.Contains(cf));
        }
    }

    public sealed class Cond : FormatCondition
    {
        private readonly Sheet _sh;
        private readonly IXLConditionalFormat _cf;
        internal Cond(Sheet sh, IXLConditionalFormat cf) { _sh = sh; _cf = cf; }

        /// <summary>Gives a rule its kind, operator and formulas (a cell-value or formula rule only).</summary>
        internal static void Set(IXLConditionalFormat cf, XlFormatConditionType Type, object Operator, object Formula1, object Formula2)
        {
            string f1 = Bare(Formula1), f2 = Bare(Formula2);
            if (Type == XlFormatConditionType.xlExpression) cf.WhenIsTrue(f1);
            else if (Type != XlFormatConditionType.xlCellValue) throw U.Refuse("condition type not supported");
            else switch ((XlFormatConditionOperator)U.Or(Operator, (int)XlFormatConditionOperator.xlBetween))
            {
                case XlFormatConditionOperator.xlBetween: cf.WhenBetween(f1, f2); break;
                case XlFormatConditionOperator.xlNotBetween: cf.WhenNotBetween(f1, f2); break;
                case XlFormatConditionOperator.xlEqual: cf.WhenEquals(f1); break;
                case XlFormatConditionOperator.xlNotEqual: cf.WhenNotEquals(f1); break;
                case XlFormatConditionOperator.xlGreater: cf.WhenGreaterThan(f1); break;
                case XlFormatConditionOperator.xlLess: cf.WhenLessThan(f1); break;
                case XlFormatConditionOperator.xlGreaterEqual: cf.WhenEqualOrGreaterThan(f1); break;
                default: cf.WhenEqualOrLessThan(f1); break;
            }
            // A value given with "=" is a formula; ClosedXML keeps the text it was given as a text constant.
            if (Type != XlFormatConditionType.xlCellValue) return;
            var given = new[] { Formula1, Formula2 }.Select(f => U.Omitted(f) ? "" : Convert.ToString(f, CultureInfo.InvariantCulture)).ToArray();
            var kept = cf.Values.OrderBy(v => v.Key).Select((v, i) => i < 2 && given[i].StartsWith("=", StringComparison.Ordinal) ? new XLFormula(given[i]) : v.Value).ToList();
            cf.Values.Initialize(kept[0]);
            foreach (var f in kept.Skip(1)) cf.Values.Add(f);
        }

        private static string Bare(object f) => U.Omitted(f) ? null : Convert.ToString(f, CultureInfo.InvariantCulture).TrimStart('=');

        public void Modify(object Type, object Operator = null, object Formula1 = null, object Formula2 = null)
        {
            _sh.CheckFormat();
            Set(_cf, (XlFormatConditionType)Convert.ToInt32(Type, CultureInfo.InvariantCulture), Operator, Formula1, Formula2);
            _sh.Bk.Saved = false;
        }

        private XCriteria Criteria(XLConditionalFormatType kind) => _cf.ConditionalFormatType == kind ? new XCriteria(_cf) : throw U.Refuse("the rule has no such thresholds");
        public XCriteria ColorScaleCriteria => Criteria(XLConditionalFormatType.ColorScale);
        public XCriteria IconCriteria => Criteria(XLConditionalFormatType.IconSet);
        public XCriterion MinPoint => Criteria(XLConditionalFormatType.DataBar).Item(1);
        public XCriterion MaxPoint => Criteria(XLConditionalFormatType.DataBar).Item(2);
        internal static Box BoxOf(IXLRange r) => new Box(r.RangeAddress.FirstAddress.RowNumber, r.RangeAddress.FirstAddress.ColumnNumber, r.RangeAddress.LastAddress.RowNumber, r.RangeAddress.LastAddress.ColumnNumber);
        private Fmt F => new Fmt(() => new[] { _cf.Style }, a => { _sh.CheckFormat(); a(_cf.Style); }, null);

        public int Type => _cf.ConditionalFormatType switch
        {
            XLConditionalFormatType.CellIs => 1, XLConditionalFormatType.Expression => 2, XLConditionalFormatType.ColorScale => 3,
            XLConditionalFormatType.DataBar => 4, XLConditionalFormatType.Top10 => 5, XLConditionalFormatType.IconSet => 6,
            XLConditionalFormatType.IsUnique or XLConditionalFormatType.IsDuplicate => 8, XLConditionalFormatType.ContainsText => 9,
            XLConditionalFormatType.IsBlank => 10, XLConditionalFormatType.TimePeriod => 11, XLConditionalFormatType.AboveAverage => 12,
            XLConditionalFormatType.NotBlank => 13, XLConditionalFormatType.IsError => 16, _ => 17,
        };
        public int Operator => _cf.Operator switch
        {
            XLCFOperator.Between => 1, XLCFOperator.NotBetween => 2, XLCFOperator.Equal => 3, XLCFOperator.NotEqual => 4, XLCFOperator.GreaterThan => 5,
            XLCFOperator.LessThan => 6, XLCFOperator.EqualOrGreaterThan => 7, XLCFOperator.EqualOrLessThan => 8, _ => 0,
        };
        public string Formula1 => _cf.Values.TryGetValue(1, out var v) ? "=" + v.Value : throw U.Refuse("no formula");
        public string Formula2 => _cf.Values.TryGetValue(2, out var v) ? "=" + v.Value : throw U.Refuse("no formula");
        public Range AppliesTo => new XRange(_sh, _cf.Ranges.Select(BoxOf));
        public Font Font => new XFont(F);
        public Interior Interior => new XInterior(F);
        public Borders Borders => new XBorders(F);
        public bool StopIfTrue { get => _cf.StopIfTrue; set { _sh.CheckFormat(); _cf.SetStopIfTrue(value); } }

        public int Priority
        {
            get => _sh.W.ConditionalFormats.ToList().IndexOf(_cf) + 1;
            set
            {
                _sh.CheckFormat();
                var all = _sh.W.ConditionalFormats.ToList();
                all.Remove(_cf);
                all.Insert(Math.Max(0, Math.Min(all.Count, value - 1)), _cf);
                _sh.W.ConditionalFormats.RemoveAll();
                foreach (var cf in all) _sh.W.ConditionalFormats.Add(cf);
            }
        }
        public void SetFirstPriority() => Priority = 1;
        public void SetLastPriority() => Priority = int.MaxValue;

        public void ModifyAppliesToRange(Range Range)
        {
            _sh.CheckFormat();
            var r = (XRange)Range;
            _cf.Ranges.RemoveAll();
            foreach (var b in r.Boxes) _cf.Ranges.Add(_sh.W.Range(b.R1, b.C1, b.R2, b.C2));
        }

        public void Delete() { _sh.CheckFormat(); _sh.W.ConditionalFormats.Remove(cf => cf == _cf); }
    }

    /// <summary>The thresholds of a colour scale, data bar or icon set, in order.</summary>
    public sealed class XCriteria : IEnumerable
    {
        private readonly List<XCriterion> _all;
        internal XCriteria(IXLConditionalFormat cf) { _all = cf.Values.OrderBy(v => v.Key).Select(v => new XCriterion(cf.ContentTypes.TryGetValue(v.Key, out var t) ? t : XLCFContentType.Number, v.Value)).ToList(); }
        public int Count => _all.Count;
        public XCriterion Item(int Index) => Index >= 1 && Index <= _all.Count ? _all[Index - 1] : throw U.Refuse("no such threshold");
        public IEnumerator GetEnumerator() => _all.GetEnumerator();
    }

    /// <summary>One threshold: a formula reads as its text, a number, percent or percentile as the number, lowest or highest as nothing.</summary>
    public sealed class XCriterion
    {
        internal XCriterion(XLCFContentType type, XLFormula f)
        {
            Value = type == XLCFContentType.Minimum || type == XLCFContentType.Maximum ? null
                : type == XLCFContentType.Formula || !double.TryParse(f.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var d) ? "=" + f.Value.TrimStart('=') : (object)d;
        }
        /// <summary>
        /// Only the threshold value is exposed here. Excel's colour-scale and icon criteria also
        /// carry a Type, an Index, and a FormatColor or Icon and Operator, which this stub has no
        /// members for.
        /// </summary>
        public object Value { get; }
    }

    /// <summary>Some characters of one cell: their font is the cell's rich text.</summary>
    public sealed class XChars : Characters
    {
        private readonly XRange _r;
        private readonly int _start;
        private readonly object _length;
        internal XChars(XRange r, int start, object length) { _r = r; _start = start; _length = length; }
        private IEnumerable<IXLFontBase> Runs()
        {
            var cell = _r.Sh.W.Cell(_r.Row, _r.Column);
            var text = cell.GetRichText();
            int from = Math.Max(0, _start - 1), len = U.Omitted(_length) ? text.Length - from : Convert.ToInt32(_length, CultureInfo.InvariantCulture);
            if (len <= 0 || from >= text.Length) return Enumerable.Empty<IXLFontBase>();
            return text.Substring(from, Math.Min(len, text.Length - from)).Where(s => s.Text.Length > 0).Cast<IXLFontBase>().ToList();
        }
        /// <summary>
        /// Of Excel's Characters members, only Font is given here. Text, Caption, Count, Insert and
        /// Delete are absent.
        /// </summary>
        public Font Font => new XFont(Runs, a => { _r.Sh.CheckFormat(); foreach (var f in Runs()) a(f); });
    }
}
