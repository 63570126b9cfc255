/*
 * Applies a captured style face (number format, font, fill, borders, alignment, protection and
 * include flags) to an Excel named style, and checks that the style reads back the same. Also
 * captures a title edit and runs the smart-narrow path. That path reads a window's XML Spreadsheet
 * text (ReadXmlClasses, XmlssOf) and parses it into style classes (ParseXmlClasses): a row-major
 * grid of class numbers plus each class's first cell. StampByClass and StampGrads then read a
 * value once per class and copy it to every member, and NarrowParityLog checks the result against
 * a per-cell capture. ReadNarrowMin and NarrowRoadFor decide whether the path runs at all. The
 * last helpers turn XMLSS border and colour attribute text into Excel values.
 */
using Excel = Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;

namespace Lanvino
{
    sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
    {
        // writes every captured part of a style face onto a named style; the names of the parts that could not be written are returned
        internal static List<string> ApplyStyleFace(Excel.Style st, StyleFace f)
        {
            // Each part has its own try, so a part that Excel refuses is named in the list and the
            // later parts are still written; an empty list means everything captured was applied.
            var failed = new List<string>();
            // A null NumberFormat means no number format was captured, and the style's format is
            // left untouched.
            string number = f.NumberFormat;
            if (number != null)
            {
                try
                {
                    // The local form is written only when it is non-empty and differs from the
                    // invariant one; when the two strings are identical, NumberFormat is used.
                    string local = f.NumberFormatLocal;
                    if (local != null && local.Length > 0 && !string.Equals(local, number, StringComparison.Ordinal)) st.NumberFormatLocal = local;
                    else st.NumberFormat = number;
                }
                catch { failed.Add("number format"); }
            }
            if (f.Font.HasValue)
            {
                var font = f.Font.GetValueOrDefault();
                try { ApplyFont(st.Font, font); }
                catch { failed.Add("font"); }
            }
            if (f.Fill.HasValue)
            {
                var fill = f.Fill.GetValueOrDefault();
                try { ApplyFillTo(st.Interior, fill); }
                catch { failed.Add("fill"); }
            }
            // Borders are paired with StyleEdgeIds by index, so only the first min(borders.Length,
            // StyleEdgeIds.Length) edges are written; a failing edge skips only itself, and
            // "borders" is listed once however many edges fail.
            var borders = f.Borders;
            if (borders != null)
            {
                for (int k = 0; k < borders.Length && k < StyleEdgeIds.Length; k++)
                {
                    try
                    {
                        Excel.Border edge = st.Borders[StyleEdgeIds[k]];
                        borders[k].WriteTo(edge, true);
                    }
                    catch { if (!failed.Contains("borders")) failed.Add("borders"); }
                }
            }
            if (f.Align.HasValue)
            {
                // NaN in an alignment field means that field was not captured and is skipped;
                // other values are truncated to int and cast to the Excel enum, or read as a
                // 0/nonzero flag. All seven share one try, so a throw stops the rest of the
                // alignment.
                var a = f.Align.GetValueOrDefault();
                try
                {
                    if (!double.IsNaN(a.H)) st.HorizontalAlignment = (Excel.XlHAlign)(int)a.H;
                    if (!double.IsNaN(a.V)) st.VerticalAlignment = (Excel.XlVAlign)(int)a.V;
                    if (!double.IsNaN(a.Wrap)) st.WrapText = a.Wrap != 0;
                    if (!double.IsNaN(a.Orient)) st.Orientation = (Excel.XlOrientation)(int)a.Orient;
                    if (!double.IsNaN(a.Indent)) st.IndentLevel = (int)a.Indent;
                    if (!double.IsNaN(a.Shrink)) st.ShrinkToFit = a.Shrink != 0;
                    if (!double.IsNaN(a.AddIndent)) st.AddIndent = a.AddIndent != 0;
                }
                catch { failed.Add("alignment"); }
            }
            if (f.Prot.HasValue)
            {
                var p = f.Prot.GetValueOrDefault();
                try
                {
                    // The same NaN rule applies here: 0 becomes false and any other captured
                    // number true.
                    if (!double.IsNaN(p.Locked)) st.Locked = p.Locked != 0;
                    if (!double.IsNaN(p.Hidden)) st.FormulaHidden = p.Hidden != 0;
                }
                catch { failed.Add("protection"); }
            }
            // every flag is attempted even after one failed
            if (!(SetFlag(v => st.IncludeNumber = v, f.IncNumber)
                & SetFlag(v => st.IncludeFont = v, f.IncFont)
                & SetFlag(v => st.IncludeAlignment = v, f.IncAlignment)
                & SetFlag(v => st.IncludeBorder = v, f.IncBorder)
                & SetFlag(v => st.IncludePatterns = v, f.IncPatterns)
                & SetFlag(v => st.IncludeProtection = v, f.IncProtection)))
            {
                // One entry covers all six flags; SetFlag counts an uncaptured (null) flag as
                // success, so only a throwing setter leads here.
                failed.Add("include flags");
            }
            return failed;
        }

        // true when every captured part of the face reads back equal from the named style
        internal static bool StyleMatches(Excel.Style st, StyleFace f)
        {
            // Any exception while reading the style ends the check as a mismatch instead of
            // reaching the caller.
            try
            {
                string number = f.NumberFormat;
                // Only the invariant NumberFormat is compared, even when ApplyStyleFace wrote
                // NumberFormatLocal.
                if (number != null && st.NumberFormat != number) return false;
                if (f.Font.HasValue)
                {
                    // A font or fill that FontFaceOf or FillFaceOf returns without a value counts
                    // as a mismatch.
                    var haveFont = FontFaceOf(st.Font);
                    if (!haveFont.HasValue || !haveFont.GetValueOrDefault().SameAs(f.Font.GetValueOrDefault())) return false;
                }
                if (f.Fill.HasValue)
                {
                    var haveFill = FillFaceOf(st.Interior);
                    if (!haveFill.HasValue || !haveFill.GetValueOrDefault().SameAs(f.Fill.GetValueOrDefault())) return false;
                }
                var borders = f.Borders;
                if (borders != null)
                {
                    // Edges are paired with StyleEdgeIds by index exactly as in ApplyStyleFace, so
                    // the same edges are checked that were written.
                    for (int k = 0; k < borders.Length && k < StyleEdgeIds.Length; k++)
                    {
                        var haveEdge = BorderFace.ReadFrom(st.Borders[StyleEdgeIds[k]]);
                        if (!haveEdge.SameAs(borders[k])) return false;
                    }
                }
                if (f.Align.HasValue)
                {
                    // The style's current alignment is packed into an AlignFace with NaN as
                    // SafeD's fallback, the same marker the captured face uses for fields it did
                    // not hold, before SameAs compares them.
                    var haveAlign = new AlignFace(SafeD(st.HorizontalAlignment, double.NaN), SafeD(st.VerticalAlignment, double.NaN),
                        SafeD(st.WrapText, double.NaN), SafeD(st.Orientation, double.NaN), SafeD(st.IndentLevel, double.NaN),
                        SafeD(st.ShrinkToFit, double.NaN), SafeD(st.AddIndent, double.NaN));
                    if (!haveAlign.SameAs(f.Align.GetValueOrDefault())) return false;
                }
                if (f.Prot.HasValue)
                {
                    var haveProt = new ProtFace(SafeD(st.Locked, double.NaN), SafeD(st.FormulaHidden, double.NaN));
                    if (!haveProt.SameAs(f.Prot.GetValueOrDefault())) return false;
                }
                // The && chain stops at the first flag that differs, unlike the write path, which
                // must visit every flag.
                return FlagSame(() => st.IncludeNumber, f.IncNumber)
                    && FlagSame(() => st.IncludeFont, f.IncFont)
                    && FlagSame(() => st.IncludeAlignment, f.IncAlignment)
                    && FlagSame(() => st.IncludeBorder, f.IncBorder)
                    && FlagSame(() => st.IncludePatterns, f.IncPatterns)
                    && FlagSame(() => st.IncludeProtection, f.IncProtection);
            }
            catch { return false; }
        }

        private static bool FlagSame(Func<bool> read, bool? want)
        {
            // A flag the face did not capture matches whatever the style holds; a read that throws
            // counts as a mismatch.
            if (!want.HasValue) return true;
            bool w = want.GetValueOrDefault();
            try { return read() == w; }
            catch { return false; }
        }

        private static bool? TryFlag(Func<bool> read)
        {
            // Gives null instead of a value when the read throws, so an unreadable flag stays
            // distinct from false.
            try { return read(); }
            catch { return null; }
        }

        private static bool SetFlag(Action<bool> write, bool? v)
        {
            // A null value is a no-op that still reports success; false means only that the setter
            // threw.
            if (v.HasValue)
            {
                try { write(v.GetValueOrDefault()); }
                catch { return false; }
            }
            return true;
        }

        // a refusal is logged here; the caller shows only the generic reason
        internal static IAction CaptureTitle(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range cell, bool banner, string label, out string refusal)
        {
            refusal = null;
            // The address is taken relative in A1 style, for example "B3" rather than "$B$3". On
            // any exception the result is null, refusal holds a fixed message, and the exception
            // goes to the log under the label.
            try { return new TitleEdit(wb, ws, cell.get_Address(false, false, Excel.XlReferenceStyle.xlA1), banner, label); }
            catch (Exception e) { refusal = "the title's content or formatting could not be captured"; Log.Error(label + ": capture refused", e); return null; }
        }

        // LANVINO_SMART_NARROW_MIN_CELLS > the smallest window in cells at which the smart
        // narrow runs at all; "off" disables the road entirely, an unparseable value keeps the default
        private static long ReadNarrowMin()
        {
            var v = Environment.GetEnvironmentVariable("LANVINO_SMART_NARROW_MIN_CELLS");
            if (string.IsNullOrWhiteSpace(v)) return DefaultNarrowMinCells;
            // "off" sets the threshold to long.MaxValue, so the cells < NarrowMinCells test in
            // NarrowRoadFor turns down any smaller window.
            if (string.Equals(v, "off", StringComparison.OrdinalIgnoreCase)) return long.MaxValue;
            long n;
            // NumberStyles.None accepts plain digits only, so " 500", "+500", "-1" or a number too
            // large for long fall back to DefaultNarrowMinCells; "500" gives 500.
            return long.TryParse(v, System.Globalization.NumberStyles.None,
                System.Globalization.CultureInfo.InvariantCulture, out n) ? n : DefaultNarrowMinCells;
        }

        private static bool NarrowRoadFor(long cells, Cats mask)
        {
            // A window smaller than the threshold never takes the road.
            if (cells < NarrowMinCells) return false;
            if (!NarrowStylesOnly) return true;
            // With NarrowStylesOnly set, exactly three masks stay off the road: alignment alone,
            // number with font together, and protection alone; any other mask, such as Align |
            // Font, still takes it.
            return mask != Cats.Align && mask != (Cats.Number | Cats.Font) && mask != Cats.Prot;
        }

        // the read and the parse are timed separately and reported on the result
        private static CellEdit.XmlClasses ReadXmlClasses(Excel.Range area, int rows, int cols)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // A missing XML text and a failed parse both give null, so the caller has one signal
            // for no classes.
            var xml = XmlssOf(area);
            if (xml == null) return null;
            long getTicks = sw.ElapsedTicks;
            var withinReach = ParseXmlClasses(xml, rows, cols, XmlssMerges.Outside(area, rows, cols));
            if (withinReach == null) return null;
            withinReach.Chars = xml.Length;
            // Ticks become microseconds through Stopwatch.Frequency: with a frequency of
            // 10,000,000, 25,000 ticks report 2,500. The parse time is the ticks elapsed after the
            // read mark.
            withinReach.GetMicros = getTicks * 1000000 / System.Diagnostics.Stopwatch.Frequency;
            withinReach.ParseMicros = (sw.ElapsedTicks - getTicks) * 1000000 / System.Diagnostics.Stopwatch.Frequency;
            return withinReach;
        }

