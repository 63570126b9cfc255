using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Excel = Microsoft.Office.Interop.Excel;
using UIA = System.Windows.Automation;

namespace Lanvino;

/// <summary>
/// Notices that the user, not a macro, changed a cell.
/// 1. FILL / PASTE / UNDO. A multi-cell write is judged from the last commit
///    key, click or chord the keyboard hook recorded: an undo or redo is
///    refused, a recent fill chord, an Enter that ended a live edit or a
///    recent click is taken as the user's own write.
/// 2. TYPED EDIT mode. A background reader polls GetGUIThreadInfo on Excel's
///    UI thread for the focused window: the cell editor and formula bar
///    classes, or the grid window with a caret whose UI Automation focus is
///    the cell editor, count as editing. The reader never calls COM.
/// 3. TYPED EDIT identification. The next SheetChange to the one cell being
///    edited is judged once: the commit key must follow the edit start, fall
///    inside the edit run and be Enter, an arrow or a click. Every refusal
///    carries its reason.
/// </summary>
internal static class TypingWatch
{
    internal const string Label = "Typed-edit watch";

    // How long a commit key may trail the last edit-mode poll and still count.
    private const int TypedWindowMs = 1500;

    private static volatile bool _closing;
    private const int ShutdownJoinMs = 1000;
    private const int ShutdownUiaMs = 500;

    private static volatile SelRec? _lastSel;
    private static volatile EditSession? _session;

    // The largest write judged as one fill or paste, and how long a click may
    // precede a bulk write.
    internal const int MaxBulkCells = 4000;
    internal const int BulkMouseMs = 4000;

    internal const string NoFormulaTyped = "the edit was typed and committed but the cell holds no formula (a value or text was entered - the = may not have reached the cell)";

    private static Excel.Application? _app;

    // ---- reader counters and state ----
    private static int _polls;
    private static int _focusless;
    private static int _editLike;
    private static int _classEdit;
    private static volatile bool _editNow;
    private static volatile bool _gridEditNow;
    private static int _focusRecheck;
    private static int _needIdle;
    private static int _needIdleAt;
    private static volatile nint _excelMain;
    private static nint _bar;
    private static long _barTriedAt;
    private static volatile bool _readerStop;
    private static int _readerGen;
    private static Thread? _reader;
    private static Task? _warmTask;
    private static bool _uiaBroken;
    private static long _focusCheckAt;
    private static int _focusCheckTick;
    private static bool _focusCheckResult;
    private static Task<bool>? _focusPending;

