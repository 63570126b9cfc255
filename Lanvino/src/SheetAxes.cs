using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml;
using ExcelInterop = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// <summary>
/// Decides how a selection of whole columns shows up in the journal.
/// </summary>
/// <remarks>
/// A whole column holds about a million cells, and most of them are empty and share
/// one format. So the plan is made of three parts. The first is the runs of adjacent
/// columns that share one style. The second is the formatted rows outside the used
/// columns. The third is the selected cells inside the used range. The column and row
/// formats come from the spreadsheet XML (<c>SaveAsXML</c>) of a proxy row or column
/// that lies just outside the used range.
/// </remarks>
internal static class SheetAxes
{
    /// <summary>
    /// The spreadsheet XML namespace; the Index, Span and StyleID attributes are read in it, and
    /// with no namespace they would come back null.
    /// </summary>
    private const string Ss = "urn:schemas-microsoft-com:office:spreadsheet";

    /// <summary>
    /// An inclusive 1-based rectangle: rows R1..R2 and columns C1..C2.
    /// </summary>
    internal readonly struct Box(int r1, int c1, int r2, int c2)
    {
        internal readonly int R1 = r1, C1 = c1, R2 = r2, C2 = c2;
    }

    /// <summary>Reads a sheet's used range and extents once.</summary>
    internal sealed class Reader(ExcelInterop.Worksheet ws)
    {
        private ExcelInterop.Worksheet _ws = ws;
        /// <summary>
        /// This stays null until Used runs. _asked keeps the read from happening twice.
        /// </summary>
        private Box? _used;
        private bool _asked;
        private int _maxRow, _maxCol;

        /// <summary>The sheet's used range, read the first time it is asked for.</summary>
        internal Box? Used
        {
            get
            {
                // The extents and the used range are read together on the first call, so MaxRow
                // and MaxCol always touch Used first.
                if (_asked) return _used;
                _asked = true;
                _maxRow = _ws.Rows.Count;
                _maxCol = _ws.Columns.Count;
                var u = _ws.UsedRange;
                int u1 = u.Row, c1 = u.Column;
                // Example: a used range starting at B3 that is 4 rows by 3 columns gives Box(3, 2,
                // 6, 4).
                _used = new Box(u1, c1, u1 + u.Rows.Count - 1, c1 + u.Columns.Count - 1);
                return _used;
            }
        }

        internal int MaxRow { get { _ = Used; return _maxRow; } }
        internal int MaxCol { get { _ = Used; return _maxCol; } }

        /// <summary>
        /// The row Excel's <c>SaveAsXML</c> writes the column formats into. This is the row
        /// below the used range, or the row above it when the used range reaches the last
        /// row. It is 0 when the used range fills every row.
        /// </summary>
        internal int ProxyRow => Used is { } u
            ? (u.R2 < MaxRow ? u.R2 + 1 : (u.R1 > 1 ? u.R1 - 1 : 0))
            : 0;

        /// <summary>The column the row formats are written into. It is chosen in the same way as <c>ProxyRow</c>.</summary>
        internal int ProxyCol => Used is { } u
            ? (u.C2 < MaxCol ? u.C2 + 1 : (u.C1 > 1 ? u.C1 - 1 : 0))
            : 0;

        /// <summary>
        /// The range whose formats stand for an area.
        /// </summary>
        /// <remarks>
        /// For a whole column this is the proxy row across the column. For a whole row it
        /// is the proxy column down the row. For any other area it is the area itself.
        /// <paramref name="axis"/> tells whether the area was a whole column or a whole row.
        /// </remarks>
        internal ExcelInterop.Range At(ExcelInterop.Range area, out bool axis)
        {
            int r1 = area.Row, c1 = area.Column;
            int r2 = r1 + area.Rows.Count - 1, c2 = c1 + area.Columns.Count - 1;
            axis = false;
            // A range that covers the whole sheet passes this test first, so it is treated as
            // whole columns.
            if (r1 == 1 && r2 == MaxRow)
            {
                axis = true;
                int p = ProxyRow;
                if (p == 0)
                    throw new InvalidOperationException("the used range fills every row, so no row shows the column formats");
                // The proxy row spans only this area's columns (c1..c2), so its XML has one Column
                // entry set per selected column.
                return _ws.get_Range(_ws.Cells[p, c1], _ws.Cells[p, c2]);
            }
            if (c1 == 1 && c2 == MaxCol)
            {
                axis = true;
                int p = ProxyCol;
                if (p == 0)
                    throw new InvalidOperationException("the used range fills every column, so no column shows the row formats");
                return _ws.get_Range(_ws.Cells[r1, p], _ws.Cells[r2, p]);
            }
            return area;
        }

        internal ExcelInterop.Range At(ExcelInterop.Range area) => At(area, out _);
    }