        // reads the leaf once per class, off its first member, and copies it to every member;
        // cells without a class are read one by one
        private static void StampByClass<T>(Excel.Range area, CellEdit.XmlClasses x, T[,] into, Func<Excel.Range, int, int, T> leaf)
        {
            int cols = x.Cols;
            // One read value per class, indexed like x.First.
            var cls = new T[x.Count];
            for (int c = 0; c < x.Count; c++)
            {
                int f = x.First[c];
                // A class with no first member (First is -1) has no cell in the window and is not
                // read.
                if (f < 0) continue;
                // Grid and First hold flat row-major indices over x.Cols columns; with cols = 4,
                // index 9 is row 2, column 1, read through Cells[3, 2] because Cells is 1-based.
                int row = f / cols, col = f % cols;
                cls[c] = leaf((Excel.Range)area.Cells[row + 1, col + 1], row, col);
            }
            for (int p = 0; p < x.Grid.Length; p++)
            {
                int s = x.Grid[p];
                int row = p / cols, col = p % cols;
                // A negative grid entry is a cell with its own formatting, read directly instead
                // of copied.
                if (s >= 0) into[row, col] = cls[s];
                else into[row, col] = leaf((Excel.Range)area.Cells[row + 1, col + 1], row, col);
            }
        }

        // every member of a class takes the gradient fill captured at the class's first member
        private static void StampGrads(CellEdit.XmlClasses x, CellEdit.FormatCapture fmt)
        {
            var grads = fmt.Grads;
            // Nothing is spread when no gradient was captured.
            if (grads == null || grads.Count <= 0) return;
            int cols = x.Cols;
            for (int p = 0; p < x.Grid.Length; p++)
            {
                int c = x.Grid[p];
                // Cells with their own formatting are skipped, as is the class's first member,
                // which already holds its gradient.
                if (c < 0) continue;
                int f = x.First[c];
                if (f == p) continue;
                int fr = f / cols, fc = f % cols;
                GradFill g;
                // Keys are 0-based (row, column); a member whose first cell has no gradient keeps
                // any entry it had. With cols = 4, a first member at index 1, key (0,1), passes
                // its gradient to index 6, key (1,2).
                if (grads.TryGetValue((fr, fc), out g)) grads[(p / cols, p % cols)] = g;
            }
        }

