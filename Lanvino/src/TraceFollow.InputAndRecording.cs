using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading;
using ExcelDna.Integration;
using Lanvino;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    internal static partial class TraceFollow
    {
        // While a key run is active, scrolling belongs to the key: the run is
        // marked as scrolled and the caller is told so.
        internal static bool KeysOwnScroll()
        {
            if (!AnyOn) return false;
            var k = _session?.Key;
            if (k == null) return false;
            // This counts how often a key run took ownership of a scroll, for diagnostics.
            _keyOwnScrolls++;
            k.Scrolled = true;
            return true;
        }

        // Mid-glide: a scroll or the key run is moving now and the views are
        // already hidden.
        internal static bool GridGliding
        {
            get
            {
                var fs = AnyOn ? _session : null;
                // A scroll with no key run counts only while the views are hidden. A key run
                // counts only once it has scrolled.
                return fs != null && fs.ViewsHidden && (fs.Scroll != null || (fs.Key?.Scrolled ?? false));
            }
        }

        // ===== generic layer =====

        // A scroll pass observed an input (a wheel click, or wheel gaps after a
        // fast click).
        internal static void NoteScroll(int recordLateMs = 250)
        {
            var fs = _session;
            if (fs != null) NoteScrollIn(LiveIo, fs, recordLateMs);
        }

        // Input that means Excel's shown regions may change: hide now (a no-op
        // while already hidden), stop the verification timers and restart the
        // settle. `from` and `fromFile` are this call's site (the
        // CallerLineNumber/CallerFilePath defaults), passed on to the overlay host.
        private static void Motion(bool retry = false, MotionKind kind = MotionKind.Other, [CallerLineNumber] int from = 0, [CallerFilePath] string fromFile = "")
        {
            var fs = AnyOn ? _session : null;
            if (fs == null) return;
            // A retry keeps its retry count, so PresentationRetries only grows across retries and
            // resets on real input.
            if (!retry) fs.PresentationRetries = 0;           // an input is a new situation
            else kind = MotionKind.Selection;                 // a retry is a selection change's kind, whatever retried it
            _verifyArmed = false;                             // a pending verification is void: something changed
            PaneSigValid = false;                             // the pane will be read fresh at the next settle
            _verifyTimer?.Stop();
            _baselineTimer?.Stop();
            GridWitness.Cancel();
            var mr = fs.Motion ?? (fs.Motion = new MotionRun());
            mr.CalcWait = false;                              // the settle timer is restarting: the wait is chosen from scratch
            mr.CalcWaitMs = 0;
            mr.CalcLook = null;
            // Outside a self-resettle the count of moved resettles starts over.
            if (!fs.SelfResettling) fs.MovedResettles = 0;
            fs.LastMotionMs = Clock.ElapsedMilliseconds;
            mr.InputTicks = Stopwatch.GetTimestamp();
            mr.TimingKind = kind;
            CurrentMotion = kind;
            // Followers get OnMotion only on the change from shown to hidden. Further motion while
            // hidden is reported to the overlay host instead.
            if (!fs.ViewsHidden)
            {
                fs.ViewsHidden = true;
                foreach (var f in Live()) Safe(f, x => x.OnMotion(), "OnMotion");
            }
            else OverlayHost.MotionGoesOn(kind, from, fromFile);
            Kick();
        }

        // A resting move of Excel's windows: restarts the settle so the pass that
        // follows answers at the new position.
        internal static void Resettle()
        {
            Kick();
        }

        // The options' Show just changed: the every-move followers are told, the
        // cell is asked again and the settle restarts. Before the session is up
        // the status bar says there is nothing to show yet.
        internal static void ShowChanged(string said)
        {
            // Before the session exists there is nothing to redraw, so the change is only reported
            // on the status bar.
            if (!AnyOn || _session == null) StatusBarSafe.Set((Excel.Application)ExcelDnaUtil.Application, "cymelor: " + said + " - it shows when Trace Lines or Trace Paint is on");
            else
            {
                // Clearing EveryKey makes the next OnEvery redraw even on the same cell, because
                // CellKey never returns null past its null check.
                _session.EveryKey = null;
                foreach (var f in EveryMove()) Safe(f, x => ((IFollowsEveryMove)x).OnShowChanged(), "OnShowChanged");
                _session.PresentationRetries = 0;
                Kick();
            }
        }

        // Starts (or restarts) the settle's timing: a held key or button waits,
        // a key run settles short, a scroll waits out its quiet time, else a
        // short settle after the last selection change.
        private static void Kick()
        {
            var fs = _timer == null || !AnyOn ? null : _session;
            if (fs == null) return;
            var p = fs.Scroll;
            // Kick clears the scroll's and the calc look's HavePrev, so their next comparison
            // starts without a previous sample.
            if (p != null) p.HavePrev = false;
            var cl = fs.Motion?.CalcLook;
            if (cl != null) cl.HavePrev = false;
            // While a key or button is held the markers stay hidden.
            if (fs.Held != null) { Arm(100); return; }
            var k = fs.Key;
            if (k != null)
            {
                // Inside a tick, arming a wake would spin the loop.
                if (_inTick) { Arm(16); return; }
                // A soft chord settles at once.
                if (k.Soft && k.Chord) { Arm(1); return; }
                Arm(KeyCapMs);
                // Wake the settle early through a posted message.
                PostKeyWake();
                return;
            }
            // Example: 5 ms after CalcEndedAtMs the timer is armed for 16 ms; 40 ms after, it is
            // armed for SettleMs.
            Arm(fs.Scroll != null                             // that scroll's settle runs to completion
                ? QuietMs
                : Clock.ElapsedMilliseconds - fs.CalcEndedAtMs <= 16
                    ? 16                                       // the machinery finished a moment ago
                    : SettleMs);
        }

        // The settle timer's single seam: stamps the timer's planned length,
        // notes the arm time and restarts the timer. A no-op where _timer is null.
        private static void Arm(int ms)
        {
            if (_timer == null) return;
            var set = _session;
            if (set != null) set.ArmedMs = ms;
            _armQ = Stopwatch.GetTimestamp();
            _timer.Stop();
            // A Windows Forms timer needs a positive interval, so a 0 or negative request becomes
            // 1 ms.
            _timer.Interval = Math.Max(1, ms);
            _timer.Start();
        }

        // ===== keyboard navigation (the fallback style) =====

        // Ends the current key run.
        private static void EndKeyRun() => EndKeyRun(_session);

        // Excel's navigation keys.
        private static bool NavKey(int vk)
        {
            return vk is (>= 0x21 and <= 0x28   // page up/down, end/home, arrows
                    or 0x09                     // tab and shift+tab
                    or 0x0D);                   // enter: moves the active cell
        }

        private static bool IsShift(int vk) => vk is 0x10 or 0xA0 or 0xA1;   // shift, left shift, right shift

        // The session's key run, started if there is none (a key run replaces a scroll).
        private static KeyRun StartKeyRun(FollowSession fs)
        {
            var k = fs.Key;
            if (k != null) return k;
            // Any scroll in progress is dropped when a key run starts. From here on the key run
            // owns the settle.
            fs.Scroll = null;
            return fs.Key = new KeyRun(Stopwatch.GetTimestamp());
        }

        // A navigation key pressed or auto-repeated.
        private static void KeyMoved(int vk, bool repeat)
        {
            var fs = AnyOn ? _session : null;
            if (fs == null) return;
            // Only an auto-repeat creates or updates the Hold. A single press without repeat
            // leaves nothing held, so the settle is not held back for it.
            if (repeat) (fs.Held ?? (fs.Held = new Hold())).Vk = vk;
            var k = StartKeyRun(fs);
            k.Soft = false;
            k.Chord = false;
            k.Route = "key";
            k.Click = false;
            k.HandledQpc = 0;
            OverlayHost.RecordNudge();
            OnInput();
        }

        // Excel's own chord keys: F1-F24 and ctrl+key chords.
        private static bool ChordKey(int vk)
        {
            return vk is >= 0x70 and <= 0x87                             // F1-F24
                   || ((GetKeyState(0x11) & 0x8000) != 0                 // ctrl+key chords
                       && (GetKeyState(0x12) & 0x8000) == 0);            // (alt+ctrl is a menu path)
        }

        // A chord key pressed or auto-repeated: a soft run.
        private static void ChordMoved(int vk, bool repeat)
        {
            var fs = AnyOn ? _session : null;
            if (fs == null) return;
            if (repeat) (fs.Held ?? (fs.Held = new Hold())).Vk = vk;
            var k = StartKeyRun(fs);
            k.Soft = true;
            k.Chord = true;
            k.Route = "chord";
            k.Click = false;
            k.HandledQpc = 0;
            OverlayHost.RecordNudge();
            OnInput();
        }

        private static void ShiftPressed()
        {
            var fs = AnyOn ? _session : null;
            if (fs == null) return;
            (fs.Held ?? (fs.Held = new Hold())).Shift = true;
            StartKeyRun(fs);
            OnInput();
        }

        private static void KeyReleased(int vk)
        {
            var h = _session?.Held;
            if (h == null) return;
            if (IsShift(vk)) h.Shift = false;
            // Only the release of the key recorded as held clears it. Releasing some other
            // navigation key leaves the hold as it is.
            if (vk == h.Vk) h.Vk = 0;
            if (h.Any) return;
            Release();
        }

        private static void ClickPressed(int vk)
        {
            var fs = AnyOn ? _session : null;
            if (fs == null) return;
            var k = StartKeyRun(fs);
            k.Click = true;
            _clickPresses++;
            k.ClickUpTicks = 0;
            (fs.Held ?? (fs.Held = new Hold())).Button = vk;
            k.HandledQpc = 0;
            OverlayHost.RecordNudge();
            OnInput();
        }

        private static void ButtonReleased(int vk)
        {
            var h = _session?.Held;
            // A release of a button other than the one that was pressed is ignored.
            if (h == null || h.Button == 0 || vk != h.Button) return;
            h.Button = 0;
            if (h.Shift || h.Vk != 0) return;
            Release();
        }

        // Everything held is up: the settle restarts from the release.
        private static void Release()
        {
            var fs = _session;
            if (fs != null) fs.Held = null;
            if (!AnyOn || fs == null) return;
            var k = fs.Key;
            // For a click run the release time goes on the run (ClickUpTicks). Otherwise the
            // motion's input time is moved to the release.
            if (k != null && k.Click) k.ClickUpTicks = Stopwatch.GetTimestamp();
            else (fs.Motion ?? (fs.Motion = new MotionRun())).InputTicks = Stopwatch.GetTimestamp();
            if (k != null) k.HandledQpc = 0;
            OverlayHost.RecordNudge();
            Kick();
        }

        // Posts one key wake to the waker window (at most one outstanding).
        private static void PostKeyWake()
        {
            nint hwnd = _wakerHwnd;
            // The CompareExchange lets only one wake be outstanding at a time. If PostMessage
            // fails, the flag is reset so a later call can post again instead of being blocked for
            // good.
            if (hwnd == IntPtr.Zero || Interlocked.CompareExchange(ref _keyPosted, 1, 0) != 0) return;
            if (!PostMessage(hwnd, WM_KEYWAKE, IntPtr.Zero, IntPtr.Zero))
                Interlocked.Exchange(ref _keyPosted, 0);
        }

        // The key wake: runs the settle now unless something is held, a settle
        // is already running, or a soft run still has input queued.
        private static void OnKeyWake()
        {
            try
            {
                var fs = AnyOn ? _session : null;
                // A wake is only worth acting on while a key run or a scroll is in progress.
                if (fs == null || fs.Held != null || (fs.Key == null && fs.Scroll == null) || _inSettle || _inTick) return;
                var k = fs.Key;
                // A soft run with input still queued re-arms for 1 ms, so the settle does not run
                // between keys of a burst.
                if (k != null && k.Soft && InputWaiting()) { Arm(1); return; }
                OnTick(null, EventArgs.Empty);
            }
            catch (Exception ex)
            {
                if (_logged++ < 20) Log.Error("Trace follow: the key settle's wake failed", ex);
            }
        }

        private static void OnRecordPass(int got, long now)
        {
            if (!_keyWaiting) return;
            if (got > 0 || now >= Interlocked.Read(ref _keyWakeAt)) PostKeyWake();
        }

        // Key or mouse-button input already waiting in the queue.
        private static bool InputWaiting()
        {
            // The high word of GetQueueStatus lists the input types now in the queue. 5 is QS_KEY
            // (1) | QS_MOUSEBUTTON (4); when neither is set, no message needs peeking.
            if (((GetQueueStatus(5u) >> 16) & 5u) == 0) return false;   // QS_KEY | QS_MOUSEBUTTON
            foreach (uint m in MovingInput)
                if (PeekMessage(out NativeMsg _, IntPtr.Zero, m, m, 2u)) return true;   // PM_NOYIELD, nothing removed
            return false;
        }

        private static bool ButtonHeld() =>
            (GetKeyState(0x01) & 0x8000) != 0 || (GetKeyState(0x02) & 0x8000) != 0
                                               || (GetKeyState(0x04) & 0x8000) != 0;

        // The window's root is an Excel main window.
        internal static bool InExcelWindow(nint hwnd)
        {
            if (hwnd == IntPtr.Zero) return false;
            nint root = GetAncestor(hwnd, 2u);               // GA_ROOT
            if (root == IntPtr.Zero) return false;
            var sb = new StringBuilder(16);
            // GetClassName truncates to the buffer. A longer class name then cannot equal
            // "XLMAIN", so a capacity of 16 is enough for this test.
            return GetClassName(root, sb, sb.Capacity) > 0 && sb.ToString() == "XLMAIN";
        }

        // Shift, ctrl, alt and their left/right forms.
        private static bool Modifier(int vk) => vk is >= 0x10 and <= 0x12 or >= 0xA0 and <= 0xA5;

        private static void OnInput(MotionKind kind = MotionKind.Other, [CallerLineNumber] int from = 0, [CallerFilePath] string fromFile = "")
        {
            if (!AnyOn) return;
            _seq++;
            if (kind == MotionKind.Scroll)
            {
                var fs = _session;
                if (fs != null && fs.ViewsHidden) OverlayHost.MoreScrollInput();
            }
            Motion(false, kind, from, fromFile);
        }

        // A point on the ribbon: the ribbon's window, above Excel's desk.
        private static bool OnRibbon(nint hwnd, POINT pt)
        {
            if (!ClassIs(hwnd, "NetUIHWND")) return false;
            nint desk = FindWindowEx(GetAncestor(hwnd, 2u), IntPtr.Zero, "XLDESK", null);
            // Only the part of the ribbon window above the top of XLDESK counts as the ribbon; the
            // point is in screen coordinates, as GetWindowRect gives.
            return desk != IntPtr.Zero && GetWindowRect(desk, out SbRect r) && pt.Y < r.Top;
        }

        internal static bool RibbonMoved()
        {
            var fs = _session;
            if (fs == null || (!fs.RibbonPress && !fs.RibbonLook)) return false;
            fs.RibbonPress = fs.RibbonLook = false;
            OnInput();
            return true;
        }

        // A point on one of Excel's visible scrollbars.
        private static bool OnScrollbar(nint hwnd, POINT pt)
        {
            if (ClassIs(hwnd, "NUIScrollbar") || ClassIs(GetParent(hwnd), "NUIScrollbar")) return true;
            nint root = GetAncestor(hwnd, 2u);
            if (root == IntPtr.Zero) return false;
            bool hit = false;
            // Returning false from the callback stops EnumChildWindows at the first visible
            // scrollbar that contains the point.
            EnumChildWindows(root, (h, _) =>
            {
                if (ClassIs(h, "NUIScrollbar") && IsWindowVisible(h) && GetWindowRect(h, out SbRect r)
                    && pt.X >= r.Left && pt.X < r.Right && pt.Y >= r.Top && pt.Y < r.Bottom)
                {
                    hit = true;
                    return false;
                }
                return true;
            }, IntPtr.Zero);
            return hit;
        }

        private static bool ClassIs(nint hwnd, string cls)
        {
            var sb = new StringBuilder(64);
            return GetClassName(hwnd, sb, sb.Capacity) > 0 && sb.ToString() == cls;
        }

        // ===== the look recorder (LANVINO_FOLLOW_RECORD=1) =====
        //
        // One JSON object per look of the settle timer, carrying the look's
        // operations and the state before and after it. Writing is a queue,
        // never disk on Excel's thread: the lines go to a writer thread over a
        // bounded queue - a full queue drops a line, counted, never waits.

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void RecBegin()
        {
            if (!RecordOn) return;
            RecBeginCore();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RecBeginCore()
        {
            if (_recDone) return;
            // The file is opened on the first look. If opening fails, RecOpen sets _recDone, so no
            // later look tries again.
            if (_recQueue == null && !RecOpen()) return;
            var sb = new StringBuilder(1024);
            sb.Append("{\"n\":").Append(++_recLookCount).Append(",\"pre\":");
            RecState(sb, _inSettle, _inTick);
            sb.Append(",\"ops\":[");
            (_recLooks ?? (_recLooks = new Stack<StringBuilder>())).Push(sb);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void RecEnd(string outcome)
        {
            if (!RecordOn) return;
            RecEndCore(outcome);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void RecEnd(StillLook look)
        {
            if (!RecordOn) return;
            RecEndCore(LookWord(look));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RecEndCore(string outcome)
        {
            var looks = _recLooks;
            if (looks == null || looks.Count <= 0) return;
            // The look is popped before the _recDone check so Begin and End stay paired on the
            // stack, even when recording stopped in the middle of a look.
            var sb = looks.Pop();
            if (_recDone) return;
            sb.Append("],\"out\":\"").Append(outcome).Append("\",\"post\":");
            RecState(sb, _inSettle, _inTick);
            sb.Append('}');
            RecLine(sb.ToString());
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void RecThrew()
        {
            if (!RecordOn) return;
            var looks = _recLooks;
            if (looks != null && looks.Count > 0) RecEndCore("threw");
        }

        // Opens an operation in the current look; null when nothing is recorded.
        private static StringBuilder RecOp(string kind)
        {
            var looks = _recLooks;
            if (looks == null || looks.Count <= 0 || _recDone) return null;
            var sb = looks.Peek();
            // The first operation directly follows the '[' that opened the ops array and takes no
            // comma. Every later operation is separated by one.
            if (sb[sb.Length - 1] != '[') sb.Append(',');
            return sb.Append("[\"").Append(kind).Append('"');
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RecLong(string kind, long v)
        {
            RecOp(kind)?.Append(',').Append(v).Append(']');
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RecBool(string kind, bool v)
        {
            RecOp(kind)?.Append(',').Append(v ? '1' : '0').Append(']');
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void RecText(string kind, string v)
        {
            var sb = RecOp(kind);
            if (sb == null) return;
            sb.Append(',');
            RecStr(sb, v);
            sb.Append(']');
        }

        private static void RecRS(long since, long handled, int rest, long newest, string why)
        {
            var sb = RecOp("rs");
            if (sb == null) return;
            sb.Append(',').Append(since).Append(',').Append(handled).Append(',').Append(rest).Append(',').Append(newest).Append(',');
            RecStr(sb, why);
            sb.Append(']');
        }

        private static void RecGS(bool began, bool px, long sig, bool blank)
        {
            RecOp("gs")?.Append(',').Append(began ? '1' : '0').Append(',').Append(px ? '1' : '0')
                .Append(',').Append(sig).Append(',').Append(blank ? '1' : '0').Append(']');
        }

        private static void RecEffect(string kind, long? arg)
        {
            var sb = RecOp(kind);
            if (sb == null) return;
            if (arg.HasValue) sb.Append(',').Append(arg.GetValueOrDefault());
            sb.Append(',');
            RecState(sb, _inSettle, _inTick);
            sb.Append(']');
        }

        // Opens the record file beside the log and starts its writer thread.
        private static bool RecOpen()
        {
            StreamWriter writer = null;
            try
            {
                string dir = Path.GetDirectoryName(Log.LogPath) ?? ".";
                var proc = Process.GetCurrentProcess();
                string path = Path.Combine(dir, string.Format("follow-record-{0}-{1:yyyyMMdd-HHmmss}.jsonl", proc.Id, DateTime.Now));
                writer = new StreamWriter(path, false, new UTF8Encoding(false), 65536);
                var queue = new BlockingCollection<string>(RecordQueueLines);
                var thread = new Thread(RecWriterLoop) { IsBackground = true, Name = "cymelor follow recorder" };
                // From this point the writer thread owns the StreamWriter. Clearing the local
                // keeps the catch below from disposing a file that thread is still writing.
                thread.Start((writer, queue));
                writer = null;
                _recQueue = queue;
                _recWriter = thread;
                var head = new StringBuilder("{\"rec\":\"trace-follow looks\",\"v\":1,\"pid\":").Append(proc.Id)
                    .Append(",\"freq\":").Append(Stopwatch.Frequency).Append(",\"culture\":");
                RecStr(head, CultureInfo.CurrentCulture.Name);
                head.Append(",\"build\":");
                RecStr(head, typeof(TraceFollow).Assembly.ManifestModule.ModuleVersionId.ToString());
                head.Append('}');
                RecLine(head.ToString());
                Log.Info($"Trace follow recorder: on (LANVINO_FOLLOW_RECORD=1) - every look of the settle timer goes to {path}, capped at {24L} M characters");
                return true;
            }
            catch (Exception ex)
            {
                _recDone = true;
                try
                {
                    writer?.Dispose();
                }
                catch (Exception closeEx)
                {
                    Log.Error("Trace follow recorder: closing the file it could not start failed", closeEx);
                }
                Log.Error("Trace follow recorder: the file or its writer could not be started - nothing is recorded this session", ex);
                return false;
            }
        }

        // Queues one line; past the bound the file is closed, a full queue drops the line.
        private static void RecLine(string line)
        {
            var queue = _recQueue;
            if (queue == null || _recDone) return;
            if (_recWriteFailed)
            {
                RecClose(false);
                return;
            }
            // The check runs before the line is queued, so the file stays under RecordCapChars.
            // The capped marker goes through TryAdd and can itself be dropped when the queue is
            // full.
            if (_recChars + line.Length > RecordCapChars)
            {
                // TryAdd may fail when the queue is full, so the capped marker is not guaranteed
                // to reach the file.
                queue.TryAdd("{\"capped\":true,\"looks\":" + _recLookCount.ToString() + "}");
                Log.Info($"Trace follow recorder: the file reached its bound after {_recLookCount} looks - recording stops");
                RecClose(false);
                return;
            }
            if (!queue.TryAdd(line))
            {
                if (_recDropped++ == 0)
                    Log.Info($"Trace follow recorder: the writer's queue is full ({RecordQueueLines} lines; a slow disk) - a look's line is dropped and counted, never waited for; the count is logged when the file closes");
                return;
            }
            // The 2 counts the line terminator that WriteLine adds (CR LF on Windows). The cap is
            // then measured against what actually reaches the file.
            _recChars += line.Length + 2;
        }

        private static void RecWriterLoop(object state)
        {
            var (writer, queue) = ((StreamWriter, BlockingCollection<string>))state;
            try
            {
                // The loop ends either on the end mark (compared by reference, so a recorded line
                // with the same text cannot stop it) or when TryTake returns false after
                // CompleteAdding and the queue has drained. Flushing only when the queue is empty
                // batches a burst of lines into a single flush.
                while (queue.TryTake(out string line, -1) && !ReferenceEquals(line, RecEndMark))
                {
                    writer.WriteLine(line);
                    if (queue.Count == 0) writer.Flush();
                }
                writer.Flush();
            }
            catch (Exception ex)
            {
                _recWriteFailed = true;
                Log.Error("Trace follow recorder: a write failed on its writer thread - recording stops", ex);
            }
            finally
            {
                try
                {
                    writer.Dispose();
                }
                catch (Exception ex)
                {
                    Log.Error("Trace follow recorder: closing the file failed", ex);
                }
            }
        }

        private static void RecClose(bool wait = true)
        {
            if (!RecordOn) return;
            _recDone = true;
            var queue = _recQueue;
            var thread = _recWriter;
            _recQueue = null;
            _recWriter = null;
            if (queue == null) return;
            // When the end mark cannot be queued in time (no wait at all when wait is false),
            // CompleteAdding still lets the writer finish the lines already queued and then leave
            // its loop.
            if (!queue.TryAdd(RecEndMark, wait ? 5000 : 0)) queue.CompleteAdding();
            if (_recDropped > 0)
                Log.Info($"Trace follow recorder: {_recDropped} look line(s) dropped because the writer's queue was full");
            if (!wait || thread == null) return;
            // The queue is disposed only once the writer has joined. If the writer is still
            // running after 5 s, the queue is left undisposed because that thread may still be
            // taking from it.
            if (thread.Join(5000))
            {
                queue.Dispose();
                return;
            }
            Log.Info("Trace follow recorder: the writer had not finished 5 s after unload - lines still queued may be lost");
        }

        // ===== every move =====

        private static ITraceFollower[] EveryMove() =>
            Live().Where(f => f is IFollowsEveryMove).ToArray();

        // Hides the every-move followers and posts one wake to show the new
        // selection (at most one outstanding).
        private static void PostEvery()
        {
            var every = EveryMove();
            if (every.Length == 0) return;
            foreach (ITraceFollower f in every) Safe(f, x => x.OnMotion(), "OnMotion");

            nint hwnd = _wakerHwnd;
            if (hwnd == IntPtr.Zero) return;
            if (Interlocked.CompareExchange(ref _everyPosted, 1, 0) != 0) return;
            if (!PostMessage(hwnd, WM_EVERYWAKE, IntPtr.Zero, IntPtr.Zero))
                Interlocked.Exchange(ref _everyPosted, 0);
        }

        // Defers the every-move showing until queued input has been handled.
        private static void EveryLater()
        {
            _everyLater++;
            if (_everyTimer == null)
            {
                _everyTimer = new System.Windows.Forms.Timer { Interval = 1 };
                _everyTimer.Tick += (_, _) =>
                {
                    _everyTimer?.Stop();
                    OnEvery();
                };
            }
            _everyTimer.Stop();
            _everyTimer.Start();
        }

        // Shows the selection change at once for the every-move followers.
        private static void OnEvery()
        {
            var fs = AnyOn ? _session : null;
            if (fs == null) return;
            var every = EveryMove();
            if (every.Length == 0) return;
            // Showing now would race Excel's own handling of the queued input or held button, so
            // the showing is put off until that input has been handled.
            if (_inSettle || _inTick || ShadowRecorder.IsSelfWriting || InputWaiting() || ButtonHeld())
            {
                EveryLater();
                return;
            }
            if (TypingWatch.EditorOpen()) return;
            try
            {
                var app = (Excel.Application)ExcelDnaUtil.Application;
                if (ExcelReadyState(app) != 3) return;
                long started = Stopwatch.GetTimestamp();
                string key = CellKey(app);
                if (key == null) return;
                // _gen is part of the key, so raising it forces a redraw of the same cell.
                // Otherwise a repeat on the same cell is counted and skipped.
                if (key == fs.EveryKey)
                {
                    _everySame++;
                    return;
                }
                // With _inSettle set, a wake or a tick that arrives during the ask backs off. The
                // finally below always clears the flag and closes the memo.
                _inSettle = true;
                SnapshotBuilder.SettleMemo.Open();
                Settled s = Answer(app, every.Any(f => f.WantsTrace()));
                // The selection moved while it was being asked, so the answer is thrown away and
                // EveryKey is left unchanged.
                if (!EveryCurrent(s))
                {
                    _everyStale++;
                    return;
                }
                Compose(app, SaysAbstain(s) ? ReasonOf(s, null) : null, every, x => x.OnSettle(s), "OnSettle", null, null, false);
                fs.EveryKey = key;
                fs.EveryParts = _lastEveryParts;
                fs.EveryWrote = _lastEveryWrote;
                _everyShown++;
                // Only the first 512 timings are kept; the statistics are logged once 20 showings
                // have happened.
                if (_everyMs.Count < 512) _everyMs.Add(MsSince(started));
                if (!_everyLogged && _everyShown >= 20) LogEveryStats();
            }
            catch (Exception ex)
            {
                // Excel-DNA reports shutdown by this message. It is logged as information, not as
                // an error, under the same limit of 20 log lines.
                if (ex is InvalidOperationException && ex.Message.IndexOf("Excel API is unavailable", StringComparison.Ordinal) >= 0)
                {
                    if (_logged++ < 20)
                        Log.Info("Trace follow: a selection change was not shown at once because Excel is shutting down (the Excel API is unavailable)");
                }
                else if (_logged++ < 20)
                    Log.Error("Trace follow: showing the selection change at once failed", ex);
            }
            finally
            {
                _inSettle = false;
                SnapshotBuilder.SettleMemo.Close();
            }
        }

        private static void LogEveryStats()
        {
            if (_everyLogged || _everyShown == 0) return;
            _everyLogged = true;
            var ms = _everyMs.OrderBy(x => x).ToArray();
            // Example of the p90 index: with 20 samples it is (int)(0.9 * 19) = 17, and the median
            // is element 10.
            Log.Info($"Trace follow every move: {_everyShown} selection changes shown at once (ask + paint on Excel's thread: median {ms[ms.Length / 2]:0.0} ms, p90 {ms[(int)(0.9 * (ms.Length - 1))]:0.0} ms, max {ms[ms.Length - 1]:0.0} ms), {_everySame} on the same cell skipped, {_everyLater} deferred to the end of queued input, {_everyStale} moved while asked");
        }

        // The active cell's identity: book, sheet, row, column and generation.
        private static string CellKey(Excel.Application app)
        {
            try
            {
                var wb = app.ActiveWorkbook;
                if (wb == null) return null;
                var ws = app.ActiveSheet as Excel.Worksheet;
                // A chart sheet or another non-worksheet sheet has no cell key, so OnEvery shows
                // nothing for it.
                if (ws == null) return null;
                Excel.Range cell = app.ActiveCell;
                if (cell == null) return null;
                return string.Format("{0}|{1}|{2}|{3}|{4}", XBook.IdOf(wb), ws.Name, cell.Row, cell.Column, _gen);
            }
            catch
            {
                return null;
            }
        }
    }
}
