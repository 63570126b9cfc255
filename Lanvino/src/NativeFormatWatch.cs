/*
 * Watches for format, row, column, outline and sort commands that the user runs in Excel itself,
 * through ribbon commands, Ctrl chords, Alt+Shift arrows and clicks on Office command windows, and
 * records their effect as an undoable action. Before the command runs, Note reads the selection's
 * formats, merges, rows, columns or sort contents into a single Pending. Queue then schedules Seal
 * on Excel's next macro tick, after the command. Seal compares Excel's undo depth and head and
 * ActionHistory's counters with those taken in Note, which tells it whether the command changed
 * anything, undid something, or met another recorded edit. Only then does it hand the changed
 * parts to ActionHistory. All shared state lives in static fields.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using ExcelInterop = Microsoft.Office.Interop.Excel;
using Range = Microsoft.Office.Interop.Excel.Range;

namespace Lanvino;

/// <summary>
/// Records the user's own format and sort actions.
/// </summary>
static class NativeFormatWatch
{
    /// <summary>
    /// A Pending younger than this takes in further notices for the same gesture instead of
    /// starting a new read; an older one is dropped at the next Note.
    /// </summary>
    static readonly TimeSpan Stale = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Label of the formats edit, and of the composite when no sort contents were read.
    /// </summary>
    const string UndoLabel   = "Your format change";
    /// <summary>
    /// Id used when a key or click lands in Office UI but the command is unknown; ReadForCommand
    /// picks rows or columns from the selection's shape, and a later AnyClick on an existing
    /// Pending adds nothing.
    /// </summary>
    const string AnyClick    = "any click";
    /// <summary>
    /// Depth at which Seal treats Excel's undo list as full, because an unchanged head at that
    /// depth no longer proves that nothing ran.
    /// </summary>
    const int    UndoListCap = 100;

    /// <summary>
    /// Markers around the watch's section of the settings page template; FilterUi cuts from the
    /// start of UiBegin through the end of UiEnd.
    /// </summary>
    const string UiBegin = "<!--NFW-BEGIN-->";
    const string UiEnd   = "<!--NFW-END-->";

    /// <summary>
    /// Win32 hook types for thread keyboard and mouse hooks; a hook acts only when its code is
    /// HC_ACTION.
    /// </summary>
    const int HC_ACTION = 0;
    const int WH_KEYBOARD = 2;
    const int WH_MOUSE    = 7;

    /// <summary>
    /// Virtual keys the hooks test; digits and letters are compared through their character codes.
    /// </summary>
    const int VK_SHIFT     = 0x10;
    const int VK_CONTROL   = 0x11;
    const int VK_MENU      = 0x12;
    const int VK_LEFT      = 0x25;
    const int VK_RIGHT     = 0x27;
    const int VK_OEM_MINUS = 0xBD;
    const int VK_OEM_3     = 0xC0;

    /// <summary>
    /// The mouse hook starts a read on button down and queues the seal on button up.
    /// </summary>
    const int WM_LBUTTONDOWN = 0x0201;
    const int WM_LBUTTONUP   = 0x0202;

    /// <summary>
    /// The high bit of the result is set while the key is down; Down tests it.
    /// </summary>
    [DllImport("user32.dll")]
    static extern short GetKeyState(int vk);

    [DllImport("user32.dll")]
    static extern nint GetFocus();

    [DllImport("user32.dll")]
    static extern nint GetParent(nint hWnd);

    /// <summary>
    /// Used by IsExcelUi to match Office command window classes by prefix.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    static extern int GetClassName(nint hWnd, StringBuilder name, int size);

    /// <summary>
    /// Installed by Install only when not already on, and removed by Uninstall.
    /// </summary>
    static readonly ThreadHook _key   = new();
    static readonly ThreadHook _mouse = new();

    /// <summary>
    /// The read for the command in flight; Seal acts only while its Pending is still this one, so a
    /// newer Note or Uninstall cancels an older seal.
    /// </summary>
    static Pending _pending;
    /// <summary>A read that Excel's command did not use yet; the next command on the same selection takes it over.</summary>
    static Pending _heldRead;
    /// <summary>The last selection whose read gave nothing, so a plain click on it is not read again.</summary>
    static (Workbook, string)? _tooBig;

    internal static bool On => Settings.Current.WatchNativeFormats;

    /// <summary>Removes the watch's part of the settings page while the watch is off.</summary>
    internal static string FilterUi(string template)
    {
        // While the watch is on, the page keeps its section.
        if (On)
            return template;
        int begin = template.IndexOf(UiBegin, StringComparison.Ordinal);
        int end = template.IndexOf(UiEnd, StringComparison.Ordinal);
        // A missing marker, or an end marker before the begin marker, leaves the page unchanged.
        if (begin < 0 || end <= begin)
            return template;
        // The length reaches past the end marker: with begin 10, end 50 and a 14-character UiEnd,
        // 54 characters are removed from position 10.
        return template.Remove(begin, end + UiEnd.Length - begin);
    }

    /// <summary>
    /// Command ids that decide in ReadForCommand which extra reads a Pending gets; Chord and
    /// KeyProc produce these same ids.
    /// </summary>
    static bool IsSort(string id) => id is "SortAscendingExcel" or "SortDescendingExcel" or "SortCustomExcel";
    static bool IsRowCommand(string id) => id is "RowHeight" or "RowHeightAutoFit" or "RowsHide" or "RowsUnhide";
    static bool IsColumnCommand(string id) => id is "ColumnWidth" or "ColumnWidthAutoFit" or "ColumnWidthDefault" or "ColumnsHide" or "ColumnsUnhide";
    static bool IsOutlineCommand(string id) => id is "OutlineGroup" or "OutlineUngroup" or "OutlineShowDetail" or "OutlineHideDetail";

    internal static void NoteRibbon(string idMso)
    {
        // Ribbon commands do not wait for a mouse-up, so the seal is queued at once.
        Note("ribbon", idMso);
    }

    static void Note(string source, string id, bool waitForUp = false)
    {
        try
        {
            // Changes written by ShadowRecorder or made during ActionHistory replay are not the
            // user's own, so nothing is read.
            if (!On)
                return;
            if (ShadowRecorder.IsSelfWriting)
                return;
            if (ActionHistory.Replaying)
                return;

            if (_pending != null)
            {
                // A fresh Pending means the same gesture was noticed again, for example a click
                // followed by its ribbon id: a known id adds its reads, while AnyClick adds
                // nothing.
                if (DateTime.UtcNow - _pending.At < Stale)
                {
                    if (id != AnyClick)
                        ReadForCommand(_pending, id);
                    return;
                }
                _pending = null;
            }

            var app = (ExcelInterop.Application)ExcelDnaUtil.Application;
            // Only a worksheet inside a workbook is read; any other active sheet ends the note.
            if (!(((_Application)app).ActiveSheet is Worksheet ws) || !(((_Worksheet)ws).Parent is Workbook wb))
                return;

            // A selected shape or chart is not a Range, so there is nothing to read.
            Range sel = ((_Application)app).Selection as Range;
            if (sel == null)
                return;

            // Sheet-qualified address used to match _tooBig and _heldRead.
            string addr = ((_Worksheet)ws).Name + "!" +
                sel.get_Address(Type.Missing, Type.Missing, XlReferenceStyle.xlA1, Type.Missing, Type.Missing);
            // Only a plain click on the same selection in the same workbook skips reading; a named
            // command still reads.
            bool knownTooBig = id == AnyClick && _tooBig is (Workbook bigBook, string bigAddr) &&
                               bigAddr == addr && XBook.SameBook(bigBook, wb);

            Stopwatch clock = Stopwatch.StartNew();
            // Taken before the command runs; the comparisons here and in Seal treat a negative
            // depth as unknown.
            int depth = ExcelUndoList.Depth(app, out string undoTop);

            Pending held = _heldRead;
            // A held read is reused only if nothing changed since it was taken: same address and
            // book, same WorldSeq and Walks, and the same undo depth and head.
            if (held != null && held.Addr == addr && XBook.SameBook(held.Wb, wb) &&
                held.Seq == ActionHistory.WorldSeq && held.Walks == ActionHistory.Walks &&
                depth >= 0 && held.UndoDepth == depth && held.UndoTop == undoTop)
            {
                held.Id = id;
                held.Source = source;
                held.At = DateTime.UtcNow;
                held.WaitingForUp = waitForUp;
                ReadForCommand(held, id);
                _pending = held;
                _heldRead = null;
                if (!waitForUp)
                    Queue(held);
                return;
            }
            // Any mismatch throws the held read away.
            _heldRead = null;

            // Top and Seq are kept so that Seal can find a user edit recorded between this read
            // and the seal.
            var p = new Pending
            {
                Wb        = wb, Ws = ws, Selection = sel, Id = id, Source = source,
                At        = DateTime.UtcNow, WaitingForUp = waitForUp,
                Seq       = ActionHistory.WorldSeq, Walks = ActionHistory.Walks,
                UndoDepth = depth, UndoTop = undoTop, Addr = addr,
                Top       = ActionHistory.TopEntry,
                Where     = ActionScope.Describe(wb, ws, UndoLabel),
            };

            if (!knownTooBig)
            {
                Range cells = Clip(app, ws, sel);
                if (cells != null)
                {
                    p.Formats = ReadFormats(p, cells, source, id, out string formatStats);
                    long formatMs = clock.ElapsedMilliseconds;
                    p.Merges = Captured<MergesCapture>("merged cells", "Your merge", p, () => MergesCapture.Of(wb, ws, cells));
                    // Timing kept for the log, such as "formats 12 [...], merges 3".
                    p.Steps = string.Format("formats {0} [{1}], merges {2}", formatMs, formatStats, clock.ElapsedMilliseconds - formatMs);
                }
                // Runs even when Clip gives null, so row, column and sort reads still use the full
                // selection.
                ReadForCommand(p, id);
            }
            p.Ms = clock.ElapsedMilliseconds;

            // A selection whose read gave nothing is remembered, so the next plain click on it
            // skips reading; the Pending is still queued so Seal can tell the recorder and
            // snapshot.
            if (p.ReadNothing && !knownTooBig)
            {
                _tooBig = (wb, addr);
                Log.Info($"Native format watch ({source}): {id} not recorded ({clock.ElapsedMilliseconds} ms: {p.Steps}); " +
                         "Excel's command runs untouched, and a command it ran is still told to the recorder and the snapshot");
            }

            _pending = p;
            if (!waitForUp)
                Queue(p);
        }
        catch (Exception e)
        {
            // A failed note leaves no Pending, so the next notice starts fresh.
            _pending = null;
            Log.Info($"Native format watch skipped ({e.GetType().Name})");
        }
    }

    /// <summary>A selection past the cap is cut down to the part inside the used range.</summary>
    static Range Clip(ExcelInterop.Application app, Worksheet ws, Range sel)
    {
        try
        {
            // Over the cap, the selection is intersected with the used range: a whole column A
            // with used range A1:C20 gives A1:A20, and a selection wholly outside it gives null.
            // If this throws, the full selection is returned and ReadFormats's cap decides.
            return Convert.ToInt64(sel.CountLarge, CultureInfo.InvariantCulture) <= JournalCaps.NativeFormats.MaxCells
                ? sel
                : ((_Application)app).Intersect(sel, ((_Worksheet)ws).UsedRange);
        }
        catch
        {
            return sel;
        }
    }

    static CapturedEdit ReadFormats(Pending p, Range cells, string source, string id, out string stats)
    {
        stats = "";
        Stopwatch clock = Stopwatch.StartNew();
        try
        {
            long count = Convert.ToInt64(cells.CountLarge, CultureInfo.InvariantCulture);
            long areas = cells.Areas.Count;
            // A non-default decision refuses the read before any area is touched.
            if (JournalCaps.NativeFormats.Decide(count, areas, out string why) != default)
            {
                Log.Info($"Native format watch ({source}): {id}: formats not read - {why}");
                stats = "past the cap";
                return null;
            }

            var captureClock = new CaptureClock();
            var targets = new List<ICaptured>();
            var areaStats = new List<string>();
            // Each area is read on its own with one shared CaptureClock; if any area fails, the
            // whole read is dropped, so a partial format capture is never recorded.
            foreach (Range area in cells.Areas)
            {
                Answer<XmlFormatsCapture> answer = XmlFormatsCapture.Of(p.Wb, p.Ws, area, captureClock);
                if (!answer.Is(out XmlFormatsCapture capture))
                {
                    Log.Info($"Native format watch ({source}): {id}: formats not read - {answer.Why} ({clock.ElapsedMilliseconds} ms)");
                    stats = "not read";
                    return null;
                }
                targets.Add(capture);
                areaStats.Add(capture.Stats);
            }
            stats = string.Format("{0:N0} positions, ", count) + string.Join(" | ", areaStats);
            return new CapturedEdit(UndoLabel, p.Where, targets, null);
        }
        catch (Exception e)
        {
            Log.Info($"Native format watch ({source}): {id}: formats not read - {NameDelete.FirstLine(e.Message)} ({clock.ElapsedMilliseconds} ms)");
            stats = "not read";
            return null;
        }
    }

    /// <summary>
    /// Adds only the reads that this id needs and that the Pending lacks, so calling it again for
    /// another notice does not repeat a read.
    /// </summary>
    static void ReadForCommand(Pending p, string id)
    {
        if (IsSort(id))
            p.Sorted = true;
        if (IsSort(id) && p.Content == null)
            ReadSort(p, id);

        bool wholeRows = false;
        bool wholeColumns = false;
        try
        {
            // wholeRows means the selection spans every column, as when rows 3:5 are selected;
            // with the whole sheet selected both are true, and AnyClick and outline commands then
            // read neither lines.
            wholeRows = p.Selection.Columns.Count == ((_Worksheet)p.Ws).Columns.Count;
            wholeColumns = p.Selection.Rows.Count == ((_Worksheet)p.Ws).Rows.Count;
        }
        catch
        {
        }

        // Outline commands read rows unless whole columns are selected, and read columns unless
        // whole rows are.
        bool readRows = IsRowCommand(id) ||
                        (IsOutlineCommand(id) && !wholeColumns) ||
                        (id == AnyClick && wholeRows && !wholeColumns);
        bool readColumns = IsColumnCommand(id) ||
                           (IsOutlineCommand(id) && !wholeRows) ||
                           (id == AnyClick && wholeColumns && !wholeRows);

        if (readRows && p.Rows == null)
            p.Rows = Captured<LinesCapture>("rows", "Your row change", p, () => LinesCapture.Of(p.Wb, p.Ws, p.Selection, true));
        if (readColumns && p.Columns == null)
            p.Columns = Captured<LinesCapture>("columns", "Your column change", p, () => LinesCapture.Of(p.Wb, p.Ws, p.Selection, false));
    }

    static void ReadSort(Pending p, string id)
    {
        // A region that cannot be read still leaves the selection's formats read in Note.
        Range region = SortRegion(((_Worksheet)p.Ws).Application, p.Ws, p.Selection);
        if (region == null)
        {
            Log.Info($"Native format watch: {id}: the sort range could not be read; its formats are still read");
            return;
        }

        // Contents are read as formulas without direct formats; formats are read separately over
        // the same region.
        CaptureOutcome outcome = CellEdit.TryCapture(p.Wb, p.Ws, region, EditKind.Formulas, "Your sort",
                                                     out CellEdit content, out string why, null, CellEdit.DirectFormats.None);
        if (outcome != default || content == null)
        {
            Log.Info($"Native format watch: {id}: the sort's contents were not read - {outcome}{(why == null ? "" : ": " + why)}");
            return;
        }
        p.Content = content;
        // Replaces the formats read from the selection, because a sort can move cells outside it;
        // a refused read leaves Formats null.
        p.Formats = ReadFormats(p, region, "sort", id, out _);
    }

    /// <summary>
    /// Wraps one read so that a refusal or an exception is logged and gives null, leaving the other
    /// reads of the Pending untouched.
    /// </summary>
    private static CapturedEdit Captured<T>(string what, string label, Pending p, Func<Answer<T>> read) where T : ICaptured
    {
        try
        {
            Answer<T> ans = read();
            if (ans.Is(out T ret))
                return new CapturedEdit(label, p.Where, new List<ICaptured> { ret }, null);
            Log.Info($"Native format watch: {what} not read ({ans.Why})");
            return null;
        }
        catch (Exception e)
        {
            Log.Info($"Native format watch: {what} not read ({NameDelete.FirstLine(e.Message)})");
            return null;
        }
    }

    /// <summary>The command runs first; its result is sealed on Excel's next macro tick.</summary>
    static void Queue(Pending p)
    {
        ExcelAsyncUtil.QueueAsMacro(() => Seal(p));
    }

    /// <summary>The region a sort can move: the current region, widened by a table or an autofilter on the selection.</summary>
    static Range SortRegion(ExcelInterop.Application app, Worksheet ws, Range sel)
    {
        // A failed region read gives null; a failed table or filter step keeps the region built so
        // far.
        try
        {
            Range region;
            // The current region is read inside this scope.
            using (ExcelRepeat.Command())
            {
                if (!SheetRead.Region(sel).Is(out Range read) || read == null)
                    return null;
                region = read;
            }

            try
            {
                ListObject table = sel.ListObject;
                if (table != null)
                    region = ((_Application)app).Union(region, table.Range);
            }
            catch
            {
            }

            try
            {
                // The filter range widens the region only when it overlaps the selection.
                if (((_Worksheet)ws).AutoFilterMode)
                {
                    Range filtered = ((_Worksheet)ws).AutoFilter?.Range;
                    if (filtered != null && ((_Application)app).Intersect(filtered, sel) != null)
                        region = ((_Application)app).Union(region, filtered);
                }
            }
            catch
            {
            }

            return region;
        }
        catch
        {
            return null;
        }
    }

    static void Seal(Pending p)
    {
        try
        {
            // A newer Pending or Uninstall has replaced this one, so this seal is stale.
            if (_pending != p)
                return;
            _pending = null;
            if (!On)
                return;
            // A change in ActionHistory.Walks since the read ends the seal without recording.
            if (ActionHistory.Walks != p.Walks)
                return;

            int depth = ExcelUndoList.Depth((ExcelInterop.Application)ExcelDnaUtil.Application, out string undoTop);
            // Unchanged means Excel's undo list and our history look exactly as they did before
            // the command.
            bool unchanged = p.UndoDepth >= 0 && depth >= 0 && depth == p.UndoDepth &&
                             undoTop == p.UndoTop && ActionHistory.WorldSeq == p.Seq;
            // A full undo list no longer grows, so an unchanged head says nothing there.
            bool listFull = unchanged && depth >= UndoListCap;

            // The command left no trace, for example a cancelled dialog: a read with formats but
            // no sort contents is held for the next command on the same selection.
            if (unchanged && !listFull)
            {
                if (p.Content == null && !p.ReadNothing)
                    _heldRead = p;
                return;
            }

            // When the list is full, Tell waits until a change is found, unless nothing was read
            // at all.
            if (!listFull || p.ReadNothing)
                Tell(p);

            if (p.ReadNothing)
            {
                Log.Info($"Native format watch ({p.Source}): {p.Id} ran with nothing read before it - told the recorder and the snapshot, not recorded");
                return;
            }

            // If something was recorded since the read, only a user edit newer than Top can take
            // this gesture in with it; otherwise the gesture is dropped.
            UserEdit between = ActionHistory.WorldSeq == p.Seq ? null : ActionHistory.UserEditNewerThan(p.Top);
            if (ActionHistory.WorldSeq != p.Seq && between == null)
            {
                Log.Info($"Native format watch: {p.Id} not recorded - something else was recorded in between");
                return;
            }

            // A drop to empty from more than one item with nothing of ours recorded counts as a
            // clear: depth 5 to 0 is compared, while 5 to 4, or 1 to 0, is taken as Excel's Undo
            // and skipped.
            bool cleared = depth == 0 && p.UndoDepth > 1 && ActionHistory.WorldSeq == p.Seq;
            if (p.UndoDepth >= 0 && depth >= 0 && depth < p.UndoDepth && !cleared)
            {
                Log.Info($"Native format watch: {p.Id} not recorded - it was Excel's own Undo ({p.UndoDepth} -> {depth})");
                return;
            }
            if (cleared)
                Log.Info(string.Format("Native format watch: {0}: Excel's undo list went from {1} items to empty with nothing of ours ", p.Id, p.UndoDepth) +
                         "recorded - not Excel's own Undo (it takes one), so a macro or a clear; its formats are compared");

            Stopwatch clock = Stopwatch.StartNew();
            var parts = new List<IAction>();

            // Sort contents count only if they changed since the read.
            CellEdit content = p.Content;
            if (content != null)
            {
                content.SealAfter();
                if (content.ChangedSinceCapture())
                    parts.Add(content);
            }

            // Each edit is sealed after the command and kept only when one of its targets shows a
            // change; formats then rows, columns and merges follow the contents.
            foreach (CapturedEdit edit in new[] { p.Formats, p.Rows, p.Columns, p.Merges })
            {
                if (edit == null)
                    continue;
                edit.SealAfter();
                if (edit.Targets.Any(t => t is XmlFormatsCapture formats ? formats.Changed : !t.Holds(Side.Before)))
                    parts.Add(edit);
            }

            if (parts.Count == 0)
                return;

            if (listFull)
                Tell(p);

            // A single part is recorded as it stands; several parts go into one composite, named
            // for the sort when contents were read.
            IAction action = parts.Count == 1
                ? parts[0]
                : new CompositeAction(p.Content == null ? UndoLabel : "Your sort", p.Where, parts, true, false);

            if (between == null)
                ActionHistory.RecordNativeGesture(action);
            else
                ActionHistory.RecordWithContents(between, action);

            Log.Info($"Native format watch ({p.Source}): {p.Id} recorded on {p.Where}, {parts.Count} part(s), " +
                     $"read in {p.Ms} ms ({p.Steps}), sealed in {clock.ElapsedMilliseconds} ms - Excel's own Ctrl+Z is untouched");
        }
        catch (Exception e)
        {
            Log.Info($"Native format watch: recording failed ({e.GetType().Name})");
        }
    }

    /// <summary>Tells the recorder and the snapshot that Excel changed the sheet itself.</summary>
    static void Tell(Pending p)
    {
        // Each notice is tried on its own, so a failure with the recorder still tells the
        // snapshot.
        try
        {
            ShadowRecorder.NoteNativeGesture(p.Wb, p.Ws);
        }
        catch (Exception e)
        {
            Log.Info($"Native format watch: the recorder was not told ({e.GetType().Name})");
        }

        try
        {
            // After a sort the whole sheet is marked changed, because rows may have moved outside
            // the selection.
            SnapshotBuilder.Instance.MarkChanged(p.Wb, ((_Worksheet)p.Ws).Name, p.Sorted ? null : SnapshotBuilder.AreasOf(p.Selection));
        }
        catch (Exception e)
        {
            Log.Info($"Native format watch: the snapshot was not told ({e.GetType().Name})");
        }
    }

    internal static void Install()
    {
        if (!On)
        {
            Log.Info("Native format watch: OFF (Settings.WatchNativeFormats is false) - the user's own format edits and sorts stay invisible to the Ctrl+Z chain");
            return;
        }

        // A refused hook is logged, and ribbon commands still reach NoteRibbon.
        if (!_key.On && !_key.Install(WH_KEYBOARD, KeyProc, out int keyError))
            Log.Info($"Native format watch: keyboard hook refused (win32 {keyError}); the ribbon route still works");

        if (!_mouse.On && !_mouse.Install(WH_MOUSE, MouseProc, out int mouseError))
            Log.Info($"Native format watch: mouse hook refused (win32 {mouseError}); the ribbon route still works");

        Log.Info("Native format watch: ON, keyboard hook " + (_key.On ? "ON" : "off") +
            ", mouse hook " + (_mouse.On ? "ON" : "off"));
    }

    internal static void Uninstall()
    {
        // Clearing _pending makes any seal already queued return without recording.
        _key.Remove();
        _mouse.Remove();
        _pending = null;
        _heldRead = null;
        _tooBig = null;
    }

    static nint KeyProc(int code, nint wParam, nint lParam)
    {
        if (code == HC_ACTION)
        {
            try
            {
                long flags = (long)lParam;
                // Only the first press: no key-up, no auto-repeat.
                if ((flags & 0x80000000L) == 0 && (flags & 0x40000000L) == 0)
                {
                    int vk = (int)wParam;
                    // A modifier alone never notes, so pressing Alt for key tips waits for the
                    // next key.
                    bool modifier = vk is VK_SHIFT or VK_CONTROL or VK_MENU;
                    // Any other key while focus is in Office UI, such as a key tip or Enter on a
                    // gallery, is an unknown command.
                    if (!modifier && InExcelUi(GetFocus()))
                    {
                        Note("ribbon key", AnyClick);
                    }
                    else if (IsCandidateKey(vk) && Down(VK_CONTROL) && !Down(VK_MENU))
                    {
                        string chord = Chord(vk, Down(VK_SHIFT));
                        if (chord != null && ThreadHook.IsGridWindow(GetFocus()))
                            Note("keyboard", chord);
                    }
                    else if ((vk == VK_LEFT || vk == VK_RIGHT) && Down(VK_MENU) && Down(VK_SHIFT) && !Down(VK_CONTROL) &&
                             ThreadHook.IsGridWindow(GetFocus()))
                    {
                        // Alt+Shift+Right groups and Alt+Shift+Left ungroups.
                        Note("keyboard", vk == VK_RIGHT ? "OutlineGroup" : "OutlineUngroup");
                    }
                }
            }
            catch
            {
            }
        }
        // Every key is passed on to the next hook, whether it was noted or not.
        return _key.Next(code, wParam, lParam);
    }

    static nint MouseProc(int code, nint wParam, nint lParam)
    {
        if (code == HC_ACTION)
        {
            try
            {
                int message = (int)wParam;
                // The click waits for the button-up, so Seal is queued only after the button is
                // released.
                if (message == WM_LBUTTONDOWN)
                {
                    // MOUSEHOOKSTRUCT: the window handle follows the point.
                    if (IsExcelUi(Marshal.ReadIntPtr(lParam, 8)))
                        Note("click", AnyClick, true);
                }
                else if (message == WM_LBUTTONUP)
                {
                    // Button-up queues the seal for a click Pending that is still waiting.
                    Pending pending = _pending;
                    if (pending != null && pending.WaitingForUp)
                    {
                        pending.WaitingForUp = false;
                        Queue(pending);
                    }
                }
            }
            catch
            {
            }
        }
        // Every mouse message is passed on to the next hook.
        return _mouse.Next(code, wParam, lParam);
    }

    /// <summary>Whether the window is part of Office's own command UI (ribbon, menus, galleries).</summary>
    static bool IsExcelUi(nint hwnd)
    {
        // No window, or no class name, is not Office UI.
        if (hwnd == IntPtr.Zero)
            return false;
        var name = new StringBuilder(32);
        if (GetClassName(hwnd, name, name.Capacity) <= 0)
            return false;
        string className = name.ToString();
        return className.StartsWith("NetUI", StringComparison.Ordinal) ||
               className.StartsWith("Net UI Tool Window", StringComparison.Ordinal);
    }

    static bool InExcelUi(nint focus)
    {
        // Grid focus is never UI; otherwise the focus window and up to two of its parents are
        // checked.
        if (ThreadHook.IsGridWindow(focus))
            return false;
        for (int level = 0; level < 3 && focus != IntPtr.Zero; level++, focus = GetParent(focus))
        {
            if (IsExcelUi(focus))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Keys for which Chord may return a command; the hook checks this first, before asking Chord.
    /// </summary>
    static bool IsCandidateKey(int vk) =>
        vk is >= '0' and <= '9' or 'B' or 'F' or 'I' or 'U' or VK_OEM_MINUS or VK_OEM_3;

    /// <summary>The command a Ctrl (or Ctrl+Shift) chord runs on the grid, or null.</summary>
    internal static string Chord(int vk, bool shift)
    {
        // Without Shift: Ctrl+B or Ctrl+2 gives Bold, Ctrl+9 gives RowsHide, and Ctrl+F, Ctrl+6,
        // Ctrl+7 and Ctrl+8 give null.
        if (!shift)
        {
            return vk switch
            {
                '2' or 'B' => "Bold",
                '3' or 'I' => "Italic",
                '4' or 'U' => "Underline",
                '5'        => "FormatCellsFontDialog",
                '1'        => "FormatCellsDialog",
                '9'        => "RowsHide",
                '0'        => "ColumnsHide",
                _          => null,
            };
        }

        // With Shift: Ctrl+Shift+1 through 6 and the OEM_3 key open number formats, Ctrl+Shift+7
        // gives BordersAll, and 8 gives null.
        return vk switch
        {
            >= '1' and <= '6' or VK_OEM_3 => "FormatCellsNumberDialog",
            'F'                           => "FormatCellsFontDialog",
            '7'                           => "BordersAll",
            VK_OEM_MINUS                  => "BorderNone",
            '9'                           => "RowsUnhide",
            '0'                           => "ColumnsUnhide",
            _                             => null,
        };
    }

    static bool Down(int vk) => (GetKeyState(vk) & 0x8000) != 0;

    /// <summary>
    /// One command's read before it runs, with the counters Seal compares after it runs.
    /// </summary>
    sealed class Pending
    {
        internal required Workbook  Wb;
        internal required Worksheet Ws;
        internal required Range     Selection;

        internal IAction      Top;
        internal bool         Sorted;
        internal CellEdit     Content;
        internal CapturedEdit Formats, Rows, Columns, Merges;
        /// <summary>
        /// Seq and Walks copy ActionHistory's counters, and UndoDepth copies Excel's undo depth,
        /// all taken before the command.
        /// </summary>
        internal int          Seq, Walks, UndoDepth;
        internal long         Ms;
        /// <summary>
        /// Set for clicks until the button-up queues the seal.
        /// </summary>
        internal bool         WaitingForUp;
        internal DateTime     At;

        /// <summary>
        /// True when every read was refused or skipped; Seal then only tells the recorder and
        /// snapshot.
        /// </summary>
        internal bool ReadNothing =>
            Formats == null && Merges == null && Rows == null && Columns == null && Content == null;

        /// <summary>
        /// Addr, UndoTop and Steps default to empty until Note fills them.
        /// </summary>
        internal string Id = "", Source = "", Where = "", Addr = "", UndoTop = "", Steps = "";
    }
}