        // compares the per-cell capture with the class-collapsed capture and logs the outcome; never throws
        private static void NarrowParityLog(Excel.Worksheet ws, Excel.Range area, int rows, int cols, CellEdit.XmlClasses x, CellEdit.FormatCapture fmt, CaptureClock clock)
        {
            // The check is handed to clock.Off as a delegate; ParityScope carries the window, its
            // classes and the capture.
            clock.Off(() => new ParityScope { area = area, cols = cols, rows = rows, x = x, fmt = fmt, ws = ws }.Check());
        }

        // internal exports for ScriptHost replay tooling only -- not an API surface.
        internal static CellEdit.XmlClasses ParseXmlClasses(string xml, int rows, int cols, MergeOutside outside)
        {
            const string SsNs = "urn:schemas-microsoft-com:office:spreadsheet";
            try
            {
                // DTD processing is prohibited and no resolver is set, so no external entities are
                // fetched; CheckCharacters is off so characters outside the XML ranges do not end
                // the read.
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    IgnoreWhitespace = true,
                    IgnoreComments = true,
                    XmlResolver = null,
                    CheckCharacters = false,
                };
                using (var r = System.Xml.XmlReader.Create(new System.IO.StringReader(xml), settings))
                {
                    // class numbering: one per DISTINCT StyleID value
                    var classOf = new System.Collections.Generic.Dictionary<string, int>(System.StringComparer.Ordinal);
                    // Class numbers are dense and given in order of first appearance, compared
                    // ordinally: the first StyleID seen gets 0, the next new one 1, and a repeated
                    // ID reuses its number.
                    int ClassOf(string id) { int k; if (!classOf.TryGetValue(id, out k)) classOf[id] = k = classOf.Count; return k; }
                    // -2 = not yet read, -1 = the cell's own (unfoldable or merged) formatting, else the class number
                    var cell = new int[(long)rows * cols];
                    // Every cell starts at -2 so the final pass can tell a cell no Cell element
                    // placed from one already resolved.
                    for (int i = 0; i < cell.Length; i++) cell[i] = -2;
                    // Column and row classes are 1-based like the XML Index attributes, with -1
                    // for no StyleID.
                    var col = new int[cols + 2];
                    var row = new int[rows + 2];
                    for (int i = 0; i < col.Length; i++) col[i] = -1;
                    for (int i = 0; i < row.Length; i++) row[i] = -1;
                    // bound marks cells covered by another cell's merge, so a later Cell anchored
                    // there cannot overwrite the -1 the merge left.
                    var bound = new bool[rows + 2, cols + 2];
                    var cur = new XmlssCursor(outside);
                    int width = 0, tableClass = -1;
                    bool sawTable = false;
                    while (r.Read())
                    {
                        // Reading stops at the end of the first Table; anything after it is
                        // ignored.
                        if (r.NodeType == System.Xml.XmlNodeType.EndElement && r.LocalName == "Table") break;
                        if (r.NodeType != System.Xml.XmlNodeType.Element) continue;
                        switch (r.LocalName)
                        {
                            case "Table":
                                sawTable = true;
                                string tsid = r.GetAttribute("StyleID", SsNs) ?? "";
                                // A Table without a StyleID takes the class of the ID "Default".
                                tableClass = ClassOf(tsid.Length > 0 ? tsid : "Default");
                                break;
                            case "Column":
                            {
                                var index = XmlssCursor.Num(r.GetAttribute("Index", SsNs));
                                var span = XmlssCursor.Num(r.GetAttribute("Span", SsNs));
                                // A Column whose Index or Span gives no number makes the whole
                                // parse return null.
                                if (!index.HasValue || !span.HasValue) return null;
                                // An index of 0 or less continues after the last column covered.
                                // The range lo..lo+span covers span + 1 columns: Index 3 with Span
                                // 1 gives lo = 3 and width = 4, and the next unindexed Column
                                // starts at 5.
                                int lo = index.Value > 0 ? index.Value : width + 1;
                                width = lo + span.Value;
                                string sid = r.GetAttribute("StyleID", SsNs) ?? "";
                                if (sid.Length > 0)
                                {
                                    int cl = ClassOf(sid);
                                    // Columns past the window are not stored.
                                    for (int c = lo; c <= width && c <= cols; c++) col[c] = cl;
                                }
                                break;
                            }
                            case "Row":
                                // The cursor turns Index and Span into the row range First..Last;
                                // a failure ends the parse with null.
                                if (!cur.Row(r.GetAttribute("Index", SsNs), r.GetAttribute("Span", SsNs))) return null;
                                int rf = cur.First, rl = cur.Last;
                                string rsid = r.GetAttribute("StyleID", SsNs) ?? "";
                                // The row's class applies to each row of its span inside the
                                // window; -1 marks a row without a StyleID.
                                int cl2 = rsid.Length > 0 ? ClassOf(rsid) : -1;
                                for (int rr = rf; rr <= rl && rr <= rows; rr++) row[rr] = cl2;
                                // A row starting below the window, or with no children,
                                // contributes only its row class.
                                if (rf > rows || r.IsEmptyElement) break;
                                // Cells are collected first and applied afterwards, because a Row
                                // with a span stands for several rows sharing the same cells.
                                var cells = new System.Collections.Generic.List<(XmlssPlace place, int cls, bool complex)>();
                                using (var sub = r.ReadSubtree())
                                {
                                    // The first Read lands on the Row element itself, the second
                                    // on its first child.
                                    sub.Read();
                                    bool more = sub.Read();
                                    while (more && !sub.EOF && sub.NodeType != System.Xml.XmlNodeType.EndElement)
                                    {
                                        // Anything other than a Cell element is skipped with its
                                        // subtree.
                                        if (sub.NodeType != System.Xml.XmlNodeType.Element || sub.LocalName != "Cell") { sub.Skip(); continue; }
                                        XmlssPlace place;
                                        // The cursor places the cell from Index, MergeAcross and
                                        // MergeDown; a failed or unknown place ends the parse with
                                        // null.
                                        if (!cur.Cell(sub.GetAttribute("Index", SsNs), sub.GetAttribute("MergeAcross", SsNs), sub.GetAttribute("MergeDown", SsNs), out place) || !place.Known)
                                        {
                                            return null;
                                        }
                                        string csid = sub.GetAttribute("StyleID", SsNs) ?? "";
                                        bool hasData = false;
                                        {
                                            // a child other than Data, NamedCell or Comment marks the cell unfoldable
                                            int sd = sub.Depth;
                                            // An empty Cell element has no children to inspect, so
                                            // the single Read past it is enough.
                                            bool plainCell = !sub.IsEmptyElement;
                                            sub.Read();
                                            if (plainCell)
                                            {
                                                while (!sub.EOF && sub.Depth > sd)
                                                {
                                                    if (sub.NodeType == System.Xml.XmlNodeType.Element)
                                                    {
                                                        // Comment is skipped whole so its inner elements are
                                                        // not inspected.
                                                        if (sub.LocalName == "Comment") { sub.Skip(); continue; }
                                                        // hasData is set by any child other than Data or
                                                        // NamedCell and becomes the cell's complex flag.
                                                        if (sub.LocalName != "Data" && sub.LocalName != "NamedCell") hasData = true;
                                                    }
                                                    sub.Read();
                                                }
                                                sub.Read(); // consume the Cell end element
                                            }
                                            // -3 marks a cell with no StyleID of its own, resolved
                                            // below through inheritance.
                                            cells.Add((place, csid.Length > 0 ? ClassOf(csid) : -3, hasData));
                                        }
                                    }
                                }
                                // a cell without its own StyleID inherits the row class, then the column class, then the table class
                                for (int rr = rf; rr <= rl && rr <= rows; rr++)
                                foreach (var (place, cls, complex) in cells)
                                {
                                    int bc = place.Col, ba = place.Across, bd = place.Down;
                                    if (bc > cols) continue;
                                    // For a -3 cell the row class wins over the column class: in a
                                    // row of class 2 it takes 2 even when its column has class 5.
                                    int cc = cls == -3 ? (cl2 >= 0 ? cl2 : (col[bc] >= 0 ? col[bc] : tableClass)) : cls;
                                    // With cols = 4, row 3, column 2 lands at (3 - 1) * 4 + (2 -
                                    // 1) = 9.
                                    long idx = (long)(rr - 1) * cols + (bc - 1);
                                    // An anchor not covered by an earlier merge takes its class,
                                    // or -1 when it is complex.
                                    if (place.Anchor && !bound[rr, bc]) cell[idx] = complex ? -1 : cc;
                                    // Every cell a merge covers becomes -1 and bound, with the
                                    // anchor left out only when the place is an anchor;
                                    // MergeAcross 1 and MergeDown 1 at row 2, column 3 mark (2,4),
                                    // (3,3) and (3,4).
                                    if (ba != 0 || bd != 0 || !place.Anchor)
                                    {
                                        for (int dr = 0; dr <= bd; dr++) for (int dc = 0; dc <= ba; dc++)
                                        {
                                            if (dr == 0 && dc == 0 && place.Anchor) continue;
                                            int tr = rr + dr, tc = bc + dc;
                                            // Parts of a merge beyond the window are dropped.
                                            if (tr > rows || tc > cols) continue;
                                            bound[tr, tc] = true;
                                            cell[(long)(tr - 1) * cols + (tc - 1)] = -1;
                                        }
                                    }
                                }
                                break;
                        }
                    }
                    // Text without a Table element gives no classes.
                    if (!sawTable) return null;
                    var classCount = classOf.Count;
                    int ownCells = 0;
                    for (int rr = 1; rr <= rows; rr++)
                    for (int cc = 1; cc <= cols; cc++)
                    {
                        long id = (long)(rr - 1) * cols + (cc - 1);
                        // Cells no Cell element placed follow the same order: row class, then
                        // column class, then table class.
                        if (cell[id] == -2) cell[id] = row[rr] >= 0 ? row[rr] : (col[cc] >= 0 ? col[cc] : tableClass);
                        // ownCells counts cells that must be read one by one: merged or complex
                        // ones.
                        if (cell[id] == -1) ownCells++;
                    }
                    var first = new int[classCount];
                    for (int c = 0; c < first.Length; c++) first[c] = -1;
                    // First holds the lowest flat index of each class; a class used only outside
                    // the window, or only by own-formatting cells, keeps -1.
                    for (int i = 0; i < cell.Length; i++) if (cell[i] >= 0 && first[cell[i]] < 0) first[cell[i]] = i;
                    return new CellEdit.XmlClasses { Rows = rows, Cols = cols, Count = classCount, OwnCells = ownCells, Grid = cell, First = first };
                }
            }
            catch (Exception e)
            {
                // Any exception is logged with its type and message and turned into null.
                Log.Info($"[smart-narrow] the XML classes were not read ({e.GetType().Name}: {e.Message}); logged only, the descent runs");
                return null;
            }
        }

        private static string XmlssOf(Excel.Range area)
        {
            // A throw, or a value that is not a string, gives null.
            try { return area.get_Value(Excel.XlRangeValueDataType.xlRangeValueXMLSpreadsheet) as string; }
            catch { return null; }
        }

        internal static System.Nullable<double> LineStyleOf(string name)
        {
            // XMLSS line-style names map to XlLineStyle values carried as double; any other name
            // gives null.
            if (name == "Continuous") return (double)Excel.XlLineStyle.xlContinuous;
            if (name == "Dash") return (double)Excel.XlLineStyle.xlDash;
            if (name == "DashDot") return (double)Excel.XlLineStyle.xlDashDot;
            if (name == "DashDotDot") return (double)Excel.XlLineStyle.xlDashDotDot;
            if (name == "Dot") return (double)Excel.XlLineStyle.xlDot;
            if (name == "Double") return (double)Excel.XlLineStyle.xlDouble;
            if (name == "SlantDashDot") return (double)Excel.XlLineStyle.xlSlantDashDot;
            return null;
        }
        internal static System.Nullable<double> WeightOf(string w)
        {
            // An empty Weight counts as hairline; any text other than "1", "2" or "3" gives null.
            if (w == "") return (double)Excel.XlBorderWeight.xlHairline;
            if (w == "1") return (double)Excel.XlBorderWeight.xlThin;
            if (w == "2") return (double)Excel.XlBorderWeight.xlMedium;
            if (w == "3") return (double)Excel.XlBorderWeight.xlThick;
            return null;
        }
        internal static bool ColorOf(string hex, out double colorIndex, out double color)
        {
            // An empty string returns true with these defaults: automatic colour index and color
            // 0.
            colorIndex = (double)Excel.XlColorIndex.xlColorIndexAutomatic; color = 0;
            if (hex.Length == 0) return true;
            // Only the "#RRGGBB" form is accepted; another length or a missing '#' returns false,
            // as does non-hex text through the catch.
            if (hex.Length != 7 || hex[0] != '#') return false;
            try
            {
                int r = Convert.ToInt32(hex.Substring(1, 2), 16);
                int g = Convert.ToInt32(hex.Substring(3, 2), 16);
                int b = Convert.ToInt32(hex.Substring(5, 2), 16);
                colorIndex = 0;
                // Red is packed lowest, as Excel's Color expects: "#FF8000" gives 255 + 128 * 256
                // = 33023. colorIndex moves off automatic to 0.
                color = r + g * 256 + b * 65536;
                return true;
            }
            catch { return false; }
        }
        internal static int EdgeSlotOf(string position)
        {
            // The six XMLSS border positions map to slots 0 to 5; any other position gives -1.
            switch (position)
            {
                case "DiagonalLeft": return 0; case "DiagonalRight": return 1;
                case "Left": return 2; case "Top": return 3; case "Bottom": return 4; case "Right": return 5;
            }
            return -1;
        }
    }
}
