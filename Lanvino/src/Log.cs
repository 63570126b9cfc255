using System.Diagnostics;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino;

/// Diagnostic and error log at %LOCALAPPDATA%\Lanvino\lanvino.log (or the path LANVINO_LOG names).
/// No telemetry, no network — just a file on the user's disk. INFO/WARN lines are queued for a background
/// writer; ERROR lines are written synchronously, so a process that exits straight after keeps them.
///
/// Rolling: once the file has reached 2 MB it rolls to lanvino.log.1 (overwritten on the next roll). Two
/// files of ≤2 MB each bound the log to ~4 MB on disk. Every write is fail-quiet: the worst outcome is a
/// lost log line, never a broken command.
internal static class Log
{
    internal static readonly string LogPath;
    private static readonly string PrevPath;
    /// <summary>
    /// 2 MB is 2 × 1024 × 1024 = 2,097,152 bytes.
    /// </summary>
    private const long MaxBytes = 2L * 1024 * 1024;

    private static readonly object Gate = new();
    private static readonly object QueueGate = new();
    /// <summary>
    /// The list is swapped out whole in Drain instead of being cleared, so writers only hold
    /// QueueGate for a moment.
    /// </summary>
    private static List<string> _queue = new();
    private static readonly AutoResetEvent Wake = new(initialState: false);
    private static Thread? _writer;
    private static bool _dirReady;
    private static readonly bool Synchronous;   // the LANVINO_LOG sandbox override: its files are read at once

    // One tag per process (its id), so lines from two processes sharing the file can be told apart.
    private static readonly string ProcessTag;

    // A refused append is retried briefly: three attempts at 5 ms cost 15 ms at most, and a line still lost
    // past that is acceptable for a best-effort log.
    private const int AppendRetries = 3;
    private const int AppendRetryMs = 5;

    static Log()
    {
        LogPath = Settings.EnvPath("LANVINO_LOG")
            ?? System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Lanvino", "lanvino.log");
        PrevPath = LogPath + ".1";
        // A sandbox path writes every line at once, so a test can read the file straight after
        // logging.
        Synchronous = Settings.EnvPath("LANVINO_LOG") is not null;
        ProcessTag = MakeProcessTag();
        try
        {
            // The writer is a background thread and is killed at exit, so these handlers drain the
            // queue before the process ends.
            AppDomain.CurrentDomain.ProcessExit += static (_, _) => Log.Flush();
            AppDomain.CurrentDomain.DomainUnload += static (_, _) => Log.Flush();
        }
        catch { }
    }

    private static string MakeProcessTag()
    {
        try
        {
            return "p" + Process.GetCurrentProcess().Id.ToString(CultureInfo.InvariantCulture);
        }
        catch
        {
            return "p?";
        }
    }

