/*
 * Copies cell formats from a source range to a target range by reading the source's XML
 * Spreadsheet (XMLSS) text, and rebuilds a per-place grid of border faces from that XML so the
 * copy can be checked. XmlssBorderFaces resolves style inheritance and layers the table, column,
 * row and cell styles into that grid. CopySnapshotFormats walks the source rows once to collect
 * rich-text cells, merges and per-style reading orders. It then writes faces, characters, reading
 * order, merges and borders in that order, and verifies the borders against the source grid. It
 * finishes with CopySnapshotSizes for column widths and row heights, and the attempting callback
 * is invoked before each write to the target.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;
using System.Xml;
using System.Globalization;

namespace Lanvino;

internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
{
    /// <summary>
    /// Returns a rows×cols grid of border-face arrays read from the area's XMLSS, or null in these
    /// cases: the XML is missing, a border or place attribute cannot be parsed, a merged place is
    /// unknown, or any exception is thrown. Later layers override earlier ones: the table style (or
    /// Default), then column, then row, then cell. A null entry marks a place covered by a merge
    /// whose anchor holds the faces.
    /// </summary>
    private static BorderFace[,][]? XmlssBorderFaces(Excel.Range area, int rows, int cols)
    {
        // Reads an unsigned integer attribute: an empty value means 0 (absent), digits parse, and
        // anything else (a sign, letters) gives null so the caller can treat the layout as
        // unreadable.
        System.Nullable<int> Num(System.Xml.XmlElement element, string attr)
        {
            var text = element.GetAttribute(attr, SsNs);
            if (text.Length == 0) { return 0; }
            int value;
            if (!System.Int32.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out value)) { return null; }
            return value;
        }

        var xml = XmlssOf(area);
        if (xml == null) { return null; }
        try
        {
            Dictionary<string, BorderFace[]> styleFaces;
            // DTD processing is prohibited and no resolver is set, so the text cannot pull in
            // external entities or documents.
            var doc = new XmlDocument { XmlResolver = null };
            var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xml), settings)) { doc.Load(reader); }
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("ss", SsNs);
            // Maps each style ID to its Parent ID and its own faces; faces stay null when the
            // style has no Borders element, meaning they are inherited from the parent.
            var styles = new Dictionary<string, (string, BorderFace[])>(StringComparer.Ordinal);
            var styleNodes = doc.SelectNodes("//ss:Styles/ss:Style", ns);
            if (styleNodes != null)
            {
                foreach (var style in styleNodes.Cast<System.Xml.XmlElement>())
                {
                    // A Borders element with no Border children means explicitly no borders, so it
                    // gets the shared empty array instead of null.
                    var faces = style.SelectSingleNode("ss:Borders", ns) == null ? (BorderFace[]?)null : NoBorderFaces;
                    var borders = style.SelectNodes("ss:Borders/ss:Border", ns);
                    if (borders != null)
                    {
                        foreach (var border in borders.Cast<System.Xml.XmlElement>())
                        {
                            // A single unrecognized position, line style, weight or color makes
                            // the whole read fail rather than give a partial grid.
                            var slot = EdgeSlotOf(border.GetAttribute("Position", SsNs));
                            var lineStyle = LineStyleOf(border.GetAttribute("LineStyle", SsNs));
                            var weight = WeightOf(border.GetAttribute("Weight", SsNs));
                            if (slot < 0 || !lineStyle.HasValue || !weight.HasValue) { return null; }
                            double color, colorIndex;
                            if (!ColorOf(border.GetAttribute("Color", SsNs), out color, out colorIndex)) { return null; }
                            // The shared empty array is cloned before its first write, so other
                            // styles that point at it are not changed.
                            if (faces == null || faces == NoBorderFaces) { faces = (BorderFace[])NoBorderFaces.Clone(); }
                            faces[slot] = new BorderFace(lineStyle.Value, weight.Value, color, colorIndex);
                        }
                    }
                    // A later style with the same ID overwrites the earlier entry; faces may still
                    // be null here and are resolved below.
                    styles[style.GetAttribute("ID", SsNs)] = (style.GetAttribute("Parent", SsNs), faces!);
                }
            }
            // Styles that resolve to nothing fall back to the Default style's faces, or to the
            // empty array when Default is absent or has no Borders.
            var defaults = styles.TryGetValue("Default", out var found) ? (found.Item2 ?? NoBorderFaces) : NoBorderFaces;
            styleFaces = new Dictionary<string, BorderFace[]>(styles.Count, StringComparer.Ordinal);
            foreach (var entry in styles)
            {
                var resolved = entry.Value;
                // Follows the Parent chain for up to 8 steps until an ancestor has its own faces;
                // a missing parent ends the walk with null. Example: A→B→C where only C has
                // Borders resolves A to C's faces, while a cycle A→B→A stops after 8 steps and
                // falls back to defaults.
                for (int depth = 0; depth < 8 && resolved.Item2 == null && resolved.Item1.Length > 0; depth++)
                    resolved = styles.TryGetValue(resolved.Item1, out var parent) ? parent : ("", null);
                styleFaces[entry.Key] = resolved.Item2 ?? defaults;
            }
            var tableFaces = defaults;
            BorderFace[]? FacesOf(System.Xml.XmlElement e) => StyleBorders(e, styleFaces);
            // Indexed by 1-based column, so slot 0 is unused; null means no column style sets
            // borders there.
            BorderFace[]?[] columnFaces = new BorderFace[]?[cols + 1];
            var table = doc.SelectSingleNode("//ss:Table", ns) as System.Xml.XmlElement;
            if (table != null)
            {
                tableFaces = FacesOf(table) ?? defaults;
                var lastColumn = 0;
                foreach (var column in table.SelectNodes("ss:Column", ns)!.Cast<System.Xml.XmlElement>())
                {
                    var index = Num(column, "Index");
                    var span = Num(column, "Span");
                    // Once a Column's Index or Span is unreadable, later columns cannot be placed.
                    // That only matters if some style resolved to an array other than the shared
                    // empty one; otherwise the remaining columns are skipped.
                    if (index == null || span == null)
                    {
                        if (styleFaces.Values.Any(f => f != NoBorderFaces)) { return null; }
                        break;
                    }
                    // Index 0 (absent) continues after the previous column, and Span counts extra
                    // columns: Index 3 Span 2 covers columns 3 to 5 and sets lastColumn to 5.
                    var start = index.Value > 0 ? index.Value : lastColumn + 1;
                    lastColumn = start + span.Value;
                    var faces = FacesOf(column);
                    if (faces != null) { for (int c = start; c <= lastColumn && c <= cols; c++) columnFaces[c] = faces; }
                }
            }
            // Every place starts with its column's faces, or the table's faces when no column
            // style applies; rows and cells then override.
            var grid = new BorderFace[rows, cols][];
            for (int c = 0; c < cols; c++)
            {
                var faces = columnFaces[c + 1] ?? tableFaces;
                for (int r = 0; r < rows; r++) grid[r, c] = faces;
            }
            var rowNodes = doc.SelectNodes("//ss:Table/ss:Row", ns);
            if (rowNodes == null) return grid;
            // Marks places inside a merged area other than its anchor, 1-based with spare room.
            // Row styles from later rows must not overwrite these places.
            var covered = new bool[rows + 2, cols + 2];
            // The cursor, seeded from XmlssMerges.Outside, turns each row's and cell's Index, Span
            // and merge attributes into positions, and reports failure, unknown places and
            // non-anchor places.
            var cursor = new XmlssCursor(XmlssMerges.Outside(area, rows, cols));
            foreach (var rowElement in rowNodes.Cast<System.Xml.XmlElement>())
            {
                if (!cursor.Row(rowElement.GetAttribute("Index", SsNs), rowElement.GetAttribute("Span", SsNs))) return null;
                var firstRow = cursor.First;
                var lastRow = cursor.Last;
                if (firstRow > rows) break;
                var rowFaces = FacesOf(rowElement);
                // A row style replaces the faces of every place in its rows, except places already
                // covered by a merge from an earlier row.
                if (rowFaces != null)
                {
                    for (int r = firstRow; r <= lastRow && r <= rows; r++)
                    for (int c = 1; c <= cols; c++) if (!covered[r, c]) grid[r - 1, c - 1] = rowFaces;
                }
                // Cells are placed once per Row element, then applied to every row of that
                // element's Span.
                var cells = new List<(XmlssPlace Where, BorderFace[]? Faces)>();
                foreach (var cell in rowElement.SelectNodes("ss:Cell", ns)!.Cast<System.Xml.XmlElement>())
                {
                    if (!cursor.Cell(cell.GetAttribute("Index", SsNs), cell.GetAttribute("MergeAcross", SsNs),
                                   cell.GetAttribute("MergeDown", SsNs), out var place))
                        return null;
                    // An unknown place means a merged area at the area's edge could not be
                    // resolved, so no grid is returned.
                    if (!place.Known) return null;
                    cells.Add((place, FacesOf(cell)));
                }
                for (int r = firstRow; r <= lastRow && r <= rows; r++)
                    foreach (var (place, cellFaces) in cells)
                    {
                        int col = place.Col, across = place.Across, down = place.Down;
                        if (col > cols) continue;
                        // Only an anchor takes its cell style's faces, and only where no earlier
                        // merge covers it.
                        if (cellFaces != null && place.Anchor && !covered[r, col]) grid[r - 1, col - 1] = cellFaces;
                        if (across == 0 && down == 0 && place.Anchor) continue;
                        // A non-anchor place, whose merge starts outside the area, nulls its own
                        // position too; an anchor skips only its own. Example: an anchor at (2,3)
                        // with MergeAcross 1 and MergeDown 1 covers (2,4), (3,3) and (3,4).
                        for (int dr = 0; dr <= down; dr++)
                        for (int dc = 0; dc <= across; dc++)
                        {
                            if (dr == 0 && dc == 0 && place.Anchor) continue;
                            int wr = r + dr, wc = col + dc;
                            // Parts of a merge that fall past the area are clipped.
                            if (wr > rows || wc > cols) continue;
                            covered[wr, wc] = true;
                            grid[wr - 1, wc - 1] = null; // the covering cell decides the faces underneath it
                        }
                    }
            }
            return grid;
        }
        catch { return null; }
    }

    /// <summary>
    /// Compares the first CellEdgeIds.Length faces pairwise with SameAs, so both arrays need at
    /// least that many entries.
    /// </summary>
    internal static bool FacesEqual(BorderFace[] a, BorderFace[] b)
    {
        for (int edge = 0; edge < CellEdgeIds.Length; edge++) if (!a[edge].SameAs(b[edge])) return false;
        return true;
    }

    /// <summary>
    /// Two gradients match when both are null, or when both are present with equal Kind, Degree,
    /// RL, RR, RT and RB values and the same Stops sequence.
    /// </summary>
    private static bool SameSnapshotGradient(GradFill? a, GradFill? b)
    {
        if (a == null) return b == null;
        return b != null && Eq(a.Kind, b.Kind) && Eq(a.Degree, b.Degree) &&
               Eq(a.RL, b.RL) && Eq(a.RR, b.RR) && Eq(a.RT, b.RT) && Eq(a.RB, b.RB) &&
               a.Stops.SequenceEqual(b.Stops);
    }

    /// <summary>
    /// Copies formats onto target, addressed with the source's row and column counts, and returns
    /// the size notes from CopySnapshotSizes; border places that do not match go into borderMisses.
    /// Throws InvalidOperationException when the source XMLSS is unreadable or lacks a Table, when
    /// the source cuts a merged area, or when a merge or the source borders cannot be copied or
    /// read.
    /// </summary>
    internal static List<string> CopySnapshotFormats(Excel.Range source, Excel.Range target, Action attempting, List<string> borderMisses)
    {
        int rows = source.Rows.Count, cols = source.Columns.Count;
        var xmlssOf = XmlssOf(source) ?? throw new System.InvalidOperationException("source format layout could not be read");
        var doc = new XmlDocument { XmlResolver = null };
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
        using (var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xmlssOf), settings))
            doc.Load(reader);
        var ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("ss", SsNs);
        var table = doc.SelectSingleNode("//ss:Table", ns) as System.Xml.XmlElement;
        if (table == null)
            throw new System.InvalidOperationException("source format layout has no table");
        // rich holds the 1-based (row, col) of cells whose Data element has child elements; merges
        // holds (row, col, height, width); orders caches one reading order per gradient style ID;
        // orderGrid is 0-based.
        var rich = new HashSet<(int, int)>();
        var merges = new List<(int, int, int, int)>();
        var orders = new Dictionary<string, int>(StringComparer.Ordinal);
        var orderGrid = new int[rows, cols];
        // Collects the IDs of styles whose Interior pattern is Gradient; only cells using one of
        // these get a reading order recorded.
        var gradientStyles = doc.SelectNodes("//ss:Styles/ss:Style", ns)!.Cast<System.Xml.XmlElement>()
                   .Where(style => style.SelectSingleNode("ss:Interior", ns) is System.Xml.XmlElement interior &&
                                   interior.GetAttribute("Pattern", SsNs) == "Gradient")
                   .Select(e => e.GetAttribute("ID", SsNs)).ToHashSet(StringComparer.Ordinal);
        var cursor = new XmlssCursor(XmlssMerges.Outside(source, rows, cols));
        var covered = new bool[rows + 1, cols + 1];
        // A single scope shares the namespace, rich set, ranges, callback and orderGrid with the
        // four local functions handed to UniformScan.Walk.
        var scope = new SnapshotScope { ns = ns, rich = rich, source = source, target = target, attempting = attempting, orderGrid = orderGrid };
        UniformScan.Answer AskFace(int r1, int c1, int r2, int c2, out SnapshotFace face) => scope.Classify(r1, c1, r2, c2, out face);
        void FoundFace(int r1, int c1, int r2, int c2, SnapshotFace face) => scope.WriteFace(r1, c1, r2, c2, face);
        UniformScan.Answer AskOrder(int r1, int c1, int r2, int c2, out SnapshotOrder order) => scope.AskOrder(r1, c1, r2, c2, out order);
        void FoundOrder(int r1, int c1, int r2, int c2, SnapshotOrder order) => scope.FoundOrder(r1, c1, r2, c2, order);
        foreach (var rowElement in table.SelectNodes("ss:Row", ns)!.Cast<System.Xml.XmlElement>())
        {
            if (!cursor.Row(rowElement.GetAttribute("Index", SsNs), rowElement.GetAttribute("Span", SsNs)))
                throw new System.InvalidOperationException("source format layout could not be read (a row's place)");
            var firstRow = cursor.First;
            var lastRow = cursor.Last;
            if (firstRow > rows) break;
            var cells = new List<(XmlssPlace Where, System.Xml.XmlElement E)>();
            foreach (var cell in rowElement.SelectNodes("ss:Cell", ns)!.Cast<System.Xml.XmlElement>())
            {
                if (!cursor.Cell(cell.GetAttribute("Index", SsNs), cell.GetAttribute("MergeAcross", SsNs),
                              cell.GetAttribute("MergeDown", SsNs), out var place))
                    throw new System.InvalidOperationException("source format layout could not be read (a cell's place)");
                if (!place.Known)
                    throw new System.InvalidOperationException("a merged area at the source's edge could not be read");
                // A place whose merge begins outside the source means the source range cuts that
                // merged area, which this copy refuses rather than skipping, as the border read
                // does.
                if (!place.Anchor)
                    throw new System.InvalidOperationException("source snapshot cuts a merged area");
                // A cell past the last source column ends this row's cell list; any further cells
                // of the row are not read.
                if (place.Col > cols) break;
                cells.Add((place, cell));
            }
            for (int r = firstRow; r <= System.Math.Min(lastRow, rows); r++)
                foreach (var (place, cell) in cells)
                {
                    int col = place.Col, across = place.Across, down = place.Down;
                    var styleId = cell.GetAttribute("StyleID", SsNs);
                    if (gradientStyles.Contains(styleId))
                    {
                        int order;
                        // The first cell seen with a given gradient style supplies the reading
                        // order for every later cell using that style.
                        if (!orders.TryGetValue(styleId, out order))
                        {
                            order = System.Convert.ToInt32(((Excel.Range)source.Cells[r, col]).ReadingOrder);
                            orders.Add(styleId, order);
                        }
                        // The order fills the cell's whole merged area, clipped to the source
                        // bounds.
                        for (int gr = r; gr <= System.Math.Min(rows, r + down); gr++)
                        for (int gc = col; gc <= System.Math.Min(cols, col + across); gc++)
                            orderGrid[gr - 1, gc - 1] = order;
                    }
                    if (cell.SelectSingleNode("ss:Data", ns) is System.Xml.XmlElement data &&
                        data.ChildNodes.Cast<System.Xml.XmlNode>().Any(n => n is System.Xml.XmlElement))
                        rich.Add((r, col));
                    // Each merge is recorded once for each row of the Row element's span, and its
                    // non-anchor places are marked covered so the border check below skips them.
                    if (across != 0 || down != 0)
                    {
                        merges.Add((r, col, down + 1, across + 1));
                        for (int mr = r; mr <= System.Math.Min(rows, r + down); mr++)
                        for (int mc = col; mc <= System.Math.Min(cols, col + across); mc++)
                            if (mr != r || mc != col)
                                covered[mr, mc] = true;
                    }
                }
        }
        // The whole area is asked first; when it answers 0, a single FoundFace call writes it, and
        // otherwise UniformScan.Walk drives AskFace and FoundFace over the area.
        if (AskFace(1, 1, rows, cols, out var face) == 0)
        {
            FoundFace(1, 1, rows, cols, face);
        }
        else
        {
            UniformScan.Walk<SnapshotFace>(1, 1, rows, cols, rows >= cols, AskFace, FoundFace);
        }
        // Rich-text cells get their characters copied one cell at a time, after the face writes.
        foreach (var (row, col) in rich)
            CopySnapshotCharacters(bvi(source, row, col, row, col), bvi(target, row, col, row, col), attempting);
        // The whole target's reading order is set to one value first; the walk over orderGrid then
        // writes the orders recorded for gradient cells.
        attempting();
        target.ReadingOrder = -5002;
        UniformScan.Walk<SnapshotOrder>(1, 1, rows, cols, rows >= cols, AskOrder, FoundOrder);
        // Source border faces are read before the target is merged, and a null result throws.
        var sourceFaces = XmlssBorderFaces(source, rows, cols) ?? throw new System.InvalidOperationException("source borders could not be read");
        // After each Merge the range must report MergeCells true, and its first cell's MergeArea
        // must have the recorded height and width; otherwise the copy throws.
        foreach (var (row, col, down, across) in merges)
        {
            var merged = bvi(target, row, col, row + down - 1, col + across - 1);
            attempting();
            merged.Merge(Type.Missing);
            Excel.Range? first;
            if (!(merged.MergeCells is bool b && b) ||
                (first = merged.Cells[1, 1] as Excel.Range) == null ||
                first.MergeArea.Rows.Count != down || first.MergeArea.Columns.Count != across)
                throw new System.InvalidOperationException("source merged area did not copy faithfully");
        }
        attempting();
        // The target's current faces, read after all merges and possibly null, are passed
        // alongside the source grid.
        PatchBorderGridXml(target.Worksheet, target, 0, 0, rows, cols, sourceFaces, XmlssBorderFaces(target, rows, cols));
        // Each merged area then gets every non-None edge of its anchor's source faces written on
        // the whole merged range; a null anchor entry throws.
        foreach (var (row, col, down, across) in merges)
        {
            var merged = bvi(target, row, col, row + down - 1, col + across - 1);
            var faces = sourceFaces[row - 1, col - 1] ?? throw new System.InvalidOperationException("source merged borders could not be read");
            for (int edge = 0; edge < CellEdgeIds.Length; edge++)
                if (faces[edge].LineStyle != None) { attempting(); faces[edge].WriteTo(merged.Borders[CellEdgeIds[edge]], false); }
        }
        // Borders are read back and compared at each anchor place; a place is a miss when either
        // grid is null there or the faces differ. If the read-back fails, a single "not verified"
        // entry replaces the check.
        var targetFaces = XmlssBorderFaces(target, rows, cols);
        if (targetFaces == null)
        {
            borderMisses.Add("not verified");
            Log.Info("Inject sheet: the copy's borders could not be read back, so they are not verified");
        }
        else for (int r = 0; r < rows; r++)
             for (int c = 0; c < cols; c++)
             {
                 if (covered[r + 1, c + 1]) continue; // this place is not an anchor (see the scan)
                 var faces = sourceFaces[r, c];
                 var now = targetFaces[r, c];
                 if (faces != null && now != null && FacesEqual(faces, now)) continue;
                 var address = TypedCells.SafeAddr(bvi(target, r + 1, c + 1, r + 1, c + 1));
                 borderMisses.Add(address);
                 Log.Info($"Inject sheet: {address}: border differs from the source");
             }
        // Sizes come last, and their notes are the method's result.
        return CopySnapshotSizes(source, target, table, ns, attempting);
    }

    /// <summary>
    /// Returns null when the read fails, the name is empty or any numeric property is NaN.
    /// Otherwise it rebuilds the face with NaN and 0 in the two slots after Strike, and keeps
    /// ColorIndex only when it is -4105, passing 0 otherwise.
    /// </summary>
    private static FontFace? ReadSnapshotFont(Excel.Font font)
    {
        var read = FontFaceOf(font);
        if (read is not FontFace face || face.Name.Length == 0 ||
            new[] { face.Size, face.Bold, face.Italic, face.Underline, face.Strike, face.Color, face.ColorIndex }.Any(double.IsNaN))
            return null;
        return new FontFace(face.Name, face.Size, face.Bold, face.Italic, face.Underline, face.Strike,
                            double.NaN, 0, face.Color, face.ColorIndex == -4105 ? -4105 : 0);
    }

    /// <summary>
    /// Subscript wins when both are non-zero; the opposite flag is cleared before the chosen one is
    /// set, so the two are never requested true together.
    /// </summary>
    private static void SetScript(Excel.Font font, double sub, double sup)
    {
        if (sub != 0) { font.Superscript = false; font.Subscript = true; }
        else if (sup != 0) { font.Subscript = false; font.Superscript = true; }
        else { font.Subscript = false; font.Superscript = false; }
    }

    /// <summary>
    /// Only constant strings are handled: HasFormula must be the boolean false, so a non-boolean
    /// result skips the cell, and Value2 must be a non-empty string. Characters 1..Length are
    /// walked as one row whose columns are character positions, so the scope uses only the column
    /// bounds.
    /// </summary>
    private static void CopySnapshotCharacters(Excel.Range source, Excel.Range target, Action attempting)
    {
        var hasFormula = source.HasFormula;
        var text = hasFormula is bool && !(bool)hasFormula ? source.Value2 as string : null;
        if (string.IsNullOrEmpty(text)) return;
        var scope = new SnapshotScope { source = source, target = target, attempting = attempting };
        UniformScan.Answer AskCharacter(int r1, int c1, int r2, int c2, out SnapshotCharacter ch) => scope.AskCharacter(c1, c2, out ch);
        void FoundCharacter(int r1, int c1, int r2, int c2, SnapshotCharacter ch) => scope.FoundCharacter(c1, c2, ch);
        UniformScan.Walk<SnapshotCharacter>(1, 1, 1, text.Length, false, AskCharacter, FoundCharacter);
    }

    /// <summary>
    /// Sets the target's column widths and row heights from the source's Column and Row elements.
    /// It returns notes where the sheet did not take a size within PixelPoints or did not hide a
    /// column.
    /// </summary>
    private static List<string> CopySnapshotSizes(Excel.Range source, Excel.Range target, System.Xml.XmlElement table, XmlNamespaceManager ns, Action attempting)
    {
        // Gives a column's letters from its entire-column address, such as "C" from "C:C", or "?"
        // when the address cannot be read.
        string letters(Excel.Range range)
        {
            try { return range.EntireColumn.get_Address(false, false, Excel.XlReferenceStyle.xlA1).Split(':')[0]; }
            catch { return "?"; }
        }
        var notes = new List<string>();
        var ws = source.Worksheet;
        var cf = CultureInfo.InvariantCulture;
        // A missing attribute gives the fallback; a present value must be an integer, since
        // int.Parse throws otherwise.
        int Num(System.Xml.XmlElement element, string key, int fallback)
        {
            var value = element.GetAttribute(key, SsNs);
            return value is { Length: > 0 } ? int.Parse(value, cf) : fallback;
        }
        // Gives NaN when the attribute is missing or not a number.
        double Points(System.Xml.XmlElement element, string key)
        {
            var value = element.GetAttribute(key, SsNs);
            return value is { Length: > 0 } && double.TryParse(value, NumberStyles.Float, cf, out var points) ? points : double.NaN;
        }
        // A pending band of consecutive rows with the same height and hidden flag, so that each
        // band is written in one call.
        int pendingCount = 0, pendingStart = 0;
        double pendingHeight = ws.StandardHeight;
        bool pendingHidden = false;
        // Writes the band's height, hides it if needed, and reads back the band's first row, where
        // a hidden row is expected to read 0. For a band starting at row 4, asking for 15 pt and
        // reading 15.75 adds the note "row 4 +0.75 pt".
        void FlushHeight()
        {
            if (pendingCount == 0) return;
            var band = ((Excel.Range)target.Cells[pendingStart, 1]).Resize[pendingCount, 1].EntireRow;
            attempting();
            band.RowHeight = pendingHeight;
            if (pendingHidden) { attempting(); band.Hidden = true; }
            var made = System.Convert.ToDouble(((Excel.Range)target.Cells[pendingStart, 1]).EntireRow.RowHeight, CultureInfo.InvariantCulture);
            var delta = made - (pendingHidden ? 0 : pendingHeight);
            if (System.Math.Abs(delta) > PixelPoints)
                notes.Add($"row {pendingStart} {delta:+0.##;-0.##} pt");
            pendingCount = 0;
        }
        // The target's first column is passed to FitWidth along with the columns being sized.
        var restatement = ((Excel.Range)target.Cells[1, 1]).EntireColumn;
        var defaultWidth = Points(table, "DefaultColumnWidth");
        // A positive DefaultColumnWidth in points is fitted on every target column; otherwise
        // every column gets the sheet's StandardWidth.
        if (!double.IsNaN(defaultWidth) && defaultWidth > 0)
            FitWidth(target.EntireColumn, restatement, defaultWidth, ws.StandardWidth, attempting);
        else { attempting(); target.EntireColumn.ColumnWidth = ws.StandardWidth; }
        int nextCol = 1;
        foreach (System.Xml.XmlElement col in table.SelectNodes("ss:Column", ns)!)
        {
            // An absent Index continues from the previous column, and Span counts extra columns:
            // Index 3 Span 2 gives first 3, span 3 and nextCol 6.
            int first = Num(col, "Index", nextCol);
            int span = Num(col, "Span", 0) + 1;
            nextCol = first + span;
            // Columns past the source stop the loop, and a span running past the source is cut:
            // with 5 source columns, first 4 and span 3, the span becomes 2.
            if (first > source.Columns.Count) break;
            span = System.Math.Min(span, source.Columns.Count - first + 1);
            var sourceColumn = ((Excel.Range)source.Cells[1, first]).EntireColumn;
            var w = ((Excel.Range)target.Cells[1, first]).Resize[1, span].EntireColumn;
            var column = ((Excel.Range)target.Cells[1, first]).EntireColumn;
            var hidden = col.GetAttribute("Hidden", SsNs) == "1";
            // a hidden column's Width attribute is its size to restore when shown
            var stored = hidden ? Points(col, "Width") : System.Convert.ToDouble(sourceColumn.Width, CultureInfo.InvariantCulture);
            if (!double.IsNaN(stored))
            {
                // The gap FitWidth returns is noted in points when it exceeds PixelPoints.
                var delta = FitWidth(w, column, stored, System.Convert.ToDouble(sourceColumn.ColumnWidth, CultureInfo.InvariantCulture), attempting);
                if (System.Math.Abs(delta) > PixelPoints) notes.Add($"column {letters(column)} {delta:+0.##;-0.##} pt");
            }
            // Hiding is checked on the first column only; if it did not take, a note is added.
            if (hidden) { attempting(); w.Hidden = true; if (column.Hidden is not bool bh || !bh) notes.Add($"column {letters(column)} not hidden"); }
        }
        attempting();
        // All target rows are reset to the standard height first, so rows absent from the XML keep
        // that height.
        target.EntireRow.RowHeight = ws.StandardHeight;
        nextCol = 1;
        // nextCol is reused here to track the next row number.
        foreach (System.Xml.XmlElement row in table.SelectNodes("ss:Row", ns)!)
        {
            int first = Num(row, "Index", nextCol);
            int span = Num(row, "Span", 0) + 1;
            nextCol = first + span;
            if (first > source.Rows.Count) break;
            span = System.Math.Min(span, source.Rows.Count - first + 1);
            // A present Height must parse as a number or the method throws; an absent one means
            // the standard height.
            var h = row.GetAttribute("Height", SsNs) is { Length: > 0 } hs ? double.Parse(hs, CultureInfo.InvariantCulture) : ws.StandardHeight;
            var hidden = row.GetAttribute("Hidden", SsNs) == "1";
            // A row joins the pending band only when it starts right after the band and has the
            // same height and hidden flag. For example, rows 2-3 at 20 pt followed by row 4 at 20
            // pt make one band of three, while a following row 6 flushes it.
            if (pendingCount > 0 && (pendingStart + pendingCount != first || h != pendingHeight || hidden != pendingHidden)) FlushHeight();
            if (pendingCount == 0) { pendingStart = first; pendingHeight = h; pendingHidden = hidden; }
            pendingCount += span;
        }
        // Writes the last pending band, which the loop never flushes.
        FlushHeight();
        return notes;
    }
}
