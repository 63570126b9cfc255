/*
 * Appends diagnostic events as comma-separated lines to a file named by an environment variable.
 * Line formats each record outside the lock, then under the lock opens the file on first use and
 * starts a timer that calls Flush every 100 ms. Writes stay buffered until that flush or Close.
 * Any exception while writing or flushing marks the trace dead, which turns On false for the rest
 * of the process.
 */
using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading;

namespace Lanvino
{
    // Observe-only trace: one CSV line per event, appended to the file named by
    // LANVINO_MIRROR_TRACE and flushed every 100 ms. Unset: no file, no lock.
    internal static class MirrorTrace
    {
        private static readonly string Target = Environment.GetEnvironmentVariable("LANVINO_MIRROR_TRACE");
        private static readonly object L = new object();
        private static StreamWriter _w;
        private static Timer _timer;
        private static bool _dead;

        /// <summary>
        /// Target is read once, when the class is first used, so changing the variable afterwards
        /// has no effect.
        /// </summary>
        internal static bool On => !_dead && !string.IsNullOrEmpty(Target);

        internal static void Line(string kind, long commitQpc, long frameQpc, string source,
                                  double sx, double sy, long etwQpc, double etwX, double etwY,
                                  uint handle, string note)
        {
            if (!On) return;
            var b = new StringBuilder(160);
            var inv = CultureInfo.InvariantCulture;
            b.Append(kind).Append(',')
             .Append(commitQpc.ToString(inv)).Append(',');
            // A non-positive QPC leaves its field empty. The ",,," branch below likewise yields
            // four empty fields, so every line keeps the same column count.
            if (frameQpc > 0) b.Append(frameQpc.ToString(inv));
            b.Append(',').Append(source).Append(',')
             .Append(sx.ToString("0.0000", inv)).Append(',').Append(sy.ToString("0.0000", inv)).Append(',');
            if (etwQpc > 0)
                b.Append(etwQpc.ToString(inv)).Append(',').Append(etwX.ToString("0.0000", inv)).Append(',')
                 .Append(etwY.ToString("0.0000", inv)).Append(',').Append(handle.ToString(inv));
            else b.Append(",,,");
            // Commas and line breaks in the note are replaced so each event stays on one line with
            // fixed columns.
            b.Append(',').Append(note.Replace(',', ';').Replace('\r', ' ').Replace('\n', ' '));
            try
            {
                lock (L)
                {
                    // Checked again under the lock because another thread may have failed after
                    // this thread's On check.
                    if (_dead) return;
                    if (_w == null)
                    {
                        // FileShare.ReadWrite lets other processes read the file while it is held
                        // open.
                        _w = new StreamWriter(new FileStream(Target, FileMode.Append,
                                              FileAccess.Write, FileShare.ReadWrite),
                                              new UTF8Encoding(false)) { AutoFlush = false };
                        _timer = new Timer(_ => Flush(), null, 100, 100);
                    }
                    _w.WriteLine(b.ToString());
                }
            }
            catch { _dead = true; }
        }

        internal static void Flush()
        {
            try { lock (L) _w?.Flush(); }
            catch { _dead = true; }
        }

        internal static void Close()
        {
            try
            {
                lock (L)
                {
                    // Stops the periodic flush before the writer is flushed and released.
                    _timer?.Dispose();
                    _timer = null;
                    _w?.Flush();
                    _w?.Dispose();
                    _w = null;
                }
            }
            catch { }
        }
    }
}
