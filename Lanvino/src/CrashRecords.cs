using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using ExcelDna.Integration;

namespace Lanvino
{
    /// <summary>
    /// Each session writes a marker file that a clean close renames; at the next start a marker
    /// whose process is gone is a session that did not close cleanly, and the Application log's
    /// own account of the crash is added when it has one. Managed throws are counted, and the
    /// first of each kind is logged with the frames that name its caller in this host.
    ///
    /// Install subscribes the handlers on Excel's thread, so a crash in the first second of a
    /// session is still recorded; what that costs is written in the log. The hashing, the event
    /// log and every marker write run on a background thread.
    /// </summary>
    internal static class CrashRecords
    {
        private const string MarkerPrefix = "session-";

        private const string ClosedPrefix = "closed-";

        private const string MarkerSuffix = ".marker";

        /// <summary>Old sessions reported one line each per start; the rest are counted in one line.</summary>
        private const int MaxLinesPerStart = 8;

        /// <summary>Distinct kinds logged per process.</summary>
        private const int MaxThrownKinds = 80;

        /// <summary>Walks per kind per process: Framework throw sites are shared across every caller in Excel.</summary>
        private const int MaxWalksPerKind = 256;

        private const int MaxThrownText = 4000;

        private const int MaxThrownMessage = 1000;

        /// <summary>Frames kept below the first host frame: the ones that say which command was running.</summary>
        private const int FramesBelowHost = 4;

        private const int MaxEventsRead = 500;

        private static readonly TimeSpan ClosedEventWait = TimeSpan.FromSeconds(60);

        private static readonly TimeSpan GiveUpAfter = TimeSpan.FromDays(30);

        private static readonly TimeSpan HeaderWait = TimeSpan.FromSeconds(5);

        private static bool _handlerOn;

        private static Thread _worker;

        private static ManualResetEvent _stop;

        private static ManualResetEvent _headerWritten;

        private static readonly object MarkerGate = new object();

        private static string _markerPath;

        /// <summary>
        /// Volatile because the worker writes it and the handlers read it on other threads.
        /// </summary>
        private static volatile string _build = "not hashed yet";

        private static double _installMs;

        /// <summary>
        /// Per thread, so throws on different threads do not suppress each other.
        /// </summary>
        [ThreadStatic]
        private static bool _inThrown;

        private static long _thrown;

        private static readonly HashSet<string> _thrownKinds = new HashSet<string>(StringComparer.Ordinal);

        private static readonly Dictionary<string, int> _walksByKind = new Dictionary<string, int>(StringComparer.Ordinal);

        private static long _walkTicks;

        private const string CrashTestVar = "LANVINO_CRASH_TEST";

        private const int CrashTestDelayMs = 5000;

        private static Timer _crashTimer;

        private static HookProc _crashHookProc;

        private static volatile bool _crashHookArmed;

        private const uint WaitTimeout = 0x102;

        private const uint ProcessSynchronize = 0x00100000;

        private const uint ProcessQueryLimited = 0x1000;

        private const int ErrorInvalidParameter = 0x57;

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("kernel32.dll")]
        private static extern int WerSetFlags(uint flags);

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetCurrentProcess();

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetProcessTimes(IntPtr process, out long creation, out long exit,
            out long kernel, out long user);

        [DllImport("kernel32.dll")]
        private static extern uint WaitForSingleObject(IntPtr handle, uint ms);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        private const int WhGetMessage = 3;

        private const uint WerFaultReportingNoUi = 0x20;

        private delegate IntPtr HookProc(int code, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetWindowsHookEx(int id, HookProc proc, IntPtr module, uint thread);

        [DllImport("user32.dll")]
        private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr wParam, IntPtr lParam);

        internal static void Install()
        {
            var clock = Stopwatch.GetTimestamp();
            try
            {
                Arm();
            }
            catch (Exception ex)
            {
                Log.Error("Crash records: could not start - a crash in this session may leave no record", ex);
            }
            // The worker reads this for the session line, which it writes only after waiting for
            // the header.
            _installMs = ElapsedMs(clock);
        }

