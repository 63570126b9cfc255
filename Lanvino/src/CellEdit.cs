using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Captures and restores a range's intrinsic cell format: number format, font, alignment,
    /// borders, fill (including gradients) and protection. Uniform blocks are read and written
    /// in bulk; mixed blocks are split down to single cells.
    /// </summary>
    internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
    {
        /// <summary>
        /// Splits a rows x cols region into blocks and hands each to <paramref name="probe"/>
        /// (0-based origin, height, width). A single cell is probed directly.
        /// </summary>
        private static void Descend(int rows, int cols, Func<int, int, int, int, bool> probe)
        {
            // An empty region probes nothing.
            if (rows <= 0 || cols <= 0) return;
            // A one-cell region is probed directly since there is nothing to split.
            if (rows == 1 && cols == 1) { probe(0, 0, 1, 1); return; }
            // Each half the walk cuts is probed; a half the probe does not settle (false) is cut
            // again, down to single cells, and the split direction follows the longer side.
            UniformScan.Walk(1, 1, rows, cols, rows >= cols, (int r1, int c1, int r2, int c2, out bool v) =>
                (v = probe(r1 - 1, c1 - 1, r2 - r1 + 1, c2 - c1 + 1)) ? UniformScan.Answer.Uniform : UniformScan.Answer.Mixed,
                null, null, false, false);
        }

        /// <summary>
        /// Offsets are 0-based while Range.Cells is 1-based; for r0 = 2, rows = 3 the corners are
        /// Cells[3, ...] and Cells[5, ...].
        /// </summary>
        private static Range SubRange(Worksheet ws, Range area, int r0, int c0, int rows, int cols) =>
            ws.Range[area.Cells[r0 + 1, c0 + 1], area.Cells[r0 + rows, c0 + cols]];

        /// <summary>Fills <paramref name="into"/> block by block: a uniform block's bulk value goes to every cell of it, a mixed block is split further.</summary>
        private static void CaptureGrid<T>(Worksheet ws, Range area, int rows, int cols, T?[,] into,
            DescentCounter counter, Func<Range, T?> bulk, Func<Range, int, int, T?> single) where T : struct =>
            Descend(rows, cols, (r0, c0, h, w) =>
            {
                Range sub = SubRange(ws, area, r0, c0, h, w);
                // A single cell always ends the descent, even when its read fails and stores null.
                if (h == 1 && w == 1) { into[r0, c0] = single(sub, r0, c0); return true; }
                counter.Node();
                T? v = bulk(sub);
                // A null bulk value means the block is mixed or unreadable, and false tells the
                // walk to split it.
                if (v == null) return false;
                for (int i = 0; i < h; i++)
                    for (int j = 0; j < w; j++)
                        into[r0 + i, c0 + j] = v.Value;
                return true;
            });

        /// <summary>
        /// Maps every distinct number format of the capture to its local-language form, read
        /// once from one cell that carries it. A format whose local form cannot be read maps
        /// to itself.
        /// </summary>
        private static Dictionary<string, string> SampleNumLocal(
            Range area, FormatCapture fmt, DescentCounter counter)
        {
            var into = new Dictionary<string, string>(StringComparer.Ordinal);
            // Each distinct format is sampled once, from the first cell carrying it; later cells
            // with the same format are skipped by the ContainsKey check.
            void Sample(Range at, string value)
            {
                counter.Leaf(1);
                string local = null;
                // A failed or non-string local read falls back to the format itself, so WriteNum
                // then writes NumberFormat directly.
                try { local = at.NumberFormatLocal as string; } catch { }
                into[value] = string.IsNullOrEmpty(local) ? value : local;
            }
            // A uniform capture samples the whole area in one call; an empty format string is
            // never sampled and stays out of the map.
            if (fmt.NumUniform is string u && u.Length > 0) Sample(area, u);
            else if (fmt.NumCells is string[,] nc)
                for (int r = 0; r < nc.GetLength(0); r++)
                    for (int c = 0; c < nc.GetLength(1); c++)
                        if (nc[r, c] is string s && s.Length > 0 && !into.ContainsKey(s))
                            Sample((Range)area.Cells[r + 1, c + 1], s);
            return into;
        }

        /// <summary>Per-cell number-format capture by block descent: a block with one number format is stamped whole, a mixed one is split.</summary>
        private static void CaptureNumGrid(Worksheet ws, Range area, int rows, int cols,
            string[,] into, DescentCounter counter) =>
            Descend(rows, cols, (r0, c0, h, w) =>
            {
                Range sub = SubRange(ws, area, r0, c0, h, w);
                if (h == 1 && w == 1)
                {
                    counter.Leaf(1);
                    // A failed read stores null for that cell instead of stopping the capture.
                    try { into[r0, c0] = sub.NumberFormat as string; } catch { into[r0, c0] = null; }
                    return true;
                }
                counter.Node();
                // BulkS gives null for a mixed block, which is then split.
                string v = BulkS(() => sub.NumberFormat);
                if (v == null) return false;
                for (int i = 0; i < h; i++) for (int j = 0; j < w; j++) into[r0 + i, c0 + j] = v;
                return true;
            });

        /// <summary>Per-cell border capture by block descent: a block with no edge borders gets the shared no-border faces, a bordered one is split down to cells.</summary>
        private static void CaptureBorderGrid(Worksheet ws, Range area, int rows, int cols,
            BorderFace[,][] into, DescentCounter counter) =>
            Descend(rows, cols, (r0, c0, h, w) =>
            {
                Range sub = SubRange(ws, area, r0, c0, h, w);
                // Leaf(4) counts the cell's edge reads in the descent counter.
                if (h == 1 && w == 1) { counter.Leaf(4); into[r0, c0] = CellBorderFaces(sub); return true; }
                counter.Node();
                // A block that is all-default everywhere is the sparse case, not a failure.
                if (!NoEdgeBorders(sub)) return false;
                for (int i = 0; i < h; i++)
                    for (int j = 0; j < w; j++)
                        into[r0 + i, c0 + j] = NoBorderFaces;
                return true;
            });

        /// <summary>A uniform range's flat fill face, or null to descend (mixed, patterned, or any read failed).</summary>
        internal static FillFace? BulkFillFace(Range sub)
        {
            Interior it = sub.Interior;
            // All four reads must succeed; one mixed or failed axis (null) makes the whole block
            // descend.
            double? pattern = BulkD(() => it.Pattern);
            double? ci = BulkD(() => it.ColorIndex);
            double? theme = BulkD(() => it.ThemeColor);
            double? tint = BulkD(() => it.TintAndShade);
            if (pattern == null || ci == null || theme == null || tint == null) return null;
            // No fill at all.
            if (pattern.Value == None)
                return new FillFace(None, 0, None, double.NaN, 0, double.NaN, double.NaN, double.NaN, double.NaN);
            // Only a solid fill is taken in bulk; any other pattern descends.
            if (pattern.Value != 1) return null;
            // A theme-colored fill keeps its theme and tint; the RGB color is read too but may be
            // NaN when unreadable.
            if (theme.Value > 0)
                return new FillFace(ci.Value, SafeD(BulkD(() => it.Color), double.NaN), pattern.Value, theme.Value, tint.Value, double.NaN, double.NaN, double.NaN, double.NaN);
            if (theme.Value == 0)
            {
                double? color = BulkD(() => it.Color);
                // A zero color without a theme is not stamped in bulk and descends to cells.
                if (color != null && color.Value != 0)
                    return new FillFace(ci.Value, color.Value, pattern.Value, double.NaN, tint.Value, double.NaN, double.NaN, double.NaN, double.NaN);
            }
            return null;
        }

        /// <summary>A uniform range's alignment (seven axes), or null to descend (mixed or any read failed).</summary>
        internal static AlignFace? BulkAlignFace(Range sub)
        {
            double? h = BulkD(() => sub.HorizontalAlignment), v = BulkD(() => sub.VerticalAlignment),
                w = BulkD(() => sub.WrapText), o = BulkD(() => sub.Orientation),
                ind = BulkD(() => sub.IndentLevel), shr = BulkD(() => sub.ShrinkToFit), addi = BulkD(() => sub.AddIndent);
            if (h == null || v == null || w == null || o == null || ind == null || shr == null || addi == null) return null;
            return new AlignFace(h.Value, v.Value, w.Value, o.Value, ind.Value, shr.Value, addi.Value);
        }

        /// <summary>A uniform range's protection (Locked and FormulaHidden both), or null to descend (mixed or any read failed).</summary>
        internal static ProtFace? BulkProtFace(Range sub)
        {
            double? lk = BulkD(() => sub.Locked), fh = BulkD(() => sub.FormulaHidden);
            if (lk == null || fh == null) return null;
            return new ProtFace(lk.Value, fh.Value);
        }

        /// <summary>One cell's protection (Locked / FormulaHidden), or null when the cell cannot be read.</summary>
        private static ProtFace? CellProtFace(Range cell)
        {
            // A property that SafeD cannot convert becomes NaN rather than failing the cell.
            try { return new ProtFace(SafeD(cell.Locked, double.NaN), SafeD(cell.FormulaHidden, double.NaN)); }
            catch { return null; }
        }

        private static FormatCapture ReadFormats(Range area, Cats mask, CaptureClock clock)
        {
            int rows = area.Rows.Count, cols = area.Columns.Count;
            // Widened to long so rows * cols cannot overflow for very large ranges.
            long n = (long)rows * cols;
            Worksheet ws = area.Worksheet;
            // bytes is a size estimate built up from per-category constants, not a measured size.
            var fmt = new FormatCapture { Mask = mask }; long bytes = 128; // object overhead; format strings approximated below
            var counter = new DescentCounter(clock);
            // The workbook's XML format classes, loaded at most once and only when a category is mixed.
            XmlClasses classes = null;
            bool classesAsked = false;
            XmlClasses LoadClasses() => NarrowRoadFor(n, mask) ? ReadXmlClasses(area, rows, cols) : null;
            XmlClasses Classes()
            {
                // classesAsked stops a failed load (null) from being retried for each later mixed
                // category.
                if (!classesAsked) { classesAsked = true; classes = LoadClasses(); }
                return classes;
            }
            // Wall time per category band, only when LANVINO_NARROW_LAPS=1.
            Stopwatch laps = NarrowLaps ? Stopwatch.StartNew() : null;
            StringBuilder lapText = NarrowLaps ? new StringBuilder() : null;
            void Lap(string band)
            {
                if (laps == null) return;
                lapText.Append(' ').Append(band).Append('=').Append(laps.ElapsedMilliseconds).Append("ms");
                laps.Restart();
            }
            // The position arguments are dropped so that CellFill fits both StampByClass and
            // CaptureGrid.
            FillFace? CellFill(Range r, int r0, int c0) => CellFillFace(r);
            if ((mask & Cats.Number) != 0)
            { counter.Node();
            string num = BulkS(() => area.NumberFormat);
            // The byte estimate counts the string as 2 bytes per character plus a fixed 26.
            if (num != null) { fmt.NumUniform = num; bytes += 26 + num.Length * 2; }
            else
            { var into = new string[rows, cols];
            XmlClasses stamp = Classes();
            // With loaded classes, cells are stamped per class; otherwise the grid is found by
            // block descent.
            if (stamp != null) StampByClass(area, stamp, into, (r, r0, c0) => r.NumberFormat as string);
            else CaptureNumGrid(ws, area, rows, cols, into, counter);
            fmt.NumCells = into;
            bytes += n * 24;
            }
            // The local forms are sampled after either capture path, so restore can write through
            // NumberFormatLocal.
            fmt.NumLocal = SampleNumLocal(area, fmt, counter);
            foreach (var kv in fmt.NumLocal) bytes += 64L + 2L * (kv.Key.Length + kv.Value.Length);
            }
            Lap("number");
            if ((mask & Cats.Font) != 0)
            { counter.Node();
            FontFace? f0 = ReadUniformFont(area);
            if (f0 != null) { fmt.FontUniform = f0; bytes += 96 + f0.Value.Name.Length * 2; }
            else
            { var into = new FontFace?[rows, cols];
            XmlClasses stamp = Classes();
            if (stamp != null) StampByClass(area, stamp, into, (r, r0, c0) => ReadUniformFont(r));
            else CaptureGrid(ws, area, rows, cols, into, counter, ReadUniformFont, (r0, r1, c1) => CellFontFace(r0));
            fmt.FontCells = into;
            bytes += n * 110;
            }
            }
            Lap("font");
            if ((mask & Cats.Align) != 0)
            { counter.Node();
            AlignFace? a0 = BulkAlignFace(area);
            if (a0 != null) { fmt.AlignUniform = a0; bytes += 72; }
            else
            { var into = new AlignFace?[rows, cols];
            XmlClasses stamp = Classes();
            if (stamp != null) StampByClass(area, stamp, into, (r, r0, c0) => BulkAlignFace(r));
            else CaptureGrid(ws, area, rows, cols, into, counter, BulkAlignFace, (r0, r1, c1) => CellAlignFace(r0));
            fmt.AlignCells = into;
            bytes += n * 64;                                                 // seven 8-byte axes + the nullable flag
            }
            }
            Lap("align");
            if ((mask & Cats.Border) != 0)
            { counter.Node();
            // A border-free range needs no per-cell capture at all.
            if (NoEdgeBorders(area)) { fmt.BordersNone = true; bytes += 8; }
            else
            { counter.Node();
            // A null result means the XML read was not available, and descent is used instead.
            BorderFace[,][] xb = XmlssBorderFaces(area, rows, cols);
            if (xb != null) fmt.BordersFromXmlss = true;
            else
            { xb = new BorderFace[rows, cols][]; CaptureBorderGrid(ws, area, rows, cols, xb, counter); }
            fmt.BorderCells = xb;
            // The estimate grows with counter.Total, the number of probes counted so far in this
            // capture.
            bytes += n * 16 + counter.Total * 48 + 512;
            } }
            Lap("border");
            if ((mask & Cats.Fill) != 0)
            { counter.Node();
            FillFace? fill = BulkFillFace(area);
            if (fill != null) { fmt.FillUniform = fill; bytes += 48; }
            else
            { var into = new FillFace?[rows, cols];
            XmlClasses stamp = Classes();
            // Gradients are stamped only on the class path; the descent path records only flat
            // faces per cell.
            if (stamp != null) { StampByClass(area, stamp, into, CellFill); StampGrads(stamp, fmt); }
            else CaptureGrid(ws, area, rows, cols, into, counter, BulkFillFace, CellFill);
            fmt.FillCells = into;
            bytes += n * 56;
            } }
            Lap("fill");
            if ((mask & Cats.Prot) != 0)
            { counter.Node();
            ProtFace? prot = BulkProtFace(area);
            if (prot != null) { fmt.ProtUniform = prot; bytes += 24; }
            else
            { var into = new ProtFace?[rows, cols];
            XmlClasses stamp = Classes();
            if (stamp != null) StampByClass(area, stamp, into, (r, r0, c0) => BulkProtFace(r));
            else CaptureGrid(ws, area, rows, cols, into, counter, BulkProtFace, (r0, r1, c1) => CellProtFace(r0));
            fmt.ProtCells = into;
            bytes += n * 24;                                                 // two doubles
            } }
            Lap("prot");
            if (laps != null)
            {
                string at = area.get_Address(false, false, XlReferenceStyle.xlA1);
                // The lap line is written through clock.Off so that writing it is kept apart from
                // the timed capture.
                clock.Off(delegate { Console.Error.WriteLine("LanvinoNarrowLap stat range=" + at + lapText); });
            }
            // The parity log runs only when the classes were loaded, which happens only if some
            // category was mixed.
            if (NarrowParity && classes != null) NarrowParityLog(ws, area, rows, cols, classes, fmt, clock);
            fmt.Bytes = bytes;
            return fmt;
        }

        /// <summary>One cell's font, or null when the cell cannot be read.</summary>
        private static FontFace? CellFontFace(Range cell)
        {
            try { return FontFaceOf(cell.Font); }
            catch { return null; }
        }

        /// <summary>A font's full face; the theme color is kept only when one is set.</summary>
        internal static FontFace? FontFaceOf(Font f)
        {
            try
            {
                double theme = double.NaN;
                try
                {
                    object t = f.ThemeColor;
                    if (t != null && !(t is DBNull))
                    {
                        double v = Convert.ToDouble(t, CultureInfo.InvariantCulture);
                        // A theme color of zero or less counts as no theme and stays NaN.
                        if (v > 0) theme = v;
                    }
                }
                catch { }
                // A missing name becomes an empty string; an unreadable size or style axis becomes
                // NaN and an unreadable tint becomes 0.
                return new FontFace(f.Name as string ?? "", SafeD(f.Size, double.NaN), SafeD(f.Bold, double.NaN),
                    SafeD(f.Italic, double.NaN), SafeD(f.Underline, double.NaN), SafeD(f.Strikethrough, double.NaN),
                    theme, SafeD(f.TintAndShade, 0), SafeD(f.Color, double.NaN), SafeD(f.ColorIndex, double.NaN));
            }
            catch { return null; }
        }

        /// <summary>One cell's alignment (seven axes), or null when the cell cannot be read.</summary>
        private static AlignFace? CellAlignFace(Range cell)
        {
            try
            {
                return new AlignFace(SafeD(cell.HorizontalAlignment, double.NaN), SafeD(cell.VerticalAlignment, double.NaN),
                    SafeD(cell.WrapText, double.NaN), SafeD(cell.Orientation, double.NaN), SafeD(cell.IndentLevel, double.NaN),
                    SafeD(cell.ShrinkToFit, double.NaN), SafeD(cell.AddIndent, double.NaN));
            }
            catch { return null; }
        }

        /// <summary>One cell's border faces, indexed in CellEdgeIds order, or null when the cell cannot be read.</summary>
        internal static BorderFace[] CellBorderFaces(Range cell)
        {
            try
            {
                var faces = new BorderFace[CellEdgeIds.Length];
                for (int i = 0; i < CellEdgeIds.Length; i++)
                {
                    Border edge = cell.Borders[CellEdgeIds[i]];
                    faces[i] = BorderFace.ReadFrom(edge);
                }
                return faces;
            }
            catch { return null; }
        }

        /// <summary>One cell's fill, or null when the cell cannot be read.</summary>
        private static FillFace? CellFillFace(Range cell)
        {
            try { return FillFaceOf(cell.Interior); }
            catch { return null; }
        }

        /// <summary>An interior's fill face; the pattern colors are read only for a patterned fill.</summary>
        internal static FillFace? FillFaceOf(Interior it)
        {
            try
            {
                double theme = double.NaN;
                double? t = BulkD(() => it.ThemeColor);
                // A theme color of zero or less is stored as NaN, meaning no theme.
                if (t.HasValue && t.Value > 0) theme = t.Value;
                var face = new FillFace(SafeD(it.ColorIndex, double.NaN), SafeD(it.Color, double.NaN), SafeD(it.Pattern, double.NaN),
                    theme, SafeD(it.TintAndShade, 0), double.NaN, double.NaN, double.NaN, double.NaN);
                // Pattern colors are read only for a patterned fill; other faces keep NaN in those
                // four slots.
                if (!face.Patterned) return face;
                double patternTheme = double.NaN;
                double? pt = BulkD(() => it.PatternThemeColor);
                if (pt.HasValue && pt.Value > 0) patternTheme = pt.Value;
                return new FillFace(face.ColorIndex, face.Color, face.Pattern, face.ThemeColor, face.Tint,
                    SafeD(it.PatternColor, double.NaN), SafeD(it.PatternColorIndex, double.NaN), patternTheme,
                    SafeD(it.PatternTintAndShade, 0));
            }
            catch { return null; }
        }

        private static object Prop(object o, string name)
        {
            // Any outcome other than a value, such as a missing member or failed call, is returned
            // as null.
            if (Late.TryGet(o, name, out object value) != LateOutcome.Value) return null;
            return value;
        }

        private static bool SetProp(object o, string name, object v) =>
            Late.TrySet(o, name, v) == LateOutcome.Value;

        private static object Call(object o, string name, params object[] args)
        {
            if (Late.TryCall(o, name, out object result, args) != LateOutcome.Value) return null;
            return result;
        }

        /// <summary>A cell's gradient fill (angle or rectangle, and every color stop), or null when it cannot be read.</summary>
        internal static GradFill ReadGradient(Range cell, double kind)
        {
            try
            {
                object grad = Prop(cell.Interior, "Gradient");
                if (grad == null) return null;
                var g = new GradFill { Kind = kind };
                // A linear gradient keeps only its degree; any other kind keeps the four rectangle
                // edges.
                if (kind == GradLinear)
                    g.Degree = SafeD(Prop(grad, "Degree"), 0);
                else
                {
                    g.RL = SafeD(Prop(grad, "RectangleLeft"), 0);
                    g.RR = SafeD(Prop(grad, "RectangleRight"), 0);
                    g.RT = SafeD(Prop(grad, "RectangleTop"), 0);
                    g.RB = SafeD(Prop(grad, "RectangleBottom"), 0);
                }
                object stops = Prop(grad, "ColorStops");
                if (stops == null) return null;
                // An unreadable count gives zero stops, and the gradient is still returned with an
                // empty stop list.
                int count = (int)SafeD(Prop(stops, "Count"), 0);
                var read = new (double, double)[count];
                // Color stops are 1-based; stop i is stored at read[i - 1].
                for (int i = 1; i <= count; i++)
                {
                    object stop = Call(stops, "Item", i);
                    // One unreadable stop drops the whole gradient rather than keeping a partial
                    // stop list.
                    if (stop == null) return null;
                    read[i - 1] = (SafeD(Prop(stop, "Position"), 0), SafeD(Prop(stop, "Color"), 0));
                }
                g.Stops = read;
                return g;
            }
            catch { return null; }
        }

        /// <summary>Writes a gradient fill to a cell; false when any part of it could not be set.</summary>
        internal static bool WriteGradient(Range cell, GradFill g)
        {
            try
            {
                // The pattern is set first, and Gradient is read only after that.
                cell.Interior.Pattern = (XlPattern)(int)g.Kind;
                object grad = Prop(cell.Interior, "Gradient");
                if (grad == null) return false;
                if (g.Kind == GradLinear)
                    SetProp(grad, "Degree", g.Degree);
                else
                {
                    SetProp(grad, "RectangleLeft", g.RL);
                    SetProp(grad, "RectangleRight", g.RR);
                    SetProp(grad, "RectangleTop", g.RT);
                    SetProp(grad, "RectangleBottom", g.RB);
                }
                object stops = Prop(grad, "ColorStops");
                if (stops == null) return false;
                // The existing stops are cleared so the written list is exactly g.Stops and not
                // appended to defaults.
                Call(stops, "Clear");
                foreach (var (position, color) in g.Stops)
                {
                    object stop = Call(stops, "Add", position);
                    if (stop == null) return false;
                    // A failed color set is not reported; only a stop that cannot be added returns
                    // false.
                    SetProp(stop, "Color", color);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>Restores every captured category; each one is attempted and the failures are reported together.</summary>
        private void PatchFormats(Range area, FormatCapture fmt)
        {
            var failed = new List<string>();
            // Each category runs even when an earlier one throws; all messages are joined into one
            // exception at the end.
            void Attempt(string what, System.Action patch)
            {
                try { patch(); }
                catch (Exception ex) { failed.Add(what + ": " + ex.Message); }
            }
            Attempt("number format", () => PatchNumber(area, fmt));
            Attempt("font", () => PatchFont(area, fmt));
            Attempt("alignment", () => PatchAlign(area, fmt));
            Attempt("borders", () => PatchBorders(area, fmt));
            Attempt("fill", () => PatchFill(area, fmt));
            Attempt("protection", () => PatchProt(area, fmt));
            if (failed.Count > 0)
                throw new InvalidOperationException(string.Join("; ", failed));
        }

        /// <summary>
        /// Writes the wanted faces back block by block: a block wanting one face is written
        /// whole (skipped when it already holds it), a mixed block is halved along its longer
        /// side, and a single cell is written only when it differs.
        /// </summary>
        private static void PatchGrid<T>(Worksheet ws, Range area, int r0, int c0, int rows, int cols, T?[,] want,
            Func<Range, T?> bulkNow, Func<T, T, bool> same, Action<Range, int, int, T> write,
            Func<Range, T?> cellNow, Func<T, bool> bulkWritable) where T : struct
        {
            // A block counts as uniform only when every wanted cell has a value and all match the
            // first; one null cell makes it mixed, so it is split rather than stamped.
            T? first = want[r0, c0];
            bool uniform = first.HasValue;
            if (uniform)
                for (int i = 0; i < rows && uniform; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        T? w = want[r0 + i, c0 + j];
                        if (!w.HasValue || !same(w.Value, first.Value)) { uniform = false; break; }
                    }
            Range sub = SubRange(ws, area, r0, c0, rows, cols);
            // A uniform block is written whole only when bulkWritable accepts its face; otherwise
            // it falls through to splitting, so faces that cannot be set in one call still reach
            // single cells.
            if (uniform && bulkWritable(first.Value))
            {
                T? now = bulkNow(sub);
                // Reading the block first and skipping an equal face avoids a write; a failed or
                // mixed read (null) leads to writing.
                if (now.HasValue && same(now.Value, first.Value)) return;
                write(sub, r0, c0, first.Value);
                return;
            }
            if (rows == 1 && cols == 1)
            {
                // A single cell with no wanted face is left as it is; a capture that failed for
                // that cell never overwrites what is there now.
                if (!first.HasValue) return;
                T? now = cellNow(sub);
                if (now.HasValue && same(now.Value, first.Value)) return;
                write(sub, r0, c0, first.Value);
                return;
            }
            // Halving along the longer side keeps blocks near square; for 5 x 2 the split is rows
            // 0-1 and rows 2-4, the second half taking the odd row.
            if (rows >= cols)
            {
                // Both halves are at least one row because rows >= cols and a 1 x 1 block has
                // already returned, so rows is at least 2 here.
                int half = rows / 2;
                PatchGrid(ws, area, r0, c0, half, cols, want, bulkNow, same, write, cellNow, bulkWritable);
                PatchGrid(ws, area, r0 + half, c0, rows - half, cols, want, bulkNow, same, write, cellNow, bulkWritable);
                return;
            }
            int halfCols = cols / 2;
            PatchGrid(ws, area, r0, c0, rows, halfCols, want, bulkNow, same, write, cellNow, bulkWritable);
            PatchGrid(ws, area, r0, c0 + halfCols, rows, cols - halfCols, want, bulkNow, same, write, cellNow, bulkWritable);
        }

        private static void PatchNumber(Range area, FormatCapture fmt)
        {
            string uniform = fmt.NumUniform;
            if (uniform != null)
            {
                string now = BulkS(() => area.NumberFormat);
                // An equal format already in place is not rewritten.
                if (now != null && string.Equals(now, uniform, StringComparison.Ordinal)) return;
                WriteNum(area, uniform, fmt.NumLocal);
                return;
            }
            string[,] cells = fmt.NumCells;
            if (cells != null)
                PatchNumGrid(area.Worksheet, area, 0, 0, cells.GetLength(0), cells.GetLength(1), cells, fmt.NumLocal);
        }

        /// <summary>Writes a number format, through its local-language form when that differs.</summary>
        internal static void WriteNum(Range r, string want, Dictionary<string, string> local)
        {
            // The local form is used only when it differs from the stored format; otherwise
            // NumberFormat is written directly.
            if (local != null && local.TryGetValue(want, out string loc) && !string.Equals(loc, want, StringComparison.Ordinal))
            {
                r.NumberFormatLocal = loc;
                return;
            }
            r.NumberFormat = want;
        }
    }
}