    /// <summary>What an action's selection means, as far as the journal is concerned.</summary>
    internal sealed class Plan
    {
        /// <summary>The ranges to read. The column runs and formatted rows come first, then the cells inside the used range.</summary>
        internal required List<ExcelInterop.Range> Areas;

        /// <summary>The number of cells inside the used range, plus one for each column run or formatted row.</summary>
        internal required long Cells;

        /// <summary>How many of the areas are column runs or formatted rows.</summary>
        internal required int Axes;

        /// <summary>The sheet's own reader, which the capture reuses so that it does not ask for the used range again.</summary>
        internal required Reader Reader;
    }

    /// <summary>
    /// The journal's plan for a selection of whole columns.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> when every selected cell is to be counted instead.
    /// When the journal's time or size cap refuses the selection, the result is also
    /// <see langword="null"/> and <paramref name="lost"/> says why.
    /// </remarks>
    internal static Plan? For(ExcelInterop.Worksheet ws, ExcelInterop.Range target,
        JournalCap cap, CaptureClock? clock, out string? lost)
    {
        string? late = null;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var plan = Build(ws, target,
            outOfTime: () =>
            {
                // With no clock there is no time limit. Otherwise the cap's reason is kept for
                // lost.
                if (clock == null || JournalCap.DecideTime(clock, out var w) == CaptureOutcome.Within)
                    return false;
                late = w;
                return true;
            },
            tooMany: cells =>
            {
                if (cap.Decide(cells, 0, out var w) == CaptureOutcome.Within) return false;
                late = w + " (the selected cells inside the used range)";
                return true;
            });
        lost = late;
        if (late != null || plan == null) return null;
        var ms = sw.Elapsed.TotalMilliseconds;
        void report()
        {
            var msg = new LogText(103, 3);
            msg.AppendLiteral("Journal plan: whole columns as ");
            msg.AppendFormatted(plan.Axes, "N0"); msg.AppendLiteral(" column run(s) and formatted row(s), ");
            msg.AppendFormatted(plan.Cells - plan.Axes, "N0"); msg.AppendLiteral(" cell(s) inside the used range, ");
            msg.AppendFormatted(ms, "N1"); msg.AppendLiteral(" ms");
            Log.Info(msg);
        }
        // With a clock, the log line is handed to clock.Off rather than written here. Without one
        // it is written at once.
        if (clock == null) report(); else clock.Off(report);
        return plan;
    }

    private static Plan? Build(ExcelInterop.Worksheet ws, ExcelInterop.Range target,
        Func<bool> outOfTime, Func<long, bool> tooMany)
    {
        try
        {
            var reader = new Reader(ws);
            var areas = new List<(int R1, int C1, int R2, int C2)>();
            foreach (ExcelInterop.Range a in target.Areas)
            {
                int r1 = a.Row, c1 = a.Column;
                areas.Add((r1, c1, r1 + a.Rows.Count - 1, c1 + a.Columns.Count - 1));
            }
            // Every area must run from row 1 to the last row. Any partial area sends the whole
            // selection back to counting every cell.
            if (areas.Count == 0
                || areas.Any(a => a.R1 != 1 || a.R2 != reader.MaxRow))
                return null;
            // The column formats need a proxy row, so a used range that fills every row cannot be
            // planned.
            if (reader.Used is not Box used || reader.ProxyRow == 0)
                return null;

            // onlyColumns is a single area covering every column, so the whole sheet. rows means
            // some selected column lies outside the used columns, where formatted rows could cross
            // it.
            bool onlyColumns = areas.Count == 1 && areas[0].C1 == 1 && areas[0].C2 == reader.MaxCol;
            bool rows = areas.Any(a => a.C1 < used.C1 || a.C2 > used.C2);
            // The whole sheet with no column outside the used columns gives nothing to gain over
            // counting cells.
            if (onlyColumns && !rows) return null;

            var inside = Inside(ws, areas, used, out long insideCells);
            // The cell cap is checked before any XML is read, so a refused selection costs only
            // the intersection.
            if (tooMany(insideCells)) return null;

            var bands = new List<(int R1, int R2)>();
            if (rows)
            {
                int styleCol = reader.ProxyCol;
                if (styleCol == 0) return null;
                if (outOfTime()) return null;
                // The proxy column is read only across the used rows. Its XML rows are numbered
                // from 1 at used.R1.
                var formats = RowStyles(XmlOf(ws.get_Range(
                    ws.Cells[used.R1, styleCol], ws.Cells[used.R2, styleCol])));
                if (formats == null) return null;
                // Formatted rows are only taken as bands when the whole sheet is selected. For
                // narrower selections they would reach beyond the selected columns.
                if (formats.Count > 0 && !onlyColumns)
                {
                    var msg = new LogText(112, 1);
                    msg.AppendLiteral("Journal plan: ");
                    msg.AppendFormatted(formats.Count, "N0");
                    msg.AppendLiteral(" formatted row(s) cross the selected columns outside the used range - counting every selected cell");
                    Log.Info(msg);
                    return null;
                }
                string run = "";
                foreach (var (r, f) in formats)
                {
                    // This converts the XML row to a sheet row. Example: used.R1 = 4 and r = 3
                    // give row 6.
                    int row = used.R1 + r - 1;
                    // Adjacent rows with the same style join one band. Example: rows 6 and 7 in
                    // style s21 become (6, 7), and row 9 starts a new band.
                    if (bands.Count > 0 && bands[^1].R2 == row - 1 && run == f)
                        bands[^1] = (bands[^1].R1, row);
                    else bands.Add((row, row));
                    run = f;
                }
            }

            var axes = new List<ExcelInterop.Range>();
            int proxyRow = reader.ProxyRow;
            foreach (var (r1, c1, r2, c2) in areas)
            {
                if (outOfTime()) return null;
                var runs = ColumnRuns(XmlOf(ws.get_Range(ws.Cells[proxyRow, c1], ws.Cells[proxyRow, c2])), c2 - c1 + 1);
                if (runs == null) return null;
                foreach (var (a, b) in runs)
                    axes.Add(ws.get_Range(ws.Cells[1, c1 + a - 1], ws.Cells[reader.MaxRow, c1 + b - 1]));
            }
            foreach (var (r1, r2) in bands)
                axes.Add(ws.get_Range(ws.Cells[r1, 1], ws.Cells[r2, reader.MaxCol]));
            // The axes are counted before the inside cells are appended, so Areas keeps the axes
            // first, as Plan promises.
            int axisCount = axes.Count;
            axes.AddRange(inside);
            // Each axis counts as one cell towards Cells, however many cells it spans.
            return new Plan { Areas = axes, Cells = insideCells + axisCount, Axes = axisCount, Reader = reader };
        }
        catch (Exception e)
        {
            var msg = new LogText(120, 2);
            msg.AppendLiteral("Journal plan: the sheet's used range or its column and row formats could not be read (");
            msg.AppendFormatted(e.GetType().Name); msg.AppendLiteral(": "); msg.AppendFormatted(NameDelete.FirstLine(e.Message));
            msg.AppendLiteral(") - counting every selected cell");
            Log.Info(msg);
            return null;
        }
    }

