/*
 * Turns live Excel workbooks into JSON snapshots for a native engine and keeps per-book state so
 * that later syncs send only the sheets that changed. Event handlers record work through
 * MarkDirty, MarkChanged, MarkCalcDirty, WantFormats and WantHidden, and each of these moves the
 * book's epoch forward through Touch. Sync, SyncSheets, SyncSlice and Resync all end in SyncCore.
 * SyncCore runs SyncAccepted under ReadAgainOnce, so one change made during the read causes
 * exactly one retry. SyncAccepted decides between a full and a delta sync, reads sheets through
 * ReadSheet or ReadValuesOnly, hashes their grids, writes a payload only for sheets that must be
 * sent, adds a workbook tail and hands the buffer to NativeCore. Accept then commits the new cache
 * and clears the dirty sets. Mixed number formats are read by budgeted range probing, with an XML
 * Spreadsheet read used when probing would cost more.
 */
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Lanvino
{
    /// <summary>
    /// One instance, created on first use of Instance, holds every book's state in _books. _cur
    /// points at the book being synced or last synced, and the hint properties below read through
    /// it. The class has no locks: _syncing only refuses re-entry, and the static counters are
    /// plain fields.
    /// </summary>
    internal sealed class SnapshotBuilder
    {
        /// <summary>
        /// The registration in HeldByBook reaches the builder through this field, so its callbacks
        /// do nothing until Instance has created the builder.
        /// </summary>
        private static SnapshotBuilder _instance;
        /// <summary>
        /// After content clipping, a read rectangle larger than 5,000,000 cells is not read:
        /// ReadSheet reports the sheet as skipped and gives its declared size as the reason.
        /// </summary>
        internal const long MaxCellsPerSheet = 5000000L;
        /// <summary>
        /// Used ranges above 250,000 cells are first clipped to where content ends, measured with
        /// CountA. SpillDiscoveryRectangle uses the same limit, so both clip decisions agree on
        /// which sheets are large.
        /// </summary>
        internal const long ClipThreshold = 250000L;
        /// <summary>
        /// From 100,000 cells upward, a rectangle whose HasFormula answer is mixed has its formulas
        /// read block by block through FormulaBlocks instead of as one whole grid.
        /// </summary>
        internal const long PerAreaFormulaThreshold = 100000L;
        /// <summary>
        /// Set to "1" to let calc-only changes re-read just Value2 against a stored ValuesBasis.
        /// ReadSheet also keeps a basis only when this is on.
        /// </summary>
        internal static readonly bool ValuesOnlyReads = Environment.GetEnvironmentVariable("LANVINO_VALUES_ONLY") == "1";
        /// <summary>
        /// MarkChanged falls back to a whole-sheet MarkDirty once a sheet's accumulated format
        /// targets exceed 16 areas. AreasOf stops at the same count.
        /// </summary>
        internal const int MaxFormatTargetAreas = 16;
        /// <summary>
        /// This is the cell-count limit that goes with MaxFormatTargetAreas. It is summed over all
        /// targets collected for a sheet since the last accepted sync, not just the areas of the
        /// newest event.
        /// </summary>
        internal const long MaxFormatTargetCells = 4096L;
        /// <summary>
        /// Counts every ProbeFormat call across all books. The counter only grows.
        /// </summary>
        internal static int FormatProbes;
        /// <summary>
        /// Counts the times ReadSheet read merges and arrays instead of reusing a StructureHint.
        /// </summary>
        internal static int StructureReads;
        /// <summary>
        /// Counts sheets whose mixed formats were sent as unread because nobody had asked for
        /// formats yet. SyncAccepted logs how much it grew during one sync.
        /// </summary>
        internal static int FormatsDeferred;
        /// <summary>
        /// The book of the last accepted sync. SkippedSheets and SkippedNames read from it, and
        /// Release clears it when that book goes.
        /// </summary>
        private BookState _last;
        /// <summary>
        /// True only while SyncCore runs. A nested SyncCore throws, and ReturnPlan returns null
        /// instead of reading half-updated state.
        /// </summary>
        private bool _syncing;
        /// <summary>
        /// A shared empty list, returned by SkippedSheets and SkippedNames when no book has been
        /// accepted yet. Callers receive this same instance.
        /// </summary>
        private static readonly List<string> NoSheets = new List<string>();
        /// <summary>
        /// A replaceable delegate that maps a workbook to the key used in _books. The default
        /// returns the workbook name, or null when the COM call fails, and ignores the second
        /// argument. Callers that get null back leave the book untracked.
        /// </summary>
        internal static Func<Workbook, bool, string> BookId = (wb, mint) =>
        {
            try
            {
                return wb.Name;
            }
            catch
            {
                return null;
            }
        };
        /// <summary>
        /// Maps a workbook name to a book id. The default is the identity. StateOf(string) falls
        /// back to a search by accepted name when this lookup misses.
        /// </summary>
        internal static Func<string, string> IdByName = name => name;
        /// <summary>
        /// Registering under "Snapshot" lets Books drop every book's state, or one book's state,
        /// through ForgetBooks and Release. The static initializer runs the registration; the field
        /// itself only holds its result.
        /// </summary>
        private static readonly bool HeldByBook = Books.HoldById("Snapshot", () => _instance?.ForgetBooks(), id => _instance?.Release(id));
        /// <summary>
        /// A global change counter, bumped by Touch, by Release, by Accept and by failed or retried
        /// syncs. It moves whenever any book's cached state may have changed.
        /// </summary>
        internal static long StateStamp;
        /// <summary>
        /// The probe budget for VerifyFormats when the caller passes visible rectangles. Without
        /// rectangles, FormatScanBudgetProbes applies instead.
        /// </summary>
        internal const int VerifyProbesVisible = 120;
        /// <summary>
        /// Counts VerifyFormats runs that got as far as checking against the sheet.
        /// </summary>
        internal static int FormatVerifies;
        /// <summary>
        /// Sums the probes those verifications used, added in VerifyFormats's finally block.
        /// </summary>
        internal static int FormatVerifyProbes;
        /// <summary>
        /// Limits the "visible panes hold more than" log line to its first 20 occurrences.
        /// </summary>
        private static int _verifyCapLogged;
        /// <summary>
        /// Hidden rows and columns are read only for sheets reached before 150 ms have passed on a
        /// clock started once per sync. Later sheets keep their last accepted hidden runs.
        /// </summary>
        internal const long HiddenBudgetMs = 150L;
        /// <summary>
        /// ReadHidden gives up, returning null, once the visible cells split into more than 4,096
        /// areas.
        /// </summary>
        internal const int MaxHiddenAreas = 4096;
        /// <summary>
        /// A rate-limited log for sheets whose visible-cell query failed for a reason other than
        /// protection.
        /// </summary>
        private static readonly RatedLog HiddenUnread = new RatedLog("Hidden state unread");
        /// <summary>
        /// Counts ReadHidden calls.
        /// </summary>
        internal static int HiddenReads;
        /// <summary>
        /// Runs inside every RequireUnchanged check, just before the epoch comparison, with the
        /// book id. Any Touch it causes therefore trips the check.
        /// </summary>
        internal static Action<string> MidSyncHook;
        /// <summary>
        /// Given the workbook, the book id and the gone sheet names, this returns the other books
        /// whose readers were marked. SyncAccepted collects them, and SyncCore's finally block
        /// announces them.
        /// </summary>
        internal static Func<Workbook, string, IReadOnlyList<string>, IReadOnlyList<string>> SheetNamesGone;
        /// <summary>
        /// Called once for each other book collected in staleElsewhere, after the sync ends. A
        /// failing call is logged and does not stop the others.
        /// </summary>
        internal static Action<string> OtherBookStale;
        /// <summary>
        /// Keeps the events-off message to one line until events come back on, which resets this
        /// flag.
        /// </summary>
        private bool _eventsOffNoted;
        /// <summary>
        /// The single output buffer kept between syncs. RentBuffer takes it, and ReturnBuffer keeps
        /// it only when its capacity is at most KeepBufferBytes.
        /// </summary>
        private MemoryStream _pooled;
        /// <summary>
        /// 16 MiB. Buffers that grew past this size are disposed instead of pooled, so one huge
        /// sync does not hold its memory for good.
        /// </summary>
        private const int KeepBufferBytes = 16777216;
        /// <summary>
        /// Set to "1" to log per-sheet and per-sync phase timings.
        /// </summary>
        internal static readonly bool PhaseLog = Environment.GetEnvironmentVariable("LANVINO_PHASES") == "1";
        /// <summary>
        /// Counts Residue calls. The phase log reports how much it grew during a sync.
        /// </summary>
        internal static int ResidueCalls;
        /// <summary>
        /// Counts sheets that were handled by ReadValuesOnly without falling back to a full read.
        /// </summary>
        internal static int ValuesOnlyTaken;
        /// <summary>
        /// The sequence number in dump file names. It is incremented with Interlocked, so each dump
        /// pair gets a distinct number.
        /// </summary>
        private static int _dumpSeq;
        /// <summary>
        /// The last unread-names line that was logged, keyed by book, epoch and text. The same
        /// message is logged once per book epoch.
        /// </summary>
        private static string _unreadNamesLogged;
        /// <summary>
        /// The last "no anchor" reason that was logged. It is cleared once an anchor is found, so a
        /// repeat of the same reason after a success is logged again.
        /// </summary>
        private static string _lastNoAnchor;
        /// <summary>
        /// The starting value of every hash chain here: RectDigest, FormulaDigest, HashGrids,
        /// CellKeys and ConstDigest.
        /// </summary>
        internal const ulong HashSeed = 14695981039346656037UL;
        /// <summary>
        /// Read once from the environment. A missing, non-numeric or negative value gives 2000. A
        /// value of 0 turns mixed-format scanning off, so ScanFormats returns FormatsUnread at
        /// once.
        /// </summary>
        internal static readonly int FormatScanBudgetProbes =
            int.TryParse(Environment.GetEnvironmentVariable("LANVINO_FORMAT_SCAN_PROBES"), NumberStyles.Integer, CultureInfo.InvariantCulture, out int probes) && probes >= 0 ? probes : 2000;
        /// <summary>
        /// Mixed-format scans and XML reads are refused above one million cells.
        /// </summary>
        internal const long MaxFormatScanCells = 1000000L;
        /// <summary>
        /// One XML Spreadsheet read is valued at 270 probes. XML is preferred when more than that
        /// many runs would need probing, and ScanFormats switches to XML when its projected cost
        /// passes this ratio.
        /// </summary>
        internal const int XmlCostInProbes = 270;
        /// <summary>
        /// ScanFormats makes this many probes before it starts projecting the remaining cost, so
        /// the first few answers do not decide too early.
        /// </summary>
        private const int ProbesBeforeJudging = 64;
        /// <summary>
        /// The XML Spreadsheet namespace. ParseFormatXml ignores elements and attributes outside
        /// it.
        /// </summary>
        private const string SsNs = "urn:schemas-microsoft-com:office:spreadsheet";
        /// <summary>
        /// Marks a cell in XmlFormatGrid.Cells that no Cell element gave a style. Such cells are
        /// filled from row, column or table style after parsing.
        /// </summary>
        private const ushort XmlUnset = 65535;
        /// <summary>
        /// Marks a cell covered by another cell's MergeAcross or MergeDown. ReadFormatsXml probes
        /// covered cells one by one instead of resolving a style.
        /// </summary>
        private const ushort XmlCovered = 65534;
        /// <summary>
        /// The number of HasArray reads BlockScan may make per sheet before ReadArrays reports
        /// array blocks as unread.
        /// </summary>
        private const int ArrayReadBudget = 256;
        /// <summary>
        /// Shared cap on HasFormula reads for FormulaBlocks and for ClassifyFormulas. The first
        /// throws when it is passed; the second records unsettled cells.
        /// </summary>
        private const int MaxHasFormulaReads = 200000;

        /// <summary>
        /// Keyed by BookId with ordinal comparison, whereas sheet names inside a book compare
        /// case-insensitively.
        /// </summary>
        private readonly Dictionary<string, BookState> _books = new Dictionary<string, BookState>(StringComparer.Ordinal);
        /// <summary>
        /// A placeholder with an empty id until the first sync. Release swaps in a fresh
        /// placeholder when the current book is released.
        /// </summary>
        private BookState _cur = new BookState("");
        /// <summary>
        /// Sheets whose formula-or-text classification left cells unsettled. Accept puts them back
        /// into Dirty, so the next sync reads them again.
        /// </summary>
        private readonly HashSet<string> _classificationRetry = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Creates the builder lazily, without locking.
        /// </summary>
        internal static SnapshotBuilder Instance => _instance ?? (_instance = new SnapshotBuilder());

        /// <summary>
        /// Read through _cur, so the clip hints used inside ReadSheet belong to the book SyncCore
        /// set as current.
        /// </summary>
        private Dictionary<string, ClipHint> _clipHints => _cur.ClipHints;
        private Dictionary<string, FormatHint> _formatHints => _cur.FormatHints;
        private Dictionary<string, (int, int, int, int, string)> _uniformFormats => _cur.UniformFormats;
        private Dictionary<string, StructureHint> _structureHints => _cur.StructureHints;
        private Dictionary<string, CachedSheet> _sheets => _cur.Cached;

        /// <summary>
        /// Lets callers see whether a sync is running.
        /// </summary>
        internal bool Syncing => _syncing;

        /// <summary>
        /// The skip reasons from the last accepted book, in tab order.
        /// </summary>
        public List<string> SkippedSheets => _last?.SkippedSheets ?? NoSheets;

        /// <summary>
        /// The sheet names that go with SkippedSheets, in the same order.
        /// </summary>
        public List<string> SkippedNames => _last?.SkippedNames ?? NoSheets;

        /// <summary>
        /// Looks a book up without creating it. It returns null when BookId fails or the book has
        /// never been synced or asked about.
        /// </summary>
        private BookState StateOf(Workbook wb)
        {
            string id = BookId(wb, false);
            if (id == null || !_books.TryGetValue(id, out BookState state))
            {
                return null;
            }
            return state;
        }

        /// <summary>
        /// First tries the id from IdByName, then any book whose last accepted workbook name
        /// matches case-insensitively. The second step still finds a book when its id differs from
        /// the name an event reports.
        /// </summary>
        private BookState StateOf(string workbookName)
        {
            string id = IdByName(workbookName);
            if (id != null && _books.TryGetValue(id, out BookState state))
            {
                return state;
            }
            foreach (BookState candidate in _books.Values)
            {
                if (string.Equals(candidate.AcceptedAs, workbookName, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }
            }
            return null;
        }

        /// <summary>
        /// Every state change goes through here. The epoch bump makes a sync in flight fail its
        /// RequireUnchanged check, and NativeCore.Invalidate tells the engine the book's cached
        /// answer is out of date.
        /// </summary>
        private static void Touch(BookState s)
        {
            s.Epoch++;
            StateStamp++;
            NativeCore.Invalidate(s.Id);
        }

        /// <summary>
        /// A whole-sheet mark: the next sync re-reads the sheet, and FormatSuspect makes it
        /// re-verify all held formats instead of patching targets. Unknown books are ignored.
        /// </summary>
        private static void MarkDirty(BookState s, string sheetName)
        {
            if (s == null)
            {
                return;
            }
            s.Dirty.Add(sheetName);
            s.FormatSuspect.Add(sheetName);
            s.FormatTargets.Remove(sheetName);
            Touch(s);
        }

        /// <summary>
        /// Resolves by name and does nothing when the book is not tracked.
        /// </summary>
        public void MarkDirty(string workbookName, string sheetName)
        {
            MarkDirty(StateOf(workbookName), sheetName);
        }

        /// <summary>
        /// Resolves by workbook object and does nothing when the book is not tracked.
        /// </summary>
        public void MarkDirty(Workbook wb, string sheetName)
        {
            MarkDirty(StateOf(wb), sheetName);
        }

        /// <summary>
        /// Records an edit limited to the given areas, resolved through the workbook object.
        /// </summary>
        public void MarkChanged(Workbook wb, string sheetName, IReadOnlyList<(int, int, int, int)> areas)
        {
            MarkChanged(StateOf(wb), sheetName, areas);
        }

        /// <summary>
        /// Records an edit limited to the given areas, resolved through the workbook name.
        /// </summary>
        public void MarkChanged(string workbookName, string sheetName, IReadOnlyList<(int, int, int, int)> areas)
        {
            MarkChanged(StateOf(workbookName), sheetName, areas);
        }

        /// <summary>
        /// Records a narrow edit so that format work can be limited to the touched areas. When the
        /// accumulated areas grow too large, it falls back to a whole-sheet MarkDirty. For example,
        /// one edit over (1,1)-(100,50) is 5,000 cells, which is more than 4,096, so the sheet
        /// becomes FormatSuspect.
        /// </summary>
        private static void MarkChanged(BookState s, string sheetName, IReadOnlyList<(int, int, int, int)> areas)
        {
            if (s == null)
            {
                return;
            }
            // A null list means AreasOf gave up. A sheet that is already suspect gains nothing
            // from targets. Both cases go whole-sheet.
            if (areas == null || s.FormatSuspect.Contains(sheetName))
            {
                MarkDirty(s, sheetName);
                return;
            }
            // Targets pile up across events until Accept clears them, so the limits below apply to
            // their sum.
            if (!s.FormatTargets.TryGetValue(sheetName, out List<MergeRect> targets))
            {
                s.FormatTargets[sheetName] = targets = new List<MergeRect>();
            }
            foreach (var area in areas)
            {
                targets.Add(new MergeRect(area.Item1, area.Item2, area.Item3, area.Item4));
            }
            // Inclusive bounds: an area from (2,3) to (4,3) counts 3 rows × 1 column = 3 cells.
            // The sum is a long, so large rectangles cannot overflow it.
            long cells = 0L;
            foreach (MergeRect target in targets)
            {
                cells += (long)(target.R2 - target.R1 + 1) * (target.C2 - target.C1 + 1);
            }
            if (targets.Count > MaxFormatTargetAreas || cells > MaxFormatTargetCells)
            {
                MarkDirty(s, sheetName);
                return;
            }
            // Dirty but not FormatSuspect. ReadSheet re-reads the sheet, and MixedFormats patches
            // formats only inside the targets.
            s.Dirty.Add(sheetName);
            Touch(s);
        }

        /// <summary>
        /// Returns each area as inclusive 1-based (r1, c1, r2, c2). It returns null for a null
        /// range, for a 17th area, or when any COM read throws, and callers treat null as a
        /// whole-sheet change.
        /// </summary>
        internal static List<(int, int, int, int)> AreasOf(Range target)
        {
            if (target == null)
            {
                return null;
            }
            try
            {
                var areas = new List<(int, int, int, int)>();
                foreach (Range area in target.Areas)
                {
                    // Reaching this limit returns null instead of a partial list, because a
                    // partial list would leave cells out of the format targets.
                    if (areas.Count >= MaxFormatTargetAreas)
                    {
                        return null;
                    }
                    int row = area.Row;
                    int col = area.Column;
                    areas.Add((row, col, row + area.Rows.Count - 1, col + area.Columns.Count - 1));
                }
                return areas;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first request for a sheet marks it dirty and suspect, so the next sync reads its
        /// mixed formats instead of deferring them. Later requests call VerifyFormats, which checks
        /// the held formats for changes that raised no event. The book is created here if it is
        /// unknown.
        /// </summary>
        public void WantFormats(Workbook wb, string sheetName, IReadOnlyList<(int, int, int, int)> rects = null)
        {
            string id = BookId(wb, true);
            if (id == null)
            {
                return;
            }
            if (!_books.TryGetValue(id, out BookState state))
            {
                _books[id] = state = new BookState(id);
            }
            // HashSet.Add returns false when the sheet was already wanted.
            if (!state.FormatsWanted.Add(sheetName))
            {
                VerifyFormats(state, wb, sheetName, rects);
                return;
            }
            state.Dirty.Add(sheetName);
            state.FormatSuspect.Add(sheetName);
            state.FormatTargets.Remove(sheetName);
            Touch(state);
        }

        /// <summary>
        /// Compares the formats held from the last read with the live sheet and, when they differ,
        /// marks only the changed rectangles through MarkChanged. With rects set to null, the whole
        /// held block is checked with the large budget. With rects given, only those areas are
        /// checked with VerifyProbesVisible probes.
        /// </summary>
        private void VerifyFormats(BookState s, Workbook wb, string name, IReadOnlyList<(int, int, int, int)> rects)
        {
            // The sheet is already queued for a full re-read, so checking it now would add
            // nothing.
            if (s.AllDirty || s.Dirty.Contains(name) || s.FormatSuspect.Contains(name))
            {
                return;
            }
            // A held object[,] means mixed formats were read cell by cell. Otherwise a
            // UniformFormats entry means one code covers the whole block. With neither, there is
            // nothing to check against.
            bool mixed = s.FormatHints.TryGetValue(name, out FormatHint hint) && hint.Result is object[,];
            bool uniform = !mixed && s.UniformFormats.ContainsKey(name);
            if (!mixed && !uniform)
            {
                return;
            }
            int firstRow, firstCol, rows, cols;
            if (mixed)
            {
                firstRow = hint.FirstRow;
                firstCol = hint.FirstCol;
                rows = hint.Rows;
                cols = hint.Cols;
            }
            else
            {
                var known = s.UniformFormats[name];
                firstRow = known.Item1;
                firstCol = known.Item2;
                rows = known.Item3;
                cols = known.Item4;
            }
            Worksheet ws;
            try
            {
                // A sheet that cannot be found, for example because it was deleted, ends the check
                // silently.
                ws = (Worksheet)wb.Worksheets[name];
            }
            catch
            {
                return;
            }
            var budget = new ProbeBudget(rects == null ? FormatScanBudgetProbes : VerifyProbesVisible);
            int start = budget.Left;
            var changed = new List<(int, int, int, int)>();
            // Without rects, the whole held block is the single area to check.
            IReadOnlyList<(int, int, int, int)> areas = rects ?? new[] { (firstRow, firstCol, firstRow + rows - 1, firstCol + cols - 1) };
            FormatVerifies++;
            // When the held grid breaks into more than 270 uniform runs, one XML read is cheaper
            // than probing each run. The XML path compares every cell and then returns, whether or
            // not anything changed.
            if (rects == null && mixed && UniformRects((object[,])hint.Result, rows, cols).Count > XmlCostInProbes)
            {
                object[,] xml = ReadFormatsXml(ws, firstRow, firstCol, rows, cols, hint.Keys, hint.Spelled);
                if (xml != null)
                {
                    var held = (object[,])hint.Result;
                    for (int r = 1; r <= rows; r++)
                    {
                        for (int c = 1; c <= cols; c++)
                        {
                            // A changed run starts only where both the new and the old format are
                            // non-empty strings that differ. It then stretches right while the
                            // next cells also differ. For example, old formats A,A,B and new
                            // formats C,C,B give one run over columns 1-2.
                            if (xml[r, c] is string now && now.Length != 0 && held[r, c] is string was && was.Length != 0 && now != was)
                            {
                                int end = c;
                                while (end < cols && xml[r, end + 1] is string nextNow && held[r, end + 1] is string nextWas && nextNow != nextWas)
                                {
                                    end++;
                                }
                                changed.Add((firstRow + r - 1, firstCol + c - 1, firstRow + r - 1, firstCol + end - 1));
                                // Skips past the run just recorded. The loop's own c++ then moves
                                // to the first cell after it.
                                c = end;
                            }
                        }
                    }
                    if (changed.Count > 0)
                    {
                        Log.Info($"[formats] '{name}': {changed.Count} run(s) changed format with no event - re-read");
                        MarkChanged(s, name, changed);
                    }
                    // Returns here whether or not anything changed. Falling through would probe
                    // the same grid a second time.
                    return;
                }
            }
            try
            {
                foreach (var (r1, c1, r2, c2) in areas)
                {
                    // Clamps each area to the held block, in 1-based block coordinates. For a
                    // block starting at row 5 with 10 rows, an area over sheet rows 1-7 gives top
                    // = max(1,-3) = 1 and bottom = min(10,3) = 3. Areas entirely outside the block
                    // are skipped.
                    int top = Math.Max(1, r1 - firstRow + 1);
                    int left = Math.Max(1, c1 - firstCol + 1);
                    int bottom = Math.Min(rows, r2 - firstRow + 1);
                    int right = Math.Min(cols, c2 - firstCol + 1);
                    if (top > bottom || left > right)
                    {
                        continue;
                    }
                    if (!mixed)
                    {
                        // A uniform block takes one probe per area. A mixed answer comes back as
                        // null, so it differs from the held code and the area is reported as
                        // changed.
                        if (!string.Equals(ProbeFormat(ws, firstRow, firstCol, top, left, bottom, right, budget), s.UniformFormats[name].Item5, StringComparison.Ordinal))
                        {
                            changed.Add((firstRow + top - 1, firstCol + left - 1, firstRow + bottom - 1, firstCol + right - 1));
                        }
                    }
                    else
                    {
                        var held = (object[,])hint.Result;
                        // Copies the area into a 1-based grid, with row and column 0 unused, so
                        // UniformRects can split it into runs with its own indexing.
                        var part = new object[bottom - top + 2, right - left + 2];
                        for (int r = top; r <= bottom; r++)
                        {
                            for (int c = left; c <= right; c++)
                            {
                                part[r - top + 1, c - left + 1] = held[r, c];
                            }
                        }
                        foreach (var (pr1, pc1, pr2, pc2, format) in UniformRects(part, bottom - top + 1, right - left + 1))
                        {
                            // Empty held formats are cells that last time answered nothing. There
                            // is nothing to compare against, so they are not probed.
                            if (format.Length == 0)
                            {
                                continue;
                            }
                            int fr1 = top + pr1 - 1;
                            int fc1 = left + pc1 - 1;
                            int fr2 = top + pr2 - 1;
                            int fc2 = left + pc2 - 1;
                            if (!string.Equals(ProbeFormat(ws, firstRow, firstCol, fr1, fc1, fr2, fc2, budget), format, StringComparison.Ordinal))
                            {
                                changed.Add((firstRow + fr1 - 1, firstCol + fc1 - 1, firstRow + fr2 - 1, firstCol + fc2 - 1));
                            }
                        }
                    }
                }
            }
            catch (FormatBudgetSpent)
            {
                if (rects == null)
                {
                    Log.Info($"[formats] '{name}': verify ran past {start:N0} probes - marked suspect, the next sync re-verifies it");
                    MarkDirty(s, name);
                    return;
                }
                if (_verifyCapLogged++ < 20)
                {
                    Log.Info($"[formats] '{name}': the visible panes hold more than {start} format runs - the rest is not re-verified this settle");
                }
            }
            catch (Exception ex)
            {
                Log.Info($"[formats] '{name}': formats could not be re-verified ({ex.Message}) - kept as last read");
                return;
            }
            finally
            {
                // ProbeFormat decrements before it tests, so Left can reach -1. Clamping at zero
                // keeps the count of probes spent exact.
                FormatVerifyProbes += start - Math.Max(0, budget.Left);
            }
            if (changed.Count == 0)
            {
                return;
            }
            Log.Info($"[formats] '{name}': {changed.Count} rectangle(s) changed format with no event - re-read");
            MarkChanged(s, name, changed);
        }

        /// <summary>
        /// Turns hidden-row and hidden-column tracking on for the book. HiddenWanted stays set.
        /// HiddenProbe is cleared by Accept, so hidden state is actually read only on the sync that
        /// follows this call.
        /// </summary>
        public void WantHidden(Workbook wb)
        {
            string id = BookId(wb, true);
            if (id == null)
            {
                return;
            }
            if (!_books.TryGetValue(id, out BookState state))
            {
                _books[id] = state = new BookState(id);
            }
            state.HiddenWanted = true;
            state.HiddenProbe = true;
            Touch(state);
        }

        public void MarkCalcDirty(Workbook wb, string sheetName)
        {
            MarkCalcDirty(StateOf(wb), sheetName);
        }

        public void MarkCalcDirty(string workbookName, string sheetName)
        {
            MarkCalcDirty(StateOf(workbookName), sheetName);
        }

        /// <summary>
        /// Recalculation changes values only. This lets SyncAccepted try ReadValuesOnly and skip
        /// format re-verification.
        /// </summary>
        private static void MarkCalcDirty(BookState s, string sheetName)
        {
            if (s == null)
            {
                return;
            }
            s.CalcDirty.Add(sheetName);
            Touch(s);
        }

        /// <summary>
        /// True when the next sync will re-read everything: the book is unknown, is marked
        /// all-dirty, or has never been accepted.
        /// </summary>
        internal bool FullResyncPending(string workbookName)
        {
            BookState state = StateOf(workbookName);
            return state == null || state.AllDirty || state.AcceptedAs == null;
        }

        /// <summary>
        /// Marks every tracked book for a full re-read and bumps each one's epoch.
        /// </summary>
        public void MarkAllDirty()
        {
            foreach (BookState state in _books.Values)
            {
                state.AllDirty = true;
                Touch(state);
            }
        }

        /// <summary>
        /// Marks one book for a full re-read. An unknown book is ignored.
        /// </summary>
        public void MarkAllDirty(Workbook wb)
        {
            BookState state = StateOf(wb);
            if (state == null)
            {
                return;
            }
            state.AllDirty = true;
            Touch(state);
        }

        /// <summary>
        /// Returns (sheet, hash) pairs sorted ordinally, so two calls on the same state give the
        /// same order. An unknown book gives an empty list.
        /// </summary>
        internal IReadOnlyList<(string, string)> SheetHashes(Workbook wb)
        {
            BookState state = StateOf(wb);
            if (state == null)
            {
                return new List<(string, string)>();
            }
            return state.Cached
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => (kv.Key, kv.Value.Hash))
                .ToList();
        }

        /// <summary>
        /// True when the book's last accepted snapshot is whole enough to answer from: it is known,
        /// not all-dirty, and has been accepted at least once.
        /// </summary>
        internal bool Holds(string bookId)
        {
            return _books.TryGetValue(bookId, out BookState state) && !state.AllDirty && state.AcceptedAs != null;
        }

        /// <summary>
        /// Null while any change is still pending, so a caller never gets a version that the
        /// pending marks already make out of date.
        /// </summary>
        internal string VersionOf(string id)
        {
            if (!_books.TryGetValue(id, out BookState state) || state.Pending)
            {
                return null;
            }
            return state.AcceptedVersion;
        }

        /// <summary>
        /// Joins the engine's content version with the epoch. Any Touch after acceptance changes
        /// the token, even before the next sync runs.
        /// </summary>
        internal string TokenOf(string id)
        {
            if (!_books.TryGetValue(id, out BookState state) || state.Pending || state.AcceptedAs == null)
            {
                return null;
            }
            return state.AcceptedVersion + ":" + state.Epoch.ToString();
        }

        /// <summary>
        /// Prefixes each skip reason with the accepted workbook name in brackets. An unknown book
        /// gives an empty array.
        /// </summary>
        internal IReadOnlyList<string> OmissionsOf(string id)
        {
            if (!_books.TryGetValue(id, out BookState s))
            {
                return Array.Empty<string>();
            }
            return s.SkippedSheets.Select(x => "[" + s.AcceptedAs + "] " + x).ToArray();
        }

        /// <summary>
        /// An unknown book counts as pending, so callers sync before they trust it.
        /// </summary>
        internal bool HasPending(string bookId)
        {
            return !_books.TryGetValue(bookId, out BookState state) || state.Pending;
        }

        internal IReadOnlyCollection<string> BookIds => _books.Keys.ToList();

        /// <summary>
        /// A null Loaded set means the whole book is loaded, so every sheet counts as present.
        /// </summary>
        internal bool HasSheet(string bookId, string sheet)
        {
            return _books.TryGetValue(bookId, out BookState state) && (state.Loaded == null || state.Loaded.Contains(sheet));
        }

        /// <summary>
        /// True while the book is loaded sheet by sheet, that is, while Loaded is non-null.
        /// </summary>
        internal bool IsPartial(string bookId)
        {
            return _books.TryGetValue(bookId, out BookState state) && state.Loaded != null;
        }

        /// <summary>
        /// Iterates a copy of the keys because Release removes entries from _books.
        /// </summary>
        internal void ForgetBooks()
        {
            foreach (string id in _books.Keys.ToList())
            {
                Release(id);
            }
            _cur.SheetObjects = null;
        }

        /// <summary>
        /// Removing a book also clears the per-settle memo and resets _last and _cur when they
        /// point at it. An id that is not tracked is ignored without bumping StateStamp.
        /// </summary>
        internal void Release(string bookId)
        {
            if (!_books.Remove(bookId))
            {
                return;
            }
            StateStamp++;
            SettleMemo.Drop("book released");
            if (_last?.Id == bookId)
            {
                _last = null;
            }
            if (_cur.Id == bookId)
            {
                _cur = new BookState("");
            }
            NativeCore.Invalidate(bookId);
        }

        /// <summary>
        /// Loads a book partially. When the book is new, not yet accepted or all-dirty, a Loaded
        /// set is started so that only the named sheets are read. Sheets named by later calls join
        /// the same set until LoadWhole clears it.
        /// </summary>
        internal string SyncSheets(Workbook wb, IEnumerable<string> sheets)
        {
            string id = BookId(wb, true);
            if (!_books.TryGetValue(id, out BookState state))
            {
                _books[id] = state = new BookState(id);
            }
            if (state.Loaded == null && (state.AllDirty || state.AcceptedAs == null))
            {
                state.Loaded = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            }
            if (state.Loaded != null)
            {
                foreach (string sheet in sheets)
                {
                    state.Loaded.Add(sheet);
                }
            }
            return SyncCore(wb);
        }

        /// <summary>
        /// Picks the next sheet that a partial load has not read. The preferred sheet comes first,
        /// then tab order, and stash sheets are skipped. While the book is not held, every sheet
        /// counts as unread. It returns null when every sheet is cached or skipped.
        /// </summary>
        internal string NextUnread(Workbook wb, string preferred)
        {
            _books.TryGetValue(BookId(wb, true), out BookState s);
            bool held = s != null && !s.AllDirty && s.AcceptedAs != null;
            bool Done(string n) => held && (s.Cached.ContainsKey(n) || s.Skipped.ContainsKey(n));
            if (preferred != null && !Done(preferred))
            {
                return preferred;
            }
            foreach (Worksheet ws in wb.Worksheets)
            {
                if (StashSheets.IsStash(ws))
                {
                    continue;
                }
                string name = ws.Name;
                if (!Done(name))
                {
                    return name;
                }
            }
            return null;
        }

        /// <summary>
        /// Reading one more sheet of a book that is already whole and held would normally start an
        /// empty Loaded set. Seeding it with every cached and skipped sheet keeps those sheets part
        /// of the book.
        /// </summary>
        internal string SyncSlice(Workbook wb, string sheet)
        {
            string id = BookId(wb, true);
            if (!_books.TryGetValue(id, out BookState state))
            {
                _books[id] = state = new BookState(id);
            }
            if (state.Loaded == null && !state.AllDirty && state.AcceptedAs != null)
            {
                state.Loaded = new HashSet<string>(state.Cached.Keys.Concat(state.Skipped.Keys), StringComparer.OrdinalIgnoreCase);
            }
            return SyncSheets(wb, new[] { sheet });
        }

        /// <summary>
        /// Syncs without clearing Loaded, so a partial book stays partial.
        /// </summary>
        internal string Resync(Workbook wb)
        {
            return SyncCore(wb);
        }

        /// <summary>
        /// Plans which clean sheets can be re-read from their last rectangle. A sheet whose used
        /// range no longer matches its stored shape is listed as moved. The others yield their read
        /// rectangle. Dirty, calc-dirty and uncached sheets are left out. It returns null during a
        /// sync or when the book is not fully held.
        /// </summary>
        internal (string, List<string>, List<(string Sheet, int R1, int C1, int R2, int C2)>)? ReturnPlan(Workbook wb)
        {
            if (_syncing)
            {
                return null;
            }
            BookState state = StateOf(wb);
            if (state == null || state.AllDirty || state.AcceptedAs == null)
            {
                return null;
            }
            var moved = new List<string>();
            var reads = new List<(string, int, int, int, int)>();
            foreach (Worksheet ws in wb.Worksheets)
            {
                if (StashSheets.IsStash(ws))
                {
                    continue;
                }
                string name = ws.Name;
                if (state.Dirty.Contains(name) || state.CalcDirty.Contains(name) || !state.Cached.TryGetValue(name, out CachedSheet cached) || !cached.Shape.HasValue)
                {
                    continue;
                }
                ReadShape shape = cached.Shape.Value;
                Range used = ws.UsedRange;
                if (used.Row != shape.UrRow || used.Column != shape.UrCol || used.Rows.Count != shape.UrRows || used.Columns.Count != shape.UrCols)
                {
                    moved.Add(name);
                }
                else if (shape.R2 >= shape.R1 && shape.C2 >= shape.C1)
                {
                    reads.Add((name, shape.R1, shape.C1, shape.R2, shape.C2));
                }
            }
            return (state.Id, moved, reads);
        }

        internal void LoadWhole(Workbook wb)
        {
            BookState state = StateOf(wb);
            if (state != null && state.Loaded != null)
            {
                // Clearing Loaded turns a partial book whole again. The epoch bump makes a full
                // sync follow, unless every sheet was loaded already.
                bool whole = wb.Worksheets.Cast<Worksheet>().All(ws => StashSheets.IsStash(ws) || state.Loaded.Contains(ws.Name));
                state.Loaded = null;
                if (!whole) Touch(state);
            }
        }

        /// <summary>
        /// A full Sync always goes through LoadWhole, so a partial book becomes whole first.
        /// </summary>
        public string Sync(Workbook wb)
        {
            LoadWhole(wb);
            return SyncCore(wb);
        }

        /// <summary>
        /// Makes the book current, runs the read with one retry if it changes during the read, and
        /// on any failure marks the book all-dirty, so the next sync starts from scratch.
        /// </summary>
        private string SyncCore(Workbook wb)
        {
            if (_syncing)
            {
                throw new InvalidOperationException("cymelor is already refreshing this workbook; retry the operation.");
            }
            string id = BookId(wb, true);
            // Other books that need telling are collected here during the read and announced in
            // finally, after _syncing is false, so their handlers may sync again.
            var staleElsewhere = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (!_books.TryGetValue(id, out BookState state))
            {
                _books[id] = state = new BookState(id);
            }
            // _cur is set before reading so the hint properties point at this book. It keeps
            // pointing here after the sync ends.
            _cur = state;
            _syncing = true;
            try
            {
                return ReadAgainOnce(() =>
                {
                    // Captures whether the engine already held the book before Invalidate.
                    // SyncAccepted may skip sending only when it did.
                    bool held = NativeCore.IsAccepted(id);
                    NativeCore.Invalidate(id);
                    return SyncAccepted(wb, state, state.Epoch, held, staleElsewhere);
                }, engineChanged =>
                {
                    // If the engine already took the update when the epoch moved, the delta no
                    // longer matches the engine, so the retry must be full.
                    if (engineChanged)
                    {
                        state.AllDirty = true;
                        StateStamp++;
                    }
                    Log.Info("[delta] book=" + id + " changed while it was read " + (engineChanged ? "(after the update; full re-read)" : "(before the update)") + " - reading it again once");
                });
            }
            catch
            {
                state.AllDirty = true;
                StateStamp++;
                NativeCore.Invalidate(id);
                throw;
            }
            finally
            {
                _syncing = false;
                TellStaleElsewhere(staleElsewhere);
            }
        }

        /// <summary>
        /// Reads the hook once, so a change to it during the loop does not mix handlers. Each book
        /// is told separately, and failures are logged per book.
        /// </summary>
        private static void TellStaleElsewhere(HashSet<string> books)
        {
            Action<string> tell = OtherBookStale;
            if (books.Count == 0 || tell == null)
            {
                return;
            }
            foreach (string book in books)
            {
                try
                {
                    tell(book);
                }
                catch (Exception ex)
                {
                    Log.Error($"'{book}' had its readers of a gone sheet marked, but its open answers could not be told they are stale - they show the old answer until its next refresh", ex);
                }
            }
        }

        /// <summary>
        /// Throws EpochMoved when anything touched the book since the read began. SyncAccepted
        /// calls it before and after the engine update, so a changed read is never accepted.
        /// </summary>
        private static void RequireUnchanged(BookState state, long epoch, bool engineChanged = false)
        {
            MidSyncHook?.Invoke(state.Id);
            if (state.Epoch != epoch)
            {
                throw new EpochMoved(engineChanged);
            }
        }

        /// <summary>
        /// Runs the attempt. On the first EpochMoved it calls onMoved and tries once more. The
        /// exception filter lets a second EpochMoved, and any other exception, reach the caller
        /// unchanged.
        /// </summary>
        internal static T ReadAgainOnce<T>(Func<T> attempt, Action<bool> onMoved)
        {
            for (int tries = 0; ; tries++)
            {
                try
                {
                    return attempt();
                }
                catch (EpochMoved ex) when (tries == 0)
                {
                    onMoved(ex.EngineChanged);
                }
            }
        }

        /// <summary>
        /// The anonymous object's member names become the JSON keys, so renaming these parameters
        /// changes the wire format.
        /// </summary>
        internal static string SerializeDisplay(bool date1904, string decimalSeparator, string thousandsSeparator, bool useSystem)
        {
            return JsonSerializer.Serialize(new { date1904, decimalSeparator, thousandsSeparator, useSystem });
        }

        /// <summary>
        /// Builds one snapshot update for the book and sends it to the engine. It decides whether
        /// the sync is full, reads only the sheets that need it, rolls back payloads that turn out
        /// unchanged, and adds the workbook tail. Working copies of the cache are committed only by
        /// Accept, so a failure part-way leaves the accepted state as it was.
        /// </summary>
        private string SyncAccepted(Workbook wb, BookState state, long epoch, bool held, HashSet<string> staleElsewhere)
        {
            SettleMemo.NoteSync();
            string wbName = wb.Name;
            var order = new List<string>();
            var worksheets = new List<Worksheet>();
            // Stash sheets are left out of tab order, of reads and of the sheet-object map.
            foreach (Worksheet ws in wb.Worksheets)
            {
                if (StashSheets.IsStash(ws))
                {
                    continue;
                }
                order.Add(ws.Name);
                worksheets.Add(ws);
            }
            // A rename is inferred when a name both disappeared and appeared since the last
            // accept, because no event reported it.
            bool renamed = SheetRenamed(state.AcceptedOrder, order);
            // Replacement only matters when names still line up. A rename already forces a full
            // read, so the check is skipped.
            List<string> replaced = renamed ? new List<string>() : ReplacedSheets(state.SheetObjects, order, worksheets);
            List<string> gone = NamesGone(state.AcceptedOrder, order);
            // A replaced sheet counts as gone: formulas that named the old sheet no longer point
            // at the same cells.
            gone.AddRange(replaced);
            if (renamed)
            {
                Log.Info($"[delta] book={state.Id} a sheet was renamed with no event - re-reading the whole book");
            }
            else if (replaced.Count > 0)
            {
                Log.Info($"[delta] book={state.Id} a different sheet now carries the name(s) [{string.Join(",", replaced)}] - re-reading the whole book");
            }
            else if (gone.Count > 0)
            {
                Log.Info($"[delta] book={state.Id} sheet(s) deleted with no event [{string.Join(",", gone)}] - Excel rewrote the formulas that named them, so the whole book re-reads");
            }
            if (gone.Count > 0)
            {
                var onGone = SheetNamesGone;
                if (onGone != null)
                {
                    try
                    {
                        staleElsewhere.UnionWith(onGone(wb, state.Id, gone));
                    }
                    catch (Exception ex)
                    {
                        Log.Error("the other books' readers of a gone sheet could not be marked - they may keep the old formula text until they re-read", ex);
                    }
                }
            }
            // After a rename in a partial load, if a loaded sheet's name vanished, every newly
            // appearing name is added to Loaded, since the renamed sheet cannot be told apart from
            // the others. Example: loaded {A}, accepted [A,B], now [X,B] adds X.
            if (renamed && state.Loaded != null && state.AcceptedOrder != null)
            {
                var nowNames = new HashSet<string>(order, StringComparer.OrdinalIgnoreCase);
                var before = new HashSet<string>(state.AcceptedOrder, StringComparer.OrdinalIgnoreCase);
                if (state.AcceptedOrder.Any(n => state.Loaded.Contains(n) && !nowNames.Contains(n)))
                {
                    foreach (string n in order)
                    {
                        if (!before.Contains(n))
                        {
                            state.Loaded.Add(n);
                        }
                    }
                }
            }
            // Full when: the book was never accepted, is all-dirty or was renamed; freshness
            // events are not ready or Excel's events are off, so edits cannot have been tracked;
            // or sheets vanished, since their references were rewritten elsewhere in the book.
            bool full = state.AllDirty
                || state.AcceptedAs == null
                || !string.Equals(state.AcceptedAs, wbName, StringComparison.OrdinalIgnoreCase)
                || !AddIn.FreshnessEventsReady
                || !wb.Application.EnableEvents
                || gone.Count > 0;
            // A replaced sheet's hints describe the old sheet, so reusing them would be wrong.
            foreach (string n in replaced)
            {
                state.FormatHints.Remove(n);
                state.StructureHints.Remove(n);
                state.ClipHints.Remove(n);
            }
            // A full sync starts from empty copies, so every sheet is read and sent. A delta
            // starts from the accepted cache and only overwrites what it reads.
            var sheets = full
                ? new Dictionary<string, CachedSheet>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, CachedSheet>(state.Cached, StringComparer.OrdinalIgnoreCase);
            var skipped = full
                ? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                : new Dictionary<string, string>(state.Skipped, StringComparer.OrdinalIgnoreCase);
            var dropped = full
                ? new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(state.Dropped, StringComparer.OrdinalIgnoreCase);
            HashSet<string> loaded = state.Loaded;
            if (!wb.Application.EnableEvents)
            {
                NoteEventsOff(wbName);
            }
            else
            {
                _eventsOffNoted = false;
            }
            // Tab moves with no event count as a change for the sheets whose relative order
            // changed.
            HashSet<string> reordered = full ? new HashSet<string>(StringComparer.OrdinalIgnoreCase) : Reordered(state.AcceptedOrder, order);
            if (reordered.Count > 0)
            {
                Log.Info($"[delta] book={state.Id} tab order moved with no event — re-reading [{string.Join(",", reordered)}]");
            }
            var present = new HashSet<string>(order, StringComparer.OrdinalIgnoreCase);
            // Cached sheets that no longer exist are removed from the working copy. They are also
            // reported in removed_sheets.
            List<string> removed = sheets.Keys.Where(k => !present.Contains(k)).ToList();
            foreach (string n in removed)
            {
                sheets.Remove(n);
            }
            // Hints for sheets that are no longer present are dropped straight from the book's
            // state, because hints are not part of the working copies.
            foreach (string n in _formatHints.Keys.Where(k => !present.Contains(k)).ToList())
            {
                _formatHints.Remove(n);
            }
            foreach (string n in _uniformFormats.Keys.Where(k => !present.Contains(k)).ToList())
            {
                _uniformFormats.Remove(n);
            }
            foreach (string n in _structureHints.Keys.Where(k => !present.Contains(k)).ToList())
            {
                _structureHints.Remove(n);
            }
            foreach (string n in skipped.Keys.Where(k => !present.Contains(k)).ToList())
            {
                skipped.Remove(n);
                dropped.Remove(n);
            }
            // The payload is one JSON object. Sheet entries are streamed into "sheets", and the
            // tail appended later closes the array and adds the book fields.
            MemoryStream output = RentBuffer();
            WriteAscii(output, "{\"sheets\":[");
            int payloads = 0;
            int reads = 0;
            int deferredBefore = FormatsDeferred;
            Stopwatch phase = PhaseLog ? Stopwatch.StartNew() : null;
            int residuesBefore = ResidueCalls;
            var referenceMetadata = new Dictionary<string, ReferenceMetadata.SheetState>(StringComparer.OrdinalIgnoreCase);
            // Starts from the accepted hidden runs, so sheets that are not re-read this time keep
            // theirs.
            var hiddenRead = new Dictionary<string, HiddenRuns>(state.HiddenAccepted, StringComparer.OrdinalIgnoreCase);
            // The hidden-state clock starts only on a sync that follows WantHidden. Otherwise no
            // hidden state is read.
            Stopwatch hiddenClock = state.HiddenProbe ? Stopwatch.StartNew() : null;
            var readNames = new List<string>();
            foreach (Worksheet ws in worksheets)
            {
                string name = ws.Name;
                // During a partial load, sheets outside Loaded are neither read nor removed.
                if (loaded != null && !loaded.Contains(name))
                {
                    continue;
                }
                bool moved = reordered.Contains(name);
                // A sheet whose array read was withheld is forced dirty while a command repeat is
                // running, so it gets another try.
                bool dirty = moved
                    || state.Dirty.Contains(name)
                    || ExcelRepeat.InCommand && _structureHints.TryGetValue(name, out StructureHint structure) && structure.ArraysWithheld;
                bool calcDirty = state.CalcDirty.Contains(name);
                state.RefMeta.TryGetValue(name, out ReferenceMetadata.SheetState previousMeta);
                Range discoveryUsedRange = null;
                Range spillDiscoveryRectangle = null;
                bool spillDiscoveryLossless = false;
                // A bitwise OR over bools, which evaluates every operand. Metadata is reread
                // whenever the sheet itself will be.
                bool rereadMeta = full | dirty | calcDirty;
                ReferenceMetadata.SheetState meta;
                // A clean sheet may reuse reference metadata memoised in this settle for the same
                // epoch and the same previous state.
                if (rereadMeta || !SettleMemo.TryMeta(state.Id, name, epoch, previousMeta, out meta))
                {
                    // The callback records the used range and the clipped spill-discovery
                    // rectangle, so ReadSheet can reuse both instead of asking COM again.
                    meta = ReferenceMetadata.Read(ws, name, previousMeta, rereadMeta, used =>
                    {
                        discoveryUsedRange = used;
                        return spillDiscoveryRectangle = SpillDiscoveryRectangle(ws, used, out spillDiscoveryLossless);
                    });
                    if (!rereadMeta)
                    {
                        SettleMemo.StoreMeta(state.Id, name, epoch, previousMeta, meta);
                    }
                }
                referenceMetadata[name] = meta;
                // A changed metadata identity means the sheet changed in a way no event reported,
                // so it is re-read.
                if (previousMeta != null && meta.Identity != previousMeta.Identity)
                {
                    dirty = true;
                }
                HiddenRuns hidden = null;
                if (state.HiddenWanted)
                {
                    state.HiddenAccepted.TryGetValue(name, out HiddenRuns accepted);
                    hidden = accepted;
                    if (hiddenClock != null)
                    {
                        // Past 150 ms, ReadHidden is skipped and the accepted runs stand. A null
                        // result from ReadHidden also keeps them.
                        HiddenRuns now = hiddenClock.ElapsedMilliseconds < HiddenBudgetMs ? ReadHidden(ws) : null;
                        if (now != null)
                        {
                            // Different hidden runs change the sheet's hash input, so the sheet
                            // must be re-read and re-sent.
                            if (now.Key != accepted?.Key)
                            {
                                dirty = true;
                            }
                            hidden = now;
                        }
                    }
                    if (hidden == null)
                    {
                        hiddenRead.Remove(name);
                    }
                    else
                    {
                        hiddenRead[name] = hidden;
                    }
                }
                // A clean, cached, unskipped sheet in a delta sync is not read at all.
                if (!(full || dirty || calcDirty || skipped.ContainsKey(name) || !sheets.ContainsKey(name)))
                {
                    continue;
                }
                reads++;
                readNames.Add(name);
                // Remembers the buffer length so a sheet that ends up not sent, including its
                // comma, can be cut away.
                long mark = output.Length;
                // The comma goes in before the sheet is known to be sent. It is safe because
                // SetLength(mark) also removes it when nothing follows.
                if (payloads != 0)
                {
                    output.WriteByte((byte)',');
                }
                bool sent = false;
                CachedSheet cached = null;
                string skipWhy = null;
                // The values-only path applies only to a delta where the sheet is calc-dirty, not
                // otherwise dirty, and has a stored basis. Any problem there returns null, and the
                // full read below takes over.
                if (ValuesOnlyReads && !full && !dirty && calcDirty && sheets.TryGetValue(name, out CachedSheet prior) && prior.Basis != null)
                {
                    (sent, cached) = ReadValuesOnly(ws, prior, prior.Basis, output, hidden);
                }
                if (cached == null)
                {
                    // FormatSuspect, or a full or moved read, makes ReadSheet re-verify formats.
                    // Otherwise only this sheet's targets are patched.
                    state.FormatTargets.TryGetValue(name, out List<MergeRect> targets);
                    (sent, cached, skipWhy) = ReadSheet(ws, full, output, full | moved || state.FormatSuspect.Contains(name), targets, meta, spillDiscoveryRectangle, spillDiscoveryLossless, discoveryUsedRange, state.FormatsWanted.Contains(name), hidden);
                }
                // A skip replaces any cached copy, and the sheet is reported in removed_sheets
                // unless it was already dropped last time.
                if (skipWhy != null)
                {
                    skipped[name] = skipWhy;
                    sheets.Remove(name);
                }
                else if (cached != null)
                {
                    if (sent)
                    {
                        payloads++;
                    }
                    sheets[name] = cached;
                    skipped.Remove(name);
                }
                // An unsent read still updates the cache entry above. Only its bytes are
                // discarded.
                if (!sent)
                {
                    output.SetLength(mark);
                }
            }
            // Sheets that are newly skipped are reported as removed exactly once. Dropped carries
            // last time's skips, so a sheet that stays skipped is not reported again.
            List<string> removedSheets = removed
                .Concat(skipped.Keys.Where(k => !dropped.Contains(k)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            long readMs = phase?.ElapsedMilliseconds ?? 0L;
            var tail = new StringBuilder();
            // The tail closes the sheets array and adds the workbook fields. JsonSerializer
            // escapes every string taken from Excel.
            tail.Append("],\"workbook\":").Append(JsonSerializer.Serialize(wbName));
            tail.Append(",\"book\":").Append(JsonSerializer.Serialize(state.Id));
            string path = null;
            // The full path is optional. A failing COM call just leaves book_path out.
            try
            {
                path = wb.FullName;
            }
            catch
            {
            }
            if (!string.IsNullOrEmpty(path))
            {
                tail.Append(",\"book_path\":").Append(JsonSerializer.Serialize(path));
            }
            // The schema tag the engine receives. Changing it changes what the engine is told to
            // expect.
            tail.Append(",\"schema\":\"lanvino.snapshot/6\"");
            Application app = wb.Application;
            tail.Append(",\"display\":").Append(SerializeDisplay(wb.Date1904, app.DecimalSeparator, app.ThousandsSeparator, app.UseSystemSeparators));
            tail.Append(",\"sheet_order\":").Append(JsonSerializer.Serialize(order));
            tail.Append(",\"removed_sheets\":").Append(JsonSerializer.Serialize(removedSheets));
            tail.Append(",\"names\":");
            long namesStart = phase?.ElapsedMilliseconds ?? 0L;
            // Names are appended straight into the tail. Within one settle they may come from the
            // memo.
            AppendNames(tail, wb, state.Id, epoch, full);
            long namesMs = (phase?.ElapsedMilliseconds ?? 0L) - namesStart;
            tail.Append(",\"reference_metadata\":").Append(ReferenceMetadata.Serialize(referenceMetadata));
            // The key is taken before "full" is added, so a full and a delta sync of the same
            // state compare equal.
            string tailKey = tail.ToString();
            tail.Append(",\"full\":").Append(full ? "true" : "false");
            tail.Append('}');
            // The engine call can be skipped only when the engine still held the book, nothing was
            // read or sent or removed, and the tail, which covers names, order, display settings
            // and metadata, is identical to the accepted one.
            bool unchanged = held
                && !full
                && reads == 0
                && payloads == 0
                && removedSheets.Count == 0
                && state.AcceptedJson != null
                && state.AcceptedVersion != null
                && string.Equals(state.AcceptedTail, tailKey, StringComparison.Ordinal);
            Log.Info($"[delta] book={state.Id} ({wbName}) full={full} order={order.Count} reads={reads} payloads={payloads}"
                + (reads > 0 && reads <= 32 ? " read=[" + string.Join(",", readNames) + "]" : "")
                + (loaded == null ? "" : $" partial={loaded.Count}")
                + (FormatsDeferred > deferredBefore ? $" formats_deferred={FormatsDeferred - deferredBefore}" : "")
                + " removed=[" + string.Join(",", removedSheets) + "] skipped=[" + string.Join(",", skipped.Keys) + "]"
                + (unchanged ? " update=skipped (unchanged)" : ""));
            // Checked before the engine is touched. A moved epoch here throws with engineChanged
            // false, so the retry may stay a delta.
            RequireUnchanged(state, epoch);
            long updateStart = phase?.ElapsedMilliseconds ?? 0L;
            NativeCore.UpdateReply reply;
            if (unchanged)
            {
                ReturnBuffer(output);
                // The skip reply is derived from the accepted reply once and cached in SkipReply
                // for later unchanged syncs.
                reply = NativeCore.Reaccept(state.Id, state.SkipReply ?? (state.SkipReply = SkipReplyOf(state.AcceptedJson)), state.AcceptedVersion, wbName);
                return Accept(wb, state, wbName, order, worksheets, referenceMetadata, hiddenRead, sheets, skipped, tailKey, reply);
            }
            byte[] tailBytes = Encoding.UTF8.GetBytes(tail.ToString());
            output.Write(tailBytes, 0, tailBytes.Length);
            // GetBuffer avoids a copy. The length is passed explicitly because the buffer is
            // larger than its content. checked turns a length above int range into an exception.
            reply = NativeCore.Update(state.Id, output.GetBuffer(), checked((int)output.Length));
            // A refusal that changed nothing in the engine is safe to resend once, after
            // confirming the book still has not moved.
            if (!reply.Ok && reply.RefusedBeforeMutation)
            {
                Log.Info($"[delta] refused before any change ({Truncate(reply.Json)}) — resending the same delta once");
                RequireUnchanged(state, epoch);
                reply = NativeCore.Update(state.Id, output.GetBuffer(), checked((int)output.Length));
            }
            if (phase != null)
            {
                Log.Info($"[phase] sync reads={reads} residues={ResidueCalls - residuesBefore} read_ms={readMs} names_ms={namesMs} update_ms={phase.ElapsedMilliseconds - updateStart} bytes={output.Length}");
            }
            // After the engine may have applied the update, a moved epoch means engine and cache
            // disagree, so the retry must be full. Only a refusal made before any change lets it
            // stay a delta.
            RequireUnchanged(state, epoch, reply.Ok || !reply.RefusedBeforeMutation);
            // The dump is written before the failure check, so a refused update is also captured.
            DumpUpdate(output, reply.Json);
            ReturnBuffer(output);
            // The buffer has already gone back to the pool, so throwing here does not lose it.
            if (!reply.Ok)
            {
                throw new InvalidOperationException("cymelor could not refresh the workbook; the operation stopped. " + reply.Json);
            }
            return Accept(wb, state, wbName, order, worksheets, referenceMetadata, hiddenRead, sheets, skipped, tailKey, reply);
        }

        /// <summary>
        /// Makes an "unchanged" reply from the last accepted one: zero sheet counts, no eviction
        /// list, and update_skipped set. Text that is not an object, or not parseable JSON, is
        /// returned as it came.
        /// </summary>
        private static string SkipReplyOf(string accepted)
        {
            try
            {
                if (!(JsonNode.Parse(accepted) is JsonObject reply))
                {
                    return accepted;
                }
                reply["sheets_updated"] = 0;
                reply["sheets_resolved"] = 0;
                reply.Remove("evicted");
                reply["update_skipped"] = true;
                return reply.ToJsonString();
            }
            catch (JsonException)
            {
                return accepted;
            }
        }

        /// <summary>
        /// Commits a reply. It records the version, order, sheet objects, metadata, hidden runs,
        /// cache and skips, clears the change marks, releases books the engine evicted, and reports
        /// the version to the Explorer session.
        /// </summary>
        private string Accept(Workbook wb, BookState state, string wbName, List<string> order, List<Worksheet> worksheets, Dictionary<string, ReferenceMetadata.SheetState> referenceMetadata, Dictionary<string, HiddenRuns> hiddenRead, Dictionary<string, CachedSheet> sheets, Dictionary<string, string> skipped, string tailKey, NativeCore.UpdateReply result)
        {
            // The skip reply is handed to Reaccept by reference. When that same string object
            // comes back, AcceptedJson keeps the last real reply and SkipReply stays cached.
            bool fresh = !ReferenceEquals(result.Json, state.SkipReply);
            StateStamp++;
            state.AcceptedAs = wbName;
            string unread = result.Unread;
            if (unread != null)
            {
                throw new InvalidOperationException("cymelor could not refresh the workbook: the engine's reply could not be read (" + unread + "). " + result.Json);
            }
            // A reply without a content version cannot be used to answer later questions, so it
            // fails the sync.
            state.AcceptedVersion = result.ContentVersion ?? throw new InvalidOperationException("cymelor could not refresh the workbook: the engine's reply named no content version. " + result.Json);
            if (fresh)
            {
                state.AcceptedJson = result.Json;
                state.SkipReply = null;
            }
            state.AcceptedTail = tailKey;
            state.AcceptedOrder = order;
            var sheetObjects = new Dictionary<string, Worksheet>(StringComparer.OrdinalIgnoreCase);
            // Pairs each name with its sheet object by position, because both lists were built in
            // the same loop. ReplacedSheets compares against this map on the next sync.
            for (int i = 0; i < order.Count && i < worksheets.Count; i++)
            {
                sheetObjects[order[i]] = worksheets[i];
            }
            state.SheetObjects = sheetObjects;
            state.RefMeta = referenceMetadata;
            if (state.HiddenWanted)
            {
                // Hidden runs are committed only for books that asked for them, so other books
                // keep an empty map.
                state.HiddenAccepted = hiddenRead;
            }
            state.HiddenProbe = false;
            state.Cached.Clear();
            foreach (var entry in sheets)
            {
                state.Cached.Add(entry.Key, entry.Value);
            }
            state.Skipped.Clear();
            foreach (var entry in skipped)
            {
                state.Skipped.Add(entry.Key, entry.Value);
            }
            state.Dropped.Clear();
            foreach (string name in skipped.Keys)
            {
                state.Dropped.Add(name);
            }
            state.SkippedSheets.Clear();
            state.SkippedNames.Clear();
            // Skip reasons are listed in tab order, not dictionary order.
            foreach (string name in order)
            {
                if (skipped.TryGetValue(name, out string why))
                {
                    state.SkippedSheets.Add(why);
                    state.SkippedNames.Add(name);
                }
            }
            // Dirty is cleared and then refilled from _classificationRetry, so sheets with
            // unsettled cells are read again next time. The retry set is emptied after it is
            // copied.
            state.Dirty.Clear();
            foreach (string name in _classificationRetry)
            {
                state.Dirty.Add(name);
            }
            _classificationRetry.Clear();
            state.CalcDirty.Clear();
            state.FormatSuspect.Clear();
            state.FormatTargets.Clear();
            state.AllDirty = false;
            _last = state;
            // The engine may drop other books to save memory. Their host state is released too, so
            // Holds and HasPending see them as needing a sync.
            foreach (string evicted in result.Evicted)
            {
                if (evicted != state.Id)
                {
                    Log.Info($"[delta] engine evicted book {evicted}; its host cache goes too");
                    Release(evicted);
                }
            }
            try
            {
                ExplorerSession.OnAccepted(state.Id, result.Workbook ?? wbName, state.AcceptedVersion);
            }
            catch (Exception ex)
            {
                Log.Error("accepted content version could not be reported to the Explorer session", ex);
            }
            return result.Json;
        }

        /// <summary>
        /// Finds sheets whose position changed among the names present both before and now.
        /// Example: before [A,B,C], now [B,A,C]: kept is [A,B,C], still is [B,A,C], positions 0 and
        /// 1 differ, so {B,A} are returned. Added or deleted sheets alone move nothing.
        /// </summary>
        internal static HashSet<string> Reordered(IReadOnlyList<string> accepted, IReadOnlyList<string> now)
        {
            var moved = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (accepted == null)
            {
                return moved;
            }
            var inNow = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
            var inOld = new HashSet<string>(accepted, StringComparer.OrdinalIgnoreCase);
            List<string> kept = accepted.Where(inNow.Contains).ToList();
            List<string> still = now.Where(inOld.Contains).ToList();
            for (int i = 0; i < still.Count && i < kept.Count; i++)
            {
                if (!string.Equals(kept[i], still[i], StringComparison.OrdinalIgnoreCase))
                {
                    moved.Add(still[i]);
                }
            }
            return moved;
        }

        /// <summary>
        /// True only when some old name vanished and some new name appeared. Before [A,B], now
        /// [A,C] is a rename; now [A] alone is a deletion, and now [A,B,C] alone is an addition.
        /// </summary>
        internal static bool SheetRenamed(IReadOnlyList<string> accepted, IReadOnlyList<string> now)
        {
            if (accepted == null)
            {
                return false;
            }
            var inNow = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
            var inOld = new HashSet<string>(accepted, StringComparer.OrdinalIgnoreCase);
            return accepted.Any(n => !inNow.Contains(n)) && now.Any(n => !inOld.Contains(n));
        }

        /// <summary>
        /// Returns the accepted names that are now absent, compared case-insensitively.
        /// </summary>
        internal static List<string> NamesGone(IReadOnlyList<string> accepted, IReadOnlyList<string> now)
        {
            if (accepted == null)
            {
                return new List<string>();
            }
            var inNow = new HashSet<string>(now, StringComparer.OrdinalIgnoreCase);
            return accepted.Where(n => !inNow.Contains(n)).ToList();
        }

        /// <summary>
        /// Finds names that now belong to a different sheet object. This catches a sheet that was
        /// deleted and another created under the same name, which leaves the name lists unchanged.
        /// </summary>
        private static List<string> ReplacedSheets(Dictionary<string, Worksheet> held, List<string> order, List<Worksheet> worksheets)
        {
            var replaced = new List<string>();
            if (held == null)
            {
                return replaced;
            }
            for (int i = 0; i < order.Count && i < worksheets.Count; i++)
            {
                if (held.TryGetValue(order[i], out Worksheet was) && DifferentSheet(was, worksheets[i], order[i], () =>
                {
                    try
                    {
                        return was.Name;
                    }
                    catch (Exception)
                    {
                        return null;
                    }
                }))
                {
                    replaced.Add(order[i]);
                }
            }
            return replaced;
        }

        /// <summary>
        /// The same reference means the same sheet. A different reference still counts as the same
        /// sheet when the held object still answers to this name. A held object that was renamed,
        /// or whose name read fails and returns null, counts as replaced.
        /// </summary>
        internal static bool DifferentSheet(object held, object now, string name, Func<string> heldNameNow)
        {
            if (held == null || held == now)
            {
                return false;
            }
            return !string.Equals(heldNameNow(), name, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Logs once per run of events-off syncs. SyncAccepted resets the flag when events are on
        /// again.
        /// </summary>
        private void NoteEventsOff(string wbName)
        {
            if (_eventsOffNoted)
            {
                return;
            }
            _eventsOffNoted = true;
            Log.Info($"[delta] Excel's events are off - Lanvino re-reads '{wbName}' in full on every answer until they are back on");
        }

        /// <summary>
        /// Takes the pooled buffer, or creates one, and empties it. Setting _pooled to null means a
        /// second rent in the same sync gets a new buffer.
        /// </summary>
        private MemoryStream RentBuffer()
        {
            MemoryStream buffer = _pooled ?? new MemoryStream();
            _pooled = null;
            buffer.SetLength(0L);
            return buffer;
        }

        /// <summary>
        /// Keeps the buffer only when its capacity is at most KeepBufferBytes. A larger buffer is
        /// disposed, so the next sync starts small.
        /// </summary>
        private void ReturnBuffer(MemoryStream b)
        {
            if (b.Capacity <= KeepBufferBytes)
            {
                _pooled = b;
                return;
            }
            b.Dispose();
        }

        /// <summary>
        /// Cuts text to 160 characters and appends an ellipsis, for log lines.
        /// </summary>
        private static string Truncate(string text)
        {
            if (text.Length > 160)
            {
                return text.Substring(0, 160) + "…";
            }
            return text;
        }

        /// <summary>
        /// Only for fixed JSON punctuation, which is pure ASCII.
        /// </summary>
        private static void WriteAscii(Stream s, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            s.Write(bytes, 0, bytes.Length);
        }

        /// <summary>
        /// When LANVINO_UPDATE_DUMP names a folder, writes each sent update and its reply as
        /// numbered pairs (update-001.json with reply-001.json). A failure is logged and does not
        /// affect the sync.
        /// </summary>
        private static void DumpUpdate(MemoryStream wire, string reply)
        {
            string folder = Environment.GetEnvironmentVariable("LANVINO_UPDATE_DUMP");
            if (string.IsNullOrEmpty(folder))
            {
                return;
            }
            try
            {
                Directory.CreateDirectory(folder);
                int seq = System.Threading.Interlocked.Increment(ref _dumpSeq);
                File.WriteAllBytes(Path.Combine(folder, $"update-{seq:D3}.json"), wire.ToArray());
                File.WriteAllText(Path.Combine(folder, $"reply-{seq:D3}.json"), reply);
            }
            catch (Exception ex)
            {
                Log.Error("update dump failed", ex);
            }
        }

        /// <summary>
        /// Writes the workbook's defined names as a JSON array. Readable names carry their
        /// refers_to text and, when the workbook is active, the active cell as an anchor.
        /// Unreadable names are flagged. A delta sync may reuse the names memoised for the same
        /// epoch and anchor.
        /// </summary>
        private static void AppendNames(StringBuilder sb, Workbook wb, string bookId, long epoch, bool full)
        {
            (int, int)? anchor = NameAnchor(wb);
            if (!full && SettleMemo.TryNames(bookId, epoch, anchor, out string memo))
            {
                sb.Append(memo);
                return;
            }
            int start = sb.Length;
            int count = 0;
            int unreadCount = 0;
            string firstUnread = null;
            bool memoable = true;
            sb.Append('[');
            bool first = true;
            foreach (Name n in wb.Names)
            {
                // Counted before the name read, so names whose Name property fails still count
                // toward the memo's saved total.
                count++;
                string name;
                string refersTo;
                try
                {
                    name = n.Name;
                }
                catch
                {
                    continue;
                }
                // Returns a reason string when the definition could not be read in full. The name
                // is then sent as unreadable instead of with its refers_to text.
                string why = NameDefinition.Read(n, out refersTo);
                if (why != null)
                {
                    unreadCount++;
                    if (firstUnread == null)
                    {
                        firstUnread = "'" + name + "' (" + why + ")";
                    }
                    // When CutWhy gives no reason for the text, the result is not memoised, so the
                    // next sync reads the names again.
                    if (NameDefinition.CutWhy(refersTo) == null)
                    {
                        memoable = false;
                    }
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append("{\"name\":").Append(JsonSerializer.Serialize(name)).Append(",\"unreadable\":true}");
                }
                else
                {
                    if (!first)
                    {
                        sb.Append(',');
                    }
                    first = false;
                    sb.Append("{\"name\":").Append(JsonSerializer.Serialize(name));
                    sb.Append(",\"refers_to\":").Append(JsonSerializer.Serialize(refersTo));
                    // The anchor is the same for every name. It places relative references, so a
                    // different active cell changes the text and the memo key.
                    if (anchor.HasValue)
                    {
                        var (row, col) = anchor.Value;
                        sb.Append(",\"anchor\":[").Append(row).Append(',').Append(col).Append(']');
                    }
                    sb.Append('}');
                }
            }
            sb.Append(']');
            if (unreadCount > 0)
            {
                string line = $"Snapshot: {unreadCount:N0} defined name(s) not read in full, sent as unreadable; first: {firstUnread}";
                string key = bookId + "|" + epoch.ToString() + "|" + line;
                // The key includes book and epoch, so an unchanged set of unreadable names is
                // logged once per epoch.
                if (!string.Equals(key, _unreadNamesLogged, StringComparison.Ordinal))
                {
                    _unreadNamesLogged = key;
                    Log.Info(line);
                }
            }
            // Only delta syncs store names: a full sync happened because something changed and is
            // always read fresh.
            if (!full & memoable)
            {
                SettleMemo.StoreNames(bookId, epoch, anchor, sb.ToString(start, sb.Length - start), count);
            }
        }

        /// <summary>
        /// Returns the active cell only when this workbook is the active one. Any other case,
        /// including a COM failure, returns null with a logged reason.
        /// </summary>
        private static (int, int)? NameAnchor(Workbook wb)
        {
            try
            {
                Application app = wb.Application;
                Workbook active = app.ActiveWorkbook;
                if (active == null)
                {
                    NoAnchor("no active workbook");
                    return null;
                }
                // Compared by full path, case-insensitively, so two open books with the same name
                // are not confused.
                if (!string.Equals(active.FullName, wb.FullName, StringComparison.OrdinalIgnoreCase))
                {
                    NoAnchor("'" + wb.FullName + "' is not the active workbook");
                    return null;
                }
                Range cell = app.ActiveCell;
                if (cell == null)
                {
                    NoAnchor("no active worksheet cell");
                    return null;
                }
                _lastNoAnchor = null;
                return (cell.Row, cell.Column);
            }
            catch (Exception ex)
            {
                NoAnchor(ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Logs a reason only when it differs from the previous one, so repeated syncs do not flood
        /// the log.
        /// </summary>
        private static void NoAnchor(string why)
        {
            if (why == _lastNoAnchor)
            {
                return;
            }
            _lastNoAnchor = why;
            Log.Info("[names] no anchor: " + why);
        }

        /// <summary>
        /// Mixes one 64-bit word into the running hash. The shift binds tighter than the xor, so
        /// the first line is (h^x) ^ ((h^x)&gt;&gt;30), followed by two multiply-and-shift rounds.
        /// </summary>
        internal static ulong HashStep(ulong h, ulong x)
        {
            ulong a = (h ^ x ^ (h ^ x) >> 30) * 13787848793156543929UL;
            ulong b = (a ^ a >> 27) * 10723151780598845931UL;
            return b ^ b >> 31;
        }

        /// <summary>
        /// Hashes every non-empty normalised value with its sheet position, and appends the cell
        /// count at the end. Values are tagged by type. An error hashes its tag without its code.
        /// </summary>
        internal static ulong RectDigest(object[,] values, int rows, int cols, int firstRow, int firstCol)
        {
            ulong h = HashSeed;
            ulong count = 0UL;
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    object value = NormalizeValue(values[r, c]);
                    if (value == null)
                    {
                        continue;
                    }
                    count++;
                    h = HashStep(h, (ulong)(firstRow + r - 1));
                    h = HashStep(h, (ulong)(firstCol + c - 1));
                    switch (value)
                    {
                        case CellError _:
                            h = HashStep(h, 4UL);
                            break;
                        case double d:
                            h = HashStep(h, 1UL);
                            // -0.0 compares equal to 0, so both zeros hash the same.
                            h = HashStep(h, (ulong)(d == 0d ? 0L : BitConverter.DoubleToInt64Bits(d)));
                            break;
                        case bool flag:
                            h = HashStep(h, 2UL);
                            h = HashStep(h, flag ? 1UL : 0UL);
                            break;
                        case string text:
                            h = HashStep(h, 3UL);
                            h = HashStep(h, (ulong)text.Length);
                            foreach (char ch in text)
                            {
                                h = HashStep(h, ch);
                            }
                            break;
                        default:
                            throw new InvalidOperationException("Unnormalised snapshot value.");
                    }
                }
            }
            return HashStep(h, count);
        }

        /// <summary>
        /// Hashes each formula cell's text with its sheet position. A null grid or mask hashes as
        /// zero formulas.
        /// </summary>
        internal static ulong FormulaDigest(object[,] formulas, bool[,] mask, int rows, int cols, int firstRow, int firstCol)
        {
            ulong h = HashSeed;
            ulong count = 0UL;
            if (formulas != null && mask != null)
            {
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        if (!IsFormula(formulas, mask, r, c))
                        {
                            continue;
                        }
                        string formula = WireText((string)formulas[r, c]);
                        count++;
                        h = HashStep(h, (ulong)(firstRow + r - 1));
                        h = HashStep(h, (ulong)(firstCol + c - 1));
                        h = HashStep(h, (ulong)formula.Length);
                        foreach (char ch in formula)
                        {
                            h = HashStep(h, ch);
                        }
                    }
                }
            }
            return HashStep(h, count);
        }

        /// <summary>
        /// Produces the sheet hash that decides whether a payload is sent. It covers the name, read
        /// and declared sizes, the origin, each occupied or formula cell's formula, value and
        /// non-General format, whether formats were unread, and the merge rectangles. The result is
        /// 16 lowercase hex digits.
        /// </summary>
        private static string HashGrids(string name, object[,] formulas, bool[,] mask, object[,] values, object formats, IReadOnlyList<MergeRect> merges, int rows, int cols, int firstRow, int firstCol, int declaredRows, int declaredCols)
        {
            ulong h = HashSeed;
            void MixU(ulong x)
            {
                h = HashStep(h, x);
            }
            void Mix(string text)
            {
                MixU((ulong)text.Length);
                foreach (char ch in text)
                {
                    MixU(ch);
                }
            }
            // A fixed leading word. Changing it changes every hash, so every sheet would be
            // re-sent once.
            MixU(4UL);
            Mix(name);
            MixU((ulong)rows);
            MixU((ulong)cols);
            MixU((ulong)firstRow);
            MixU((ulong)firstCol);
            MixU((ulong)declaredRows);
            MixU((ulong)declaredCols);
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    bool isFormula = IsFormula(formulas, mask, r, c);
                    // With no value grid, every value is null and only formula cells are hashed.
                    object value = NormalizeValue(values != null ? values[r, c] : null);
                    if (!isFormula && !Occupies(value))
                    {
                        continue;
                    }
                    MixU(1UL);
                    MixU((ulong)r);
                    MixU((ulong)c);
                    MixU(isFormula ? 1UL : 0UL);
                    if (isFormula)
                    {
                        Mix((string)formulas[r, c]);
                    }
                    switch (value)
                    {
                        case null:
                            MixU(0UL);
                            break;
                        case double d:
                            MixU(1UL);
                            // Unlike RectDigest, the raw bits are hashed here, so -0.0 and 0.0
                            // give different sheet hashes.
                            MixU((ulong)BitConverter.DoubleToInt64Bits(d));
                            break;
                        case bool flag:
                            MixU(2UL);
                            MixU(flag ? 1UL : 0UL);
                            break;
                        case string text:
                            MixU(3UL);
                            Mix(text);
                            break;
                        case CellError error:
                            MixU(4UL);
                            MixU((ulong)error.Code);
                            break;
                        default:
                            throw new InvalidOperationException("Unnormalised snapshot value.");
                    }
                    string format = FormatAt(formats, r, c);
                    // Empty and "General" are both treated as no custom format, so switching
                    // between them does not change the hash.
                    bool custom = !string.IsNullOrEmpty(format) && format != "General";
                    MixU(custom ? 1UL : 0UL);
                    if (custom)
                    {
                        Mix(format);
                    }
                }
            }
            // A marker for unread formats, so the hash changes when formats go from unread to
            // read, even though no cell text changed.
            if (formats is FormatsUnread)
            {
                MixU(5UL);
            }
            MixU(2UL);
            MixU((ulong)merges.Count);
            foreach (MergeRect merge in merges)
            {
                MixU((ulong)merge.R1);
                MixU((ulong)merge.C1);
                MixU((ulong)merge.R2);
                MixU((ulong)merge.C2);
            }
            return h.ToString("x16", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Accepts a 1-based grid, one string for a uniform range, or FormatsUnread or null, which
        /// both give null.
        /// </summary>
        private static string FormatAt(object formats, int r, int c)
        {
            return (formats is object[,] grid ? grid[r, c] : formats) as string;
        }

        /// <summary>
        /// Reads the number format of one rectangle given in block coordinates, charging one probe.
        /// The decrement comes first, so a budget of 2000 allows exactly 2000 probes and the 2001st
        /// throws FormatBudgetSpent. A non-string answer, as for a range whose cells differ,
        /// becomes null.
        /// </summary>
        private static string ProbeFormat(Worksheet ws, int firstRow, int firstCol, int r1, int c1, int r2, int c2, ProbeBudget budget)
        {
            if (--budget.Left < 0)
            {
                throw new FormatBudgetSpent();
            }
            FormatProbes++;
            Range range = ws.Range[ws.Cells[firstRow + r1 - 1, firstCol + c1 - 1], ws.Cells[firstRow + r2 - 1, firstCol + c2 - 1]];
            object format = range.NumberFormat;
            return format as string;
        }

        /// <summary>
        /// Reads a mixed-format block into a 1-based grid by uniform-rectangle probing. When the
        /// probes look too costly, it switches to an XML read. definitive is false only after an
        /// unexpected failure, which keeps MixedFormats from storing the result as a hint.
        /// </summary>
        private static object ScanFormats(Worksheet ws, int firstRow, int firstCol, int rows, int cols, ulong[,] keys, Dictionary<string, string> spelled, out bool definitive)
        {
            definitive = true;
            // A block that is too large, or a budget of 0, is not scanned at all. The result is
            // definitive, so it is remembered as unread.
            if ((long)rows * cols > MaxFormatScanCells || FormatScanBudgetProbes == 0)
            {
                return FormatsUnread.Instance;
            }
            var budget = new ProbeBudget(FormatScanBudgetProbes);
            var grid = new string[rows, cols];
            long total = (long)rows * cols;
            long settled = 0L;
            int asked = 0;
            bool judge = true;
            // Wraps each probe to track the cells settled. A non-null answer or a single cell
            // settles its area. After 64 probes it projects cost, and when unsettled × asked > 270
            // × settled it throws, handing over to XML. Example: 64 probes settling 10,000 of
            // 1,000,000 cells gives 990,000×64 > 2,700,000, so it switches.
            string Probe(int r1, int c1, int r2, int c2)
            {
                string answer = ProbeFormat(ws, firstRow, firstCol, r1, c1, r2, c2, budget);
                asked++;
                if (answer != null || r1 == r2 && c1 == c2)
                {
                    settled += (long)(r2 - r1 + 1) * (c2 - c1 + 1);
                }
                if (judge && asked >= ProbesBeforeJudging && (total - settled) * asked > XmlCostInProbes * settled)
                {
                    throw new FormatBudgetSpent();
                }
                return answer;
            }
            try
            {
                try
                {
                    UniformScan.Fill(grid, Probe);
                }
                catch (FormatBudgetSpent)
                {
                    // XML is tried first. If XML fails, probing starts again from scratch, with a
                    // new budget and without the cost judgement.
                    object[,] xml = ReadFormatsXml(ws, firstRow, firstCol, rows, cols, keys, spelled);
                    if (xml != null)
                    {
                        return xml;
                    }
                    judge = false;
                    // When the budget itself ran out, not the judgement, probing again could not
                    // finish, so the block is given up as unread.
                    if (budget.Left <= 0)
                    {
                        throw;
                    }
                    budget = new ProbeBudget(FormatScanBudgetProbes);
                    grid = new string[rows, cols];
                    UniformScan.Fill(grid, Probe);
                }
            }
            catch (FormatBudgetSpent)
            {
                Log.Info($"Sheet '{ws.Name}' mixed number formats not read: the {FormatScanBudgetProbes:N0}-probe scan budget ran out");
                return FormatsUnread.Instance;
            }
            catch (Exception ex)
            {
                // An unexpected failure is not definitive: the hint is removed, so the next read
                // tries again instead of keeping FormatsUnread.
                definitive = false;
                Log.Error($"Sheet '{ws.Name}' mixed number formats not read", ex);
                return FormatsUnread.Instance;
            }
            // UniformScan fills a 0-based grid. Callers expect 1-based indexing like Excel's
            // arrays, hence the shift by one.
            var result = new object[rows + 1, cols + 1];
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    result[r + 1, c + 1] = grid[r, c];
                }
            }
            return result;
        }

        /// <summary>
        /// Chooses how to get mixed formats, using the held FormatHint when it covers the same
        /// block. It keeps an unread result unless suspect, reuses and patches targets when keys
        /// changed only inside them, otherwise verifies every run (by XML when there are many).
        /// With no usable hint, it scans fresh. how names the path for the phase log.
        /// </summary>
        private object MixedFormats(Worksheet ws, int firstRow, int firstCol, int rows, int cols, ulong[,] keys, bool suspect, List<MergeRect> targets, out string how)
        {
            string name = ws.Name;
            object result;
            bool definitive = true;
            // The spelled-format cache carries over between reads of the same sheet, so XML styles
            // resolved before are not probed again.
            Dictionary<string, string> spelled = _formatHints.TryGetValue(name, out FormatHint known)
                ? known.Spelled
                : new Dictionary<string, string>(StringComparer.Ordinal);
            if (_formatHints.TryGetValue(name, out FormatHint hint) && hint.Covers(firstRow, firstCol, rows, cols))
            {
                // A hint that was unread stays unread until something marks the sheet suspect,
                // which avoids a scan on every sync.
                if (hint.Result is FormatsUnread && !suspect)
                {
                    result = hint.Result;
                    how = "unread_kept";
                }
                else if (hint.Result is FormatsUnread)
                {
                    result = ScanFormats(ws, firstRow, firstCol, rows, cols, keys, spelled, out definitive);
                    how = "unread_retried";
                }
                else
                {
                    // Patches go into a clone, so a failure part-way leaves the stored hint
                    // intact.
                    var grid = (object[,])((object[,])hint.Result).Clone();
                    var budget = new ProbeBudget(FormatScanBudgetProbes);
                    try
                    {
                        // Reuse applies only when no cell's content key changed outside the format
                        // targets. A change elsewhere may mean rows moved, and then every run is
                        // verified.
                        if (!suspect && !Moved(hint.Keys, keys, rows, cols, firstRow, firstCol, targets))
                        {
                            foreach (MergeRect target in targets ?? new List<MergeRect>())
                            {
                                int top = Math.Max(1, target.R1 - firstRow + 1);
                                int left = Math.Max(1, target.C1 - firstCol + 1);
                                int bottom = Math.Min(rows, target.R2 - firstRow + 1);
                                int right = Math.Min(cols, target.C2 - firstCol + 1);
                                if (top <= bottom && left <= right)
                                {
                                    // Each target takes one probe. PatchFormats splits the target
                                    // further only when the answer is mixed.
                                    PatchFormats(ws, grid, firstRow, firstCol, top, left, bottom, right, ProbeFormat(ws, firstRow, firstCol, top, left, bottom, right, budget), budget);
                                }
                            }
                            how = "reused";
                        }
                        else
                        {
                            var runs = UniformRects(grid, rows, cols);
                            // More than 270 runs makes one XML read cheaper than a probe per run.
                            object[,] xml = runs.Count > XmlCostInProbes ? ReadFormatsXml(ws, firstRow, firstCol, rows, cols, keys, spelled) : null;
                            if (xml != null)
                            {
                                grid = xml;
                                how = "verified_xml";
                            }
                            else
                            {
                                foreach (var (r1, c1, r2, c2, format) in runs)
                                {
                                    string now = ProbeFormat(ws, firstRow, firstCol, r1, c1, r2, c2, budget);
                                    // A run is re-probed deeper when the sheet now reports it as
                                    // mixed, when it was empty before, or when its code changed.
                                    if (now == null || format.Length <= 0 || now != format)
                                    {
                                        PatchFormats(ws, grid, firstRow, firstCol, r1, c1, r2, c2, now, budget);
                                    }
                                }
                                how = "verified";
                            }
                        }
                        result = grid;
                    }
                    catch (FormatBudgetSpent)
                    {
                        result = ScanFormats(ws, firstRow, firstCol, rows, cols, keys, spelled, out definitive);
                        how = "rescanned";
                    }
                    catch (Exception ex)
                    {
                        Log.Error($"Sheet '{name}' mixed number formats not re-read", ex);
                        result = FormatsUnread.Instance;
                        definitive = false;
                        how = "failed";
                    }
                }
            }
            else
            {
                result = ScanFormats(ws, firstRow, firstCol, rows, cols, keys, spelled, out definitive);
                how = "scanned";
            }
            // Only definitive results become the hint. Keys are stored with it, so the next read
            // can tell whether content moved.
            if (definitive)
            {
                _formatHints[name] = new FormatHint { FirstRow = firstRow, FirstCol = firstCol, Rows = rows, Cols = cols, Result = result, Keys = keys, Spelled = spelled };
            }
            else
            {
                _formatHints.Remove(name);
            }
            return result;
        }

        /// <summary>
        /// Compares two key grids exactly: dimensions first, then every cell.
        /// </summary>
        private static bool SameKeys(ulong[,] a, ulong[,] b)
        {
            if (a.GetLength(0) != b.GetLength(0) || a.GetLength(1) != b.GetLength(1))
            {
                return false;
            }
            for (int r = 0; r < a.GetLength(0); r++)
            {
                for (int c = 0; c < a.GetLength(1); c++)
                {
                    if (a[r, c] != b[r, c])
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Writes an area's formats into the grid. A uniform answer, or any answer for a single
        /// cell, fills the area, with "" for no answer. A mixed answer over several cells is split
        /// by UniformScan into sub-rectangles, each probed with the area's offset added and sharing
        /// the same budget.
        /// </summary>
        private static void PatchFormats(Worksheet ws, object[,] grid, int firstRow, int firstCol, int r1, int c1, int r2, int c2, string answer, ProbeBudget budget)
        {
            if (answer != null || r1 == r2 && c1 == c2)
            {
                for (int r = r1; r <= r2; r++)
                {
                    for (int c = c1; c <= c2; c++)
                    {
                        grid[r, c] = answer ?? "";
                    }
                }
                return;
            }
            var probed = new string[r2 - r1 + 1, c2 - c1 + 1];
            UniformScan.Fill(probed, (a1, b1, a2, b2) => ProbeFormat(ws, firstRow, firstCol, r1 + a1 - 1, c1 + b1 - 1, r1 + a2 - 1, c1 + b2 - 1, budget));
            for (int r = r1; r <= r2; r++)
            {
                for (int c = c1; c <= c2; c++)
                {
                    grid[r, c] = probed[r - r1, c - c1];
                }
            }
        }

        /// <summary>
        /// Greedily splits a 1-based format grid into uniform rectangles. Each new run extends
        /// right along its row, then down while the whole span matches. Null counts as "". Example:
        /// [A A; A B] gives (1,1)-(1,2) A, (2,1)-(2,1) A and (2,2)-(2,2) B.
        /// </summary>
        private static List<(int, int, int, int, string)> UniformRects(object[,] grid, int rows, int cols)
        {
            var rects = new List<(int, int, int, int, string)>();
            var taken = new bool[rows + 1, cols + 1];
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    if (taken[r, c])
                    {
                        continue;
                    }
                    string format = grid[r, c] as string ?? "";
                    int right = c;
                    // Cells already taken by an earlier rectangle stop the extension, so
                    // rectangles never overlap.
                    while (right < cols && !taken[r, right + 1] && (grid[r, right + 1] as string ?? "") == format)
                    {
                        right++;
                    }
                    int bottom = r;
                    for (; bottom < rows; bottom++)
                    {
                        bool same = true;
                        for (int i = c; i <= right && same; i++)
                        {
                            same = !taken[bottom + 1, i] && (grid[bottom + 1, i] as string ?? "") == format;
                        }
                        if (!same)
                        {
                            break;
                        }
                    }
                    for (int tr = r; tr <= bottom; tr++)
                    {
                        for (int tc = c; tc <= right; tc++)
                        {
                            taken[tr, tc] = true;
                        }
                    }
                    rects.Add((r, c, bottom, right, format));
                }
            }
            return rects;
        }

        /// <summary>
        /// Gives each cell a content key: formula text for formula cells, otherwise the type-tagged
        /// value. Empty cells get 0. The grid is 0-based, unlike the 1-based input grids. Formulas
        /// are keyed by text, so a recalculation that changes only their values leaves the keys
        /// unchanged.
        /// </summary>
        private static ulong[,] CellKeys(object[,] formulas, bool[,] mask, object[,] values, int rows, int cols)
        {
            var keys = new ulong[rows, cols];
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    ulong key;
                    if (IsFormula(formulas, mask, r, c))
                    {
                        key = HashStep(HashSeed, 5UL);
                        foreach (char ch in (string)formulas[r, c])
                        {
                            key = HashStep(key, ch);
                        }
                    }
                    else
                    {
                        switch (NormalizeValue(values[r, c]))
                        {
                            case double d:
                                key = HashStep(HashStep(HashSeed, 1UL), (ulong)BitConverter.DoubleToInt64Bits(d));
                                break;
                            case bool flag:
                                key = HashStep(HashStep(HashSeed, 2UL), flag ? 1UL : 0UL);
                                break;
                            case string text:
                                key = HashStep(HashSeed, 3UL);
                                foreach (char ch in text)
                                {
                                    key = HashStep(key, ch);
                                }
                                break;
                            case CellError error:
                                key = HashStep(HashStep(HashSeed, 4UL), (ulong)error.Code);
                                break;
                            default:
                                key = 0UL;
                                break;
                        }
                    }
                    keys[r - 1, c - 1] = key;
                }
            }
            return keys;
        }

        /// <summary>
        /// True when the block size changed or any key differs at a cell outside every target. Key
        /// changes inside targets were expected from the edit itself.
        /// </summary>
        private static bool Moved(ulong[,] before, ulong[,] now, int rows, int cols, int firstRow, int firstCol, List<MergeRect> targets)
        {
            if (before.GetLength(0) != rows || before.GetLength(1) != cols)
            {
                return true;
            }
            for (int r = 0; r < rows; r++)
            {
                for (int c = 0; c < cols; c++)
                {
                    if (before[r, c] == now[r, c])
                    {
                        continue;
                    }
                    int row = firstRow + r;
                    int col = firstCol + c;
                    bool targeted = false;
                    if (targets != null)
                    {
                        foreach (MergeRect target in targets)
                        {
                            if (row >= target.R1 && row <= target.R2 && col >= target.C1 && col <= target.C2)
                            {
                                targeted = true;
                                break;
                            }
                        }
                    }
                    if (!targeted)
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// A cell is a formula only when the mask says so and its text starts with '=' and has more
        /// than one character, so a lone "=" never counts.
        /// </summary>
        private static bool IsFormula(object[,] formulas, bool[,] mask, int r, int c)
        {
            if (mask != null && mask[r, c])
            {
                if ((formulas != null ? formulas[r, c] : null) is string text && text.Length > 1)
                {
                    return text[0] == '=';
                }
            }
            return false;
        }

        /// <summary>
        /// A missing or empty attribute gives 0, which callers read as "not given".
        /// NumberStyles.None rejects signs and spaces, so a negative or malformed value, or one
        /// that overflows int, gives null.
        /// </summary>
        private static int? XmlInt(string s)
        {
            if (string.IsNullOrEmpty(s))
            {
                return 0;
            }
            if (!int.TryParse(s, NumberStyles.None, CultureInfo.InvariantCulture, out int value))
            {
                return null;
            }
            return value;
        }

        /// <summary>
        /// Parses Excel's XML Spreadsheet output for one block into a per-cell style index plus the
        /// style ids and their resolved format codes. Cell styles fall back to row, then column,
        /// then table style. Cells covered by merges get XmlCovered. Any structure the cursor
        /// cannot place returns null, so the caller falls back to probing.
        /// </summary>
        private static XmlFormatGrid ParseFormatXml(string xml, int rows, int cols, MergeOutside outside)
        {
            try
            {
                // DTDs are refused and no resolver is set, so the text cannot pull in external
                // content. CheckCharacters is off so the characters Excel emits do not abort the
                // parse.
                var settings = new System.Xml.XmlReaderSettings
                {
                    DtdProcessing = System.Xml.DtdProcessing.Prohibit,
                    XmlResolver = null,
                    IgnoreWhitespace = true,
                    IgnoreComments = true,
                    CheckCharacters = false
                };
                using (System.Xml.XmlReader reader = System.Xml.XmlReader.Create(new StringReader(xml), settings))
                {
                    // Style id to parent id, and style id to its own NumberFormat code, filled as
                    // Style elements stream past.
                    var parent = new Dictionary<string, string>(StringComparer.Ordinal);
                    var own = new Dictionary<string, string>(StringComparer.Ordinal);
                    var result = new XmlFormatGrid { Cells = new ushort[rows, cols] };
                    var index = new Dictionary<string, ushort>(StringComparer.Ordinal);
                    string style = null;
                    for (int r = 0; r < rows; r++)
                    {
                        for (int c = 0; c < cols; c++)
                        {
                            result.Cells[r, c] = XmlUnset;
                        }
                    }
                    var covered = new bool[rows + 2, cols + 2];
                    var colStyle = new string[cols + 2];
                    var rowStyle = new string[rows + 2];
                    string tableStyle = "Default";
                    int lastCol = 0;
                    var cursor = new XmlssCursor(outside);
                    bool inRow = false;
                    var rowCells = new List<(XmlssPlace, string)>();

                    // Walks the parent chain to the first style that has its own code, falling
                    // back to "Default". It returns null when nothing defines a code, or after 64
                    // steps so a cycle cannot loop forever.
                    string ResolveCode(string id)
                    {
                        for (int depth = 0; depth < 64; depth++)
                        {
                            if (own.TryGetValue(id, out string code))
                            {
                                return code;
                            }
                            if (parent.TryGetValue(id, out string up))
                            {
                                id = up;
                            }
                            else if (id != "Default")
                            {
                                id = "Default";
                            }
                            else
                            {
                                return null;
                            }
                        }
                        return null;
                    }

                    // Assigns indices in first-use order. The cap of 65533 ids keeps every index
                    // below the two sentinel values.
                    ushort StyleIndex(string id)
                    {
                        if (index.TryGetValue(id, out ushort at))
                        {
                            return at;
                        }
                        if (result.Ids.Count >= 65533)
                        {
                            throw new InvalidDataException("too many styles");
                        }
                        at = (ushort)result.Ids.Count;
                        index[id] = at;
                        result.Ids.Add(id);
                        result.Codes.Add(ResolveCode(id));
                        return at;
                    }

                    // Applies the Cell elements collected for one Row element to every row it
                    // spans, cursor.First to cursor.Last, clipped to the block. An anchor writes
                    // its style unless an earlier merge covered it. Every other cell of a merge is
                    // marked covered.
                    void FlushRow()
                    {
                        for (int r = cursor.First; r <= cursor.Last && r <= rows; r++)
                        {
                            foreach (var (place, cellStyle) in rowCells)
                            {
                                int col = place.Col;
                                int across = place.Across;
                                int down = place.Down;
                                if (col > cols)
                                {
                                    continue;
                                }
                                string id = cellStyle ?? rowStyle[r] ?? colStyle[col] ?? tableStyle;
                                if (place.Anchor && !covered[r, col])
                                {
                                    result.Cells[r - 1, col - 1] = StyleIndex(id);
                                }
                                if (across == 0 && down == 0 && place.Anchor)
                                {
                                    continue;
                                }
                                // Covers the merged area. A place that is not an anchor also marks
                                // its own cell as covered.
                                for (int dr = 0; dr <= down; dr++)
                                {
                                    for (int dc = 0; dc <= across; dc++)
                                    {
                                        if (dr == 0 && dc == 0 && place.Anchor)
                                        {
                                            continue;
                                        }
                                        int cr = r + dr;
                                        int cc = col + dc;
                                        if (cr <= rows && cc <= cols)
                                        {
                                            covered[cr, cc] = true;
                                            result.Cells[cr - 1, cc - 1] = XmlCovered;
                                        }
                                    }
                                }
                            }
                        }
                        rowCells.Clear();
                    }

                    while (reader.Read())
                    {
                        // The end of Row applies its cells. The end of Table stops the read,
                        // because styles come before the table and nothing after it is needed.
                        if (reader.NodeType == System.Xml.XmlNodeType.EndElement && reader.NamespaceURI == SsNs)
                        {
                            if (reader.LocalName == "Row")
                            {
                                FlushRow();
                                inRow = false;
                                continue;
                            }
                            if (reader.LocalName == "Table")
                            {
                                break;
                            }
                            continue;
                        }
                        if (reader.NodeType != System.Xml.XmlNodeType.Element || reader.NamespaceURI != SsNs)
                        {
                            continue;
                        }
                        switch (reader.LocalName)
                        {
                            case "Style":
                                {
                                    // NumberFormat children that follow belong to this style until
                                    // the next Style element or the Table starts.
                                    style = reader.GetAttribute("ID", SsNs) ?? "";
                                    string parentId = reader.GetAttribute("Parent", SsNs);
                                    if (!string.IsNullOrEmpty(parentId))
                                    {
                                        parent[style] = parentId;
                                    }
                                    break;
                                }
                            case "NumberFormat":
                                if (style != null)
                                {
                                    // A NumberFormat element without a Format attribute is treated
                                    // as General.
                                    own[style] = reader.GetAttribute("Format", SsNs) ?? "General";
                                }
                                break;
                            case "Table":
                                {
                                    // Clearing style keeps any later NumberFormat from being
                                    // attributed to the last Style.
                                    style = null;
                                    string id = reader.GetAttribute("StyleID", SsNs);
                                    if (!string.IsNullOrEmpty(id))
                                    {
                                        tableStyle = id;
                                    }
                                    break;
                                }
                            case "Column":
                                {
                                    int? at = XmlInt(reader.GetAttribute("Index", SsNs));
                                    int? span = XmlInt(reader.GetAttribute("Span", SsNs));
                                    if (!at.HasValue || !span.HasValue)
                                    {
                                        return null;
                                    }
                                    // With no Index, a column follows the previous one. Span
                                    // counts extra columns: Index=3 with Span=2 covers columns 3
                                    // to 5, and lastCol becomes 5.
                                    int first = at.Value > 0 ? at.Value : lastCol + 1;
                                    lastCol = first + span.Value;
                                    string id = reader.GetAttribute("StyleID", SsNs);
                                    if (!string.IsNullOrEmpty(id))
                                    {
                                        for (int col = first; col <= lastCol && col <= cols; col++)
                                        {
                                            colStyle[col] = id;
                                        }
                                    }
                                    break;
                                }
                            case "Row":
                                {
                                    // The cursor tracks the row number across Index and Span. An
                                    // impossible value ends the parse with null.
                                    if (!cursor.Row(reader.GetAttribute("Index", SsNs), reader.GetAttribute("Span", SsNs)))
                                    {
                                        return null;
                                    }
                                    string id = reader.GetAttribute("StyleID", SsNs);
                                    if (!string.IsNullOrEmpty(id))
                                    {
                                        for (int r = cursor.First; r <= cursor.Last && r <= rows; r++)
                                        {
                                            rowStyle[r] = id;
                                        }
                                    }
                                    // An empty Row element has no end event from XmlReader.
                                    // Leaving inRow false keeps later stray Cells from attaching
                                    // to it.
                                    inRow = !reader.IsEmptyElement;
                                    break;
                                }
                            case "Cell":
                                if (inRow)
                                {
                                    // A cell that cannot be placed makes the whole grid
                                    // untrustworthy, so the parse gives up.
                                    if (!cursor.Cell(reader.GetAttribute("Index", SsNs), reader.GetAttribute("MergeAcross", SsNs), reader.GetAttribute("MergeDown", SsNs), out XmlssPlace place) || !place.Known)
                                    {
                                        return null;
                                    }
                                    string id = reader.GetAttribute("StyleID", SsNs);
                                    rowCells.Add((place, string.IsNullOrEmpty(id) ? null : id));
                                }
                                break;
                        }
                    }
                    // Cells no element mentioned take their row, column or table style, in that
                    // order.
                    for (int r = 1; r <= rows; r++)
                    {
                        for (int c = 1; c <= cols; c++)
                        {
                            if (result.Cells[r - 1, c - 1] == XmlUnset)
                            {
                                result.Cells[r - 1, c - 1] = StyleIndex(rowStyle[r] ?? colStyle[c] ?? tableStyle);
                            }
                        }
                    }
                    return result;
                }
            }
            catch (Exception ex) when (ex is System.Xml.XmlException || ex is InvalidDataException || ex is ArgumentException || ex is OverflowException)
            {
                Log.Info($"[formats] the XML read could not be parsed ({ex.GetType().Name}: {ex.Message})");
                return null;
            }
        }

        /// <summary>
        /// Reads a block's formats through one XML Spreadsheet value read. Each distinct style is
        /// then resolved to the exact format text by probing one of its cells, and spelled caches
        /// that text by style id and code across reads. Covered cells holding content are probed
        /// individually. It returns null on any failure or when the budget runs out.
        /// </summary>
        private static object[,] ReadFormatsXml(Worksheet ws, int firstRow, int firstCol, int rows, int cols, ulong[,] keys, Dictionary<string, string> spelled)
        {
            if ((long)rows * cols > MaxFormatScanCells)
            {
                return null;
            }
            Stopwatch clock = Stopwatch.StartNew();
            string xml;
            MergeOutside outside;
            try
            {
                Range rect = ws.Range[ws.Cells[firstRow, firstCol], ws.Cells[firstRow + rows - 1, firstCol + cols - 1]];
                object raw = rect.Value[XlRangeValueDataType.xlRangeValueXMLSpreadsheet];
                xml = raw as string;
                // Merge information from outside the block, passed to the cursor so merges that
                // start before the block are placed correctly.
                outside = XmlssMerges.Outside(rect, rows, cols);
            }
            catch (Exception ex)
            {
                Log.Info($"[formats] '{ws.Name}': the XML read failed ({ex.Message})");
                return null;
            }
            if (xml == null)
            {
                return null;
            }
            long readMs = clock.ElapsedMilliseconds;
            XmlFormatGrid grid = ParseFormatXml(xml, rows, cols, outside);
            if (grid == null)
            {
                return null;
            }
            long parseMs = clock.ElapsedMilliseconds - readMs;
            int length = xml.Length;
            // Drops the reference to a possibly large string before the probing loop.
            xml = null;
            var spelledById = new string[grid.Ids.Count];
            var formats = new object[rows + 1, cols + 1];
            var budget = new ProbeBudget(FormatScanBudgetProbes);
            int sampled = 0;
            try
            {
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        ushort styleIndex = grid.Cells[r - 1, c - 1];
                        if (styleIndex == XmlCovered)
                        {
                            // A covered cell with content gets its own probe. Empty covered cells
                            // need no format.
                            formats[r, c] = keys[r - 1, c - 1] != 0UL ? ProbeFormat(ws, firstRow, firstCol, r, c, r, c, budget) ?? "" : "";
                            continue;
                        }
                        string format = spelledById[styleIndex];
                        if (format == null)
                        {
                            string code = grid.Codes[styleIndex];
                            // The key holds both id and code, so a style whose code changed is
                            // probed again instead of taking the old spelling.
                            string key = grid.Ids[styleIndex] + "\0" + code;
                            // General needs no probe.
                            if (code == null || code == "General")
                            {
                                format = "General";
                            }
                            else if (!spelled.TryGetValue(key, out format))
                            {
                                sampled++;
                                format = ProbeFormat(ws, firstRow, firstCol, r, c, r, c, budget) ?? "";
                                spelled[key] = format;
                            }
                            spelledById[styleIndex] = format;
                        }
                        formats[r, c] = format;
                    }
                }
            }
            catch (FormatBudgetSpent)
            {
                Log.Info($"[formats] '{ws.Name}': more styles than the {FormatScanBudgetProbes:N0}-probe budget can sample");
                return null;
            }
            Log.Info($"[formats] '{ws.Name}': {rows}x{cols} read as XML, {length / 1024:N0} KB, {grid.Ids.Count} style(s), {sampled} sampled: read {readMs} ms, parse {parseMs} ms, total {clock.ElapsedMilliseconds} ms");
            return formats;
        }

        /// <summary>
        /// Finds legacy array-formula blocks in the read rectangle. It returns the blocks, an
        /// unread reason when they could not all be read, and whether the read was withheld. A
        /// definite HasArray false needs no scan. Blocks that spill, or whose corners are data
        /// tables, are left out.
        /// </summary>
        private static (List<MergeRect>, string, bool) ReadArrays(Worksheet ws, Range rect)
        {
            var arrays = new List<MergeRect>();
            try
            {
                object any = rect.HasArray;
                if (any is bool has && !has)
                {
                    return (arrays, null, false);
                }
                int budget = ArrayReadBudget;
                foreach (var (cell, block) in BlockScan.Find(rect, r => (object)r.HasArray, SheetRead.ArrayBlock, ref budget))
                {
                    Range topLeft = (Range)block.Cells[1, 1];
                    Range bottomRight = (Range)block.Cells[block.Rows.Count, block.Columns.Count];
                    if (TypedCells.SpillFree(topLeft) && !IsDataTable(cell) && !IsDataTable(bottomRight))
                    {
                        arrays.Add(new MergeRect(block.Row, block.Column, block.Row + block.Rows.Count - 1, block.Column + block.Columns.Count - 1));
                    }
                }
                return (arrays, null, false);
            }
            catch (BlockScan.BudgetExceeded)
            {
                // An unread result still carries a reason, so the payload warns and each cell of
                // such a block is sent as its own formula.
                return (new List<MergeRect>(), $"array blocks on '{ws.Name}' were not all read within {ArrayReadBudget} reads; each cell of an unread block is read as its own formula", false);
            }
            catch (ExcelRepeat.Withheld ex)
            {
                // Withheld is the only case that returns true. SyncAccepted uses it to force the
                // sheet dirty again while a command repeat runs.
                return (new List<MergeRect>(), "legacy array blocks on '" + ws.Name + "' are unread (" + ex.Message + "); each cell of one is read as its own formula", true);
            }
            catch (Exception ex)
            {
                Log.Info($"Sheet '{ws.Name}': legacy array blocks unreadable ({ex.Message})");
                return (new List<MergeRect>(), "legacy array blocks on '" + ws.Name + "' could not be read; each cell of one is read as its own formula", false);
            }
        }

        /// <summary>
        /// Reads the formula text and asks TypedCells whether it is a data-table formula.
        /// </summary>
        private static bool IsDataTable(Range cell)
        {
            return TypedCells.TryParseTable(Convert.ToString(FormulaAccessor.Read(cell), CultureInfo.InvariantCulture) ?? "", out string _, out string _);
        }

        /// <summary>
        /// Appends the hidden runs' key, so a change in hidden rows or columns changes the sheet
        /// hash.
        /// </summary>
        private static string HiddenHash(string hash, HiddenRuns hidden)
        {
            if (hidden != null)
            {
                return hash + ";h" + hidden.Key;
            }
            return hash;
        }

        /// <summary>
        /// Reads hidden rows and columns inside the used range as the gaps between visible areas. A
        /// 1×1 used range reads its row and column Hidden flags directly. It returns null when the
        /// visible query fails, returns nothing, or splits into more than 4,096 areas.
        /// </summary>
        private static HiddenRuns ReadHidden(Worksheet ws)
        {
            try
            {
                HiddenReads++;
                Range used = ws.UsedRange;
                int firstRow = used.Row;
                int firstCol = used.Column;
                int rows = used.Rows.Count;
                int cols = used.Columns.Count;
                int lastRow = firstRow + rows - 1;
                int lastCol = firstCol + cols - 1;
                if (rows == 1 && cols == 1)
                {
                    object rowFlag = used.EntireRow.Hidden;
                    bool rowHidden = rowFlag is bool rh && rh;
                    object colFlag = used.EntireColumn.Hidden;
                    bool colHidden = colFlag is bool ch && ch;
                    var hiddenRows = new List<(int, int)>();
                    if (rowHidden)
                    {
                        hiddenRows.Add((firstRow, firstRow));
                    }
                    var hiddenCols = new List<(int, int)>();
                    if (colHidden)
                    {
                        hiddenCols.Add((firstCol, firstCol));
                    }
                    return new HiddenRuns(hiddenRows, hiddenCols);
                }
                Answer<Range> visible = SheetRead.Special(used, XlCellType.xlCellTypeVisible, null, ws);
                if (!visible.Is(out Range shown))
                {
                    if (!SheetRead.RefusedAsProtected(visible))
                    {
                        // Refusals caused by sheet protection are not logged, since they are
                        // expected.
                        HiddenUnread.Note(SafeSheetName(ws), "[hidden] '" + SafeSheetName(ws) + "' hidden rows and columns unread (" + visible.Why + ") - the checks that asked for them read them as not known on this sheet");
                    }
                    return null;
                }
                if (shown == null)
                {
                    return null;
                }
                var rowRuns = new List<(int, int)>();
                var colRuns = new List<(int, int)>();
                int areas = 0;
                foreach (Range area in shown.Areas)
                {
                    if (++areas > MaxHiddenAreas)
                    {
                        return null;
                    }
                    int row = area.Row;
                    int col = area.Column;
                    rowRuns.Add((row, row + area.Rows.Count - 1));
                    colRuns.Add((col, col + area.Columns.Count - 1));
                }
                // Gaps turns the visible row and column runs into hidden runs within the used
                // range's bounds.
                return new HiddenRuns(HiddenRuns.Gaps(rowRuns, firstRow, lastRow), HiddenRuns.Gaps(colRuns, firstCol, lastCol));
            }
            catch (Exception ex)
            {
                Log.Info($"[hidden] '{SafeSheetName(ws)}' hidden state unread ({ex.Message})");
                return null;
            }
        }

        private static string SafeSheetName(Worksheet ws)
        {
            try
            {
                return ws.Name;
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Appends the array rectangles, with ";a" when they were read or ";u" when unread, so a
        /// change in either changes the hash. Neither arrays nor a reason leaves the hash as it is.
        /// </summary>
        private static string ArraysHash(string hash, IReadOnlyList<MergeRect> arrays, string unread)
        {
            if (arrays.Count == 0 && unread == null)
            {
                return hash;
            }
            StringBuilder sb = new StringBuilder(hash).Append(unread == null ? ";a" : ";u");
            foreach (MergeRect array in arrays)
            {
                sb.Append(':').Append(array.R1).Append(',').Append(array.C1).Append(',').Append(array.R2).Append(',').Append(array.C2);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Returns an empty list in every case. The MergeCells probe only decides whether to log
        /// that merged cells exist, since a definite false means there are none.
        /// </summary>
        private static List<MergeRect> ReadMerges(Worksheet ws, Range usedRange)
        {
            try
            {
                object merged = usedRange.MergeCells;
                if (merged is bool any && !any)
                {
                    return new List<MergeRect>();
                }
                Log.Info("Sheet '" + ws.Name + "' has merged cells; the live snapshot does not enumerate them (no affordable COM call) — merged-header flags come from the saved-file path only.");
            }
            catch (Exception ex)
            {
                Log.Error("Merged-cell probe unavailable", ex);
            }
            return new List<MergeRect>();
        }

        /// <summary>
        /// Brings a Value2 cell into one of the forms the writers accept. NaN and infinities become
        /// empty. Strings have lone surrogates replaced. Int32 values become CellError, because
        /// Value2 reports cell errors as integer codes. Anything else becomes invariant-culture
        /// text.
        /// </summary>
        private static object NormalizeValue(object value)
        {
            switch (value)
            {
                case null:
                    return null;
                case double d:
                    return double.IsNaN(d) || double.IsInfinity(d) ? null : value;
                case string text:
                    return WireText(text);
                case bool _:
                    return value;
                case int code:
                    return new CellError(code);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
            }
        }

        internal static string WireText(string text)
        {
            for (int i = 0; i < text.Length; i++)
            {
                if (!char.IsSurrogate(text[i]))
                {
                    continue;
                }
                if (char.IsHighSurrogate(text[i]) && i + 1 < text.Length && char.IsLowSurrogate(text[i + 1]))
                {
                    i++;
                    continue;
                }
                char[] chars = text.ToCharArray();
                for (int j = i; j < chars.Length; j++)
                {
                    if (!char.IsSurrogate(chars[j]))
                    {
                        continue;
                    }
                    if (char.IsHighSurrogate(chars[j]) && j + 1 < chars.Length && char.IsLowSurrogate(chars[j + 1]))
                    {
                        j++;
                    }
                    else
                    {
                        chars[j] = '\uFFFD';
                    }
                }
                return new string(chars);
            }
            return text;
        }

        private static bool Occupies(object value)
        {
            return value != null;
        }

        /// <summary>
        /// Cell errors never reach here, because WriteSheet writes them as "e" codes first.
        /// </summary>
        private static void WriteValue(Utf8JsonWriter w, object value)
        {
            switch (value)
            {
                case null:
                    w.WriteNullValue();
                    return;
                case double d:
                    w.WriteNumberValue(d);
                    return;
                case bool flag:
                    w.WriteBooleanValue(flag);
                    return;
                case string text:
                    w.WriteStringValue(text);
                    return;
                default:
                    throw new InvalidOperationException("Unnormalised snapshot value.");
            }
        }

        /// <summary>
        /// An inverted or empty rectangle gives 0 without a COM call.
        /// </summary>
        private static double CountA(Application app, Worksheet ws, int r1, int c1, int r2, int c2)
        {
            if (r1 <= r2 && c1 <= c2)
            {
                Range range = ws.Range[ws.Cells[r1, c1], ws.Cells[r2, c2]];
                return app.WorksheetFunction.CountA(range);
            }
            return 0d;
        }

        /// <summary>
        /// Clips a large used range to where content ends, for spill discovery. lossless is true
        /// only when the clip is proven or CountA finds nothing beyond it. ReadSheet then takes the
        /// clip without another check. Small ranges, or any failure, give the used range unchanged.
        /// </summary>
        private Range SpillDiscoveryRectangle(Worksheet ws, Range used, out bool lossless)
        {
            lossless = false;
            int firstRow = used.Row;
            int firstCol = used.Column;
            int rows = used.Rows.Count;
            int cols = used.Columns.Count;
            if ((long)rows * cols <= ClipThreshold)
            {
                return used;
            }
            try
            {
                int lastRow = firstRow + rows - 1;
                int lastCol = firstCol + cols - 1;
                (int, int)? end = ContentEnd(ws, firstRow, firstCol, lastRow, lastCol, out string how, out bool proven);
                if (end.HasValue)
                {
                    var (endRow, endCol) = end.Value;
                    if (endRow < lastRow || endCol < lastCol)
                    {
                        lossless = proven || Residue(ws.Application, ws, firstRow, firstCol, lastRow, lastCol, endRow, endCol) == 0d;
                        return ws.Range[ws.Cells[firstRow, firstCol], ws.Cells[endRow, endCol]];
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Info($"Spill discovery clip on '{ws.Name}' unavailable: {ex.Message}");
            }
            return used;
        }

        /// <summary>
        /// Counts content outside the clip: every row below endRow across all columns, plus the
        /// rows down to endRow right of endCol. Example: used 1-1000 × 1-50 with end (200,10)
        /// counts rows 201-1000 × 1-50 plus rows 1-200 × 11-50. The two parts do not overlap.
        /// </summary>
        private static double Residue(Application app, Worksheet ws, int firstRow, int firstCol, int lastRow, int lastCol, int endRow, int endCol)
        {
            ResidueCalls++;
            return CountA(app, ws, endRow + 1, firstCol, lastRow, lastCol) + CountA(app, ws, firstRow, endCol + 1, Math.Min(endRow, lastRow), lastCol);
        }

        /// <summary>
        /// Finds where content ends, reusing the remembered end for the same used range when it
        /// still checks out. No residue, plus a non-empty last row and last column, prove the end
        /// is still tight. A remembered empty range is confirmed with one CountA. Otherwise it
        /// measures again and remembers the result. proven is true whenever the result was checked.
        /// </summary>
        private (int, int)? ContentEnd(Worksheet ws, int firstRow, int firstCol, int lastRow, int lastCol, out string how, out bool proven)
        {
            Application app = ws.Application;
            string name = ws.Name;
            proven = false;
            if (_clipHints.TryGetValue(name, out ClipHint hint) && hint.Covers(firstRow, firstCol, lastRow, lastCol))
            {
                if (hint.End.HasValue)
                {
                    var (endRow, endCol) = hint.End.Value;
                    if (Residue(app, ws, firstRow, firstCol, lastRow, lastCol, endRow, endCol) == 0d
                        && CountA(app, ws, endRow, firstCol, endRow, endCol) > 0d
                        && CountA(app, ws, firstRow, endCol, endRow, endCol) > 0d)
                    {
                        how = "remembered end";
                        proven = true;
                        return (endRow, endCol);
                    }
                }
                else if (CountA(app, ws, firstRow, firstCol, lastRow, lastCol) == 0d)
                {
                    how = "remembered: empty";
                    return null;
                }
            }
            (int, int)? end = CountAEnd(app, ws, firstRow, firstCol, lastRow, lastCol, out how);
            proven = true;
            _clipHints[name] = new ClipHint(firstRow, firstCol, lastRow, lastCol, end);
            return end;
        }

        /// <summary>
        /// Finds the smallest bottom row holding all content, then the smallest right column within
        /// those rows, by binary search on CountA prefix counts. Every content cell ends up inside
        /// (firstRow..endRow, firstCol..endCol). An empty range returns null.
        /// </summary>
        internal static (int, int)? CountAEnd(Application app, Worksheet ws, int firstRow, int firstCol, int lastRow, int lastCol, out string how)
        {
            how = "measured by CountA";
            double total = CountA(app, ws, firstRow, firstCol, lastRow, lastCol);
            if (total == 0d)
            {
                return null;
            }
            int endRow = FirstTrue(firstRow, lastRow, k => CountA(app, ws, firstRow, firstCol, k, lastCol) >= total);
            int endCol = FirstTrue(firstCol, lastCol, k => CountA(app, ws, firstRow, firstCol, endRow, k) >= total);
            return (endRow, endCol);
        }

        /// <summary>
        /// Returns the smallest k in lo..hi where p turns true, assuming p is false and then true.
        /// It gallops by doubling, then bisects. hi is never probed, so hi comes back when no probe
        /// below it succeeds. Example: lo=1, hi=100, first true at 37: probes 1,2,4,...,64 hit at
        /// 64, then bisection between 32 and 64 finds 37. The long arithmetic keeps steps from
        /// overflowing.
        /// </summary>
        internal static int FirstTrue(int lo, int hi, Func<int, bool> p)
        {
            int below = lo - 1;
            int above = hi;
            for (long step = 1L; lo - 1L + step < hi; step *= 2L)
            {
                int probe = (int)(lo - 1L + step);
                if (p(probe))
                {
                    above = probe;
                    break;
                }
                below = probe;
            }
            while (above - below > 1)
            {
                int mid = below + (above - below) / 2;
                if (p(mid))
                {
                    above = mid;
                }
                else
                {
                    below = mid;
                }
            }
            return above;
        }

        /// <summary>
        /// Hidden formulas on a protected sheet are expected, so they log as info. Any other skip
        /// is logged as an error.
        /// </summary>
        private static void LogSkip(string sheet, string why, Exception ex)
        {
            string line = "Sheet '" + sheet + "' skipped — " + why + "; the rest of the workbook still syncs";
            if (why == "formulas hidden")
            {
                Log.Info(line);
                return;
            }
            Log.Error(line, ex);
        }

        /// <summary>
        /// A failing read counts as unprotected, so the skip is reported as "grid unreadable".
        /// </summary>
        private static bool SheetIsProtected(Worksheet ws)
        {
            try
            {
                return ws.ProtectContents;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Re-reads only Value2 over the rectangle stored in the basis, reusing its formulas,
        /// formats, merges and arrays. (false, null) sends the caller to a full read, and happens
        /// when the used range moved, the grid is unreadable, constants changed, or COM fails. Any
        /// bytes already written are cut back first.
        /// </summary>
        private (bool, CachedSheet) ReadValuesOnly(Worksheet ws, CachedSheet prior, ValuesBasis b, Stream output, HiddenRuns hidden = null)
        {
            Stopwatch phase = PhaseLog ? Stopwatch.StartNew() : null;
            string name = ws.Name;
            long mark = output.Length;
            try
            {
                Range used = ws.UsedRange;
                if (used.Row != b.UrRow || used.Column != b.UrCol || used.Rows.Count != b.UrRows || used.Columns.Count != b.UrCols)
                {
                    Log.Info($"[values-only] '{name}' used range moved — full read");
                    return (false, null);
                }
                Range rect = ws.Range[ws.Cells[b.FirstRow, b.FirstCol], ws.Cells[b.FirstRow + b.Rows - 1, b.FirstCol + b.Cols - 1]];
                object raw = rect.Value2;
                object[,] values = As2D(raw, b.Rows, b.Cols);
                if (values == null)
                {
                    return (false, null);
                }
                // Constants that changed with no SheetChange mean formulas may no longer line up
                // with the stored mask.
                if (ConstDigest(b.Formulas, b.Mask, values, b.Rows, b.Cols) != b.ConstDigest)
                {
                    Log.Info($"[values-only] '{name}' constants moved with no SheetChange (a sort, or an edit with events off) — full read");
                    return (false, null);
                }
                string hash = HiddenHash(ArraysHash(HashGrids(name, b.Formulas, b.Mask, values, b.Formats, b.Merges, b.Rows, b.Cols, b.FirstRow, b.FirstCol, b.DeclaredRows, b.DeclaredCols), b.Arrays, b.ArraysUnread), hidden);
                bool send = prior.Hash != hash;
                if (send)
                {
                    WriteSheet(output, name, hash, b.Formulas, b.Mask, values, b.Formats, b.Merges, b.Rows, b.Cols, b.FirstRow, b.FirstCol, b.DeclaredRows, b.DeclaredCols, b.Arrays, b.ArraysUnread, hidden, null);
                }
                if (phase != null)
                {
                    Log.Info($"[phase] sheet '{name}' {b.Rows}x{b.Cols} values-only sent={send} total={phase.ElapsedMilliseconds}");
                }
                ValuesOnlyTaken++;
                // The basis is kept as it was, so further recalculations can take this path again.
                return (send, new CachedSheet(hash, b, new ReadShape(b.UrRow, b.UrCol, b.UrRows, b.UrCols, b.FirstRow, b.FirstCol, b.Rows, b.Cols)));
            }
            catch (Exception ex)
            {
                output.SetLength(mark);
                Log.Info($"[values-only] '{name}' unavailable ({ex.Message}) — full read");
                return (false, null);
            }
        }

        /// <summary>
        /// Hashes only the non-formula cells, by position within the block. Recalculated results do
        /// not affect it, so a difference means constants moved or changed. NormalizeValue yields
        /// only these four kinds besides null.
        /// </summary>
        private static ulong ConstDigest(object[,] formulas, bool[,] mask, object[,] values, int rows, int cols)
        {
            ulong h = HashSeed;
            ulong count = 0UL;
            for (int r = 1; r <= rows; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    if (IsFormula(formulas, mask, r, c))
                    {
                        continue;
                    }
                    object value = NormalizeValue(values[r, c]);
                    if (value == null)
                    {
                        continue;
                    }
                    count++;
                    h = HashStep(h, (ulong)r);
                    h = HashStep(h, (ulong)c);
                    switch (value)
                    {
                        case double d:
                            h = HashStep(h, 1UL);
                            h = HashStep(h, (ulong)BitConverter.DoubleToInt64Bits(d));
                            break;
                        case bool flag:
                            h = HashStep(h, 2UL);
                            h = HashStep(h, flag ? 1UL : 0UL);
                            break;
                        case string text:
                            h = HashStep(h, 3UL);
                            h = HashStep(h, (ulong)text.Length);
                            foreach (char ch in text)
                            {
                                h = HashStep(h, ch);
                            }
                            break;
                        case CellError error:
                            h = HashStep(h, 4UL);
                            h = HashStep(h, (ulong)error.Code);
                            break;
                    }
                }
            }
            return HashStep(h, count);
        }

        /// <summary>
        /// Reads HasSpill by late binding. Only a definite false counts as no spill, so a failure
        /// or a missing member keeps the values-only basis off.
        /// </summary>
        private static bool NoSpill(Range acq)
        {
            try
            {
                object hasSpill = acq.GetType().InvokeMember("HasSpill", System.Reflection.BindingFlags.GetProperty, null, acq, null);
                return hasSpill is bool spills && !spills;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads one sheet in full: it clips large used ranges, reads values, classifies formulas,
        /// reads formats, merges and arrays, hashes, and writes a payload when it must. It returns
        /// (sent, cache entry, skip reason). A non-null reason means the sheet was skipped and
        /// nothing it wrote counts.
        /// </summary>
        private (bool, CachedSheet, string) ReadSheet(Worksheet ws, bool forceSend, Stream output, bool formatsSuspect = true, List<MergeRect> formatTargets = null, ReferenceMetadata.SheetState referenceMetadata = null, Range spillDiscoveryRectangle = null, bool spillDiscoveryLossless = false, Range discoveryUsedRange = null, bool formatsWanted = true, HiddenRuns hidden = null)
        {
            Stopwatch phase = PhaseLog ? Stopwatch.StartNew() : null;
            StringBuilder marks = phase == null ? null : new StringBuilder();
            void Mark(string what)
            {
                if (phase != null)
                {
                    marks.Append(' ').Append(what).Append('=').Append(phase.ElapsedMilliseconds);
                }
            }
            var unsettled = new List<(int, int, int)>();
            string classificationUnread = null;
            // Reuses the used range the metadata read already fetched, so both see the same
            // bounds.
            Range used = discoveryUsedRange ?? ws.UsedRange;
            int rows = used.Rows.Count;
            int cols = used.Columns.Count;
            int firstRow = used.Row;
            int firstCol = used.Column;
            int declaredRows = rows;
            int declaredCols = cols;
            Range rect = used;
            if ((long)rows * cols > ClipThreshold)
            {
                try
                {
                    int lastRow = firstRow + rows - 1;
                    int lastCol = firstCol + cols - 1;
                    (int, int)? end;
                    string how;
                    bool proven;
                    // A lossless spill-discovery clip with the same origin that is strictly
                    // smaller than the used range is taken as the content end, with no new CountA.
                    if (spillDiscoveryLossless
                        && spillDiscoveryRectangle != null
                        && spillDiscoveryRectangle.Row == firstRow
                        && spillDiscoveryRectangle.Column == firstCol
                        && spillDiscoveryRectangle.Rows.Count <= rows
                        && spillDiscoveryRectangle.Columns.Count <= cols
                        && (spillDiscoveryRectangle.Rows.Count < rows || spillDiscoveryRectangle.Columns.Count < cols))
                    {
                        end = (firstRow + spillDiscoveryRectangle.Rows.Count - 1, firstCol + spillDiscoveryRectangle.Columns.Count - 1);
                        how = "spill discovery proof";
                        proven = true;
                    }
                    else
                    {
                        end = ContentEnd(ws, firstRow, firstCol, lastRow, lastCol, out how, out proven);
                    }
                    Mark("content_end");
                    // Every known spill extends the clip, so spilled cells are read. Growing the
                    // clip voids the proof, and the residue below is then measured.
                    if (end.HasValue && referenceMetadata != null)
                    {
                        var (endRow, endCol) = end.Value;
                        foreach (ReferenceMetadata.Spill spill in referenceMetadata.Spills)
                        {
                            int spillRow = Math.Max(endRow, spill.rect[2]);
                            int spillCol = Math.Max(endCol, spill.rect[3]);
                            if (spillRow != endRow || spillCol != endCol)
                            {
                                proven = false;
                            }
                            endRow = spillRow;
                            endCol = spillCol;
                            end = (endRow, endCol);
                        }
                    }
                    if (end.HasValue)
                    {
                        var (clipRow, clipCol) = end.Value;
                        if (clipRow < lastRow || clipCol < lastCol)
                        {
                            // A proven end needs no residue check. Anything else found beyond the
                            // clip makes the read fall back to the unclipped range.
                            double residue = proven ? 0d : Residue(ws.Application, ws, firstRow, firstCol, lastRow, lastCol, clipRow, clipCol);
                            Mark("residue");
                            if (residue == 0d)
                            {
                                rect = ws.Range[ws.Cells[firstRow, firstCol], ws.Cells[clipRow, clipCol]];
                                rows = clipRow - firstRow + 1;
                                cols = clipCol - firstCol + 1;
                                Log.Info($"Sheet '{ws.Name}' clipped to content: {declaredRows}x{declaredCols} claimed -> {rows}x{cols} read ({how})");
                            }
                            else
                            {
                                // A clip that failed its check is forgotten, so the next read
                                // measures again.
                                _clipHints.Remove(ws.Name);
                                Log.Info($"Sheet '{ws.Name}' clip abstained: content ends at row {clipRow}/col {clipCol} ({how}) but CountA found {residue} beyond it — reading unclipped");
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    _clipHints.Remove(ws.Name);
                    Log.Error($"Sheet '{ws.Name}' clip probe failed — reading unclipped", ex);
                }
            }
            // Uses the clipped size, so a sheet with a huge empty used range still syncs.
            if ((long)rows * cols > MaxCellsPerSheet)
            {
                return (false, null, $"{ws.Name} ({declaredRows}x{declaredCols})");
            }
            object rawValues;
            try
            {
                rawValues = rect.Value2;
                Mark("value2");
            }
            catch (Exception ex)
            {
                // A failing read on a protected sheet is treated as hidden formulas. Otherwise the
                // grid is unreadable. Either way the sheet is skipped.
                string why = SheetIsProtected(ws) ? "formulas hidden" : "grid unreadable";
                LogSkip(ws.Name, why, ex);
                return (false, null, ws.Name + " (" + why + ")");
            }
            object[,] formulas = null;
            bool[,] mask = null;
            bool formulasRead = false;
            object hasFormula;
            try
            {
                // HasFormula gives true when every cell has a formula, false when none does, and a
                // non-bool when the range is mixed.
                hasFormula = rect.HasFormula;
            }
            catch
            {
                hasFormula = null;
            }
            // No formulas at all: formulas and mask stay null, and every cell is sent as a value.
            if (hasFormula is bool anyFormula && !anyFormula)
            {
                formulasRead = true;
            }
            else if ((long)rows * cols >= PerAreaFormulaThreshold && !(hasFormula is bool))
            {
                try
                {
                    // 1-based grids sized to the rectangle. Only cells inside formula blocks get
                    // text and a true mask bit.
                    var areaFormulas = new object[rows + 1, cols + 1];
                    var areaMask = new bool[rows + 1, cols + 1];
                    foreach (var (area, top, left, areaRows, areaCols) in FormulaBlocks(rect, rows, cols))
                    {
                        object[,] block = As2D(FormulaAccessor.Read(area), areaRows, areaCols) ?? throw new InvalidOperationException("formula area unreadable");
                        for (int r = 0; r < areaRows; r++)
                        {
                            for (int c = 0; c < areaCols; c++)
                            {
                                areaFormulas[top + r, left + c] = block[r + 1, c + 1];
                                areaMask[top + r, left + c] = true;
                            }
                        }
                    }
                    formulas = areaFormulas;
                    mask = areaMask;
                    formulasRead = true;
                }
                catch (Exception ex)
                {
                    // A failed block read falls back to one whole-rectangle read below.
                    Log.Info($"Sheet '{ws.Name}' per-area formula read unavailable ({ex.Message}) — reading whole rectangle");
                }
            }
            if (!formulasRead)
            {
                object rawFormulas;
                try
                {
                    rawFormulas = FormulaAccessor.Read(rect);
                }
                catch (Exception ex)
                {
                    string why = SheetIsProtected(ws) ? "formulas hidden" : "grid unreadable";
                    LogSkip(ws.Name, why, ex);
                    return (false, null, ws.Name + " (" + why + ")");
                }
                formulas = As2D(rawFormulas, rows, cols);
                if (formulas == null)
                {
                    Log.Error($"Sheet '{ws.Name}' skipped — formula grid unreadable; the rest of the workbook still syncs", new InvalidOperationException("Range.Formula returned " + (rawFormulas?.GetType().Name ?? "null")));
                    return (false, null, ws.Name + " (formula grid unreadable)");
                }
                try
                {
                    // Builds the mask from the formula text, HasFormula and values. Unsettled
                    // cells are collected instead of failing the sheet.
                    mask = FormulaMask(ws, rect, formulas, rows, cols, firstRow, firstCol, hasFormula, As2D(rawValues, rows, cols), unsettled);
                    if (unsettled.Count > 0)
                    {
                        long cells = unsettled.Sum(u => (long)(u.Item3 - u.Item2 + 1));
                        // Each unsettled entry is (column, first row, last row), relative to the
                        // rectangle. The first one locates the A1 address in the message.
                        var (col, row, _) = unsettled[0];
                        classificationUnread = $"{cells:N0} cell(s) could not be told apart as formula or text, from {CellGeometry.A1(firstRow + row - 1, firstCol + col - 1)}";
                        _classificationRetry.Add(ws.Name);
                        Log.Error($"Sheet '{ws.Name}': {classificationUnread} - sent as their values; the rest of the sheet syncs", null);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error($"Sheet '{ws.Name}' skipped — formula classification unreadable; the rest of the workbook still syncs", ex);
                    return (false, null, ws.Name + " (formula classification unreadable)");
                }
            }
            Mark("formulas");
            object formats;
            try
            {
                // A uniform rectangle returns one string. A mixed or failed read gives null, which
                // goes down the mixed-format path.
                formats = rect.NumberFormat;
            }
            catch
            {
                formats = null;
            }
            object[,] values = As2D(rawValues, rows, cols);
            if (values == null)
            {
                Log.Error($"Sheet '{ws.Name}' skipped — value grid unreadable; the rest of the workbook still syncs", new InvalidOperationException("Range.Value2 returned " + (rawValues?.GetType().Name ?? "null")));
                return (false, null, ws.Name + " (value grid unreadable)");
            }
            // The content keys feed both the format hint and the structure hint, which use them to
            // tell whether content moved since the last read.
            ulong[,] keys = CellKeys(formulas, mask, values, rows, cols);
            string formatsHow = "uniform";
            if (formats is string uniform)
            {
                // The uniform code is remembered, so VerifyFormats can check it later with a
                // single probe.
                _uniformFormats[ws.Name] = (firstRow, firstCol, rows, cols, uniform);
            }
            else
            {
                _uniformFormats.Remove(ws.Name);
            }
            // Mixed formats are not read until WantFormats asks, which keeps syncs cheap. The
            // payload marks them as unread.
            if (!(formats is string) && !formatsWanted)
            {
                formats = FormatsUnread.Instance;
                formatsHow = "deferred";
                FormatsDeferred++;
            }
            else if (!(formats is string))
            {
                formats = MixedFormats(ws, firstRow, firstCol, rows, cols, keys, formatsSuspect, formatTargets, out formatsHow);
            }
            else
            {
                _formatHints.Remove(ws.Name);
            }
            Mark("formats_" + formatsHow);
            List<MergeRect> merges;
            List<MergeRect> arrays;
            string arraysUnread;
            bool arraysWithheld;
            // Merges and arrays are reused only when formats are not suspect, there are no
            // targets, the rectangle and every content key match, and arrays were not withheld
            // during a command.
            if (!formatsSuspect
                && formatTargets == null
                && _structureHints.TryGetValue(ws.Name, out StructureHint structure)
                && structure.Covers(firstRow, firstCol, rows, cols)
                && SameKeys(structure.Keys, keys)
                && (!structure.ArraysWithheld || !ExcelRepeat.InCommand))
            {
                merges = structure.Merges;
                arrays = structure.Arrays;
                arraysUnread = structure.ArraysUnread;
                arraysWithheld = structure.ArraysWithheld;
                Mark("arrays_reused");
            }
            else
            {
                StructureReads++;
                merges = ReadMerges(ws, rect);
                // Without a mask there are no formulas, so there can be no array blocks to read.
                if (mask != null)
                {
                    (arrays, arraysUnread, arraysWithheld) = ReadArrays(ws, rect);
                }
                else
                {
                    arrays = new List<MergeRect>();
                    arraysUnread = null;
                    arraysWithheld = false;
                }
                Mark("arrays");
            }
            // Stored after every read, so the next read can compare against this one.
            _structureHints[ws.Name] = new StructureHint
            {
                FirstRow = firstRow,
                FirstCol = firstCol,
                Rows = rows,
                Cols = cols,
                Keys = keys,
                Merges = merges,
                Arrays = arrays,
                ArraysUnread = arraysUnread,
                ArraysWithheld = arraysWithheld
            };
            string hash = HiddenHash(ArraysHash(HashGrids(ws.Name, formulas, mask, values, formats, merges, rows, cols, firstRow, firstCol, declaredRows, declaredCols), arrays, arraysUnread), hidden);
            Mark("hash");
            // A forced send, a sheet missing from the cache, or a different hash all cause a
            // payload to be written.
            bool send = forceSend || !_sheets.TryGetValue(ws.Name, out CachedSheet cached) || cached.Hash != hash;
            if (send)
            {
                WriteSheet(output, ws.Name, hash, formulas, mask, values, formats, merges, rows, cols, firstRow, firstCol, declaredRows, declaredCols, arrays, arraysUnread, hidden, classificationUnread);
                Mark("serialize");
            }
            ValuesBasis basis = null;
            // A basis is kept only when the rectangle has no spill, since a spill could change the
            // cells that hold values.
            if (ValuesOnlyReads && NoSpill(rect))
            {
                basis = new ValuesBasis
                {
                    Formulas = formulas,
                    Mask = mask,
                    Formats = formats,
                    Merges = merges,
                    Arrays = arrays,
                    ArraysUnread = arraysUnread,
                    Rows = rows,
                    Cols = cols,
                    FirstRow = firstRow,
                    FirstCol = firstCol,
                    DeclaredRows = declaredRows,
                    DeclaredCols = declaredCols,
                    UrRow = firstRow,
                    UrCol = firstCol,
                    UrRows = declaredRows,
                    UrCols = declaredCols,
                    ConstDigest = ConstDigest(formulas, mask, values, rows, cols)
                };
            }
            Mark("basis");
            if (phase != null)
            {
                Log.Info($"[phase] sheet '{ws.Name}' {rows}x{cols} sent={send}{marks}");
            }
            // The shape records the used range's origin and declared size, compared later by
            // ReturnPlan, together with the clipped read rectangle.
            return (send, new CachedSheet(hash, basis, new ReadShape(firstRow, firstCol, declaredRows, declaredCols, firstRow, firstCol, rows, cols)), null);
        }

        /// <summary>
        /// Writes one sheet object into the output. Only formula cells and non-empty cells are
        /// listed. Formula and format strings go into a shared pool and are referenced by index.
        /// Errors are sent as codes. Then come the read rectangle, merges, arrays and any warnings.
        /// </summary>
        private static void WriteSheet(Stream output, string name, string hash, object[,] formulas, bool[,] mask, object[,] values, object formats, IReadOnlyList<MergeRect> merges, int rows, int cols, int firstRow, int firstCol, int declaredRows, int declaredCols, IReadOnlyList<MergeRect> arrays, string arraysUnread, HiddenRuns hidden = null, string classificationUnread = null)
        {
            // Disposing the writer flushes it into the stream, so the sheet's bytes are in place
            // before the caller checks its length.
            using (var writer = new Utf8JsonWriter(output))
            {
                writer.WriteStartObject();
                writer.WriteString("name", name);
                writer.WriteString("hash", hash);
                writer.WriteNumber("first_row", firstRow);
                writer.WriteNumber("first_col", firstCol);
                writer.WriteNumber("rows", rows);
                writer.WriteNumber("cols", cols);
                writer.WriteString("provenance", "typed");
                if (formats is FormatsUnread)
                {
                    writer.WriteBoolean("formats_unread", true);
                }
                if (hidden != null)
                {
                    HiddenRuns.Write(writer, "hidden_rows", hidden.Rows);
                    HiddenRuns.Write(writer, "hidden_cols", hidden.Cols);
                }
                var pool = new List<string>();
                var poolIndex = new Dictionary<string, int>(StringComparer.Ordinal);
                // Gives each distinct string one pool index, so repeated formulas and formats are
                // sent once.
                int Intern(string text)
                {
                    if (poolIndex.TryGetValue(text, out int at))
                    {
                        return at;
                    }
                    at = pool.Count;
                    pool.Add(text);
                    poolIndex[text] = at;
                    return at;
                }
                writer.WritePropertyName("cells");
                writer.WriteStartArray();
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        bool isFormula = IsFormula(formulas, mask, r, c);
                        object value = NormalizeValue(values != null ? values[r, c] : null);
                        // Empty cells without a formula are left out, so receivers must treat
                        // absent cells as empty.
                        if (!isFormula && !Occupies(value))
                        {
                            continue;
                        }
                        writer.WriteStartObject();
                        writer.WriteNumber("r", firstRow + r - 1);
                        writer.WriteNumber("c", firstCol + c - 1);
                        if (isFormula)
                        {
                            writer.WriteNumber("f", Intern(WireText((string)formulas[r, c])));
                        }
                        // An error cell sends its code as "e" instead of a "v" value.
                        if (value is CellError error)
                        {
                            writer.WriteNumber("e", error.Code);
                        }
                        else if (Occupies(value))
                        {
                            writer.WritePropertyName("v");
                            WriteValue(writer, value);
                        }
                        string format = FormatAt(formats, r, c);
                        // General and empty formats are not sent, matching how HashGrids treats
                        // them.
                        if (!string.IsNullOrEmpty(format) && format != "General")
                        {
                            writer.WriteNumber("n", Intern(format));
                        }
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();
                writer.WritePropertyName("pool");
                writer.WriteStartArray();
                foreach (string text in pool)
                {
                    writer.WriteStringValue(text);
                }
                writer.WriteEndArray();
                // The rectangle actually read, which after clipping can be smaller than the used
                // range.
                writer.WritePropertyName("acquired");
                writer.WriteStartObject();
                writer.WriteNumber("r1", firstRow);
                writer.WriteNumber("c1", firstCol);
                writer.WriteNumber("r2", firstRow + rows - 1);
                writer.WriteNumber("c2", firstCol + cols - 1);
                writer.WriteEndObject();
                writer.WritePropertyName("merged_ranges");
                writer.WriteStartArray();
                foreach (MergeRect merge in merges)
                {
                    writer.WriteStartObject();
                    writer.WriteNumber("r1", merge.R1);
                    writer.WriteNumber("c1", merge.C1);
                    writer.WriteNumber("r2", merge.R2);
                    writer.WriteNumber("c2", merge.C2);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();
                if (arrays.Count > 0)
                {
                    writer.WritePropertyName("arrays");
                    writer.WriteStartArray();
                    foreach (MergeRect array in arrays)
                    {
                        writer.WriteStartObject();
                        writer.WriteNumber("r1", array.R1);
                        writer.WriteNumber("c1", array.C1);
                        writer.WriteNumber("r2", array.R2);
                        writer.WriteNumber("c2", array.C2);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                if (arraysUnread != null || classificationUnread != null)
                {
                    writer.WritePropertyName("warnings");
                    writer.WriteStartArray();
                    // Each warning repeats its reason as both the opaque tag's reason and the
                    // detail.
                    foreach (var (kind, reason) in new[] { ("arrays-unread", arraysUnread), ("formula-class-unread", classificationUnread) })
                    {
                        if (reason == null)
                        {
                            continue;
                        }
                        writer.WriteStartObject();
                        writer.WriteString("kind", kind);
                        writer.WritePropertyName("tag");
                        writer.WriteStartObject();
                        writer.WriteString("tag", "opaque");
                        writer.WriteString("reason", reason);
                        writer.WriteEndObject();
                        writer.WriteString("detail", reason);
                        writer.WriteEndObject();
                    }
                    writer.WriteEndArray();
                }
                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// Returns null when no cell's text starts with '=', and an empty or full mask when
        /// HasFormula answered false or true. Otherwise each column is classified through
        /// ClassifyFormulas. A failure that cannot be collected as unsettled throws, and ReadSheet
        /// then skips the sheet.
        /// </summary>
        private static bool[,] FormulaMask(Worksheet ws, Range ur, object[,] formulas, int rows, int cols, int firstRow, int firstCol, object hasFormula, object[,] values, List<(int, int, int)> unsettled)
        {
            if (formulas == null)
            {
                return null;
            }
            bool anyFormula = false;
            for (int r = 1; r <= rows && !anyFormula; r++)
            {
                for (int c = 1; c <= cols; c++)
                {
                    if (formulas[r, c] is string text && text.Length > 1 && text[0] == '=')
                    {
                        anyFormula = true;
                        break;
                    }
                }
            }
            if (!anyFormula)
            {
                return null;
            }
            var mask = new bool[rows + 1, cols + 1];
            if (hasFormula is bool all)
            {
                if (!all)
                {
                    return mask;
                }
                for (int r = 1; r <= rows; r++)
                {
                    for (int c = 1; c <= cols; c++)
                    {
                        mask[r, c] = true;
                    }
                }
                return mask;
            }
            // The callback reads HasFormula over one column slice, given in rectangle coordinates.
            if (ClassifyFormulas(formulas, values, mask, rows, cols, (c, r1, r2) =>
            {
                Range column = ws.Range[ws.Cells[firstRow + r1 - 1, firstCol + c - 1], ws.Cells[firstRow + r2 - 1, firstCol + c - 1]];
                return column.HasFormula;
            }, out string why, unsettled))
            {
                return mask;
            }
            throw new InvalidOperationException("formula classification unreadable for '" + SafeSheetName(ws) + "': " + why);
        }

        /// <summary>
        /// Splits the rectangle into blocks that are entirely formulas, reading HasFormula and
        /// halving the longer side on a mixed answer. A 1000×10 rectangle splits into rows first.
        /// Blocks with no formulas are dropped. More than 200,000 reads, or a single cell with no
        /// verdict, throws.
        /// </summary>
        private static List<(Range, int, int, int, int)> FormulaBlocks(Range area, int rows, int cols)
        {
            var found = new List<(Range, int, int, int, int)>();
            int reads = 0;
            void Split(int r, int c, int nr, int nc)
            {
                if (++reads > MaxHasFormulaReads)
                {
                    throw new InvalidOperationException("formula-area read budget ran out");
                }
                Range block = ((Range)area.Cells[r, c]).Resize[nr, nc];
                object verdict = block.HasFormula;
                if (verdict is bool yes)
                {
                    if (yes)
                    {
                        found.Add((block, r, c, nr, nc));
                    }
                    return;
                }
                if (nr == 1 && nc == 1)
                {
                    throw new InvalidOperationException("HasFormula gave no verdict on a cell");
                }
                if (nr >= nc)
                {
                    int half = nr / 2;
                    Split(r, c, half, nc);
                    Split(r + half, c, nr - half, nc);
                    return;
                }
                int halfCols = nc / 2;
                Split(r, c, nr, halfCols);
                Split(r, c + halfCols, nr, nc - halfCols);
            }
            Split(1, 1, rows, cols);
            return found;
        }

        /// <summary>
        /// Decides which '='-text cells are formulas. A cell whose value differs from its text must
        /// be a formula. A cell whose value equals its text could be either, and runs of such cells
        /// in a column are settled with HasFormula, bisecting whenever the answer is mixed. It
        /// returns false with a reason when a run cannot be settled and there is no unsettled list.
        /// </summary>
        internal static bool ClassifyFormulas(object[,] formulas, object[,] values, bool[,] mask, int rows, int cols, Func<int, int, int, object> hasFormula, out string why, List<(int, int, int)> unsettled = null)
        {
            int reads = 0;
            string failure = null;
            bool Ambiguous(int r, int c)
            {
                // Without values, every candidate is ambiguous and must be settled through
                // HasFormula.
                if (!(formulas[r, c] is string formula) || formula.Length <= 1 || formula[0] != '=')
                {
                    return false;
                }
                if (values != null)
                {
                    return values[r, c] is string value && string.Equals(value, formula, StringComparison.Ordinal);
                }
                return true;
            }
            // With a list, unsettled runs are recorded and classification continues, leaving them
            // as text. Without one, the failure stops everything.
            bool Unsettled(int col, int r1, int r2, string reason)
            {
                if (unsettled == null)
                {
                    failure = reason;
                    return false;
                }
                unsettled.Add((col, r1, r2));
                return true;
            }
            // Settles one column run. It stops when a failure is recorded or the read budget runs
            // out. True marks the whole run, false leaves it as text, and no verdict bisects. An
            // exception bisects only when unsettled runs are being collected.
            bool Settle(int col, int r1, int r2)
            {
                if (failure != null)
                {
                    return false;
                }
                if (++reads > MaxHasFormulaReads)
                {
                    return Unsettled(col, r1, r2, $"the {MaxHasFormulaReads:N0}-read budget ran out");
                }
                int mid = r1 + (r2 - r1) / 2;
                object verdict;
                try
                {
                    verdict = hasFormula(col, r1, r2);
                }
                catch (Exception ex)
                {
                    if (unsettled != null && r1 < r2)
                    {
                        return Settle(col, r1, mid) && Settle(col, mid + 1, r2);
                    }
                    return Unsettled(col, r1, r2, "HasFormula failed (" + ex.Message + ")");
                }
                if (verdict is bool yes)
                {
                    if (yes)
                    {
                        for (int r = r1; r <= r2; r++)
                        {
                            mask[r, col] = true;
                        }
                    }
                    return true;
                }
                if (r1 == r2)
                {
                    return Unsettled(col, r1, r2, "HasFormula gave no verdict on a single cell");
                }
                return Settle(col, r1, mid) && Settle(col, mid + 1, r2);
            }
            // Scans each column top to bottom, grouping consecutive ambiguous cells so that one
            // HasFormula read can settle a whole run.
            for (int col = 1; col <= cols; col++)
            {
                int row = 1;
                while (row <= rows)
                {
                    if (!IsCandidate(formulas[row, col]))
                    {
                        row++;
                    }
                    else if (!Ambiguous(row, col))
                    {
                        mask[row, col] = true;
                        row++;
                    }
                    else
                    {
                        int start = row;
                        while (row <= rows && Ambiguous(row, col))
                        {
                            row++;
                        }
                        if (!Settle(col, start, row - 1))
                        {
                            why = failure ?? "a HasFormula read failed";
                            return false;
                        }
                    }
                }
            }
            why = "";
            return true;
        }

        /// <summary>
        /// The same '=' test as IsFormula, without the mask.
        /// </summary>
        private static bool IsCandidate(object text)
        {
            return text is string s && s.Length > 1 && s[0] == '=';
        }

        /// <summary>
        /// Value2 on a single cell returns a scalar. It is wrapped in a 2×2 array so it can be
        /// indexed [1,1] like Excel's 1-based grids. A multi-cell grid is returned as it is.
        /// Anything else gives null, and callers treat that as unreadable.
        /// </summary>
        internal static object[,] As2D(object raw, int rows, int cols)
        {
            if (raw is object[,] grid)
            {
                return grid;
            }
            if (rows == 1 && cols == 1)
            {
                var single = new object[2, 2];
                single[1, 1] = raw;
                return single;
            }
            return null;
        }

        /// <summary>
        /// What a sync keeps per sheet: the hash that decides re-sending, the basis for values-only
        /// reads, and the read shape for ReturnPlan.
        /// </summary>
        private sealed class CachedSheet
        {
            public CachedSheet(string hash, ValuesBasis basis = null, ReadShape? shape = null)
            {
                Hash = hash;
                Basis = basis;
                Shape = shape;
            }

            public string Hash { get; }

            public ReadShape? Shape { get; }

            public ValuesBasis Basis { get; }
        }

        /// <summary>
        /// Ur* hold the used range's origin and declared size. R1..C2 are the inclusive bounds of
        /// the rectangle read, computed from its origin and size.
        /// </summary>
        internal readonly struct ReadShape
        {
            internal readonly int UrRow;
            internal readonly int UrCol;
            internal readonly int UrRows;
            internal readonly int UrCols;
            internal readonly int R1;
            internal readonly int C1;
            internal readonly int R2;
            internal readonly int C2;

            internal ReadShape(int urRow, int urCol, int urRows, int urCols, int r1, int c1, int rows, int cols)
            {
                UrRow = urRow;
                UrCol = urCol;
                UrRows = urRows;
                UrCols = urCols;
                R1 = r1;
                C1 = c1;
                R2 = r1 + rows - 1;
                C2 = c1 + cols - 1;
            }
        }

        /// <summary>
        /// Everything a values-only read reuses from the last full read. Ur* must match the live
        /// used range, and ConstDigest must match the new values, for it to apply.
        /// </summary>
        private sealed class ValuesBasis
        {
            internal object[,] Formulas;
            internal bool[,] Mask;
            internal object Formats;
            internal string ArraysUnread;
            internal int Rows;
            internal int Cols;
            internal int FirstRow;
            internal int FirstCol;
            internal int DeclaredRows;
            internal int DeclaredCols;
            internal int UrRow;
            internal int UrCol;
            internal int UrRows;
            internal int UrCols;
            internal ulong ConstDigest;
            internal IReadOnlyList<MergeRect> Merges = Array.Empty<MergeRect>();
            internal IReadOnlyList<MergeRect> Arrays = Array.Empty<MergeRect>();
        }

        /// <summary>
        /// All sync state for one book. AllDirty starts true, so the first sync is always full.
        /// Cached, Skipped and Dropped are replaced only by Accept.
        /// </summary>
        private sealed class BookState
        {
            internal string AcceptedAs;
            internal string AcceptedVersion;
            internal string AcceptedTail;
            internal string AcceptedJson;
            internal string SkipReply;
            internal long Epoch;
            internal HashSet<string> Loaded;
            internal bool HiddenWanted;
            internal bool HiddenProbe;
            internal List<string> AcceptedOrder;
            internal Dictionary<string, Worksheet> SheetObjects;
            internal bool AllDirty = true;
            internal readonly Dictionary<string, CachedSheet> Cached = new Dictionary<string, CachedSheet>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, string> Skipped = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Dropped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, ClipHint> ClipHints = new Dictionary<string, ClipHint>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, FormatHint> FormatHints = new Dictionary<string, FormatHint>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, (int, int, int, int, string)> UniformFormats = new Dictionary<string, (int, int, int, int, string)>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, StructureHint> StructureHints = new Dictionary<string, StructureHint>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> Dirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> CalcDirty = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> FormatSuspect = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal readonly Dictionary<string, List<MergeRect>> FormatTargets = new Dictionary<string, List<MergeRect>>(StringComparer.OrdinalIgnoreCase);
            internal Dictionary<string, ReferenceMetadata.SheetState> RefMeta = new Dictionary<string, ReferenceMetadata.SheetState>(StringComparer.OrdinalIgnoreCase);
            internal readonly HashSet<string> FormatsWanted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            internal Dictionary<string, HiddenRuns> HiddenAccepted = new Dictionary<string, HiddenRuns>(StringComparer.OrdinalIgnoreCase);
            internal readonly List<string> SkippedSheets = new List<string>();
            internal readonly List<string> SkippedNames = new List<string>();

            internal BookState(string id)
            {
                Id = id;
            }

            internal string Id { get; }

            /// <summary>
            /// Any sheet or book mark still waiting for a sync.
            /// </summary>
            internal bool Pending => AllDirty || Dirty.Count > 0 || CalcDirty.Count > 0;
        }

        /// <summary>
        /// Thrown when the epoch moved during a read. EngineChanged records whether the engine may
        /// already have applied the update, which decides whether the retry must be full.
        /// </summary>
        internal sealed class EpochMoved : InvalidOperationException
        {
            internal readonly bool EngineChanged;

            internal EpochMoved(bool engineChanged)
                : base("The workbook changed while cymelor was reading it; retry the operation.")
            {
                EngineChanged = engineChanged;
            }
        }

        /// <summary>
        /// A memo of names JSON and reference metadata that is valid only between Open and Close.
        /// Entries are keyed by book, and for metadata by sheet, and they hit only for the same
        /// epoch. Release drops it all. Close logs how many reads were saved.
        /// </summary>
        internal static class SettleMemo
        {
            private static bool _open;
            private static int _syncs;
            private static int _namesSaved;
            private static int _tablesSaved;
            private static int _spillsSaved;
            private static int _drops;
            private static int _lines;
            private static long _lastLineMs;
            private static long _totalSettles;
            private static long _totalNames;
            private static long _totalTables;
            private static long _totalSpills;
            /// <summary>
            /// Per book: the epoch, the anchor, the names JSON and the name count.
            /// </summary>
            private static readonly Dictionary<string, (long, (int, int)?, string, int)> _names = new Dictionary<string, (long, (int, int)?, string, int)>(StringComparer.Ordinal);
            /// <summary>
            /// Per book and sheet: the epoch, the previous state the read started from, and the
            /// state it produced.
            /// </summary>
            private static readonly Dictionary<string, (long, ReferenceMetadata.SheetState, ReferenceMetadata.SheetState)> _meta = new Dictionary<string, (long, ReferenceMetadata.SheetState, ReferenceMetadata.SheetState)>(StringComparer.Ordinal);

            /// <summary>
            /// Starts a settle with an empty memo and zeroed per-settle counters. Session totals
            /// are kept.
            /// </summary>
            internal static void Open()
            {
                _names.Clear();
                _meta.Clear();
                _syncs = _namesSaved = _tablesSaved = _spillsSaved = _drops = 0;
                _open = true;
            }

            /// <summary>
            /// Ends the settle and adds its counts to the session totals. The log line is written
            /// for the first 200 settles, then at most once per 60 seconds.
            /// </summary>
            internal static void Close()
            {
                if (!_open)
                {
                    return;
                }
                _open = false;
                _names.Clear();
                _meta.Clear();
                if (_syncs == 0)
                {
                    return;
                }
                _totalSettles++;
                _totalNames += _namesSaved;
                _totalTables += _tablesSaved;
                _totalSpills += _spillsSaved;
                long now = Environment.TickCount;
                if (_lines < 200 || now - _lastLineMs >= 60000L)
                {
                    _lines++;
                    _lastLineMs = now;
                    Log.Info($"[settle-memo] {_syncs} sync(s); reads saved: names {_namesSaved}, tables {_tablesSaved}, spill anchors {_spillsSaved}"
                        + (_drops > 0 ? $"; dropped {_drops}x by a write or release" : "")
                        + $" (session: {_totalSettles} settles, names {_totalNames}, tables {_totalTables}, spills {_totalSpills})");
                }
            }

            /// <summary>
            /// Clears the memo while open and counts the drop, but only when there was something to
            /// clear.
            /// </summary>
            internal static void Drop(string why)
            {
                if (!_open || _names.Count == 0 && _meta.Count == 0)
                {
                    return;
                }
                _names.Clear();
                _meta.Clear();
                _drops++;
            }

            internal static void NoteSync()
            {
                if (_open)
                {
                    _syncs++;
                }
            }

            /// <summary>
            /// Hits only when the settle is open and both epoch and anchor match. It adds the
            /// stored name count to the saved-reads tally.
            /// </summary>
            internal static bool TryNames(string book, long epoch, (int, int)? anchor, out string json)
            {
                json = "";
                if (!_open || !_names.TryGetValue(book, out var entry) || entry.Item1 != epoch || !object.Equals(entry.Item2, anchor))
                {
                    return false;
                }
                json = entry.Item3;
                _namesSaved += entry.Item4;
                return true;
            }

            internal static void StoreNames(string book, long epoch, (int, int)? anchor, string json, int count)
            {
                if (_open)
                {
                    _names[book] = (epoch, anchor, json, count);
                }
            }

            /// <summary>
            /// Upper-cases the sheet name so lookups ignore case, with a separator character that
            /// sheet names do not use.
            /// </summary>
            private static string Key(string book, string sheet)
            {
                return book + "\u0001" + sheet.ToUpperInvariant();
            }

            /// <summary>
            /// Hits when the caller's previous state is either the state the memo started from or
            /// the state it produced. After Accept stores the produced state as RefMeta, the next
            /// sync in the same settle still hits.
            /// </summary>
            internal static bool TryMeta(string book, string sheet, long epoch, ReferenceMetadata.SheetState previous, out ReferenceMetadata.SheetState result)
            {
                result = null;
                if (!_open
                    || previous == null
                    || !_meta.TryGetValue(Key(book, sheet), out var entry)
                    || entry.Item1 != epoch
                    || !ReferenceEquals(previous, entry.Item2) && !ReferenceEquals(previous, entry.Item3))
                {
                    return false;
                }
                result = entry.Item3;
                _tablesSaved += result.Tables.Count;
                _spillsSaved += previous.Spills.Count;
                return true;
            }

            /// <summary>
            /// Results with unread tables or spills are not memoised, so they are read again.
            /// </summary>
            internal static void StoreMeta(string book, string sheet, long epoch, ReferenceMetadata.SheetState previous, ReferenceMetadata.SheetState result)
            {
                if (!_open || previous == null || result.TablesUnread || result.SpillsUnread)
                {
                    return;
                }
                _meta[Key(book, sheet)] = (epoch, previous, result);
            }
        }

        /// <summary>
        /// A single marker value that means mixed formats were not read. Callers compare it by
        /// type.
        /// </summary>
        private sealed class FormatsUnread
        {
            internal static readonly FormatsUnread Instance = new FormatsUnread();

            private FormatsUnread()
            {
            }
        }

        /// <summary>
        /// Thrown to leave nested probing loops once a budget runs out or the cost judgement gives
        /// up.
        /// </summary>
        private sealed class FormatBudgetSpent : Exception
        {
        }

        /// <summary>
        /// A mutable counter shared by reference, so nested probes and PatchFormats draw from one
        /// budget.
        /// </summary>
        private sealed class ProbeBudget
        {
            internal int Left;

            internal ProbeBudget(int left)
            {
                Left = left;
            }
        }

        /// <summary>
        /// The last mixed-format result for a sheet's block. Result is a 1-based object[,] or
        /// FormatsUnread. Keys are the content keys at read time. Spelled is shared with
        /// ReadFormatsXml.
        /// </summary>
        private sealed class FormatHint
        {
            internal int FirstRow;
            internal int FirstCol;
            internal int Rows;
            internal int Cols;
            internal object Result = FormatsUnread.Instance;
            internal ulong[,] Keys = new ulong[0, 0];
            internal Dictionary<string, string> Spelled = new Dictionary<string, string>(StringComparer.Ordinal);

            /// <summary>
            /// Exact match only. A block that moved or resized starts over with a fresh scan.
            /// </summary>
            internal bool Covers(int firstRow, int firstCol, int rows, int cols)
            {
                return FirstRow == firstRow && FirstCol == firstCol && Rows == rows && Cols == cols;
            }
        }

        /// <summary>
        /// The merges and arrays from the last structure read, reused when the block and every
        /// content key are unchanged.
        /// </summary>
        private sealed class StructureHint
        {
            internal int FirstRow;
            internal int FirstCol;
            internal int Rows;
            internal int Cols;
            internal string ArraysUnread;
            internal bool ArraysWithheld;
            internal ulong[,] Keys = new ulong[0, 0];
            internal List<MergeRect> Merges = new List<MergeRect>();
            internal List<MergeRect> Arrays = new List<MergeRect>();

            /// <summary>
            /// Exact match of origin and size, as for FormatHint.
            /// </summary>
            internal bool Covers(int firstRow, int firstCol, int rows, int cols)
            {
                return FirstRow == firstRow && FirstCol == firstCol && Rows == rows && Cols == cols;
            }
        }

        /// <summary>
        /// Cells holds 0-based style indices or the two sentinels. Ids and Codes are indexed by
        /// those style indices.
        /// </summary>
        private sealed class XmlFormatGrid
        {
            internal ushort[,] Cells = new ushort[0, 0];
            internal List<string> Ids = new List<string>();
            internal List<string> Codes = new List<string>();
        }

        /// <summary>
        /// An inclusive 1-based rectangle in sheet coordinates, used for merges, arrays and format
        /// targets.
        /// </summary>
        private sealed class MergeRect
        {
            internal MergeRect(int r1, int c1, int r2, int c2)
            {
                R1 = r1;
                C1 = c1;
                R2 = r2;
                C2 = c2;
            }

            internal int R1 { get; }

            internal int C1 { get; }

            internal int R2 { get; }

            internal int C2 { get; }
        }

        /// <summary>
        /// An error cell's integer code, as Value2 reported it.
        /// </summary>
        private readonly struct CellError
        {
            internal CellError(int code)
            {
                Code = code;
            }

            internal int Code { get; }
        }

        /// <summary>
        /// A remembered content end for one exact used range. A null End means the range held no
        /// content when it was measured.
        /// </summary>
        private sealed class ClipHint
        {
            internal ClipHint(int r1, int c1, int r2, int c2, (int, int)? end)
            {
                R1 = r1;
                C1 = c1;
                R2 = r2;
                C2 = c2;
                End = end;
            }

            internal int R1 { get; }

            internal int C1 { get; }

            internal int R2 { get; }

            internal int C2 { get; }

            internal (int, int)? End { get; }

            /// <summary>
            /// Exact match. Any change to the used range measures again.
            /// </summary>
            internal bool Covers(int r1, int c1, int r2, int c2)
            {
                return R1 == r1 && C1 == c1 && R2 == r2 && C2 == c2;
            }
        }
    }
}
