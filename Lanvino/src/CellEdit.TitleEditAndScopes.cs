/*
 * Undoes and redoes edits to title cells, and provides small helper scopes for restoring, checking
 * and copying cell formats. TitleEdit hands its before and after states to a replay helper, using
 * Read to capture a cell and Write to put one back. For banners it also covers font colour and
 * fill, including gradients and pattern colours. PatchScope, StyleScope, ParityScope and FillScope
 * bundle the range, captured formats and callbacks each step needs. SnapshotScope reads one format
 * face for a source block, writes it to the matching target block and reads it back to confirm the
 * copy.
 */
namespace Lanvino;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using Microsoft.Office.Interop.Excel;

internal sealed partial class CellEdit : IAction, IActionSize, ISealableAction,
    IPartialAction, IPendingAction, ISnapshotReach
{
    /// <summary>Edit of title cells: content and size, plus font colour and fill for a banner.</summary>
    private sealed partial class TitleEdit : IAction, IActionSize, ISealableAction,
        IActionTarget, IPendingAction {
        /// <summary>
        /// Redo with no sealed after-state is skipped. Otherwise the replay result sets the
        /// outcome: a positive count is Done, zero is Skip, and a negative count is Failed.
        /// </summary>
        ActionResult Run(bool undoing, out string note) {
            if (_after is null && !undoing) {
                note = "the title after-state was not sealed, so there is nothing to redo";
                return ActionResult.Skip;
            }
            // When undoing with no after-state, the before-state stands in for both sides. States
            // are keyed by address and compared with the banner flag. Write ignores the second
            // argument the replay helper passes.
            int applied = _replay.Run(_before, _after ?? _before, undoing,
                s => s.Addr, Read, (a, b) => a.SameAs(b, _banner), (s, _) => Write(s), out note);
            if (applied > 0) return ActionResult.Done;
            return applied == 0 ? ActionResult.Skip : ActionResult.Failed;
        }
        /// <summary>
        /// Only Addr is taken from key; every other field comes from the live cell. A non-banner
        /// title captures just content and size. A banner also captures font colour, fill and,
        /// where they apply, its gradient or pattern colours. An unreadable or incomplete fill
        /// throws rather than returning a partial state.
        /// </summary>
        TitleState Read(TitleState key) {
            Range cell = _ws.Range[key.Addr]; Font f = cell.Font;
            var s = new TitleState { Addr = key.Addr, Content = TypedCells.Read(cell),
                Size = Convert.ToDouble(f.Size) };
            if (!_banner) return s;
            s.Color = Convert.ToDouble(f.Color); s.ColorIndex = Convert.ToDouble(f.ColorIndex);
            s.Tint = Convert.ToDouble(f.TintAndShade);
            // Reading the theme colour can throw, and a value of zero or less is ignored. In
            // either case Theme stays unset, so Write falls back to the colour index or RGB
            // colour.
            try { double theme = Convert.ToDouble(f.ThemeColor); if (theme > 0) s.Theme = theme; } catch { }
            FillFace fill = CellFillFace(cell)
                ?? throw new InvalidOperationException("title fill is unreadable");
            s.Fill = fill;
            if (double.IsNaN(fill.Pattern) || double.IsNaN(fill.ColorIndex) || double.IsNaN(fill.Color))
                throw new InvalidOperationException("title fill is incomplete");
            // Gradient fills store their gradient. Any other non-solid pattern whose colour index
            // is not None also stores its pattern colour, index, tint and, when one is readable
            // and positive, its theme.
            if (fill.Pattern == GradLinear || fill.Pattern == GradRect)
                s.Gradient = ReadGradient(cell, fill.Pattern)
                    ?? throw new InvalidOperationException("title gradient is unreadable");
            else if (fill.Pattern != (double)XlPattern.xlPatternSolid && fill.ColorIndex != None) {
                s.PatternColor = Convert.ToDouble(cell.Interior.PatternColor);
                s.PatternColorIndex = Convert.ToDouble(cell.Interior.PatternColorIndex);
                s.PatternTint = Convert.ToDouble(cell.Interior.PatternTintAndShade);
                try { double pt = Convert.ToDouble(cell.Interior.PatternThemeColor);
                    if (pt > 0) s.PatternTheme = pt; } catch { }
            }
            return s;
        }
        /// <summary>
        /// Content and size are always written. For banners, font colour follows a fixed
        /// precedence: a stored theme with its tint first, then the automatic colour index,
        /// otherwise the RGB colour.
        /// </summary>
        void Write(TitleState s) {
            Range cell = _ws.Range[s.Addr];
            s.Content.Write(cell);
            cell.Font.Size = s.Size;
            if (!_banner) return;
            if (!double.IsNaN(s.Theme)) {
                cell.Font.ThemeColor = (XlThemeColor)(int)s.Theme;
                cell.Font.TintAndShade = s.Tint;
            } else if (s.ColorIndex == (double)XlColorIndex.xlColorIndexAutomatic) cell.Font.ColorIndex = XlColorIndex.xlColorIndexAutomatic;
            else cell.Font.Color = s.Color;
            // A stored gradient is written whole, and a failed write throws so the replay does not
            // report success.
            if (s.Gradient is { } gradient) {
                if (!WriteGradient(cell, gradient))
                    throw new InvalidOperationException("title gradient restore failed");
            } else {
                // Read sets Fill on every banner state, so the null-forgiving access holds for
                // states Read produced.
                FillFace fill = s.Fill!.Value;
                ApplyFillTo(cell.Interior, fill);
                // A fill with colour index None ends here, and a solid pattern ends after the
                // pattern is set. Only other patterns go on to restore a pattern colour, using the
                // same precedence as the font colour.
                if (fill.ColorIndex == None) return;
                cell.Interior.Pattern = (XlPattern)(int)fill.Pattern;
                if (fill.Pattern == (double)XlPattern.xlPatternSolid) return;
                if (!double.IsNaN(s.PatternTheme)) {
                    cell.Interior.PatternThemeColor = (XlThemeColor)(int)s.PatternTheme;
                    cell.Interior.PatternTintAndShade = s.PatternTint;
                } else if (s.PatternColorIndex == (double)XlColorIndex.xlColorIndexAutomatic)
                    cell.Interior.PatternColorIndex = XlColorIndex.xlColorIndexAutomatic;
                else cell.Interior.PatternColor = s.PatternColor;
            }
        }
    }
    /// <summary>
    /// Rows, Cols and the two arrays start empty. ParityScope reports Count as the number of
    /// classes and OwnCells as the number of own cells.
    /// </summary>
    internal sealed class XmlClasses {
        internal int Rows, Cols, Count, OwnCells, Chars;
        internal long GetMicros, ParseMicros;
        internal int[] Grid = Array.Empty<int>(), First = Array.Empty<int>();
        internal const int Own = -1;
    }
    /// <summary>
    /// Holds the formats copied for one block. Gradient is set only when the fill pattern is linear
    /// or rectangular.
    /// </summary>
    private sealed class SnapshotFace {
        internal string NumberFormat = ""; internal FontFace Font;
        internal FillFace Fill; internal AlignFace Align;
        internal GradFill? Gradient; internal double Subscript, Superscript;
    }
    private sealed class SnapshotOrder { internal int Value; }
    private sealed class SnapshotCharacter { internal FontFace Font; internal double Sub, Super; }
    private sealed class PatchScope {
        public List<string> failed;
        public CellEdit owner;
        public Range area;
        public FormatCapture fmt;

        /// <summary>
        /// Runs one restore step without rethrowing. A failure is appended to failed as "category:
        /// message" and logged with the area's address, so the steps after it still run.
        /// </summary>
        internal void Attempt(string category, System.Action apply) {
            try { apply(); }
            catch (Exception ex) {
                failed.Add(category + ": " + ex.Message);
                Log.Error($"{owner.Label}: {area.Address[false, false]} {category} restore failed", ex);
            }
        }
        /// <summary>
        /// Each Restore method passes the shared area and captured formats to the matching CellEdit
        /// patch routine.
        /// </summary>
        internal void RestoreNumber() => CellEdit.PatchNumber(area, fmt);
        internal void RestoreFont() => owner.PatchFont(area, fmt);
        internal void RestoreAlign() => owner.PatchAlign(area, fmt);
        internal void RestoreBorders() => owner.PatchBorders(area, fmt);
        internal void RestoreFill() => owner.PatchFill(area, fmt);
        internal void RestoreProt() => owner.PatchProt(area, fmt);
    }
    /// <summary>
    /// Each setter switches one Include flag on the held style.
    /// </summary>
    private sealed class StyleScope {
        public Style st;

        internal void SetNumber(bool v) => st.IncludeNumber = v;
        internal void SetFont(bool v) => st.IncludeFont = v;
        internal void SetAlignment(bool v) => st.IncludeAlignment = v;
        internal void SetBorder(bool v) => st.IncludeBorder = v;
        internal void SetPatterns(bool v) => st.IncludePatterns = v;
        internal void SetProtection(bool v) => st.IncludeProtection = v;
    }
    private sealed class ParityScope {
        public Range area;
        public int cols;
        public int rows;
        public XmlClasses x;
        public FormatCapture fmt;
        public Worksheet ws;

        /// <summary>
        /// Re-reads every category that has a captured grid, sharing one descent counter, and logs
        /// how it compares. Any exception is logged and swallowed, so this check never changes the
        /// edit's outcome.
        /// </summary>
        internal void Check() {try {var descent=new DescentCounter(new CaptureClock());
        if(fmt.NumCells!=null){var got=new string[rows,cols];CellEdit.CaptureNumGrid(ws,area,rows,cols,got,descent);Compare("number",fmt.NumCells,got,(a,b)=>string.Equals(a,b,StringComparison.Ordinal));}
        if(fmt.FontCells!=null){var got=new FontFace?[rows,cols];CellEdit.CaptureGrid<FontFace>(ws,area,rows,cols,got,descent,CellEdit.ReadUniformFont,(c,r,c2)=>CellEdit.CellFontFace(c));Compare("font",fmt.FontCells,got,(a,b)=>CellEdit.bve<FontFace>(a,b,(p,q)=>p.SameAs(q)));}
        if(fmt.AlignCells!=null){var got=new AlignFace?[rows,cols];CellEdit.CaptureGrid<AlignFace>(ws,area,rows,cols,got,descent,CellEdit.BulkAlignFace,(c,r,c2)=>CellEdit.CellAlignFace(c));Compare("align",fmt.AlignCells,got,(a,b)=>CellEdit.bve<AlignFace>(a,b,(p,q)=>p.SameAs(q)));}
        // The fill read also gathers each live gradient by cell offset. A gradient cell whose
        // gradient cannot be read is returned as null.
        if(fmt.FillCells!=null){var got=new FillFace?[rows,cols];var grads=new Dictionary<(int,int),GradFill>();CellEdit.CaptureGrid<FillFace>(ws,area,rows,cols,got,descent,CellEdit.BulkFillFace,(cell,r,c)=>{var fill=CellEdit.CellFillFace(cell);if(fill is { } f&&(f.Pattern==CellEdit.GradLinear||f.Pattern==CellEdit.GradRect)){var g=CellEdit.ReadGradient(cell,f.Pattern);if(g==null)return null;grads[(r,c)]=g;}return fill;});Compare("fill",fmt.FillCells,got,(a,b)=>CellEdit.bve<FillFace>(a,b,(p,q)=>p.SameAs(q)));
            // The difference count starts at the gap between the live and captured gradient
            // counts. It then rises by one for each live gradient that is missing from the capture
            // or differs in any field or stop. Example: 2 live gradients, 3 captured and one
            // mismatch gives 1 + 1 = 2.
            long diagnostic=Math.Abs((long)grads.Count-(fmt.Grads?.Count??0));foreach(var pair in grads)if(!(fmt.Grads!=null&&fmt.Grads.TryGetValue(pair.Key,out var exact))||exact.Kind!=pair.Value.Kind||exact.Degree!=pair.Value.Degree||exact.RL!=pair.Value.RL||exact.RR!=pair.Value.RR||exact.RT!=pair.Value.RT||exact.RB!=pair.Value.RB||!exact.Stops.SequenceEqual(pair.Value.Stops))diagnostic++;Log.Info($"[smart-narrow] parity {area.Address[false, false]} gradients: {grads.Count} cells, {diagnostic} differ");}
        if(fmt.ProtCells!=null){var got=new ProtFace?[rows,cols];CellEdit.CaptureGrid<ProtFace>(ws,area,rows,cols,got,descent,CellEdit.BulkProtFace,(c,r,c2)=>CellEdit.CellProtFace(c));Compare("protection",fmt.ProtCells,got,(a,b)=>CellEdit.bve<ProtFace>(a,b,(p,q)=>p.SameAs(q)));}
        }catch(Exception e){Log.Error("[smart-narrow] the parity read failed",e);}}
        /// <summary>
        /// Counts unequal cells and remembers the sheet position of the first one. Example: for an
        /// area starting at row 2, column 2, a first mismatch at r=1, c=0 is row 3, column 2. The
        /// cell total is computed as long so large areas cannot overflow int.
        /// </summary>
        internal void Compare<T>(string name, T[,] got, T[,] want, Func<T, T, bool> same) {if(got==null)return;long n=0;string first="";for(int r=0;r<rows;r++)for(int c=0;c<cols;c++)if(!same(got[r,c],want[r,c]))if(n++==0)first=CellGeometry.A1(area.Row+r,area.Column+c);Log.Info($"[smart-narrow] parity {area.Address[false, false]} {name}: {(long)rows*cols} cells, {x.Count} classes, {x.OwnCells} own, {n} differ{(n>0?" first "+first:"")}");}
    }
    private sealed class FillScope {
        public Dictionary<(int,int),GradFill> grads;

        /// <summary>
        /// Same read as the fill callback in ParityScope: a gradient cell with an unreadable
        /// gradient yields null, and readable gradients are recorded under (r, c).
        /// </summary>
        internal FillFace? ReadFill(Range cell, int r, int c) { var fill=CellEdit.CellFillFace(cell);if(fill is { } f&&(f.Pattern==CellEdit.GradLinear||f.Pattern==CellEdit.GradRect)){var g=CellEdit.ReadGradient(cell,f.Pattern);if(g==null)return null;grads[(r,c)]=g;}return fill; }
    }
    private sealed partial class SnapshotScope {
        public XmlNamespaceManager ns;
        public HashSet<(int Row, int Col)> rich;
        public Range source;
        public Range target;
        public System.Action attempting;
        public int[,] orderGrid;
        /// <summary>
        /// The ns manager must map the "ss" prefix. Only the presence of the ReadingOrder attribute
        /// is tested, not its value.
        /// </summary>
        internal bool HasReadingOrder(XmlElement e) { var alignment = e.SelectSingleNode("ss:Alignment", ns) as XmlElement; return alignment?.HasAttribute("ReadingOrder", "urn:schemas-microsoft-com:office:spreadsheet") == true; }
        /// <summary>
        /// Starts with bulk reads over part. For a single cell, it falls back to the first
        /// character's font when a bulk font or script read fails or the cell is listed in rich.
        /// The rich keys are 1-based offsets from source: a cell two rows below source's top-left
        /// is (3, 1).
        /// </summary>
        internal SnapshotFace? ReadFace(Range part, bool leaf) {
            string? numberFormat = part.NumberFormatLocal as string;
            FontFace? font = CellEdit.ReadUniformFont(part);
            double? subscript = CellEdit.BulkD(() => part.Font.Subscript);
            double? superscript = CellEdit.BulkD(() => part.Font.Superscript);
            FillFace? fill = CellEdit.BulkFillFace(part); AlignFace? align = CellEdit.BulkAlignFace(part);
            if (leaf && (!font.HasValue || !subscript.HasValue || !superscript.HasValue
                || rich.Contains((part.Row - source.Row + 1, part.Column - source.Column + 1)))) {
                Font item = part.Characters[1, 1].Font;
                font = CellEdit.ReadSnapshotFont(item);
                subscript = CellEdit.BulkD(() => item.Subscript);
                superscript = CellEdit.BulkD(() => item.Superscript);
            }
            if (leaf && !fill.HasValue) fill = CellEdit.CellFillFace(part);
            if (leaf && !align.HasValue) align = CellEdit.CellAlignFace(part);
            // Any missing piece makes the whole face null, which Classify treats as unreadable or
            // mixed.
            if (numberFormat is null || font is null || subscript is null || superscript is null
                || fill is null || align is null) return null;
            // Font and fill are rebuilt keeping only some source values. The other slots are fixed
            // to NaN and 0, and each colour index is reduced to automatic, None for the fill, or
            // 0. The written and read-back faces therefore compare on the same terms.
            FontFace face0 = font.Value; FillFace inner = fill.Value;
            var face = new SnapshotFace {
                NumberFormat = numberFormat, Font = new(face0.Name, face0.Size, face0.Bold,
                    face0.Italic, face0.Underline, face0.Strike, double.NaN, 0, face0.Color,
                    face0.ColorIndex == (double)XlColorIndex.xlColorIndexAutomatic
                        ? (int)XlColorIndex.xlColorIndexAutomatic : 0),
                Fill = new(inner.ColorIndex == None ? None : 0, inner.Color, inner.Pattern,
                    double.NaN, 0, inner.PatColor,
                    inner.PatColorIndex == (double)XlColorIndex.xlColorIndexAutomatic
                        ? (int)XlColorIndex.xlColorIndexAutomatic : 0, double.NaN, 0),
                Align = align.Value, Subscript = subscript.Value, Superscript = superscript.Value
            };
            if (inner.Pattern == GradLinear || inner.Pattern == GradRect)
                face.Gradient = ReadGradient(part, inner.Pattern)
                    ?? throw new InvalidOperationException("source gradient could not be read");
            return face;
        }
        /// <summary>
        /// Calls attempting before each category, then zeroes font tint and, for a fill with a
        /// colour index, interior tint. It reads the block back and throws with the cell address if
        /// any part differs from face.
        /// </summary>
        internal void WriteFace(int r1, int c1, int r2, int c2, SnapshotFace face) {
            Range cell = CellEdit.bvi(target, r1, c1, r2, c2);
            attempting();
            cell.NumberFormatLocal = face.NumberFormat;
            attempting();
            CellEdit.ApplyFont(cell.Font, face.Font);
            cell.Font.TintAndShade = 0;
            CellEdit.SetScript(cell.Font, face.Subscript, face.Superscript);
            attempting();
            CellEdit.ApplyAlign(cell, face.Align);
            attempting();
            if (face.Gradient is { } gradient) {
                if (!CellEdit.WriteGradient(cell, gradient))
                    throw new InvalidOperationException("snapshot gradient could not be written");
            } else {
                CellEdit.ApplyFillTo(cell.Interior, face.Fill);
                if (face.Fill.ColorIndex != None) cell.Interior.TintAndShade = 0;
            }
            var after = ReadFace(cell, r1 == r2 && c1 == c2);
            if (after is null || after.NumberFormat != face.NumberFormat
                || !after.Font.SameAs(face.Font) || !after.Fill.SameAs(face.Fill)
                || !after.Align.SameAs(face.Align)
                || !CellEdit.Eq(after.Subscript, face.Subscript)
                || !CellEdit.Eq(after.Superscript, face.Superscript)
                || !CellEdit.SameSnapshotGradient(face.Gradient, after.Gradient))
                throw new InvalidOperationException($"{TypedCells.SafeAddr(cell)}: source formats did not copy faithfully");
        }
        /// <summary>
        /// A readable source block is Uniform. An unreadable single cell throws, while a larger
        /// block is reported as Mixed.
        /// </summary>
        internal UniformScan.Answer Classify(int r1, int c1, int r2, int c2, out SnapshotFace? face) {
            bool leaf = r1 == r2 && c1 == c2;
            face = ReadFace(CellEdit.bvi(source, r1, c1, r2, c2), leaf);
            if (face is not null) return UniformScan.Answer.Uniform;
            if (leaf) throw new InvalidOperationException(
                $"{TypedCells.SafeAddr(CellEdit.bvi(source, r1, c1, r2, c2))}: source formats could not be read");
            return UniformScan.Answer.Mixed;
        }
    }
}
