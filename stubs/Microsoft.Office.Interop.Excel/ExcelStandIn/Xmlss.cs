// Stands in for Excel's XML Spreadsheet 2003 export of a range (Range.Value[xlRangeValueXMLSpreadsheet]): the styles,
// columns, rows and cells of the range's first area, with merges, R1C1 formulas and rich text runs, from ClosedXML.
using System.Security;
using System.Text;
using ClosedXML.Excel;
using Microsoft.Office.Interop.Excel;

namespace ExcelStandIn
{
    internal static class Xmlss
    {
        /// <summary>A column width in characters as points: a 7-pixel digit per character plus 5 pixels of padding.</summary>
        internal static double Pts(double width) => Math.Truncate(width * 7 + 5) * 0.75;

        private static string A(string name, object v) => v == null ? "" : " ss:" + name + "=\"" + Esc(v) + "\"";
        private static string On(string name, bool on) => on ? A(name, "1") : "";
        // The lines of a..z in the sheet's hidden tail that it doesn't hold.
        private static IEnumerable<int> Tail(int tail, int a, int z, ICollection<int> held) => tail <= 0 || tail > z ? Enumerable.Empty<int>()
            : Enumerable.Range(Math.Max(a, tail), z - Math.Max(a, tail) + 1).Where(i => !held.Contains(i));
        private static string Esc(object v) => SecurityElement.Escape(v is double d ? d.ToString("R", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture));

        private static readonly Dictionary<XLFillPatternValues, string> Patterns = new Dictionary<XLFillPatternValues, string>
        {
            [XLFillPatternValues.Solid] = "Solid", [XLFillPatternValues.DarkGray] = "Gray75", [XLFillPatternValues.MediumGray] = "Gray50",
            [XLFillPatternValues.LightGray] = "Gray25", [XLFillPatternValues.Gray125] = "Gray125", [XLFillPatternValues.Gray0625] = "Gray0625",
            [XLFillPatternValues.DarkHorizontal] = "HorzStripe", [XLFillPatternValues.DarkVertical] = "VertStripe", [XLFillPatternValues.DarkDown] = "ReverseDiagStripe",
            [XLFillPatternValues.DarkUp] = "DiagStripe", [XLFillPatternValues.DarkGrid] = "DiagCross", [XLFillPatternValues.DarkTrellis] = "ThickDiagCross",
            [XLFillPatternValues.LightHorizontal] = "ThinHorzStripe", [XLFillPatternValues.LightVertical] = "ThinVertStripe", [XLFillPatternValues.LightDown] = "ThinReverseDiagStripe",
            [XLFillPatternValues.LightUp] = "ThinDiagStripe", [XLFillPatternValues.LightGrid] = "ThinHorzCross", [XLFillPatternValues.LightTrellis] = "ThinDiagCross",
        };

        /// <summary>"#RRGGBB", a theme colour resolved and tinted; null for automatic.</summary>
        private static string Hex(XLColor c, IXLWorkbook wb)
        {
            if (c == null || !c.HasValue || c.ColorType == XLColorType.Indexed && c.Indexed == 64) return null;
            try
            {
                var d = c.ColorType == XLColorType.Theme ? Tinted(wb.Theme.ResolveThemeColor(c.ThemeColor).Color, c.ThemeTint) : c.Color;
                return "#" + d.R.ToString("X2") + d.G.ToString("X2") + d.B.ToString("X2");
            }
            catch { return null; }
        }

        // A tint moves the HSL lightness toward white (above 0) or black (below 0).
        private static System.Drawing.Color Tinted(System.Drawing.Color c, double t)
        {
            if (t == 0) return c;
            double h = c.GetHue() / 360, s = c.GetSaturation(), l = c.GetBrightness();
            l = t < 0 ? l * (1 + t) : l * (1 - t) + t;
            double q = l < .5 ? l * (1 + s) : l + s - l * s, p = 2 * l - q;
            int Ch(double x)
            {
                x = x < 0 ? x + 1 : x > 1 ? x - 1 : x;
                return (int)Math.Round(255 * (x < 1 / 6d ? p + (q - p) * 6 * x : x < .5 ? q : x < 2 / 3d ? p + (q - p) * (2 / 3d - x) * 6 : p));
            }
            return System.Drawing.Color.FromArgb(Ch(h + 1 / 3d), Ch(h), Ch(h - 1 / 3d));
        }

