using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// Reverses a manual Number Format edit or a manual Font Colour edit. <c>Label</c> and
    /// <c>Where</c> are the journal's window into what the entry changed.
    ///
    /// The captured payload is the exact per-cell invariant string for each block of the entry's
    /// range: a single string when every cell shares one value, otherwise a string grid resolved
    /// by <see cref="UniformScan"/>. A column or row selection is captured WHOLE on its axis
    /// (<see cref="SheetAxes"/>), and <see cref="_hasAxes"/> records that it was.
    /// If any part of the scan would be past the journal's cell, rectangle or time budget, the
    /// whole entry is unjournalled rather than implying a partial restore.
    /// </summary>
    internal sealed class FormatEdit : IAction, IActionSize, ISealableAction, IPartialAction, IPendingAction, ISnapshotReach
    {
        internal enum Kind { NumberFormat, FontColor }

        // Theme font colours are encoded as 'theme:<xlThemeColor>:<RoundTripDouble(tint)>';
        // other values are 'auto' or a scalar colour.
        const string ThemePrefix = "theme:";

        private readonly Excel.Workbook _wb;
        private readonly Excel.Worksheet _ws;
        private readonly Kind _kind;
        private readonly List<Block> _before;   // captured format state
        private List<Block> _after;             // sealed after-state (null until sealed)
        private long _beforeBytes, _afterBytes;
        private bool _sealAttempted;
        private BlockReplay<Block> _replay = new BlockReplay<Block>();
        // Each number format as it reads in THIS Excel's locale (NumberFormatLocal), sampled at
        // seal, keyed by its invariant form. The global journal assigns the invariant form (Excel
        // needs that to write at all); the occurrence history shows the locale form, so each entry
        // can carry its own.
        private Dictionary<string, string> _local = new Dictionary<string, string>(StringComparer.Ordinal);
        // A column or row operand was captured WHOLE. Replay then writes only what differs on
        // blocks that are not whole columns or rows.
        private bool _hasAxes;

        /// <summary>The sheets this entry reaches — only its own.</summary>
        public IReadOnlyList<Excel.Worksheet> ReachedSheets => new[] { _ws };

        private static JournalCap Cap => JournalCaps.NumberFormat;

        public string Label { get; internal set; }
        public string Where { get; }
        /// <summary>
        /// The estimate adds a fixed 1024 bytes, both block lists, the local-spelling map at 64
        /// plus two bytes per character per pair, and any blocks the replay still holds for retry.
        /// </summary>
        public long ApproxBytes => 1024 + _beforeBytes + _afterBytes +
                                   _local.Sum(kv => 64 + 2L * (kv.Key.Length + kv.Value.Length)) +
                                   _replay.RetryBytes(b => BlockBytes(new List<Block> { b }));

        /// <summary>What this entry touches — the formatted cells it names.</summary>
        internal Excel.Range TargetRange() =>
            ActionHistory.UnionOf(_ws, _before.Select(b => b.Addr).ToList());

        private FormatEdit(Excel.Workbook wb, Excel.Worksheet ws, Kind kind,
                           List<Block> before, string label, string where)
        {
            _wb = wb; _ws = ws; _kind = kind; _before = before; Label = label; Where = where;
            _beforeBytes = BlockBytes(before);
        }

        private static long BlockBytes(List<Block> blocks)
        {
            long n = 0;
            foreach (var b in blocks)
            {
                // 64 bytes of per-block overhead plus two bytes per address character.
                n += 64 + b.Addr.Length * 2;
                if (b.Payload is string s) n += 26 + s.Length * 2;
                else if (b.Payload is string[,] g)
                {
                    // Each grid slot costs an 8-byte reference, plus a string header and UTF-16
                    // characters for each non-null text. For example, a 2×3 grid all holding
                    // "0.00" estimates 48 + 6 × (26 + 8) = 252 bytes.
                    n += g.LongLength * 8;
                    foreach (var text in g) if (text is not null) n += 26 + text.Length * 2;
                }
            }
            return n;
        }

        public void SealAfter()
        {
            // Sealing runs at most once. A failed first attempt is not retried, so _after stays
            // null from then on.
            if (_sealAttempted) return;
            _sealAttempted = true;
            _after = Snapshot(out var capped);
            // With _after null, undo still runs from _before, but Replay refuses redo.
            if (_after is null)
            {
                Log.Error($"{Label}: the after-state could not be sealed" +
                          (capped ? " (past the read limit)" : "") +
                          " — undo retained but refuses unverified restoration", null);
                return;
            }
            _afterBytes = BlockBytes(_after);
            // What the values read as in this locale — the spelling the occurrence history shows.
            if (_kind == Kind.NumberFormat)
            {
                try
                {
                    // A failure here only loses the local spellings. Writes then fall back to the
                    // invariant form, so the seal itself still stands.
                    SampleLocal(_ws, _after, _local, null);
                }
                catch (Exception ex) { Log.Info($"{Label}: local spellings not sampled for redo ({ex.GetType().Name})"); }
            }
        }

        /// <summary>
        /// Whether the captured cells no longer hold the state this edit captured — null when
        /// they could not be re-read.
        /// </summary>
        internal bool? ChangedSinceCapture()
        {
            try
            {
                foreach (var b in _before)
                    if (!CellEdit.PayloadEquals(ReadBlock(b).Payload, b.Payload)) return true;
                return false;
            }
            catch (Exception ex)
            {
                Log.Info($"{Label}: the selection could not be re-read to compare ({ex.GetType().Name})");
                return null;
            }
        }

        /// <summary>
        /// The distinct captured values — every payload string, plus each cell of any grid payload
        /// once, skipping empty ones.
        /// </summary>
        internal List<string> DistinctValues()
        {
            var seen = new HashSet<string>(StringComparer.Ordinal);
            var list = new List<string>();
            void Add(string s) { if (!string.IsNullOrEmpty(s) && seen.Add(s)) list.Add(s); }
            foreach (var b in _before)
            {
                if (b.Payload is string s) Add(s);
                else if (b.Payload is string[,] grid)
                    foreach (var text in grid) Add(text);
            }
            return list;
        }

        /// <summary>
        /// Maps every captured value through <paramref name="f"/> and writes the result back, block
        /// by block. Values <paramref name="f"/> leaves unchanged are not written. Returns how many
        /// blocks took the write. <paramref name="attempted"/> counts blocks whose transform
        /// differed; <paramref name="failure"/> is the first write that failed.
        /// </summary>
        internal int Transform(Func<string, string> f, out int attempted, out Exception failure)
        {
            attempted = 0; failure = null;
            int changed = 0;
            foreach (var b in _before)
            {
                if (b.Payload is string uniform)
                {
                    var edited = f(uniform);
                    // A value f leaves unchanged is neither written nor counted as attempted.
                    if (edited == uniform) continue;
                    attempted++;
                    try { Write(_ws.Range[b.Addr], edited); changed++; }
                    catch (Exception ex) { failure ??= ex; }
                }
                else if (b.Payload is string[,] grid)
                {
                    int rows = grid.GetLength(0), cols = grid.GetLength(1);
                    var result = new string[rows, cols];
                    var wrote = false;
                    for (int r = 0; r < rows; r++)
                        for (int c = 0; c < cols; c++)
                        {
                            var current = grid[r, c] ?? "";
                            var next = current.Length == 0 ? "" : f(current);
                            // An empty result cell means "leave this cell as it is", because
                            // WriteGrid and the grouped restore skip empty strings. So only cells
                            // whose value f changes are written. For example, a 2×2 grid of "0.00"
                            // where f changes only one cell writes a single cell.
                            result[r, c] = next == current ? "" : next;
                            wrote |= result[r, c].Length > 0;
                        }
                    if (!wrote) continue;
                    attempted++;
                    int writes = 0;
                    try { ApplyGrid(_ws.Range[b.Addr], result, () => writes++); }
                    catch (Exception ex) { failure ??= ex; }
                    // A block counts as changed if any of its cells was written, even when a later
                    // write in it failed.
                    if (writes > 0) changed++;
                }
            }
            return changed;
        }

        /// <summary>Does this edit's target cross the line an insert/delete passed? Axis-level — a
        /// format is pure presentation, so nothing in it follows the ripple in any direction.</summary>
        internal bool TouchesStructurally(string wbName, string wsName, bool wholeRows, int index)
        {
            if (!OnSheet(wbName, wsName)) return false;
            foreach (var b in _before)
                if (ActionHistory.AddrReaches(b.Addr, wholeRows, index)) return true;
            return false;
        }

        // --- capture ---

        internal static CaptureOutcome TryCapture(Excel.Workbook wb, Excel.Worksheet ws, Excel.Range target,
            Kind kind, out FormatEdit edit, out string refusal, out FormatEdit plan,
            bool readPastCap = false)
        {
            edit = null; refusal = null; plan = null;
            if (target is null) { refusal = "nothing to capture"; return CaptureOutcome.Refused; }
            string label = kind == Kind.FontColor ? "Font Colour" : "Number Format";
            var clock = new CaptureClock();

            // A column or row operand is captured WHOLE on its axis; when the axes cannot be
            // resolved within the budget, the format is applied unjournalled.
            string why = null;
            // A single-area selection whose value reads uniform needs no axes at all: the value
            // does not depend on the range's identity.
            bool? anyArea = null, uniform = null;
            // A failed Areas read leaves this null, so the uniform shortcut is not taken and axes
            // are planned instead.
            try { anyArea = target.Areas.Count == 1; } catch { }
            if (anyArea == true) uniform = ReadUniform(target, kind) is not null;
            // Axes are skipped when reading past the cap, or when a single area reads uniform. A
            // uniform value restores the same way whatever range identity it is written through.
            SheetAxes.Plan axes = readPastCap || uniform == true
                ? null : SheetAxes.For(ws, target, Cap, clock, out why);
            if (why is not null)
            {
                Log.Info($"{label}: {why} — the format is applied unjournalled");
                return JournalCap.PastCap;
            }
            var reader = axes?.Reader ?? new SheetAxes.Reader(ws);
            IEnumerable<Excel.Range> capture = axes is not null
                ? (IEnumerable<Excel.Range>)axes.Areas
                : target.Areas.Cast<Excel.Range>();
            long areaCount;
            // An unreadable area count becomes long.MaxValue, so the area budget below judges it
            // as the largest possible count.
            try { areaCount = axes?.Areas.Count ?? target.Areas.Count; } catch { areaCount = long.MaxValue; }
            var verdict = CaptureOutcome.Journalled;
            // True when the capture must stop: the first over-budget answer marks the entry
            // unjournalled, and only the read-past path goes on.
            bool Stop(CaptureOutcome answer, string cause)
            {
                // Only the first over-budget answer changes the verdict and logs. Later answers
                // return false, so the read-past path keeps scanning without repeated log lines.
                if (answer == CaptureOutcome.Journalled || verdict != CaptureOutcome.Journalled) return false;
                verdict = CaptureOutcome.Unjournalled;
                Log.Info($"{label}: {cause} — the format is applied unjournalled");
                // On the normal path the caller stops at once. With readPastCap the scan goes on,
                // so the plan still holds every block even though the entry is unjournalled.
                return !readPastCap;
            }
            string reason;
            if (Stop(Cap.Decide(0, areaCount, out reason), reason)) return CaptureOutcome.Unjournalled;
            long cells = 0, reads = 0, estimatedRectangles = 0;
            // Bounds the WORK, not just the answer: a mixed block is read cell by cell, so every
            // read is timed against the capture's budget.
            void OnRead()
            {
                reads++;
                if (verdict == CaptureOutcome.Journalled &&
                    JournalCap.DecideTime(clock, out var late) != CaptureOutcome.Journalled)
                {
                    // The throw unwinds the whole scan to the FormatReadCap handler below, so no
                    // partial block list survives.
                    if (!readPastCap) throw new FormatReadCap(late);
                    verdict = CaptureOutcome.Unjournalled;
                    clock.Off(() => Log.Info($"{label}: {late} — the format is applied unjournalled"));
                }
            }
            var blocks = new List<Block>();
            var local = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                foreach (Excel.Range area in capture)
                {
                    OnRead();
                    if (ReadUniform(reader.At(area, out var fromLine), kind) is { } v)
                    {
                        blocks.Add(new Block(area.Address[false, false], v));
                        continue;
                    }
                    // A block read through its column or row cannot be mixed; if it is, the
                    // entry is not journalled.
                    if (fromLine)
                    {
                        // A range read through its whole column or row must be uniform. A mixed
                        // answer there cannot be captured as a grid, so the entry is dropped.
                        Stop(JournalCap.PastCap, $"the formats of {area.Address[false, false]} read mixed where the column or row shows alone");
                        return CaptureOutcome.Unjournalled;
                    }
                    long counted;
                    // Likewise, an unreadable cell count becomes long.MaxValue, so the cell budget
                    // decides against it rather than undercounting.
                    try { counted = Convert.ToInt64(area.CountLarge, CultureInfo.InvariantCulture); }
                    catch { counted = long.MaxValue; }
                    // Cells add up across all mixed blocks. Uniform blocks add nothing, because
                    // they are stored as one string.
                    cells += counted;
                    if (Stop(Cap.Decide(cells, areaCount, out reason), reason)) return CaptureOutcome.Unjournalled;
                    int rows = area.Rows.Count, cols = area.Columns.Count;
                    var grid = new string[rows, cols];
                    int scanReads = UniformScan.Fill(grid, Probe(area, kind, "captured", OnRead));
                    // A mixed block pays for every rectangle the restore will write, counted
                    // through the same planner the replay runs.
                    foreach (var group in FormatRestorePlan.Group(grid, area.Row, area.Column))
                        estimatedRectangles += group.Item2.Count;
                    // These are copied into locals before the closure, so the log line reports the
                    // values at this block even if it runs later.
                    var spent = clock.ElapsedMs; var rectsSoFar = estimatedRectangles;
                    // Logged off the clock, so the line does not count against the reads it reports on.
                    clock.Off(() => Log.Info($"format capture: {rows * cols:N0} cells in {scanReads:N0} read(s), {rectsSoFar:N0} restore rectangle(s), {spent:N1} ms"));
                    // The rectangle budget is checked after the grid is built. The count comes
                    // from the same FormatRestorePlan.Group the replay uses, so capture and
                    // restore agree on the cost.
                    if (Stop(Cap.DecideRestore(estimatedRectangles, out reason), reason)) return CaptureOutcome.Unjournalled;
                    blocks.Add(new Block(area.Address[false, false], grid));
                }
                // The local spellings are sampled under the same read budget.
                if (kind == Kind.NumberFormat)
                    SampleLocal(ws, blocks, local, OnRead, reader);
            }
            catch (FormatReadCap limit)
            {
                Log.Info($"{label}: {limit.Message} after {reads:N0} read(s) — the format is applied unjournalled");
                return JournalCap.PastCap;
            }
            catch (Exception ex) { Log.Error($"{label}: the current formats could not be read — the format is applied unjournalled", ex); return CaptureOutcome.Unjournalled; }
            string where;
            try { where = $"{((Excel._Workbook)wb).Name} / {((Excel._Worksheet)ws).Name}"; }
            catch { where = "Format"; }
            // The plan is built even when over budget, so the caller can still apply formats from
            // it. Only edit stays null in that case.
            plan = new FormatEdit(wb, ws, kind, blocks, label, where)
                { _local = local, _hasAxes = axes is not null && axes.Axes > 0 };
            // Past a budget the plan is still handed back, but the edit is not journalled.
            if (verdict != CaptureOutcome.Journalled) return CaptureOutcome.Unjournalled;
            edit = plan;
            return CaptureOutcome.Journalled;
        }

        /// <summary>
        /// The per-block uniformity probe <see cref="UniformScan"/> walks: it answers the uniform
        /// value of a rectangle of the block, or null when it is mixed. A single cell that yields
        /// no value throws.
        /// </summary>
        private static UniformScan.Probe Probe(Excel.Range block, Kind kind, string verb,
                                               Action tick = null)
        {
            // Reads one cell, or the rectangle r1..r2 × c1..c2 resized from it.
            string Read(int r1, int c1, int r2, int c2)
            {
                tick?.Invoke();
                var it = (Excel.Range)block.Cells[r1, c1];
                bool cell = r1 == r2 && c1 == c2;
                // A whole rectangle is read at once when possible. Null for a rectangle means
                // mixed, so the scan splits it further.
                var v = ReadUniform(cell ? it : it.Resize[r2 - r1 + 1, c2 - c1 + 1], kind);
                // A single cell cannot be mixed, so null there means the read failed. Throwing
                // stops the scan rather than recording a hole.
                if (v is null && cell) throw new InvalidOperationException($"a cell's format could not be {verb}");
                return v;
            }
            return Read;
        }

        /// <summary>
        /// The uniform value every cell of the range shares, or null when they differ or the
        /// read itself fails (see <see cref="ReadFontIdentity"/> for the font-colour identity).
        /// </summary>
        private static string ReadUniform(Excel.Range r, Kind kind)
        {
            try
            {
                // The as-cast turns the non-string value Excel returns for mixed number formats
                // into null.
                return kind == Kind.NumberFormat ? r.NumberFormat as string : ReadFontIdentity(r);
            }
            catch { return null; }
        }

        // Automatic colour reads as "auto"; any other colour as the hex of Font.Color.
        internal static string ReadFontColour(Excel.Range r)
        {
            try
            {
                var f = r.Font;
                object ci = f.ColorIndex;
                // -4105 is the value of xlColorIndexAutomatic, the same constant WriteOne writes
                // for "auto".
                if (ci != null && !(ci is DBNull) && Convert.ToInt32(ci, CultureInfo.InvariantCulture) == -4105)
                    return "auto";
                var c = f.Color;
                return (c is null || c is DBNull) ? null : ExcelColor.ToHex(Convert.ToInt32(c, CultureInfo.InvariantCulture));
            }
            catch { return null; }
        }

        /// <summary>
        /// Full supported font-colour identity: Auto, RGB, or theme-plus-tint when Excel reports
        /// a theme colour. When the theme colour cannot be read, the RGB scalar is captured.
        /// If a theme value exists without its tint there is no truthful encoding, so the
        /// identity is unavailable.
        /// </summary>
        internal static string ReadFontIdentity(Excel.Range r)
        {
            try
            {
                var f = r.Font;
                object ci = f.ColorIndex;
                // A null or DBNull colour index comes back when the cells' colours differ, so null
                // signals "mixed" to the scan.
                if (ci is null || ci is DBNull) return null;
                if (Convert.ToInt32(ci, CultureInfo.InvariantCulture) == -4105) return "auto";
                object theme;
                try { theme = f.ThemeColor; }
                catch { return RgbOf(f); }
                if (theme is null || theme is DBNull) return null;
                var themeId = Convert.ToInt32(theme, CultureInfo.InvariantCulture);
                // A non-positive theme id is not a theme colour, so the RGB value is the identity.
                if (themeId <= 0) return RgbOf(f);
                object tint = f.TintAndShade;
                // A theme id without a readable tint cannot be encoded truthfully, so the read
                // reports no identity.
                if (tint is null || tint is DBNull) return null;
                // "R" formatting keeps the tint double exact, so WriteOne's parse gives back the
                // same value.
                return ThemePrefix + themeId.ToString(CultureInfo.InvariantCulture) + ":" +
                       Convert.ToDouble(tint, CultureInfo.InvariantCulture).ToString("R", CultureInfo.InvariantCulture);
            }
            catch { return null; }
        }

        private static string RgbOf(Excel.Font font)
        {
            var c = font.Color;
            return (c is null || c is DBNull) ? null : ExcelColor.ToHex(Convert.ToInt32(c, CultureInfo.InvariantCulture));
        }

        private void Write(Excel.Range r, string value)
        {
            // A number format sampled in this locale is written back in its local spelling.
            if (_kind == Kind.NumberFormat && _local.TryGetValue(value, out var local) &&
                !string.Equals(local, value, StringComparison.Ordinal))
            { r.NumberFormatLocal = local; return; }
            WriteOne(r, _kind, value);
        }

        private static void SampleLocal(Excel.Worksheet ws, List<Block> blocks,
                                        Dictionary<string, string> into, Action tick,
                                        SheetAxes.Reader reader = null)
        {
            // Uniform blocks are read through the sheet's axes, like the capture that produced them.
            reader ??= new SheetAxes.Reader(ws);
            void Sample(Excel.Range at, string value)
            { tick?.Invoke(); string l = null; try { l = at.NumberFormatLocal as string; } catch { } into[value] = string.IsNullOrEmpty(l) ? value : l; }

            foreach (var b in blocks)
            {
                if (b.Payload is string g)
                {
                    // Empty values and values already sampled are skipped. Each distinct format
                    // costs one read at most.
                    if (g.Length > 0 && !into.ContainsKey(g))
                        Sample(reader.At(ws.Range[b.Addr]), g);
                }
                else if (b.Payload is string[,] grid)
                {
                    Excel.Range block = null;
                    for (int r = 0; r < grid.GetLength(0); r++)
                        for (int c = 0; c < grid.GetLength(1); c++)
                        {
                            var v = grid[r, c] ?? "";
                            if (v.Length == 0 || into.ContainsKey(v)) continue;
                            // The block range is resolved only once some cell actually needs
                            // sampling.
                            block ??= ws.Range[b.Addr];
                            // Cells are 1-based, while the grid is 0-based.
                            Sample((Excel.Range)block.Cells[r + 1, c + 1], v);
                        }
                }
            }
        }

        private static void WriteOne(Excel.Range r, Kind kind, string value)
        {
            if (kind == Kind.NumberFormat) { r.NumberFormat = value; return; }
            if (value == "auto")
                r.Font.ColorIndex = Excel.XlColorIndex.xlColorIndexAutomatic;
            else if (value.StartsWith(ThemePrefix, StringComparison.Ordinal))
            {
                // The encoding must split into exactly theme id and tint. Anything else throws
                // rather than guessing a colour.
                var parts = value.Substring(ThemePrefix.Length).Split(':');
                if (parts.Length != 2 ||
                    !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out var theme) ||
                    !double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var tint))
                    throw new InvalidOperationException("the captured theme colour is invalid: " + value);
                var font = r.Font;
                font.ThemeColor = (Excel.XlThemeColor)theme;
                font.TintAndShade = tint;
            }
            else
            {
                // Any other value must parse as a colour. An unparsable value throws, so nothing
                // is written.
                if (!NumberFormats.TryParseColour(value, out _, out var rgb))
                    throw new InvalidOperationException("the captured font colour is invalid: " + value);
                r.Font.Color = rgb;
            }
        }

        // --- IAction ---

        public bool Resolve(out string why) => ActionScope.Resolve(_wb, _ws, out why);

        public bool OnSheet(string wbName, string wsName) => ActionScope.OnSheet(_wb, _ws, wbName, wsName);

        public ActionResult Undo(Excel.Application app, out string note) => Replay(true, out note);
        public ActionResult Redo(Excel.Application app, out string note) => Replay(false, out note);

        private ActionResult Replay(bool undoing, out string note)
        {
            // Redo needs the sealed state. Undo can proceed without it, using _before for both
            // sides of the replay.
            if (_after is null && !undoing) { note = "the command's after-state was not sealed, so there is nothing to redo"; return ActionResult.Skip; }
            var other = new Dictionary<Block, Block>();
            // Each captured block is paired with its sealed counterpart, in both directions.
            for (int i = 0; _after is not null && i < _before.Count && i < _after.Count; i++)
            {
                other[_before[i]] = _after[i];
                other[_after[i]] = _before[i];
            }
            // Application side effects are held off for the whole replay and restored when this is
            // disposed at the end of the method.
            using var quiet = new ExcelQuiet(_ws.Application, true, false, false, false, Label, false);
            // One sheet's axes read once for the whole replay.
            var reader = new SheetAxes.Reader(_ws);
            var applied = _replay.Run(_before, _after ?? _before, undoing,
                b => b.Addr, b => ReadBlock(b, reader),
                (a, b) => CellEdit.PayloadEquals(a.Payload, b.Payload),
                (b, attempted) =>
                {
                    var range = _ws.Range[b.Addr];
                    // When the block has a sealed counterpart, only the cells that differ between
                    // the two states are written. A block with no counterpart (unsealed, or past
                    // the shorter list) writes its whole payload.
                    var value = other.TryGetValue(b, out var written) ? FormatRestorePlan.Changed(b.Payload, written.Payload) : b.Payload;
                    // On a sheet whose axes were captured, a block that is not a whole column or
                    // row writes only the cells whose format differs from what it reads now.
                    if (_hasAxes && !SheetAxes.Whole(range))
                    {
                        try
                        {
                            value = FormatRestorePlan.Changed(b.Payload, ReadBlock(b, reader).Payload);
                        }
                        catch (Exception ex)
                        {
                            // The block could not be re-read, so all of it is written.
                            Log.Info($"{Label}: {b.Addr} could not be re-read after the column formats went back ({ex.GetType().Name}) - writing all of it");
                            // Writing the full payload is the fallback here. It costs extra writes
                            // but never leaves a differing cell untouched.
                            value = b.Payload;
                        }
                    }
                    if (value is string s) Write(range, s); else if (value is string[,] grid) ApplyGrid(range, grid);
                }, out note);
            if (note.Length > 0) Log.Info($"{Label}: {note}");
            // A positive count means applied, zero means nothing needed doing, and a negative
            // count from the replay is reported as a failure.
            return applied > 0 ? ActionResult.Done : applied == 0 ? ActionResult.Skip : ActionResult.Failed;
        }

        public bool HasPendingRestore => _replay.HasPendingRestore;

        public IAction TakeUndoRecovery()
        {
            if (_after is null) return null;
            // Recovery needs both states. Without a seal there is no redo state to recover.
            var block = _replay.TakeUndoRecovery(_before, _after, out var beforeBlocks, out var afterBlocks);
            // The recovered entry counts as already sealed, so SealAfter will not re-read the
            // sheet over its after-state.
            return block is null ? null : new FormatEdit(_wb, _ws, _kind, beforeBlocks, Label + " (redo recovery)", Where) { _local = _local, _hasAxes = _hasAxes, _after = afterBlocks, _afterBytes = BlockBytes(afterBlocks), _sealAttempted = true, _replay = block };
        }

        public IAction SplitOffFailedRemainder()
        {
            // This is recorded before the split so the remainder keeps null for _after when this
            // entry had none.
            bool hadAfter = _after is not null;
            // With no seal, a copy of _before stands in as the after list, so the split still has
            // two lists to divide.
            var remainder = _replay.Split(_before, _after ?? new List<Block>(_before), out var beforeFront, out var afterRemainder);
            if (remainder is null) return null;
            // The split leaves this entry with fewer blocks, so its byte counts are recomputed.
            _beforeBytes = BlockBytes(_before);
            if (_after is not null) _afterBytes = BlockBytes(_after);
            return new FormatEdit(_wb, _ws, _kind, beforeFront, Label + " (remainder)", Where) { _local = _local, _hasAxes = _hasAxes, _after = hadAfter ? afterRemainder : null, _afterBytes = hadAfter ? BlockBytes(afterRemainder) : 0, _sealAttempted = true, _replay = remainder };
        }

        // --- capture/apply helpers ---

        private Block ReadBlock(Block b) => ReadBlock(b, new SheetAxes.Reader(_ws));

        private Block ReadBlock(Block b, SheetAxes.Reader reader)
        {
            // Reading through the same reader as capture keeps block identities consistent between
            // capture and comparison.
            var range = reader.At(_ws.Range[b.Addr], out var fromLine);
            if (ReadUniform(range, _kind) is { } v)
                return new Block(b.Addr, v);
            // As in capture, a block read through its column or row cannot be mixed, so this
            // throws rather than scanning.
            if (fromLine) throw new InvalidOperationException($"the formats of {b.Addr} read mixed where the column or row shows alone");
            long cells = Convert.ToInt64(range.CountLarge, CultureInfo.InvariantCulture);
            // A mixed block is scanned cell by cell, so its size is capped like capture's.
            if (cells > Cap.MaxCells)
                throw new FormatReadCap($"{cells:N0} mixed cells is past the {Cap.MaxCells:N0}-cell cap");
            var grid = new string[range.Rows.Count, range.Columns.Count];
            UniformScan.Fill(grid, Probe(range, _kind, "read"));
            return new Block(b.Addr, grid);
        }

        /// <summary>
        /// <paramref name="capped"/> says the seal stopped because a mixed block was past the cell
        /// cap. Any other read failure is logged here; both return null.
        /// </summary>
        private List<Block> Snapshot(out bool capped)
        {
            capped = false;
            var reader = new SheetAxes.Reader(_ws);
            // One reader serves every block. Any failure returns null for the whole snapshot, so
            // no partial after-state is kept.
            try { return _before.Select(b => ReadBlock(b, reader)).ToList(); }
            catch (FormatReadCap) { capped = true; return null; }
            catch (Exception ex) { Log.Error($"{Label}: could not seal formats for redo", ex); return null; }
        }

        // The cell block as the sealed payload holds it — single format, or the mixed grid.
        private sealed class Block
        {
            public Block(string addr, object payload) { Addr = addr; Payload = payload; }
            public string Addr { get; }
            public object Payload { get; }
        }

        /// <summary>A read that went past the journal's time or cell budget.</summary>
        private sealed class FormatReadCap : Exception { public FormatReadCap(string why) : base(why) { } }

        private void ApplyGrid(Excel.Range block, string[,] grid, Action wrote = null)
        {
            // Cells sharing a value are restored together as rectangles; a block that cannot be
            // located is restored cell by cell.
            int zeroRow0, zeroCol0;
            Excel.Application app;
            // The origin is needed to place the rectangles on the sheet. Without it the block is
            // written through its own Cells.
            try { zeroRow0 = block.Row; zeroCol0 = block.Column; app = block.Application; }
            catch (Exception ex)
            {
                Log.Info($"{Label}: could not locate {block.Address[false, false]} ({ex.GetType().Name}) — restoring it one cell at a time");
                WriteGrid(block, grid, wrote);
                return;
            }
            GroupedRestore.Write(app, _ws, grid, zeroRow0, zeroCol0,
                (r, value) => { Write(r, value); wrote?.Invoke(); },
                (slice, value, ex) =>
                {
                    Log.Info($"{Label}: grouped restore of {slice.Count} rectangle(s) failed ({ex.GetType().Name}) — restoring those cells one at a time");
                    // Only the failed slice falls back to cell-by-cell writes. Rectangles that
                    // were already written are left alone.
                    WriteRects(slice, value, wrote);
                });
        }

        private void WriteRects(List<(int r1, int c1, int r2, int c2)> rects, string value, Action wrote = null)
        {
            foreach (var (r1, c1, r2, c2) in rects)
                for (int r = r1; r <= r2; r++)
                    for (int c = c1; c <= c2; c++)
                    {
                        // Rectangle corners are sheet coordinates, so cells are addressed through
                        // the sheet rather than the block.
                        Write((Excel.Range)_ws.Cells[r, c], value);
                        wrote?.Invoke();
                    }
        }

        private void WriteGrid(Excel.Range block, string[,] grid, Action wrote = null)
        {
            for (int r = 0; r < grid.GetLength(0); r++)
                for (int c = 0; c < grid.GetLength(1); c++)
                {
                    var value = grid[r, c];
                    // Empty entries mean "no write", which matches the Transform and Changed
                    // grids.
                    if (string.IsNullOrEmpty(value)) continue;
                    Write((Excel.Range)block.Cells[r + 1, c + 1], value);
                    wrote?.Invoke();
                }
        }
    }
}
