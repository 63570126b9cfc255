using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

namespace Lanvino
{
    /// <summary>
    /// Copying puts its answer on the Windows clipboard. So the clipboard is read
    /// before the step runs and put back afterwards: what someone had copied before
    /// is not lost.
    ///
    /// Not every format can be put back. Those that cannot are named, which is
    /// better than putting nothing back.
    ///
    /// If another program copies while the step runs, its copy is left on the
    /// clipboard rather than replaced.
    ///
    /// Putting it back needs a window of the program's own to own the clipboard.
    /// </summary>
    internal sealed class ClipboardKeep
    {
        private readonly string _why;
        private bool _restored;

        internal const string ExcelCopyEnded =
            "the cells you had copied in Excel are no longer copied - copy them again";

        internal bool ExcelCopy { get; private set; }

        /// <summary>
        /// True while Excel has cells copied or cut.
        /// </summary>
        internal static bool ExcelCopyLive(Microsoft.Office.Interop.Excel.Application app)
        {
            try
            {
                int m = (int)app.CutCopyMode;
                return m == (int)Microsoft.Office.Interop.Excel.XlCutCopyMode.xlCopy
                    || m == (int)Microsoft.Office.Interop.Excel.XlCutCopyMode.xlCut;
            }
            catch
            {
                return false;
            }
        }

        private const uint CF_BITMAP = 2, CF_METAFILEPICT = 3, CF_DIB = 8,
            CF_PALETTE = 9, CF_ENHMETAFILE = 14, CF_DIBV5 = 17,
            CF_OWNERDISPLAY = 128, CF_DSPBITMAP = 130,
            CF_DSPMETAFILEPICT = 131, CF_DSPENHMETAFILE = 142,
            CF_GDIOBJFIRST = 768, CF_GDIOBJLAST = 1023;
        /// <summary>
        /// Caps the total bytes kept across all formats and each single format, so 512 MB at most
        /// is held in memory between Take and Restore.
        /// </summary>
        private const long MaxBytes = 512L * 1024 * 1024;

        private readonly List<(uint F, byte[] D)> _kept =
            new List<(uint, byte[])>();
        private readonly List<string> _lost = new List<string>();

        /// <summary>Take the clipboard, and everything on it that can be copied back.</summary>
        internal static ClipboardKeep Take(Microsoft.Office.Interop.Excel.Application app)
        {
            try
            {
                // A copy Excel holds itself cannot be kept and put back as it
                // was, so it is not read; the caller is told it has ended.
                if (ExcelCopyLive(app))
                {
                    // The flag tells the caller the loss came from Excel's own copy, not from the
                    // clipboard being busy.
                    return new ClipboardKeep(ExcelCopyEnded) { ExcelCopy = true };
                }
                // Opened with no owner window, since reading needs none; only putting back needs
                // one.
                if (!Open(IntPtr.Zero))
                {
                    return new ClipboardKeep("another program was using the clipboard, " +
                        "so what you had copied could not be kept");
                }
                var k = new ClipboardKeep("");
                // The clipboard is closed even if reading throws, or no other program could open
                // it.
                try { k.Read(); }
                finally { CloseClipboard(); }
                return k;
            }
            catch (Exception ex)
            {
                Log.Error("ClipboardKeep: the clipboard could not be read", ex);
                return new ClipboardKeep("the clipboard could not be read, " +
                    "so what you had copied could not be kept");
            }
        }

        private ClipboardKeep(string why) { _why = why; }