        /// <summary>
        /// The handlers are subscribed once per process; every load gets its own stop and header
        /// signals and its own worker, which does everything else off Excel's thread.
        /// </summary>
        private static void Arm()
        {
            // Subscribed once per process. A second subscription on a reload would log and count
            // every throw twice.
            if (!_handlerOn)
            {
                AppDomain.CurrentDomain.UnhandledException += OnUnhandled;
                AppDomain.CurrentDomain.FirstChanceException += OnThrown;
                _handlerOn = true;
            }
            var stop = new ManualResetEvent(false);
            var header = new ManualResetEvent(false);
            // The worker receives its own signals directly, so a later load replacing these fields
            // leaves an older worker with its own.
            _stop = stop;
            _headerWritten = header;
            var xll = ExcelDnaUtil.XllPath;
            var started = DateTime.Now;
            var excelThread = GetCurrentThreadId();
            _worker = new Thread(() => Run(xll, started, excelThread, stop, header))
            {
                IsBackground = true,
                Name = "cymelor crash records",
                Priority = ThreadPriority.BelowNormal
            };
            _worker.Start();
        }

        /// <summary>OnConnection's last act, once the build identity exists: the header waits a moment for it.</summary>
        internal static void HeaderWritten()
        {
            try
            {
                if (_headerWritten != null) _headerWritten.Set();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        /// <summary>
        /// OnDisconnection's last part: the clean close is recorded, the marker is closed with a
        /// line naming the time and renamed. The worker is joined for a moment so no marker is
        /// still being written; the session's thrown-exception tally is logged last.
        /// </summary>
        internal static void Shutdown()
        {
            var started = Stopwatch.GetTimestamp();
            // Stop is set before the marker is claimed. A worker that has not yet stored its
            // marker then sees the signal under MarkerGate and never writes one.
            if (_stop != null) _stop.Set();
            string marker;
            lock (MarkerGate)
            {
                marker = _markerPath;
                // From here a worker still running must not write a second marker after this one
                // has been claimed; the next start would then read this clean close as a crash.
                _markerPath = null;
            }
            var disposition = "no marker to clear";
            if (marker != null) try
            {
                if (File.Exists(marker))
                {
                    // This line is what DescribeClosed reads back if Windows later names a crash
                    // for this process.
                    File.AppendAllText(marker, "closed=" +
                        DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "\r\n");
                    var closed = ClosedPathOf(marker);
                    // File.Move fails when its target exists, and File.Delete does nothing for a
                    // missing file. So a closed marker left by an earlier load is cleared first.
                    File.Delete(closed);
                    File.Move(marker, closed);
                    disposition = "marker cleared";
                }
            }
            catch (Exception ex)
            {
                disposition = "marker NOT cleared";
                // Left standing, the next start reads this clean close as a crash.
                Log.Error("Crash records: the session marker could not be deleted - the next start will"
                    + " read this clean close as unclean", ex);
            }
            // The join is bounded at 200 ms, so Excel's close never waits long on the worker.
            if (_worker != null) _worker.Join(200);
            Log.Info("Crash records: clean close, " + disposition + " (" + ElapsedMs(started).ToString("0.0")
                + " ms); " + Interlocked.Read(ref _thrown) + " exceptions thrown this session, "
                + _thrownKinds.Count + " kinds " +
                "(host-caller stack walks " + (Interlocked.Read(ref _walkTicks) * 1000.0
                / Stopwatch.Frequency).ToString("0.0") + " ms in all)");
        }

        /// <summary>
        /// Runs on the thread whose exception was not handled. Every exception from this side is
        /// swallowed; nothing here may assume the host is still alive.
        /// </summary>
        private static void OnUnhandled(object sender, UnhandledExceptionEventArgs e)
        {
            try
            {
                string what;
                try { what = e.ExceptionObject?.ToString() ?? "(no exception object)"; }
                catch (Exception toStringFailed)
                {
                    // The thrower's own ToString may fault too, and a second fault here must not
                    // hide the first one.
                    what = (e.ExceptionObject == null ? "" : e.ExceptionObject.GetType().FullName)
                        + " (its ToString threw " + toStringFailed.GetType().Name + ")";
                }
                // This runs on the dying thread, so the one named here is the one that threw; if it
                // is not Excel's, that is worth saying.
                var thread = Thread.CurrentThread;
                Log.Error("Crash record: unhandled exception, process terminating: " + e.IsTerminating
                    + ". Thread " + thread.ManagedThreadId
                    + " '" + thread.Name + "' (native " + GetCurrentThreadId()
                    + ", pool " + thread.IsThreadPoolThread + "), add-in " + ProductVersion.Current + ", "
                    + "build " + _build + ": " + what);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The first frame of this add-in's own code outside this class, as Type.Method; empty
        /// when the stack holds none.
        /// </summary>
        private static string FirstHostFrame(StackTrace stack)
        {
            for (int frame = 0; frame < stack.FrameCount; frame++)
            {
                var method = stack.GetFrame(frame)?.GetMethod();
                var type = method == null ? null : method.DeclaringType;
                if (method == null || type == null || type == typeof(CrashRecords)) continue;
                var space = type.Namespace;
                if (space == "Lanvino" || space != null && space.StartsWith("Lanvino.", StringComparison.Ordinal))
                    return type.Name + "." + method.Name;
            }
            return "";
        }

        /// <summary>
        /// A throw is not a crash: most are caught. Every one is counted; the first of each kind
        /// and host caller is logged with its stack through the host's frames and flushed, so a
        /// crash that follows finds it written. Kinds are capped per process.
        /// </summary>
        private static void OnThrown(object sender, FirstChanceExceptionEventArgs e)
        {
            // A throw inside this handler, from formatting or logging, raises the event again on
            // the same thread. The per-thread flag ends that recursion.
            if (_inThrown) return;
            _inThrown = true;
            try
            {
                Interlocked.Increment(ref _thrown);
                var ex = e.Exception;
                // The kind joins type, HResult and throwing method, as in "System.IO.IOException
                // 0x80070020 Open".
                var kind = ex.GetType().FullName + " 0x" + ex.HResult.ToString("X8")
                    + " " + (ex.TargetSite == null ? "?" : ex.TargetSite.Name);
                bool walk;
                StackTrace stack = null;
                var frame = "";
                lock (_thrownKinds)
                {
                    int walks;
                    _walksByKind.TryGetValue(kind, out walks);
                    // Past MaxWalksPerKind a kind is no longer walked, and its later throws are
                    // keyed without a caller.
                    walk = walks < MaxWalksPerKind;
                    if (walk) _walksByKind[kind] = walks + 1;
                }
                if (walk)
                {
                    // The first frame of this host's is the caller, and that is the callsite: most
                    // kinds come from Framework throw sites shared by every caller in this Excel.
                    var began = Stopwatch.GetTimestamp();
                    // Skipping one frame leaves this handler out. Without file and line data the
                    // walk is cheaper.
                    stack = new StackTrace(1, false);
                    frame = FirstHostFrame(stack);
                    Interlocked.Add(ref _walkTicks, Stopwatch.GetTimestamp() - began);
                }
                var keyed = frame.Length > 0 ? kind + "@" + frame : kind;
                lock (_thrownKinds)
                {
                    // Once per (kind, host caller) per process, up to the kind cap.
                    if (_thrownKinds.Count >= MaxThrownKinds || !_thrownKinds.Add(keyed)) return;
                }
                var message = ex.Message ?? "";
                if (message.Length > MaxThrownMessage) message = message.Substring(0, MaxThrownMessage) + "...";
                var detail = keyed + ": " + message + "\r\n" + ThroughHost((stack != null
                    ? stack : new StackTrace(1, false)).ToString());
                if (detail.Length > MaxThrownText) detail = detail.Substring(0, MaxThrownText);
                Log.Info("Crash records: thrown, may be caught, first of its kind on thread "
                    + Thread.CurrentThread.ManagedThreadId + " '" + Thread.CurrentThread.Name
                    + "': " + detail);
                // A crash soon after should find this line already written.
                Log.Flush();
            }
            catch
            {
            }
            finally
            {
                _inThrown = false;
            }
        }

        /// <summary>
        /// The frames up to the first of this host's and FramesBelowHost below it, then a count of
        /// the rest; the whole stack when no host frame is in it.
        /// </summary>
        private static string ThroughHost(string stack)
        {
            var frames = stack.Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries);
            int first = Array.FindIndex(frames, line => line.TrimStart().StartsWith(
                "at Lanvino.", StringComparison.Ordinal));
            int keep = first < 0 ? frames.Length : Math.Min(frames.Length, first + 1 + FramesBelowHost);
            var name = string.Join("\r\n", frames, 0, keep);
            // For example, with 20 frames and the first host frame at index 5, 10 are kept and
            // "... 10 more frame(s)" is added.
            return keep >= frames.Length ? name : name + "\r\n   ... " + (frames.Length - keep) + " more frame(s)";
        }

        private static void Run(string xll, DateTime started, uint excelThread,
            ManualResetEvent stop, ManualResetEvent header)
        {
            try
            {
                var clock = Stopwatch.GetTimestamp();
                var dir = Path.Combine(Path.GetDirectoryName(Log.LogPath) ?? ".", "sessions");
                Directory.CreateDirectory(dir);
                var pid = Process.GetCurrentProcess().Id;
                // This process's own creation time goes into the marker's name, so a reused process
                // id cannot be mistaken for this one.
                long creation, exited, kernel, user;
                // The creation time is the raw value GetProcessTimes returns. The same value is
                // compared in Probe and turned into a date by DateTime.FromFileTime.
                if (!GetProcessTimes(GetCurrentProcess(), out creation, out exited, out kernel, out user))
                    throw new InvalidOperationException("GetProcessTimes failed (" + Marshal.GetLastWin32Error() + ")");
                var own = Path.Combine(dir, MarkerPrefix + pid + "-" + creation + MarkerSuffix);
                lock (MarkerGate)
                {
                    // Under MarkerGate: if Shutdown has already run, no marker path is set, so
                    // nothing is written after the clean close.
                    if (stop.WaitOne(0)) return;
                    _markerPath = own;
                }
                // An earlier load in this same process may have left a closed marker of this name.
                try { File.Delete(ClosedPathOf(own)); }
                catch (Exception ex)
                {
                    Log.Error("Crash records: an earlier load's closed marker could not be removed", ex);
                }
                WriteMarker(own, started);
                var markerMs = ElapsedMs(clock);
                clock = Stopwatch.GetTimestamp();
                _build = HashBuild(xll);
                var hashMs = ElapsedMs(clock);
                // The marker was first written before the hash; this update adds the build.
                WriteMarker(own, started);
                // The session line follows the connection header, waiting for it at most HeaderWait.
                WaitHandle.WaitAny(new WaitHandle[] { stop, header }, HeaderWait);
                if (stop.WaitOne(0)) return;
                Log.Info("Session build " + _build + " · process " + pid + " · crash records: "
                    + _installMs.ToString("0.0") + " ms on Excel's thread; "
                    + "marker " + markerMs.ToString("0.0") + " ms, hash " + hashMs.ToString("0.0")
                    + " ms off it");
                clock = Stopwatch.GetTimestamp();
                var dead = CollectDeadMarkers(dir, own, stop);
                if (dead > 0) Log.Info("Crash records: " + dead + " old session(s) read off Excel's thread in "
                    + ElapsedMs(clock).ToString("0.0") + " ms");
                CrashTestSeam(excelThread, stop);
            }
            catch (Exception ex)
            {
                Log.Error("Crash records: the start-up thread failed - this session or the last may"
                    + " have no record", ex);
            }
        }

        /// <summary>
        /// A locked or unreadable library becomes its own line, because that is the failure the
        /// record exists for.
        /// </summary>
        private static string HashBuild(string xll)
        {
            try
            {
                return ProductVersion.BuildIdOf(xll);
            }
            catch (Exception ex)
            {
                Log.Error("Crash records: the build fingerprint could not be read", ex);
                return "unknown build";
            }
        }

        private static void WriteMarker(string path, DateTime started)
        {
            try
            {
                lock (MarkerGate)
                {
                    // Once Shutdown has claimed the marker, it is not written again.
                    if (_markerPath != path) return;
                File.WriteAllText(path, "started=" + started.ToString("yyyy-MM-dd HH:mm:ss",
                    CultureInfo.InvariantCulture) + "\r\nversion=" + ProductVersion.Current
                    + "\r\nbuild=" + _build + "\r\n");
                }
            }
            catch (Exception ex)
            {
                Log.Error("Crash records: the session marker could not be written - a crash in this"
                    + " session may leave a shorter record or none", ex);
            }
        }

        /// <summary>
        /// Every other marker whose process is gone is claimed before it is reported and removed;
        /// a marker whose process cannot be read is given up on after GiveUpAfter. Capped: a
        /// reporting bug must not buy an unbounded log. A closed marker is one whose session ended
        /// cleanly; if Windows still names a crash for its process, that is reported too.
        /// </summary>
        private static int CollectDeadMarkers(string dir, string own, ManualResetEvent stop)
        {
            var reported = 0;
            var held = 0;
            foreach (var other in Directory.GetFiles(dir, "*" + MarkerSuffix))
            {
                if (stop.WaitOne(0)) break;
                // File names are compared ignoring case, as Windows compares them.
                if (string.Equals(other, own, StringComparison.OrdinalIgnoreCase)) continue;
                var name = Path.GetFileName(other);
                var closed = name.StartsWith(ClosedPrefix, StringComparison.Ordinal);
                // Only files with one of the two prefixes are markers. Anything else ending in
                // MarkerSuffix is left alone.
                if (!closed && !name.StartsWith(MarkerPrefix, StringComparison.Ordinal)) continue;
                try
                {
                    var written = File.GetLastWriteTimeUtc(other);
                    // Staleness is measured from the last write, which is the second WriteMarker
                    // or the closed line.
                    var stale = DateTime.UtcNow - written > GiveUpAfter;
                    int pid; long start;
                    if (!TryParseMarkerName(name, closed ? ClosedPrefix : MarkerPrefix, out pid, out start))
                    {
                        // A name that cannot be parsed is removed only once stale, never on sight.
                        if (stale) File.Delete(other);
                        continue;
                    }
                    var state = Probe(pid, start);
                    if (state == Liveness.Alive) continue;
                    // A process that cannot be read keeps its marker until the marker is
                    // GiveUpAfter old.
                    if (state == Liveness.CannotTell && !stale) continue;
                    // The claim stays open until after File.Delete, so two starts never report the
                    // same marker.
                    using (var claim = Claim(other, out var body))
                    {
                    if (claim == null) continue;
                    if (closed)
                    {
                        // The event is written only after the process has gone, so a recent close
                        // is left for a later start to ask again.
                        var asked = Stopwatch.GetTimestamp();
                        var named = WindowsNamed(pid, start, out var why);
                        // A closed marker younger than ClosedEventWait, whose process is surely
                        // gone, is kept while no event names it. The crash event may not be
                        // written yet, and a later start asks again.
                        if (named == null && DateTime.UtcNow - written < ClosedEventWait && state == Liveness.Gone)
                            continue;
                        if (named != null)
                        {
                            // reported + held counts every line this start owes, so at most
                            // MaxLinesPerStart are written. For example, 11 dead sessions give 8
                            // lines and one line counting 3.
                            if (reported + held >= MaxLinesPerStart) held++;
                            else
                            {
                                Log.Warn(DescribeClosed(pid, start, body, named));
                                Log.Flush();
                                reported++;
                            }
                        }
                        else Log.Info("Crash records: process " + pid + " closed cleanly and Windows named"
                            + " no crash for it (" + why.Split(':')[0] + "; "
                            + ElapsedMs(asked).ToString("0.0") + " ms off Excel's thread)");
                        File.Delete(other);
                        continue;
                    }
                    // The same cap covers closed and unclosed markers alike. Both are still
                    // deleted when held back.
                    if (reported + held >= MaxLinesPerStart) held++;
                    else
                    {
                        Log.Warn(Describe(pid, start, body, state));
                        Log.Flush();
                        reported++;
                    }
                    File.Delete(other);
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Crash records: could not read the old session marker " + Path.GetFileName(other)
                        + " - it is tried again at the next start", ex);
                }
            }
            // What the line cap held back is counted in one line.
            if (held > 0) Log.Warn("Crash record: " + held
                + " more session(s) did not close cleanly; their markers are collected, and the Application"
                + " log holds them");
            return reported + held;
        }

        private static string ClosedPathOf(string marker)
        {
            // Swaps MarkerPrefix for ClosedPrefix. For example, session-12-34.marker becomes
            // closed-12-34.marker. The marker's name must begin with MarkerPrefix.
            return Path.Combine(Path.GetDirectoryName(marker), ClosedPrefix
                + Path.GetFileName(marker).Substring(MarkerPrefix.Length));
        }

        private static bool TryParseMarkerName(string name, string prefix, out int pid, out long start)
        {
            pid = 0;
            start = 0;
            // Callers pass only names that start with prefix and end in MarkerSuffix, so the range
            // is valid. For example, "session-1234-5678.marker" gives pid 1234 and start 5678.
            var body = name.Substring(prefix.Length, name.Length - prefix.Length - MarkerSuffix.Length);
            var dash = body.IndexOf('-');
            // dash > 0 rejects a name with an empty process id.
            return dash > 0
                && int.TryParse(body.Substring(0, dash), NumberStyles.Integer, CultureInfo.InvariantCulture, out pid)
                && long.TryParse(body.Substring(dash + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out start);
        }

        private enum Liveness { Alive, Gone, CannotTell }

        /// <summary>
        /// A process that can be opened is the marker's only if its creation time matches, and is
        /// alive while it has not exited. One that cannot be opened is gone when Windows knows no
        /// such id; an Excel under that id that refuses access cannot be told apart.
        /// </summary>
        private static Liveness Probe(int pid, long start)
        {
            // Synchronize lets WaitForSingleObject test for exit. Limited query is enough for
            // GetProcessTimes. Nothing more is asked, so fewer processes refuse the open.
            var handle = OpenProcess(ProcessSynchronize | ProcessQueryLimited, false, pid);
            if (handle == IntPtr.Zero)
            {
                // OpenProcess fails with ErrorInvalidParameter when no process has this id, so the
                // marker's process is gone.
                if (Marshal.GetLastWin32Error() == ErrorInvalidParameter) return Liveness.Gone;
                try
                {
                    // A refused id held by something other than Excel is another program reusing
                    // the id. A refusing Excel might be the marker's own session, so it stays
                    // undecided.
                    return string.Equals(Process.GetProcessById(pid).ProcessName, "EXCEL",
                        StringComparison.OrdinalIgnoreCase) ? Liveness.CannotTell : Liveness.Gone;
                }
                catch (ArgumentException)
                {
                    return Liveness.Gone;
                }
            }
            try
            {
                long creation, exited, kernel, user;
                if (!GetProcessTimes(handle, out creation, out exited, out kernel, out user)) return Liveness.CannotTell;
                // A creation time that differs from the one in the marker's name means the id was
                // reused. The marker's own process is gone.
                if (creation != start) return Liveness.Gone;
                // A zero-length wait that times out means the handle is not signalled, so the
                // process has not exited.
                return WaitForSingleObject(handle, 0) == WaitTimeout ? Liveness.Alive : Liveness.Gone;
            }
            finally
            {
                CloseHandle(handle);
            }
        }

        /// <summary>
        /// The marker opened for this reader alone, sharing only deletion, and its text read; null
        /// when the file is gone or held elsewhere, and it is then left for a later start.
        /// </summary>
        private static FileStream Claim(string path, out string body)
        {
            body = "";
            try
            {
                // The file is shared only for deletion, so a second start reading the same
                // directory fails to open it and skips it. This reader can still delete the file
                // while holding its handle.
                var stream = new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.Delete);
                try
                {
                    // The reader leaves the stream open, so disposing it does not close the stream
                    // that is handed back as the claim.
                    using (var reader = new StreamReader(stream, Encoding.UTF8, true, 1024, true))
                    {
                        body = reader.ReadToEnd();
                        return stream;
                    }
                }
                catch { stream.Dispose(); throw; }
            }
            catch (FileNotFoundException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (IOException) { return null; }
        }

        private static string FieldOf(string body, string key, string fallback)
        {
            foreach (var line in body.Split(new[] { '\n' }))
            {
                // The first matching line wins. Trim removes the "\r" left by splitting "\r\n"
                // lines on '\n'.
                if (line.StartsWith(key + "=", StringComparison.Ordinal)) return line.Substring(key.Length + 1).Trim();
            }
            return fallback;
        }

        private static string DescribeClosed(int pid, long start, string body, string named)
        {
            // Without a started line, the creation time from the marker's name is shown in local
            // time.
            var began = FieldOf(body, "started", DateTime.FromFileTime(start)
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            return "Crash record: Excel crashed after the add-in had closed cleanly at "
                + FieldOf(body, "closed", "an unread time") + ": started " + began + ", "
                + "add-in " + FieldOf(body, "version", "unknown") + ", "
                + "build " + FieldOf(body, "build", "unknown") + ", process " + pid
                + ". " + named;
        }

        private static string Describe(int pid, long start, string body, Liveness state)
        {
            var began = FieldOf(body, "started", DateTime.FromFileTime(start)
                .ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            var head = "Crash record: the last session did not close cleanly: started " + began + ", "
                + "add-in " + FieldOf(body, "version", "unknown") + ", "
                + "build " + FieldOf(body, "build", "unknown") + ", process " + pid + ". ";
            if (state == Liveness.CannotTell)
                return head + "Its process could not be read for 30 days, so this marker is given up on;"
                    + " it may have closed cleanly.";
            string note;
            return head + (WindowsNamed(pid, start, out note) ?? note);
        }

        /// <summary>
        /// The Application Error provider writes one event per crash, naming the faulting process
        /// by id and creation time; the newest events since the process started are searched for
        /// this one. Null, with the reason in asked, when none names it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string WindowsNamed(int pid, long start, out string asked)
        {
            asked = "";
            try
            {
                // The event's SystemTime is UTC, so the start is formatted as UTC to match the
                // query.
                var since = DateTime.FromFileTimeUtc(start).ToString("yyyy-MM-dd'T'HH:mm:ss'.000Z'",
                    CultureInfo.InvariantCulture);
                var log = new EventLogReader(new EventLogQuery("Application", PathType.LogName,
                    "*[System[Provider[@Name='Application Error'] and EventID=1000 and TimeCreated[@SystemTime>='"
                    + since + "']]]") { ReverseDirection = true });
                try
                {
                    // Newest events come first, and at most MaxEventsRead are examined per process
                    // asked about.
                    for (var read = 0; read < MaxEventsRead; read++)
                    {
                        using (var record = log.ReadEvent())
                        {
                            if (record == null) break;
                            var props = record.Properties;
                            // 0 app name, 1 version, 2 stamp, 3 the crashing module, 4 its version,
                            // 5 its stamp, 6 the exception code, 7 the offset into the module,
                            // 8 the process id, 9 its creation time
                            if (props.Count < 10 || Number(props[8].Value) != pid || Number(props[9].Value) != start)
                                continue;
                            return "Windows Application Error at " + record.TimeCreated?.ToString("HH:mm:ss")
                                + ": module " + props[3].Value + " " + props[4].Value + ", code "
                                + props[6].Value + ", offset " + props[7].Value;
                        }
                    }
                    asked = "No Application Error event names it: ended from outside (Task Manager, shutdown,"
                        + " power), or the event is not written yet";
                    return null;
                }
                finally { log.Dispose(); }
            }
            catch (Exception ex)
            {
                asked = "The Application log could not be read (" + ex.GetType().Name + ": " + ex.Message + ")";
                return null;
            }
        }

        /// <summary>The event's process id and creation time may come as hex text; an unreadable value becomes -1, not an error.</summary>
        private static long Number(object value)
        {
            // Typed numbers pass straight through; only text is parsed.
            if (value is int) return (int)value;
            if (value is uint) return (uint)value;
            if (value is long) return (long)value;
            if (value is ulong) return (long)(ulong)value;
            var text = (value == null ? "" : value.ToString()).Trim();
            // For example, "0x1a2c" parses to 6700. Text that cannot be read gives -1, which no
            // process id or creation time equals.
            if (text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)) text = text.Substring(2);
            long parsed;
            return long.TryParse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out parsed)
                ? parsed : -1;
        }

        private static double ElapsedMs(long since)
        {
            return (Stopwatch.GetTimestamp() - since) * 1000.0 / Stopwatch.Frequency;
        }

        /// <summary>
        /// Makes this Excel throw or crash on purpose after CrashTestDelayMs, in the mode the
        /// environment variable names. With the variable absent none of this happens.
        /// </summary>
        private static void CrashTestSeam(uint excelThread, ManualResetEvent stop)
        {
            var mode = Environment.GetEnvironmentVariable(CrashTestVar);
            if (mode == null) return;
            // Trimmed and lower-cased, so " Thread " selects the thread mode. A blank value does
            // nothing.
            mode = mode.Trim().ToLowerInvariant();
            if (mode.Length == 0) return;
            if (mode == "queued")
            {
                // A managed throw from a macro queued to Excel's thread, not a native crash.
                Log.Warn("Crash records: " + CrashTestVar + "=queued - a queued macro throws on purpose in "
                    + (CrashTestDelayMs / 1000) + " s");
                // A stop during the delay cancels the test.
                if (stop.WaitOne(CrashTestDelayMs)) return;
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    throw new InvalidOperationException("LANVINO_CRASH_TEST: a managed throw from a queued macro");
                });
                return;
            }
            if (mode == "dnalog")
            {
                // An Error traced through Excel-DNA's own log from a queued macro, not a crash.
                Log.Warn("Crash records: " + CrashTestVar + "=dnalog - an Error goes through Excel-DNA's own log in "
                    + (CrashTestDelayMs / 1000) + " s");
                if (stop.WaitOne(CrashTestDelayMs)) return;
                ExcelAsyncUtil.QueueAsMacro(() =>
                {
                    ExcelDnaLog.TraceTestError("LANVINO_CRASH_TEST: an Error traced through Excel-DNA's own log");
                });
                return;
            }
            Log.Warn("Crash records: " + CrashTestVar + "=" + mode + " - this Excel crashes on purpose in "
                + (CrashTestDelayMs / 1000) + " s");
            // Windows Error Reporting shows no dialog for this process, so a test crash does not
            // wait on a user.
            WerSetFlags(WerFaultReportingNoUi);
            switch (mode)
            {
                case "thread":
                    new Thread(() =>
                    {
                        Thread.Sleep(CrashTestDelayMs);
                        throw new InvalidOperationException("LANVINO_CRASH_TEST: a managed throw on a background thread");
                    }) { IsBackground = true, Name = "cymelor crash test" }.Start();
                    return;
                case "timer":
                    // Held in a static so the timer is not collected before it fires.
                    _crashTimer = new Timer(_ =>
                    {
                        throw new InvalidOperationException("LANVINO_CRASH_TEST: a managed throw from a timer callback");
                    }, null, CrashTestDelayMs, Timeout.Infinite);
                    return;
                case "overflow":
                    new Thread(() =>
                    {
                        Thread.Sleep(CrashTestDelayMs);
                        Overflow(0);
                    }) { IsBackground = true, Name = "cymelor crash test" }.Start();
                    return;
                case "hook":
                    // A hook on Excel's own thread, installed from this worker and left to fire.
                    _crashHookProc = (code, wParam, lParam) =>
                    {
                        if (_crashHookArmed)
                            throw new InvalidOperationException("LANVINO_CRASH_TEST: a managed throw from a hook on Excel's thread");
                        return CallNextHookEx(IntPtr.Zero, code, wParam, lParam);
                    };
                    if (SetWindowsHookEx(WhGetMessage, _crashHookProc, IntPtr.Zero, excelThread) == IntPtr.Zero)
                        throw new InvalidOperationException("SetWindowsHookEx failed ("
                            + Marshal.GetLastWin32Error() + ")");
                    // The hook throws only once armed, after the delay.
                    if (stop.WaitOne(CrashTestDelayMs)) return;
                    _crashHookArmed = true;
                    // The worker waits for stop here, so a throw from the armed hook happens while
                    // the session is still running.
                    stop.WaitOne();
                    return;
                default:
                    Log.Warn("Crash records: " + CrashTestVar + "=" + mode + " is not a mode; nothing is crashed");
                    return;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int Overflow(int depth)
        {
            // The "+ 1" after the call keeps it from being a tail call. Each call adds a frame
            // until the stack overflows, which managed code cannot catch, so the process ends.
            return Overflow(depth + 1) + 1;
        }
    }
}