    internal const int InputSettleMs = 300;
    private const uint WM_GETTEXTLENGTH = 14u;
    private const uint SMTO_ABORTIFHUNG = 2u;

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LASTINPUTINFO info);

    [DllImport("user32.dll")]
    private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);

    [DllImport("user32.dll")]
    private static extern nint GetAncestor(nint hwnd, uint flags);

    [DllImport("user32.dll")]
    private static extern bool IsWindow(nint hwnd);

    [DllImport("user32.dll")]
    private static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint FindWindowEx(nint parent, nint after, string cls, string? title);

    [DllImport("user32.dll")]
    private static extern bool EnumChildWindows(nint parent, EnumProc proc, nint lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern int GetClassName(nint hwnd, StringBuilder text, int max);

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentThreadId();

    [DllImport("kernel32.dll")]
    private static extern uint GetCurrentProcessId();

    [DllImport("user32.dll")]
    private static extern nint GetForegroundWindow();

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern nint SendMessageTimeout(nint hwnd, uint msg, nint wParam, nint lParam, uint flags, uint timeoutMs, out nint result);

    internal static event System.Action? Starting;
    internal static event System.Action? Stopped;
    internal static event System.Action<object, Range>? Selected;
    internal static event WriteJudged? Written;
    internal static event System.Action? SheetActivated;
    internal static event System.Action? ContextLost;
    internal static event System.Action<EditPoll>? Polled;
    internal static event System.Action? EditBegan;
    internal static event System.Action? MainWindowChanged;
    internal static event System.Action? Heartbeat;

    private static readonly RatedLog Rate = new(Label);

    // ---- toggles: who wants the watch on ----
    private static readonly HashSet<string> Wanters = new();

    private static readonly HashSet<string> IdleClasses = new();
    private static readonly HashSet<string> SuspectClasses = new();
    private static readonly HashSet<string> RejectedClasses = new();
    private static readonly Stopwatch UiaClock = Stopwatch.StartNew();

    private static bool Need()
    { lock (Wanters) return Wanters.Count > 0; }

    /// <summary>Toggles request watch use by Lanvino feature families.</summary>
    internal static void WantTypedEdits(string who, bool on)
    {
        lock (Wanters) { if (on) Wanters.Add(who); else Wanters.Remove(who); }
        try { TabArm.WatchCommits("typed-edit:" + who, on); }
        catch (Exception ex) { Log.Info($"{Label}: the commit-key hook could not be set ({ex.GetType().Name})"); }
        Sync();
    }

    private static void Sync()
    {
        Excel.Application app = App();
        if (Need()) { Attach(app); if (Attached) StartLive(); }
        else { StopLive(); Detach(app); Stopped?.Invoke(); }
    }

    internal static bool Running => _reader is not null;

    /// <summary>Called on Excel quit or add-in unload: stops the reader,
    /// detaches Excel's events, waits briefly for UI Automation work and
    /// clears the cached state.</summary>
    internal static void Shutdown()
    {
        // Setting this first makes WarmUp and CellEditFocused decline new UI Automation work while
        // the reader is stopped.
        _closing = true;                 // before the stop, so a racing poll cannot resume
        StopLive(ShutdownJoinMs);
        if (_app is not null) Detach(_app);
        Stopped?.Invoke();
        WaitForUia("the warm-up", _warmTask);
        WaitForUia("a cell-edit focus check", _focusPending);
        // The tasks are dropped even if they are still running; WaitForUia has already logged any
        // that did not finish.
        _warmTask = _focusPending = null;
        _lastSel = null; _session = null;
        _app = null;
    }

    /// <summary>
    /// Waits at most ShutdownUiaMs for a UI Automation task still running at
    /// shutdown, and logs when the wait did not make it. The work keeps
    /// running untracked.
    /// </summary>
    private static void WaitForUia(string what, Task? t)
    {
        try
        {
            if (t is null || t.IsCompleted) return;
            // The wait is bounded by ShutdownUiaMs, so an Excel quit cannot hang on a slow UI
            // Automation call.
            if (!t.Wait(ShutdownUiaMs))
                Log.Info($"{Label}: {what} (UI Automation) was still running {ShutdownUiaMs} ms into shutdown - left to finish on its own");
        }
        catch { }
    }

    // ---------------- the typed-edit identifier ----------------

    /// <summary>The cell being edited: zeros when no edit session is recorded.</summary>
    internal static (int Row, int Col) EditCell
    {
        get { var s = _session; return (s?.Row ?? 0, s?.Col ?? 0); }
    }

    private static void CaptureActive(Excel.Application app)
    {
        try
        {
            if (app.ActiveSheet is not Worksheet ws) return;
            var c = app.ActiveCell;
            if (c is not null) _lastSel = new SelRec { Ws = ws, Row = c.Row, Col = c.Column };
        }
        catch { }
    }

    /// <summary>A single-cell selection change: this cell is what a
    /// keystroke edits. Otherwise the active cell is read instead.</summary>
    private static void NoteSelection(object sh, Range? target)
    {
        try
        {
            // A multi-cell selection does not name the cell a keystroke edits, so the active cell
            // is read instead.
            if (sh is Worksheet ws && Convert.ToInt64(target!.CountLarge, CultureInfo.InvariantCulture) == 1)
                _lastSel = new SelRec { Ws = ws, Row = target.Row, Col = target.Column };
            else CaptureActive(App());
        }
        catch { }
    }

    /// <summary>Edit-mode run tracking for the typed judgement. Runs on the
    /// reader thread and touches field values only.</summary>
    private static bool _inEditRaw;

    /// <summary>Every poll from the reader lands here: the start of an edit
    /// run opens a session on the last selected cell, later edit polls
    /// refresh it, and the first non-edit poll stamps its end.</summary>
    private static void NoteEditPoll(bool editing)
    {
        int now = Environment.TickCount;
        if (!editing)
        {
            // EndTick uses 0 to mean "still editing", so a real end that lands on tick 0 is stored
            // as 1 to keep the run marked as ended.
            if (_inEditRaw) { var s0 = _session; if (s0 is not null) Volatile.Write(ref s0.EndTick, now == 0 ? 1 : now); }
            _inEditRaw = false;
            return;
        }
        // Only the first edit poll of a run opens a session, so a later change of selection during
        // the same run does not move the cell being judged.
        if (!_inEditRaw)
        {
            _inEditRaw = true;
            try { EditBegan?.Invoke(); } catch { }
            // When no selection has been captured yet, the session is opened with a null sheet,
            // and TypedCommit refuses every write against such a session.
            SelRec? src = _lastSel;
            _session = new EditSession
            {
                Ws = src?.Ws, Row = src?.Row ?? 0, Col = src?.Col ?? 0,
                StartTick = now, LastEditTick = now,
            };
        }
        else
        {
            var s = _session; if (s is not null) Volatile.Write(ref s.LastEditTick, now);
        }
    }

    internal static string CommitWords(CommitKey k) => k switch
    {
        CommitKey.Tab => "Tab committed it (Tab moves on, never arms)",
        CommitKey.ShiftTab => "Shift+Tab committed it (it moves on, never arms)",
        CommitKey.Esc => "Esc was the last key (an Esc cancels an edit)",
        CommitKey.None => "no key or click was seen",
        _ => "the last key was not Enter, an arrow or a click",
    };

    /// <summary>Judges a write, called from OnChange. It counts as typed only
    /// when it is the one cell of the recorded edit session, the session has
    /// not been judged for another commit, the last commit key or click
    /// followed the edit start, did not come after the edit ended, came
    /// within 1.5 s of the last edit poll, and was Enter, an arrow or a
    /// click. A repeat of the same commit returns the stored verdict.</summary>
    internal static bool TypedCommit(object sh, Range target, out string why)
        => TypedCommit(sh, target, out why, out _);

    internal static bool TypedCommit(object sh, Range target, out string why, out bool editCommit)
    {
        why = ""; editCommit = false;
        try
        {
            var s = _session;
            if (s is null || s.Ws is null)
            { why = "no edit mode was seen before this write (undo, fill, replace, paste, a macro or another add-in)"; return false; }
            if (!(Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture) == 1
                  && target.Row == s.Row && target.Column == s.Col
                  && sh is Worksheet ws && XBook.SameSheet(ws, s.Ws)))
                { why = "the write was not to the one cell that was being edited"; return false; }
            if (s.Judged)
            {
                // A repeat with the same commit tick is the same commit raising SheetChange again,
                // so it gets the stored verdict and editCommit stays true.
                if (TabArm.LastCommit.Item1 == s.JudgedCommitTick)
                { editCommit = true; why = s.Verdict ?? ""; return s.Verdict is null; }
                why = "that edit was already judged (a later write to the same cell is not a typed edit)";
                return false;
            }
            editCommit = true;
            var (lastTick, lastKey) = TabArm.LastCommit;
            // The session is marked judged before any verdict is set, so a second SheetChange for
            // the same cell cannot be judged afresh; it either replays this verdict or is refused.
            s.Judged = true; s.JudgedCommitTick = lastTick;
            // A negative difference means the last recorded key or click predates this edit run,
            // so it cannot be what committed it; subtraction rather than comparison keeps this
            // right when TickCount wraps past int.MaxValue.
            if (lastTick - s.StartTick < 0) s.Verdict = "no key or click came after edit mode began";
            else
            {
                // Signed tick differences, so wrap-around compares correctly.
                int endTick = Volatile.Read(ref s.EndTick);
                // An EndTick of 0 means no non-edit poll has yet closed the run, so this check
                // applies only once the run has ended.
                if (endTick != 0 && lastTick - endTick > 0) s.Verdict = "the last key or click came after edit mode had ended";
                else if (lastTick - Volatile.Read(ref s.LastEditTick) > TypedWindowMs)
                    s.Verdict = "edit mode was last seen more than 1.5 s before the key or click that ended it";
                else s.Verdict = lastKey is CommitKey.Enter or CommitKey.Arrow or CommitKey.Mouse ? null : CommitWords(lastKey);
            }
            why = s.Verdict ?? "";
            return s.Verdict is null;
        }
        catch (Exception ex) { why = $"the edit could not be checked ({ex.GetType().Name})"; return false; }
    }

    // ---------------- fill / paste / undo-aware identification ----------------

    /// <summary>A write into a set of cells is the user's own when the
    /// keyboard hook's last chord or commit explains it: an undo or redo
    /// chord refuses, a fill chord within 3 s accepts, an Enter within the
    /// typed window or one that ended a live edit accepts, and a click within
    /// BulkMouseMs accepts. Anything else is refused with its reason.</summary>
    internal static bool UserBulkWrite(object sh, Range target, out string why, bool allowSingle = false)
    {
        why = "";
        try
        {
            if (sh is not Worksheet) { why = "the write was not on a worksheet"; return false; }
            long n = Convert.ToInt64(target.CountLarge, CultureInfo.InvariantCulture);
            // A merged-range commit may be judged as one cell.
            if (allowSingle ? n < 1 : n < 2) { why = "the write was one cell"; return false; }
            // Writes over MaxBulkCells (4000) are refused outright rather than being judged from
            // the last key.
            if (n > MaxBulkCells) { why = "the write was too large to judge as one fill or paste"; return false; }
            var (lastTick, lastKey) = TabArm.LastCommit;
            var (lastChordTick, lastChord) = TabArm.LastChord;
            int age = Environment.TickCount - lastTick;
            // A chord counts only when it is the very input the last commit recorded; an older
            // chord followed by another key is ignored.
            bool chordsOrder = lastChordTick == lastTick;
            if (chordsOrder && lastChord == BulkChord.Undo)
            { why = "an undo or redo, which restores a state rather than filling one"; return false; }
            // A fill chord is accepted for up to 3000 ms, a window separate from TypedWindowMs and
            // BulkMouseMs.
            if (chordsOrder && lastChord == BulkChord.Fill && age <= 3000) return true;

            // An Enter older than the typed window is still accepted when it ended the recorded
            // edit run, since that run's last poll vouches for it.
            if (lastKey == CommitKey.Enter && (age <= TypedWindowMs || EnterEndedEdit(lastTick))) return true;

            if (lastKey == CommitKey.Mouse && age <= BulkMouseMs) return true;

            why = "no fill, paste or click was seen just before this write (a macro, an undo or another add-in)"; return false;
        }
        catch (Exception ex) { why = "the write could not be checked (" + ex.GetType().Name + ")"; return false; }
    }

    /// <summary>True when the key at <paramref name="tick"/> came after the
    /// recorded edit began, not after it ended, and within the typed window
    /// of its last edit poll.</summary>
    private static bool EnterEndedEdit(int tick)
    {
        var s = _session;
        if (s is null || tick - s.StartTick < 0) return false;
        int end = Volatile.Read(ref s.EndTick);
        if (end != 0 && tick - end > 0) return false;
        return tick - Volatile.Read(ref s.LastEditTick) <= TypedWindowMs;
    }

    /// <summary>True when Excel's top recorded user action is a write to
    /// this range of this sheet.</summary>
    internal static bool IsRecognisedUndo(Worksheet ws, string range)
    {
        try
        {
            var top = ActionHistory.PeekTopUserEdit(true);
            if (top is null) return false;
            return top.Where == ((Excel.Workbook)((Excel._Worksheet)ws).Parent).Name + " / " + ((Excel._Worksheet)ws).Name + "!" + range;
        }
        catch { return false; }
    }

    // ---------------- Excel events ----------------

    private static Excel.Application App() => _app ??= (Excel.Application)ExcelDnaUtil.Application;

    private static bool Attached => ExcelEvents.Has(Label);

    private static void Attach(Excel.Application app)
    {
        if (Attached) return;
        try
        {
            ExcelEvents.SheetSelectionChange.Add(EventOrder.TypedEdit, Label, (SheetEvent e) => OnSelection(e.Sheet, e.Target));
            ExcelEvents.SheetChange.Add(EventOrder.TypedEdit, Label, (SheetEvent e) => OnChange(e.Sheet, e.Target));
            ExcelEvents.SheetActivate.Add(EventOrder.TypedEdit, Label, (object _) =>
            {
                MainEvent(); CaptureActive(App()); SheetActivated?.Invoke();
            });
            ExcelEvents.WorkbookActivate.Add(EventOrder.TypedEdit, Label, (Excel.Workbook _) =>
            {
                MainEvent(); CaptureActive(App()); SheetActivated?.Invoke();
            });
            ExcelEvents.WorkbookDeactivate.Add(EventOrder.TypedEdit, Label, (Excel.Workbook _) => ContextLost?.Invoke());
            ExcelEvents.WindowDeactivate.Add(EventOrder.TypedEdit, Label, (WindowEvent _) => ContextLost?.Invoke());
            ExcelEvents.WorkbookBeforeClose.Add(EventOrder.TypedEdit, Label, (CloseEvent _) => ContextLost?.Invoke());
        }
        catch (Exception ex)
        {
            Log.Error("Typed-edit watch: Excel's events could not be attached - it stays off this session", ex);
            // A partial attach is removed, so no half-set handlers stay live.
            Detach(app);
            return;
        }
        CaptureActive(app);
        if (Need()) StartLive();
    }

    private static void Detach(Excel.Application app) => ExcelEvents.Remove(Label);

    private static void OnSelection(object sh, Range target)
    {
        MainEvent();
        NoteSelection(sh, target);
        Selected?.Invoke(sh, target);
    }

    private static void OnChange(object sh, Range target)
    {
        MainEvent();
        // Writes made by ShadowRecorder itself are not judged or reported.
        if (ShadowRecorder.IsSelfWriting) return;
        try
        {
            bool typed = TypedCommit(sh, target, out string why, out bool editCommit);
            Written?.Invoke(sh, target, typed, why, editCommit);
        }
        catch (Exception ex) { Log.Info($"{Label}: the edit could not be read ({ex.GetType().Name})"); }
        finally { CaptureActive(App()); }
    }

    // ---------------- counters ----------------

    internal static int Polls => Volatile.Read(ref _polls);
    internal static int EditLikePolls => Volatile.Read(ref _editLike);
    internal static int ClassEditPolls => Volatile.Read(ref _classEdit);
    internal static int FocuslessPolls => Volatile.Read(ref _focusless);

    internal static string RefusalCounts() => Rate.Counts();

    internal static bool EditingNow => _editNow;

    /// <summary>True when the reader last saw the grid editor, or the
    /// calling thread's focus is the cell editor or formula bar.</summary>
    internal static bool EditorOpen()
    {
        if (_gridEditNow && _reader is not null) return true;
        var info = new GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<GUITHREADINFO>() };
        if (!GetGUIThreadInfo(GetCurrentThreadId(), ref info)) return false;
        string cls = ClassOf(info.hwndFocus);
        // This fallback reads the calling thread's focus, so it sees the editor classes only when
        // called on Excel's UI thread.
        return cls == "EXCEL6" || cls == "EXCEL<";
    }

    internal static bool IsCurrent(int gen) => gen == _readerGen;

    internal static nint ExcelMain => _excelMain;

    internal static bool UiaBroken
    {
        get => _uiaBroken;
        set => _uiaBroken = value;
    }

    // ---------------- the reader ----------------

    private static void StartLive()
    {
        if (_reader is not null) return;
        _closing = false;
        _readerStop = false;
        // A new generation ends any reader left over from an earlier start at its next loop check,
        // even when it has not yet seen _readerStop.
        int gen = Interlocked.Increment(ref _readerGen);
        _polls = 0; _focusless = 0; _editLike = 0; _classEdit = 0;
        _editNow = false; _gridEditNow = false;
        _bar = IntPtr.Zero; _barTriedAt = 0;
        _needIdle = 0;
        _inEditRaw = false;
        // Both class sets are cleared under the IdleClasses lock, the same lock NoteClass uses for
        // either set.
        lock (IdleClasses) { IdleClasses.Clear(); SuspectClasses.Clear(); }

        // The reader polls the thread that owns Excel's main window.
        uint toggleThread = GetCurrentThreadId();
        uint uiThread = toggleThread;
        try
        {
            // The main window's owning thread is polled, because the thread running the toggle may
            // not be Excel's UI thread.
            _excelMain = new IntPtr(App().Hwnd);
            uint owner = GetWindowThreadProcessId(_excelMain, out _);
            if (owner != 0) uiThread = owner;
        }
        catch (Exception ex)
        {
            _excelMain = IntPtr.Zero;
            Log.Info($"{Label}: Excel's main window could not be read ({ex.GetType().Name}); polling this thread's focus");
        }
        Log.Info($"{Label}: reader polls UI thread {uiThread} (toggle ran on thread {toggleThread}), Excel main window 0x{(long)_excelMain:X}");
        try { Starting?.Invoke(); }
        catch (Exception ex) { Log.Info($"{Label}: a feature's start hook failed ({ex.GetType().Name})"); }
        // Running as a background thread, the reader cannot keep the process alive if StopLive is
        // never reached.
        _reader = new Thread(() => ReaderLoop(uiThread, gen)) { IsBackground = true, Name = "cymelor typed-edit watch" };
        _reader.Start();
        Log.Info("Typed-edit watch: edit-mode poll started (reads the focus window without COM)");
        WarmUp(_excelMain);
    }

    /// <summary>Brings the UI Automation client up off the UI thread, so the
    /// first edit's checks do not start cold.</summary>
    private static void WarmUp(nint main)
    {
        if (_uiaBroken)
        {
            Log.Info("Typed-edit watch: edit detector warm-up skipped - UI Automation is off for this session");
            return;
        }
        if (_closing) return;
        var sw = Stopwatch.StartNew();
        try
        {
            _warmTask = Task.Run(() =>
            {
                string outcome;
                try { outcome = WarmUia(main); }
                catch (Exception ex) when (ex is System.IO.FileNotFoundException or System.IO.FileLoadException or TypeLoadException or MissingMethodException)
                {
                    // A missing or unloadable UI Automation assembly turns off every UI Automation
                    // check for the rest of the session.
                    _uiaBroken = true;
                    outcome = "found UI Automation unavailable (" + ex.GetType().Name + ") - the grid-window edit check and the live text read are off this session";
                }
                catch (Exception ex)
                {
                    outcome = "failed (" + ex.GetType().Name + ": " + NameDelete.FirstLine(ex.Message) + ") - the first edit's UI Automation calls start cold";
                }
                Log.Info($"{Label}: edit detector warm-up {outcome} in {sw.ElapsedMilliseconds} ms");
            });
        }
        catch (Exception ex) { Log.Info($"{Label}: edit detector warm-up could not start ({ex.GetType().Name})"); }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static string WarmUia(nint main)
    {
        var root = main != IntPtr.Zero ? UIA.AutomationElement.FromHandle(main) : UIA.AutomationElement.RootElement;
        string cls = root.Current.ClassName ?? "";
        UIA.TreeWalker.ControlViewWalker.GetFirstChild(root);
        return "done (UI Automation client up on window class '" + cls + "')";
    }

    private static void StopLive(int joinMs = 300)
    {
        _readerStop = true;
        // Bumping the generation as well as setting the stop flag makes IsCurrent false at once
        // for polls already delivered.
        Interlocked.Increment(ref _readerGen);
        _editNow = false;
        _gridEditNow = false;
        Thread? t = _reader;
        // The field is cleared before the join, so Running reads false and a later StartLive can
        // start a fresh reader even if this one is slow to exit.
        _reader = null;
        try
        {
            if (t is not null && !t.Join(joinMs))
                Log.Info($"{Label}: the reader thread did not stop within {joinMs} ms - it ends at its next poll");
        }
        catch { }
        Log.Info($"{Label}: edit-mode poll stopped (polls {Polls}, edit-like windows seen {EditLikePolls}, class-matched edit polls {ClassEditPolls}, focus-less polls {FocuslessPolls}) [refusals/gates: {RefusalCounts()}]");
    }

    /// <summary>A workbook event just ran: the next edit-like poll is held
    /// until one idle poll, and the grid focus check is redone.</summary>
    private static void MainEvent()
    {
        _needIdleAt = Environment.TickCount;
        Volatile.Write(ref _needIdle, 1);
        Volatile.Write(ref _focusRecheck, 1);
    }

    private static void ReaderLoop(uint uiThread, int gen)
    {
        bool hot = false;
        var clock = Stopwatch.StartNew();
        long nextBeat = 30000;
        while (!_readerStop && gen == _readerGen)
        {
            try
            {
                // Polls run every 25 ms while an edit is taken, 80 ms while Excel is in front and
                // 250 ms otherwise.
                Thread.Sleep(hot ? 25 : ExcelInFront() ? 80 : 250);
                if (clock.ElapsedMilliseconds >= nextBeat)
                {
                    nextBeat += 30000;
                    Heartbeat?.Invoke();
                }
                var info = new GUITHREADINFO { cbSize = (uint)Marshal.SizeOf<GUITHREADINFO>() };
                if (!GetGUIThreadInfo(uiThread, ref info)) continue;
                Interlocked.Increment(ref _polls);
                nint focus = info.hwndFocus;
                string cls = focus == IntPtr.Zero ? "" : ClassOf(focus);
                if (focus == IntPtr.Zero) Interlocked.Increment(ref _focusless);
                bool classEdit = cls == "EXCEL6" || cls == "EXCEL<";
                nint root = focus != IntPtr.Zero ? GetAncestor(focus, 2u) : IntPtr.Zero;
                // Focus inside another XLMAIN window of this thread means the user moved to
                // another Excel window, so that window becomes the main window.
                if (root != IntPtr.Zero && root != _excelMain && ClassOf(root) == "XLMAIN") AdoptMain(root);
                bool onMain = root != IntPtr.Zero && root == _excelMain;
                bool caret = info.hwndCaret != IntPtr.Zero;
                // The grid window only counts as editing with a caret and UI Automation focus on
                // the cell editor, because the grid window keeps focus when no cell is being
                // edited.
                bool gridEdit = cls == "EXCEL7" && onMain && caret && CellEditFocused();
                bool editing = classEdit || gridEdit || (focus != IntPtr.Zero && focus == _bar);
                _editNow = editing;
                _gridEditNow = gridEdit;
                // The session is updated from the raw editing state, before the hold below, so run
                // start and end ticks stay exact even while a poll is held.
                NoteEditPoll(editing);

                bool taken = editing;
                bool held = false;
                // After a workbook event, edit-like polls within TypedWindowMs of it are not taken
                // until one idle poll clears the hold; once that time passes the hold simply
                // lapses.
                if (taken && Volatile.Read(ref _needIdle) != 0)
                {
                    if (Environment.TickCount - _needIdleAt < TypedWindowMs)
                    {
                        held = true;
                        taken = false;
                        Rate.Note("held-after-event", "an edit-like poll right after a workbook event was not taken as typing (waiting for one idle poll)");
                    }
                    else Volatile.Write(ref _needIdle, 0);
                }
                if (!taken && onMain && caret) NoteRejected(cls);
                NoteClass(focus, cls, caret);
                if (!taken)
                {
                    // A non-edit poll that was not held is the idle poll that releases the hold.
                    if (!held) Volatile.Write(ref _needIdle, 0);
                }
                else
                {
                    Interlocked.Increment(ref _editLike);
                    if (classEdit) Interlocked.Increment(ref _classEdit);
                }
                hot = taken;
                Polled?.Invoke(new EditPoll(focus, classEdit, taken, gen));
            }
            catch (Exception ex)
            {
                Rate.Note("reader-skip-" + ex.GetType().Name, "the reader thread skipped a poll (" + ex.GetType().Name + ")");
            }
        }
    }

    private static void AdoptMain(nint root)
    {
        Log.Info($"{Label}: the focused Excel window changed (0x{(long)_excelMain:X} to 0x{(long)root:X}); formula bar and UI Automation elements dropped");
        _excelMain = root;
        _bar = IntPtr.Zero;
        _barTriedAt = 0;
        try { MainWindowChanged?.Invoke(); } catch { }
    }

    private static void NoteRejected(string cls)
    {
        string name = cls.Length == 0 ? "(none)" : cls;
        bool isNew;
        lock (RejectedClasses) isNew = RejectedClasses.Add(name);
        if (isNew)
            Log.Info($"{Label}: caret in focus class '{name}' is not the cell editor or the formula bar - not counted as cell editing");
    }

    private static void NoteClass(nint focus, string cls, bool suspect)
    {
        string name = cls.Length == 0 ? "(none)" : cls;
        HashSet<string> set = suspect ? SuspectClasses : IdleClasses;
        bool isNew;
        // Each set logs at most five distinct classes, which keeps the log bounded in long
        // sessions.
        lock (IdleClasses) isNew = set.Count < 5 && set.Add(name);
        if (!isNew) return;
        int len = focus == IntPtr.Zero ? -1 : TextLength(focus);
        Log.Info($"{Label}: focus class #{set.Count} {(suspect ? "while editing-like" : "while idle")}: '{name}', text length {len}");
    }

    // ---------------- Win32 helpers ----------------

    /// <summary>The formula bar window under Excel's main window, cached and
    /// looked up again at most every 2 s.</summary>
    internal static nint FormulaBar(nint focus)
    {
        // The cached bar is reused only while the window still exists and still sits under the
        // current main window.
        if (_bar != IntPtr.Zero && IsWindow(_bar) && GetAncestor(_bar, 2u) == _excelMain) return _bar;
        long now = Stopwatch.GetTimestamp() / (Stopwatch.Frequency / 1000);
        // A failed lookup is retried at most every 2000 ms; _barTriedAt of 0 means no lookup has
        // run yet.
        if (now - _barTriedAt < 2000 && _barTriedAt != 0) return IntPtr.Zero;
        _barTriedAt = now;
        nint main = _excelMain;
        if (main == IntPtr.Zero && focus != IntPtr.Zero) main = GetAncestor(focus, 2u);
        if (main == IntPtr.Zero) return IntPtr.Zero;
        nint bar = FormulaBarOf(main);
        if (bar != _bar)
            Log.Info($"{Label}: formula bar window {(bar == IntPtr.Zero ? "not found under Excel's main window" : string.Format("found (class EXCEL<, text length {0})", TextLength(bar)))}");
        _bar = bar;
        return bar;
    }

    internal static nint FormulaBarOf(nint main)
    {
        // The direct child is tried first; the full descendant walk runs only when it is missing.
        nint direct = FindWindowEx(main, IntPtr.Zero, "EXCEL<", null);
        if (direct != IntPtr.Zero) return direct;
        nint hit = IntPtr.Zero;
        EnumChildWindows(main, (h, _) =>
        {
            if (ClassOf(h) == "EXCEL<") { hit = h; return false; }
            return true;
        }, IntPtr.Zero);
        return hit;
    }

    /// <summary>Whether UI Automation's focus is Excel's cell editor. Runs
    /// the query off-thread with a 100 ms wait, reuses a recent answer while
    /// input is settled, and never starts a second query while one is
    /// pending.</summary>
    private static bool CellEditFocused()
    {
        if (_uiaBroken || _closing) return false;
        long now = UiaClock.ElapsedMilliseconds;
        // Answers younger than 100 ms are reused without another query.
        if (_focusCheckAt != 0 && now - _focusCheckAt < 100) return _focusCheckResult;
        // Up to 1000 ms an answer is kept while no input came in the 300 ms before it and no
        // workbook event asked for a recheck; the exchange also consumes that recheck request.
        if (_focusCheckAt != 0 && Interlocked.Exchange(ref _focusRecheck, 0) == 0
            && now - _focusCheckAt < 1000 && SettledBefore(_focusCheckTick))
            return _focusCheckResult;
        Task<bool>? pending = _focusPending;
        if (pending is not null)
        {
            // While an earlier query is still running, no second one starts and the grid is
            // reported as not editing.
            if (!pending.IsCompleted) return false;
            _focusPending = null;
        }
        _focusCheckAt = now;
        _focusCheckTick = Environment.TickCount;
        bool result = false;
        try
        {
            Task<bool> check = Task.Run<bool>(FocusInCellEdit);
            // A query slower than 100 ms is left pending, and this poll reads false rather than
            // block the reader.
            if (check.Wait(100)) result = check.Result;
            else _focusPending = check;
        }
        catch (AggregateException ex) when (ex.InnerException is System.IO.FileNotFoundException or System.IO.FileLoadException or TypeLoadException or MissingMethodException)
        {
            _uiaBroken = true;
            Rate.Note("uia-missing", "UI Automation is not available - the grid-window edit check is off for this session");
        }
        catch { result = false; }
        _focusCheckResult = result;
        return result;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static bool FocusInCellEdit()
    {
        if (!ExcelInFront()) return false;
        try
        {
            var el = UIA.AutomationElement.FocusedElement;
            // Only the focused element and three ancestors are checked.
            for (int depth = 0; el is not null && depth < 4; depth++)
            {
                // Leaving this process means focus is outside this Excel, so the walk stops with
                // false.
                if (el.Current.ProcessId != (int)GetCurrentProcessId()) return false;
                if (el.Current.AutomationId == "CellEdit") return true;
                el = UIA.TreeWalker.ControlViewWalker.GetParent(el);
            }
        }
        catch (UIA.ElementNotAvailableException) { }
        return false;
    }

    /// <summary>True when the foreground window belongs to this Excel.</summary>
    internal static bool ExcelInFront()
    {
        nint fg = GetForegroundWindow();
        if (fg == IntPtr.Zero) return false;
        GetWindowThreadProcessId(fg, out uint pid);
        if (pid != GetCurrentProcessId()) return false;
        // With no main window known, any window of this process counts as Excel in front.
        if (_excelMain == IntPtr.Zero) return true;
        if (fg == _excelMain) return true;
        // Flag 3 is GA_ROOTOWNER, so dialogs owned by an Excel main window also count as Excel in
        // front.
        nint owner = GetAncestor(fg, 3u);
        return owner == _excelMain || (owner != IntPtr.Zero && ClassOf(owner) == "XLMAIN");
    }

    internal static int LastInputTick()
    {
        var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
        if (!GetLastInputInfo(ref info)) return 0;
        return (int)info.dwTime;
    }

    /// <summary>True when the last user input came at least InputSettleMs
    /// before <paramref name="readTick"/>.</summary>
    internal static bool SettledBefore(int readTick)
    {
        int last = LastInputTick();
        // A zero tick means GetLastInputInfo failed, which counts as not settled.
        return last != 0 && !(readTick - last < InputSettleMs);
    }

    internal static string ClassOf(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return "";
        var sb = new StringBuilder(64);
        return GetClassName(hwnd, sb, sb.Capacity) != 0 ? sb.ToString() : "";
    }

    internal static int TextLength(nint hwnd)
    {
        if (hwnd == IntPtr.Zero) return -1;
        // SMTO_ABORTIFHUNG with a 60 ms limit keeps a hung window from stalling the reader; -1
        // means the length could not be read.
        if (SendMessageTimeout(hwnd, WM_GETTEXTLENGTH, IntPtr.Zero, IntPtr.Zero, SMTO_ABORTIFHUNG, 60, out nint len) != IntPtr.Zero)
            return (int)len;
        return -1;
    }

    // ---------------- types ----------------

    private sealed class SelRec
    {
        internal required Worksheet Ws;
        internal int Row;
        internal int Col;
    }

    private sealed class EditSession
    {
        internal Worksheet? Ws;
        internal int Row;
        internal int Col;
        internal int StartTick;
        internal int LastEditTick;
        internal int JudgedCommitTick;
        internal int EndTick;
        internal string? Verdict;
        internal bool Judged;
    }

    private delegate bool EnumProc(nint hwnd, nint lParam);

    private struct GUITHREADINFO
    {
        public uint cbSize;
        public uint flags;
        public nint hwndActive;
        public nint hwndFocus;
        public nint hwndCapture;
        public nint hwndMenuOwner;
        public nint hwndMoveSize;
        public nint hwndCaret;
        public RECT rcCaret;
    }

    private struct LASTINPUTINFO
    {
        public uint cbSize;
        public uint dwTime;
    }

    private struct RECT
    {
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