        private void Read()
        {
            var formats = new List<uint>();
            for (uint f = EnumClipboardFormats(0); f != 0; f = EnumClipboardFormats(f))
                formats.Add(f);

            bool bitmap = formats.Contains(CF_DIB) || formats.Contains(CF_DIBV5);
            bool picture = formats.Contains(CF_ENHMETAFILE);

            long size = 0;
            foreach (var f in formats)
            {
                string name = NameOf(f);
                if (f == CF_BITMAP || f == CF_PALETTE)
                {
                    // Windows makes bitmap and palette from a DIB when asked, so they are only
                    // reported lost when no DIB or DIBv5 is there to rebuild them.
                    if (!bitmap) _lost.Add(name);          // with DIB
                    continue;
                }
                if (f == CF_METAFILEPICT)
                {
                    // The old metafile picture is likewise made from the enhanced metafile, so it
                    // is only lost when that is absent.
                    if (!picture) _lost.Add(name);         // with ENHMF
                    continue;
                }
                if (name == "DataObject" || name == "Ole Private Data")
                    continue;                              // wrappers
                // Owner-display and GDI-object formats hold handles that cannot
                // be copied back, so they are not kept.
                if (f == CF_OWNERDISPLAY || f == CF_DSPBITMAP
                 || f == CF_DSPMETAFILEPICT || f == CF_DSPENHMETAFILE
                 || (f >= CF_GDIOBJFIRST && f <= CF_GDIOBJLAST))
                {
                    _lost.Add(name);
                    continue;
                }
                IntPtr h = GetClipboardData(f);
                if (h == IntPtr.Zero) { _lost.Add(name); continue; }

                // An enhanced metafile is a GDI handle, not a global memory block, so its bytes
                // are read through GDI; every other kept format is read as a global block.
                byte[] bytes = f == CF_ENHMETAFILE ? EmfBits(h) : GlobalBytes(h);
                // The running total is checked before adding, so a format that would push the sum
                // past MaxBytes is named as lost while smaller formats after it can still be kept.
                if (bytes == null || size + bytes.Length > MaxBytes)
                {
                    _lost.Add(name);                       // not a global block, or too big
                    continue;
                }
                size += bytes.Length;
                _kept.Add((f, bytes));
            }
        }

        /// <summary>Put it back, and say what could not be. "" if all of it.</summary>
        internal string Restore()
        {
            // Restore acts once; a second call returns "" and touches nothing.
            if (_restored) return "";
            _restored = true;
            // A ClipboardKeep made for a reason (Excel copy, busy or unreadable clipboard) holds
            // nothing, so that reason is the whole answer.
            if (_why.Length > 0) return _why;

            // Starts from the formats already lost at Take, so the answer names both those and any
            // that Windows refuses now.
            var couldNot = new List<string>(_lost);
            try
            {
                IntPtr owner = Owner();
                if (owner == IntPtr.Zero || !Open(owner))
                    return "what you had copied could not be put back on the " +
                        "clipboard - another program was using it";
                try
                {
                    // What another program left on the clipboard is the newer
                    // thing - a copy made while the step ran - and is kept
                    // rather than replaced.
                    if (AnotherProgramCopied())
                    {
                        Log.Info("ClipboardKeep: another program copied while the " +
                            "step ran, so its copy stays");
                        return "";
                    }
                    if (!EmptyClipboard())
                        return "what you had copied could not be put back on the clipboard";
                    foreach (var (f, data) in _kept)
                        if (!Put(f, data)) couldNot.Add(NameOf(f));
                }
                finally { CloseClipboard(); }
            }
            catch (Exception ex)
            {
                Log.Error("ClipboardKeep: the clipboard could not be put back", ex);
                return "what you had copied could not be put back on the clipboard";
            }

            if (couldNot.Count == 0) return "";

            Log.Info("ClipboardKeep: not put back - " + string.Join(", ", couldNot));
            // Names at most three formats; five lost gives "5 clipboard format(s) could not be put
            // back (a, b, c, ...)".
            return string.Format("{0} clipboard format(s) could not be put back ({1}{2})",
                couldNot.Count, string.Join(", ", couldNot.Take(3)),
                couldNot.Count > 3 ? ", ..." : "");
        }

        /// <summary>
        /// True if what is on the clipboard now was put there by another
        /// process. Windows says who put it there directly.
        /// </summary>
        private static bool AnotherProgramCopied()
        {
            // An empty clipboard has nothing worth keeping, so the saved copy is put back.
            if (CountClipboardFormats() == 0) return false;
            IntPtr who = GetClipboardOwner();
            if (who == IntPtr.Zero) return false;
            GetWindowThreadProcessId(who, out uint pid);
            // A process id of 0 means the owner window is gone; that is not treated as another
            // program's copy.
            return pid != 0 && pid != GetCurrentProcessId();
        }

        private static bool Put(uint f, byte[] data)
        {
            if (f == CF_ENHMETAFILE)
            {
                // Once set, the handle belongs to the clipboard and is not deleted.
                IntPtr emf = SetEnhMetaFileBits((uint)data.Length, data);
                if (emf == IntPtr.Zero) return false;
                // After SetClipboardData succeeds the clipboard owns the handle; it is deleted
                // here only when the set fails.
                if (SetClipboardData(f, emf) != IntPtr.Zero) return true;
                DeleteEnhMetaFile(emf);
                return false;
            }
            IntPtr h = GlobalAlloc(GMEM_MOVEABLE,
                (UIntPtr)(ulong)Math.Max(1, data.Length));
            if (h == IntPtr.Zero) return false;
            IntPtr p = GlobalLock(h);
            if (p == IntPtr.Zero) { GlobalFree(h); return false; }
            try { Marshal.Copy(data, 0, p, data.Length); }
            finally { GlobalUnlock(h); }
            // As with the metafile, a block handed to the clipboard must not be freed; it is freed
            // only on failure.
            if (SetClipboardData(f, h) != IntPtr.Zero) return true;
            GlobalFree(h);
            return false;
        }

