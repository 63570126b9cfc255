/*
 * Restores a range's formatting parts from a FormatCapture: number format, font, alignment,
 * borders, fill and protection, writing only where the live range differs from what was captured.
 * Each Patch method first checks for a uniform captured value. It reads the range's current value,
 * returns if they match, and otherwise makes one bulk write. Failing that, it walks the per-cell
 * grid, halving rectangles along their longer side until a block is uniform or a single cell.
 * Borders have two walkers: one compares against a read-back grid of faces and clears only edges
 * that were set, the other reads each border live. CaptureStyle records a named style's definition
 * piece by piece.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Let the model change one range's formatting — number format, font, fill, borders, alignment,
    /// protection. undo restores each piece.
    ///
    /// Each part is applied independently, in place. Applying one part moves nothing and resets
    /// nothing else. For a uniform range one value per part is written at once, unless the range
    /// already carries it. For a per-cell edit the rectangle is split until each block is uniform,
    /// and the cells that already match stay untouched.
    /// </summary>
    internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
    {
        /// <summary>
        /// Works on the rows×cols block whose top-left is (r0, c0) in want and in area. If every
        /// cell wants the same non-null format, the block gets one write, skipped when it already
        /// shows that format; otherwise it is halved and each half recursed. Example: a mixed 5×2
        /// block splits into a 2×2 block and a 3×2 block, and the 2×2 block splits into two 1×2
        /// blocks.
        /// </summary>
        private static void PatchNumGrid(Excel.Worksheet ws, Excel.Range area, int r0, int c0, int rows, int cols, string[,] want, Dictionary<string, string> local)
        {
            string first = want[r0, c0];
            // A null at the top-left makes the block non-uniform at once, so a null wanted format
            // is never written in bulk over other cells.
            bool uniform = first != null;
            if (uniform)
            {
                for (int i = 0; i < rows && uniform; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        string w = want[r0 + i, c0 + j];
                        // Ordinal comparison, so formats that differ only in case count as
                        // different and force a split.
                        if (w == null || !string.Equals(w, first, StringComparison.Ordinal))
                        {
                            uniform = false;
                            break;
                        }
                    }
                }
            }
            Excel.Range sub = SubRange(ws, area, r0, c0, rows, cols);
            if (uniform)
            {
                // A null read counts as no match, so the write goes ahead.
                string now = BulkS(() => sub.NumberFormat);
                if (now != null && string.Equals(now, first, StringComparison.Ordinal)) return;
                WriteNum(sub, first, local);
                return;
            }
            // A one-cell block reaching this point has a null wanted format and is left untouched;
            // this case also stops the recursion.
            if (rows == 1 && cols == 1)
            {
                string cell = want[r0, c0];
                if (cell == null) return;
                if (sub.NumberFormat as string == cell) return;
                WriteNum(sub, cell, local);
                return;
            }
            // Splitting the longer side keeps the halves near square, and every half is non-empty.
            // A block reaching here has rows >= 2 or cols >= 2, so rows / 2 or cols / 2 is at
            // least 1. Example: 3 rows split into 1 and 2.
            if (rows >= cols)
            {
                int half = rows / 2;
                PatchNumGrid(ws, area, r0, c0, half, cols, want, local);
                PatchNumGrid(ws, area, r0 + half, c0, rows - half, cols, want, local);
                return;
            }
            int halfCols = cols / 2;
            PatchNumGrid(ws, area, r0, c0, rows, halfCols, want, local);
            PatchNumGrid(ws, area, r0, c0 + halfCols, rows, cols - halfCols, want, local);
        }

        /// <summary>
        /// Writes only the properties the face specifies: an empty name or a NaN number means leave
        /// that property as it is. A nonzero Bold, Italic or Strike means true. The colour is
        /// chosen in order: theme colour with its tint first, then the automatic colour index, then
        /// the plain Color.
        /// </summary>
        internal static void ApplyFont(Excel.Font f, FontFace want)
        {
            if (want.Name.Length > 0) f.Name = want.Name;
            if (!double.IsNaN(want.Size)) f.Size = want.Size;
            if (!double.IsNaN(want.Bold)) f.Bold = want.Bold != 0d;
            if (!double.IsNaN(want.Italic)) f.Italic = want.Italic != 0d;
            if (!double.IsNaN(want.Underline)) f.Underline = (int)want.Underline;
            if (!double.IsNaN(want.Strike)) f.Strikethrough = want.Strike != 0d;
            // Tint is written only together with a theme colour. Returning here keeps ColorIndex
            // or Color from overwriting the theme colour.
            if (!double.IsNaN(want.ThemeColor))
            {
                f.ThemeColor = (Excel.XlThemeColor)(int)want.ThemeColor;
                f.TintAndShade = want.Tint;
                return;
            }
            // This is the value that is mapped to xlColorIndexAutomatic below. Color is skipped,
            // so the automatic setting stays in place.
            if (want.ColorIndex == -4105d)
            {
                f.ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
                return;
            }
            if (!double.IsNaN(want.Color)) f.Color = want.Color;
        }

        /// <summary>
        /// A uniform capture is compared with the live font read as one face and applied in a
        /// single write when it differs. Otherwise the captured per-cell grid is passed to
        /// PatchGrid with the uniform reader, a SameAs comparer, a writer that applies the face to
        /// the given range's font, the per-cell reader, and a predicate that accepts every face.
        /// </summary>
        private void PatchFont(Excel.Range area, FormatCapture fmt)
        {
            FontFace? uniform = fmt.FontUniform;
            if (uniform.HasValue)
            {
                FontFace? now = ReadUniformFont(area);
                if (now.HasValue && now.Value.SameAs(uniform.Value)) return;
                ApplyFont(area.Font, uniform.Value);
                return;
            }
            FontFace?[,] cells = fmt.FontCells;
            if (cells != null)
            {
                PatchGrid<FontFace>(area.Worksheet, area, 0, 0, cells.GetLength(0), cells.GetLength(1), cells, ReadUniformFont,
                    (a, b) => a.SameAs(b),
                    (rng, r, c, w) => ApplyFont(rng.Font, w),
                    CellFontFace,
                    _ => true);
            }
        }

        /// <summary>
        /// Returns null when any core font property reads as null. Such a read happens, for
        /// example, when cells in the range disagree, and PatchFont then treats the range as not
        /// matching.
        /// </summary>
        internal static FontFace? ReadUniformFont(Excel.Range area)
        {
            Excel.Font f = area.Font;
            string name = BulkS(() => f.Name);
            double? size = BulkD(() => f.Size);
            double? bold = BulkD(() => f.Bold);
            double? italic = BulkD(() => f.Italic);
            double? underline = BulkD(() => f.Underline);
            double? strike = BulkD(() => f.Strikethrough);
            double? color = BulkD(() => f.Color);
            double? colorIndex = BulkD(() => f.ColorIndex);
            double? tint = BulkD(() => f.TintAndShade);
            if (name == null || !size.HasValue || !bold.HasValue || !italic.HasValue || !underline.HasValue
                || !strike.HasValue || !color.HasValue || !colorIndex.HasValue || !tint.HasValue)
                return null;
            // The theme colour is read after the null check, so an unreadable or mixed theme does
            // not make the result null. Only a positive theme value is kept. Otherwise it stays
            // NaN, and ApplyFont falls back to the colour index or Color.
            double theme = double.NaN;
            double? themeRead = BulkD(() => f.ThemeColor);
            if (themeRead.HasValue && themeRead.Value > 0d) theme = themeRead.Value;
            return new FontFace(name, size.Value, bold.Value, italic.Value, underline.Value, strike.Value, theme, tint.Value, color.Value, colorIndex.Value);
        }

        /// <summary>
        /// NaN marks an alignment setting as not captured, and that setting is skipped. The others
        /// are cast to int or turned into a bool by comparing with zero.
        /// </summary>
        internal static void ApplyAlign(Excel.Range r, AlignFace want)
        {
            if (!double.IsNaN(want.H)) r.HorizontalAlignment = (int)want.H;
            if (!double.IsNaN(want.V)) r.VerticalAlignment = (int)want.V;
            if (!double.IsNaN(want.Wrap)) r.WrapText = want.Wrap != 0d;
            if (!double.IsNaN(want.Orient)) r.Orientation = (int)want.Orient;
            if (!double.IsNaN(want.Indent)) r.IndentLevel = (int)want.Indent;
            if (!double.IsNaN(want.Shrink)) r.ShrinkToFit = want.Shrink != 0d;
            if (!double.IsNaN(want.AddIndent)) r.AddIndent = want.AddIndent != 0d;
        }

        /// <summary>
        /// Follows the same order as PatchFont: one compare and write for a uniform capture, else
        /// the per-cell grid through PatchGrid, with every face accepted.
        /// </summary>
        private void PatchAlign(Excel.Range area, FormatCapture fmt)
        {
            AlignFace? uniform = fmt.AlignUniform;
            if (uniform.HasValue)
            {
                AlignFace? now = BulkAlignFace(area);
                if (now.HasValue && now.Value.SameAs(uniform.Value)) return;
                ApplyAlign(area, uniform.Value);
                return;
            }
            AlignFace?[,] cells = fmt.AlignCells;
            if (cells != null)
            {
                PatchGrid<AlignFace>(area.Worksheet, area, 0, 0, cells.GetLength(0), cells.GetLength(1), cells, BulkAlignFace,
                    (a, b) => a.SameAs(b),
                    (rng, r, c, w) => ApplyAlign(rng, w),
                    CellAlignFace,
                    _ => true);
            }
        }

        /// <summary>
        /// Returns true for an empty array, and otherwise only when every edge's LineStyle equals
        /// None.
        /// </summary>
        private static bool AllNone(BorderFace[] faces)
        {
            foreach (BorderFace face in faces)
            {
                if (face.LineStyle != None) return false;
            }
            return true;
        }

        /// <summary>
        /// There are three cases. A full clear is checked against the current faces so only edges
        /// actually present are cleared. A capture built from the read-back faces is diffed against
        /// a fresh read. Any other per-cell capture goes through PatchBorderGrid, which reads each
        /// border live.
        /// </summary>
        private void PatchBorders(Excel.Range area, FormatCapture fmt)
        {
            Excel.Worksheet ws = area.Worksheet;
            if (fmt.BordersNone)
            {
                // A range with no edge borders needs no work, and the read-back below is skipped.
                if (NoEdgeBorders(area)) return;
                int rowCount = area.Rows.Count;
                int colCount = area.Columns.Count;
                BorderFace[,][] now = XmlssBorderFaces(area, rowCount, colCount);
                if (now == null)
                    throw new InvalidOperationException("border clear refused — the xf read failed and a blind clear can erase a neighbour's edge");
                // Every cell is given the same NoBorderFaces array. The diff only reads these
                // arrays, so sharing one instance is enough.
                var cleared = new BorderFace[rowCount, colCount][];
                for (int i = 0; i < rowCount; i++)
                {
                    for (int j = 0; j < colCount; j++)
                    {
                        cleared[i, j] = NoBorderFaces;
                    }
                }
                PatchBorderGridXml(ws, area, 0, 0, rowCount, colCount, cleared, now);
                return;
            }
            BorderFace[,][] cells = fmt.BorderCells;
            if (cells != null)
            {
                int rows = cells.GetLength(0);
                int cols = cells.GetLength(1);
                // The patch runs even when the read of current faces fails. With now null, the
                // walker writes set edges but never clears one, because a clear depends on seeing
                // the edge set in now. The throw then reports that the clears were skipped.
                if (fmt.BordersFromXmlss)
                {
                    BorderFace[,][] now = XmlssBorderFaces(area, rows, cols);
                    PatchBorderGridXml(ws, area, 0, 0, rows, cols, cells, now);
                    if (now == null)
                        throw new InvalidOperationException("border restore kept captured edges but could not verify safe clears — retry after the xf read recovers");
                }
                else
                {
                    PatchBorderGrid(ws, area, 0, 0, rows, cols, cells);
                }
            }
        }

        /// <summary>
        /// Here want and now are cell grids of per-edge faces. A block that already matches is left
        /// alone. A block with a uniform wanted face is written as whole-range border groups. A
        /// single cell is written edge by edge. Any other block is halved like PatchNumGrid. When
        /// now is null, no edge is ever cleared.
        /// </summary>
        internal static void PatchBorderGridXml(Excel.Worksheet ws, Excel.Range area, int r0, int c0, int rows, int cols, BorderFace[,][] want, BorderFace[,][] now)
        {
            if (now != null)
            {
                bool same = true;
                for (int i = 0; i < rows && same; i++)
                {
                    for (int j = 0; j < cols; j++)
                    {
                        BorderFace[] w = want[r0 + i, c0 + j];
                        BorderFace[] n = now[r0 + i, c0 + j];
                        // A null face on either side makes the block unequal, so it is not
                        // skipped.
                        if (w == null || n == null || !FacesEqual(w, n))
                        {
                            same = false;
                            break;
                        }
                    }
                }
                if (same) return;
            }
            // Group 6 is written from edge 2's face and group 7 from edge 3's face, and only on
            // blocks at least two columns or two rows wide. So a multi-column block counts as
            // uniform only if edges 2 and 5 match, and a multi-row block only if edges 3 and 4
            // match. Otherwise the group writes could not reproduce the per-cell faces.
            if (rows * cols > 1)
            {
                BorderFace[] first = want[r0, c0];
                if (first != null
                    && (cols == 1 || first[2].SameAs(first[5]))
                    && (rows == 1 || first[3].SameAs(first[4])))
                {
                    bool uniform = true;
                    for (int i = 0; i < rows && uniform; i++)
                    {
                        for (int j = 0; j < cols; j++)
                        {
                            BorderFace[] w = want[r0 + i, c0 + j];
                            if (w == null || !FacesEqual(w, first))
                            {
                                uniform = false;
                                break;
                            }
                        }
                    }
                    if (uniform)
                    {
                        // Collects, across the whole block, which edges are currently set in any
                        // cell. A None face is written only for an edge some cell actually has, so
                        // edges that are already empty are not touched.
                        var had = new bool[CellEdgeIds.Length];
                        if (now != null)
                        {
                            for (int i = 0; i < rows; i++)
                            {
                                for (int j = 0; j < cols; j++)
                                {
                                    BorderFace[] n = now[r0 + i, c0 + j];
                                    if (n == null) continue;
                                    for (int e = 0; e < had.Length; e++)
                                    {
                                        if (n[e].LineStyle != None) had[e] = true;
                                    }
                                }
                            }
                        }
                        Excel.Range sub = SubRange(ws, area, r0, c0, rows, cols);
                        // Maps the group index to the captured edge whose face it takes. Groups 0
                        // to 5 use their own edge, group 6 reuses edge 2 and group 7 reuses edge
                        // 3.
                        int[] edgeOf = { 0, 1, 2, 3, 4, 5, 2, 3 };
                        for (int g = 0; g < GroupEdgeIds.Length; g++)
                        {
                            if (g == 6 && sub.Columns.Count < 2) continue;
                            if (g == 7 && sub.Rows.Count < 2) continue;
                            BorderFace face = first[edgeOf[g]];
                            if (face.LineStyle == None)
                            {
                                // Group 7 is cleared if any cell had edge 3 or 4 set, and group 6
                                // if any had edge 2 or 5. The same pairs were required to match in
                                // the uniformity test above.
                                bool clear = g == 7 ? had[3] || had[4]
                                           : g == 6 ? had[2] || had[5]
                                           : had[edgeOf[g]];
                                if (clear) face.WriteTo(sub.Borders[GroupEdgeIds[g]], true);
                            }
                            else
                            {
                                face.WriteTo(sub.Borders[GroupEdgeIds[g]], false);
                            }
                        }
                        return;
                    }
                }
            }
            if (rows == 1 && cols == 1)
            {
                BorderFace[] cell = want[r0, c0];
                if (cell == null) return;
                // Without a read-back, every set edge is written and no None edge is cleared.
                BorderFace[] cellNow = now != null ? now[r0, c0] : null;
                Excel.Range one = SubRange(ws, area, r0, c0, 1, 1);
                for (int e = 0; e < CellEdgeIds.Length; e++)
                {
                    BorderFace face = cell[e];
                    if (face.LineStyle == None)
                    {
                        if (cellNow != null && cellNow[e].LineStyle != None)
                            face.WriteTo(one.Borders[CellEdgeIds[e]], true);
                    }
                    else if (cellNow == null || !cellNow[e].SameAs(face))
                    {
                        face.WriteTo(one.Borders[CellEdgeIds[e]], false);
                    }
                }
                return;
            }
            if (rows >= cols)
            {
                int half = rows / 2;
                PatchBorderGridXml(ws, area, r0, c0, half, cols, want, now);
                PatchBorderGridXml(ws, area, r0 + half, c0, rows - half, cols, want, now);
                return;
            }
            int halfCols = cols / 2;
            PatchBorderGridXml(ws, area, r0, c0, rows, halfCols, want, now);
            PatchBorderGridXml(ws, area, r0, c0 + halfCols, rows, cols - halfCols, want, now);
        }

        /// <summary>
        /// A variant with no read-back grid. An all-None block is cleared group by group, unless it
        /// has no edge borders at all. A uniform non-empty face is written as groups. Each single
        /// cell compares every edge with a live read before writing it.
        /// </summary>
        private static void PatchBorderGrid(Excel.Worksheet ws, Excel.Range area, int r0, int c0, int rows, int cols, BorderFace[,][] want)
        {
            bool allNone = true;
            for (int i = 0; i < rows && allNone; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    BorderFace[] w = want[r0 + i, c0 + j];
                    if (w == null || !AllNone(w))
                    {
                        allNone = false;
                        break;
                    }
                }
            }
            Excel.Range sub = SubRange(ws, area, r0, c0, rows, cols);
            if (allNone)
            {
                // Skipping here avoids writing a None line style over every group when nothing is
                // drawn.
                if (NoEdgeBorders(sub)) return;
                for (int g = 0; g < GroupEdgeIds.Length; g++)
                {
                    if (g == 6 && sub.Columns.Count < 2) continue;
                    if (g == 7 && sub.Rows.Count < 2) continue;
                    sub.Borders[GroupEdgeIds[g]].LineStyle = Excel.XlLineStyle.xlLineStyleNone;
                }
                return;
            }
            if (rows * cols > 1)
            {
                BorderFace[] first = want[r0, c0];
                // This test is stricter than the one in PatchBorderGridXml. The edge pairs must
                // match even for a single row or column, and an all-None face never takes this
                // path, because the block above already handled that.
                if (first != null && !AllNone(first) && first[2].SameAs(first[5]) && first[3].SameAs(first[4]))
                {
                    bool uniform = true;
                    for (int i = 0; i < rows && uniform; i++)
                    {
                        for (int j = 0; j < cols; j++)
                        {
                            BorderFace[] w = want[r0 + i, c0 + j];
                            if (w == null)
                            {
                                uniform = false;
                                break;
                            }
                            for (int e = 0; e < CellEdgeIds.Length; e++)
                            {
                                if (!w[e].SameAs(first[e]))
                                {
                                    uniform = false;
                                    break;
                                }
                            }
                            // The inner break only leaves the edge loop; this one leaves the cell
                            // loop, and the row loop's condition ends the scan.
                            if (!uniform) break;
                        }
                    }
                    if (uniform)
                    {
                        WriteBorderGroups(sub, first);
                        return;
                    }
                }
            }
            if (rows == 1 && cols == 1)
            {
                BorderFace[] cell = want[r0, c0];
                if (cell == null) return;
                for (int e = 0; e < CellEdgeIds.Length; e++)
                {
                    Excel.Border border = sub.Borders[CellEdgeIds[e]];
                    BorderFace face = cell[e];
                    // Each edge is read live, so only edges that differ are written, clears
                    // included.
                    if (!BorderFace.ReadFrom(border).SameAs(face))
                        face.WriteTo(border, true);
                }
                return;
            }
            if (rows >= cols)
            {
                int half = rows / 2;
                PatchBorderGrid(ws, area, r0, c0, half, cols, want);
                PatchBorderGrid(ws, area, r0 + half, c0, rows - half, cols, want);
                return;
            }
            int halfCols = cols / 2;
            PatchBorderGrid(ws, area, r0, c0, rows, halfCols, want);
            PatchBorderGrid(ws, area, r0, c0 + halfCols, rows, cols - halfCols, want);
        }

        /// <summary>
        /// Writes every group, None faces included, and passes true to WriteTo each time. Groups 6
        /// and 7 are skipped on blocks one column or one row wide, and they take edge 2's and edge
        /// 3's face.
        /// </summary>
        private static void WriteBorderGroups(Excel.Range sub, BorderFace[] faces)
        {
            int[] edgeOf = { 0, 1, 2, 3, 4, 5, 2, 3 };
            for (int g = 0; g < GroupEdgeIds.Length; g++)
            {
                if (g == 6 && sub.Columns.Count < 2) continue;
                if (g == 7 && sub.Rows.Count < 2) continue;
                BorderFace face = faces[edgeOf[g]];
                face.WriteTo(sub.Borders[GroupEdgeIds[g]], true);
            }
        }

        private static void ApplyFill(Excel.Range rng, FillFace want)
        {
            ApplyFillTo(rng.Interior, want);
        }

        /// <summary>
        /// A ColorIndex equal to None removes the fill and stops. Otherwise the colour is set by
        /// positive theme colour plus tint, or by Color. A pattern is then written unless it is
        /// NaN, None or one of the two gradient kinds. A pattern colour is written only when
        /// Patterned is set: theme with optional tint first, then automatic, then PatColor.
        /// </summary>
        internal static void ApplyFillTo(Excel.Interior it, FillFace want)
        {
            if (want.ColorIndex == None)
            {
                it.ColorIndex = Excel.XlColorIndex.xlColorIndexNone;
                return;
            }
            if (!double.IsNaN(want.ThemeColor) && want.ThemeColor > 0d)
            {
                it.ThemeColor = (Excel.XlThemeColor)(int)want.ThemeColor;
                it.TintAndShade = want.Tint;
            }
            else
            {
                it.Color = want.Color;
            }
            if (double.IsNaN(want.Pattern) || want.Pattern == None || want.Pattern == GradLinear || want.Pattern == GradRect) return;
            it.Pattern = (Excel.XlPattern)(int)want.Pattern;
            if (!want.Patterned) return;
            if (!double.IsNaN(want.PatTheme) && want.PatTheme > 0d)
            {
                it.PatternThemeColor = (Excel.XlThemeColor)(int)want.PatTheme;
                if (!double.IsNaN(want.PatTint)) it.PatternTintAndShade = want.PatTint;
            }
            else if (want.PatColorIndex == -4105d)
            {
                it.PatternColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
            }
            else if (!double.IsNaN(want.PatColor))
            {
                it.PatternColor = want.PatColor;
            }
        }

        /// <summary>
        /// Same order as the other parts, with gradients handled as a special case. The comparer
        /// never treats a gradient face as matching, so gradient cells are never skipped as
        /// unchanged. The writer restores a captured gradient recorded for that cell, and the last
        /// predicate rejects gradient faces.
        /// </summary>
        private void PatchFill(Excel.Range area, FormatCapture fmt)
        {
            FillFace? uniform = fmt.FillUniform;
            if (uniform.HasValue)
            {
                FillFace? now = BulkFillFace(area);
                if (now.HasValue && now.Value.SameAs(uniform.Value)) return;
                ApplyFill(area, uniform.Value);
                return;
            }
            FillFace?[,] cells = fmt.FillCells;
            if (cells != null)
            {
                PatchGrid<FillFace>(area.Worksheet, area, 0, 0, cells.GetLength(0), cells.GetLength(1), cells, BulkFillFace,
                    (a, b) => !IsGradient(a) && !IsGradient(b) && a.SameAs(b),
                    (rng, r, c, w) =>
                    {
                        GradFill grad;
                        // The gradient is looked up by the cell's (r, c) in the capture. A cell
                        // with no gradient entry gets the plain fill.
                        if (fmt.Grads != null && fmt.Grads.TryGetValue((r, c), out grad))
                        {
                            // A gradient that cannot be written stops the patch with an exception
                            // instead of leaving a plain fill in its place.
                            if (!WriteGradient(rng, grad))
                                throw new InvalidOperationException("the gradient could not be restored");
                        }
                        else
                        {
                            ApplyFill(rng, w);
                        }
                    },
                    CellFillFace,
                    w => !IsGradient(w));
            }
        }

        /// <summary>
        /// A NaN Locked or Hidden leaves that flag unchanged. Any nonzero value sets it true.
        /// </summary>
        internal static void ApplyProt(Excel.Range rng, ProtFace want)
        {
            if (!double.IsNaN(want.Locked)) rng.Locked = want.Locked != 0d;
            if (!double.IsNaN(want.Hidden)) rng.FormulaHidden = want.Hidden != 0d;
        }

        /// <summary>
        /// Same order as the other parts: a uniform compare and single write, else the per-cell
        /// grid with every face accepted.
        /// </summary>
        private void PatchProt(Excel.Range area, FormatCapture fmt)
        {
            ProtFace? uniform = fmt.ProtUniform;
            if (uniform.HasValue)
            {
                ProtFace? now = BulkProtFace(area);
                if (now.HasValue && now.Value.SameAs(uniform.Value)) return;
                ApplyProt(area, uniform.Value);
                return;
            }
            ProtFace?[,] cells = fmt.ProtCells;
            if (cells != null)
            {
                PatchGrid<ProtFace>(area.Worksheet, area, 0, 0, cells.GetLength(0), cells.GetLength(1), cells, BulkProtFace,
                    (a, b) => a.SameAs(b),
                    (rng, r, c, w) => ApplyProt(rng, w),
                    CellProtFace,
                    _ => true);
            }
        }

        /// <summary>
        /// Read every piece of a named style's definition. A piece that cannot be read is named
        /// in Missed.
        /// </summary>
        internal static StyleFace CaptureStyle(Excel.Style st, string name)
        {
            // Existed is set to true here because the style object was supplied. Each piece below
            // is read in its own try, so one failure marks that piece in Missed while the rest are
            // still captured.
            var r = new StyleFace { Name = name, Existed = true };
            // Missed is created on the first failure only, so it stays null when every piece was
            // read.
            try { r.NumberFormat = st.NumberFormat; } catch { (r.Missed ?? (r.Missed = new List<string>())).Add("number format"); }
            try { r.NumberFormatLocal = st.NumberFormatLocal; } catch { (r.Missed ?? (r.Missed = new List<string>())).Add("local number format"); }
            r.IncNumber = TryFlag(() => st.IncludeNumber);
            r.IncFont = TryFlag(() => st.IncludeFont);
            r.IncAlignment = TryFlag(() => st.IncludeAlignment);
            r.IncBorder = TryFlag(() => st.IncludeBorder);
            r.IncPatterns = TryFlag(() => st.IncludePatterns);
            r.IncProtection = TryFlag(() => st.IncludeProtection);
            try { r.Font = FontFaceOf(st.Font); } catch { (r.Missed ?? (r.Missed = new List<string>())).Add("font"); }
            try { r.Fill = FillFaceOf(st.Interior); } catch { (r.Missed ?? (r.Missed = new List<string>())).Add("fill"); }
            // Any single edge that cannot be read drops the whole border set: Borders stays unset,
            // and "borders" is added to Missed.
            try
            {
                var borders = new BorderFace[StyleEdgeIds.Length];
                for (int i = 0; i < StyleEdgeIds.Length; i++)
                {
                    Excel.Border b = st.Borders[StyleEdgeIds[i]];
                    borders[i] = BorderFace.ReadFrom(b);
                }
                r.Borders = borders;
            }
            catch { (r.Missed ?? (r.Missed = new List<string>())).Add("borders"); }
            try
            {
                // SafeD is given NaN as its fallback, and NaN is the value ApplyAlign and
                // ApplyProt skip. A setting that falls back this way is therefore left alone when
                // the face is applied later.
                r.Align = new AlignFace(SafeD(st.HorizontalAlignment, double.NaN), SafeD(st.VerticalAlignment, double.NaN),
                                        SafeD(st.WrapText, double.NaN), SafeD(st.Orientation, double.NaN),
                                        SafeD(st.IndentLevel, double.NaN), SafeD(st.ShrinkToFit, double.NaN), SafeD(st.AddIndent, double.NaN));
            }
            catch { (r.Missed ?? (r.Missed = new List<string>())).Add("alignment"); }
            try { r.Prot = new ProtFace(SafeD(st.Locked, double.NaN), SafeD(st.FormulaHidden, double.NaN)); }
            catch { (r.Missed ?? (r.Missed = new List<string>())).Add("protection"); }
            return r;
        }
    }
}