        /// <summary>The children of one Style element: every part written out, so equal formats give equal text.</summary>
        private static string Body(IXLStyle s, IXLWorkbook wb)
        {
            var a = s.Alignment; var f = s.Font; var fill = s.Fill; var bd = s.Border;
            int rot = a.TextRotation;
            var sb = new StringBuilder("<Alignment")
                .Append(A("Horizontal", a.Horizontal == XLAlignmentHorizontalValues.General ? null : a.Horizontal == XLAlignmentHorizontalValues.CenterContinuous ? "CenterAcrossSelection" : a.Horizontal.ToString()))
                .Append(A("Vertical", a.Vertical.ToString())).Append(a.Indent > 0 ? A("Indent", a.Indent) : "")
                .Append(A("ReadingOrder", a.ReadingOrder == XLAlignmentReadingOrderValues.ContextDependent ? null : a.ReadingOrder.ToString()))
                .Append(rot != 0 && rot != 255 ? A("Rotate", XStyle.RotOut(rot)) : "")
                .Append(On("ShrinkToFit", a.ShrinkToFit)).Append(On("VerticalText", rot == 255)).Append(On("WrapText", a.WrapText)).Append("/><Borders>");
            foreach (var (pos, kind, color) in new[]
            {
                ("Bottom", bd.BottomBorder, bd.BottomBorderColor), ("Left", bd.LeftBorder, bd.LeftBorderColor), ("Right", bd.RightBorder, bd.RightBorderColor),
                ("Top", bd.TopBorder, bd.TopBorderColor), ("DiagonalLeft", bd.DiagonalDown ? bd.DiagonalBorder : XLBorderStyleValues.None, bd.DiagonalBorderColor),
                ("DiagonalRight", bd.DiagonalUp ? bd.DiagonalBorder : XLBorderStyleValues.None, bd.DiagonalBorderColor),
            })
            {
                if (kind == XLBorderStyleValues.None) continue;
                var k = XBorder.Kinds.First(x => x.X == kind);
                sb.Append("<Border").Append(A("Position", pos)).Append(A("LineStyle", k.Line.ToString().Substring(2)))
                    .Append(A("Weight", k.Weight == XlBorderWeight.xlHairline ? null : k.Weight == XlBorderWeight.xlThin ? "1" : k.Weight == XlBorderWeight.xlMedium ? "2" : "3"))
                    .Append(A("Color", Hex(color, wb))).Append("/>");
            }
            sb.Append("</Borders><Font").Append(A("FontName", f.FontName)).Append(A("Size", f.FontSize)).Append(A("Color", Hex(f.FontColor, wb)))
                .Append(On("Bold", f.Bold)).Append(On("Italic", f.Italic)).Append(On("StrikeThrough", f.Strikethrough))
                .Append(A("Underline", f.Underline == XLFontUnderlineValues.None ? null : f.Underline.ToString()))
                .Append(A("VerticalAlign", f.VerticalAlignment == XLFontVerticalTextAlignmentValues.Baseline ? null : f.VerticalAlignment.ToString())).Append("/><Interior");
            if (Patterns.TryGetValue(fill.PatternType, out var pattern))
                sb.Append(A("Color", Hex(fill.BackgroundColor, wb))).Append(A("Pattern", pattern))
                    .Append(fill.PatternType == XLFillPatternValues.Solid ? "" : A("PatternColor", Hex(fill.PatternColor, wb)));
            var num = XStyle.NumFmt(s);
            return sb.Append("/><NumberFormat").Append(A("Format", num == "General" ? null : num)).Append("/><Protection")
                .Append(s.Protection.Locked ? "" : A("Protected", "0")).Append(On("HideFormula", s.Protection.Hidden)).Append("/>").ToString();
        }