    /// <summary>
    /// How many cells of a whole-column selection lie inside the used range.
    /// </summary>
    /// <remarks>
    /// Returns <see langword="null"/> when the selection is not whole columns or the
    /// used range cannot be read.
    /// </remarks>
    internal static long? CellsInUse(ExcelInterop.Worksheet ws, ExcelInterop.Range target)
    {
        try
        {
            var reader = new Reader(ws);
            var areas = new List<(int R1, int C1, int R2, int C2)>();
            foreach (ExcelInterop.Range a in target.Areas)
            {
                int r1 = a.Row, c1 = a.Column;
                areas.Add((r1, c1, r1 + a.Rows.Count - 1, c1 + a.Columns.Count - 1));
            }
            // This is the same whole-column test as Build. It has no proxy or format step, so it
            // only needs a used range.
            if (areas.Count == 0 || areas.Any(a => a.R1 != 1 || a.R2 != reader.MaxRow)
                || reader.Used is not Box used)
                return null;
            Inside(ws, areas, used, out long cells);
            return cells;
        }
        catch (Exception e)
        {
            var msg = new LogText(80, 1);
            msg.AppendLiteral("Journal plan: the used range could not be read (");
            msg.AppendFormatted(e.GetType().Name); msg.AppendLiteral(") - counting every selected cell");
            Log.Info(msg);
            return null;
        }
    }

    /// <summary>
    /// The selection's cells inside the used range, one range for each area of the
    /// intersection, and how many cells they hold.
    /// </summary>
    private static List<ExcelInterop.Range> Inside(ExcelInterop.Worksheet ws,
        List<(int R1, int C1, int R2, int C2)> areas, Box used, out long cells)
    {
        var result = new List<ExcelInterop.Range>();
        cells = 0;
        var box = ws.get_Range(ws.Cells[used.R1, used.C1], ws.Cells[used.R2, used.C2]);
        foreach (var (r1, c1, r2, c2) in areas)
        {
            var sel = ws.get_Range(ws.Cells[r1, c1], ws.Cells[r2, c2]);
            // Intersect gives null when the area misses the used range. The area is then skipped
            // and adds nothing to cells.
            var isect = ws.Application.Intersect(sel, box);
            if (isect == null) continue;
            foreach (ExcelInterop.Range a in isect.Areas)
            {
                result.Add(a);
                // CountLarge is read because Count overflows int on large ranges.
                cells += Convert.ToInt64(a.CountLarge, CultureInfo.InvariantCulture);
            }
        }
        return result;
    }

