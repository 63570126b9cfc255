using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Captured contents of a range, with the kind of every cell.
    ///
    /// This is what undo records before the pipeline writes. The record carries the
    /// formula text of formula cells rather than their last computed value, so a restore
    /// puts live formulas back instead of literals.
    /// </summary>
    internal sealed class TypedCells
    {
        /// <summary>
        /// Bound on the per-cell <c>PrefixCharacter</c> reads a capture makes to resolve
        /// text prefixes the whole-range read left unknown.
        /// </summary>
        internal const int MaxPrefixReads = 4096;

        /// <summary>Bound on the member reads a capture spends finding array blocks.</summary>
        internal const int MaxArrayProbes = 16_384;

        /// <summary>
        /// While above zero, <see cref="ReadBlocks"/> is skipped: a capture of output that is
        /// about to be overwritten has no array blocks to restore. Opened by
        /// <see cref="AssumeArrayFree"/>.
        /// </summary>
        [ThreadStatic]
        private static int _arrayFreeDepth;

        private readonly CellRecord[] _cells;
        private readonly int _row0;
        private readonly int _col0;
        private readonly List<SheetBlock> _blocks;
        /// <summary>
        /// The range the values were read from, or null when this record was built rather
        /// than read. <see cref="WriteValues"/> skips measuring the target when it is this range.
        /// </summary>
        private readonly Excel.Range _source;
        /// <summary>
        /// The array the range returned on a value read, kept so <see cref="WriteValues"/>
        /// can rewrite it in place and hand it back as the write's input. Null for a
        /// one-cell record or one that was not read through <see cref="ReadValues"/>.
        /// </summary>
        private readonly System.Array _bulk;
        /// <summary>
        /// Whether the range owned spill ranges when it was read. When it did not, a write
        /// that leaves a spill behind is repaired.
        /// </summary>
        private readonly bool _spilledAtCapture;

        /// <summary>Bound on the member reads one spill search may spend.</summary>
        private const int SpillScanBudget = 4_096;

        /// <summary>
        /// Sticky: set once <c>Range.HasSpill</c> turns out not to exist, after which every
        /// range is taken not to spill.
        /// </summary>
        private static bool _noSpillMember;

        /// <summary>Count of writes made through this type.</summary>
        internal static int Writes;

        /// <summary>
        /// Whether <paramref name="text"/> is a data-table formula, and if so its row and
        /// column input cells. At least one of the two inputs must be given.
        /// </summary>
        internal static bool TryParseTable(string text, out string rowInput, out string colInput)
        {
            var answer = RefTokens.Read(text ?? "");
            var inputs = answer.TableInputs;
            // Both inputs come from a two-element TableInputs. Any other shape yields two empty
            // strings and a false result.
            rowInput = inputs is { Length: 2 } ? inputs[0] : "";
            colInput = inputs is { Length: 2 } ? inputs[1] : "";
            return answer.Ok && inputs is { Length: 2 } && (rowInput.Length > 0 || colInput.Length > 0);
        }

        /// <summary>
        /// Suppress array-block discovery for a capture of output that is about to be
        /// overwritten. Dispose to restore.
        /// </summary>
        internal static IDisposable AssumeArrayFree()
        {
            // The depth is per thread and nests. Every scope returned must be disposed to bring it
            // back down.
            _arrayFreeDepth++;
            return new ArrayFreeScope();
        }

        /// <summary>Rows captured.</summary>
        public int Rows { get; }
        /// <summary>Columns captured.</summary>
        public int Cols { get; }

        private TypedCells(
            int rows,
            int cols,
            CellRecord[] cells,
            int row0,
            int col0,
            List<SheetBlock> blocks = null,
            System.Array bulk = null,
            bool spilledAtCapture = true,
            Excel.Range source = null)
        {
            Rows = rows;
            Cols = cols;
            _cells = cells;
            _row0 = row0;
            _col0 = col0;
            // An empty list is stored as null, so a non-null _blocks always means at least one
            // block. HasBlocks and HasFormula rely on this.
            _blocks = blocks is { Count: > 0 } ? blocks : null;
            _bulk = bulk;
            _spilledAtCapture = spilledAtCapture;
            _source = source;
        }

        /// <summary>
        /// The shape of a <c>Value2</c> or formula snapshot. A multi-cell range returns a
        /// two-dimensional array; a one-cell range returns a scalar, read as 1x1.
        /// </summary>
        private static void ShapeOf(object bulk, out int rows, out int cols)
        {
            if (bulk is System.Array a && a.Rank == 2)
            {
                rows = a.GetLength(0);
                cols = a.GetLength(1);
                return;
            }
            rows = 1;
            cols = 1;
        }

        /// <summary>Cell count.</summary>
        public int Count => _cells.Length;

        /// <summary>
        /// Cells are row-major. In a 4-column record, (2, 1) is index 2 * 4 + 1 = 9.
        /// </summary>
        internal CellRecord At(int i, int j) => _cells[i * Cols + j];

        /// <summary>Whether this capture holds a recorded array block.</summary>
        internal bool HasBlocks => _blocks != null;

        /// <summary>
        /// Whether this capture holds anything a value write cannot restore: a formula
        /// cell or a recorded block.
        /// </summary>
        internal bool HasFormula => Array.Exists(_cells, r => r.Kind == CellKind.Formula) || _blocks != null;

        /// <summary>
        /// Build a record directly from cells. <paramref name="cells"/> must be row-major
        /// with length <c>rows * cols</c>.
        /// </summary>
        internal static TypedCells Of(int rows, int cols, CellRecord[] cells)
        {
            // The product is taken in long so a huge shape cannot overflow int and pass the check.
            // For example, 65536 x 65536 is 4294967296, which wraps to 0 in int.
            if (rows < 1 || cols < 1 || cells.Length != (long)rows * cols)
            {
                throw new ArgumentException(
                    $"{cells.Length} records cannot fill {rows}x{cols}");
            }
            return new TypedCells(rows, cols, cells, 0, 0);
        }

        /// <summary>A measure of what this capture holds.</summary>
        public long Bytes
        {
            get
            {
                long n = 64;
                foreach (var c in _cells) n += c.Bytes;
                return n;
            }
        }

        /// <summary>
        /// Read a range as typed cells: formula cells keep their formula text, the rest
        /// their values. Array blocks and data tables are recorded separately.
        /// </summary>
        public static TypedCells Read(Excel.Range area)
        {
            var rawF = FormulaAccessor.Read(area);
            var rawV = (object)area.Value2;
            ShapeOf(rawV, out int rows, out int cols);
            ShapeOf(rawF, out int fr, out int fc);
            // Both reads must describe the same grid. A mismatch would misalign formula text with
            // values, so the capture is refused.
            if (fr != rows || fc != cols)
            {
                throw new InvalidOperationException(
                    $"{SafeAddr(area)} read {fr}x{fc} formulas but {rows}x{cols} values");
            }

            // HasFormula answers true or false for a uniform range and null for a mixed one;
            // only a mixed range needs the per-cell formula mask.
            object rawHf;
            try { rawHf = area.HasFormula; }
            catch { rawHf = null; }
            bool? uniform = rawHf is bool b ? b : (bool?)null;

            // The per-cell mask is built only when HasFormula is mixed (null). When HasFormula is
            // uniform, that one answer decides every cell, and mask stays null.
            bool[,] mask = uniform == null ? FormulaMask(area, rows, cols, rawF, rawV) : null;
            var cells = new CellRecord[rows * cols];
            // When every cell is a formula, no text cell is read through the prefix path. The
            // whole-range prefix probe is skipped and None is passed.
            TextPrefix prefix = uniform == true ? TextPrefix.None : PrefixOf(area);
            var fg = new Grid(rawF);
            var vg = new Grid(rawV);
            int probes = 0;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    string ft = fg.Text(i, j);
                    // When uniform is null, mask is never null, so this indexing holds.
                    bool formula = uniform ?? mask[i, j];
                    if (formula)
                    {
                        cells[i * cols + j] = CellRecord.OfFormula(ft);
                    }
                    else
                    {
                        var rec = FromValue(vg[i, j], ft, prefix, area, i, j);
                        if (rec.Kind == CellKind.Text) probes++;
                        cells[i * cols + j] = rec;
                    }
                }
            }

            // A range without any formula has no array blocks to find.
            int baseRow = 0, baseCol = 0;
            // HasFormula false means the range holds no formula, so no array block or data table
            // can be found in it. Otherwise the blocks are recorded against the range's sheet
            // origin.
            var blocks = uniform == false ? null : ReadBlocks(area, rows, cols, fg, out baseRow, out baseCol);

            bool spilledAtCapture = !SpillFree(area);
            // Spill children are blanked only when the range spilled at capture. A restore then
            // leaves those cells to the anchor instead of writing the spilled values in as
            // constants.
            if (spilledAtCapture) BlankSpillChildren(area, rows, cols, cells, uniform, mask);

            // Text whose prefix the whole-range read could not tell is resolved cell by cell,
            // within a bound.
            if (prefix == TextPrefix.Unknown && probes > 0 && probes <= MaxPrefixReads)
            {
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        ref var rec = ref cells[i * cols + j];
                        if (rec.Kind != CellKind.Text) continue;
                        var p = PrefixOf((Excel.Range)area.Cells[i + 1, j + 1]);
                        rec = CellRecord.OfText(rec.Text, p);
                    }
            }

            // The bulk array is not kept here. Write builds its own array, so only ReadValues
            // records its read for in-place reuse.
            return new TypedCells(rows, cols, cells, baseRow, baseCol, blocks, null, spilledAtCapture);
        }

        /// <summary>
        /// Read a range's displayed contents without formula metadata: one bulk
        /// <c>Value2</c> read and one text-prefix probe. The returned array is kept so
        /// <see cref="WriteValues"/> can write it back in place.
        /// </summary>
        public static TypedCells ReadValues(Excel.Range area, TextPrefix? known = null)
        {
            var bulk = (object)area.Value2;
            ShapeOf(bulk, out int rows, out int cols);
            var prefix = known ?? PrefixOf(area);
            var grid = new Grid(bulk);
            var cells = new CellRecord[rows * cols];
            int probes = 0;
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    var rec = FromValue(grid[i, j], null, prefix, area, i, j);
                    if (rec.Kind == CellKind.Text) probes++;
                    cells[i * cols + j] = rec;
                }
            }

            // Text whose prefix the whole-range probe could not tell is resolved cell by cell,
            // within a bound.
            if (prefix == TextPrefix.Unknown && probes > 0 && probes <= MaxPrefixReads)
            {
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        ref var rec = ref cells[i * cols + j];
                        if (rec.Kind != CellKind.Text) continue;
                        rec = CellRecord.OfText(
                            rec.Text, PrefixOf((Excel.Range)area.Cells[i + 1, j + 1]));
                    }
            }

            // Keeps the probe's array — see <see cref="_bulk"/>.
            return new TypedCells(rows, cols, cells, 0, 0, null, bulk as System.Array, false, area);
        }

        /// <summary>
        /// Every array block and data table that touches the range, recorded by its sheet
        /// coordinates. Throws when a block is found but cannot be recorded, so a write never
        /// runs with an undo that silently lacks it.
        /// </summary>
        private static List<SheetBlock> ReadBlocks(
            Excel.Range area, int rows, int cols, Grid fg, out int baseRow, out int baseCol)
        {
            baseRow = baseCol = 0;
            // While an AssumeArrayFree scope is open on this thread, no blocks are recorded.
            if (_arrayFreeDepth > 0) return null;
            object rawHa;
            try { rawHa = area.HasArray; }
            catch { rawHa = null; }
            // Only a definite false skips the scan. A mixed (null) or unreadable HasArray still
            // searches.
            if (rawHa is bool hasArray && !hasArray) return null;

            int cap = TypedCells.MaxArrayProbes;
            List<(Excel.Range Hit, Excel.Range Array)> found;
            try
            {
                // The budget is shared across the whole search. Running out throws BudgetExceeded
                // rather than returning a partial list.
                found = BlockScan.Find(area, r => (object)r.HasArray, SheetRead.ArrayBlock, ref cap);
            }
            catch (BlockScan.BudgetExceeded)
            {
                throw new InvalidOperationException(
                    $"more than {MaxArrayProbes:N0} reads could not find every array block in "
                    + $"{SafeAddr(area)} — not captured, so the write runs with no undo rather than a wrong one");
            }

            var acc = new List<SheetBlock>();
            baseRow = area.Row;
            baseCol = area.Column;
            foreach (var look in found)
            {
                var hit = look.Hit;
                var parent = look.Array;
                // These are the hit's offsets within the captured grid. A hit above or left of the
                // range gives a negative offset and falls to a direct formula read.
                int pr = hit.Row - baseRow, pc = hit.Column - baseCol;
                // A block found outside this capture's grid has no captured formula text.
                string f = pr >= 0 && pr < rows && pc >= 0 && pc < cols
                    ? fg.Text(pr, pc)
                    : Convert.ToString(FormulaAccessor.Read(hit),
                        System.Globalization.CultureInfo.InvariantCulture) ?? "";
                int pRow = parent.Row, pCol = parent.Column, pRows = parent.Rows.Count, pCols = parent.Columns.Count;

                if (TryParseTable(f, out var rowInput, out var colInput))
                {
                    acc.Add(new SheetBlock(BlockKind.Table, pRow, pCol, pRows, pCols, f, rowInput, colInput));
                    continue;
                }
                // Not a table: a dynamic array is left to Excel, a legacy array is recorded.
                bool? spills = Spills(hit);
                if (spills == null)
                {
                    throw new InvalidOperationException(
                        $"{SafeAddr(parent)} answers as an array block but whether it is a dynamic array could not be read");
                }
                // A dynamic array is recalculated by Excel from its anchor's formula, so it is not
                // recorded as a block.
                if (spills.Value) continue;

                // A legacy CSE array is restorable when Excel exposes its formula text.
                if (f.Length == 0 || f[0] != '=')
                {
                    throw new InvalidOperationException(
                        $"{SafeAddr(parent)} answers as an array block but its formula could not be read");
                }
                acc.Add(new SheetBlock(BlockKind.Cse, pRow, pCol, pRows, pCols, f));
            }
            return acc.Count > 0 ? acc : null;
        }

        /// <summary>
        /// Blank captured spill children that are not formulas themselves, so a restore
        /// leaves them for Excel to repopulate from the spill's anchor.
        /// </summary>
        private static void BlankSpillChildren(
            Excel.Range area,
            int rows,
            int cols,
            CellRecord[] cells,
            bool? uniform,
            bool[,] mask)
        {
            // A range made only of formulas has no non-formula cell to blank.
            if (uniform == true) return;

            var spills = FindSpills(area);
            // Null means the search raised; fall back to the per-row walk.
            if (spills == null) { BlankSpillChildrenByRow(area, rows, cols, cells, uniform, mask); return; }
            int baseRow = area.Row, baseCol = area.Column;
            foreach (var (r1, c1, rw, cw) in spills)
            {
                int r2 = r1 + rw - 1, c2 = c1 + cw - 1;
                // The loops are clipped to the captured rectangle, so a spill that reaches past
                // the range touches only captured cells.
                for (int i = Math.Max(r1, baseRow); i <= Math.Min(r2, baseRow + rows - 1); i++)
                    for (int j = Math.Max(c1, baseCol); j <= Math.Min(c2, baseCol + cols - 1); j++)
                    {
                        // The anchor is a formula and keeps its captured formula text.
                        if (i == r1 && j == c1) continue;   // the anchor's own capture
                        int k = i - baseRow, m = j - baseCol;
                        // A spill child that is itself a formula is kept. Only constant-looking
                        // children are blanked.
                        if (!(uniform ?? mask[k, m]))
                        {
                            cells[k * cols + m] = CellRecord.Empty;
                        }
                    }
            }
        }

        /// <summary>
        /// The spill ranges owned within <paramref name="area"/>, as row, column, rows and
        /// columns, or null when the bounded search raised.
        /// </summary>
        private static List<(int R, int C, int Rows, int Cols)> FindSpills(Excel.Range area)
        {
            int cap = SpillScanBudget;
            try
            {
                var found = BlockScan.Find(area, r => Late(r, "HasSpill"),
                    cell => Late(cell, "SpillParent") is Excel.Range parent
                        ? Late(parent, "SpillingToRange") as Excel.Range
                        : null, ref cap);
                var spills = new List<(int, int, int, int)>(found.Count);
                foreach (var f in found)
                {
                    var whole = f.Block;
                    spills.Add((whole.Row, whole.Column, whole.Rows.Count, whole.Columns.Count));
                }
                return spills;
            }
            catch (Exception ex)
            {
                Log.Info($"Typed capture: the spill search on {SafeAddr(area)} fell back "
                    + $"to the per-row walk - {ex.Message}");
                return null;
            }
        }

        /// <summary>The per-row path, for ranges the spill search raised on. Per row first
        /// (<see cref="SpillFree"/>), then only the cells of a row that has a spill.</summary>
        private static void BlankSpillChildrenByRow(
            Excel.Range area,
            int rows,
            int cols,
            CellRecord[] cells,
            bool? uniform,
            bool[,] mask)
        {
            for (int i = 0; i < rows; i++)
            {
                Excel.Range row;
                try { row = (Excel.Range)area.Rows[i + 1]; }
                catch { continue; }
                // A row known to own no spill is skipped. A row whose answer is null, meaning
                // unreadable, is still walked.
                if (SpillFree(row)) continue;
                for (int j = 0; j < cols; j++)
                {
                    // Formula cells and cells already empty need no per-cell spill probe.
                    if ((uniform ?? mask[i, j]) || cells[i * cols + j].Kind == CellKind.Empty)
                    {
                        continue;
                    }
                    Excel.Range cell;
                    try { cell = (Excel.Range)area.Cells[i + 1, j + 1]; }
                    catch { continue; }
                    if (Late(cell, "HasSpill") is true)
                    {
                        cells[i * cols + j] = CellRecord.Empty;
                    }
                }
            }
        }

        /// <summary>Whether <paramref name="r"/> is known to own no spill range.</summary>
        internal static bool SpillFree(Excel.Range r) => Spills(r) == false;

        /// <summary>
        /// <c>HasSpill</c> as three answers: true, false, or null when it could not be read.
        /// An Excel without the member answers false from then on.
        /// </summary>
        internal static bool? Spills(Excel.Range r)
        {
            // Once HasSpill is missing it stays missing for the process. Every later range answers
            // false without a call.
            if (_noSpillMember) return false;
            switch (Lanvino.Late.TryGet(r, "HasSpill", out var v))
            {
                // A non-bool value gives null, which counts as unreadable.
                case LateOutcome.Value: return v as bool?;
                case LateOutcome.Missing: _noSpillMember = true; return false;
                default: return null;
            }
        }

        /// <summary>Late-bound property read, for members older Excel versions lack.</summary>
        internal static object Late(Excel.Range r, string member) => r.GetType()
            .InvokeMember(member, System.Reflection.BindingFlags.GetProperty, null, r, null);

        /// <summary>The range's A1 address, or "?" when it cannot be read.</summary>
        internal static string SafeAddr(Excel.Range r)
        {
            try
            {
                return r.get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch
            {
                return "?";
            }
        }

        private static CellRecord FromValue(object v, string ft, TextPrefix prefix, Excel.Range area, int i, int j)
        {
            switch (v)
            {
                case null:
                case DBNull _:
                    return CellRecord.Empty;
                case double d:
                    return CellRecord.OfNumber(d);
                case string s:
                    return CellRecord.OfText(s, prefix);
                case bool b:
                    return CellRecord.OfBool(b);
                case int e:
                    // Formula text is preferred as the rendering. ReadValues passes null, so its
                    // error cells fall back to ErrorText.
                    string text = ft ?? CellValues.ErrorText(e);
                    // An error code with no text cannot be restored on the General fallback in
                    // Verify, so it is refused at capture.
                    if (string.IsNullOrEmpty(text))
                    {
                        throw new InvalidOperationException(
                            $"{CellAddr(area, i, j)} holds error code {e}, which Excel does not parse back from any text");
                    }
                    return CellRecord.OfError(e, text);
                default:
                    throw new InvalidOperationException(CellAddr(area, i, j) + " holds a value of type "
                        + v.GetType().Name + ", which the undo journal cannot represent");
            }
        }

        private static string CellAddr(Excel.Range area, int i, int j)
        {
            try
            {
                return ((Excel.Range)area.Cells[i + 1, j + 1])
                    .get_Address(false, false, Excel.XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>Which cells of a mixed range hold formulas, row-major from zero.</summary>
        private static bool[,] FormulaMask(Excel.Range area, int rows, int cols, object f, object v)
        {
            var formulas = SnapshotBuilder.As2D(f, rows, cols);
            if (formulas == null)
            {
                throw new InvalidOperationException(
                    $"{SafeAddr(area)}: the formula text did not read as a {rows}x{cols} grid");
            }
            var values = SnapshotBuilder.As2D(v, rows, cols);
            // ClassifyFormulas works one-based. The extra row and column hold index 0, which goes
            // unused, and the result is shifted back to zero-based below.
            var oneBased = new bool[rows + 1, cols + 1];
            if (!SnapshotBuilder.ClassifyFormulas(formulas, values, oneBased, rows, cols,
                (c, r1, r2) => ((Excel.Range)area.Cells[r1, c]).Resize[r2 - r1 + 1, 1].HasFormula,
                out string reason, null))
            {
                throw new InvalidOperationException(
                    SafeAddr(area) + " could not be classified as formula or text: " + reason);
            }
            var mask = new bool[rows, cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    mask[i, j] = oneBased[i + 1, j + 1];
            return mask;
        }

        /// <summary>
        /// The range's <c>PrefixCharacter</c> as a prefix kind; Unknown when it cannot be
        /// read or is not a single answer.
        /// </summary>
        private static TextPrefix PrefixOf(Excel.Range cell)
        {
            try
            {
                if (cell.PrefixCharacter is string p)
                {
                    // An empty prefix means none, and an apostrophe means quoted. Any other
                    // character is left Unknown, as is a non-string answer from a mixed range.
                    return p.Length == 0 ? TextPrefix.None
                        : p == "'" ? TextPrefix.Quote
                        : TextPrefix.Unknown;
                }
            }
            catch
            {
            }
            return TextPrefix.Unknown;
        }

        /// <summary>Content equality, for verification.</summary>
        public static bool Same(TypedCells a, TypedCells b)
        {
            // Two nulls are the same. A single null is never the same as a record.
            if (a == null || b == null) return a == null && b == null;
            if (a.Rows != b.Rows || a.Cols != b.Cols) return false;
            for (int i = 0; i < a._cells.Length; i++)
            {
                if (!a._cells[i].Same(b._cells[i])) return false;
            }
            int blocksA = a._blocks?.Count ?? 0;
            int blocksB = b._blocks?.Count ?? 0;
            if (blocksA != blocksB) return false;
            for (int i = 0; i < blocksA; i++)
            {
                // Blocks are compared in order, so the same blocks listed in a different order
                // compare unequal.
                if (!a._blocks![i].SameAs(b._blocks![i])) return false;
            }
            return true;
        }

        /// <summary>Cut a sub-rectangle out of this record.</summary>
        public TypedCells Slice(int r0, int c0, int rows, int cols)
        {
            // The sub-rectangle must lie wholly inside this record. A negative rows or cols count
            // is not checked here.
            if (r0 < 0 || c0 < 0 || r0 + rows > Rows || c0 + cols > Cols)
            {
                throw new ArgumentOutOfRangeException(nameof(r0));
            }
            var cells = new CellRecord[rows * cols];
            for (int i = 0; i < rows; i++)
                for (int j = 0; j < cols; j++)
                    cells[i * cols + j] = _cells[(r0 + i) * Cols + (c0 + j)];
            // Re-origin rather than drop: blocks are located by sheet coordinates.
            int row0 = _row0 + r0;
            int col0 = _col0 + c0;
            List<SheetBlock> xs = null;
            if (_blocks != null)
            {
                foreach (var b in _blocks)
                {
                    // Only blocks that overlap the slice are kept. A kept block keeps its full
                    // coordinates, even where it extends past the slice.
                    if (b.Intersects(row0, col0, row0 + rows - 1, col0 + cols - 1))
                        (xs ??= new List<SheetBlock>()).Add(b);
                }
            }
            return new TypedCells(rows, cols, cells, row0, col0, xs);
        }

        /// <summary>
        /// Write this record back: formula cells as live formulas, constants as values, and
        /// recorded blocks by their coordinates. Every cell that did not land as recorded is
        /// repaired, or the write throws.
        /// </summary>
        public void Write(Excel.Range area)
        {
            // The count is taken before the shape checks, so a write that throws is counted too.
            Writes++;
            // The target must have this record's shape, or the cells would scatter.
            int areaRows, areaCols;
            try
            {
                areaRows = area.Rows.Count;
                areaCols = area.Columns.Count;
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(
                    "the target range could not be measured: " + e.Message, e);
            }
            // A mismatched target would place cells at the wrong offsets, so nothing is written.
            if (areaRows != Rows || areaCols != Cols)
            {
                throw new InvalidOperationException(
                    $"the target is {areaRows}x{areaCols} but the record is {Rows}x{Cols}");
            }
            var ws = (Excel.Worksheet)area.Worksheet;
            // Formulas naming vanished sheets are refused before anything on the sheet changes.
            RefuseGoneSheets(ws, area);
            // Block bodies are cleared first and written back by their recorded coordinates.
            ClearBlocks(ws);
            if (_cells.Length == 1)
            {
                // A body cell of a block is skipped here because the block restores it. The spill
                // repair runs before the final check so that the check sees the settled cell.
                if (!InBlock(0, 0)) WriteOne(area, in _cells[0]);
                WriteBlocks(ws);
                RepairUnexpectedSpills(area, 1, 1);
                Verify(area, _cells[0], repair: true);
                return;
            }

            // The array is one-based in both dimensions, so cell (i, j) of the record sits at [i +
            // 1, j + 1]. For a 2x3 record, cell (1, 2) goes to slots[2, 3].
            var slots = (object[,])Array.CreateInstance(typeof(object), new[] { Rows, Cols }, new[] { 1, 1 });
            bool anyFormula = false;
            bool populated = false;
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Cols; j++)
                {
                    var rec = _cells[i * Cols + j];
                    anyFormula |= rec.Kind == CellKind.Formula;
                    if (InBlock(i, j))
                    {
                        // The body belongs to the block and is restored after the grid.
                        slots[i + 1, j + 1] = null;
                    }
                    else
                    {
                        slots[i + 1, j + 1] = CellValues.Slot(rec);
                        populated |= rec.Kind == CellKind.Formula;
                    }
                }
            }

            // The formula path is taken only when some cell outside a block is a formula. A grid
            // of constants goes through Value2.
            if (populated) FormulaAccessor.Write(area, slots);
            else area.Value2 = slots;
            WriteBlocks(ws);
            RepairUnexpectedSpills(area, Rows, Cols);

            // One Value2 read and, when there are formulas, one formula read for the whole
            // range; only cells that did not settle are checked one by one.
            var v = area.Value2;
            var f = anyFormula ? FormulaAccessor.Read(area) : null;
            var vg = new Grid(v);
            var fg = new Grid(f);
            for (int i = 0; i < Rows; i++)
            {
                for (int j = 0; j < Cols; j++)
                {
                    var rec = _cells[i * Cols + j];
                    object got = vg[i, j];
                    bool fine = Matches(rec, got, anyFormula ? fg[i, j] : null);
                    // A cell that compares equal is still checked one by one in two cases. One is
                    // text starting with "=", which may have become a formula that evaluates to
                    // the same text. The other is a formula whose value equals its own text, which
                    // means it landed as text.
                    if (fine && !LooksLikeFormula(in rec)
                        && !LandedAsText(in rec, got))
                    {
                        continue;
                    }
                    Verify((Excel.Range)area.Cells[i + 1, j + 1], rec, repair: true);
                }
            }
        }

        /// <summary>
        /// Refuse formulas that name a sheet the workbook no longer has: Excel would take
        /// such a reference for a link to a missing file.
        /// </summary>
        private void RefuseGoneSheets(Excel.Worksheet ws, Excel.Range area)
        {
            var texts = new List<string>();
            foreach (var r in _cells)
                if (r.Kind == CellKind.Formula && r.Text.IndexOf('!') >= 0) texts.Add(r.Text);
            if (_blocks != null)
                foreach (var b in _blocks)
                    if (b.Kind == BlockKind.Cse && b.Formula.IndexOf('!') >= 0) texts.Add(b.Formula);
            // A formula without '!' cannot name a sheet, so there is nothing to parse.
            if (texts.Count == 0) return;   // no '!' anywhere, so no sheet to name

            Dictionary<string, RefTokens.Answer> answers;
            HashSet<string> existing;
            try
            {
                answers = RefTokens.Batch(texts);
                existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (Excel.Worksheet s in ((Excel.Workbook)ws.Parent).Worksheets)
                    existing.Add(s.Name);
            }
            catch (Exception e)
            {
                throw new InvalidOperationException(SafeAddr(area) + ": its formulas could not be "
                    + "checked for sheets that no longer exist (" + e.Message
                    + "), so they were not written back", e);
            }

            HashSet<string> defined = null;   // open workbooks, read once and only if needed
            var gone = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var pair in answers)
            {
                var a = pair.Value;
                // A formula that could not be parsed is not written back.
                if (!a.Ok) throw new InvalidOperationException(SafeAddr(area) + ": the formula "
                    + $"{pair.Key} could not be read ({a.Reason}), so whether it names a sheet "
                    + "that no longer exists is unknown and it was not written back");
                foreach (var r in a.Refs)
                {
                    // References into another workbook or an external source are not checked
                    // against this workbook's sheets.
                    if (r.Kind == "external" || r.Book != null) continue;
                    // Both ends of a 3-D reference such as Sheet1:Sheet3 must exist.
                    foreach (var name in new[] { r.Sheet, r.SheetLast })
                    {
                        if (name is null || existing.Contains(name)) continue;
                        // A name reference may point into another open workbook.
                        if (r.Kind == "name")
                        {
                            // The open workbooks are read at most once per call, and only when a
                            // name reference misses.
                            defined ??= Defined(name);
                            if (defined.Contains(name)) continue;
                        }
                        gone.Add(name);
                    }
                }
            }
            if (gone.Count > 0)
            {
                throw new InvalidOperationException(SafeAddr(area)
                    + ": its formulas name sheet(s) this workbook no longer has ("
                    + string.Join(", ", System.Linq.Enumerable.Take(gone, 3))
                    + (gone.Count > 3 ? ", ..." : "")
                    + "), so they were not written back "
                    + "(Excel would link a missing file and may ask for it)");
            }

            HashSet<string> Defined(string name)
            {
                var set = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                try
                {
                    foreach (Excel.Workbook b in ((Excel.Application)((Excel.Workbook)ws.Parent)
                        .Application).Workbooks)
                        set.Add(b.Name);
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(SafeAddr(area) + ": the open workbooks "
                        + "could not be read to check '" + name + "' (" + e.Message
                        + "), so its formulas were not written back", e);
                }
                return set;
            }
        }

        /// <summary>
        /// Whether a formula cell reads back as its own formula text as a value, which means
        /// it landed as text rather than as a formula.
        /// </summary>
        private static bool LandedAsText(in CellRecord rec, object v)
            => rec.Kind == CellKind.Formula && v is string s
                && string.Equals(s, rec.Text, StringComparison.Ordinal);

        /// <summary>Whether a text cell starts with "=", so it may land as a formula.</summary>
        private static bool LooksLikeFormula(in CellRecord rec)
            => rec.Kind == CellKind.Text && rec.Text.Length > 0 && rec.Text[0] == '=';

        /// <summary>Whether a recorded block's body covers this cell, so the cell is left
        /// out of the grid write and restored with its block.</summary>
        private bool InBlock(int i, int j)
            => _blocks != null
                && _blocks.Exists(b => b.BodyCovers(_row0 + i, _col0 + j));

        private void ClearBlocks(Excel.Worksheet ws)
        {
            if (_blocks == null) return;
            foreach (var b in _blocks)
            {
                try { b.BodyOn(ws).ClearContents(); }
                catch (Exception e)
                {
                    throw new InvalidOperationException(b.Address + " could not be cleared to restore its "
                        + (b.Kind == BlockKind.Table ? "data table" : "array formula") + ": " + e.Message, e);
                }
            }
        }

        /// <summary>Restore recorded blocks in capture order.</summary>
        private void WriteBlocks(Excel.Worksheet ws)
        {
            if (_blocks == null) return;
            foreach (var b in _blocks)
            {
                try
                {
                    if (b.Kind == BlockKind.Cse) b.RangeOn(ws).FormulaArray = b.Formula;
                    else
                    {
                        // An empty input is passed as Missing, which Table reads as no row or no
                        // column input. At least one is non-empty by TryParseTable.
                        object row = b.RowInput.Length > 0 ? ws.get_Range(b.RowInput)
                            : Type.Missing;
                        object col = b.ColInput.Length > 0 ? ws.get_Range(b.ColInput)
                            : Type.Missing;
                        b.RangeOn(ws).Table(row, col);
                    }
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(
                        b.Address + " could not be restored as "
                        + (b.Kind == BlockKind.Table ? "a data table" : "an array formula") + ": " + e.Message, e);
                }
            }
        }

        /// <summary>
        /// Write every cell as a value, and repair any cell whose value may have been
        /// coerced by Excel on the way in.
        /// </summary>
        /// <returns>How many cells could not be settled as recorded.</returns>
        public int WriteValues(Excel.Range area)
        {
            Writes++;
            int rows = Rows, cols = Cols;
            // The range this record was read from needs no measuring.
            if (!ReferenceEquals(area, _source))
            {
                try
                {
                    rows = area.Rows.Count;
                    cols = area.Columns.Count;
                }
                catch (Exception e)
                {
                    throw new InvalidOperationException(
                        "the target range could not be measured: " + e.Message, e);
                }
                if (rows != Rows || cols != Cols)
                {
                    throw new InvalidOperationException(
                        $"the target is {rows}x{cols} but the record is {Rows}x{Cols}");
                }
            }

            if (_cells.Length == 1)
            {
                var only = _cells[0];
                // An empty single cell is cleared rather than written, so no empty string lands in
                // it.
                if (only.Kind == CellKind.Empty) area.ClearContents();
                else area.Value2 = CellValues.Slot(only);
                // A value that cannot be coerced needs no read-back.
                if (!CellValues.MayCoerce(only)) return 0;
                return Settle(area, only);
            }

            bool anyUncoercible = false;
            // The array the range returned is rewritten in place when its shape fits;
            // otherwise a fresh one-based array is built.
            System.Array slots = _bulk != null && _bulk.Rank == 2
                && _bulk.GetLength(0) == rows && _bulk.GetLength(1) == cols
                    ? _bulk
                    : null;
            // The in-place array keeps the lower bounds the range returned it with. A fresh array
            // uses 1 and 1.
            int lr = 1, lc = 1;
            if (slots == null)
            {
                slots = Array.CreateInstance(typeof(object), new[] { rows, cols }, new[] { 1, 1 });
            }
            else
            {
                lr = slots.GetLowerBound(0);
                lc = slots.GetLowerBound(1);
            }
            // The cast to object[,] gives the fast indexer. Any other element type goes through
            // SetValue.
            var two = slots as object[,];
            bool inPlace = ReferenceEquals(slots, _bulk);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    var rec = _cells[i * cols + j];
                    anyUncoercible |= CellValues.MayCoerce(rec);
                    // With the in-place array, this slot still holds what the range returned when
                    // it was read. Numbers, booleans and unquoted text already restore themselves,
                    // so they are not rewritten. Every other kind is replaced with its own slot.
                    if (inPlace && KeepsItsSlot(rec)) continue;
                    var slot = CellValues.Slot(rec);
                    if (two != null) two[lr + i, lc + j] = slot;
                    else slots.SetValue(slot, lr + i, lc + j);
                }
            }
            area.Value2 = slots;
            // With no cell that Excel may coerce, the write is not read back.
            if (!anyUncoercible) return 0;

            // Coercion is confirmed cell by cell from one read of the whole range.
            int repaired = 0;
            var grid = new Grid(area.Value2);
            for (int i = 0; i < rows; i++)
            {
                for (int j = 0; j < cols; j++)
                {
                    var rec = _cells[i * cols + j];
                    if (!CellValues.MayCoerce(rec)) continue;
                    if (Matches(rec, grid[i, j], null)
                        && !LooksLikeFormula(in rec)) continue;   // verify() rechecks, repairs
                    // A failed settle is counted, not thrown, so one bad cell does not abort the
                    // rest.
                    repaired += Settle((Excel.Range)area.Cells[i + 1, j + 1], rec);
                }
            }
            return repaired;
        }

        /// <summary>
        /// Put back as one-cell legacy arrays the formula cells that spill after the write
        /// where nothing spilled at capture.
        /// </summary>
        private void RepairUnexpectedSpills(Excel.Range area, int rows, int cols)
        {
            // A record that spilled at capture keeps its spills. So does a target that answers as
            // spill-free.
            if (_spilledAtCapture || SpillFree(area)) return;
            var spills = FindSpills(area);
            if (spills == null)
            {
                RepairUnexpectedSpillsByRow(area, rows, cols);
                return;
            }
            var (baseRow, baseCol) = (area.Row, area.Column);
            var ws = (Excel.Worksheet)area.Worksheet;
            foreach (var (r1, c1, _, _) in spills)
            {
                int i = r1 - baseRow, j = c1 - baseCol;
                // Only spills anchored inside the written range are repaired. An anchor outside it
                // is not this record's cell.
                if (i < 0 || j < 0 || i >= rows || j >= cols) continue;
                var rec = _cells[i * cols + j];
                // Only a recorded formula is reissued. A spill from a cell recorded as a constant
                // is left alone.
                if (rec.Kind != CellKind.Formula) continue;
                var cell = (Excel.Range)ws.Cells[r1, c1];
                string addr = SafeAddr(cell);
                // Writing the text as FormulaArray pins it to one cell, so it cannot spill again.
                try { cell.FormulaArray = rec.Text; }
                catch (Exception ex)
                {
                    throw new InvalidOperationException(
                        addr + " spilled where nothing spilled at capture, and could not be put back as "
                        + "an array formula: " + ex.Message, ex);
                }
                Log.Info($"Typed restore: {addr} spilled where nothing spilled at capture"
                    + " — put back as a one-cell legacy array");
            }
        }

        /// <summary>The per-row path, for the regions the spill search raised on.</summary>
        private void RepairUnexpectedSpillsByRow(Excel.Range area, int rows, int cols)
        {
            // Cells whose spill state could not be read are counted and logged once.
            int blind = 0;
            string first = "";
            for (int i = 0; i < rows; i++)
            {
                Excel.Range row;
                try { row = (Excel.Range)area.Rows[i + 1]; }
                catch { continue; }
                if (SpillFree(row)) continue;
                for (int j = 0; j < cols; j++)
                {
                    var rec = _cells[i * cols + j];
                    if (rec.Kind != CellKind.Formula) continue;
                    var cell = (Excel.Range)area.Cells[i + 1, j + 1];
                    bool? sp = Spills(cell);
                    if (sp == null)
                    {
                        // Only the first unreadable address is kept for the single summary line.
                        if (blind++ == 0) first = SafeAddr(cell);
                        continue;
                    }
                    if (sp == false) continue;
                    string addr = SafeAddr(cell);
                    try { cell.FormulaArray = rec.Text; }
                    catch (Exception ex)
                    {
                        throw new InvalidOperationException(
                            addr + " spilled where nothing spilled at capture, and could not be put back as "
                            + "an array formula: " + ex.Message, ex);
                    }
                    Log.Info($"Typed restore: {addr} spilled where nothing spilled at capture"
                        + " — put back as a one-cell legacy array");
                }
            }
            if (blind > 0)
            {
                Log.Info($"Typed restore: whether {blind} formula cell(s) spill could not be read"
                    + $" (first {first}) - not checked for an unexpected spill");
            }
        }

        /// <summary>
        /// Whether leaving this slot as the range returned it restores the cell: numbers,
        /// booleans, and text that needs no quote prefix.
        /// </summary>
        private static bool KeepsItsSlot(in CellRecord rec)
            => rec.Kind is CellKind.Number or CellKind.Bool
                ? true
                : rec.Kind == CellKind.Text && !CellValues.NeedsQuote(rec);

        /// <summary>Verify and repair one written cell, logging a failure instead of throwing.</summary>
        /// <returns>1 when the cell could not be settled.</returns>
        private static int Settle(Excel.Range cell, in CellRecord rec)
        {
            try
            {
                Verify(cell, rec, repair: true);
                return 0;
            }
            catch (Exception e)
            {
                // A cell that cannot be settled is logged and returns 1. The count in WriteValues
                // relies on this.
                Log.Info($"Hardcode/typed write: {SafeAddr(cell)}: {e.Message}");
                return 1;
            }
        }

        /// <summary>Write a single record's own value.</summary>
        private static void WriteOne(Excel.Range cell, in CellRecord rec)
        {
            switch (rec.Kind)
            {
                case CellKind.Formula:
                    FormulaAccessor.Write(cell, rec.Text);
                    break;
                case CellKind.Empty:
                    cell.ClearContents();
                    break;
                default:
                    cell.Value2 = CellValues.Slot(rec);
                    break;
            }
        }

        /// <summary>
        /// Formula cells compare by formula text, read invariantly. A missing formula read (f null)
        /// never matches.
        /// </summary>
        private static bool Matches(in CellRecord rec, object v, object f) => rec.Kind switch
        {
            CellKind.Empty => v is null or DBNull,
            CellKind.Number => v is double d && d == rec.Number,
            CellKind.Bool => v is bool b && b == rec.Bool,
            CellKind.Error => v is int i && i == rec.Code,
            CellKind.Text => v is string s && s == rec.Text,
            _ => f is not null && Convert.ToString(f,
                System.Globalization.CultureInfo.InvariantCulture) == rec.Text,
        };

        /// <summary>
        /// Read the cell back as what it now is, and put it right if it is not. After a
        /// repair the cell is checked once more, and a cell still wrong throws.
        /// </summary>
        private static void Verify(Excel.Range cell, in CellRecord rec, bool repair)
        {
            var vRaw = cell.Value2;
            var fRaw = rec.Kind == CellKind.Formula ? FormulaAccessor.Read(cell) : null;
            bool matched = Matches(rec, vRaw, fRaw);
            if (matched && rec.Kind == CellKind.Formula)
            {
                object onf = null;
                try { onf = cell.HasFormula; } catch { onf = null; }
                // For a formula, matching text is not enough: the cell must also report HasFormula
                // true. Otherwise it holds the text as a constant.
                matched = onf is bool b && b;
            }
            if (matched && rec.Kind == CellKind.Text)
            {
                // A text that begins with "=" must not have landed as a formula.
                object onf = null;
                if (LooksLikeFormula(in rec))
                {
                    try { onf = cell.HasFormula; } catch { onf = null; }
                }
                // For text not starting with "=", onf stays null and the match stands.
                matched = !(onf is bool b && b);
            }
            if (matched) return;

            string addr = SafeAddr(cell);
            if (!repair)
            {
                throw new InvalidOperationException(
                    $"{addr} holds {Describe(vRaw, fRaw)} after writing {rec}");
            }

            switch (rec.Kind)
            {
                case CellKind.Text:
                    // Excel read the text as something else; a leading apostrophe keeps it text.
                    cell.Value2 = "'" + rec.Text;
                    Log.Info($"Typed restore: {addr} written with a text prefix — Excel reads \"{rec.Text}\" as something else unquoted");
                    break;

                case CellKind.Empty:
                    cell.ClearContents();
                    break;

                case CellKind.Error:
                {
                    try
                    {
                        cell.Value2 = new ErrorWrapper(rec.Code);
                    }
                    catch
                    {
                    }
                    // Writing an ErrorWrapper may fail silently or throw, so success is judged
                    // only by reading the value back. If it reads back as the same integer code,
                    // the error landed and no fallback is needed.
                    if (cell.Value2 is int landed && landed == rec.Code) break;

                    // The error code did not land: write its rendering under General.
                    object format = null;
                    try { format = cell.NumberFormat; } catch { }
                    try
                    {
                        // The rendering is written under General so it is not reinterpreted by the
                        // cell's format. The original format is put back in the finally block.
                        cell.NumberFormat = "General";
                        cell.Value2 = rec.Text;
                    }
                    finally
                    {
                        if (format is string fmt)
                        {
                            try { cell.NumberFormat = fmt; }
                            catch (Exception e)
                            {
                                Log.Warn($"Typed restore: {addr} could not get its number format '{fmt}' back and is left General ({e.Message})");
                            }
                        }
                    }
                    Log.Info($"Typed restore: {addr} written as its rendering under General — VT_ERROR did not land");
                    break;
                }

                case CellKind.Formula:
                {
                    // A Text number format stores a formula as text, so write it under General.
                    object format = null;
                    try { format = cell.NumberFormat; } catch { }
                    try
                    {
                        cell.NumberFormat = "General";
                        // The cell is cleared after the format change so the write starts from an
                        // empty cell under General.
                        cell.ClearContents();
                        FormulaAccessor.Write(cell, rec.Text);
                    }
                    finally
                    {
                        // The original format is put back even if the write threw. Failing to
                        // restore it is only logged.
                        if (format is string fmt)
                        {
                            try { cell.NumberFormat = fmt; }
                            catch (Exception e)
                            {
                                Log.Warn($"Typed restore: {addr} could not get its number format '{fmt}' back and is left General ({e.Message})");
                            }
                        }
                    }
                    Log.Info($"Typed restore: {addr} written under General — a Text number format stores a formula as text");
                    break;
                }

                default:
                    throw new InvalidOperationException(
                        $"{addr} holds {Describe(vRaw, fRaw)} after writing " +
                        $"{rec} through {FormulaAccessor.Name}");
            }

            // The second check does not repair. A cell still wrong after one repair throws.
            Verify(cell, rec, repair: false);
        }

        private static string Describe(object v, object f) => v switch
        {
            null => f is string s1 && s1.Length > 0 ? "formula " + s1 : "empty",
            double d => "number " + d.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
            string s => (f is string fs && fs.Length > 0 && fs[0] == '=' ? "formula " + fs + " = " : "text ") + "\"" + s + "\"",
            bool b => "boolean " + (b ? "TRUE" : "FALSE"),
            int e => "error " + e,
            _ => v.GetType().Name,
        };

        public override string ToString()
        {
            var sb = new StringBuilder();
            sb.Append(Rows).Append('x').Append(Cols).Append(" [");
            // At most six cells are listed, and "…" marks the rest.
            for (int i = 0; i < Math.Min(_cells.Length, 6); i++)
            {
                sb.Append(i > 0 ? ", " : "").Append(_cells[i]);
            }
            if (_cells.Length > 6) sb.Append(", …");
            return sb.Append(']').ToString();
        }

        /// <summary>A legacy array formula or data table, by its sheet coordinates.</summary>
        internal sealed class SheetBlock
        {
            public SheetBlock(BlockKind kind, int row, int col, int rows, int cols, string formula,
                string rowInput = "", string colInput = "")
            {
                Kind = kind;
                Row = row;
                Col = col;
                Rows = rows;
                Cols = cols;
                Formula = formula;
                RowInput = rowInput;
                ColInput = colInput;
            }

            public BlockKind Kind { get; }
            public int Row { get; }
            public int Col { get; }
            public int Rows { get; }
            public int Cols { get; }
            public string Formula { get; }
            public string RowInput { get; }
            public string ColInput { get; }

            public int Bottom => Row + Rows - 1;
            public int Right => Col + Cols - 1;

            /// <summary>
            /// Whether the block's body covers the cell. A data table's body excludes its
            /// first row and column, which hold its inputs and formulas.
            /// </summary>
            public bool BodyCovers(int r, int c) => Kind == BlockKind.Table
                ? r > Row && r <= Bottom && c > Col && c <= Right
                : r >= Row && r <= Bottom && c >= Col && c <= Right;

            public bool Intersects(int r0, int c0, int r1, int c1)
                => r1 >= Row && r0 <= Bottom && c1 >= Col && c0 <= Right;

            public Excel.Range RangeOn(Excel.Worksheet ws)
                => ws.get_Range((Excel.Range)ws.Cells[Row, Col], (Excel.Range)ws.Cells[Bottom, Right]);

            public Excel.Range BodyOn(Excel.Worksheet ws)
                => Kind == BlockKind.Table
                    ? ws.get_Range((Excel.Range)ws.Cells[Row + 1, Col + 1], (Excel.Range)ws.Cells[Bottom, Right])
                    : RangeOn(ws);

            public bool SameAs(SheetBlock o)
                => Kind == o.Kind && Row == o.Row && Col == o.Col && Rows == o.Rows && Cols == o.Cols
                    && string.Equals(Formula, o.Formula, StringComparison.Ordinal)
                    && string.Equals(RowInput, o.RowInput, StringComparison.OrdinalIgnoreCase)
                    && string.Equals(ColInput, o.ColInput, StringComparison.OrdinalIgnoreCase);

            public string Address => $"R{Row}C{Col}:R{Bottom}C{Right}";
        }

        private sealed class ArrayFreeScope : IDisposable
        {
            private bool _done;

            public void Dispose()
            {
                // Dispose is idempotent, so disposing twice cannot lower the depth twice.
                if (_done) return;
                _done = true;
                _arrayFreeDepth--;
            }
        }

        /// <summary>
        /// Zero-based access to a bulk read: a two-dimensional array of any lower bounds,
        /// or a scalar standing for one cell.
        /// </summary>
        private readonly struct Grid
        {
            private readonly object[,] _fast;
            private readonly System.Array _any;
            private readonly object _scalar;
            private readonly int _r0;
            private readonly int _c0;

            public Grid(object bulk)
            {
                _fast = null;
                _any = null;
                _scalar = null;
                _r0 = 0;
                _c0 = 0;
                if (bulk is System.Array a && a.Rank == 2)
                {
                    _any = a;
                    _r0 = a.GetLowerBound(0);
                    _c0 = a.GetLowerBound(1);
                    _fast = a as object[,];
                    return;
                }
                _scalar = bulk;
            }

            public object this[int i, int j]
            {
                get
                {
                    // Indexes are zero-based and offset by the array's own lower bounds. Excel's
                    // arrays start at 1.
                    if (_fast != null) return _fast[_r0 + i, _c0 + j];
                    if (_any != null) return _any.GetValue(_r0 + i, _c0 + j);
                    // A scalar stands only for (0, 0). Any other index reads as empty.
                    return i == 0 && j == 0 ? _scalar : null;
                }
            }

            public string Text(int i, int j)
                => Convert.ToString(this[i, j], System.Globalization.CultureInfo.InvariantCulture) ?? "";
        }

        internal enum BlockKind
        {
            Cse = 0,
            Table = 1,
        }
    }
}
