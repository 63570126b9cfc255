/*
 * Captures the formats of a rectangular worksheet range by reading the range's XML Spreadsheet
 * value and parsing it into a grid of style indexes plus one resolved Style per distinct style id,
 * then reading from Excel, once per style, the parts the XML leaves vague. Of builds the before
 * snapshot under a time budget, and Seal takes the after snapshot, reusing before-side samples for
 * styles whose id and content match. Holds and Restore reread the range and compare it cell by
 * cell. Restore writes differences back by category, style names first and borders last, then
 * rereads to count cells that did not take. Slide keeps the stored position in step with row and
 * column inserts and deletes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using Excel = Microsoft.Office.Interop.Excel;
namespace Lanvino {
// The formats of a range, read from its XML Spreadsheet form: a grid of style
// ids and each distinct style, sampled once from a cell that carries it, so the
// state before and after a change can be compared and put back.
internal sealed class XmlFormatsCapture : ICaptured, IStructuralCapture {
    /// <summary>
    /// XML Spreadsheet namespace; every attribute read through GetAttribute is looked up in it, so
    /// an attribute without this namespace counts as absent.
    /// </summary>
    private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";
    /// <summary>
    /// Grid marker for a cell with no style of its own, either covered by a merge or carrying a
    /// style id that could not be resolved. It is at or above any real index, so the comparison
    /// code skips it.
    /// </summary>
    private const ushort Unknown = 65535;
    /// <summary>
    /// Grid marker for a cell the XML has not placed yet. Parse replaces every one of these with a
    /// row, column or table style before returning.
    /// </summary>
    private const ushort Unset = 65534;
    /// <summary>
    /// Cap on the number of styles, keeping real indexes (0 to 65532) below the two marker values
    /// so they fit a ushort without colliding.
    /// </summary>
    private const int MaxStyles = 65533;
    private const double XlNone = -4142d;
    private const double XlAutomatic = -4105d;

    /// <summary>
    /// Maps the number format code from the XML to the (NumberFormat, NumberFormatLocal) pair read
    /// from Excel, so each distinct code costs one Excel read for the life of this object, shared
    /// by every snapshot it samples.
    /// </summary>
    private readonly Dictionary<string, (string, string)> _numCache = new Dictionary<string, (string, string)>(StringComparer.Ordinal);
    private readonly Excel.Workbook _wb;
    private readonly Excel.Worksheet _ws;
    private readonly string _wbName;
    private readonly string _wsName;
    /// <summary>
    /// Relative A1 address of the range, rewritten by Slide; used for matching structural changes
    /// and for the text in notes.
    /// </summary>
    private string _addr;
    /// <summary>
    /// Top-left row and column in sheet coordinates. Slide moves these, and Area rebuilds the range
    /// from them each time it is read.
    /// </summary>
    private int _row;
    private int _col;
    private readonly int _rows;
    private readonly int _cols;
    /// <summary>
    /// Set once a row or column change has actually moved this entry; Restore then refuses to
    /// overwrite cells that changed since the capture.
    /// </summary>
    private bool _slid;
    /// <summary>
    /// Snapshot taken by Of. It is always present, so Restore to the before side never meets a
    /// null.
    /// </summary>
    private readonly Snapshot _before;
    /// <summary>
    /// Null until Seal runs; when Seal finds the XML unchanged it points at the same object as
    /// _before.
    /// </summary>
    private Snapshot _after;

    /// <summary>
    /// Timing and size summary filled in by Of, e.g. "xml 40 ms (12k chars), parse 8 ms, 3/5 styles
    /// sampled 20 ms".
    /// </summary>
    internal string Stats { get; private set; } = "";
    /// <summary>
    /// Starts true so an unsealed capture counts as changed; Seal sets it from the real comparison.
    /// </summary>
    internal bool Changed { get; private set; } = true;

    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Returns "" both when the dictionary is null (the style chain never set that part) and when
    /// the key is missing, so callers compare against "" rather than checking for null.
    /// </summary>
    internal static string Attr(Dictionary<string, string> d, string k) {
        string v; return d != null && d.TryGetValue(k, out v) ? v : "";
    }

    /// <summary>
    /// Border slots in the order used by every BorderFace array and every clear mask: bit 1 is
    /// diagonal down, 2 diagonal up, 4 left, 8 top, 16 bottom and 32 right.
    /// </summary>
    private static readonly Excel.XlBordersIndex[] SlotIds = {
        Excel.XlBordersIndex.xlDiagonalDown, Excel.XlBordersIndex.xlDiagonalUp,
        Excel.XlBordersIndex.xlEdgeLeft, Excel.XlBordersIndex.xlEdgeTop,
        Excel.XlBordersIndex.xlEdgeBottom, Excel.XlBordersIndex.xlEdgeRight,
    };

    private static void FillWith<T>(T[] a, T v) {
        for (int i = 0; i < a.Length; i++) a[i] = v;
    }

    /// <summary>
    /// FNV-1a style hash that folds each UTF-16 char, not each byte, into 64 bits. Seal pairs it
    /// with the length to spot an unchanged XML without parsing it again.
    /// </summary>
    private static ulong Fnv(string s) {
        ulong h = 14695981039346656037ul;
        foreach (char ch in s) {
            h ^= ch;
            h *= 1099511628211ul;
        }
        return h;
    }

    /// <summary>
    /// Any COM failure, or a value that is not a string, comes back as null; each caller turns that
    /// into its own failure message.
    /// </summary>
    private static string ReadXml(Excel.Range area) {
        try {
            return area.get_Value(Excel.XlRangeValueDataType.xlRangeValueXMLSpreadsheet) as string;
        } catch {
            return null;
        }
    }

    /// <summary>
    /// Collects the current element's attributes by local name, ignoring namespaces. A later
    /// attribute with the same local name overwrites an earlier one.
    /// </summary>
    private static Dictionary<string, string> Attrs(XmlReader r) {
        var a = new Dictionary<string, string>(StringComparer.Ordinal);
        if (r.MoveToFirstAttribute()) {
            do { a[r.LocalName] = r.Value; } while (r.MoveToNextAttribute());
            // Moves the reader back onto the element, so the caller's next Read or Skip continues
            // from the element and not from its last attribute.
            r.MoveToElement();
        }
        return a;
    }

    /// <summary>
    /// Null means unparseable and makes Parse give up. An absent or empty value gives 0, which
    /// callers treat as "not given". NumberStyles.None rejects signs and spaces, so "-1" or " 3"
    /// also fail.
    /// </summary>
    private static int? Int(string s) {
        if (string.IsNullOrEmpty(s)) return 0;
        int v;
        if (!int.TryParse(s, NumberStyles.None, Inv, out v)) return null;
        return v;
    }

    /// <summary>
    /// Sorted key=value pairs joined with ';', so attribute order in the XML does not change a
    /// style's Content; a part no style in the chain sets becomes "-".
    /// </summary>
    private static string Canon(Dictionary<string, string> d) {
        if (d == null) return "-";
        List<string> keys = d.Keys.ToList();
        keys.Sort(StringComparer.Ordinal);
        return string.Join(";", keys.Select(k => k + "=" + d[k]));
    }

    /// <summary>
    /// Stores only position, size and names; style data lives in the snapshot passed in. Of is the
    /// only caller.
    /// </summary>
    private XmlFormatsCapture(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range area, Snapshot before) {
        _wb = wb;
        _ws = ws;
        _wbName = ActionScope.NameOf(wb, "workbook");
        _wsName = ActionScope.NameOf(ws, "sheet");
        _row = area.Row;
        _col = area.Column;
        _rows = area.Rows.Count;
        _cols = area.Columns.Count;
        // Non-absolute A1 address, in the form AddrMath works on for Touches and Slide.
        _addr = area.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
        _before = before;
    }

    // The range as it stands now, after any row or column change moved it.
    private Excel.Range Area {
        // Rebuilt on each read from the current _row/_col and the fixed size, so a range captured
        // as B2:D5 is read as B4:D7 after two rows are inserted above it.
        get { return _ws.Range[_ws.Cells[_row, _col], _ws.Cells[_row + _rows - 1, _col + _cols - 1]]; }
    }

    /// <summary>
    /// The time budget is checked before the XML read and again before parsing, and sampling checks
    /// it before each Excel cell read. Any of the three turns the whole capture into Unread with
    /// the reason given.
    /// </summary>
    internal static Answer<XmlFormatsCapture> Of(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range area, CaptureClock clock) {
        string why;
        if (JournalCap.DecideTime(clock, out why) != default)
            return Answer<XmlFormatsCapture>.Unread(why ?? "past the capture budget");
        int rows = area.Rows.Count, cols = area.Columns.Count;
        var sw = Stopwatch.StartNew();
        string xml = ReadXml(area);
        if (xml == null)
            return Answer<XmlFormatsCapture>.Unread("the XML read failed");
        long readMs = sw.ElapsedMilliseconds;
        if (JournalCap.DecideTime(clock, out why) != default)
            return Answer<XmlFormatsCapture>.Unread(why ?? "past the capture budget");
        // Merge information from outside the range is passed in so the cursor can place cells
        // whose merges begin before the range.
        Snapshot snap = Parse(xml, rows, cols, XmlssMerges.Outside(area, rows, cols));
        if (snap == null)
            return Answer<XmlFormatsCapture>.Unread("the XML could not be parsed");
        long parseMs = sw.ElapsedMilliseconds - readMs;
        XmlFormatsCapture self = new XmlFormatsCapture(wb, ws, area, snap);
        // On a time-out Sample sets why and stops part way, and the half-sampled capture is
        // dropped rather than returned.
        int sampled = self.Sample(snap, area, clock, out why);
        if (why != null)
            return Answer<XmlFormatsCapture>.Unread(why);
        // The char count is shown in whole thousands by integer division: 2,499 chars shows as 2k.
        self.Stats = string.Format("xml {0} ms ({1:N0}k chars), parse {2} ms, {3}/{4} styles sampled {5} ms",
            readMs, xml.Length / 1000, parseMs, sampled, snap.Styles.Length,
            sw.ElapsedMilliseconds - readMs - parseMs);
        return Answer<XmlFormatsCapture>.Of(self);
    }

    // One XML snapshot of a range: the grid of style ids and each distinct
    // style, parsed out of the range's own XML.
    private static Snapshot Parse(string xml, int rows, int cols, MergeOutside outside) {
        // Style marker for a Cell with no StyleID attribute; the cell then falls back to its row,
        // column or table style.
        const int NoStyleId = -2;
        try {
        // DTDs and external resolution are off, and whitespace and comments are dropped so that
        // Read only lands on nodes that matter. Any XmlException is caught at the end and gives
        // null.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true, IgnoreComments = true, XmlResolver = null };
        using (var reader = XmlReader.Create(new StringReader(xml), settings)) {
        var raws = new Dictionary<string, Raw>(StringComparer.Ordinal);
        var used = new List<Style>();
        var index = new Dictionary<string, int>(StringComparer.Ordinal);
        // Maps an XML style id to its index in used, building the Style on first sight. An empty
        // id gives 0 (Default). An id with no Style element, or one past MaxStyles, gives -1,
        // which later becomes Unknown in the grid or falls through to the next fallback.
        int Resolve(string id) {
            if (id.Length == 0) return 0;
            int i;
            if (index.TryGetValue(id, out i)) return i;
            // Resolve can only find styles already parsed, so it relies on the Styles section
            // coming before the Table, as it does in this XML.
            if (!raws.ContainsKey(id)) return -1;   // dangling inside the range
            if (used.Count >= MaxStyles) return -1;
            Style st = Build(id, raws);
            index[id] = used.Count;
            used.Add(st);
            return used.Count - 1;
        }
        // Row-major, one ushort per cell: the cell at 1-based (r, c) lives at (r-1)*cols + (c-1).
        // The long size keeps rows*cols from overflowing int before the allocation.
        var grid = new ushort[(long)rows * cols];
        FillWith(grid, Unset);
        // Indexed 1-based, with spare room so the loops can index by sheet-relative position
        // without adjusting; -1 means no explicit style.
        var columnStyle = new int[cols + 2]; FillWith(columnStyle, -1);
        var rowStyle = new int[rows + 2]; FillWith(rowStyle, -1);
        // Cells already claimed by a merge from an earlier row, so a later row's anchor cell
        // cannot overwrite the Unknown they hold.
        var covered = new bool[rows + 2, cols + 2];
        // Tracks the current row and column as Row and Cell elements arrive, following the Index,
        // Span and merge attributes, and reports where each cell lands.
        var cursor = new XmlssCursor(outside);
        // Slot 0 is reserved for Default and filled when the Table element appears; a null here at
        // the end means there was no Table.
        used.Add(null);  // id 0, the Default style
        index["Default"] = 0;
        int column = 0, defStyle = 0;
        while (reader.Read()) {
            // Reading stops at the end of the Table, so WorksheetOptions and anything after it are
            // never read.
            if (reader.NodeType == XmlNodeType.EndElement && reader.LocalName == "Table") break;
            if (reader.NodeType != XmlNodeType.Element) continue;
            switch (reader.LocalName) {
                case "Style": {
                    var st = new Raw {
                        Id = reader.GetAttribute("ID", Ss) ?? "",
                        Parent = reader.GetAttribute("Parent", Ss) ?? "",
                        Name = reader.GetAttribute("Name", Ss) ?? "",
                    };
                    // Only the direct part elements are recorded, each as a flat attribute map; a
                    // part that is absent stays null so Pick can look to the parent.
                    if (!reader.IsEmptyElement) using (XmlReader sub = reader.ReadSubtree()) {
                        // The first Read on a subtree reader lands on the Style element itself;
                        // the loop then walks its children.
                        sub.Read();
                        while (sub.Read()) {
                            if (sub.NodeType != XmlNodeType.Element) continue;
                            switch (sub.LocalName) {
                                case "Alignment": st.Align = Attrs(sub); break;
                                case "Font": st.Font = Attrs(sub); break;
                                case "Interior": st.Fill = Attrs(sub); break;
                                case "NumberFormat": st.Num = Attrs(sub); break;
                                case "Protection": st.Prot = Attrs(sub); break;
                                case "Borders":
                                    st.Borders = new List<Dictionary<string, string>>();
                                    if (!sub.IsEmptyElement) using (XmlReader b = sub.ReadSubtree()) {
                                        b.Read();
                                        while (b.Read()) if (b.NodeType == XmlNodeType.Element && b.LocalName == "Border")
                                            st.Borders.Add(Attrs(b));
                                    }
                                    break;
                            }
                        }
                    }
                    // A duplicate ID replaces the earlier Style element.
                    raws[st.Id] = st;
                    break;
                }
                case "Table": {
                    // A table without a Default style fails here rather than guessing.
                    if (!raws.ContainsKey("Default")) return null;
                    // Build needs all Style elements parsed; they come before the Table, so
                    // Default can be resolved here.
                    used[0] = Build("Default", raws);
                    // A dangling table StyleID falls back to Default (0) through Math.Max rather
                    // than leaving -1.
                    defStyle = Math.Max(0, Resolve(reader.GetAttribute("StyleID", Ss) ?? ""));
                    break;
                }
                case "Column": {
                    int? idx = Int(reader.GetAttribute("Index", Ss));
                    int? span = Int(reader.GetAttribute("Span", Ss));
                    if (idx == null || span == null) return null;
                    // Index 0 means "not given", so the column follows on from the last one. Span
                    // counts extra columns: Index 3 with Span 2 covers columns 3 to 5, and column
                    // becomes 5.
                    int from = idx.Value > 0 ? idx.Value : column + 1;
                    column = from + span.Value;
                    string id = reader.GetAttribute("StyleID", Ss) ?? "";
                    // Columns without a StyleID are left at -1 so cells fall through to the table
                    // style.
                    if (id.Length == 0) break;   // inherits the Table default, which is what unset means
                    int st = Resolve(id);
                    // Columns beyond the range are ignored, and the column counter keeps advancing
                    // for later Column elements.
                    for (int c = from; c <= column && c <= cols; c++) columnStyle[c] = st;
                    break;
                }
                // The cursor applies Index and Span and rejects values it cannot read, which
                // aborts the whole parse.
                case "Row": {
                    if (!cursor.Row(reader.GetAttribute("Index", Ss), reader.GetAttribute("Span", Ss)))
                        return null;
                    int at = cursor.First, to = cursor.Last;
                    string id = reader.GetAttribute("StyleID", Ss) ?? "";
                    // A dangling row StyleID resolves to -1 and behaves like no row style.
                    int row = id.Length > 0 ? Resolve(id) : -1;
                    // Row styles are recorded even for rows without Cell children, so the fill-in
                    // pass at the end can use them.
                    for (int r = at; r <= to && r <= rows; r++) rowStyle[r] = row;
                    // Rows past the range still advanced the cursor above; their cells are not
                    // needed.
                    if (at > rows || reader.IsEmptyElement) break;
                    // Cells are gathered once and then stamped onto every row the Row's Span
                    // covers.
                    var cells = new List<(XmlssPlace place, int style)>();
                    using (XmlReader sub = reader.ReadSubtree()) {
                        sub.Read();
                        // After Skip the reader already sits on the next sibling, so the loop
                        // reads once here and otherwise relies on Skip to advance.
                        bool more = sub.Read();
                        while (more && !sub.EOF && sub.NodeType != XmlNodeType.EndElement) {
                            if (sub.NodeType != XmlNodeType.Element || sub.LocalName != "Cell") { sub.Skip(); continue; }
                            XmlssPlace place;
                            // A cell the cursor cannot place, or places somewhere unknown, makes
                            // the parse fail rather than guess at positions.
                            if (!cursor.Cell(sub.GetAttribute("Index", Ss), sub.GetAttribute("MergeAcross", Ss),
                                sub.GetAttribute("MergeDown", Ss), out place) || !place.Known)
                                return null;
                            string sid = sub.GetAttribute("StyleID", Ss) ?? "";
                            // A dangling cell StyleID gives -1, which the grid stores as Unknown.
                            int cst = sid.Length > 0 ? Resolve(sid) : NoStyleId;
                            cells.Add((place, cst));
                            sub.Skip();
                        }
                    }
                    // Span copies the same cells into each spanned row; rows past the range are
                    // skipped.
                    for (int r = at; r <= to && r <= rows; r++)
                        foreach (var cell in cells) {
                            XmlssPlace place = cell.place;
                            int st = cell.style;
                            int c0 = place.Col, across = place.Across, down = place.Down;
                            if (c0 > cols) continue;
                            // Fallback for a cell without its own StyleID: row style, then column
                            // style, then the table style. With no row style, column 3 styled s5
                            // and table s2, a bare cell in column 3 gets s5.
                            int styleId = st == NoStyleId ? (row >= 0 ? row : columnStyle[c0] >= 0 ? columnStyle[c0] : defStyle) : st;
                            // Row-major offset of the anchor cell; long, like the grid size.
                            long at1 = (long)(r - 1) * cols + (c0 - 1);
                            // A non-anchor place (the cursor's report for a cell inside a merge
                            // that started earlier) writes no style for itself; only its merge
                            // area is marked.
                            if (place.Anchor && !covered[r, c0]) grid[at1] = styleId < 0 ? Unknown : (ushort)styleId;
                            // Plain unmerged anchor: nothing to cover.
                            if (across == 0 && down == 0 && place.Anchor) continue;
                            // Marks every cell of the merge except the anchor as Unknown.
                            // MergeAcross 1 with MergeDown 1 at C2 covers D2, C3 and D3.
                            for (int dr = 0; dr <= down; dr++)
                                for (int dc = 0; dc <= across; dc++) {
                                    // When place.Anchor is false the top-left cell is covered too.
                                    if (dr == 0 && dc == 0 && place.Anchor) continue;
                                    int rr = r + dr, cc = c0 + dc;
                                    // Merge parts that run past the range are dropped.
                                    if (rr > rows || cc > cols) continue;
                                    covered[rr, cc] = true;
                                    // Covered by a merge: no style of its own.
                                    grid[(long)(rr - 1) * cols + (cc - 1)] = Unknown;
                                }
                        }
                    break;
                }
                // WorksheetOptions and everything else is not the format.
            }
        }
        // No Table means no Default style and no cell data, so the snapshot is refused.
        if (used[0] == null) return null;  // no Table element
        // Every cell still Unset gets its row, column or table style. All three are non-negative
        // here, so the cast cannot wrap.
        for (int r = 1; r <= rows; r++) for (int c = 1; c <= cols; c++) {
            long at = (long)(r - 1) * cols + (c - 1);
            if (grid[at] != Unset) continue;
            // A cell the XML does not name takes its row's, column's or the table's style.
            int id = rowStyle[r] >= 0 ? rowStyle[r] : columnStyle[c] >= 0 ? columnStyle[c] : defStyle;
            grid[at] = (ushort)id;
        }
        // Length and Hash of the raw XML let Seal and later checks skip a parse when the text is
        // identical.
        return new Snapshot { Rows = rows, Cols = cols, Length = xml.Length, Hash = Fnv(xml), Grid = grid, Styles = used.ToArray() };
        }  // reader
        } catch { return null; }
    }

    // The first of a style and its parents that sets the part, else Default's.
    private static Dictionary<string, string> Pick(Raw start, Dictionary<string, Raw> raws, Func<Raw, Dictionary<string, string>> get) {
        // Walks at most eight parent links. A Parent id with no Style element ends the chain
        // early, and the search then falls back to Default.
        Raw at = start;
        for (int hop = 0; hop < 8 && at != null; hop++) {
            Dictionary<string, string> found = get(at);
            if (found != null) return found;
            Raw parent;
            at = at.Parent.Length > 0 && raws.TryGetValue(at.Parent, out parent) ? parent : null;
        }
        // If nothing in the chain sets the part, Default's own value is used, which may itself be
        // null.
        Raw def;
        if (!raws.TryGetValue("Default", out def)) return null;
        return get(def);
    }

    /// <summary>
    /// Combines each part from the style's parent chain into one Style. Content is a canonical text
    /// of what the XML says and is filled before any value is parsed, so a Style marked Unreadable
    /// still has an Id and Content. Values the XML gives exactly are parsed here; any value that
    /// cannot be understood marks the style Unreadable instead of throwing.
    /// </summary>
    private static Style Build(string id, Dictionary<string, Raw> raws) {
        Raw raw = raws[id];
        var style = new Style { Id = id };
        Dictionary<string, string> align = Pick(raw, raws, x => x.Align);
        Dictionary<string, string> font = Pick(raw, raws, x => x.Font);
        Dictionary<string, string> fill = Pick(raw, raws, x => x.Fill);
        Dictionary<string, string> num = Pick(raw, raws, x => x.Num);
        Dictionary<string, string> prot = Pick(raw, raws, x => x.Prot);
        // An absent colour gives NaN, which SampleStyle reads as "no explicit colour"; a colour
        // CellEdit cannot parse throws, and the catch below marks the style Unreadable.
        double Rgb(string hex) {
            if (hex.Length == 0) return double.NaN;
            double colorIndex, color;
            if (!CellEdit.ColorOf(hex, out colorIndex, out color))
                throw new FormatException("colour " + hex);
            return color;
        }
        // Borders come as a whole from the nearest style in the chain that has a Borders element;
        // they are not merged edge by edge.
        List<Dictionary<string, string>> borders = null;
        Raw at = raw;
        while (borders == null && at != null) {
            borders = at.Borders;
            Raw parent;
            at = at.Parent.Length > 0 && raws.TryGetValue(at.Parent, out parent) ? parent : null;
        }
        Raw def;
        if (borders == null && raws.TryGetValue("Default", out def))
            borders = def.Borders;
        // The first non-empty Name along the chain wins; with none the style counts as "Normal".
        string name = "";
        at = raw;
        while (name.Length == 0 && at != null) {
            name = at.Name;
            Raw parent;
            at = at.Parent.Length > 0 && raws.TryGetValue(at.Parent, out parent) ? parent : null;
        }
        style.Name = name.Length > 0 ? name : "Normal";
        // Sample uses Id plus Content to decide that a donor's sample can be reused, and Differ
        // treats equal Id and Content as no difference at all.
        style.Content = style.Name + "|" + Canon(align) + "|" + Canon(font) + "|" + Canon(fill) + "|" + Canon(num) + "|" + Canon(prot) + "|"
            + (borders == null ? "-" : string.Join("/", borders.Select(Canon)));
        try {
            style.NumCode = Attr(num, "Format");
            style.FontName = Attr(font, "FontName");
            // An absent Size is taken as 10.
            style.FontSize = Attr(font, "Size").Length > 0 ? double.Parse(Attr(font, "Size"), Inv) : 10d;
            style.FontRgb = Rgb(Attr(font, "Color"));
            style.Bold = Attr(font, "Bold") == "1";
            style.Italic = Attr(font, "Italic") == "1";
            style.Strike = Attr(font, "StrikeThrough") == "1";
            // An unlisted underline value throws and marks the style Unreadable rather than being
            // mapped to some other underline.
            switch (Attr(font, "Underline")) {
                case "": style.Underline = (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone; break;
                case "Single": style.Underline = (int)Excel.XlUnderlineStyle.xlUnderlineStyleSingle; break;
                case "Double": style.Underline = (int)Excel.XlUnderlineStyle.xlUnderlineStyleDouble; break;
                case "SingleAccounting": style.Underline = (int)Excel.XlUnderlineStyle.xlUnderlineStyleSingleAccounting; break;
                case "DoubleAccounting": style.Underline = (int)Excel.XlUnderlineStyle.xlUnderlineStyleDoubleAccounting; break;
                default: throw new FormatException("underline");
            }
            // Automatic and absent both map to General horizontal alignment.
            double horizontal;
            switch (Attr(align, "Horizontal")) {
                case "Automatic":
                case "": horizontal = (double)Excel.XlHAlign.xlHAlignGeneral; break;
                case "Left": horizontal = (double)Excel.XlHAlign.xlHAlignLeft; break;
                case "Center": horizontal = (double)Excel.XlHAlign.xlHAlignCenter; break;
                case "Right": horizontal = (double)Excel.XlHAlign.xlHAlignRight; break;
                case "Fill": horizontal = (double)Excel.XlHAlign.xlHAlignFill; break;
                case "Justify": horizontal = (double)Excel.XlHAlign.xlHAlignJustify; break;
                case "CenterAcrossSelection": horizontal = (double)Excel.XlHAlign.xlHAlignCenterAcrossSelection; break;
                case "Distributed": horizontal = (double)Excel.XlHAlign.xlHAlignDistributed; break;
                default: throw new FormatException("horizontal");
            }
            // Automatic, Bottom and absent all map to bottom alignment.
            double vertical;
            switch (Attr(align, "Vertical")) {
                case "Automatic":
                case "Bottom":
                case "": vertical = (double)Excel.XlVAlign.xlVAlignBottom; break;
                case "Top": vertical = (double)Excel.XlVAlign.xlVAlignTop; break;
                case "Center": vertical = (double)Excel.XlVAlign.xlVAlignCenter; break;
                case "Justify": vertical = (double)Excel.XlVAlign.xlVAlignJustify; break;
                case "Distributed": vertical = (double)Excel.XlVAlign.xlVAlignDistributed; break;
                default: throw new FormatException("vertical");
            }
            // VerticalText="1" takes precedence over any Rotate value.
            double orientation = Attr(align, "VerticalText") == "1" ? (double)Excel.XlOrientation.xlVertical
                : Attr(align, "Rotate").Length > 0 ? double.Parse(Attr(align, "Rotate"), Inv) : 0d;
            style.Align = new CellEdit.AlignFace(horizontal, vertical, Attr(align, "WrapText") == "1" ? 1 : 0, orientation,
                Attr(align, "Indent").Length > 0 ? double.Parse(Attr(align, "Indent"), Inv) : 0d,
                Attr(align, "ShrinkToFit") == "1" ? 1 : 0, double.NaN);
            // Locked unless Protected is exactly "0"; hidden only when HideFormula is "1".
            style.Prot = new CellEdit.ProtFace(Attr(prot, "Protected") != "0" ? 1 : 0, Attr(prot, "HideFormula") == "1" ? 1 : 0);
            style.FillPattern = Attr(fill, "Pattern");
            style.FillRgb = Rgb(Attr(fill, "Color"));
            style.PatRgb = Rgb(Attr(fill, "PatternColor"));
            // The pattern is only validated here; the pattern actually compared and restored comes
            // from the sampled interior.
            if (style.FillPattern.Length > 0 && !PatternOf(style.FillPattern).HasValue)
                throw new FormatException("pattern");
            // Without any Borders element the style keeps CellEdit.NoBorderFaces from its field
            // default.
            if (borders != null) {
                // Cloned so filling slots does not alter the shared NoBorderFaces array; slots the
                // XML does not name stay as in that array.
                var faces = (CellEdit.BorderFace[])CellEdit.NoBorderFaces.Clone();
                foreach (Dictionary<string, string> border in borders) {
                    int slot = CellEdit.EdgeSlotOf(Attr(border, "Position"));
                    double? lineStyle = CellEdit.LineStyleOf(Attr(border, "LineStyle"));
                    double? weight = CellEdit.WeightOf(Attr(border, "Weight"));
                    double colorIndex, color;
                    if (slot < 0 || !lineStyle.HasValue || !weight.HasValue || !CellEdit.ColorOf(Attr(border, "Color"), out colorIndex, out color))
                        throw new FormatException("border");
                    faces[slot] = new CellEdit.BorderFace(lineStyle.Value, weight.Value, colorIndex, color);
                }
                style.Borders = faces;
            }
        } catch {
            // Unreadable styles are never sampled, and any comparison that touches one gives
            // Diff.Unreadable.
            style.Unreadable = true;
        }
        return style;
    }

    /// <summary>
    /// Maps an XML Spreadsheet pattern name to an XlPattern value, or null for an unknown name.
    /// ThickDiagCross and ThinHorzCross both map to the grid pattern, and DiagCross and
    /// ThinDiagCross both map to criss-cross.
    /// </summary>
    private static double? PatternOf(string name) {
        switch (name) {
            case "None": return (double)Excel.XlPattern.xlPatternNone;
            case "Solid": return (double)Excel.XlPattern.xlPatternSolid;
            case "Gray75": return (double)Excel.XlPattern.xlPatternGray75;
            case "Gray50": return (double)Excel.XlPattern.xlPatternGray50;
            case "Gray25": return (double)Excel.XlPattern.xlPatternGray25;
            case "Gray125": return (double)Excel.XlPattern.xlPatternGray8;
            case "Gray0625": return (double)Excel.XlPattern.xlPatternGray16;
            case "HorzStripe": return (double)Excel.XlPattern.xlPatternHorizontal;
            case "VertStripe": return (double)Excel.XlPattern.xlPatternVertical;
            case "ReverseDiagStripe": return (double)Excel.XlPattern.xlPatternDown;
            case "DiagStripe": return (double)Excel.XlPattern.xlPatternUp;
            case "DiagCross": return (double)Excel.XlPattern.xlPatternCrissCross;
            case "ThickDiagCross": return (double)Excel.XlPattern.xlPatternGrid;
            case "ThinHorzStripe": return (double)Excel.XlPattern.xlPatternLightHorizontal;
            case "ThinVertStripe": return (double)Excel.XlPattern.xlPatternLightVertical;
            case "ThinReverseDiagStripe": return (double)Excel.XlPattern.xlPatternLightDown;
            case "ThinDiagStripe": return (double)Excel.XlPattern.xlPatternLightUp;
            case "ThinHorzCross": return (double)Excel.XlPattern.xlPatternGrid;
            case "ThinDiagCross": return (double)Excel.XlPattern.xlPatternCrissCross;
            default: return null;
        }
    }

    /// <summary>
    /// Text form for the comparison keys: NaN becomes "n" and other values are rounded to four
    /// decimals, so 11.000004 and 11 give the same text.
    /// </summary>
    private static string F(double d) {
        if (double.IsNaN(d)) return "n";
        return Math.Round(d, 4).ToString("R", Inv);
    }

    // Reads what the XML does not say exactly from one cell that carries the style.
    private void SampleStyle(Style st, Excel.Range cell) {
        // General needs no Excel read; absent and "General" are treated the same.
        if (st.NumCode.Length == 0 || st.NumCode == "General") {
            st.Num = "General";
            st.NumLocal = "General";
        } else {
            (string, string) cached;
            // Cached by the XML code, so other styles with the same code reuse the first read.
            if (_numCache.TryGetValue(st.NumCode, out cached)) {
                st.Num = cached.Item1;
                st.NumLocal = cached.Item2;
            } else {
                // A non-string NumberFormat (which Excel returns for mixed ranges) falls back to
                // the XML code.
                string code = cell.NumberFormat as string ?? st.NumCode;
                string local = "";
                try {
                    // A failed local read leaves "" here, which falls back to the non-local code
                    // below.
                    local = cell.NumberFormatLocal as string ?? "";
                } catch {
                }
                st.Num = code;
                st.NumLocal = local.Length > 0 ? local : code;
                // The cache key is the XML code, not the code Excel returned.
                _numCache[st.NumCode] = (st.Num, st.NumLocal);
            }
        }
        // Font colour and fill are read from Excel, because the XML gives only a resolved colour
        // and no theme or automatic state.
        Excel.Font font = cell.Font;
        double theme = double.NaN;
        double tint = 0d;
        // A theme colour counts only when it reads positive; otherwise the tint is left at 0 and
        // the font is treated as unthemed.
        double? themeRead = CellEdit.BulkD(() => font.ThemeColor);
        if (themeRead.HasValue && themeRead.Value > 0d) {
            theme = themeRead.Value;
            tint = CellEdit.SafeD(font.TintAndShade, 0d);
        }
        // NaN here means the colour index could not be read.
        double colorIndex = CellEdit.SafeD(font.ColorIndex, double.NaN);
        // The stored RGB comes from the XML; it is forced to 0 when Excel reports automatic or the
        // XML named no colour.
        double color = colorIndex == XlAutomatic || double.IsNaN(st.FontRgb) ? 0d : st.FontRgb;
        // With no XML colour and no theme the font is recorded as automatic, whatever index Excel
        // reported.
        if (double.IsNaN(st.FontRgb) && colorIndex != XlAutomatic && double.IsNaN(theme))
            colorIndex = XlAutomatic;
        st.Font = new CellEdit.FontFace(st.FontName, st.FontSize, st.Bold ? 1 : 0, st.Italic ? 1 : 0, st.Underline, st.Strike ? 1 : 0, theme, tint, color, colorIndex);
        Excel.Interior interior = cell.Interior;
        // The "no fill" face: pattern and colour index both set to the none constant, the rest
        // zero or NaN.
        var noFill = new CellEdit.FillFace(XlNone, 0d, XlNone, double.NaN, 0d, double.NaN, double.NaN, double.NaN, double.NaN);
        // An unreadable pattern gives NaN, which is not XlNone, so the interior is read in full
        // below.
        if (CellEdit.SafeD(interior.Pattern, double.NaN) == XlNone) {
            st.Fill = noFill;
        } else {
            // A failed interior read is recorded as no fill.
            CellEdit.FillFace? read = CellEdit.FillFaceOf(interior);
            st.Fill = read ?? noFill;
            if (read.HasValue) {
                double pattern = read.Value.Pattern;
                // Gradients are read separately because the interior face does not hold stops;
                // Grad stays null for every other pattern.
                if (pattern == (double)Excel.XlPattern.xlPatternLinearGradient || pattern == (double)Excel.XlPattern.xlPatternRectangularGradient)
                    st.Grad = CellEdit.ReadGradient(cell, pattern);
            }
        }
        // The K fields are per-category comparison keys; Differ and the grouping in Category both
        // rely on equal keys meaning equal formats.
        st.KNum = st.Num + "|" + st.NumLocal;
        CellEdit.FontFace f = st.Font;
        // An automatic font colour is keyed as "auto", so the stored RGB does not matter in that
        // case.
        st.KFont = f.Name + "|" + F(f.Size) + "|" + F(f.Bold) + F(f.Italic) + "|" + F(f.Underline) + "|" + F(f.Strike) + "|"
            + F(f.ThemeColor) + "|" + F(f.Tint) + "|" + (f.ColorIndex == XlAutomatic ? "auto" : F(f.Color));
        CellEdit.AlignFace a = st.Align;
        st.KAlign = F(a.H) + "|" + F(a.V) + "|" + F(a.Wrap) + "|" + F(a.Orient) + "|" + F(a.Indent) + "|" + F(a.Shrink);
        CellEdit.FillFace fill = st.Fill;
        CellEdit.GradFill grad = st.Grad;
        // With no fill the key is just "none". Pattern colours are added only when the fill is
        // patterned, and gradient kind, angle and stops are added when a gradient was read.
        st.KFill = fill.ColorIndex == XlNone ? "none"
            : F(fill.ColorIndex) + "|" + F(fill.Color) + "|" + F(fill.Pattern) + "|" + F(fill.ThemeColor) + "|" + F(fill.Tint)
              + (fill.Patterned ? "|" + F(fill.PatColor) + "|" + F(fill.PatColorIndex) + "|" + F(fill.PatTheme) + "|" + F(fill.PatTint) : "")
              + (grad != null ? "|g" + F(grad.Kind) + "|" + F(grad.Degree) + "|" + string.Join(",", grad.Stops.Select(s => F(s.Item1) + ":" + F(s.Item2))) : "");
        st.KProt = F(st.Prot.Locked) + "|" + F(st.Prot.Hidden);
        // One entry per border slot, in slot order, with "-" for an absent edge.
        st.KBorder = string.Join("/", st.Borders.Select(b =>
            b.LineStyle == XlNone ? "-" : F(b.LineStyle) + "," + F(b.Weight) + "," + F(b.ColorIndex) + "," + F(b.Color)));
        // From here on the style can be compared, and it can donate its sample to styles in later
        // snapshots.
        st.Sampled = true;
    }

    // Samples each style not yet sampled, copying from a donor snapshot's identical style where there is one.
    private int Sample(Snapshot snap, Excel.Range area, CaptureClock clock, out string late, params Snapshot[] donors) {
        // Fills the sampled parts of each style that lacks them: a donor with the same Id and
        // Content is copied, a style no cell uses is marked Unreadable, and the rest are read from
        // the first cell that carries them. Returns the number of Excel reads made.
        late = null;
        // First grid position of each style index; Unknown and Unset lie past the array and are
        // skipped.
        var firstAt = new int[snap.Styles.Length];
        FillWith(firstAt, -1);
        for (int i = 0; i < snap.Grid.Length; i++) {
            ushort id = snap.Grid[i];
            if (id < firstAt.Length && firstAt[id] < 0) firstAt[id] = i;
        }
        int sampled = 0;
        for (int s = 0; s < snap.Styles.Length; s++) {
            Style st = snap.Styles[s];
            // Already sampled or unreadable styles cost nothing. A Style object belongs to a
            // single snapshot, so marking it here does not touch donors.
            if (st.Sampled || st.Unreadable) continue;
            Style donor = null;
            // When several donors have a match, the last donor's match is used.
            foreach (Snapshot other in donors) {
                if (other == null) continue;
                foreach (Style candidate in other.Styles) {
                    if (candidate.Sampled && candidate.Id == st.Id && candidate.Content == st.Content) {
                        donor = candidate;
                        break;
                    }
                }
            }
            if (donor != null) {
                st.CopySampleFrom(donor);
            } else if (firstAt[s] < 0) {
                st.Unreadable = true;
            } else {
                // A null clock (Seal and later reads) means no time limit. On time-out late
                // carries the reason and the count so far is returned.
                if (clock != null && JournalCap.DecideTime(clock, out late) != default)
                    return sampled;
                int at = firstAt[s];
                // Row-major position back to 1-based cell coordinates: with 4 columns, position 9
                // is row 3, column 2.
                SampleStyle(st, (Excel.Range)area.Cells[at / snap.Cols + 1, at % snap.Cols + 1]);
                sampled++;
            }
        }
        return sampled;
    }

    /// <summary>
    /// True when a row or column change at index falls within this entry's address on the same
    /// sheet.
    /// </summary>
    public bool Touches(string wbName, string wsName, bool wholeRows, int index) {
        return OnSheet(wbName, wsName) && AddrMath.Reaches(_addr, wholeRows, index);
    }

    /// <summary>
    /// Shifts the stored address for an insert or delete. A null from AddrMath means the change
    /// cannot be expressed on this address and the entry is not moved. A dry run only reports
    /// whether it could move.
    /// </summary>
    public bool Slide(string wbName, string wsName, bool wholeRows, int index, int count, bool isInsert, bool dryRun) {
        if (!OnSheet(wbName, wsName)) return false;
        string moved = AddrMath.Shift(_addr, wholeRows, index, count, isInsert);
        if (moved == null) return false;
        if (dryRun || moved == _addr) return true;
        _addr = moved;
        // Inserting 3 rows above the range moves _row down by 3; deleting them moves it back up by
        // 3.
        int by = isInsert ? count : -count;
        if (wholeRows) _row += by;
        else _col += by;
        // Set only when the address actually changed, so later restores know the cells they
        // compare against moved.
        _slid = true;
        return true;
    }

    public string What {
        get { return "formats of " + _addr + " on '" + _wsName + "'"; }
    }

    /// <summary>
    /// Rough memory estimate for the journal: a fixed 256 plus each snapshot, counting _after only
    /// when it is a separate object.
    /// </summary>
    public long ApproxBytes {
        get { return 256L + _before.Bytes + (_after != null && !ReferenceEquals(_after, _before) ? _after.Bytes : 0L); }
    }

    /// <summary>
    /// True while the workbook and sheet can still be resolved; why says what went missing.
    /// </summary>
    public bool Alive(out string why) {
        return ActionScope.Resolve(_wb, _ws, out why);
    }

    /// <summary>
    /// Names are compared case-insensitively.
    /// </summary>
    public bool OnSheet(string wbName, string wsName) {
        return string.Equals(wbName, _wbName, StringComparison.OrdinalIgnoreCase)
            && string.Equals(wsName, _wsName, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the after snapshot. An identical XML (same length and hash) reuses the before snapshot
    /// and marks the capture unchanged; otherwise the XML is parsed and sampled with the before
    /// snapshot as donor, and Changed reflects whether any cell differs. Cells whose comparison is
    /// unreadable do not count as changed.
    /// </summary>
    public void Seal() {
        Excel.Range area = Area;
        string xml = ReadXml(area) ?? throw new InvalidOperationException("the XML read failed");
        // A length check first is cheaper than hashing; both must match.
        if (xml.Length == _before.Length && Fnv(xml) == _before.Hash) {
            _after = _before;
            Changed = false;
            return;
        }
        // Throws rather than returning, so the caller sees the seal itself failed.
        Snapshot after = Parse(xml, _rows, _cols, XmlssMerges.Outside(area, _rows, _cols))
            ?? throw new InvalidOperationException("the XML could not be parsed");
        string late;
        // No clock, so sampling runs to completion; styles unchanged since the before snapshot are
        // copied, not read again.
        Sample(after, area, null, out late, _before);
        _after = after;
        int unreadable, dirty;
        Changed = Compare(_before, after, out unreadable, out dirty).Any(d => d != Diff.None);
    }

    /// <summary>
    /// True when the range currently matches the chosen side; unreadable cells are ignored, and any
    /// exception counts as no match.
    /// </summary>
    public bool Holds(Side side) {
        Snapshot want = side == Side.Before ? _before : _after;
        if (want == null) return false;
        try {
            string failure;
            int sampled;
            Snapshot now = ReadNow(out failure, out sampled);
            int unreadable;
            return now != null && !Compare(want, now, out sampled, out unreadable).Any(d => d != Diff.None);
        } catch {
            return false;
        }
    }

    /// <summary>
    /// Reads, parses and samples the range as it stands now, borrowing samples from both stored
    /// snapshots. Returns null with failure set when the read or the parse fails.
    /// </summary>
    private Snapshot ReadNow(out string failure, out int sampled) {
        failure = null;
        sampled = 0;
        Excel.Range area = Area;
        string xml = ReadXml(area);
        if (xml == null) {
            failure = "the XML read failed";
            return null;
        }
        Snapshot snap = Parse(xml, _rows, _cols, XmlssMerges.Outside(area, _rows, _cols));
        if (snap == null) {
            failure = "the XML could not be parsed";
            return null;
        }
        string late;
        sampled = Sample(snap, area, null, out late, _before, _after);
        return snap;
    }

    /// <summary>
    /// One Diff per cell of want's grid; cells with Unknown or Unset on either side stay None.
    /// unreadable counts cells whose styles could not be compared, and dirty counts cells with at
    /// least one differing category.
    /// </summary>
    private static Diff[] Compare(Snapshot want, Snapshot now, out int unreadable, out int dirty) {
        var flags = new Diff[want.Grid.Length];
        var pairs = new Dictionary<int, Diff>();
        unreadable = 0;
        dirty = 0;
        for (int i = 0; i < flags.Length; i++) {
            ushort w = want.Grid[i];
            ushort n = now.Grid[i];
            if (w >= want.Styles.Length || n >= now.Styles.Length) continue;
            // Pairs of style indexes are memoised, so Differ runs once per distinct pair: want
            // style 3 against now style 5 uses key 3<<16|5 = 196613. Both indexes are below 65536,
            // so each pair gets its own key.
            int key = w << 16 | n;
            Diff d;
            if (!pairs.TryGetValue(key, out d))
                pairs[key] = d = Differ(want.Styles[w], now.Styles[n]);
            // Unreadable cells are counted but left None, so nothing is written to them.
            if (d == Diff.Unreadable) {
                unreadable++;
            } else {
                flags[i] = d;
                if (d != Diff.None) dirty++;
            }
        }
        return flags;
    }

    /// <summary>
    /// Per-category difference between two sampled styles. Unreadable takes every bit, so callers
    /// test it with equality before looking at single bits.
    /// </summary>
    private static Diff Differ(Style a, Style b) {
        if (a.Unreadable || b.Unreadable || !a.Sampled || !b.Sampled) return Diff.Unreadable;
        // Same id and same XML content short-circuits to no difference without looking at the
        // sampled keys.
        if (a.Id == b.Id && a.Content == b.Content) return Diff.None;
        Diff d = Diff.None;
        if (a.Name != b.Name) d |= Diff.Name;
        if (a.KNum != b.KNum) d |= Diff.Number;
        if (a.KFont != b.KFont) d |= Diff.Font;
        if (a.KAlign != b.KAlign) d |= Diff.Align;
        if (a.KFill != b.KFill) d |= Diff.Fill;
        if (a.KProt != b.KProt) d |= Diff.Prot;
        if (a.KBorder != b.KBorder) d |= Diff.Border;
        return d;
    }

    /// <summary>
    /// Puts the chosen side back. It returns Already when nothing differs, Diverged when the entry
    /// moved and cells have changed since, and otherwise writes the differences, rereads, and
    /// reports Failed if any write failed or any cell still differs. note collects what happened.
    /// </summary>
    public Restored Restore(Side side, out string note, Action attempting = null) {
        note = "";
        Snapshot want = side == Side.Before ? _before : _after;
        // The opposite side, used to spot cells that changed after the capture.
        Snapshot other = side == Side.Before ? _after : _before;
        if (want == null) {
            note = What + ": the after-state was not sealed, so there is nothing to redo";
            return Restored.Failed;
        }
        try {
            string failure;
            int sampled;
            Snapshot now = ReadNow(out failure, out sampled);
            if (now == null) {
                note = What + " could not be read: " + failure;
                return Restored.Failed;
            }
            int unreadable, dirty;
            Diff[] flags = Compare(want, now, out unreadable, out dirty);
            // Only cells that differ are written; unreadable cells never count as dirty.
            if (dirty == 0) return Restored.Already;
            // A cell counts as changed since when it differs from both sides, as after an edit
            // made on top of the change.
            int changedSince = 0;
            if (other != null) {
                int otherUnreadable, otherDirty;
                Diff[] since = Compare(other, now, out otherUnreadable, out otherDirty);
                for (int i = 0; i < flags.Length; i++)
                    if (flags[i] != Diff.None && since[i] != Diff.None) changedSince++;
            }
            // After a move, changed cells may belong to someone else's edit at the old position,
            // so the entry is left alone.
            if (_slid && changedSince > 0) {
                note = string.Format("{0}: {1:N0} cell(s) changed since a row or column change moved this entry, so it was left as it is", What, changedSince);
                return Restored.Diverged;
            }
            Excel.Application app = _ws.Application;
            var failed = new List<string>();
            using (new ExcelQuiet(app, true, false, false, false, "Your format change", false)) {
                // Style names go first, then the range is reread and the flags recomputed, so the
                // category writes that follow compare against what the names produced.
                if (WriteNames(want, flags, attempting, app, failed)) {
                    Snapshot reread = ReadNow(out failure, out sampled);
                    if (reread != null) {
                        now = reread;
                        flags = Compare(want, now, out unreadable, out dirty);
                    }
                }
                // Each category is written only to cells whose flags carry that bit, grouped by
                // equal key.
                Category(want, flags, Diff.Number, s => s.KNum,
                    (r, s) => CellEdit.WriteNum(r, s.Num, new Dictionary<string, string> { [s.Num] = s.NumLocal }),
                    "number format", attempting, app, failed);
                Category(want, flags, Diff.Font, s => s.KFont, (r, s) => CellEdit.ApplyFont(r.Font, s.Font), "font", attempting, app, failed);
                Category(want, flags, Diff.Align, s => s.KAlign, (r, s) => CellEdit.ApplyAlign(r, s.Align), "alignment", attempting, app, failed);
                Category(want, flags, Diff.Fill, s => s.KFill, WriteFill, "fill", attempting, app, failed);
                Category(want, flags, Diff.Prot, s => s.KProt, (r, s) => CellEdit.ApplyProt(r, s.Prot), "protection", attempting, app, failed);
                // Borders compare against the current state too, so edges that should vanish are
                // cleared explicitly.
                WriteBorders(want, now, flags, attempting, failed);
            }
            int missed = 0;
            string first = "";
            // Final reread to check each written cell against the wanted side.
            Snapshot result = ReadNow(out failure, out sampled);
            if (result != null) {
                int leftUnreadable, leftDirty;
                Diff[] left = Compare(want, result, out leftUnreadable, out leftDirty);
                for (int i = 0; i < left.Length; i++) {
                    // Only cells that were flagged for writing and still differ count as missed.
                    if (left[i] == Diff.None || flags[i] == Diff.None) continue;
                    // A border difference that still shows the same edges, counting a neighbour's
                    // shared edge, is not a miss.
                    if (left[i] == Diff.Border && SameShown(want, result, i)) continue;
                    // Only the first miss is named in the note, e.g. "C7 (Fill)".
                    if (missed++ == 0)
                        first = string.Format("{0} ({1})", CellGeometry.A1(_row + i / _cols, _col + i % _cols), left[i]);
                }
            } else {
                failed.Add("the result could not be read back");
            }
            var parts = new List<string>();
            if (failed.Count > 0)
                parts.Add(string.Join("; ", failed.Take(3)));
            if (missed > 0)
                parts.Add(string.Format("{0:N0} cell(s) did not take their recorded format (first {1})", missed, first));
            if (changedSince > 0)
                parts.Add(string.Format("{0:N0} cell(s) had changed since and were written over", changedSince));
            if (unreadable > 0)
                parts.Add(string.Format("{0:N0} cell(s) with a format that could not be read were left as they are", unreadable));
            if (parts.Count > 0)
                note = What + ": " + string.Join(" · ", parts);
            // Cells changed since, or left unreadable, are reported but do not on their own make
            // the restore fail.
            if (failed.Count > 0 || missed > 0) return Restored.Failed;
            return Restored.Done;
        } catch (Exception e) {
            note = What + " could not be put back: " + NameDelete.FirstLine(e.Message);
            return Restored.Failed;
        }
    }

    /// <summary>
    /// Applies the wanted style name to every cell whose Name bit is set, one call per distinct
    /// name over the union of its rectangles. A failure for one name is recorded and the rest go
    /// on. Returns whether any cell needed a name, so the caller knows to reread.
    /// </summary>
    private bool WriteNames(Snapshot want, Diff[] flags, Action attempting, Excel.Application app, List<string> failed) {
        var names = new string[_rows, _cols];
        bool any = false;
        for (int i = 0; i < flags.Length; i++) {
            if ((flags[i] & Diff.Name) != 0 && want.Grid[i] < want.Styles.Length) {
                names[i / _cols, i % _cols] = want.Styles[want.Grid[i]].Name;
                any = true;
            }
        }
        if (!any) return false;
        // Groups equal names into rectangles in sheet coordinates.
        foreach (var (name, rects) in FormatRestorePlan.Group(names, _row, _col)) {
            attempting?.Invoke();
            try {
                CellEdit.SetStyleName(Painting.UnionOf(app, _ws, rects), name);
            } catch (Exception e) {
                failed.Add("style '" + name + "': " + NameDelete.FirstLine(e.Message));
            }
        }
        return true;
    }

    /// <summary>
    /// A gradient is written through its own call and must succeed; any other fill goes through the
    /// interior face.
    /// </summary>
    private static void WriteFill(Excel.Range r, Style s) {
        CellEdit.GradFill grad = s.Grad;
        if (grad != null) {
            if (!CellEdit.WriteGradient(r, grad))
                throw new InvalidOperationException("the gradient could not be restored");
        } else {
            CellEdit.ApplyFillTo(r.Interior, s.Fill);
        }
    }

    /// <summary>
    /// Writes one category: cells with the bit set are keyed by that category's key and grouped
    /// into rectangles of equal key, and each group is written once. The first failure ends the
    /// whole category and is recorded under what.
    /// </summary>
    private void Category(Snapshot want, Diff[] flags, Diff bit, Func<Style, string> key, Action<Excel.Range, Style> write,
        string what, Action attempting, Excel.Application app, List<string> failed) {
        var keys = new string[_rows, _cols];
        bool any = false;
        for (int i = 0; i < flags.Length; i++) {
            if ((flags[i] & bit) != 0 && want.Grid[i] < want.Styles.Length) {
                keys[i / _cols, i % _cols] = key(want.Styles[want.Grid[i]]);
                any = true;
            }
        }
        if (!any) return;
        try {
            // Equal keys mean equal category values, so any cell of a group can supply the Style
            // to write.
            foreach (var (_, rects) in FormatRestorePlan.Group(keys, _row, _col)) {
                attempting?.Invoke();
                var firstRect = rects[0];
                // Takes the style from the first rectangle's top-left cell, turned back from sheet
                // coordinates to a grid position.
                Style st = want.Styles[want.Grid[(firstRect.Item1 - _row) * _cols + (firstRect.Item2 - _col)]];
                // Gradient fills are written one rectangle at a time rather than over the union.
                if (bit == Diff.Fill && st.Grad != null) {
                    foreach (var rect in rects)
                        write(_ws.Range[CellGeometry.A1(rect.Item1, rect.Item2, rect.Item3, rect.Item4)], st);
                    continue;
                }
                write(Painting.UnionOf(app, _ws, rects), st);
            }
        } catch (Exception e) {
            failed.Add(what + ": " + NameDelete.FirstLine(e.Message));
        }
    }

    /// <summary>
    /// Restores borders for flagged cells in two steps: edges the wanted style lacks but the cell
    /// now shows are cleared first, then the wanted faces are written in one XML patch over the
    /// whole range. Cells next to a cleared cell are included in the patch, because clearing a
    /// shared edge can also remove the edge the neighbour shows.
    /// </summary>
    private void WriteBorders(Snapshot want, Snapshot now, Diff[] flags, Action attempting, List<string> failed) {
        var faces = new CellEdit.BorderFace[_rows, _cols][];
        var clearMasks = new string[_rows, _cols];
        var changed = new bool[_rows, _cols];
        var neighbour = new bool[_rows, _cols];
        bool any = false;
        int changedCells = 0;
        int clearedCells = 0;
        for (int i = 0; i < flags.Length; i++) {
            int r = i / _cols;
            int c = i % _cols;
            if ((flags[i] & Diff.Border) == 0 || want.Grid[i] >= want.Styles.Length || now.Grid[i] >= now.Styles.Length) continue;
            CellEdit.BorderFace[] wanted = want.Styles[want.Grid[i]].Borders;
            CellEdit.BorderFace[] shown = now.Styles[now.Grid[i]].Borders;
            changed[r, c] = true;
            any = true;
            changedCells++;
            // Bit per slot, in SlotIds order: clearing a left and a bottom edge gives mask 4 | 16
            // = 20.
            int mask = 0;
            for (int slot = 0; slot < wanted.Length; slot++)
                if (wanted[slot].LineStyle == XlNone && shown[slot].LineStyle != XlNone)
                    mask |= 1 << slot;
            // Masks are stored as text so FormatRestorePlan.Group can merge cells with equal masks
            // into rectangles.
            if (mask != 0) {
                clearMasks[r, c] = mask.ToString(Inv);
                clearedCells++;
                // Marks the four neighbours so their own borders are written again after the
                // clear.
                if (r > 0) neighbour[r - 1, c] = true;
                if (r + 1 < _rows) neighbour[r + 1, c] = true;
                if (c > 0) neighbour[r, c - 1] = true;
                if (c + 1 < _cols) neighbour[r, c + 1] = true;
            }
        }
        if (!any) return;
        // Cells neither changed nor next to a clear get NoBorderFaces in the patch.
        for (int i = 0; i < flags.Length; i++) {
            int r = i / _cols;
            int c = i % _cols;
            faces[r, c] = (changed[r, c] || neighbour[r, c]) && want.Grid[i] < want.Styles.Length
                ? want.Styles[want.Grid[i]].Borders
                : CellEdit.NoBorderFaces;
        }
        try {
            attempting?.Invoke();
            var sw = Stopwatch.StartNew();
            // Each mask group is cleared rectangle by rectangle, before the patch writes the
            // wanted edges.
            foreach (var (mask, rects) in FormatRestorePlan.Group(clearMasks, _row, _col))
                foreach (var rect in rects)
                    ClearEdges(rect, int.Parse(mask, Inv));
            long clearMs = sw.ElapsedMilliseconds;
            // One patch covers the whole range from offset 0,0 with its full size.
            CellEdit.PatchBorderGridXml(_ws, Area, 0, 0, _rows, _cols, faces, null);
            Log.Info($"{What}: borders put back - {clearedCells:N0} of {changedCells:N0} changed cells cleared in {clearMs} ms, edges written in {sw.ElapsedMilliseconds - clearMs} ms");
        } catch (Exception e) {
            failed.Add("borders: " + NameDelete.FirstLine(e.Message));
        }
    }

    // Drops the edges named by the mask (bits are border slots) over a rectangle:
    // whole runs where both opposite edges go, cell by cell for the rest.
    private void ClearEdges((int, int, int, int) rect, int mask) {
        // Works in sheet coordinates: the tuple is top row, left column, bottom row, right column.
        Excel.Range rr = _ws.Range[CellGeometry.A1(rect.Item1, rect.Item2, rect.Item3, rect.Item4)];
        void Off(Excel.XlBordersIndex id) {
            rr.Borders[id].LineStyle = Excel.XlLineStyle.xlLineStyleNone;
        }
        int rows = rect.Item3 - rect.Item1 + 1;
        int cols = rect.Item4 - rect.Item2 + 1;
        // Diagonals lie inside each cell, so clearing them over the whole rectangle clears them
        // for every cell.
        if ((mask & 1) != 0) Off(Excel.XlBordersIndex.xlDiagonalDown);
        if ((mask & 2) != 0) Off(Excel.XlBordersIndex.xlDiagonalUp);
        bool left = (mask & 4) != 0;
        bool right = (mask & 32) != 0;
        bool top = (mask & 8) != 0;
        bool bottom = (mask & 16) != 0;
        // When left and right both go, the outer edges and the inside verticals can be cleared in
        // three calls over the whole rectangle.
        if (left & right) {
            Off(Excel.XlBordersIndex.xlEdgeLeft);
            Off(Excel.XlBordersIndex.xlEdgeRight);
            // There is no inside vertical in a one-column rectangle, so that call is skipped.
            if (cols > 1) Off(Excel.XlBordersIndex.xlInsideVertical);
        }
        if (top & bottom) {
            Off(Excel.XlBordersIndex.xlEdgeTop);
            Off(Excel.XlBordersIndex.xlEdgeBottom);
            if (rows > 1) Off(Excel.XlBordersIndex.xlInsideHorizontal);
        }
        // Edges whose opposite edge stays are cleared per cell, since a rectangle-wide call
        // touches only the outer edge. Mask 20 (left and bottom) gives rest 4 | 16 = 20 and a
        // per-cell loop over both.
        int rest = (left & right ? 0 : mask & 36) | (top & bottom ? 0 : mask & 24);
        if (rest == 0) return;
        // Per-cell clearing covers only slots 2 to 5 (left, top, bottom, right); diagonals were
        // done above.
        for (int r = rect.Item1; r <= rect.Item3; r++) {
            for (int c = rect.Item2; c <= rect.Item4; c++) {
                var cell = (Excel.Range)_ws.Cells[r, c];
                for (int slot = 2; slot < 6; slot++)
                    if ((rest & 1 << slot) != 0)
                        cell.Borders[SlotIds[slot]].LineStyle = Excel.XlLineStyle.xlLineStyleNone;
            }
        }
    }

    // The edges a cell shows: its own, or where it has none, the facing edge of its neighbour.
    private CellEdit.BorderFace[] Shown(Snapshot s, int r, int c) {
        // Cloned so borrowing a neighbour's edge does not change the style's own array.
        var faces = (CellEdit.BorderFace[])s.Styles[s.Grid[r * _cols + c]].Borders.Clone();
        // Fills a missing edge from the neighbour's facing slot; neighbours outside the range or
        // without a real style give nothing.
        void Take(int slot, int nr, int nc, int nslot) {
            if (faces[slot].LineStyle != XlNone || nr < 0 || nc < 0 || nr >= _rows || nc >= _cols) return;
            ushort id = s.Grid[nr * _cols + nc];
            if (id >= s.Styles.Length) return;
            CellEdit.BorderFace face = s.Styles[id].Borders[nslot];
            if (face.LineStyle != XlNone) faces[slot] = face;
        }
        // Left takes the left neighbour's right edge, top the upper neighbour's bottom, bottom the
        // lower neighbour's top, and right the right neighbour's left.
        Take(2, r, c - 1, 5);
        Take(3, r - 1, c, 4);
        Take(4, r + 1, c, 3);
        Take(5, r, c + 1, 2);
        return faces;
    }

    /// <summary>
    /// True when cell i shows the same edges in both snapshots once shared neighbour edges are
    /// counted.
    /// </summary>
    private bool SameShown(Snapshot a, Snapshot b, int i) {
        int r = i / _cols;
        int c = i % _cols;
        // A cell without a real style on either side cannot be judged, so it is treated as the
        // same.
        if (a.Grid[i] >= a.Styles.Length || b.Grid[i] >= b.Styles.Length) return true;
        // Likewise when any in-range neighbour in a has no real style, since its shared edge is
        // unknown.
        foreach (var (nr, nc) in new[] { (r - 1, c), (r + 1, c), (r, c - 1), (r, c + 1) }) {
            if (nr >= 0 && nc >= 0 && nr < _rows && nc < _cols && a.Grid[nr * _cols + nc] >= a.Styles.Length)
                return true;
        }
        return CellEdit.FacesEqual(Shown(a, r, c), Shown(b, r, c));
    }

    /// <summary>
    /// One Style element as parsed: each part is a flat attribute map, and null means this style
    /// does not set that part, so Pick and Build look to the parent.
    /// </summary>
    private sealed class Raw {
        internal Dictionary<string, string> Align;
        internal Dictionary<string, string> Font;
        internal Dictionary<string, string> Fill;
        internal Dictionary<string, string> Num;
        internal Dictionary<string, string> Prot;
        internal List<Dictionary<string, string>> Borders;
        internal string Id = "";
        internal string Parent = "";
        internal string Name = "";
    }

    /// <summary>
    /// One resolved style. Build fills the fields from Id to PatRgb, plus Align, Prot and Borders,
    /// from the XML; Num through Grad and the K keys come from sampling Excel. Sampled is set only
    /// when the second group is filled.
    /// </summary>
    private sealed class Style {
        /// <summary>
        /// Set when the XML values could not be parsed or no cell in the snapshot uses the style;
        /// such a style is never compared.
        /// </summary>
        internal bool Unreadable;
        internal bool Sampled;
        internal string Id = "";
        internal string Content = "";
        internal string Name = "Normal";
        internal string NumCode = "";
        internal string FontName = "";
        internal double FontSize;
        internal double FontRgb = double.NaN;
        internal bool Bold;
        internal bool Italic;
        internal bool Strike;
        internal int Underline = (int)Excel.XlUnderlineStyle.xlUnderlineStyleNone;
        internal CellEdit.AlignFace Align;
        internal CellEdit.ProtFace Prot;
        /// <summary>
        /// Starts as the shared NoBorderFaces array and is replaced only when the XML names
        /// borders.
        /// </summary>
        internal CellEdit.BorderFace[] Borders = CellEdit.NoBorderFaces;
        internal string FillPattern = "";
        internal double FillRgb = double.NaN;
        internal double PatRgb = double.NaN;
        /// <summary>
        /// NumCode is the XML's code; Num and NumLocal are what Excel reports for it, and those are
        /// what get written back.
        /// </summary>
        internal string Num = "General";
        internal string NumLocal = "General";
        internal CellEdit.FontFace Font;
        internal CellEdit.FillFace Fill;
        internal CellEdit.GradFill Grad;
        internal string KNum = "";
        internal string KFont = "";
        internal string KAlign = "";
        internal string KFill = "";
        internal string KProt = "";
        internal string KBorder = "";

        /// <summary>
        /// Copies only the sampled parts and keys; the XML-derived fields are already equal because
        /// the donor matched on Id and Content.
        /// </summary>
        internal void CopySampleFrom(Style o) {
            Num = o.Num;
            NumLocal = o.NumLocal;
            Font = o.Font;
            Fill = o.Fill;
            Grad = o.Grad;
            KNum = o.KNum;
            KFont = o.KFont;
            KAlign = o.KAlign;
            KFill = o.KFill;
            KProt = o.KProt;
            KBorder = o.KBorder;
            Sampled = true;
        }
    }

    /// <summary>
    /// Grid and Styles are indexed as described in Parse; Length and Hash describe the raw XML the
    /// snapshot came from.
    /// </summary>
    private sealed class Snapshot {
        internal int Rows;
        internal int Cols;
        internal int Length;
        internal ulong Hash;
        internal ushort[] Grid = Array.Empty<ushort>();
        internal Style[] Styles = Array.Empty<Style>();
        internal long Bytes {
            // Estimate used by ApproxBytes: a 100 by 10 grid with 5 styles counts 128 + 2,000 +
            // 4,500 = 6,628 bytes.
            get { return 128L + Grid.Length * 2L + Styles.Length * 900L; }
        }
    }

    /// <summary>
    /// Per-category difference bits; a cell can carry several at once.
    /// </summary>
    [Flags]
    private enum Diff : byte {
        None = 0,
        Name = 1,
        Number = 2,
        Font = 4,
        Align = 8,
        Fill = 16,
        Prot = 32,
        Border = 64,
        /// <summary>
        /// Every bit set, so a test on any single bit is also true for it; code checks it by
        /// equality first.
        /// </summary>
        Unreadable = 255,
    }
}
}
