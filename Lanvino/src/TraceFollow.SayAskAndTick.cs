/*
 * Collects status text from trace followers and writes it as one Excel status line, asks the trace
 * engine about the active cell, and runs the settle timer that decides when the view has stopped
 * moving. Say either writes at once or adds to the `_parts` buffer that Compose opens for the
 * length of one pass over the followers. Line orders, de-duplicates and trims those parts to 255
 * characters. OnTick sends each tick to JudgeInSettle or Judge, and runs Settle under the
 * `_inTick`/`_inSettle` flags. Ask and Answer build the Settled state that AskDependents and
 * AskContributes later reuse.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    // Keeps a trace that is switched on showing what the cell underneath the
    // selection points at, without the user asking again.
    internal static partial class TraceFollow
    {
        /// <summary>
        /// With no Compose pass under way, `_parts` is null and the sentence goes straight to the
        /// status bar. Inside a pass it is added to the shared buffer, and `_saidNow` tells Compose
        /// that this follower spoke through Say.
        /// </summary>
        internal static void Say(string sentence, bool wrote, Part kind = Part.Summary)
        {
            LogSaid(sentence, kind);
            if (_parts == null)
            {
                // Nothing to say and nothing written leaves the status bar as it is.
                if (sentence == null && !wrote) return;
                var app = (Excel.Application)ExcelDnaUtil.Application;
                var said = new List<(Part, string)>();
                if (!string.IsNullOrWhiteSpace(sentence))
                    said.Add((kind, Strip(sentence)));
                StatusBarSafe.Set(app, Line(said, wrote, out _));
                return;
            }
            // Compose reads this flag so that it does not also pick up the same follower's raw
            // status-bar text.
            _saidNow = true;
            if (!string.IsNullOrWhiteSpace(sentence))
                _parts.Add((kind, Strip(sentence)));
            _partsWrote |= wrote;
        }

        // Last line said per status kind and place; a repeat stays silent.
        private static void LogSaid(string sentence, Part kind)
        {
            // Reason and Problem lines are logged once per kind and cell address, so repeats stay
            // silent. The map is cleared once it holds more than 64 keys. Other kinds are
            // rate-limited by their shape.
            if (string.IsNullOrWhiteSpace(sentence)) return;
            try
            {
                string at = _session?.Last?.Address ?? "-";
                if (kind == Part.Reason || kind == Part.Problem)
                {
                    string key = kind + "|" + at;
                    if (_lastSaid.TryGetValue(key, out var last) && last == sentence) return;
                    if (_lastSaid.Count > 64) _lastSaid.Clear();
                    _lastSaid[key] = sentence;
                    Log.Info($"Trace follow said [{kind}] {at}: {sentence}");
                    return;
                }
                // Quoted names, A1 references and bare numbers become "#", so "3 cells feed B2:C4"
                // and "7 cells feed D1" share the key "# cells feed #".
                string shape = SaidAddr.Replace(sentence, "#");
                OverlayHost.LogRated(string.Format("said|{0}|{1}", kind, shape),
                    n => string.Format("Trace follow said [{0}] {1}: {2} (#{3} of this kind)", kind, at, sentence, n));
            }
            catch { }
        }

        /// <summary>
        /// Runs `call` on each follower while `_parts` points at `said`, so every Say made during
        /// the pass lands in one list. The list starts with the lead, as a Reason, followed by any
        /// carried parts.
        /// </summary>
        private static void Compose(Excel.Application app, string lead, IEnumerable<ITraceFollower> subs,
            Action<ITraceFollower> call, string what, string quiet = null,
            IReadOnlyList<(Part, string)> carry = null, bool carryWrote = false)
        {
            var said = new List<(Part, string)>();
            if (lead != null) said.Add((Part.Reason, lead));
            if (carry != null) said.AddRange(carry);
            _parts = said;
            _partsWrote = carryWrote;
            // Every-move parts are gathered afresh on each pass.
            _lastEveryParts = null;
            _lastEveryWrote = false;
            // The note is taken and thrown away here, so a note left from before this pass is not
            // put under the first follower.
            Painting.TakeHideNote();
            bool wrote;
            try
            {
                foreach (var sub in subs)
                {
                    _saidNow = false;
                    long serial = StatusBarSafe.Serial;
                    int before = said.Count;
                    bool wroteBefore = _partsWrote;
                    // The flag is cleared for each follower, so `_lastEveryWrote` only gets that
                    // follower's own writes. The earlier value is ORed back afterwards.
                    _partsWrote = false;
                    Safe(sub, call, what);
                    // A follower that changed the status bar through StatusBarSafe without calling
                    // Say still has its text collected, as a Summary.
                    if (!_saidNow && StatusBarSafe.Serial != serial && StatusBarSafe.Last.Length > 0)
                        said.Add((Part.Summary, Strip(StatusBarSafe.Last)));
                    string hideNote = Painting.TakeHideNote();
                    if (hideNote != null)
                        said.Add((Part.Problem, hideNote));
                    if (sub is IFollowsEveryMove)
                    {
                        (_lastEveryParts ?? (_lastEveryParts = new List<(Part, string)>())).AddRange(said.Skip(before));
                        _lastEveryWrote |= _partsWrote;
                    }
                    _partsWrote |= wroteBefore;
                }
            }
            finally
            {
                // Clearing `_parts` here means a Say made after this point, even after a throw,
                // writes directly instead of into a list that is no longer read.
                wrote = _partsWrote;
                _parts = null;
                _partsWrote = false;
            }
            if (said.Count == 0 && !wrote)
            {
                // An empty pass shows `quiet` only when a caller gave one; otherwise the status
                // bar is left untouched.
                if (quiet == null) return;
                said.Add((Part.Summary, quiet));
            }
            string line = Line(said, wrote, out string full);
            if (line.Length < full.Length)
                Log.Info($"Trace views: status line fitted to 255 chars; full text: {full}");
            // No status write since our last one, plus the same text, means the line can be
            // skipped. Excel is still asked what it shows, and a failed read falls through to a
            // fresh write.
            if (StatusBarSafe.Serial == _composedSerial && string.Equals(line, _composedLine, StringComparison.Ordinal))
            {
                try
                {
                    var shown = app.StatusBar as string;
                    if (shown != null && string.Equals(shown, line, StringComparison.Ordinal)) return;
                }
                catch { }
            }
            StatusBarSafe.Set(app, line);
            _composedLine = line;
            _composedSerial = StatusBarSafe.Serial;
        }

        /// <summary>
        /// Parts are ordered Reason, then Problem, then Summary. A text already taken under any
        /// kind is dropped. `full` is the untrimmed line, and the returned line is at most 255
        /// characters.
        /// </summary>
        internal static string Line(IReadOnlyList<(Part, string)> said, bool wrote, out string full)
        {
            LineParts line;
            line.tail = wrote ? UndoClause : "";
            line.parts = new List<(Part, string)>();
            foreach (var kind in new[] { Part.Reason, Part.Problem, Part.Summary })
            {
                foreach (var p in said)
                {
                    if (p.Item1 == kind && !line.parts.Any(q => q.Item2 == p.Item2))
                        line.parts.Add(p);
                }
            }
            if (line.parts.Count == 0)
                line.parts.Add((Part.Summary, "a trace view wrote to the sheet"));
            full = JoinLine(ref line);
            // Summaries are cut first, then Problems, then Reasons, each scanned from the last
            // part back, until the joined line fits.
            foreach (var kind in new[] { Part.Summary, Part.Problem, Part.Reason })
            {
                for (int i = line.parts.Count - 1; i >= 0 && JoinLine(ref line).Length > 255; i--)
                {
                    if (line.parts[i].Item1 != kind) continue;
                    int over = JoinLine(ref line).Length - 255;
                    // The ellipsis counts as one character, so the cut part shrinks by exactly
                    // `over`. A 100-character summary in a 300-character line keeps 54 characters
                    // plus "…", and the line ends at 255.
                    int keep = line.parts[i].Item2.Length - over - 1;
                    // A part that would keep fewer than 24 characters is removed instead, unless
                    // it is the only part left. A 30-character part with 45 over gives keep = -16,
                    // so it is dropped.
                    if (keep >= 24 || line.parts.Count == 1)
                        line.parts[i] = (kind, line.parts[i].Item2.Substring(0, Math.Max(0, keep)).TrimEnd() + "…");
                    else
                        line.parts.RemoveAt(i);
                }
            }
            string joined = JoinLine(ref line);
            // The line can still be too long, for example with one long part plus the tail; Fit
            // has the final say then.
            return joined.Length > 255 ? StatusBarSafe.Fit(joined) : joined;
        }

        /// <summary>
        /// Removes the prefix that JoinLine adds again, so text scraped from StatusBarSafe.Last
        /// does not show it twice.
        /// </summary>
        private static string Strip(string s)
        {
            if (s.StartsWith("cymelor: ", StringComparison.Ordinal)) return s.Substring("cymelor: ".Length);
            if (s.StartsWith("cymelor ", StringComparison.Ordinal)) return s.Substring("cymelor ".Length);
            return s;
        }

        /// <summary>
        /// Stores the result as the session's Last, which LogSaid uses for its address. `_session`
        /// is read once, so a session swapped meanwhile is not half-updated.
        /// </summary>
        private static Settled Answer(Excel.Application app, bool trace)
        {
            var settled = Ask(app, trace);
            var session = _session;
            if (session != null) session.Last = settled;
            return settled;
        }

        /// <summary>
        /// Every return takes a new sequence number. The abstain text tells which step failed: no
        /// workbook, perhaps because one sits in Protected View; a non-worksheet sheet; or no
        /// active cell.
        /// </summary>
        private static Settled Ask(Excel.Application app, bool trace)
        {
            Excel.Workbook book = null;
            try { book = app.ActiveWorkbook; } catch { }
            if (book == null)
            {
                string guarded = XBook.ActiveProtectedView(app);
                return new Settled(++_seq, _gen, null, "", "", 0, 0,
                    guarded != null ? guarded + " is open in Protected View - enable editing to trace it" : "no workbook is active");
            }
            string bookName = Commands.LiveName(book) ?? "";
            var sheet = app.ActiveSheet as Excel.Worksheet;
            if (sheet == null)
                return new Settled(++_seq, _gen, book, bookName, "", 0, 0, "the active sheet is not a worksheet");
            string sheetName = sheet.Name;
            Excel.Range cell = null;
            try { cell = app.ActiveCell; } catch { }
            if (cell == null)
                return new Settled(++_seq, _gen, book, bookName, sheetName, 0, 0, "there is no active cell");
            int row = cell.Row;
            int col = cell.Column;
            // Sequence and generation are taken before the engine call, so the answer carries the
            // state from the moment of asking.
            int seq = ++_seq;
            long gen = _gen;
            if (!trace)
                return new Settled(seq, gen, book, bookName, sheetName, row, col, null, traced: false);
            try
            {
                var answer = EngineAsk.Trace(book,
                    EngineAsk.TraceQuery.Cell(sheetName, row, col, null, null, "precedents", null), true, null, null);
                return new Settled(seq, gen, book, bookName, sheetName, row, col,
                    answer == null ? "the trace was not asked" : null, answer?.Json, answer != null ? answer.Note : null, true, answer);
            }
            catch (Exception ex)
            {
                Log.Error($"Trace follow: {sheetName}!R{row}C{col} could not be traced", ex);
                return new Settled(seq, gen, book, bookName, sheetName, row, col, Reason(ex));
            }
        }

        /// <summary>
        /// An abstained answer passes its reason on unchanged. A stale answer, or one with no book,
        /// is refused rather than traced against a moved selection.
        /// </summary>
        private static TracePart AskDependents(Settled s)
        {
            string abstain = s.Abstain;
            if (abstain != null) return new TracePart(null, abstain, null);
            if (!s.IsCurrent || s.Book == null)
                return new TracePart(null, "the selection or the model moved since this answer", null);
            try
            {
                var query = EngineAsk.TraceQuery.Cell(s.Sheet, s.Row, s.Col, null, null, "dependents", null);
                query.Narrow = true;
                // `true` goes in the third argument here just when this Settled came from an
                // untraced ask; Ask passes `true` there.
                var answer = EngineAsk.Trace(s.Book, query, !s.Traced, null, null);
                return answer == null
                    ? new TracePart(null, "the trace was not asked", null)
                    : new TracePart(answer.Json, null, answer);
            }
            catch (Exception ex)
            {
                Log.Error($"Trace follow: dependents of {s.Address} could not be traced", ex);
                return new TracePart(null, Reason(ex), null);
            }
        }

        /// <summary>
        /// Uses the same refusal rules as AskDependents. The single cell is both the root and the
        /// "at" cell, and the whole root is requested.
        /// </summary>
        private static FocusHighlight.Narrowing AskContributes(Settled s)
        {
            string abstain = s.Abstain;
            if (abstain != null) return new FocusHighlight.Narrowing(null, abstain, null, false, false, null);
            if (!s.IsCurrent || s.Book == null)
                return new FocusHighlight.Narrowing(null, "the selection or the model moved since this answer", null, false, false, null);
            try
            {
                var request = new FocusHighlight.Request
                {
                    RootSheet = s.Sheet,
                    RootRect = (s.Row, s.Col, s.Row, s.Col),
                    AtSheet = s.Sheet,
                    AtRow = s.Row,
                    AtCol = s.Col,
                    RootA1 = CellGeometry.A1(s.Row, s.Col, s.Row, s.Col),
                    AtA1 = CellGeometry.A1(s.Row, s.Col, s.Row, s.Col),
                    WholeRoot = true,
                    Label = s.Address
                };
                return ContributingCells.AskIn(s.Book, request, !s.Traced);
            }
            catch (Exception ex)
            {
                Log.Error($"Trace follow: contributing cells of {s.Address} could not be asked", ex);
                return new FocusHighlight.Narrowing(null, Reason(ex), null, false, false, null);
            }
        }

        /// <summary>
        /// Reflection wrappers are unwrapped first. Only an InvalidOperationException with a
        /// message is shown as is; anything else reads, for example, "the snapshot could not be
        /// refreshed (NullReferenceException)".
        /// </summary>
        private static string Reason(Exception ex)
        {
            var inner = ex is System.Reflection.TargetInvocationException && ex.InnerException != null ? ex.InnerException : ex;
            if (!(inner is InvalidOperationException) || inner.Message.Length <= 0)
                return "the snapshot could not be refreshed (" + inner.GetType().Name + ")";
            return inner.Message;
        }

        /// <summary>
        /// Builds a string that changes whenever the window, sheet, zoom or any pane's scroll
        /// position changes, such as "1234|Data|100#1,1". Null means no window, no worksheet or a
        /// failed read.
        /// </summary>
        private static string ScrollKey()
        {
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                var window = app.ActiveWindow;
                if (window == null) return null;
                var sheet = app.ActiveSheet as Excel.Worksheet;
                if (sheet == null) return null;
                var key = new StringBuilder();
                key.Append(window.Hwnd).Append('|').Append(sheet.Name).Append('|').Append((object)window.Zoom);
                var panes = window.Panes;
                // Panes is a 1-based COM collection, so a frozen or split window adds one
                // "#row,col" for each pane.
                for (int i = 1; i <= panes.Count; i++)
                {
                    var pane = panes[i];
                    key.Append('#').Append(pane.ScrollRow).Append(',').Append(pane.ScrollColumn);
                }
                return key.ToString();
            }
            catch
            {
                return null;
            }
        }

        private static void BeginGrid()
        {
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                // If the grid cannot be found, Begin is still called, with a zero handle, so the
                // same setup path runs either way.
                GridStill.Begin(GridStill.FindGrid(new IntPtr(app.ActiveWindow.Hwnd)));
            }
            catch
            {
                GridStill.Begin(IntPtr.Zero);
            }
        }

        private static void LogScrollStats(bool force)
        {
            // Picks the upper middle element: [1,2,3,4] gives 3, and an empty list gives 0.
            double Med(List<double> list)
            {
                if (list.Count == 0) return 0d;
                var sorted = list.OrderBy(x => x).ToArray();
                return sorted[sorted.Length / 2];
            }

            if (force) LogEveryStats();
            int settles = _scrollSettles + _keyEtw + _keyNoMove + _keyView + _keyCap + _clickEtw + _clickNoMove + _clickView + _clickCap;
            // The line is logged at most once. Without `force` it waits for 20 settles, and even
            // forced it needs at least one.
            if (_statsLogged || settles == 0 || !force && settles < 20) return;
            _statsLogged = true;
            Log.Info($"Trace follow scroll settle: {_scrollSettles} settles, median sample {Med(_sampleUs):0} us, median scroll-to-settle {Med(_latencyMs):0} ms, " +
                $"{_capHits} hit the 250 ms cap, {_etwStill} judged still by Excel's own records (no screen samples), " +
                $"{_scrollNoMove} scrolled nothing (no record, Excel's scroll position), {_scrollNoRecord} moved with no record, " +
                $"{_scrollBound} hit the {MirrorMovingCapMs} ms record bound, {_scrollPictureHolds} looks held for a picture ahead of the records, " +
                $"{_sampleUs.Count} screen samples taken, header-pixel differences judged: {_witnessFalse} no move (drawing kept), " +
                $"{_witnessMoved} moved or no record, {_timingLines} settles timed ({_slowSettles} over {SlowSettleMs:0} ms input-to-settled), " +
                $"pixels {(_sampleUs.Count == 0 ? "not used" : _pixelOk ? "on" : "off (scrollbar-only fallback)")}; " +
                $"{_editHolds} ticks held for an open cell editor with no Excel call; keys: {_keyEtw} settled by Excel's records, " +
                $"{_keyNoMove} scrolled nothing (Excel's scroll position), {_keyView} changed view, {_keyCap} hit the {KeyCapMs} ms bound, " +
                $"{_keyPixels} judged by screen samples (no record feed), {_holdMissed} held keys let go elsewhere, " +
                $"{_keyOwnScrolls} scrollbar updates kept as a key's own scroll, median wait after Excel handled the key {Med(_keyWaitMs):0.0} ms; " +
                $"clicks on the grid {_clickPresses}: {_clickEtw} settled by Excel's records, {_clickNoMove} scrolled nothing, " +
                $"{_clickView} changed view, {_clickCap} hit the {KeyCapMs} ms bound, {_clickPixels} judged by screen samples, " +
                $"median wait after Excel handled the click {Med(_clickWaitMs):0.0} ms; {_mirrorMovingCaps} scroll settles hit the " +
                $"{MirrorMovingCapMs} ms mirror-moving bound, {_calcWaits} waited for a calculation under the mirror, {_nestedLooks} ticks refused inside a look");
        }

        private static void OnTick(object sender, EventArgs e)
        {
            // A tick that comes while a look is running, but outside a settle, was pumped by a
            // read. It is refused and counted, and only the first is logged.
            if (_inTick && !_inSettle)
            {
                if (_nestedLooks++ == 0)
                    Log.Info("Trace follow: a settle-timer tick came inside a look (a read pumped messages) - refused, the look's own arm stands (logged once; counted on the scroll stats line)");
                return;
            }
            _timer?.Stop();
            // With no trace way on, ticks do nothing, even if a session object exists.
            var session = AnyOn ? _session : null;
            if (session == null) return;

            StillPort port;
            // Recording is switched on by the LANVINO_FOLLOW_RECORD variable; the recording port
            // is made on first use.
            if (!RecordOn)
                port = LiveIo;
            else
                port = _recPort ?? (_recPort = new RecordingPort());

            // Ticks during a settle only judge. RecEnd is used when the judge returns normally and
            // RecThrew when it throws, so each recording is closed exactly once.
            if (_inSettle)
            {
                RecBegin();
                bool judged = false;
                try
                {
                    JudgeInSettle(port, session);
                    judged = true;
                }
                finally
                {
                    if (judged) RecEnd("in-settle");
                    else RecThrew();
                }
                return;
            }

            // A null `sender` marks a tick that was not raised by the timer.
            TrailLook(sender != null, session);
            _inTick = true;
            bool acted = false;
            try
            {
                RecBegin();
                StillLook? look = null;
                MotionRun run = null;
                try
                {
                    look = Judge(port, session, out run);
                }
                finally
                {
                    TrailSaw();
                    if (look.HasValue) RecEnd(look.Value);
                    else RecThrew();
                }
                // An every-move look counts as action for the trail, even though no settle runs.
                if (look == StillLook.Every) acted = true;
                // A settle needs both a settle look and the run that led to it.
                if (look != StillLook.Settle || run == null) return;
                acted = true;
                // Motion, key run and ribbon state are cleared before Settle, so ticks during the
                // settle do not see the finished run as still going.
                session.Motion = null;
                EndKeyRun(session);
                session.RibbonLook = false;
                _settleSelKey = SelectionKey((Excel.Application)ExcelDnaUtil.Application);
                _inSettle = true;
                SnapshotBuilder.SettleMemo.Open();
                Settle(session, run);
                // The selection key is moved on only after Settle returns, so a failed settle
                // leaves the old key in place.
                _lastSelKey = _settleSelKey;
            }
            catch (Exception ex)
            {
                // Both failure kinds share one counter and are logged at most 20 times in total.
                // The shutdown message is logged as information, not as an error.
                session.KeepSwitchOnLine = false;
                if (ex is InvalidOperationException && ex.Message.IndexOf("Excel API is unavailable", StringComparison.Ordinal) >= 0)
                {
                    if (_logged++ < 20)
                        Log.Info("Trace follow: a settle ended because Excel is shutting down (the Excel API is unavailable)");
                }
                else if (_logged++ < 20)
                {
                    Log.Error("Trace follow: the settle failed", ex);
                }
            }
            finally
            {
                // The flags and the memo are reset on every way out, the early returns included,
                // so the next tick starts clean.
                _inSettle = false;
                _inTick = false;
                _settleSelKey = null;
                SnapshotBuilder.SettleMemo.Close();
                if (acted) TrailReset();
                else TrailLookEnd();
            }
        }

        /// <summary>
        /// 0 means Excel could not be read, 1 not ready, 2 calculating, and 3 ready and idle.
        /// </summary>
        private static int ExcelReadyState(Excel.Application app)
        {
            try
            {
                if (!app.Ready) return 1;
                return app.CalculationState == Excel.XlCalculationState.xlCalculating ? 2 : 3;
            }
            catch
            {
                return 0;
            }
        }

        internal static MotionKind CurrentMotion { get; private set; } = MotionKind.Other;

        private static readonly TraceWay[] DefaultOn = Array.Empty<TraceWay>();
        /// <summary>
        /// Entries live only as long as their key string instance is reachable.
        /// </summary>
        private static readonly ConditionalWeakTable<string, object> ParsedByAnswer = new ConditionalWeakTable<string, object>();
        private static readonly Dictionary<TraceWay, List<ITraceFollower>> _subs = new Dictionary<TraceWay, List<ITraceFollower>>();
        private static readonly HashSet<TraceWay> _on = new HashSet<TraceWay>();

        /// <summary>
        /// Starts when the type loads and is never reset, so its readings run on one process-wide
        /// timeline.
        /// </summary>
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static readonly List<double> _sampleUs = new List<double>();
        private static readonly HashSet<TraceWay> _withheld = new HashSet<TraceWay>();

        private static long _keyWakeAt = long.MaxValue; // moving-key wake time; MaxValue = none pending
        /// <summary>
        /// Shown in the stats line as pixels "on", or "off" for the scrollbar-only fallback.
        /// </summary>
        private static bool _pixelOk = true;

        private static readonly List<double> _keyWaitMs = new List<double>(); // moving-key Excel-call-to-repaint latency
        private static readonly List<double> _clickWaitMs = new List<double>();
        private static readonly List<double> _latencyMs = new List<double>(); // input-to-settled, timed settles only

        private static readonly Regex SaidAddr = new Regex(@"'[^']*'|\$?[A-Z]{1,3}\$?\d+(?::\$?[A-Z]{1,3}\$?\d+)?|\d+", RegexOptions.Compiled);

        private static readonly long[] _trailQ = new long[16];
        private static readonly long[] _trailEndQ = new long[16];
        private static readonly long[] _trailArmQ = new long[16];
        private static readonly long[] _trailPic = new long[16];
        private static readonly int[] _trailArmMs = new int[16];
        private static readonly bool[] _trailTimer = new bool[16];
        private static readonly bool[] _trailMoving = new bool[16];
        private static readonly bool[] _trailPicRead = new bool[16];
        private static readonly bool[] _trailMovingRead = new bool[16];
        // Win32 input messages.
        private static readonly uint[] MovingInput = {
            0x0100, /*WM_KEYDOWN*/ 0x0104, /*WM_SYSKEYDOWN*/ 0x0201, /*WM_LBUTTONDOWN*/
            0x0204, /*WM_RBUTTONDOWN*/ 0x0207 /*WM_MBUTTONDOWN*/ };
        /// <summary>
        /// Only the exact value "1" turns recording on.
        /// </summary>
        private static readonly bool RecordOn =
            Environment.GetEnvironmentVariable("LANVINO_FOLLOW_RECORD") == "1";

        private static readonly string RecEndMark = new string('\0', 1);

        private static readonly List<double> _everyMs = new List<double>();

        internal static readonly SettleTimes Times = new SettleTimes();

        private static long _lastSlowLogMs = -60000L;

        // Last line said per status kind and place; a repeat stays silent.
        private static readonly Dictionary<string, string> _lastSaid = new Dictionary<string, string>(StringComparer.Ordinal);

        // Status serial and line composed for it, so an unchanged line is not written again.
        private static long _composedSerial = -1L;

        private static readonly LivePort LiveIo = new LivePort();

        /// <summary>
        /// Takes the struct by ref so it is not copied. Parts ["A1 feeds 3", "rows hidden"] with no
        /// tail give "cymelor: A1 feeds 3 | rows hidden".
        /// </summary>
        private static string JoinLine(ref LineParts line) { return "cymelor: " + string.Join(" | ", line.parts.Select(p => p.Item2)) + line.tail; }

        internal sealed partial class Settled
        {
            /// <summary>
            /// Compared with the current generation in unshown members to judge whether this answer
            /// still holds.
            /// </summary>
            readonly long _generation;
            TracePart _dependents;
            FocusHighlight.Narrowing _contributes;

            /// <summary>
            /// The show setting in force when the answer was built, kept with it.
            /// </summary>
            internal TraceShow Show { get; } = TraceShow.Current;

            internal Settled(int seq, long generation, Excel.Workbook book, string bookName, string sheet,
                int row, int col, string abstain, string precedents = null, string note = null,
                bool traced = true, EngineAsk.Answer answer = null)
            {
                Seq = seq; _generation = generation; Book = book; BookName = bookName;
                Sheet = sheet; Row = row; Col = col;
                this.Answer = answer;
                Abstain = abstain; Precedents = precedents; Note = note; Traced = traced;
                Scope = ScopeOf(book, answer);
                // An answer that abstained gets no accepted state at all.
                Accepted = abstain == null ? TraceFollow.AcceptedState(Scope) : null;
            }

            /// <summary>
            /// The settled view's scope, captured WITH the answer: the active book's id plus every book
            /// the answer's baseline names. Null where it cannot be read.
            /// </summary>
            internal HashSet<string> Scope { get; }

            static HashSet<string> ScopeOf(Excel.Workbook book, EngineAsk.Answer answer)
            {
                // Without a book there is no scope. A failed COM or baseline read also gives null,
                // not a partial set.
                if (book == null) return null;
                try
                {
                    var scope = new HashSet<string>(StringComparer.Ordinal) { XBook.IdOf(book) };
                    var baseline = answer != null ? answer.Baseline : null;
                    if (baseline != null)
                        foreach (var external in baseline.Versions.Keys)
                            scope.Add(external);
                    return scope;
                }
                catch { return null; }
            }

            internal bool Traced { get; }

            internal string Accepted { get; private set; }

            internal int Seq { get; }
            internal Excel.Workbook Book { get; }
            internal string BookName { get; }
            internal string Sheet { get; }
            internal int Row { get; }
            internal int Col { get; }

            /// <summary>
            /// "[Book] Sheet!Cell"; the book name is added only for a state that is no longer
            /// current on a book that is not active.
            /// </summary>
            internal string Address
            {
                get
                {
                    // Abstained answers carry row and column 0, so they show only the sheet name.
                    // Row 3, column 2 on "Data" gives "Data!B3", and for a stale answer on an
                    // inactive book "Model" it gives "[Model] Data!B3".
                    var where = Row > 0 && Col > 0 ? Sheet + "!" + CellGeometry.A1(Row, Col, Row, Col) : Sheet;
                    if (Book == null || BookName.Length <= 0) return where;
                    return IsCurrent || IsActiveBook() ? where : ("[" + BookName + "] " + where);
                }
            }
        }
    }
}
