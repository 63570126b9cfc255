/*
 * Reads one worksheet's Excel tables and dynamic-array spills into a SheetState, logging and
 * flagging each failed read instead of stopping. Read first collects every ListObject's name,
 * columns and rectangles. It then either scans a used rectangle for spills or, when a previous
 * state exists and neither discovery nor an earlier failure forces a scan, rechecks only the
 * previous spill anchors. AddSpill skips a repeated top-left cell, and Serialize flattens all
 * sheets into one payload with the unread sheet names listed apart.
 */
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino
{
    /// <summary>What each sheet of one workbook holds, Excel-side: its tables and spills, and
    /// which sheets' values could not be read completely.</summary>
    internal static class ReferenceMetadata
    {
        /// <summary>
        /// Gives [top row, left column, bottom row, right column], 1-based and inclusive; a range
        /// at row 3, column 2 with 4 rows and 2 columns gives [3, 2, 6, 3].
        /// </summary>
        private static int[] Rect(Range range)
        {
            int row = range.Row, col = range.Column;
            return new[] { row, col, row + range.Rows.Count - 1, col + range.Columns.Count - 1 };
        }

        /// <summary>A range property read late-bound; a failed read throws.</summary>
        private static object ReadProperty(Range range, string property)
        {
            // Any non-default result from Late.TryGet counts as a failed read, so a caller only
            // gets a value when the read went through.
            if (Late.TryGet(range, property, out object value) != default)
            {
                throw new InvalidOperationException(property + " could not be read");
            }
            return value;
        }

        /// <summary>
        /// previous may be null, which forces a full spill scan; discoveryRectangle, when given,
        /// replaces the UsedRange that the scan walks.
        /// </summary>
        internal static SheetState Read(Worksheet ws, string name, SheetState previous,
            bool discoverSpills, Func<Range, Range> discoveryRectangle = null)
        {
            var state = new SheetState();
            try
            {
                var objects = ws.ListObjects;
                int count = objects.Count;
                // ListObjects is indexed from 1.
                for (int i = 1; i <= count; i++)
                {
                    // The per-table catch keeps the tables already read when one fails; the outer
                    // catch covers failing to reach the collection itself.
                    try
                    {
                        var lo = objects[i];
                        var columns = new List<string>();
                        foreach (ListColumn c in lo.ListColumns)
                        {
                            columns.Add(c.Name);
                        }
                        var header = lo.HeaderRowRange;
                        var body = lo.DataBodyRange;
                        var totals = lo.TotalsRowRange;
                        // Header, body and totals are null when the table has no such row range.
                        state.Tables.Add(new
                        {
                            sheet = name,
                            name = lo.Name,
                            columns,
                            rect = Rect(lo.Range),
                            header = header == null ? null : Rect(header),
                            body = body == null ? null : Rect(body),
                            totals = totals == null ? null : Rect(totals),
                        });
                    }
                    catch (Exception oops)
                    {
                        state.TablesUnread = true;
                        Log.Info($"Reference metadata: table {i} on '{name}' unread: {oops.Message}");
                    }
                }
            }
            catch (Exception oops)
            {
                state.TablesUnread = true;
                Log.Info($"Reference metadata: tables on '{name}' unread: {oops.Message}");
            }

            try
            {
                // Only the anchors known from previous are rechecked on the else path, so a spill
                // that appeared since then is found only by a full scan.
                if (discoverSpills || previous == null || previous.SpillsUnread)
                {
                    var used = ws.UsedRange;
                    if (discoveryRectangle != null)
                    {
                        used = discoveryRectangle(used);
                    }
                    // Anything other than a plain false, including a non-bool answer, runs the
                    // block scan; only a definite false skips it.
                    if (ReadProperty(used, "HasSpill") is not bool has || has)
                    {
                        bool failed = false;
                        int budget = 4096;
                        // Records a failed membership read and rethrows, so the sheet can be
                        // flagged after the scan even if BlockScan.Find absorbs the exception and
                        // still yields blocks.
                        Func<Range, object> read = range =>
                        {
                            try
                            {
                                return ReadProperty(range, "HasSpill");
                            }
                            catch
                            {
                                failed = true;
                                throw;
                            }
                        };
                        // The third argument maps a cell to its spill parent's SpillingToRange, or
                        // to null when the cell has no spill parent.
                        foreach (var (_, block) in BlockScan.Find(used, read, cell =>
                            ReadProperty(cell, "SpillParent") is Range parent
                                ? ReadProperty(parent, "SpillingToRange") as Range
                                : null, ref budget))
                        {
                            AddSpill(state, name, block);
                        }
                        // Spills found before the failure stay in the state; the flag forces a
                        // full scan on the next Read that passes this state as previous.
                        if (failed)
                        {
                            state.SpillsUnread = true;
                            Log.Info($"Reference metadata: a spill membership read on '{name}' " +
                                     $"failed; the {state.Spills.Count} found are kept");
                        }
                    }
                }
                else
                {
                    foreach (var spill in previous.Spills)
                    {
                        try
                        {
                            Range anchor = ws.Cells[spill.row, spill.col];
                            var hasSpill = ReadProperty(anchor, "HasSpill");
                            // A definite false means the spill is gone, so it is dropped without
                            // flagging the sheet.
                            if (hasSpill is bool left && !left)
                            {
                                continue;
                            }
                            // A non-bool answer reaches the per-spill catch, which flags the
                            // sheet, so the next Read scans the sheet in full.
                            if (hasSpill is not bool whole || !whole)
                            {
                                throw new InvalidOperationException("spill anchor membership unreadable");
                            }
                            // The extent is read again from the parent, so a spill that grew or
                            // shrank is stored with its current rectangle.
                            var parent = ReadProperty(anchor, "SpillParent") as Range;
                            var block = parent == null ? null : ReadProperty(parent, "SpillingToRange") as Range;
                            if (block == null)
                            {
                                throw new InvalidOperationException("spill extent unreadable");
                            }
                            AddSpill(state, name, block);
                        }
                        catch (Exception oops)
                        {
                            state.SpillsUnread = true;
                            Log.Info($"Reference metadata: the spill at R{spill.row}C{spill.col} on " +
                                     $"'{name}' unread: {oops.Message}");
                        }
                    }
                }
            }
            catch (Exception oops)
            {
                state.SpillsUnread = true;
                Log.Info($"Reference metadata: spills on '{name}' unread: {oops.Message}");
            }
            // Sorting by row, then column, makes Identity independent of the order in which spills
            // were found.
            state.Spills.Sort((a, b) => a.row == b.row ? a.col.CompareTo(b.col) : a.row.CompareTo(b.row));
            return state;
        }

        private static void AddSpill(SheetState state, string name, Range block)
        {
            var rect = Rect(block);
            // A spill whose top-left cell is already listed is ignored, so the first rectangle
            // recorded for that anchor is kept.
            if (state.Spills.Any(s => s.row == rect[0] && s.col == rect[1]))
            {
                return;
            }
            state.Spills.Add(new Spill
            {
                sheet = name,
                row = rect[0],
                col = rect[1],
                rect = rect,
            });
        }

        /// <summary>
        /// Identity serializes every field, so two reads of a sheet can be compared as strings.
        /// </summary>
        internal sealed class SheetState
        {
            internal readonly List<object> Tables = new List<object>();
            internal readonly List<Spill> Spills = new List<Spill>();
            internal bool TablesUnread, SpillsUnread;

            /// <summary>Every value read from the sheet, as comparable JSON.</summary>
            internal string Identity => JsonSerializer.Serialize(new
            {
                Tables, Spills, TablesUnread, SpillsUnread,
            });
        }

        /// <summary>One spill. rect is [row1, col1, row2, col2], 1-based and inclusive -
        /// the extent of its SpillingToRange.</summary>
        internal sealed class Spill
        {
            /// <summary>
            /// The lowercase property names become the JSON keys in Identity and Serialize.
            /// </summary>
            public string sheet { get; set; } = "";
            public int row { get; set; }
            public int col { get; set; }
            public int[] rect { get; set; } = Array.Empty<int>();
        }

        /// <summary>Every sheet's tables and spills in one payload, with the names of the sheets
        /// whose tables or spills could not be read completely.</summary>
        internal static string Serialize(IReadOnlyDictionary<string, SheetState> sheets) =>
            JsonSerializer.Serialize(new
            {
                tables = sheets.Values.SelectMany(s => s.Tables).ToArray(),
                spills = sheets.Values.SelectMany(s => s.Spills).ToArray(),
                tables_unread = sheets.Where(s => s.Value.TablesUnread)
                    .Select(s => s.Key).ToArray(),
                spills_unread = sheets.Where(s => s.Value.SpillsUnread)
                    .Select(s => s.Key).ToArray(),
            });
    }
}
