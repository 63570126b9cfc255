using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Whether cells that should not have moved really did not, proved by reading
    /// the ranges again.
    ///
    /// Excel carries a cell's value as a typed object, number or text or error,
    /// and the stored form carries that kind, so a text cell is never taken for
    /// a number whatever its characters say.
    /// </summary>
    internal sealed class ValueProof
    {
        /// <summary>
        /// Kept so that Check can read the calculation mode at the time of the check rather than at
        /// Begin.
        /// </summary>
        private readonly Excel.Application _app;
        private readonly List<Watched> _areas;

        private ValueProof(Excel.Application app, List<Watched> areas) { _app = app; _areas = areas; }

        /// <summary>
        /// Records every cell of the touched ranges, area by area: each area's
        /// values are read once into plain data, and its state is captured so
        /// that it can be restored.
        /// </summary>
        internal static ValueProof Begin(Excel.Application app, IEnumerable<Excel.Range> touched)
        {
            // In manual calculation the cached values may be stale, so each area is recalculated
            // before its values are recorded.
            bool manual = false;
            try { manual = app.Calculation != Excel.XlCalculation.xlCalculationAutomatic; }
            catch { /* no Calculation support: keep the cached values */ }
            var areas = new List<Watched>();
            foreach (var r in touched)
                foreach (Excel.Range part in r.Areas)
                {
                    string s = ActionScope.NameOf(part.Worksheet, "sheet");
                    if (manual)
                        try { part.Calculate(); }
                        // a failed calculation is logged; the values are read as they stand
                        catch (Exception e)
                        {
                            Log.Error($"Value proof: calculating '{s}' before the write failed", e);
                        }
                    // An area with several parts is split into its parts, and each part is
                    // recorded on its own, so the indices in Moved.Area point into this list.
                    areas.Add(new Watched(part, s, Values(part), CellsCapture.Of(part)));
                }
            return new ValueProof(app, areas);
        }

        /// <summary>The cells that moved: one entry per cell, with where it is and what it now holds in a word.</summary>
        internal sealed class Moved
        {
            public Moved(int area, string sheet, string address, string why)
            { Area = area; Sheet = sheet; Address = address; Why = why; }
            internal int Area { get; }
            public string Sheet { get; }
            public string Address { get; }
            public string Why { get; }
            public override string ToString() { return $"'{Sheet}'!{Address} {Why}"; }
        }

        /// <summary>
        /// Recalculates when calculation is not automatic, reads every watched
        /// cell back, and returns the cells that differ from what was recorded
        /// once the recorded numbers are scaled by <paramref name="k"/>.
        /// Empty when nothing moved.
        /// </summary>
        internal List<Moved> Check(ProofRule rule, double k = 1.0)
        {
            bool manual = false;
            try { manual = _app.Calculation != Excel.XlCalculation.xlCalculationAutomatic; }
            catch { /* no Calculation support: trust the cached values */ }
            var moves = new List<Moved>();
            for (int a = 0; a < _areas.Count; a++)
            {
                var w = _areas[a];
                if (manual)
                    try { w.Area.Calculate(); }
                    // without a recalculation the comparison would read stale cached values
                    catch (Exception e)
                    {
                        Log.Error($"Value proof: calculating '{w.Sheet}' failed", e);
                    }
                // The capture is sealed before the values are read back.
                w.Capture.Seal();
                var after = Values(w.Area);
                // only the overlap of the recorded and the current shape is compared
                var rows = Math.Min(w.Before.GetLength(0), after.GetLength(0));
                var cols = Math.Min(w.Before.GetLength(1), after.GetLength(1));
                for (int i = 0; i < rows; i++)
                    for (int j = 0; j < cols; j++)
                    {
                        var was = w.Before[i, j];
                        var now = after[i, j];
                        // A cell that either side could not record is always reported as moved.
                        string why = was.HasValue && now.HasValue ? Breaks(was.Value, now.Value, rule, k) : "holds a value the proof cannot read";
                        if (why != null) moves.Add(new Moved(a, w.Sheet, CellAddress(w.Area, i, j), why));
                    }
            }
            return moves;
        }

        /// <summary>
        /// Restores the captured state of each watched area that holds a moved
        /// cell and returns how many areas were restored. Notes name every cell
        /// that moved, and each area that could not be restored.
        /// </summary>
        internal int RestoreMoved(IReadOnlyList<Moved> moved, out List<string> notes)
        {
            // Every moved cell is named in the notes, whether or not its area restores.
            notes = moved.Select(m => m.ToString()).ToList();
            int restored = 0;
            // restored once per area, not once per changed cell: the operations
            // are range-wide, so one restore is all the range needs
            foreach (int a in moved.Select(m => m.Area).Distinct())
            {
                var r = _areas[a];
                Restored result = r.Capture.Restore(Side.Before, out string why, null);
                // Any result ordered at or below NoCellsChanged counts as restored.
                if (result <= Restored.NoCellsChanged) restored++;
                else notes.Add($"{r.Capture.What} not restored: {(why.Length > 0 ? why : result.ToString())}");
            }
            return restored;
        }

        /// <summary>
        /// The typed contents of a range as row-major records: null for a cell
        /// whose value cannot be compared, empty for a blank cell.
        /// A range covering a single cell returns its value unwrapped into a
        /// one-by-one array, so indexing works the same either way.
        /// </summary>
        private static CellRecord?[,] Values(Excel.Range area)
        {
            // Value2 comes back as a two-dimensional array for a multi-cell range, and its lower
            // bounds are read rather than assumed to be one.
            object v = area.Value2;
            if (v is Array arr && arr.Rank == 2)
            {
                var lo0 = arr.GetLowerBound(0);
                var lo1 = arr.GetLowerBound(1);
                var result = new CellRecord?[arr.GetLength(0), arr.GetLength(1)];
                for (int i = 0; i < result.GetLength(0); i++)
                    for (int j = 0; j < result.GetLength(1); j++)
                        result[i, j] = RecordOf(arr.GetValue(lo0 + i, lo1 + j));
                return result;
            }
            return new CellRecord?[,] { { RecordOf(v) } };
        }

        /// <summary>
        /// The address of one cell inside an area, one-based within that area;
        /// never thrown, since a report line is not worth failing a check for.
        /// </summary>
        private static string CellAddress(Excel.Range area, int i, int j)
        {
            try
            {
                // Cells is one-based, hence the plus one on the zero-based indices.
                var c = (Excel.Range)area.Cells[i + 1, j + 1];
                return c.Address[false, false, Excel.XlReferenceStyle.xlA1];
            }
            catch { return $"{TypedCells.SafeAddr(area)} (cell {i + 1},{j + 1})"; }
        }

        /// <summary>
        /// The typed content of a COM cell value, or null for a shape the proof
        /// cannot compare (never for null or DBNull; those are a blank cell).
        /// </summary>
        internal static CellRecord? RecordOf(object value2)
        {
            if (value2 == null) return CellRecord.Empty;
            switch (value2)
            {
                case DBNull _: return CellRecord.Empty;
                // Error values arrive as int codes through Value2, which is why the int case is an
                // error and not a number.
                case double d: return CellRecord.OfNumber(d);
                case string s: return CellRecord.OfText(s, TextPrefix.None);
                case bool b: return CellRecord.OfBool(b);
                case int code: return CellRecord.OfError(code, CellValues.DisplayText(code));
                default: return null;
            }
        }

        /// <summary>
        /// Why a cell breaks the proof, or null when it does not. With the
        /// numeric rule a number may be off by a relative 1e-12, and only while
        /// it is still a number; everything else must be the typed content the
        /// cell had: the kind as well as the value.
        /// k scales the stored number before comparing.
        /// </summary>
        internal static string Breaks(in CellRecord before, in CellRecord after, ProofRule rule, double k = 1.0)
        {
            // Only numbers that were numbers before get the tolerance; text, booleans and errors
            // must match exactly in kind and value.
            if (rule == ProofRule.Numeric && before.Kind == CellKind.Number)
            {
                if (after.Kind != CellKind.Number) return $"was {Show(before)}, now {Show(after)} (expected a number)";
                double expected = before.Number * k;
                // The exact-match check catches equal infinities, whose difference would be NaN
                // and fail the tolerance test.
                if (after.Number == expected) return null;
                // The tolerance is relative to the larger magnitude: with expected 1e6, a
                // difference up to 1e-6 holds.
                double scale = Math.Max(Math.Abs(expected), Math.Abs(after.Number));
                // An expected NaN never holds, since NaN equals nothing.
                if (!double.IsNaN(expected) && Math.Abs(after.Number - expected) <= RelTolerance * scale) return null;
                return $"was {Show(before)}, now {Show(after)} (expected {expected.ToString("R", CultureInfo.InvariantCulture)})";
            }
            return before.Same(after) ? null : $"was {Show(before)}, now {Show(after)}";
        }

        /// <summary>The value as the proof reads it: a number in full, text quoted, booleans and errors spelled out.</summary>
        internal static string Show(in CellRecord r)
        {
            switch (r.Kind)
            {
                case CellKind.Empty: return "blank";
                case CellKind.Number: return r.Number.ToString("R", CultureInfo.InvariantCulture);
                case CellKind.Text: return "\"" + r.Text + "\"";
                case CellKind.Bool: return r.Bool ? "TRUE" : "FALSE";
                case CellKind.Error: return r.Text ?? "an error";
                default: return r.Text ?? "?";
            }
        }

        /// <summary>
        /// A relative bound, so the same setting works at any magnitude.
        /// </summary>
        internal const double RelTolerance = 1e-12;

        private sealed class Watched
        {
            public Watched(Excel.Range area, string sheet, CellRecord?[,] before, CellsCapture capture)
            { Area = area; Sheet = sheet; Before = before; Capture = capture; }
            public Excel.Range Area { get; }
            public string Sheet { get; }
            public CellRecord?[,] Before { get; }
            public CellsCapture Capture { get; }
        }
    }
}