        /// <summary>A cell value as a Data element; text whose runs differ from the cell's font as html runs.</summary>
        private static string Data(IXLCell c)
        {
            var v = XRange.Val(c);
            if (v.IsBlank) return "";
            string type = v.IsNumber ? "Number" : v.IsText ? "String" : v.IsBoolean ? "Boolean" : v.IsError ? "Error" : "DateTime";
            object text = v.IsNumber ? v.GetNumber() : v.IsText ? v.GetText() : v.IsBoolean ? (v.GetBoolean() ? "1" : "0")
                : v.IsError ? U.Errors.First(e => e.Err == v.GetError()).Text
                : (v.IsDateTime ? v.GetDateTime() : new DateTime(1899, 12, 31) + v.GetTimeSpan()).ToString("yyyy-MM-dd'T'HH:mm:ss.fff", CultureInfo.InvariantCulture);
            var f = c.Style.Font;
            var runs = c.HasRichText && v.IsText ? c.GetRichText().Where(r => r.Text.Length > 0).ToList() : new List<IXLRichString>();
            if (!runs.Any(r => r.Bold != f.Bold || r.Italic != f.Italic || r.Underline != f.Underline || r.Strikethrough != f.Strikethrough
                || r.VerticalAlignment != f.VerticalAlignment || r.FontName != f.FontName || r.FontSize != f.FontSize || !Equals(r.FontColor, f.FontColor)))
                return "<Data" + A("Type", type) + ">" + Esc(text) + "</Data>";
            var sb = new StringBuilder("<ss:Data" + A("Type", type) + " xmlns=\"http://www.w3.org/TR/REC-html40\">");
            foreach (var r in runs)
            {
                var t = Esc(r.Text);
                var face = (r.FontName != f.FontName ? " html:Face=\"" + Esc(r.FontName) + "\"" : "") + (r.FontSize != f.FontSize ? " html:Size=\"" + Esc(r.FontSize) + "\"" : "")
                    + (!Equals(r.FontColor, f.FontColor) ? " html:Color=\"" + Hex(r.FontColor, c.Worksheet.Workbook) + "\"" : "");
                if (face.Length > 0) t = "<Font" + face + ">" + t + "</Font>";
                foreach (var (on, tag) in new[] { (r.VerticalAlignment == XLFontVerticalTextAlignmentValues.Subscript, "Sub"), (r.VerticalAlignment == XLFontVerticalTextAlignmentValues.Superscript, "Sup"),
                    (r.Strikethrough, "S"), (r.Underline != XLFontUnderlineValues.None, "U"), (r.Italic, "I"), (r.Bold, "B") })
                    if (on) t = "<" + tag + ">" + t + "</" + tag + ">";
                sb.Append(t);
            }
            return sb.Append("</ss:Data>").ToString();
        }

