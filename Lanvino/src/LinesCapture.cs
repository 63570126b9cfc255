/*
 * Records, for the whole rows or columns that a selection covers, each line's hidden state, size
 * and outline level before a change, and again when sealed after it. Undo or redo can then put
 * each line back. Between capture and restore, Slide shifts the recorded line numbers as lines are
 * inserted or deleted. Restore writes only the lines that differ from the wanted side, reads each
 * one back, and fails on the first that does not match.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>Whole rows' or columns' own settings - hidden, height or width, and the outline level -
    /// for the lines a change touched, put back line by line where they differ.</summary>
    internal sealed class LinesCapture : ICaptured, IStructuralCapture
    {
        private readonly Excel.Workbook _wb;
        private readonly Excel.Worksheet _ws;
        /// <summary>
        /// True for rows, false for columns; picks Rows or Columns, and height or width,
        /// everywhere.
        /// </summary>
        private readonly bool _rows;
        /// <summary>The lines the change touched, ascending. Shifted in step by the structural changes in
        /// between (Slide).</summary>
        private readonly List<int> _lines;
        /// <summary>
        /// Before-states, index for index in step with _lines.
        /// </summary>
        private readonly Line[] _before;
        /// <summary>
        /// Null until Seal; while null, Holds answers false for redo and Restore fails it.
        /// </summary>
        private Line[] _after;

        /// <summary>
        /// Checked per area by adding the area's full count to the lines already gathered, so
        /// overlapping areas count twice: areas of 15,000 and 6,000 rows are refused even when they
        /// overlap.
        /// </summary>
        private const int MaxLines = 20000;

        private LinesCapture(Excel.Workbook wb, Excel.Worksheet ws, bool rows, List<int> lines, Line[] before)
        {
            _wb = wb;
            _ws = ws;
            _rows = rows;
            _lines = lines;
            _before = before;
        }

        internal static Answer<LinesCapture> Of(Excel.Workbook wb, Excel.Worksheet ws,
                                                Excel.Range selection, bool rows)
        {
            // Merges lines shared by several areas and keeps them ascending.
            var all = new SortedSet<int>();
            foreach (Excel.Range area in selection.Areas)
            {
                var first = rows ? area.Row : area.Column;
                var count = rows ? area.Rows.Count : area.Columns.Count;
                if (all.Count + count > MaxLines)
                    return Answer<LinesCapture>.Unread(
                        string.Format("more than {0:N0} lines", MaxLines));
                for (var i = 0; i < count; i++) all.Add(first + i);
            }
            var lines = all.ToList();
            // The reads are timed; past the capture budget the whole capture is given up as unread
            // rather than kept partial.
            var clock = Stopwatch.StartNew();
            var before = new Line[lines.Count];
            for (var i = 0; i < lines.Count; i++)
            {
                if (clock.ElapsedMilliseconds > JournalCaps.CaptureBudgetMs)
                    return Answer<LinesCapture>.Unread("past the capture budget");
                before[i] = Read(ws, rows, lines[i]);
            }
            return Answer<LinesCapture>.Of(new LinesCapture(wb, ws, rows, lines, before));
        }

        private static Excel.Range At(Excel.Worksheet ws, bool rows, int line)
            => (Excel.Range)(rows ? ws.Rows[line, System.Type.Missing] : ws.Columns[line, System.Type.Missing]);

        private static Line Read(Excel.Worksheet ws, bool rows, int line)
        {
            var range = At(ws, rows, line);
            var hidden = Convert.ToBoolean(range.Hidden, CultureInfo.InvariantCulture);
            // A hidden line's size is whatever Excel reports while hidden; it is read as zero, so
            // hidden or not is what counts.
            var size = hidden ? 0d : Convert.ToDouble(rows ? ((Excel.Range)ws.Rows[line, System.Type.Missing]).RowHeight : range.ColumnWidth,
                                                      CultureInfo.InvariantCulture);
            return new Line(size, hidden, Convert.ToInt32(range.OutlineLevel, CultureInfo.InvariantCulture));
        }

        /// <summary>A size matches to a hundredth, a level is a whole number.</summary>
        private static bool Same(Line a, Line b)
            => a.Hidden == b.Hidden && a.Level == b.Level && Math.Abs(a.Size - b.Size) < 0.01;

        /// <summary>
        /// True when this sheet and dimension have a recorded line at or past index, that is, a
        /// line an insert or delete there would shift.
        /// </summary>
        public bool Touches(string wbName, string wsName, bool wholeRows, int index)
            => OnSheet(wbName, wsName) && wholeRows == _rows && _lines.Any(l => l >= index);

        /// <summary>A structural change in between shifts the lines at or past it. A delete that removes
        /// one of the lines returns false.</summary>
        public bool Slide(string wbName, string wsName, bool wholeRows, int index, int count,
                          bool isInsert, bool dryRun)
        {
            if (!OnSheet(wbName, wsName)) return false;
            // A change in the other dimension leaves these lines alone and is accepted.
            if (wholeRows != _rows) return true;
            if (!isInsert && _lines.Any(l => l >= index && l < index + count)) return false;
            // A dry run only answers whether the slide would succeed and shifts nothing.
            if (dryRun) return true;
            for (var i = 0; i < _lines.Count; i++)
                if (_lines[i] >= index) _lines[i] += isInsert ? count : -count;
            return true;
        }

        public string What => (_rows ? "rows" : "columns") + " on '" + ActionScope.NameOf(_ws, "sheet") + "'";
        /// <summary>
        /// Rough size: 128 bytes plus 32 per line.
        /// </summary>
        public long ApproxBytes => 128 + _lines.Count * 32;
        public bool Alive(out string why) => ActionScope.Resolve(_wb, _ws, out why);
        public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);

        public void Seal()
        {
            // Reads the after-states in the same order as the before-states, so both arrays index
            // against _lines alike.
            var after = new Line[_lines.Count];
            for (var i = 0; i < after.Length; i++) after[i] = Read(_ws, _rows, _lines[i]);
            _after = after;
        }

        public bool Holds(Side side)
        {
            // Every line's live state must match the wanted side; a read that throws counts as not
            // held.
            var want = side == Side.Undo ? _before : _after;
            if (want == null) return false;
            try
            {
                for (var i = 0; i < want.Length; i++)
                    if (!Same(Read(_ws, _rows, _lines[i]), want[i])) return false;
                return true;
            }
            catch { return false; }
        }

        public Restored Restore(Side side, out string note, System.Action attempting = null)
        {
            note = "";
            var want = side == Side.Undo ? _before : _after;
            // Redo before Seal has no after-state to write.
            if (want == null) { note = What + ": the after-state was not sealed, so there is nothing to redo"; return Restored.Failed; }
            try
            {
                var done = 0;
                for (var i = 0; i < want.Length; i++)
                {
                    // Line by line, and only where a line differs.
                    var now = Read(_ws, _rows, _lines[i]);
                    if (Same(now, want[i])) continue;
                    // Invoked before each line that differs, not once per restore.
                    attempting?.Invoke();
                    done++;
                    var range = At(_ws, _rows, _lines[i]);
                    // The level first and the hidden state after it.
                    if (now.Level != want[i].Level) range.OutlineLevel = want[i].Level;
                    // A shown line is unhidden before its size is written; a hidden line only gets
                    // the hidden flag, its recorded size being zero as read.
                    if (!want[i].Hidden)
                    {
                        if (now.Hidden) range.Hidden = false;
                        if (_rows) range.RowHeight = want[i].Size;
                        else range.ColumnWidth = want[i].Size;
                    }
                    else if (!now.Hidden) range.Hidden = true;
                    // Read back: a write that did not take fails by name.
                    if (!Same(Read(_ws, _rows, _lines[i]), want[i]))
                    { note = $"{What}: line {_lines[i]:N0} did not take its recorded state"; return Restored.Failed; }
                }
                // Already when no line needed a write.
                return done > 0 ? Restored.Done : Restored.Already;
            }
            catch (Exception ex) { note = What + " could not be put back: " + NameDelete.FirstLine(ex.Message); return Restored.Failed; }
        }

        /// <summary>
        /// One line's state; Size is zero whenever Hidden was true at read time.
        /// </summary>
        private readonly struct Line
        {
            internal Line(double size, bool hidden, int level) { Size = size; Hidden = hidden; Level = level; }
            internal double Size { get; }
            internal bool Hidden { get; }
            internal int Level { get; }
        }
    }
}