        private static byte[] GlobalBytes(IntPtr h)
        {
            // GlobalSize can round up, so the copy may carry trailing bytes beyond the data first
            // set.
            long n = (long)(ulong)GlobalSize(h);
            if (n <= 0 || n > MaxBytes) return null;
            IntPtr p = GlobalLock(h);
            if (p == IntPtr.Zero) return null;
            try
            {
                var b = new byte[n];
                // The cast is safe because n is at most MaxBytes, well within int.
                Marshal.Copy(p, b, 0, (int)n);
                return b;
            }
            finally { GlobalUnlock(h); }
        }

        private static byte[] EmfBits(IntPtr h)
        {
            // The first call with no buffer returns the size needed; the second must return the
            // same size or the bytes are not used.
            uint n = GetEnhMetaFileBits(h, 0, null);
            if (n == 0 || n > MaxBytes) return null;
            var b = new byte[n];
            return GetEnhMetaFileBits(h, n, b) == n ? b : null;
        }

        /// <summary>
        /// Put text on the clipboard. Returns what is wrong, or null.
        /// </summary>
        internal static string SetText(string text)
        {
            IntPtr owner = Owner();
            if (owner == IntPtr.Zero) return "cymelor could not create its clipboard window";
            if (!Open(owner)) return "another program is holding the clipboard";
            try
            {
                EmptyClipboard();
                // The text is ended with a null character, which Unicode text on the clipboard
                // must carry.
                return Put(13 /* CF_UNICODETEXT */,
                    Encoding.Unicode.GetBytes(text + "\0")) ? null : "Windows refused the text";
            }
            finally { CloseClipboard(); }
        }

        /// <summary>
        /// Up to 25 tries 20 ms apart: about half a second before the clipboard counts as held by
        /// another program.
        /// </summary>
        private static bool Open(IntPtr owner)
        {
            // Another program has hold of the clipboard for a moment, quite often.
            for (int i = 0; i < 25; i++)
            {
                if (OpenClipboard(owner)) return true;
                Thread.Sleep(20);
            }
            return false;
        }

        private static string NameOf(uint f)
        {
            var sb = new StringBuilder(256);
            // Registered formats return their own name; the standard numbered formats have none
            // and fall to the list below.
            if (GetClipboardFormatName(f, sb, sb.Capacity) > 0) return sb.ToString();
            switch (f)
            {
                case 1: return "text";
                case 2: return "bitmap";
                case 3: return "metafile";
                case 7: return "OEM text";
                case 8: return "DIB";
                case 9: return "palette";
                case 13: return "Unicode text";
                case 14: return "enhanced metafile";
                case 15: return "file list";
                case 16: return "locale";
                case 17: return "DIBv5";
                default: return "format " + f;
            }
        }

        // The clipboard belongs to a message-only window of our own, created once.
        private static IntPtr _owner = IntPtr.Zero;
        private static IntPtr Owner()
        {
            if (_owner == IntPtr.Zero)
                _owner = CreateWindowEx(0, "STATIC", "Lanvino clipboard", 0,
                    0, 0, 0, 0, new IntPtr(-3 /* HWND_MESSAGE */),
                    IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
            return _owner;
        }

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr hWndNewOwner);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool EmptyClipboard();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern uint EnumClipboardFormats(uint format);
        [DllImport("user32.dll")]
        private static extern int CountClipboardFormats();
        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr window, out uint processId);
        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentProcessId();
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint format);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr SetClipboardData(uint format, IntPtr hMem);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetClipboardFormatName(uint format, StringBuilder name, int max);
        [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr CreateWindowEx(uint exStyle, string cls, string name,
            uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu,
            IntPtr instance, IntPtr param);

        private const uint GMEM_MOVEABLE = 0x0002;
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalAlloc(uint flags, UIntPtr bytes);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern UIntPtr GlobalSize(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalFree(IntPtr h);

        [DllImport("gdi32.dll")]
        private static extern uint GetEnhMetaFileBits(IntPtr h, uint size, byte[] bits);
        [DllImport("gdi32.dll")]
        private static extern IntPtr SetEnhMetaFileBits(uint size, byte[] bits);
        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr h);
    }
}
