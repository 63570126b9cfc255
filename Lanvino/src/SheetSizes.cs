/*
 * Keeps, per worksheet, a table of Excel row heights and column widths in points, so the pixel
 * extent of far rows and columns can be answered without asking Excel on every settle. For finds
 * or makes the table for a key and, on each new frame serial, rebinds its readers and runs the
 * settle checks: structure marks, used range, the frame's own sizes, row 1's total width, rotating
 * row-block sums and a spot read. Px answers spans from the held runs, or through timed bulk reads
 * that count down a per-window millisecond budget. Rows a settle could not read within that budget
 * are queued, and IdleBuild reads them in short slices while Excel is quiet, then asks for one
 * more settle. The table dictionary, the no-workbook table, the touch counter and the last bulk
 * read's diagnostics are static and shared by every table.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Sizes of the Excel rows and columns a sheet holds, measured once and kept instead of
    // read on every settle.  The columns come from one XMLSS read of row 1; the rows from
    // Excel's summed heights.  Boundary marks (the rows and columns where a size changes)
    // are re-checked at each settle, so inserts, deletes and moves drop what they shifted.
    internal sealed class SheetSizes
    {
        // Rows (and columns) past the used range that the horizons reach.
        internal const int PastUsed = 256;

        // The sheet's last row and column.
        internal const int LastRow = 1048576;
        internal const int LastCol = 16384;

        // Ms one settle's bulk reads may spend.
        internal const double SettleReadMs = 30.0;

        // The budget of one idle slice.
        internal const double SliceMs = 8.0;

        internal const double SeedReadMs = 15.0;

        // Size tables kept at once; the least recently touched goes first.
        private const int MaxSheets = 8;

        // Row blocks the repair checks per settle.
        private const int BlocksPerSettle = 2;

        // Least ms between two settle-again requests.
        private const int ResettleGapMs = 1000;

        // The cap on settle-again requests inside a window.
        private const int MaxAgains = 5;
        /// <summary>
        /// The length, in ms, of the window over which MaxAgains is counted; Owed opens a new
        /// window, with a zero count, once more than this has passed since the last one opened.
        /// </summary>
        private const int AgainWindowMs = 30000;

        // Boundary marks read per settle once there are more than this many.
        private const int MarkSweep = 64;
        // The most boundary marks kept per axis.
        private const int MaxMarks = 2048;
        // Width reads the column repair may spend.
        private const int RepairColReads = 64;

        // Ms without user input before an idle slice may read.
        private const int InputQuietMs = 400;

        /// <summary>
        /// The timestamp of the last settle-again request, 0 until one is made; Owed refuses
        /// another within ResettleGapMs of it.
        /// </summary>
        private long _lastResettle;
        /// <summary>
        /// The timestamp at which the current settle-again window opened, 0 before the first
        /// request.
        /// </summary>
        private long _againWindow;
        /// <summary>
        /// Settle-again requests made inside the current window; compared with MaxAgains.
        /// </summary>
        private int _agains;

        /// <summary>
        /// The single table for a key that names no workbook; it is reused only by calls with the
        /// same key and the same frame serial, and is never put in Tables.
        /// </summary>
        private static SheetSizes _transient;
        /// <summary>
        /// A counter raised on every For call and stamped into _touched, giving the order used for
        /// eviction and for choosing the idle table.
        /// </summary>
        private static long _tick;
        /// <summary>
        /// Set while IdleBuild runs, so a call made from inside it returns at once.
        /// </summary>
        private static bool _inIdle;
        /// <summary>
        /// The used-range read failure is logged once a session; later failures stay silent.
        /// </summary>
        private static bool _usedFailLogged;
        /// <summary>
        /// The bulk row read failure is logged once a session, across every reader.
        /// </summary>
        private static bool _readFailLogged;
        /// <summary>
        /// The key of the last non-probe table to begin a settle; Owed asks for a settle again only
        /// for that key.
        /// </summary>
        private static string _lastSettleKey;

        /// <summary>
        /// The table's key; an empty key or one starting with '|' names no workbook, and DropBook
        /// removes keys that start with the workbook name and '|'.
        /// </summary>
        internal readonly string Key;
        /// <summary>
        /// The current bulk row reader, replaced on every new frame; _timedRows reads this field at
        /// call time.
        /// </summary>
        private AxisRuns.SpanReader _rowRead;
        /// <summary>
        /// An injected column reader; when set, columns are read through it and the XMLSS strip is
        /// never loaded.
        /// </summary>
        private AxisRuns.SpanReader _colRead;
        /// <summary>
        /// Summed height of rows a..b, or null when refused; RepairRows checks held blocks against
        /// it.
        /// </summary>
        private Func<int, int, double?> _rowSum;
        /// <summary>
        /// Reads the used range's last row and column; injected, or built on the frame's sheet by
        /// ComUsed.
        /// </summary>
        private OffGridReader.UsedReader _used;
        /// <summary>
        /// Set when the table was created with injected readers; such a table makes no marks, skips
        /// the structure and column-key checks, never sets _lastSettleKey and is left out of idle
        /// work.
        /// </summary>
        private readonly bool _probe;
        // The sheet these bands are of, for the boundary marks only; null on a probe.
        private Excel.Worksheet _ws;
        /// <summary>
        /// True once EnsureCols has filled _cols from the XMLSS strip; a moved column mark, a
        /// differing shown column or a changed row 1 Width clears it so the strip is read again.
        /// </summary>
        private bool _colsLoaded;
        /// <summary>
        /// The cursor AxisRuns.SpotCheck advances, so each settle spot-reads a different held
        /// place.
        /// </summary>
        private int _spot;
        /// <summary>
        /// The rotating index RepairRows uses to pick blocks, kept across settles.
        /// </summary>
        private int _block;
        /// <summary>
        /// Rotating start of the row mark sweep in FirstMoved, kept across settles.
        /// </summary>
        private int _rowRr;
        /// <summary>
        /// Rotating start of the column mark sweep in FirstMoved.
        /// </summary>
        private int _colRr;

        // The budget the bulk reads count down; OpenWindow sets it outright.
        private double _budgetMs;
        // Set while an idle slice reads, so a cut there is not queued as wanted rows.
        private bool _idleWindow;
        /// <summary>
        /// Set when a read was refused for lack of budget and cleared at the start of each Px, so a
        /// budget cut can be told from a read that failed.
        /// </summary>
        private bool _timedOut;
        // A read that answered but could not be taken; it waits for the next settle.
        private bool _failed;

        // The viewing scale the runs are in; 0 until a frame gives one.
        private double _scale;
        /// <summary>
        /// The _tick value of the last For call on this table; the smallest is evicted first and
        /// the largest pending table is built first.
        /// </summary>
        private long _touched;

        /// <summary>
        /// Row and column readers wrapped by Timed; they read _rowRead and _colRead when called, so
        /// For can swap the readers without remaking these.
        /// </summary>
        private readonly AxisRuns.SpanReader _timedRows;
        private readonly AxisRuns.SpanReader _timedCols;

        /// <summary>
        /// The used range's last row, 0 when unread or refused; at 0 RowHorizon is unbounded and
        /// RowGoal is 0.
        /// </summary>
        internal int UsedLastRow;
        /// <summary>
        /// The used range's last column, 0 when unread or refused; at 0 ColHorizon is unbounded.
        /// </summary>
        internal int UsedLastCol;
        /// <summary>
        /// The version the used range was read for; NoteUsed reads again only when a different
        /// non-null version arrives.
        /// </summary>
        private string _usedVersion;
        /// <summary>
        /// Reads made, lines repaired and ms spent; BeginSettle sets them to zero, and idle slices
        /// add to them without clearing.
        /// </summary>
        internal int Reads;
        internal int Repaired;
        internal double ReadMs;

        /// <summary>
        /// First and last row of the latest bulk row read by any reader, kept for RowReadNote.
        /// </summary>
        private static int _rrA;
        private static int _rrB;
        /// <summary>
        /// True when the latest bulk read proved no row hidden from the snapped sum and skipped
        /// SpecialCells.
        /// </summary>
        private static bool _rrSkipped;
        /// <summary>
        /// Ms of each step of the latest bulk read; -1 means the step was not reached, and
        /// RowReadNote leaves it out.
        /// </summary>
        private static double _rrHeight = -1;
        private static double _rrRowHeight = -1;
        private static double _rrSpecial = -1;

        /// <summary>
        /// Set when a line could not be placed because a settle ran out of budget; IdleBuild then
        /// finishes the reads and Owed asks for a settle again and clears it.
        /// </summary>
        internal bool Cut { get; private set; }

        /// <summary>
        /// Whether the latest Px failed because the budget ran out rather than because a read
        /// failed.
        /// </summary>
        internal bool LastTimedOut { get; private set; }

        internal int RowRuns => _rows.Count;

        /// <summary>
        /// An injected column reader counts as loaded, because widths are then read through it on
        /// demand.
        /// </summary>
        internal bool ColsLoaded => _colsLoaded || _colRead != null;

        /// <summary>
        /// The last row worth placing: for a used range ending at row 1000 it is 1256; ending at
        /// row 1048500 it is capped at 1048576; with no used range it is unbounded.
        /// </summary>
        internal int RowHorizon => UsedLastRow <= 0 ? int.MaxValue : Math.Min(LastRow, UsedLastRow + PastUsed);

        internal int ColHorizon => UsedLastCol <= 0 ? int.MaxValue : Math.Min(LastCol, UsedLastCol + PastUsed);

        /// <summary>
        /// The row the idle build reads up to; 0 when the used range is unknown, so only wanted
        /// rows are built.
        /// </summary>
        private int RowGoal => UsedLastRow <= 0 ? 0 : Math.Min(LastRow, UsedLastRow + PastUsed);

        // The runs about to be viewed: a table whose rows or columns are not all read yet.
        private bool Pending => !_failed && _scale > 0 && (!ColsLoaded || _wantRows.Count > 0 || RowGoal > 0 && !_rows.Covers(1, RowGoal));

        /// <summary>
        /// Held row heights in points as runs of equal size.
        /// </summary>
        private readonly AxisRuns _rows = new AxisRuns();
        /// <summary>
        /// Held column widths in points as runs of equal width.
        /// </summary>
        private readonly AxisRuns _cols = new AxisRuns();
        /// <summary>
        /// Row 1's Width when the columns were last loaded; -1 before any load. ColumnKey compares
        /// the current Width with it.
        /// </summary>
        private double _colKey = -1;
        /// <summary>
        /// Row 1's Width when the strip could not be parsed or its widths did not add up, NaN
        /// otherwise; while set, EnsureCols fails without reading, and ColumnKey clears it once the
        /// Width moves by more than 0.01.
        /// </summary>
        private double _colsBadKey = double.NaN;
        /// <summary>
        /// The frame serial last seen; -1 makes the first For call a fresh frame.
        /// </summary>
        private long _frame = -1;
        /// <summary>
        /// Row spans a cut settle could not read, oldest first; IdleSlice reads them in order.
        /// </summary>
        private readonly List<(int, int)> _wantRows = new List<(int, int)>();
        /// <summary>
        /// Line to a Range over that whole row; Excel keeps the Range on its row through inserts
        /// and deletes, so a Range whose Row is no longer its key shows the rows moved.
        /// </summary>
        private readonly SortedList<int, Excel.Range> _rowMarks = new SortedList<int, Excel.Range>();
        /// <summary>
        /// Line to a Range over that whole column, made where a width changes; used the same way as
        /// the row marks.
        /// </summary>
        private readonly SortedList<int, Excel.Range> _colMarks = new SortedList<int, Excel.Range>();
        /// <summary>
        /// Row lines where a uniform run begins or ends, gathered by Timed and turned into marks by
        /// SyncRowMarks after each Px.
        /// </summary>
        private readonly List<int> _rowCand = new List<int>();
        /// <summary>
        /// The _colKey at which a differing shown column last forced the strip to be read again; a
        /// second difference at the same key is logged, not reread, so it cannot reload on every
        /// settle.
        /// </summary>
        private double _colWitnessKey = double.NaN;
        /// <summary>
        /// Text naming the last strip read, for the slowest-read line of the tally.
        /// </summary>
        private string _colsNote = "A1:XFD1 XMLSS (not parsed)";

        private SheetSizes(string key, bool probe)
        {
            // The timed wrappers capture this instance, so they always charge this table's budget
            // and tally.
            Key = key;
            _probe = probe;
            _timedRows = (int a, int b, out double? u, out double s, out int h) =>
                Timed(true, _rowRead, a, b, out u, out s, out h);
            _timedCols = (int a, int b, out double? u, out double s, out int h) =>
                Timed(false, _colRead, a, b, out u, out s, out h);
        }

        // Ms between a timestamp and now.
        private static double MsSince(long t0) =>
            (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;

        private void Spend(long t0, string kind, Func<string> what)
        {
            // The elapsed ms come off the window budget, which may go below zero; the next Timed
            // call then sees no budget and refuses.
            double ms = MsSince(t0);
            _budgetMs -= ms;
            ReadMs += ms;
            Tally(kind, ms, what);
        }

        // This settle's read mix by kind, slowest included; empty when nothing was read.
        private readonly Dictionary<string, (int Count, double Ms)> _tally =
            new Dictionary<string, (int Count, double Ms)>(StringComparer.Ordinal);
        /// <summary>
        /// -1 means nothing has been tallied since the last reset.
        /// </summary>
        private double _slowMs = -1;
        private string _slowWhat = "";

        private void Tally(string kind, double ms, Func<string> what)
        {
            // Counts and ms add up per kind, for example two "rows" reads of 3 and 4 ms become (2,
            // 7).
            _tally[kind] = _tally.TryGetValue(kind, out var t) ? (t.Count + 1, t.Ms + ms) : (1, ms);
            // The description is built only for a read slower than every earlier one, so most
            // reads cost no string work.
            if (ms > _slowMs) { _slowMs = ms; _slowWhat = kind + " " + what(); }
        }

        private void ResetTally()
        {
            // Cleared at each settle and each idle slice, so the tally covers only that window.
            _tally.Clear();
            _slowMs = -1;
            _slowWhat = "";
        }

        internal string ReadTally()
        {
            // An empty string tells callers nothing was read in this window.
            if (_tally.Count == 0) return "";
            var ci = CultureInfo.InvariantCulture;
            string b = string.Join(", ", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.OrderByDescending(_tally, kv => kv.Value.Ms),
                kv => string.Format(ci, "{0} {1:0.0}/{2}", kv.Key, kv.Value.Ms, kv.Value.Count)));
            // For example "rows 7.0/2, colkey 1.2/1; slowest rows A1:A500 (500 rows), Height 4.1:
            // 4.1 ms"; kinds are sorted by total ms, largest first.
            return _slowMs < 0 ? b : b + string.Format(ci, "; slowest {0}: {1:0.0} ms", _slowWhat, _slowMs);
        }

        // One table per sheet, keyed by workbook and sheet; a workbook's entries go when it closes.
        private static readonly Dictionary<string, SheetSizes> Tables =
            new Dictionary<string, SheetSizes>();
        /// <summary>
        /// DropBook is passed to Books.HoldById once, when the type is first initialised, under the
        /// label shown.
        /// </summary>
        private static readonly bool HeldByBook = Books.HoldById("Overlay size tables", null, DropBook);

        /// <summary>
        /// Group 1 holds a Column start tag's attributes; the lookahead stops it matching a longer
        /// tag name that merely begins with Column.
        /// </summary>
        private static readonly Regex ColumnTag = new Regex("<Column(?=[\\s/>])([^>]*)>", RegexOptions.Compiled);
        /// <summary>
        /// Name and value of each ss:-prefixed attribute; the lookbehind rejects a prefix that is
        /// itself part of a longer name, such as one preceded by a word character or a colon.
        /// </summary>
        private static readonly Regex Attr = new Regex("(?<![\\w:])ss:(\\w+)=\"([^\"]*)\"", RegexOptions.Compiled);
        /// <summary>
        /// The sheet's default column width attribute, found anywhere in the XMLSS.
        /// </summary>
        private static readonly Regex DefaultWidth = new Regex("(?<![\\w:])ss:DefaultColumnWidth=\"([^\"]*)\"", RegexOptions.Compiled);

        internal static SheetSizes For(GridFrame f, string key, string version,
            AxisRuns.SpanReader rows = null, AxisRuns.SpanReader cols = null,
            OffGridReader.UsedReader used = null)
        {
            // Any injected reader makes this a transient call: readers are rebound on every call,
            // not only at a new frame.
            bool transient = rows != null || cols != null || used != null;
            SheetSizes t;
            // A key with no workbook part can't be matched to a closing book, so it gets the
            // single _transient table instead of a place in Tables.
            if (!transient && (key.Length == 0 || key[0] == '|'))
            {
                // No workbook could be named for this sheet: one table, dropped at the next frame.
                if (_transient?.Key == key && _transient._frame == f.Serial)
                    t = _transient;
                else
                {
                    _transient = t = new SheetSizes(key, false);
                    OverlayHost.LogRated("sizes-nobook|" + key, n =>
                        $"Overlay sizes: the workbook of '{key.Substring(Math.Min(1, key.Length))}' could not be " +
                        $"identified - its size table is not kept past this settle, so far cells read again each settle (#{n})");
                }
            }
            else
            {
                // A held table is reused; on a new frame it is first checked to be still the same
                // sheet.
                if (Tables.TryGetValue(key, out SheetSizes held))
                {
                    t = held;
                    // On a new frame, a held sheet that is no longer the position's sheet starts
                    // a fresh table; a read that fails asserts nothing (SheetStill).
                    if (!transient && held._frame != f.Serial)
                    {
                        // Either sheet being null, or SheetStill saying yes, keeps the held table.
                        var ws = held._ws;
                        var now = f.Ws;
                        if (ws != null && now != null && !SheetStill(ws, now))
                        {
                            // The old table is replaced, not cleared, and the off-grid witness for
                            // the key is forgotten with it.
                            Tables[key] = t = new SheetSizes(key, false);
                            OffGridReader.ForgetWitness(key);
                            OverlayHost.LogRated("sizes-renamed|" + key, n =>
                                $"Overlay sizes: '{key}' is now another sheet (a rename or a delete) - its size table starts again (#{n})");
                        }
                    }
                }
                else
                {
                    // At MaxSheets tables, the one with the smallest _touched is dropped before
                    // the new one is added, so at most MaxSheets tables are held.
                    if (Tables.Count >= MaxSheets)
                    {
                        string victim = null;
                        long oldest = long.MaxValue;
                        foreach (var kv in Tables)
                            if (kv.Value._touched < oldest) { oldest = kv.Value._touched; victim = kv.Key; }
                        if (victim != null) Tables.Remove(victim);
                    }
                    // _probe is fixed here; a table first made by an injected call stays a probe
                    // on later calls.
                    Tables[key] = t = new SheetSizes(key, transient);
                }
            }
            t._touched = ++_tick;

            // A frame serial not seen before starts a settle; calls inside the same frame reuse
            // its readers and budget.
            bool fresh = t._frame != f.Serial;
            if (fresh || transient)
            {
                // A frame without a sheet leaves the previous sheet in place for the marks.
                if (f.Ws != null) t._ws = f.Ws;
                // The snap is device pixels per point: at 96 dpi it is 96 / 72, about 1.333.
                t._rowRead = rows ?? (f.Ws == null ? null : RowReader(f.Ws, f.Dpi > 0 ? f.Dpi / 72.0 : 0, f.Scale));
                t._colRead = cols;
                // Without an injected row reader, sums come from the sheet's own summed Height.
                if (rows == null)
                {
                    var ws = f.Ws;
                    t._rowSum = ws != null ? (Func<int, int, double?>)((a, b) => RowSum(ws, a, b)) : null;
                }
                else
                    t._rowSum = (a, b) => rows(a, b, out _, out double s, out _) ? s : (double?)null;
                t._used = used ?? (f.Ws != null ? ComUsed(f.Ws) : null);
                // Both axes snap to the same pixels per point.
                t._rows.SnapScale = t._cols.SnapScale = f.Dpi > 0 ? f.Dpi / 72.0 : 0;
                // A frame with no scale keeps the last known scale.
                if (f.Scale > 0) t._scale = f.Scale;
            }
            if (fresh)
            {
                t._frame = f.Serial;
                // Only a fresh frame runs the settle checks and opens a new budget window.
                t.BeginSettle(f, version);
            }
            else if (version != null && version != t._usedVersion)
                t.NoteUsed(version);
            return t;
        }

        // A held worksheet still the position's sheet: the same object, or the same tab index.
        // A read that fails asserts nothing.
        private static bool SheetStill(Excel.Worksheet held, Excel.Worksheet now)
        {
            // The same object needs no COM call.
            if (ReferenceEquals(held, now)) return true;
            // Equal tab positions count as the same sheet; any exception counts as a different
            // sheet.
            try { return held.Index == now.Index; }
            catch (Exception) { return false; }
        }

        // The row layout a table holds, or null when none is held.
        internal static RowLayout RowLayoutFor(string key, double scale)
        {
            // No table, no runs or no scale gives null, never an empty layout.
            if (scale <= 0 || !Tables.TryGetValue(key, out var t) || t._rows.Count <= 0) return null;
            return t._rows.LayoutOf(scale);
        }

        /// <summary>
        /// With no version, the used range is read only when none is held.
        /// </summary>
        internal static SheetSizes For(GridFrame f) => For(f, f.SizeKey, null);

        // Drops every table of a closed workbook.
        internal static void DropBook(string book)
        {
            // The '|' is part of the prefix, so closing "Book1" leaves tables keyed "Book10|..."
            // alone.
            string prefix = book + "|";
            foreach (string k in Tables.Keys.Where(k => k.StartsWith(prefix, StringComparison.Ordinal)).ToList())
                Tables.Remove(k);
        }

        internal static void Shutdown()
        {
            // The transient table and last settle key are dropped too, so no Excel object stays
            // referenced.
            Tables.Clear();
            _transient = null;
            _lastSettleKey = null;
        }

        /// <summary>
        /// The budget is set outright, not added to; any window left from an idle slice ends here.
        /// </summary>
        internal void OpenWindow(double ms = SettleReadMs) { _budgetMs = ms; _idleWindow = false; }

        // The pixels of lines a..b on an axis: from the table, or read within the budget.
        internal bool Px(bool rows, int a, int b, double scale, out long px)
        {
            // Answers from held runs when they cover a..b; otherwise reads only what is missing
            // through the timed readers, then turns new run ends into marks. A false result with
            // LastTimedOut set means the budget ran out.
            px = 0;
            // An empty span (a greater than b) is zero pixels and succeeds without reading.
            if (a > b) return true;
            LastTimedOut = false;
            if (scale <= 0) return false;
            AxisRuns runs = rows ? _rows : _cols;
            _timedOut = false;
            // Column answers need the strip loaded first; loading may itself run out of budget.
            if (!rows && !EnsureCols())
            {
                LastTimedOut = _timedOut;
                return false;
            }
            // Fully held spans cost no reads.
            if (runs.TryPx(a, b, scale, out px, out double pts)) return true;
            AxisRuns.SpanReader read = rows ? (_rowRead == null ? null : _timedRows) : (_colRead == null ? null : _timedCols);
            if (read == null) return false;
            // The count budget is left unbounded; only the ms budget, applied in Timed, limits the
            // reads.
            int budget = int.MaxValue;
            bool ok = runs.Px(a, b, scale, read, ref budget, out px, out pts);
            // Marks are made even when the read stopped part way, for the runs that did read.
            if (rows) SyncRowMarks();
            if (!ok)
            {
                LastTimedOut = _timedOut;
                // A budget cut in a settle queues the rows for the idle build; a cut inside an
                // idle slice does not, since IdleSlice keeps the span at the head of its queue
                // itself.
                if (_timedOut)
                {
                    if (rows && !_idleWindow) Want(a, b);
                }
                else _failed = true;
            }
            return ok;
        }

        internal void BeginQuery()
        {
            // Called before each line query, so NoteUnplaced sees only this query's outcome.
            LastTimedOut = false;
        }

        internal void NoteUnplaced()
        {
            // A line left unplaced by a settle's budget marks the table cut; a cut during an idle
            // slice does not.
            if (LastTimedOut && !_idleWindow) Cut = true;
        }

        // Rows a cut settle could not read, for the next idle slice.
        private void Want(int a, int b)
        {
            // At 64 queued spans, the oldest is dropped.
            if (_wantRows.Count >= 64) _wantRows.RemoveAt(0);
            // Each span is capped at 200001 rows: wanting (10, 500000) queues (10, 200010).
            _wantRows.Add((a, Math.Min(b, a + 200000)));
        }

        /// <summary>
        /// Wraps one reader call with the budget, the read count and the tally.
        /// </summary>
        private bool Timed(bool rows, AxisRuns.SpanReader inner, int a, int b, out double? u, out double s, out int h)
        {
            u = null;
            s = 0;
            h = -1;
            if (inner == null) return false;
            // No budget left refuses the read before touching Excel and records the refusal as a
            // timeout.
            if (_budgetMs <= 0) { _timedOut = true; return false; }
            Reads++;
            long t0 = Stopwatch.GetTimestamp();
            bool ok;
            try { ok = inner(a, b, out u, out s, out h); }
            finally { Spend(t0, rows ? "rows" : "cols", rows ? (Func<string>)RowReadNote : () => $"{a}-{b}"); }
            // A uniform run's ends are where a row size may change: candidates for a mark.
            if (ok && rows && !_probe && _ws != null && (a == b || u.HasValue))
            {
                if (a > 1) _rowCand.Add(a);
                if (b < LastRow) _rowCand.Add(b + 1);
            }
            return ok;
        }

        private void BeginSettle(GridFrame f, string version)
        {
            // Counters, tally and flags start empty for each settle, and the budget is a fresh
            // SettleReadMs.
            Reads = Repaired = 0;
            ReadMs = 0;
            ResetTally();
            _failed = false;
            Cut = false;
            LastTimedOut = false;
            OpenWindow(SettleReadMs);
            // Records which sheet settled last, for Owed.
            if (!_probe) _lastSettleKey = Key;
            try
            {
                // Structure runs first, so later checks compare lines where they now are, not
                // where they were before an insert or delete.
                CheckStructure();
                NoteUsed(version);
                FreeWitness(f);
                if (!_probe) ColumnKey();
                // Row repair and spot check come after the used range and witness steps and share
                // the same budget.
                RepairRows();
                SpotCheck();
            }
            catch (Exception ex)
            {
                // An exception ends the remaining steps; what earlier steps changed is kept.
                OverlayHost.LogRated("sizes-repair|" + ex.GetType().Name, n =>
                    $"Overlay sizes: the repair could not finish on '{f.Sheet}' ({ex.GetType().Name}) - what it reached stands; " +
                    $"the rest is checked at the next settle (#{n})");
            }
        }

        private void NoteUsed(string version)
        {
            // A held used range is kept when the version is null or unchanged; with nothing held
            // it is always read.
            if (_used == null || UsedLastRow > 0 && (version == null || _usedVersion == version)) return;
            long t0 = Stopwatch.GetTimestamp();
            bool ok = _used(out int lr, out int lc);
            Tally("used", MsSince(t0), () => $"UsedRange (rows to {lr}, columns to {lc})");
            // A refused read or a non-positive edge clears the used range, so horizons become
            // unbounded and the next call reads again.
            if (!ok || lr <= 0 || lc <= 0)
            {
                UsedLastRow = UsedLastCol = 0;
                _usedVersion = null;
                return;
            }
            UsedLastRow = lr;
            UsedLastCol = lc;
            _usedVersion = version;
        }

        // The structure repair: a boundary mark no longer on its line means rows or columns
        // were inserted, deleted or moved; what lies past the last unmoved mark is read again.
        private void CheckStructure()
        {
            // Probes and tables with no sheet have no marks to check.
            if (_ws == null || _probe) return;
            string key = Key;
            // keepRows is the last row mark checked unmoved before the first moved one, or 0 when
            // none.
            int movedRow = FirstMoved(_rowMarks, true, ref _rowRr, out int keepRows);
            if (movedRow > 0)
            {
                // With keepRows 300, rows 301 to the sheet's last row are dropped and read again
                // on demand.
                _rows.Invalidate(keepRows + 1, LastRow);
                // Marks past the kept line are dropped; they would report the same move again.
                foreach (int line in _rowMarks.Keys.Where(k => k > keepRows).ToList())
                    _rowMarks.Remove(line);
                Repaired++;
                OverlayHost.LogRated("sizes-struct-rows|" + key, n =>
                    $"Overlay sizes: rows were inserted, deleted or moved on '{key}' (the row made at {movedRow} is no longer there) - " +
                    $"the size table keeps rows 1-{keepRows} and reads the rest again (#{n})");
            }
            // A moved column mark reloads the whole strip rather than part of it, so every mark is
            // cleared.
            int movedCol = FirstMoved(_colMarks, false, ref _colRr, out int keepCols);
            if (movedCol > 0)
            {
                _colsLoaded = false;
                _colMarks.Clear();
                _colWitnessKey = double.NaN;
                Repaired++;
                OverlayHost.LogRated("sizes-struct-cols|" + key, n =>
                    $"Overlay sizes: columns were inserted, deleted or moved on '{key}' (the column made at {movedCol} is no longer there; " +
                    $"columns 1-{keepCols} unmoved) - the column strip is read again (#{n})");
            }
        }

        // The line of the first mark found moved (0 when none), and in keep the last line of
        // the marks checked unmoved before it.  Past MarkSweep marks: a binary search when the
        // last mark moved, and a rotating sweep of MarkSweep marks.
        private int FirstMoved(SortedList<int, Excel.Range> marks, bool rows, ref int rr, out int keep)
        {
            // A count of 0 returns 0 with keep 0, and no reads.
            keep = 0;
            int count = marks.Count;
            if (count == 0) return 0;
            // Index to moved flag, so the binary search and the sweep read each mark at most once.
            var seen = new Dictionary<int, bool>();

            // One COM read per mark; a read that throws counts as moved.
            bool Moved(int i)
            {
                if (seen.TryGetValue(i, out bool moved)) return moved;
                int line = marks.Keys[i];
                Excel.Range mark = marks.Values[i];
                long t0 = Stopwatch.GetTimestamp();
                Reads++;
                try { moved = (rows ? mark.Row : mark.Column) != line; }
                catch (Exception) { moved = true; }
                finally { Spend(t0, "marks", () => $"{(rows ? "row" : "column")} mark {line} read"); }
                seen[i] = moved;
                return moved;
            }

            // Up to MarkSweep marks are all read each settle.
            if (count <= MarkSweep)
            {
                for (int i = 0; i < count; i++) Moved(i);
            }
            else
            {
                // The search treats a moved mark as meaning every later mark moved, so it reaches
                // the lowest moved index in about log2(count) reads, about 11 for 2048 marks.
                if (Moved(count - 1))
                {
                    int lo = 0, hi = count - 1;
                    while (lo < hi)
                    {
                        int mid = (lo + hi) / 2;
                        if (Moved(mid)) hi = mid;
                        else lo = mid + 1;
                    }
                }
                // The sweep reads MarkSweep marks from rr on, wrapping: with 100 marks and rr 90,
                // indexes 90-99 and then 0-53.
                for (int i = 0; i < MarkSweep; i++)
                    Moved((int)((uint)rr++ % (uint)count));
            }
            // The lowest moved index among those read.
            int first = -1;
            foreach (var kv in seen)
                if (kv.Value && (first < 0 || kv.Key < first)) first = kv.Key;
            if (first < 0) return 0;
            // keep is the highest unmoved line read below the first moved one; unread marks in
            // between are not counted.
            foreach (var kv in seen)
                if (!kv.Value && kv.Key < first) keep = Math.Max(keep, marks.Keys[kv.Key]);
            return marks.Keys[first];
        }

        // Makes a row mark at each candidate line where the held size changes.
        private void SyncRowMarks()
        {
            // Runs after each Px; without candidates nothing is read.
            if (_rowCand.Count == 0) return;
            Excel.Worksheet ws = _ws;
            string key = Key;
            foreach (int p in _rowCand)
            {
                // Marks need a sheet; with none no candidate is kept.
                if (ws == null) break;
                if (_rowMarks.ContainsKey(p)) continue;
                // A candidate whose row above and row at it hold the same size is not a boundary
                // and gets no mark.
                if (_scale > 0 && _rows.TryPx(p - 1, p - 1, _scale, out _, out double above)
                    && _rows.TryPx(p, p, _scale, out _, out double at) && Math.Abs(above - at) < 1e-9)
                    continue;
                // At MaxMarks, the rest are skipped and logged, and the candidates are still
                // cleared below.
                if (_rowMarks.Count >= MaxMarks)
                {
                    OverlayHost.LogRated("sizes-marks-rows|" + key, n =>
                        $"Overlay sizes: '{key}' has more than {MaxMarks} row size boundaries - rows past the last mark are watched by " +
                        $"the last mark and the sums only (#{n})");
                    break;
                }
                long t0 = Stopwatch.GetTimestamp();
                try
                {
                    // The Range for the whole of row p is what later shows the row moving.
                    _rowMarks[p] = ((Excel.Range)ws.Cells[p, 1]).EntireRow;
                }
                catch (Exception ex)
                {
                    OverlayHost.LogRated("sizes-mark|" + ex.GetType().Name, n =>
                        $"Overlay sizes: a structure mark (row {p}) could not be made on '{key}' ({ex.GetType().Name}) - an insert there " +
                        $"is seen by the next mark after it (#{n})");
                }
                finally { Spend(t0, "marks", () => $"row mark {p} made"); }
            }
            // Candidates are used once, whether marked, skipped or failed.
            _rowCand.Clear();
        }

        // The frame's own sizes witness the table: a shown row whose held size differs is
        // dropped; a shown column that differs makes the strip be read again once per key.
        private void FreeWitness(GridFrame f)
        {
            // Needs a scale to turn points into pixels; with none, nothing is compared.
            double scale = f.Scale;
            if (scale <= 0) return;
            int movedCol = 0;
            foreach (PaneGeom pane in f.Panes)
            {
                // Each shown row whose held pixels differ from the frame's is dropped alone, not
                // the rows around it.
                for (int i = 0; i < pane.RowPts.Length; i++)
                {
                    int row = pane.Row + i;
                    if (_rows.TryPx(row, row, scale, out long px, out _) && px != AxisRuns.PxOf(pane.RowPts[i], scale))
                    {
                        _rows.Invalidate(row, row);
                        Repaired++;
                    }
                }
                // Columns are compared only when loaded from the strip, and the search stops at
                // the first difference.
                if (_colsLoaded && movedCol == 0)
                {
                    for (int j = 0; j < pane.ColPts.Length; j++)
                    {
                        int col = pane.Col + j;
                        if (_cols.TryPx(col, col, scale, out long px, out double pts) && px != AxisRuns.PxOf(pane.ColPts[j], scale))
                        {
                            movedCol = col;
                            // A difference at a key not yet witnessed leads to a reload; at the
                            // same key it is only logged.
                            if (!_colKey.Equals(_colWitnessKey)) break;
                            double seen = pane.ColPts[j];
                            OverlayHost.LogRated("sizes-col-witness|" + Key, n =>
                                $"Overlay sizes: column {col} on '{Key}' is {seen:F2} pt on screen but {pts:F2} pt in the XMLSS strip just " +
                                $"read again - far columns past it may be off by its difference (logged only) (#{n})");
                            break;
                        }
                    }
                }
            }
            // Reloading is allowed once per column key, so a column that always differs does not
            // reload on every settle.
            if (movedCol > 0 && !_colKey.Equals(_colWitnessKey))
            {
                _colWitnessKey = _colKey;
                _colsLoaded = false;
                Repaired++;
            }
        }

        // Row 1's total width: a change means a column was resized, shown or hidden.
        private void ColumnKey()
        {
            // Runs only when the columns are loaded or marked bad, and only for tables with a
            // sheet.
            if (_ws == null || !_colsLoaded && double.IsNaN(_colsBadKey)) return;
            double width;
            long t0 = Stopwatch.GetTimestamp();
            Reads++;
            try
            {
                width = Convert.ToDouble(Strip(_ws).Width, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                // An unreadable Width drops the columns so EnsureCols reads the strip again.
                _colsLoaded = false;
                OverlayHost.LogRated("sizes-colkey", n =>
                    $"Overlay sizes: the column key could not be read ({ex.GetType().Name}) - the column strip is read again (#{n})");
                return;
            }
            finally { Spend(t0, "colkey", () => "row 1's Width over A1:XFD1"); }
            // While the strip is marked bad, a Width change of more than 0.01 clears the mark and
            // lets EnsureCols try again; otherwise nothing else is checked.
            if (!double.IsNaN(_colsBadKey))
            {
                if (Math.Abs(width - _colsBadKey) > 0.01) _colsBadKey = double.NaN;
                return;
            }
            // A total differing by more than 0.01 pt means some width changed, so the strip is
            // read again.
            if (Math.Abs(width - _colKey) > 0.01)
            {
                _colsLoaded = false;
                Repaired++;
            }
        }

        // Checks a few held row blocks against Excel's summed height, rotating through them.
        private void RepairRows()
        {
            // Nothing is held or no sum reader exists, so there is nothing to check.
            if (_rowSum == null || _rows.Count == 0) return;
            List<(int, int)> blocks = _rows.Blocks();
            for (int i = 0; i < Math.Min(BlocksPerSettle, blocks.Count); i++)
            {
                // Up to BlocksPerSettle blocks per settle, picked in turn, so every block is
                // checked over several settles.
                var (a, b) = blocks[(int)((uint)_block++ % (uint)blocks.Count)];
                // Sum supplies Excel's summed height for the block; the count is rows the held
                // table changed.
                int fixedRows = _rows.Repair(a, b, Sum);
                // A negative count ends the repair for this settle.
                if (fixedRows < 0) return;
                Repaired += fixedRows;
                // A block that needed repair ends this settle's checks.
                if (fixedRows > 0) return;
            }
        }

        private double? Sum(int a, int b)
        {
            // Null once the budget is spent.
            if (_rowSum == null || _budgetMs <= 0) return null;
            Reads++;
            long t0 = Stopwatch.GetTimestamp();
            try { return _rowSum(a, b); }
            finally { Spend(t0, "repair", () => $"Height of A{a}:A{b}"); }
        }

        private void SpotCheck()
        {
            // One spot read a settle, made only when rows are held and budget remains.
            if (_rowRead == null || _rows.Count == 0 || _budgetMs <= 0) return;
            Reads++;
            long t0 = Stopwatch.GetTimestamp();
            bool same;
            try { same = _rows.SpotCheck(_rowRead, ref _spot); }
            finally { Spend(t0, "spot", RowReadNote); }
            // A spot read that disagrees with the table counts as one repair.
            if (!same) Repaired++;
        }

        // Loads every column width from row 1's XMLSS, checked against row 1's Width.
        private bool EnsureCols()
        {
            // An injected column reader needs no strip.
            if (_colsLoaded || _colRead != null) return true;
            if (_ws == null) return false;
            // A strip already found bad fails at once without reading, until ColumnKey sees the
            // Width change.
            if (!double.IsNaN(_colsBadKey)) { _failed = true; return false; }
            // Out of budget is a timeout, so a settle queues nothing and the idle build tries
            // again.
            if (_budgetMs <= 0) { _timedOut = true; return false; }
            long t0 = Stopwatch.GetTimestamp();
            string key0 = Key;
            try
            {
                Reads++;
                Excel.Range strip = Strip(_ws);
                // Row 1 across every column as XMLSS, from which the column widths are parsed.
                string xml = strip.get_Value(Excel.XlRangeValueDataType.xlRangeValueXMLSpreadsheet) as string;
                // Row 1's total Width, the key every later check compares with.
                double key = Convert.ToDouble(strip.Width, CultureInfo.InvariantCulture);
                if (xml == null || !ParseColumns(xml, out var runs, out double? deflt, out int firstDefault))
                {
                    OverlayHost.LogRated("sizes-xmlss|" + key0, n =>
                        $"Overlay sizes: the column strip's XMLSS on '{key0}' could not be parsed - far columns are not placed until " +
                        $"a column is resized, shown or hidden (#{n})");
                    _failed = true;
                    _colsBadKey = key;
                    return false;
                }
                // The first default-width column is measured, since the parsed default may not
                // match what Excel shows.
                double? measured = null;
                if (firstDefault > 0)
                {
                    Reads++;
                    measured = Convert.ToDouble(((Excel.Range)_ws.Cells[1, firstDefault]).Width, CultureInfo.InvariantCulture);
                }
                if (measured is double mw && deflt is double dw && Math.Abs(mw - dw) > 0.005)
                    OverlayHost.LogRated("sizes-xmlss-default|" + key0, n =>
                        $"Overlay sizes: ss:DefaultColumnWidth says {dw:F2} pt but column {firstDefault} measures {mw:F2} pt on " +
                        $"'{key0}' - the measured width is used (#{n})");
                // The measured width wins, then the parsed default, then 0 when neither is known.
                double fallback = measured ?? deflt.GetValueOrDefault();
                // Indexed by column number; index 0 stays 0.
                double[] widths = new double[LastCol + 1];
                int next = 1;
                // Runs come in order; gaps take the fallback: runs (3, 4, 48) and (8, 8, NaN) with
                // fallback 64 give 64 for columns 1-2, 48 for 3-4, and 64 for 5-8 and onwards.
                foreach (var (first, last, width) in runs)
                {
                    for (int c = next; c < first; c++) widths[c] = fallback;
                    double w = double.IsNaN(width) ? fallback : width;
                    for (int c = first; c <= last; c++) widths[c] = w;
                    next = last + 1;
                }
                for (int c = next; c <= LastCol; c++) widths[c] = fallback;
                double total = SumOf(widths, 1, LastCol);
                // A total more than 0.05 pt off row 1's Width means some parsed width is wrong.
                if (Math.Abs(total - key) > 0.05)
                {
                    bool fixedUp = RepairColumns(widths, key, out int fixedCols, out int reads);
                    OverlayHost.LogRated("sizes-xmlss-total|" + key0, n =>
                        $"Overlay sizes: the XMLSS column widths add up to {total:F2} pt but row 1's Width is {key:F2} pt on '{key0}' - " +
                        (fixedUp
                            ? $"{fixedCols} column(s) took their measured Width ({reads} read(s))"
                            : $"not resolved within {RepairColReads} Width reads, so far columns are not placed until a column is resized, shown or hidden") +
                        $" (#{n})");
                    // Unresolved widths mark the strip bad at this key so it is not read again
                    // until the Width changes.
                    if (!fixedUp)
                    {
                        _failed = true;
                        _colsBadKey = key;
                        return false;
                    }
                }
                // Held columns are replaced wholly, then equal neighbours are loaded as one run.
                _cols.Clear();
                for (int c = 1; c <= LastCol; )
                {
                    int end = c;
                    while (end < LastCol && widths[end + 1] == widths[c]) end++;
                    _cols.Load(c, end, widths[c]);
                    c = end + 1;
                }
                // Marks are remade at every width change of the new widths.
                MarkColumns(widths);
                _colKey = key;
                _colsLoaded = true;
                _colsNote = string.Format("A1:XFD1 XMLSS, {0} run(s), {1} column mark(s) made", runs.Count, _colMarks.Count);
                return true;
            }
            catch (Exception ex)
            {
                _failed = true;
                OverlayHost.LogRated("sizes-xmlss-read|" + ex.GetType().Name, n =>
                    $"Overlay sizes: the column strip could not be read ({ex.GetType().Name}) - far columns are not placed until it reads (#{n})");
                return false;
            }
            finally { Spend(t0, "xmlss", () => _colsNote); }
        }

        /// <summary>
        /// Inclusive on both ends.
        /// </summary>
        private static double SumOf(double[] w, int a, int b)
        {
            double sum = 0;
            for (int i = a; i <= b; i++) sum += w[i];
            return sum;
        }

        // Halves the columns down to those whose measured Width differs from the parsed one,
        // within RepairColReads reads; true when the widths then add up to the key.
        private bool RepairColumns(double[] w, double key, out int fixedCols, out int reads)
        {
            // Depth-first over a stack, left half first; the full strip compares with the key at
            // no cost.
            fixedCols = reads = 0;
            Excel.Worksheet ws = _ws;
            var spans = new Stack<(int, int)>();
            spans.Push((1, LastCol));
            while (spans.Count > 0)
            {
                var (a, b) = spans.Pop();
                double width;
                if (a == 1 && b == LastCol) width = key;
                else
                {
                    // Once RepairColReads Width reads are used, it gives up and the caller treats
                    // the strip as bad.
                    if (reads >= RepairColReads) return false;
                    reads++;
                    Reads++;
                    width = Convert.ToDouble(ws.get_Range(ws.Cells[1, a], ws.Cells[1, b]).Width, CultureInfo.InvariantCulture);
                }
                // The tolerance grows with the span: for all 16384 columns it is 0.01 + 0.0016384
                // pt.
                if (Math.Abs(width - SumOf(w, a, b)) <= 0.01 + (b - a + 1) * 1e-7) continue;
                // A single differing column takes its measured Width.
                if (a == b)
                {
                    w[a] = width;
                    fixedCols++;
                }
                else
                {
                    // Halves the span, with the left half on top so it is read next.
                    int mid = a + (b - a) / 2;
                    spans.Push((mid + 1, b));
                    spans.Push((a, mid));
                }
            }
            // True only when the repaired widths now add up within 0.05 pt.
            return Math.Abs(SumOf(w, 1, LastCol) - key) <= 0.05;
        }

        // A column mark at each column whose width differs from the one before it.
        private void MarkColumns(double[] w)
        {
            // Existing marks are dropped first, since the widths may have moved.
            _colMarks.Clear();
            Excel.Worksheet ws = _ws;
            for (int c = 2; c <= LastCol; c++)
            {
                // Only where the width changes from the column before; column 1 never gets a mark.
                if (w[c] == w[c - 1]) continue;
                // At MaxMarks the rest go unmarked and are logged.
                if (_colMarks.Count >= MaxMarks)
                {
                    string key = Key;
                    OverlayHost.LogRated("sizes-marks-cols|" + key, n =>
                        $"Overlay sizes: '{key}' has more than {MaxMarks} column width boundaries - columns past the last mark are " +
                        $"watched by the strip Width only (#{n})");
                    return;
                }
                // A Range over column c whole, so its Column shows a later insert or delete.
                _colMarks[c] = ((Excel.Range)ws.Cells[1, c]).EntireColumn;
            }
        }

        // Row 1 across every column.
        private static Excel.Range Strip(Excel.Worksheet ws) =>
            ws.get_Range(ws.Cells[1, 1], ws.Cells[1, LastCol]);

        // The column runs of an XMLSS strip: (first, last, width), width NaN for the default
        // and 0 for a hidden run; firstDefault is the first column at the default width.
        internal static bool ParseColumns(string xml, out List<(int, int, double)> runs, out double? deflt, out int firstDefault)
        {
            // Index sets a tag's first column, otherwise one past the last run; Span counts extra
            // columns, so Index 3 with Span 2 covers 3-5.
            runs = new List<(int, int, double)>();
            deflt = null;
            firstDefault = 0;
            Match m = DefaultWidth.Match(xml);
            if (m.Success)
            {
                // An unparsable default width fails the whole parse.
                if (!double.TryParse(m.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double dw)) return false;
                deflt = dw;
            }
            int next = 1;
            foreach (Match tag in ColumnTag.Matches(xml))
            {
                int index = next;
                int span = 0;
                double width = double.NaN;
                bool hidden = false;
                foreach (Match attr in Attr.Matches(tag.Groups[1].Value))
                {
                    string name = attr.Groups[1].Value;
                    string value = attr.Groups[2].Value;
                    if (name == "Index")
                    {
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out index)) return false;
                    }
                    else if (name == "Span")
                    {
                        if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out span)) return false;
                    }
                    else if (name == "Width")
                    {
                        if (!double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out width)) return false;
                    }
                    else if (name == "Hidden")
                        hidden = value == "1";
                }
                // A tag out of order, with a negative span, or ending at or past column 16384
                // fails the parse.
                if (index < next || span < 0 || index + span > LastCol) return false;
                // A gap before this tag means its first column is at the default width.
                if (firstDefault == 0 && index > next) firstDefault = next;
                // A shown column with no Width is at the default width.
                if (firstDefault == 0 && !hidden && double.IsNaN(width)) firstDefault = index;
                // Hidden runs hold width 0; a run with no Width holds NaN, filled in by the
                // caller.
                runs.Add((index, index + span, hidden ? 0 : width));
                next = index + span + 1;
            }
            // Columns after the last tag are at the default width.
            if (firstDefault == 0 && next <= LastCol) firstDefault = next;
            return true;
        }

        // The bulk row reader: the summed Height of a band, its RowHeight when uniform, and the
        // hidden count - proved zero when the sum snaps to whole pixels, else asked of
        // SpecialCells(visible).
        internal static AxisRuns.SpanReader RowReader(Excel.Worksheet ws, double snap = 0, double scale = 0)
        {
            // The closure keeps the sheet and both snap scales; each call writes the static
            // diagnostics of this read.
            return (int a, int b, out double? uniform, out double sum, out int hidden) =>
            {
                uniform = null;
                sum = 0;
                hidden = -1;
                // Diagnostics are reset before reading, so a throw leaves only the steps reached.
                _rrA = a;
                _rrB = b;
                _rrSpecial = _rrRowHeight = _rrHeight = -1;
                _rrSkipped = false;
                try
                {
                    long t0 = Stopwatch.GetTimestamp();
                    Excel.Range band = ws.get_Range($"A{a}:A{b}", Type.Missing);
                    // The summed Height in points of rows a..b, which is the sum returned.
                    sum = Convert.ToDouble(band.Height, CultureInfo.InvariantCulture);
                    _rrHeight = MsSince(t0);
                    // Bands over 4096 rows return the sum alone, with no uniform height and hidden
                    // unknown.
                    if ((long)b - a + 1 > 4096) return true;
                    t0 = Stopwatch.GetTimestamp();
                    // RowHeight gives a double only when every row in the band shares one height;
                    // otherwise uniform stays null.
                    object rowHeight = ((Excel.Range)ws.Rows[$"{a}:{b}", Type.Missing]).RowHeight;
                    _rrRowHeight = MsSince(t0);
                    if (rowHeight is double u)
                    {
                        uniform = u;
                        long n = b - a + 1;
                        // A sum that equals count times height needs no hidden check and leaves
                        // hidden unknown.
                        if (b > a && Math.Abs(sum - n * u) > 0.01)
                        {
                            // Excel's sum may differ from n times the height by pixel snapping; if
                            // the snapped heights add up at either scale, no row is hidden and
                            // SpecialCells is skipped.
                            if (SnapsTo(sum, n, u, snap) || SnapsTo(sum, n, u, scale))
                            {
                                hidden = 0;
                                _rrSkipped = true;
                            }
                            else
                            {
                                t0 = Stopwatch.GetTimestamp();
                                try
                                {
                                    try
                                    {
                                        Answer<Excel.Range> shown = SheetRead.Special(band, Excel.XlCellType.xlCellTypeVisible, null, ws);
                                        // Hidden rows are the band's count less its visible cells;
                                        // with no visible answer, a near-zero sum means every row
                                        // is hidden, else the count stays unknown.
                                        hidden = shown.Is(out Excel.Range visible) && visible != null
                                            ? b - a + 1 - Convert.ToInt32(visible.Count)
                                            : sum <= 0.01 ? b - a + 1 : -1;
                                        if (shown.State == ReadState.Unread)
                                        {
                                            string costs = hidden < 0 ? "not known, so the span is halved" : "taken from the summed height (every row hidden)";
                                            OverlayHost.LogRated("sizes-visible-unread",
                                                n2 => $"Overlay sizes: the shown rows of {a}:{b} are unread " +
                                                      $"({shown.Why}) - their hidden count is {costs} (#{n2})");
                                        }
                                    }
                                    catch (COMException)
                                    {
                                        // A COM error from the visible-cells read falls back to
                                        // the same near-zero-sum rule.
                                        hidden = sum <= 0.01 ? b - a + 1 : -1;
                                    }
                                }
                                finally { _rrSpecial = MsSince(t0); }
                            }
                        }
                    }
                    return true;
                }
                catch (Exception e)
                {
                    // A failed read returns false with sum 0; only the first failure a session is
                    // logged.
                    if (!_readFailLogged)
                    {
                        _readFailLogged = true;
                        Log.Info($"Overlay sizes: a bulk row height read ({a}:{b}) failed ({e.GetType().Name}) - those rows are not placed off screen until a read succeeds (logged once a session)");
                    }
                    return false;
                }
            };
        }

        // Whether n rows of height h add up to sum once each is snapped to whole pixels at sc.
        private static bool SnapsTo(double sum, long n, double h, double sc) =>
            sc > 0 && Math.Abs(sum - n * (AxisRuns.PxOf(h, sc) / sc)) <= 0.01 + n * 1e-7;

        /// <summary>
        /// Describes the latest bulk read from the static diagnostics, whichever table made it.
        /// </summary>
        private static string RowReadNote()
        {
            var ci = CultureInfo.InvariantCulture;
            string Part(string name, double ms) => ms < 0 ? "" : string.Format(ci, ", {0} {1:0.0}", name, ms);
            return string.Format("A{0}:A{1} ({2} rows){3}{4}{5}{6}", _rrA, _rrB, _rrB - _rrA + 1,
                Part("Height", _rrHeight), Part("RowHeight", _rrRowHeight), Part("SpecialCells(visible)", _rrSpecial),
                _rrSkipped ? ", SpecialCells not needed (the snapped sum proves every row shown)" : "");
        }

        /// <summary>
        /// Excel's summed Height of rows a..b in points; a throw is logged at a rate and gives
        /// null.
        /// </summary>
        private static double? RowSum(Excel.Worksheet ws, int a, int b)
        {
            try
            {
                return Convert.ToDouble(ws.get_Range(string.Format("A{0}:A{1}", a, b), Type.Missing).Height, CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                OverlayHost.LogRated("sizes-rowsum|" + ex.GetType().Name, n =>
                    $"Overlay sizes: a summed row height read ({a}:{b}) was refused ({ex.GetType().Name}) - the repair checks those rows " +
                    $"at a later settle (#{n})");
                return null;
            }
        }

        /// <summary>
        /// The used range's last row and column; for a used range of B3:D10, 10 and 4.
        /// </summary>
        private static OffGridReader.UsedReader ComUsed(Excel.Worksheet ws)
        {
            return (out int lastRow, out int lastCol) =>
            {
                lastRow = lastCol = 0;
                try
                {
                    Excel.Range used = ws.UsedRange;
                    // First row plus row count less one, since the used range need not start at
                    // row 1.
                    lastRow = used.Row + used.Rows.Count - 1;
                    lastCol = used.Column + used.Columns.Count - 1;
                    return true;
                }
                catch (Exception e)
                {
                    if (!_usedFailLogged)
                    {
                        _usedFailLogged = true;
                        Log.Info($"Overlay sizes: the used range could not be read ({e.GetType().Name}) - the table is built only where lines ask (logged once a session)");
                    }
                    // A failed read leaves both at 0 and returns false.
                    return false;
                }
            };
        }

        /// <summary>
        /// True when any non-probe table is cut or still has reads pending.
        /// </summary>
        internal static bool IdleWanted => Tables.Values.Any(t => !t._probe && (t.Cut || t.Pending));

        internal static void IdleBuild()
        {
            // Skips when already inside an idle build or nothing needs building.
            if (_inIdle || !IdleWanted) return;
            _inIdle = true;
            try
            {
                // Reads only while the host is quiet, leaving the work for a later call otherwise.
                if (!Quiet()) return;
                // The most recently touched unread table first.
                var table = Tables.Values
                    .Where(t => !t._probe && t.Pending)
                    .OrderByDescending(t => t._touched).FirstOrDefault();
                // One slice for one table per call; while it is still pending, no settle is asked
                // for.
                if (table != null) { table.IdleSlice(); if (table.Pending) return; }
                // Then the cut ones ask for a settle again.
                foreach (var t2 in Tables.Values.Where(t => !t._probe && t.Cut && !t.Pending).ToList())
                    t2.Owed();
            }
            catch (Exception e)
            {
                OverlayHost.LogRated("sizes-idle|" + e.GetType().Name, n =>
                    $"Overlay sizes: an idle build slice failed ({e.GetType().Name}: {e.Message}) (#{n})");
            }
            finally { _inIdle = false; }
        }

        // Asks for a settle again once the table is complete, at most once a ResettleGapMs and
        // MaxAgains times in an AgainWindowMs window.
        private void Owed()
        {
            // Clears Cut on every path that ends the asking; a throttled request keeps it, so a
            // later idle call asks again.
            string key = Key;
            if (_failed)
            {
                // A read was refused: settling again would ask the same host and get the same refusal.
                Cut = false;
                OverlayHost.LogRated("sizes-unfinished|" + key, n =>
                    $"Overlay sizes: the size table for '{key}' could not be finished (a read was refused) - the lines " +
                    $"a settle could not place stay unplaced until the next settle (#{n})");
                return;
            }
            // A table that is not the last settled sheet drops its cut without asking.
            if (key != _lastSettleKey) { Cut = false; return; }
            long now = Stopwatch.GetTimestamp();
            // Within ResettleGapMs of the last request, it waits and keeps Cut.
            if (_lastResettle != 0 && MsSince(_lastResettle) < ResettleGapMs) return;
            // Opens a new window at the first request or once more than AgainWindowMs has passed.
            if (_againWindow == 0 || MsSince(_againWindow) > AgainWindowMs) { _againWindow = now; _agains = 0; }
            if (_agains >= MaxAgains)
            {
                // The work owed never clears: only the extra passes stop; the next settle still
                // places what it can.
                Cut = false;
                OverlayHost.LogRated("sizes-resettle-cap|" + key, n =>
                    $"Overlay sizes: '{key}' asked for a settle again {MaxAgains} times in {AgainWindowMs / 1000} s and " +
                    $"was cut short each time - not settling again (the table is not converging); the next settle places " +
                    $"what it can (#{n})");
                return;
            }
            // Records the request before making it, so a throwing request still counts.
            Cut = false; _lastResettle = now; _agains++;
            Log.Info($"Overlay sizes: the size table for '{key}' is complete ({_rows.Count} row run(s), columns " +
                $"{(ColsLoaded ? "read" : "not read")}) - settling again for the " +
                $"lines the last settle could not place ({_agains} in {AgainWindowMs / 1000} s)");
            try { HostResettle(); }
            catch (Exception e)
            {
                OverlayHost.LogRated("sizes-resettle", n =>
                    $"Overlay sizes: the settle-again request failed ({e.GetType().Name}) (#{n})");
            }
        }

        // Idle slices that took more than three budgets, counted over the session: the first 20
        // get a log line, the rest a rated one.
        private static int _slowSlices;
        private void IdleSlice()
        {
            // An idle slice gets SliceMs of budget, and its cuts are not queued again as wanted
            // rows.
            OpenWindow(SliceMs);
            _idleWindow = true;
            ResetTally();
            long t0 = Stopwatch.GetTimestamp();
            try
            {
                // Structure is checked first, so reads land on lines where they now are.
                CheckStructure();
                // Rows are not built until the columns load; a failure here ends the slice.
                if (!EnsureCols()) return;
                while (_wantRows.Count > 0)
                {
                    // The head of the queue stays until it reads fully; a failed read ends the
                    // slice and is tried again next time.
                    var (a, b) = _wantRows[0];
                    if (!Px(true, a, b, _scale, out _)) return;
                    _wantRows.RemoveAt(0);
                }
                // After the queue empties, rows 1..RowGoal are built; only spans not yet held are
                // read, as far as the budget allows.
                if (RowGoal > 0) Px(true, 1, RowGoal, _scale, out _);
            }
            finally
            {
                // Cleared whatever happens, so a later settle's cuts queue rows again.
                _idleWindow = false;
                double ms = MsSince(t0);
                // A single read can overrun the budget; slices over three times SliceMs are logged
                // with their read mix.
                if (ms > SliceMs * 3)
                {
                    string why = ReadTally();
                    if (++_slowSlices <= 20)
                        Log.Info($"Overlay sizes: an idle slice on '{Key}' took {ms:F1} ms (budget {SliceMs} ms of size reads; " +
                            $"one read can overrun it) - reads: {why} (#{_slowSlices})");
                    else OverlayHost.LogRated("sizes-slow-slice", n => $"Overlay sizes: an idle slice on '{Key}' took {ms:F1} ms " +
                        $"(budget {SliceMs} ms of size reads; one read can overrun it) - reads: {why} (#{n} past the 20th)");
                }
            }
        }

        // Whether the host is quiet enough for idle reads: no edit open, no settle or write of
        // this add-in under way, no recent user input, and Excel ready with calculation done.
        private static bool Quiet()
        {
            // Starts false, so an exception before HostQuiet sets it leaves the host not quiet.
            bool quiet = false;
            HostQuiet(ref quiet);
            return quiet;
        }

        private static void HostQuiet(ref bool quiet)
        {
            // Each check that fails returns with quiet still false.
            quiet = false;
            if (TypingWatch.EditorOpen() || TraceFollow.IsSettling || ShadowRecorder.IsSelfWriting) return;
            if (OverlayHost.MirrorMoving || OverlayHost.MirrorLastChange != 0) return;
            // Waits InputQuietMs after the last input, and while input is waiting.
            if (UserInput.IdleForMs() < InputQuietMs || UserInput.Waiting()) return;
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                // Quiet only when Excel is ready and calculation is done; a throwing COM call
                // counts as not quiet.
                quiet = app.Ready && app.CalculationState == Excel.XlCalculationState.xlDone;
            }
            catch
            {
                quiet = false;
            }
        }

        private static void HostResettle()
        {
            // The request goes to TraceFollow; Owed has already counted it.
            TraceFollow.Resettle();
        }
    }
}
