/*
 * Keeps the set of trace views that are on, the followers registered for each view, and the
 * session state that lives only while at least one view is on. Install rebuilds the on set from
 * the saved settings and installs the hooks. Toggle and ReconcileWithSettings change that set,
 * save it or follow the saved one, and call each follower's OnSwitchedOn or OnSwitchedOff.
 * UpdateHooks creates or drops the FollowSession, hooks, timers and pane state as the set turns
 * non-empty or empty. Judge decides on each look whether motion has come to rest: an open editor,
 * a held key or button, a key run or a scroll run can each defer it. ReconcileWithSettings does
 * nothing until Install has made the timer, and Uninstall tears down what Install made.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The follow-the-selection hub. On exactly while one of its views is on.
    /// </summary>
    internal static partial class TraceFollow
    {
        internal const int VerifyMs = 50;
        internal const int BaselineMs = 34;
        internal const string UndoClause = " · Ctrl+Z skips colours; can't undo formats, sorts, row/col inserts/deletes, edits outside selection";
        private static System.Windows.Forms.Timer _timer;
        private static int _seq;
        private static System.Windows.Forms.Timer _verifyTimer;
        private static Drawing _drawing;
        private const double GlideTailPx = 0.05;
        private static System.Windows.Forms.Timer _baselineTimer;
        private static int _witnessFalse;
        private static int _witnessMoved;
        private static bool _statsLogged;
        private static long _gen;
        private static bool _inSettle;
        private static int _logged;

        internal const int SettleMs = 120;
        internal const int KeyCapMs = 500;
        internal const int HoldPollMs = 100;
        internal const int QuietMs = 32;
        internal const int PollMs = 16;
        private const int AfterCalcQuietMs = 16;
        internal const int CapMs = 250;
        internal const int StillSamples = 3;
        internal const int StillMs = 50;
        private const int MirrorMovingCapMs = 2000;
        private const int RecordLateMs = 250;
        private const double RecordAfterHandledMs = 34.0;
        private const long RecordCapChars = 24 * 1024 * 1024;
        private const int RecordQueueLines = 4096;
        private const int PlainWheelRecordLateMs = 100;
        private const double PictureAheadMs = 25;
        /// <summary>
        /// The live follow session. UpdateHooks creates it when any view is on and sets it to null
        /// when every view is off, so readers copy it into a local and check for null first.
        /// </summary>
        private static TraceFollow.FollowSession _session;
        /// <summary>
        /// Cleared by EndKeyRun; volatile so a write from one thread is seen by reads on another.
        /// </summary>
        private static volatile bool _keyWaiting;
        private static bool _verifyArmed;
        private static bool _pixelLogged;
        private static bool _blankLogged;
        private static bool _editHoldLogged;
        [DllImport("user32.dll")]
        private static extern int GetSystemMetrics(int index);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern short GetAsyncKeyState(int vk);
        private static int _keyEtw;
        private static int _keyNoMove;
        private static int _keyView;
        private static int _keyCap;
        private static int _keyPixels;
        private static int _holdMissed;
        private static int _clickEtw;
        private static int _clickNoMove;
        private static int _clickView;
        private static int _clickCap;
        private static int _clickPixels;
        private static int _scrollNoMove;
        private static int _scrollBound;
        private static int _scrollPictureHolds;
        private static int _scrollNoRecord;
        private static int _etwStill;
        private static int _capHits;
        private static int _scrollSettles;
        private static int _mirrorMovingCaps;
        private static int _calcWaits;
        private static int _editHolds;
        private const int TrailCap = 16;
        private static int _trailCount;
        private static long _armQ;
        private static string _settleSelKey;
        private static string _lastSelKey;
        private static int _selRepeats;
        private static int _selRepeatStacks;
        private static int _keyOwnScrolls;
        private static bool _inTick;

        /// <summary>
        /// Raw left button down messages while a settle window is off.
        /// </summary>
        private static int _clickPresses;
        /// <summary>
        /// Index for GetSystemMetrics that returns nonzero when the left and right mouse buttons
        /// are swapped.
        /// </summary>
        private const int SM_SWAPBUTTON = 23;

        /// <summary>
        /// A message number in the application range, WM_APP (0x8000) through 0xBFFF, so it cannot
        /// clash with system messages.
        /// </summary>
        private const int WM_KEYWAKE = 0x85A1;

        private const int WM_EVERYWAKE = 0x85A2;
        private static Waker _waker;
        private static volatile nint _wakerHwnd;
        private static int _keyPosted;
        private static int _everyPosted;

        // QS_KEY (0x0001) | QS_MOUSEBUTTON (0x0004): the main thread's input-arrival bits.
        private const uint QS_KEY = 0x0001;

        private const uint QS_MOUSEBUTTON = 0x0004;

        /// <summary>
        /// PeekMessage flags without the PM_REMOVE bit, so a peek leaves the message in the queue;
        /// the value is PM_NOYIELD.
        /// </summary>
        private const uint PM_NOREMOVE_NOYIELD = 2;

        /// <summary>
        /// Hook code that tells a hook procedure it must process the message.
        /// </summary>
        private const int HC_ACTION = 0;
        /// <summary>
        /// GetAncestor flag that asks for the root window, walking up the parent chain.
        /// </summary>
        private const uint GA_ROOT = 2;

        private static BlockingCollection<string> _recQueue;
        private static System.Threading.Thread _recWriter;
        private static volatile bool _recWriteFailed;
        private static int _recDropped;
        private static Stack<StringBuilder> _recLooks;
        private static long _recChars;
        private static long _recLookCount;
        private static bool _recDone;
        private static RecordingPort _recPort;
        private static System.Windows.Forms.Timer _everyTimer;
        private static int _everyShown;
        private static int _everySame;
        private static int _everyLater;
        private static int _everyStale;
        private static bool _everyLogged;
        private static long _lastTimedStill;
        private static int _timingLines;
        private const double SlowSettleMs = 150;
        private static int _slowSettles;
        private static int _movedLogged;
        /// <summary>
        /// A memo of the last presentation; Uninstall and UpdateHooks set it to null when the
        /// session goes.
        /// </summary>
        private static (Settled, long, int, long, long)? _presentMemo;
        private static List<(Part, string)> _parts;
        private static bool _partsWrote;
        private static bool _saidNow;
        private static string _composedLine;
        private static List<(Part, string)> _lastEveryParts;
        private static bool _lastEveryWrote;
        private static int _nestedLooks;

        [DllImport("user32.dll")]
        private static extern uint GetQueueStatus(uint flags);

        [DllImport("user32.dll")]
        private static extern bool PeekMessage(out NativeMsg m, IntPtr hwnd, uint min, uint max, uint remove);
        [DllImport("user32.dll", EntryPoint = "FindWindowEx", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindWindowEx(IntPtr parent, IntPtr after, string cls, string title);

        [DllImport("user32.dll", EntryPoint = "EnumChildWindows")]
        private static extern bool EnumChildWindows(IntPtr parent, EnumChildProc proc, IntPtr lParam);
        [DllImport("user32.dll", EntryPoint = "GetWindowRect")]
        private static extern bool GetWindowRect(IntPtr hwnd, out SbRect rect);

        [DllImport("user32.dll", EntryPoint = "IsWindowVisible")]
        private static extern bool IsWindowVisible(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "GetParent")]
        private static extern IntPtr GetParent(IntPtr hwnd);

        [DllImport("user32.dll", EntryPoint = "SetWindowsHookEx", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int idHook, HookProc lpfn, IntPtr hMod, uint dwThreadId);
        [DllImport("user32.dll", EntryPoint = "UnhookWindowsHookEx")]
        private static extern bool UnhookWindowsHookEx(IntPtr hhk);

        [DllImport("user32.dll", EntryPoint = "CallNextHookEx")]
        private static extern IntPtr CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);
        [DllImport("kernel32.dll", EntryPoint = "GetCurrentThreadId")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "GetKeyState")]
        private static extern short GetKeyState(int nVirtKey);

        [DllImport("user32.dll", EntryPoint = "GetFocus")]
        private static extern IntPtr GetFocus();

        [DllImport("user32.dll", EntryPoint = "GetAncestor")]
        private static extern IntPtr GetAncestor(IntPtr hwnd, uint gaFlags);

        [DllImport("user32.dll", EntryPoint = "GetClassName", CharSet = CharSet.Unicode)]
        private static extern int GetClassName(IntPtr hWnd, StringBuilder lpClassName, int nMaxCount);

        /// <param name="json">The UTF-8 JSON text of the answer.</param>
        internal static ParsedTrace ParsePrecedents(string json) {
            // The factory never throws: a parse failure comes back as a captured exception.
            // Whatever GetValue returns for this text is therefore either a parsed trace or that
            // captured failure.
            object r = ParsedByAnswer.GetValue(json, j => {
                // Clone copies the root element out of the document, so the ParsedTrace still
                // holds valid data after the using block disposes the document.
                try { using (JsonDocument doc = JsonDocument.Parse(j, EngineAsk.TraceDocumentOptions)) return (object)new ParsedTrace(doc.RootElement.Clone()); }
                catch (Exception ex) { return ExceptionDispatchInfo.Capture(ex); }
            });
            // Throw rethrows the parse exception with its original stack trace, not this line's.
            if (r is ExceptionDispatchInfo edi) edi.Throw();
            return (ParsedTrace)r;
        }

        internal static IntPtr PaneGrid { get; private set; }

        /// <summary>
        /// Read PaneSig only while PaneSigValid is true; UpdateHooks clears both when every view
        /// goes off, and Uninstall clears the flag.
        /// </summary>
        internal static long PaneSig { get; private set; }

        internal static bool PaneSigValid { get; private set; }

        internal static GridStill.HeaderStrips? PaneStrips { get; private set; }

        internal static bool IsSettling { get { return _inSettle; } }

        /// <summary>
        /// Adds a follower to a view's list, creating the list on first use.
        /// </summary>
        internal static void Register(TraceWay way, ITraceFollower f) {
            if (!_subs.TryGetValue(way, out List<ITraceFollower> list)) {
                _subs[way] = list = new List<ITraceFollower>();
            }
            // Registering the same follower twice for one view is a no-op; Contains compares by
            // the follower's Equals.
            if (!list.Contains(f)) list.Add(f);
            // When the view is already on, Kick runs at once, so a follower that registers late
            // gets a pass without waiting for fresh input.
            if (_on.Contains(way)) Kick();
        }

        internal static void Unregister(TraceWay way, ITraceFollower f) {
            // An unknown view or an absent follower is ignored. An emptied list stays in _subs,
            // which is why HasSubscriber also checks the count.
            if (_subs.TryGetValue(way, out List<ITraceFollower> list)) list.Remove(f);
        }

        internal static bool IsOn(TraceWay way) {
            return _on.Contains(way);
        }

        internal static bool HasSubscriber(TraceWay way) {
            return _subs.TryGetValue(way, out List<ITraceFollower> list) && list.Count > 0;
        }

        /// <summary>
        /// Any view not named here falls back to its enum name.
        /// </summary>
        internal static string LabelOf(TraceWay way) {
            switch (way) {
                case TraceWay.FollowExplorer: return "Follow Explorer";
                case TraceWay.AutoPaint: return "Trace Paint";
                case TraceWay.TraceLines: return "Trace Lines";
                case TraceWay.HoverCard: return "Hover Card";
                case TraceWay.SharedRef: return "Shared Reference";
                case TraceWay.AnchorMarks: return "$ Anchor Marks";
                default: return way.ToString();
            }
        }

        /// <summary>
        /// Sets up the follower at add-in start. It opens the screen check, makes the settle timer
        /// once, makes the wake window if it can, rebuilds the on set from the settings and
        /// installs the hooks when anything is on.
        /// </summary>
        internal static void Install() {
            GridWitness.Open();
            if (_timer == null) {
                _timer = new System.Windows.Forms.Timer { Interval = SettleMs };
            }
            // Detaching before attaching keeps exactly one OnTick handler on the reused timer,
            // even if Install runs more than once.
            _timer.Tick -= OnTick;
            _timer.Tick += OnTick;
            // A failed wake window is logged and Install carries on without it; the log line
            // states what then settles on which timer.
            try {
                if (_waker == null) _waker = new Waker();
            } catch (Exception ex) {
                Log.Error("Trace follow: the wake window could not be made - keys settle on the timer, Trace Paint on the full settle", ex);
            }
            OverlayHost.RecordWaker(OnRecordPass);
            // The on set is replaced, not merged, so it matches the saved views exactly.
            _on.Clear();
            _on.UnionWith(SavedViews());
            UpdateHooks();
            if (_on.Count > 0) {
                Log.Info($"Trace views on at start: {string.Join(", ", _on.Select(LabelOf))}");
                Kick();
            }
        }

        /// <summary>
        /// Reads the saved view names and returns the views to switch on. For example, a saved list
        /// ["AutoPaint", "Bogus"] returns AutoPaint, logs Bogus and drops it; AutoPaint is then
        /// moved to _withheld if DevAccess refuses its command.
        /// </summary>
        private static HashSet<TraceWay> SavedViews() {
            List<string> saved = Settings.Current.TraceViews;
            HashSet<TraceWay> views = new HashSet<TraceWay>();
            // A null list means nothing was ever saved, so the defaults apply. An empty list is
            // different: it means every view was switched off.
            if (saved == null) {
                views.UnionWith(DefaultOn);
            } else {
                foreach (string name in saved) {
                    // Matching is case-sensitive, so "autopaint" is logged and dropped.
                    if (Enum.TryParse(name, false, out TraceWay parsed)) {
                        views.Add(parsed);
                    } else {
                        Log.Info($"Trace views: saved view '{name}' is not a known trace view (renamed or cut) - dropped");
                    }
                }
            }
            // _withheld is rebuilt on each call, so it reflects only the latest settings.
            _withheld.Clear();
            // ToList takes a snapshot first, because views is changed inside the loop and a
            // HashSet cannot be changed while it is being enumerated.
            foreach (TraceWay held in views.Where(w => !DevAccess.Allows(CommandOf(w))).ToList()) {
                views.Remove(held);
                _withheld.Add(held);
            }
            if (_withheld.Count > 0) {
                Log.Info($"Trace views: {string.Join(", ", _withheld.Select(LabelOf))} saved on but held back - g.dev is the owner's (the setting is kept)");
            }
            return views;
        }

        /// <summary>
        /// Maps a view to the command name that DevAccess.Allows checks; any other view falls back
        /// to its enum name.
        /// </summary>
        private static string CommandOf(TraceWay way) {
            switch (way) {
                case TraceWay.FollowExplorer: return "follow_explorer";
                case TraceWay.AutoPaint: return "trace_autopaint";
                case TraceWay.TraceLines: return "trace_lines";
                case TraceWay.HoverCard: return "trace_hover_card";
                case TraceWay.SharedRef: return "trace_shared_ref";
                case TraceWay.AnchorMarks: return "trace_anchor_marks";
                default: return way.ToString();
            }
        }

        /// <summary>
        /// Follows a change of the saved trace views made while the add-in runs.
        /// </summary>
        internal static void ReconcileWithSettings() {
            // A null timer means Install has not run yet, or Uninstall has already run, so there
            // is nothing to reconcile.
            if (_timer == null) return;
            HashSet<TraceWay> wanted = SavedViews();
            // The two differences between the current and the wanted set. For example, on
            // {AutoPaint, TraceLines} and wanted {TraceLines, HoverCard} give goingOff [AutoPaint]
            // and goingOn [HoverCard].
            List<TraceWay> goingOff = _on.Where(w => !wanted.Contains(w)).ToList();
            List<TraceWay> goingOn = wanted.Where(w => !_on.Contains(w)).ToList();
            // When nothing changed, the hooks, callbacks and logs are all skipped.
            if (goingOff.Count + goingOn.Count == 0) return;
            Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
            // _on is updated before UpdateHooks and the callbacks run, so both see the new set.
            _on.ExceptWith(goingOff);
            _on.UnionWith(goingOn);
            foreach (TraceWay changed in goingOff.Concat(goingOn)) ForgetEveryShown(changed);
            UpdateHooks();
            foreach (TraceWay off in goingOff) {
                DropSwitchOnLine();
                Compose(app, LabelOf(off) + " off", Subscribers(off), x => x.OnSwitchedOff(), "OnSwitchedOff", null, null, false);
                Log.Info($"Trace view {LabelOf(off)} off (settings published)");
            }
            // Unlike Toggle, the text returned by OnSwitchedOn is not shown on the status bar, and
            // no Kick follows.
            foreach (TraceWay on in goingOn) {
                foreach (ITraceFollower f in Subscribers(on)) {
                    try {
                        f.OnSwitchedOn(on);
                    } catch (Exception ex) {
                        // _logged is one counter shared with Safe and Toggle, so 20 logged
                        // follower failures in all stop further logs from every caller.
                        if (_logged++ < 20) Log.Error($"Trace follow: {f.GetType().Name}.OnSwitchedOn threw", ex);
                    }
                }
                Log.Info($"Trace view {LabelOf(on)} on (settings published)");
            }
            // Once nothing is on, the summary and screen-check statistics are flushed, the same as
            // when Toggle switches off the last view.
            if (!AnyOn) {
                Summary.Flush("every trace view off");
                GridWitness.LogStats("every trace view off");
            }
        }

        /// <summary>
        /// Teardown at add-in close. Each timer and window is stopped in its own try, so one
        /// failing dispose does not skip the rest. Each field is then set to null, so a later
        /// Install builds fresh ones.
        /// </summary>
        internal static void Uninstall() {
            try { _timer?.Stop(); _timer?.Dispose(); } catch { }
            _timer = null;
            OverlayHost.RecordWaker(null);
            try { _everyTimer?.Stop(); _everyTimer?.Dispose(); } catch { }
            _everyTimer = null;
            try { _waker?.DestroyHandle(); } catch { }
            _waker = null;
            _wakerHwnd = IntPtr.Zero;
            try { _verifyTimer?.Stop(); _verifyTimer?.Dispose(); } catch { }
            _verifyTimer = null;
            PaneSigValid = false;
            try { _baselineTimer?.Stop(); _baselineTimer?.Dispose(); } catch { }
            _baselineTimer = null;
            try {
                // Passes true here, where UpdateHooks passes false when the views merely all go
                // off.
                GridWitness.Stop(true);
            } catch (Exception ex) {
                Log.Error("Trace follow: stopping the screen check's worker failed", ex);
            }
            // Statistics and the summary are flushed while the hooks and recording are still in
            // place, before they are removed and closed below.
            LogScrollStats(true);
            Summary.Flush("add-in closing");
            GridWitness.LogStats("add-in closing");
            GridStill.Dispose();
            KeyHook.Remove();
            MouseHook.Remove();
            PointerHook.Remove();
            RecClose(true);
            FlushTiming("none (add-in closing)");
            _session = null;
            _presentMemo = null;
            _drawing = null;
        }

        /// <summary>
        /// Flips one view and saves the result before anything else. Saving first keeps the new
        /// state even when the view has no subscriber and the method returns early.
        /// </summary>
        internal static void Toggle(TraceWay way) {
            Excel.Application app = (Excel.Application)ExcelDnaUtil.Application;
            bool nowOn = !_on.Contains(way);
            if (nowOn) _on.Add(way); else _on.Remove(way);
            ForgetEveryShown(way);
            Save();
            UpdateHooks();
            string label = LabelOf(way);
            if (!nowOn) {
                DropSwitchOnLine();
                // Switch-off callbacks go through Compose, and the line that marks a view being
                // switched on is dropped first.
                Compose(app, label + " off", Subscribers(way), x => x.OnSwitchedOff(), "OnSwitchedOff", null, null, false);
                Log.Info($"Trace view {label} off");
                if (!AnyOn) {
                    Summary.Flush("every trace view off");
                    GridWitness.LogStats("every trace view off");
                }
                return;
            }
            // A view can be on with no follower registered: the setting stays on and saved, and
            // only a status note explains why nothing shows.
            if (!HasSubscriber(way)) {
                StatusBarSafe.Set(app, "cymelor: " + label + " on - not built yet, so nothing shows until it is. The setting is kept.");
                Log.Info($"Trace view {label} on, with no subscriber registered");
                return;
            }
            string status = null;
            // The first non-null text returned by a follower becomes the status. For example, if A
            // returns null and B returns "x", the status is "x"; if all return null, the default
            // line is used.
            foreach (ITraceFollower f in Subscribers(way)) {
                try {
                    string said = f.OnSwitchedOn(way);
                    if (status == null) status = said;
                } catch (Exception ex) {
                    if (_logged++ < 20) Log.Error($"Trace follow: {f.GetType().Name}.OnSwitchedOn threw", ex);
                }
            }
            StatusBarSafe.Set(app, status ?? "cymelor: " + label + " on - it follows the selection; it never moves it");
            Log.Info($"Trace view {label} on");
            // The session exists here, because UpdateHooks created it when this view went on. It
            // is marked to keep the switch-on line, and its presentation retries restart at zero.
            FollowSession fs = _session;
            if (fs != null) {
                fs.KeepSwitchOnLine = true;
                fs.PresentationRetries = 0;
            }
            Kick();
        }

        /// <summary>The saved trace views: the keys of the views that are on or held back, sorted.</summary>
        private static void Save() {
            // Withheld views are written back together with the on ones, so a view held back by
            // access stays saved as on. The ordinal sort gives the same list for the same set,
            // whatever order the hash sets hold.
            Settings.Current.TraceViews = _on.Concat(_withheld).Distinct()
                .Select(w => w.ToString())
                .OrderBy(s => s, StringComparer.Ordinal)
                .ToList();
            // If saving fails, the in-memory state still holds, so the toggle lasts until the
            // add-in closes.
            if (!Settings.Save()) {
                Log.Error("Trace views: the toggle state could not be saved; it lasts this session only", null);
            }
        }

        private static bool AnyOn { get { return _on.Count > 0; } }

        /// <summary>
        /// Acts only for a view with a follower of every move. It clears the session's memory of
        /// the last every-move presentation (key, parts and whether it wrote), so the next pass
        /// starts fresh.
        /// </summary>
        private static void ForgetEveryShown(TraceWay way) {
            if (!Subscribers(way).Any(f => f is IFollowsEveryMove)) return;
            FollowSession fs = _session;
            if (fs == null) return;
            fs.EveryKey = null;
            fs.EveryParts = null;
            fs.EveryWrote = false;
        }

        /// <summary>
        /// Clears the flag that Toggle sets when a view comes on.
        /// </summary>
        private static void DropSwitchOnLine() {
            FollowSession fs = _session;
            if (fs != null) fs.KeepSwitchOnLine = false;
        }

        /// <summary>
        /// Brings hooks and session state into line with the on set. With any view on, the session
        /// is kept or created and the hooks are installed. With none on, the hooks are removed, the
        /// timers are stopped but kept for reuse, and the session, pane and trail state are
        /// dropped.
        /// </summary>
        private static void UpdateHooks() {
            if (AnyOn) {
                // An existing session is kept, so switching a second view on does not lose the
                // state built for the first.
                if (_session == null) _session = new FollowSession();
                KeyHook.Install();
                MouseHook.Install();
                PointerHook.Install();
                return;
            }
            KeyHook.Remove();
            MouseHook.Remove();
            PointerHook.Remove();
            _timer?.Stop();
            _everyTimer?.Stop();
            _verifyTimer?.Stop();
            _baselineTimer?.Stop();
            _session = null;
            _presentMemo = null;
            FlushTiming("none (switched off)");
            _drawing = null;
            _verifyArmed = false;
            PaneSigValid = false;
            PaneSig = 0;
            PaneGrid = IntPtr.Zero;
            PaneStrips = null;
            TrailReset();
            EndKeyRun();
            GridWitness.Stop(false);
        }

        /// <summary>
        /// Returns a copy of the list, so a follower may Register or Unregister during a callback
        /// loop. Changing a List while a foreach runs over it would throw.
        /// </summary>
        private static IEnumerable<ITraceFollower> Subscribers(TraceWay way) {
            if (!_subs.TryGetValue(way, out List<ITraceFollower> list)) return Array.Empty<ITraceFollower>();
            return list.ToArray();
        }

        /// <summary>
        /// Followers of every view that is on, in enum declaration order; a follower registered for
        /// several views that are on appears once.
        /// </summary>
        private static ITraceFollower[] Live() {
            return ((TraceWay[])Enum.GetValues(typeof(TraceWay)))
                .Where(_on.Contains)
                .SelectMany(Subscribers)
                .Distinct()
                .ToArray();
        }

        /// <summary>
        /// Runs one follower call. An exception is swallowed, and logged only under the shared cap
        /// of 20.
        /// </summary>
        private static void Safe(ITraceFollower f, Action<ITraceFollower> call, string what) {
            try {
                call(f);
            } catch (Exception ex) {
                if (_logged++ < 20) Log.Error($"Trace follow: {f.GetType().Name}.{what} threw", ex);
            }
        }

        /// <summary>
        /// Short word for each kind of look; an unlisted kind falls back to its enum name.
        /// </summary>
        private static string LookWord(StillLook look) {
            switch (look) {
                case StillLook.Settle: return "settle";
                case StillLook.Wait: return "wait";
                case StillLook.Edit: return "edit";
                case StillLook.Held: return "held";
                case StillLook.Every: return "every";
                case StillLook.CalcWait: return "calc-wait";
                case StillLook.NotReady: return "not-ready";
                default: return look.ToString();
            }
        }

        /// <summary>
        /// During a settle, a key run or a held input re-arms a poll after PollMs (16 ms);
        /// otherwise Kick runs.
        /// </summary>
        private static void JudgeInSettle(StillPort io, FollowSession fs) {
            if (fs.Key != null || fs.Held != null) {
                io.Arm(PollMs);
                return;
            }
            io.Kick();
        }

        /// <summary>
        /// Decides one look. The checks run in a fixed order: open editor, then held input, then
        /// the every-move-only case, then motion. settle is non-null only when the result is
        /// Settle.
        /// </summary>
        private static StillLook Judge(StillPort io, FollowSession fs, out MotionRun settle) {
            settle = null;
            // An open cell editor takes priority over every other check.
            if (HeldForEdit(io, fs)) return StillLook.Edit;
            Hold held = fs.Held;
            // While any part of the hold is still down, the next look comes after HoldPollMs (100
            // ms).
            if (held != null && !HoldEnded(io, fs, held)) {
                io.Arm(HoldPollMs);
                return StillLook.Held;
            }
            if (OnlyEveryMoveShown(io, fs)) return StillLook.Every;
            // The motion run is created lazily and kept on the session across looks.
            MotionRun run = fs.Motion ?? (fs.Motion = new MotionRun());
            // Captured before the branches, because later steps set fs.Scroll to null while this
            // answer is still needed.
            bool scrolled = fs.Scroll != null;
            // While waiting on a calculation, stillness is checked only if the mirror is still
            // moving. The check uses the current scroll run, else a look saved for the wait, which
            // is created if needed.
            if (run.CalcWait) {
                if (io.MirrorMoving()) {
                    ScrollRun look = fs.Scroll ?? run.CalcLook ?? (run.CalcLook = new ScrollRun());
                    if (!ScrollStill(io, fs, look, run)) return StillLook.Wait;
                }
            } else {
                // A key run takes priority over a scroll run.
                KeyRun key = fs.Key;
                if (key != null) {
                    if (!KeyStill(io, fs, key, run)) return StillLook.Wait;
                } else {
                    ScrollRun scroll = fs.Scroll;
                    if (scroll != null && !ScrollStill(io, fs, scroll, run)) return StillLook.Wait;
                    // With no scroll at all, the run counts as still at once: it stopped at its
                    // last input, and the still time is now.
                    if (!scrolled) {
                        run.StillBy = "quiet";
                        run.StoppedTicks = run.InputTicks;
                        run.StillTicks = io.Qpc();
                        run.StillSaw = $"no record judgement: {fs.ArmedMs} ms with no motion (typing, an edit, a calculation, a sheet switch, a press off the grid)";
                        run.RunNote = "";
                    }
                }
            }
            if (!ReadyToSettle(io, run)) {
                if (run.CalcWait) {
                    // The wait length is chosen only on the first not-ready pass, while it is
                    // still 0: QuietMs (32 ms) after a scroll, SettleMs (120 ms) otherwise. Later
                    // passes reuse it.
                    if (run.CalcWaitMs == 0) run.CalcWaitMs = scrolled ? QuietMs : SettleMs;
                    // The scroll run is kept as the calculation look before fs.Scroll is cleared,
                    // so a later pass can still judge it.
                    if (run.CalcLook == null) run.CalcLook = fs.Scroll;
                    fs.Scroll = null;
                    io.Arm(run.CalcWaitMs);
                    return StillLook.CalcWait;
                }
                KeyRun soft = fs.Key;
                // A soft key run ends when the settle is not ready; other key runs are kept.
                if (soft != null && soft.Soft) EndKeyRun(fs);
                fs.Scroll = null;
                io.Kick();
                return StillLook.NotReady;
            }
            settle = run;
            return StillLook.Settle;
        }

        /// <summary>
        /// Accepts a null session, so the flags can be reset even after the session is gone.
        /// </summary>
        private static void EndKeyRun(FollowSession fs) {
            if (fs != null) fs.Key = null;
            _keyWaiting = false;
            // Interlocked makes the 64-bit write atomic even in a 32-bit process, and parks
            // _keyWakeAt at long.MaxValue.
            System.Threading.Interlocked.Exchange(ref _keyWakeAt, long.MaxValue);
        }

        /// <summary>
        /// Records one scroll input. It ends any key run and starts a scroll run, or extends the
        /// current one. The lateness allowance only ever grows: first 100 then 250 gives 250, and
        /// 250 then 100 stays 250.
        /// </summary>
        private static ScrollRun NoteScrollIn(StillPort io, FollowSession fs, int recordLateMs) {
            fs.Key = null;
            MotionRun run = fs.Motion;
            if (run != null) run.RunNote = "";
            fs.VerifyBudget = 1;
            long now = io.Qpc();
            ScrollRun scroll = fs.Scroll ?? (fs.Scroll = new ScrollRun());
            // A zero FirstQpc marks a run not yet started.
            if (scroll.FirstQpc == 0) {
                scroll.FirstQpc = now;
                scroll.LateMs = recordLateMs;
            } else {
                scroll.LateMs = Math.Max(scroll.LateMs, recordLateMs);
            }
            scroll.LastQpc = now;
            // Each new input resets the handled time, so an earlier handling does not count for
            // this input.
            scroll.HandledQpc = 0;
            return scroll;
        }

        /// <summary>
        /// Returns true whenever a cell editor is open, dropping the scroll and key runs. It
        /// re-arms after SettleMs unless the edit has already settled.
        /// </summary>
        private static bool HeldForEdit(StillPort io, FollowSession fs) {
            if (!io.EditorOpen()) return false;
            fs.Scroll = null;
            EndKeyRun(fs);
            _editHolds++;
            if (!_editHoldLogged) {
                _editHoldLogged = true;
                io.Info("edit-hold", "Trace follow: a cell editor is open - the settle waits for the edit to end and asks Excel nothing meanwhile (logged once)");
            }
            if (!io.EditSettled()) io.Arm(SettleMs);
            return true;
        }

        /// <summary>Maps a logical mouse button to the physical one when the buttons are swapped.</summary>
        private static int PhysicalButton(int swapMetric, int vk) {
            // A zero metric means the buttons are not swapped. When swapped, 1 (left) and 2
            // (right) trade places, so a held Button 1 reads the state of 2; any other code, such
            // as the middle button, is unchanged.
            if (swapMetric == 0) return vk;
            switch (vk) {
                case 1: return 2;
                case 2: return 1;
                default: return vk;
            }
        }

        /// <summary>
        /// Clears each part of the hold once it reads as up, testing the 0x8000 down bit. The
        /// result is false while any part is still held. Once all are released, it drops the hold
        /// and stamps the release time.
        /// </summary>
        private static bool HoldEnded(StillPort io, FollowSession fs, Hold held) {
            // 0x10 is the Shift virtual-key code.
            if (held.Shift && (io.KeyState(0x10) & 0x8000) == 0) held.Shift = false;
            if (held.Vk != 0 && (io.KeyState(held.Vk) & 0x8000) == 0) held.Vk = 0;
            if (held.Button != 0 && (io.KeyState(PhysicalButton(io.SwapButtons(), held.Button)) & 0x8000) == 0) held.Button = 0;
            if (held.Any) return false;
            fs.Held = null;
            _holdMissed++;
            KeyRun key = fs.Key;
            // A click run takes the release time as its button-up time; otherwise the release
            // counts as the motion run's last input.
            if (key != null && key.Click) {
                key.ClickUpTicks = io.Qpc();
            } else {
                (fs.Motion ?? (fs.Motion = new MotionRun())).InputTicks = io.Qpc();
            }
            // The handled time is reset, so the key run waits for handling after the release.
            if (fs.Key != null) fs.Key.HandledQpc = 0;
            return true;
        }
    }
}