    /// <summary>Whether a range spans every row or every column of its sheet.</summary>
    internal static bool Whole(ExcelInterop.Range r)
    {
        try
        {
            var ws = r.Worksheet;
            // This compares counts only, so a range covering the whole sheet counts too.
            return r.Rows.Count == ws.Rows.Count || r.Columns.Count == ws.Columns.Count;
        }
        catch (Exception e)
        {
            var msg = new LogText(69, 1);
            msg.AppendLiteral("Journal plan: a block's shape could not be read (");
            msg.AppendFormatted(e.GetType().Name); msg.AppendLiteral(") - treated as cells");
            Log.Info(msg);
            return false;
        }
    }

    /// <summary>The Excel workbook XML an area represents, on its own in a String.</summary>
    private static string XmlOf(ExcelInterop.Range r)
        => r.get_Value(ExcelInterop.XlRangeValueDataType.xlRangeValueXMLSpreadsheet) as string
           ?? throw new InvalidOperationException($"Excel gave no XML for {r.get_Address(false, false, ExcelInterop.XlReferenceStyle.xlA1)}");

    /// <summary>
    /// The runs of adjacent columns sharing one style, across the area's own width,
    /// its columns as 1-based offsets.
    /// </summary>
    /// <remarks>
    /// <see langword="null"/> when the XML does not read as it should.
    /// </remarks>
    internal static List<(int A, int B)>? ColumnRuns(string xml, int width)
    {
        // Index 0 is unused. A null entry (a column with no Column element) compares equal to the
        // default "".
        var style = new string?[width + 1]; // 1-based offsets, style "" for the default
        using (var r = Open(xml))
        {
            int col = 0;
            while (r.Read())
            {
                if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "Table") break;
                if (r.NodeType != XmlNodeType.Element) continue;
                // The Column elements come before the first Row, so reading stops there.
                if (r.LocalName == "Row") break;
                if (r.LocalName != "Column") continue;
                if (Int(r.GetAttribute("Index", Ss)) is not int idx || Int(r.GetAttribute("Span", Ss)) is not int span)
                    return null;
                // A missing or zero Index means the entry follows the last column covered. Span
                // counts the extra columns, so Index 3 with Span 2 covers 3..5 and col becomes 5.
                int c0 = idx > 0 ? idx : col + 1;
                col = c0 + span;
                string s = r.GetAttribute("StyleID", Ss) ?? "";
                // Columns past the area's width are dropped.
                for (int c = c0; c <= col && c <= width; c++) style[c] = s;
            }
        }
        var runs = new List<(int A, int B)>();
        int start = 1;
        // c runs one past width, so the last run is always closed. Styles [A, A, B] give (1, 2)
        // and (3, 3). Width 0 gives the single run (1, 0).
        for (int c = 2; c <= width + 1; c++)
        {
            if (c <= width && string.Equals(style[c] ?? "", style[start] ?? "", StringComparison.Ordinal)) continue;
            runs.Add((start, c - 1));
            start = c;
        }
        return runs;
    }

    /// <summary>All the non-default styles a worksheet's single-column row area names, as rows.</summary>
    /// <remarks>
    /// <see langword="null"/> when the XML does not read as it should.
    /// </remarks>
    internal static List<(int Row, string Style)>? RowStyles(string xml)
    {
        var result = new List<(int, string)>();
        using var r = Open(xml);
        int row = 0;
        while (r.Read())
        {
            if (r.NodeType == XmlNodeType.EndElement && r.LocalName == "Table") break;
            if (r.NodeType != XmlNodeType.Element || r.LocalName != "Row") continue;
            // As for columns, a missing Index means the next row and Span adds extra rows. Only
            // rows with a non-empty StyleID are returned.
            if (Int(r.GetAttribute("Index", Ss)) is not int idx || Int(r.GetAttribute("Span", Ss)) is not int span)
                return null;
            int r0 = idx > 0 ? idx : row + 1;
            row = r0 + span;
            string s = r.GetAttribute("StyleID", Ss) ?? "";
            if (s.Length > 0)
                for (int i = r0; i <= row; i++)
                    result.Add((i, s));
        }
        return result;
    }

    /// <summary>
    /// DTDs are rejected and nothing external is resolved. Whitespace and comments are skipped so
    /// that only elements need handling.
    /// </summary>
    private static XmlReader Open(string xml) => XmlReader.Create(new StringReader(xml),
        new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, IgnoreWhitespace = true, IgnoreComments = true, XmlResolver = null });

    /// <summary>
    /// An empty or missing attribute reads as 0. NumberStyles.None rejects signs and spaces, so
    /// "-1" gives null and makes the caller return null.
    /// </summary>
    private static int? Int(string? s) => string.IsNullOrEmpty(s) ? 0
        : int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out var n) ? n : null;
}