    private static void Write(string level, string message)
    {
        try
        {
            string line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ProcessTag} [{level}] {message}\r\n";
            // Info/Warn are BUFFERED and never blocked on. ERROR stays synchronous: it is written after a fault
            // and a process that exits straight after still keeps that record; the queue's single writer keeps
            // the file in line order either way.
            if (Synchronous || level == "ERROR")
            {
                // Queued lines are drained before the ERROR line, so the file keeps the order in
                // which the lines were logged.
                lock (Gate) { Drain(); Append(line); }
                return;
            }
            lock (QueueGate) { _queue.Add(line); }
            EnsureWriter();
            Wake.Set();
        }
        catch { }
    }

    /// Forces any queued INFO/WARN lines to disk now. Call before the process goes away on a path that
    /// otherwise never waits for the file to leave the queue.
    internal static void Flush()
    {
        try { lock (Gate) { Drain(); } }
        catch { }
    }

    private static void EnsureWriter()
    {
        // Checked once outside the lock and again inside, so only one writer thread is ever
        // started.
        if (_writer != null) return;
        lock (QueueGate)
        {
            if (_writer != null) return;
            _writer = new Thread(WriterLoop) { IsBackground = true, Name = "cymelor log" };
            _writer.Start();
        }
    }

    private static void WriterLoop()
    {
        while (true)
        {
            try
            {
                // AutoResetEvent merges several Set calls into one wake-up, and that is enough
                // because Drain writes everything queued.
                Wake.WaitOne();
                lock (Gate) { Drain(); }
            }
            catch { }
        }
    }

    private static void Drain()
    {
        List<string> pending;
        lock (QueueGate)
        {
            if (_queue.Count == 0) return;
            pending = _queue;
            _queue = new List<string>();
        }
        // Lines are appended in one call, so a batch either all lands in the file or is lost
        // together.
        Append(string.Concat(pending));
    }

    private static void Append(string text)
    {
        try
        {
            if (!_dirReady)
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
                _dirReady = true;
            }
            // Rolling happens before the append, so a file can grow past 2 MB by one batch before
            // the next write rolls it.
            Roll();
            AppendShared(text);
        }
        catch (System.IO.DirectoryNotFoundException)
        {
            // _dirReady caches creation: a log directory removed later is recreated and the append retried
            // once.
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(LogPath)!);
                // This retry appends directly, skipping Roll and the share retry.
                System.IO.File.AppendAllText(LogPath, text);
            }
            catch { }
        }
        catch { }
    }

    // The retry is for the share being briefly refused, nothing else: a directory that is not there
    // (DirectoryNotFoundException is itself an IOException) is not retried.
    private static void AppendShared(string text)
    {
        for (int attempt = 0; ; attempt++)
        {
            try
            {
                System.IO.File.AppendAllText(LogPath, text);
                return;
            }
            catch (System.IO.IOException ex) when (attempt < AppendRetries
                                            && ex is not System.IO.DirectoryNotFoundException)
            {
                Thread.Sleep(AppendRetryMs);
            }
        }
    }

    private static void Roll()
    {
        try
        {
            var path = new System.IO.FileInfo(LogPath);
            if (!path.Exists || path.Length < MaxBytes) return;
            // File.Move does not overwrite an existing file on .NET Framework, so the old .1 file
            // is deleted first.
            if (System.IO.File.Exists(PrevPath)) System.IO.File.Delete(PrevPath);
            System.IO.File.Move(LogPath, PrevPath);
        }
        catch { }
    }

    // ------------------------------------------------------------------
    // Environment line
    // ------------------------------------------------------------------

    /// Called once from workbook_open after settings load.
    internal static void SessionHeader(Excel.Application app)
    {
        // Each read keeps its own "?": a read that fails says WHICH property.
        string ver = "?", build = "?", os = "?";
        try { ver = app.Version; } catch { }
        try { build = app.Build.ToString(CultureInfo.InvariantCulture); } catch { }
        try { os = app.OperatingSystem; } catch { }
        Write("INFO", "──────── cymelor session ────────");
        Write("INFO", "add-in " + ProductVersion.Current
            + " · " + NativeCore.Version()
            + " · Excel " + ver + " build " + build + " · " + os
            + $" · CLR {Environment.Version} · {(Environment.Is64BitProcess ? "x64" : "x86")} process"
            + $" · user {Environment.UserName}@{Environment.MachineName}");
        Write("INFO", "xll " + ExcelDna.Integration.ExcelDnaUtil.XllPath
            + " · settings " + Settings.Path_);
        CrashRecords.HeaderWritten();
    }

    // ------------------------------------------------------------------
    // Public API
    // ------------------------------------------------------------------

    public static void Info(string message) => Write("INFO", message);
    public static void Warn(string message) => Write("WARN", message);

    /// Errors carry the exception's full ToString().
    public static void Error(string message, Exception? ex = null)
        => Write("ERROR", ex is null ? message : $"{message}: {ex}");

    // ------------------------------------------------------------------
    // Interpolated messages, built in place with the invariant culture.
    // ------------------------------------------------------------------

    public static void Info(LogText message) => Write("INFO", message.ToString());
    public static void Warn(LogText message) => Write("WARN", message.ToString());
    public static void Error(LogText message, Exception? ex = null) => Error(message.ToString(), ex);
}

[InterpolatedStringHandler]
internal struct LogText
{
    private readonly StringBuilder _text;

    public LogText(int literalLength, int formattedCount)
    {
        _text = new StringBuilder(literalLength + (formattedCount * 8));
    }

    public void AppendLiteral(string s) => _text.Append(s);

    public void AppendFormatted(string? value) => _text.Append(value);

    public void AppendFormatted<T>(T value) => Append(value, 0, null);

    public void AppendFormatted<T>(T value, string? format) => Append(value, 0, format);

    public void AppendFormatted<T>(T value, int alignment) => Append(value, alignment, null);

    public void AppendFormatted<T>(T value, int alignment, string? format) => Append(value, alignment, format);

    private void Append<T>(T value, int alignment, string? format)
    {
        // CultureInfo.InvariantCulture, not CurrentCulture: a record's wording must read the same on a
        // client whose regional settings differ.
        string s = value is IFormattable f ? f.ToString(format, CultureInfo.InvariantCulture) : value?.ToString() ?? "";
        // A positive alignment pads on the left and a negative one on the right; the value is
        // never truncated, for example 42 with alignment 5 becomes "   42".
        int pad = Math.Abs(alignment) - s.Length;
        if (pad > 0 && alignment > 0) _text.Append(' ', pad);
        _text.Append(s);
        if (pad > 0 && alignment < 0) _text.Append(' ', pad);
    }

    public override string ToString() => _text.ToString();
}
