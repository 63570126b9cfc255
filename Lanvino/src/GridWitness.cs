using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace Lanvino
{
    /// <summary>
    /// One question per ask, answered from BitBlt strips copied off the screen on a worker thread: the two
    /// header strips of the pane, hashed together into one number - or the answer that the strips gave no
    /// signal, that a read failed, or that the worker did not answer in time. Each says what it is instead
    /// of keeping quiet.
    /// 
    /// Excel's thread only hands over the two rectangles and polls for the answer with a timer; the blits
    /// and the hashing run on one worker, lazily started by the first ask and parked on an event between
    /// reads. The bitmaps and the DC are private to that worker. An ask still in flight is cancelled by a
    /// newer one, and a result for a cancelled ask is dropped.
    /// </summary>
    internal static class GridWitness
    {
        // How often Excel's thread looks for the worker's answer.
        const int LookMs = 8;
        const int UnansweredMs = 1000;
        const int JoinMs = 1000;
        internal const long Seed = 1469598103934665603L;

        static readonly RatedLog Rate = new RatedLog("Trace follow screen check");

        // Every worker read's ms and the plan's ms that came with it, kept up to 4096 for the stats line.
        static readonly List<double> _readMs = new List<double>();
        static readonly List<double> _heldMs = new List<double>();

        static Worker _w;
        static System.Windows.Forms.Timer _tick;
        static bool _closing;
        static long _nextId;
        static long _wantId;
        static Action<WitnessRead> _then;
        static long _askedAt;
        static double _planMs;
        static int _dropped, _noSignal, _failed, _unanswered;

        sealed class Job
        {
            internal readonly long Id;
            internal readonly WitnessRect A, B;
            internal Job(long id, WitnessRect a, WitnessRect b) { Id = id; A = a; B = b; }
        }

        sealed class Done
        {
            internal readonly long Id;
            internal readonly long Sig;
            internal readonly bool Ok;
            internal readonly string Why;
            internal readonly double Ms;
            internal bool NoSignal;
            internal Done(long id, bool ok, long sig, string why, double ms)
            {
                Id = id; Ok = ok; Sig = sig; Why = why; Ms = ms;
            }
        }

        sealed class Worker : IDisposable
        {
            internal Thread T;
            internal readonly AutoResetEvent Wake = new AutoResetEvent(false);
            internal volatile bool Stop;
            /// Exchanged in by Excel's thread with each ask and exchanged out by the worker when it wakes.
            internal Job Job;
            /// Exchanged in by the worker, exchanged out by the ticker. A result that does not match _wantId
            /// is from a cancelled ask and dies there.
            internal Done Done;

            public void Dispose() { Wake.Dispose(); }
        }

        internal static bool Busy { get { return _then != null; } }

        internal static void Open() { _closing = false; }

        /// The ask: two strips from two rects in screen coordinates and a continuation back on Excel's thread
        /// with the answer. Any ask still in flight is cancelled first (the newest situation is the one that
        /// matters).
        internal static void Read(WitnessRect a, WitnessRect b, double planMs, Action<WitnessRead> then)
        {
            // Cancel runs first so a pending continuation is never called once a newer ask exists;
            // it counts as dropped.
            Cancel();
            if (_closing) { then(WitnessRead.No("the add-in is closing", false, planMs)); return; }
            string why;
            var w = EnsureWorker(out why);
            // The continuation runs synchronously here, before Read returns, when no worker can be
            // had.
            if (w == null) { _failed++; then(WitnessRead.No(why, false, planMs)); return; }

            long id = ++_nextId;
            // _wantId is set before the worker can answer, so OnTick matches this ask's Done
            // against it.
            _wantId = id;
            _then = then;
            _planMs = planMs;
            _askedAt = Stopwatch.GetTimestamp();
            // The Job goes in before Wake is set so the worker always finds it on waking; an older
            // unread Job is replaced and never run.
            Interlocked.Exchange(ref w.Job, new Job(id, a, b));
            w.Wake.Set();
            // The timer is made once on Excel's thread and reused; it stops itself whenever no ask
            // is waiting.
            if (_tick == null) { _tick = new System.Windows.Forms.Timer { Interval = LookMs }; _tick.Tick += OnTick; }
            _tick.Start();
        }

        /// Forget the ask in flight (a later one supersedes it); the worker's result for it, whenever - or
        /// ever - it arrives, matches no _wantId and dies in OnTick. Does nothing when no ask is waiting.
        internal static void Cancel()
        {
            // Calling it with nothing in flight leaves the dropped count unchanged.
            if (_then == null) return;
            _then = null;
            _wantId = 0;
            _dropped++;
        }

        /// The worker, made on the first ask that needs one. A worker whose thread has ended is disposed and
        /// replaced here. Null with the reason when nothing could be made - the caller answers No and a later
        /// ask tries again.
        static Worker EnsureWorker(out string why)
        {
            why = "";
            var t = _w?.T;
            // A live thread keeps its worker; only an ended one is disposed and replaced.
            if (t != null && t.IsAlive) return _w;
            if (_w != null)
            {
                Rate.Note("ended", "the worker thread had ended (its line is above) - starting another; the check was off until now");
                // The event of an ended worker may already be disposed by another path, so that
                // throw is ignored.
                try { _w.Dispose(); } catch (ObjectDisposedException) { }
                _w = null;
            }
            var w = new Worker();
            try
            {
                // Background so an unstopped worker never holds the process open; the stack is 256
                // KB.
                w.T = new Thread(() => Body(w), 262144) { IsBackground = true, Name = "cymelor screen check" };
                w.T.Start();
                _w = w;
                return w;
            }
            catch (Exception ex)
            {
                Log.Error("Trace follow screen check: the worker thread could not start - no header-pixel check until a later ask starts one", ex);
                why = "the worker thread could not start (" + ex.GetType().Name + ")";
                w.Dispose();
                return null;
            }
        }

        static void OnTick(object sender, EventArgs e)
        {
            try
            {
                if (_then == null) { _tick?.Stop(); return; }
                var w = _w;
                // The exchange takes the result whether or not it is wanted, so a stale result
                // from a cancelled ask is cleared here instead of lingering for a later ask.
                var d = w != null ? Interlocked.Exchange(ref w.Done, null) : null;
                // A result whose Id is not _wantId is dropped; the timeout below still counts from
                // this ask.
                if (d != null && d.Id == _wantId) { Answer(d); return; }
                // Ticks keep the ask open until an answer or UnansweredMs (1000 ms) passes from
                // _askedAt, which was stamped just before the worker was woken.
                if ((Stopwatch.GetTimestamp() - _askedAt) * 1000.0 / Stopwatch.Frequency < UnansweredMs) return;
                _unanswered++;
                Rate.Note("unanswered", string.Format("the worker has not answered in {0} ms (a read is 15-43 ms) - this check is skipped; asked again at the next settle or idle tick", UnansweredMs));
                Hand(WitnessRead.No(string.Format("the worker did not answer in {0} ms", UnansweredMs), false, _planMs));
            }
            catch (Exception ex) { Log.Error("Trace follow screen check: taking an answer failed", ex); }
        }

        static void Answer(Done d)
        {
            // A blank result is also not Ok, so it is counted only as no signal, not as failed.
            if (d.NoSignal) _noSignal++;
            else if (!d.Ok) { _failed++; Rate.Note("failed|" + d.Why, "a read failed: " + d.Why + " - no header-pixel check from this read"); }

            // Both lists grow together up to 4096 entries so each read's ms stays paired with its
            // plan ms; past that, reads are still answered but not recorded.
            if (_readMs.Count < 4096) { _readMs.Add(d.Ms); _heldMs.Add(_planMs); }

            Hand(new WitnessRead(d.Ok, d.Sig, d.Why, false, d.Ms, _planMs));
        }

        static void Hand(WitnessRead r)
        {
            // _then is taken and cleared before the call, so a continuation that asks again starts
            // a fresh ask instead of being cleared by this one.
            var then = _then;
            _then = null;
            _wantId = 0;
            _tick?.Stop();
            then?.Invoke(r);
        }

        internal static void Stop(bool closing)
        {
            Cancel();
            // Once closing is set, every later Read answers No at once until Open clears it.
            if (closing) _closing = true;
            _tick?.Stop();
            if (closing) { _tick?.Dispose(); _tick = null; }
            var w = _w;
            // _w is cleared first so the next ask starts a new worker instead of reusing this one.
            _w = null;
            if (w == null) return;
            // Stop is set before Wake so the woken worker sees it and leaves the loop without
            // reading a Job.
            w.Stop = true;
            w.Wake.Set();
            var t = w.T;
            // A worker that did not join in JoinMs keeps its event and handles; Body frees its
            // bitmaps and DC itself when the blocked call returns.
            if (t != null && !t.Join(JoinMs)) { Log.Info($"Trace follow screen check: the worker did not stop within {JoinMs} ms (a BitBlt stuck in a driver?) - left to free its own handles when it returns"); return; }
            // The event is freed only once the thread has returned; a worker that did not stop keeps it.
            w.Dispose();
        }

        /// The between-sessions line: how many reads, how long they took on the worker, how long Excel's
        /// thread spent planning each, and the counts of dropped, blank, failed and unanswered asks. Nothing
        /// on a session that asked for nothing.
        internal static void LogStats(string why)
        {
            // No signal alone does not produce a line; the counts are reset after each line.
            if (_readMs.Count == 0 && _dropped + _failed + _unanswered == 0) return;
            Log.Info(System.FormattableString.Invariant($"Trace follow screen check ({why}): {_readMs.Count} reads on the worker thread, read {Stat(_readMs)} ms, Excel's thread held to plan each {Stat(_heldMs)} ms; {_dropped} dropped for motion or a newer settle, {_noSignal} with no signal, {_failed} failed, {_unanswered} unanswered"));
            _readMs.Clear(); _heldMs.Clear(); _unanswered = _failed = _noSignal = _dropped = 0;
        }

        /// p50, 95th percentile and max of a handful of floats.
        static string Stat(List<double> l)
        {
            if (l.Count == 0) return "-";
            var s = l.OrderBy(x => x).ToArray();
            // For 20 sorted reads, p50 is s[10] and p95 is s[Ceiling(19) - 1] = s[18]; a single
            // read gives s[0] for all three.
            return System.FormattableString.Invariant($"p50 {s[s.Length / 2]:0.00} p95 {s[(int)Math.Ceiling(0.95 * s.Length) - 1]:0.00} max {s[s.Length - 1]:0.00}");
        }

        /// The worker's whole life. The bitmaps and the DC are private to this thread and freed by it - the
        /// event here is the handoff.
        static void Body(Worker w)
        {
            var bb = new Strips();
            try
            {
                // Per-monitor DPI awareness for this thread, so the strips are read in physical pixels; a
                // refusal or a Windows without the call is logged.
                try { if (SetThreadDpiAwarenessContext(new IntPtr(-4)) == IntPtr.Zero) Log.Info("Trace follow screen check: the worker could not take per-monitor DPI awareness - reads on a scaled monitor may look in the wrong place"); }
                catch (EntryPointNotFoundException) { Log.Info("Trace follow screen check: this Windows has no per-thread DPI awareness - reads on a scaled monitor may look in the wrong place"); }
                while (true)
                {
                    // AutoResetEvent: several Sets before a wait wake the worker once, and it
                    // reads only the newest Job.
                    w.Wake.WaitOne();
                    if (w.Stop) break;
                    var job = Interlocked.Exchange(ref w.Job, null);
                    // A wake with no Job happens when the Job was already taken after an earlier
                    // Set.
                    if (job == null) continue;
                    Done d;
                    try { d = bb.Read(job); }
                    catch (Exception ex) { d = new Done(job.Id, false, 0, ex.GetType().Name + ": " + ex.Message, 0); }
                    // A Done not yet collected is overwritten; only the latest one can match
                    // _wantId anyway.
                    Interlocked.Exchange(ref w.Done, d);
                }
            }
            catch (Exception ex) { try { Log.Error("Trace follow screen check: the worker thread stopped - the next ask starts another", ex); } catch { } }
            finally { bb.Free(); }
        }

        sealed class Strips
        {
            IntPtr _mem, _stock;
            Dib _a, _b;

            struct Dib
            {
                internal IntPtr Bmp;
                internal IntPtr Bits;
                internal int W;
                internal int H;
            }

            internal Done Read(Job job)
            {
                var t0 = Stopwatch.GetTimestamp();
                Done Eco(string call)
                {
                    // The last Win32 error is read right after the failing call, since the calls
                    // marked SetLastError are the only source.
                    return new Done(job.Id, false, 0, $"{call} failed (win32 {Marshal.GetLastWin32Error()})", Ecn(t0));
                }
                // The screen DC is taken per read and always released in the finally, including on
                // every early failure return.
                IntPtr screen = GetDC(IntPtr.Zero);
                if (screen == IntPtr.Zero) return Eco("GetDC of the screen");
                try
                {
                    // The memory DC is made once, on the worker, and reused for every read until
                    // Free.
                    if (_mem == IntPtr.Zero) { _mem = CreateCompatibleDC(screen); if (_mem == IntPtr.Zero) return Eco("CreateCompatibleDC"); }
                    if (!Ensure(screen, ref _a, job.A.W, job.A.H) || !Ensure(screen, ref _b, job.B.W, job.B.H)) return Eco("CreateDIBSection");
                    if (!Blit(screen, in _a, in job.A)) return Eco("BitBlt from the screen");
                    // The second strip's hash starts from the first's, so the answer depends on
                    // both strips and on their order: A, then B.
                    long sa = Hash(Seed, _a.Bits, job.A.W * job.A.H * 4, out bool offA);
                    if (!Blit(screen, in _b, in job.B)) return Eco("BitBlt from the screen");
                    long sig = Hash(sa, _b.Bits, job.B.W * job.B.H * 4, out bool offB);
                    // Only both strips blank counts as no signal; one blank strip still yields a
                    // usable signature.
                    if (offA && offB)
                    {
                        return new Done(job.Id, false, 0, "the strips gave no signal", Ecn(t0)) { NoSignal = true };
                    }
                    return new Done(job.Id, true, sig, "", Ecn(t0));
                }
                finally { ReleaseDC(IntPtr.Zero, screen); }
            }

            bool Blit(IntPtr screen, in Dib d, in WitnessRect r)
            {
                IntPtr prev = SelectObject(_mem, d.Bmp);
                // The first SelectObject returns the DC's own stock bitmap; it is kept so a DIB
                // can be deselected before it is deleted.
                if (_stock == IntPtr.Zero) _stock = prev;
                bool ok = BitBlt(_mem, 0, 0, r.W, r.H, screen, r.X, r.Y, SRCCOPY);
                // The DIB bits are read straight from memory next, so pending GDI work is flushed
                // first.
                GdiFlush();
                return ok;
            }

            bool Ensure(IntPtr screen, ref Dib d, int w, int h)
            {
                // A strip of the same size reuses its bitmap; only a size change frees and remakes
                // it.
                if (d.Bmp != IntPtr.Zero && d.W == w && d.H == h) return true;
                if (d.Bmp != IntPtr.Zero)
                {
                    if (_stock != IntPtr.Zero) SelectObject(_mem, _stock); // off it before it is freed, or the DC names a deleted object
                    DeleteObject(d.Bmp);
                }
                // Height negative makes the DIB top-down; 32 bits per pixel gives W*H*4 bytes, as
                // the hash lengths assume.
                var bi = new BitmapInfoHeader { Size = 40, Width = w, Height = -h, Planes = 1, BitCount = 32 };
                d.Bmp = CreateDIBSection(screen, ref bi, 0, out d.Bits, IntPtr.Zero, 0);
                // W and H are stored even when the create fails, but Bmp is zero so the next read
                // tries again.
                d.W = w; d.H = h;
                return d.Bmp != IntPtr.Zero;
            }

            /// The DC and the bitmaps go - once, on the worker; nothing here is read after.
            internal void Free()
            {
                try
                {
                    // The stock bitmap goes back into the DC before the DIBs are deleted.
                    if (_mem != IntPtr.Zero && _stock != IntPtr.Zero) SelectObject(_mem, _stock);
                    if (_a.Bmp != IntPtr.Zero) DeleteObject(_a.Bmp);
                    if (_b.Bmp != IntPtr.Zero) DeleteObject(_b.Bmp);
                    if (_mem != IntPtr.Zero) DeleteDC(_mem);
                }
                catch (Exception ex) { try { Log.Error("Trace follow screen check: freeing the worker's handles failed", ex); } catch { } }
                // Fields are zeroed after freeing so a second Free finds nothing to delete.
                _a = _b = default;
                _mem = _stock = IntPtr.Zero;
            }
        }

        static double Ecn(long t0) { return (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency; }

        /// <summary>
        /// XOR then multiply by the 64-bit FNV prime, wrapping on overflow.
        /// </summary>
        internal static long Mix(long h, long v) { return (h ^ v) * 1099511628211; }

        /// FNV-style hash over the DIB section's bytes, a long at a time, read straight from the section's
        /// memory.
        internal static long Hash(long h, IntPtr bits, int bytes, out bool blank)
        {
            long first = bytes >= 8 ? Marshal.ReadInt64(bits, 0) : 0;
            // A strip of one color throughout is blank.
            bool blanky = !((first & 0xFFFFFFFFL) == (first >> 32 & 0xFFFFFFFFL));
            for (int i = 0; i + 8 <= bytes; i += 8)
            {
                long v = Marshal.ReadInt64(bits, i);
                if (v != first) blanky = true;
                h = Mix(h, v);
            }
            // Blank is only the flag for this strip; the hash still runs over every byte, and a
            // tail under 8 bytes is not hashed.
            blank = !blanky;
            return h;
        }

        const int SRCCOPY = 0x00CC0020;

        [StructLayout(LayoutKind.Sequential)]
        internal struct BitmapInfoHeader
        {
            public int Size, Width, Height;
            public short Planes, BitCount;
            public int Compression, SizeImage, XPels, YPels, ClrUsed, ClrImportant;
        }
        [DllImport("user32.dll", SetLastError = true)] static extern IntPtr GetDC(IntPtr h);
        [DllImport("user32.dll")] static extern int ReleaseDC(IntPtr h, IntPtr dc);
        // Per-monitor DPI awareness for the calling thread (Windows 10 1703+); -4 is the value, not a handle.
        // Zero is a refusal; EntryPointNotFoundException means a Windows without the call.
        [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr context);
        [DllImport("gdi32.dll", SetLastError = true)] static extern IntPtr CreateCompatibleDC(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)]
        static extern IntPtr CreateDIBSection(IntPtr dc, ref BitmapInfoHeader bi, uint usage, out IntPtr bits, IntPtr section, uint offset);
        [DllImport("gdi32.dll")] static extern IntPtr SelectObject(IntPtr dc, IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteObject(IntPtr obj);
        [DllImport("gdi32.dll")] static extern bool DeleteDC(IntPtr dc);
        [DllImport("gdi32.dll", SetLastError = true)]
        static extern bool BitBlt(IntPtr dst, int x, int y, int w, int h, IntPtr src, int sx, int sy, int rop);
        [DllImport("gdi32.dll")] static extern bool GdiFlush();
    }
}