        /// <summary>The range's first area as an XML Spreadsheet workbook, rows and columns numbered from the area's corner.</summary>
        internal static string Of(XRange range)
        {
            var sh = range.Sh; var w = sh.W; var wb = w.Workbook; var b = range.B;
            var ids = new Dictionary<string, string>(StringComparer.Ordinal);
            var styles = new StringBuilder();
            string Def(string key, string id, string attrs, string body)
            {
                if (ids.TryGetValue(key, out var have)) return have;
                ids[key] = id ??= "s" + (62 + ids.Count);
                styles.Append("<Style").Append(A("ID", id)).Append(attrs).Append('>').Append(body).Append("</Style>");
                return id;
            }
            string StyleOf(IXLStyle s, int r, int c)
            {
                var named = (XStyle)sh.Bk.StyleOf(sh, r, c);
                var parent = named.Name == "Normal" ? "" : Def("\0" + named.Name, null, A("Name", named.Name), Body(named.S, wb));
                var body = Body(s, wb);
                return Def(parent + "|" + body, null, parent.Length > 0 ? A("Parent", parent) : "", body);
            }
            Def("|" + Body(wb.Style, wb), "Default", A("Name", "Normal"), Body(wb.Style, wb));

            // The Table gets no ss:ExpandedColumnCount, ss:ExpandedRowCount, x:FullColumns or
            // x:FullRows attributes, which Excel's export writes.
            var table = new StringBuilder("<Table" + A("DefaultColumnWidth", Pts(w.ColumnWidth)) + ">");
            var colStyle = new Dictionary<int, string>();
            var cols = sh.HeldCols.Where(c => c >= b.C1 && c <= b.C2).OrderBy(c => c)
                .Select(c => (C: c, W: Pts(w.Column(c).Width), H: w.Column(c).IsHidden, S: colStyle[c] = StyleOf(w.Column(c).Style, 1, c)))
                .Where(x => x.W != Pts(w.ColumnWidth) || x.H || x.S != "Default")
                .Concat(Tail(sh.TailCol, b.C1, b.C2, sh.HeldCols).Select(c => (C: c, W: Pts(w.ColumnWidth), H: true, S: "Default"))).OrderBy(x => x.C).ToList();
            for (int i = 0, next = b.C1; i < cols.Count;)
            {
                int j = i;
                while (j + 1 < cols.Count && cols[j + 1].C == cols[j].C + 1 && (cols[j + 1].W, cols[j + 1].H, cols[j + 1].S) == (cols[i].W, cols[i].H, cols[i].S)) j++;
                var x = cols[i];
                table.Append("<Column").Append(x.C != next ? A("Index", x.C - b.C1 + 1) : "").Append(j > i ? A("Span", j - i) : "")
                    .Append(x.S == "Default" ? "" : A("StyleID", x.S)).Append(A("Width", x.W)).Append(On("Hidden", x.H)).Append("/>");
                next = cols[j].C + 1;
                i = j + 1;
            }

            var rows = sh.HeldRows.Where(r => r >= b.R1 && r <= b.R2).Select(r => w.Row(r)).ToList()
                .Select(x => (R: x.RowNumber(), Ht: x.Height, H: x.IsHidden, S: StyleOf(x.Style, x.RowNumber(), 1)))
                .Where(x => x.Ht != w.RowHeight || x.H || x.S != "Default")
                .Concat(Tail(sh.TailRow, b.R1, b.R2, sh.HeldRows).Select(r => (R: r, Ht: w.RowHeight, H: true, S: "Default"))).ToDictionary(x => x.R);
            var merges = w.MergedRanges.Select(Cond.BoxOf).Where(m => m.Meet(b).HasValue).ToList();
            var cells = (w.Range(b.R1, b.C1, b.R2, b.C2).CellsUsed(XLCellsUsedOptions.All)
                    .Concat(merges.Select(m => w.Cell(Math.Max(m.R1, b.R1), Math.Max(m.C1, b.C1)))))
                .GroupBy(c => (R: c.Address.RowNumber, C: c.Address.ColumnNumber)).ToLookup(g => g.Key.R, g => (g.Key.C, Cell: g.First()));
            int last = b.R1 - 1;
            foreach (int r in cells.Select(g => g.Key).Union(rows.Keys).OrderBy(r => r))
            {
                var row = rows.TryGetValue(r, out var ri) ? ri : (R: r, Ht: w.RowHeight, H: false, S: "Default");
                var line = new StringBuilder();
                int next = b.C1;
                foreach (var (c, cell) in cells[r].OrderBy(x => x.C))
                {
                    var m = merges.FirstOrDefault(x => x.Has(r, c));
                    bool merged = m.Has(r, c), anchor = merged && r == Math.Max(m.R1, b.R1) && c == Math.Max(m.C1, b.C1);
                    if (merged && !anchor) continue;
                    string sid = StyleOf(cell.Style, r, c), inherit = row.S != "Default" ? row.S : colStyle.TryGetValue(c, out var cs) ? cs : "Default";
                    string data = Data(cell);
                    if (!anchor && sid == inherit && data.Length == 0 && !cell.HasFormula) continue;
                    // Cells carry no ss:HRef, Comment or NamedCell parts, so hyperlinks, notes and
                    // names in the range are dropped, unlike in Excel's export.
                    line.Append("<Cell").Append(c != next ? A("Index", c - b.C1 + 1) : "")
                        .Append(anchor && m.C2 > m.C1 ? A("MergeAcross", m.C2 - m.C1) : "").Append(anchor && m.R2 > m.R1 ? A("MergeDown", m.R2 - m.R1) : "")
                        .Append(sid != inherit ? A("StyleID", sid) : "").Append(cell.HasFormula ? A("Formula", range.FormulaOf(cell, true)) : "")
                        .Append('>').Append(data).Append("</Cell>");
                    next = anchor ? m.C2 + 1 : c + 1;
                }
                if (line.Length == 0 && !rows.ContainsKey(r)) continue;
                table.Append("<Row").Append(r != last + 1 ? A("Index", r - b.R1 + 1) : "").Append(row.Ht != w.RowHeight || row.H ? A("Height", row.Ht) : "")
                    .Append(On("Hidden", row.H)).Append(row.S != "Default" ? A("StyleID", row.S) : "").Append('>').Append(line).Append("</Row>");
                last = r;
            }
            // The workbook lacks the DocumentProperties, OfficeDocumentSettings, ExcelWorkbook and
            // WorksheetOptions parts and the o: and x: namespaces that Excel writes, so window,
            // selection, print and protection settings are not carried over.
            return "<?xml version=\"1.0\"?>\r\n<Workbook xmlns=\"urn:schemas-microsoft-com:office:spreadsheet\" xmlns:ss=\"urn:schemas-microsoft-com:office:spreadsheet\""
                + " xmlns:html=\"http://www.w3.org/TR/REC-html40\"><Styles>" + styles + "</Styles><Worksheet" + A("Name", w.Name) + ">" + table + "</Table></Worksheet></Workbook>";
        }
    }
}
