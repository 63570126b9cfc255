using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Globalization;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using Microsoft.Win32;

/*
  cymelor setup - the engine behind the desktop installer.
  ----------------------------------------------------------------------------
  cymelor.xll runs inside Excel's own process. While Excel is open it has
  that file loaded, and Windows will not replace a file a process has loaded.
  So this program checks for EXCEL before it touches anything.

  Everything lives under HKCU: no administrator rights.

  Excel loads an add-in listed as an OPEN value under
  HKCU\Software\Microsoft\Office\<n>.0\Excel\Options. Excel rewrites its add-in
  list when it quits, so there is no safe moment to edit it while Excel is
  open - hence the Excel check. Add-in Manager entries that an earlier version
  may have left behind are tidied away as well.
*/
namespace Cymelor.Setup
{
    /// <summary>
    /// Does the install, update and uninstall work under HKCU. Each public operation refuses to
    /// start while Excel runs, unless the options say it is sandboxed.
    /// </summary>
    sealed class SetupEngine
    {
        public const string XllName = "cymelor.xll";
        private const string TrustedName = "Lanvino";
        private static readonly string[] LegacyXllNames = { "Lanvino.xll" };
        /// <summary>
        /// Both the current and the legacy file names. Install and uninstall clear OPEN entries for
        /// either, so an upgrade never leaves two registrations.
        /// </summary>
        private static readonly string[] AllNames = { "cymelor.xll", "Lanvino.xll" };

        private readonly SetupOptions _o;
        public readonly List<string> Log = new List<string>();

        public SetupEngine(SetupOptions o) { _o = o; }

        /// <summary>The informational version without any build metadata after '+'.</summary>
        public static string ProductVersion
        {
            get
            {
                // An assembly without the attribute yields an empty string. The result is compared
                // with the DisplayVersion this program writes.
                var v = Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion ?? "";
                int i = v.IndexOf('+');
                // For example, "1.2.3+abc" becomes "1.2.3", so build metadata never reaches Apps &
                // features.
                return i < 0 ? v : v.Substring(0, i);
            }
        }

        // ---------- state ----------

        public static bool ExcelRunning() { return Process.GetProcessesByName("EXCEL").Length > 0; }

        // Excel must be closed, unless running sandboxed.
        public bool NeedsExcelClosed { get { return !_o.Sandboxed && ExcelRunning(); } }

        public bool IsInstalled
        {
            // This checks the file only, not the registry, so a half-removed install with the file
            // still present counts as installed.
            get { return File.Exists(Path.Combine(_o.InstallDir, XllName)); }
        }

        public string InstalledVersion
        {
            get
            {
                // This is null when there is no uninstall entry, or when DisplayVersion is missing
                // or is not a string.
                using (RegistryKey k = Registry.CurrentUser.OpenSubKey(_o.ArpKey))
                    return k == null ? null : k.GetValue("DisplayVersion") as string;
            }
        }

        public bool RunningFromSetupCopy
        {
            get
            {
                // Both paths are made full and compared without regard to case, so differing case
                // or relative forms still match. This needs a non-null SetupCopyPath.
                return string.Equals(Path.GetFullPath(SelfPath),
                    Path.GetFullPath(_o.SetupCopyPath), StringComparison.OrdinalIgnoreCase);
            }
        }

        private static string SelfPath { get { return Assembly.GetExecutingAssembly().Location; } }

        // ---------- the Excel root we register under ----------

        private string ResolveExcelKey()
        {
            // An explicit key from the options wins over any detection.
            if (_o.ExcelKey != null) return _o.ExcelKey;

            using (RegistryKey k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\Excel.Application\CurVer"))
            {
                // CurVer reads like "Excel.Application.16" and gives the key Office\16.0\Excel.
                // The key is only used if this user already has that key.
                Match m = Regex.Match(k?.GetValue(null) as string ?? "", @"Excel\.Application\.(\d+)");
                if (m.Success)
                {
                    string key = @"Software\Microsoft\Office\" + m.Groups[1].Value + @".0\Excel";
                    using (RegistryKey f = Registry.CurrentUser.OpenSubKey(key)) { if (f != null) return key; }
                }
            }
            using (RegistryKey office = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Office"))
            {
                // As a fallback, take the highest numbered "n.0" Office key that has an Excel
                // subkey. The invariant culture keeps "16.0" parsing as sixteen under any locale.
                string best = (office?.GetSubKeyNames() ?? new string[0])
                    .Where(n => Regex.IsMatch(n, @"^\d+\.0$"))
                    .OrderByDescending(n => double.Parse(n, CultureInfo.InvariantCulture))
                    .FirstOrDefault(n => { using (RegistryKey e = office.OpenSubKey(n + @"\Excel")) return e != null; });
                if (best != null) return @"Software\Microsoft\Office\" + best + @"\Excel";
            }
            // The Excel key for a version only appears after Excel has run once for this user,
            // which is why the message asks the user to open Excel.
            throw new SetupException("Could not find desktop Excel for your Windows account. If Excel is installed, open it once, close it, and run this again.");
        }

        // ---------- install ----------

        public void Install()
        {
            // This is checked before any change. The flow checks too, but Install can be called
            // directly.
            if (NeedsExcelClosed) throw new ExcelRunningException();
            string excelKey = ResolveExcelKey();
            Note("Excel registry root: HKCU\\" + excelKey);

            Directory.CreateDirectory(_o.InstallDir);
            string xllPath = Path.Combine(_o.InstallDir, XllName);
            // The payload is written and verified before any registry entry points at it, so a
            // failed write leaves the old registration in place.
            WritePayload(xllPath);
            Note("Wrote " + xllPath);

            // Out with anything an older add-in or installer left in this folder.
            foreach (string stale in new[] { "lanvino_core.dll", "WebView2Loader.dll" }.Concat(LegacyXllNames))
            {
                string p = Path.Combine(_o.InstallDir, stale);
                if (File.Exists(p)) { File.Delete(p); Note("Removed old " + stale); }
            }
            string oldAssets = Path.Combine(_o.InstallDir, "assets");
            // This removes the whole folder recursively, including anything the user put there.
            if (Directory.Exists(oldAssets)) { Directory.Delete(oldAssets, true); Note("Removed old assets folder"); }

            // Trusted location first, so Excel trusts the add-in's folder.
            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(excelKey + @"\Security\Trusted Locations\" + TrustedName))
            {
                // The trailing backslash is added exactly once whatever InstallDir ends with, so
                // Excel matches the folder itself.
                k.SetValue("Path", _o.InstallDir.TrimEnd('\\') + @"\", RegistryValueKind.String);
                k.SetValue("Description", "cymelor add-in", RegistryValueKind.String);
                k.SetValue("AllowSubfolders", 1, RegistryValueKind.DWord);
            }
            Note("Trusted location registered");

            // The OPEN registration is what loads the add-in.
            string options = excelKey + @"\Options";
            // The key is created first so that RemoveOpenEntries, which only opens existing keys,
            // has something to work on.
            using (Registry.CurrentUser.CreateSubKey(options)) { }   // may not exist yet

            // All the old registrations are removed and the OPEN values renumbered before this one
            // is added. Adding first would have the renumbering shuffle the new value.
            var dropped = RemoveOpenEntries(options, AllNames).Concat(RemoveAddinManagerEntries(excelKey + @"\Add-in Manager", LegacyXllNames)).ToList();
            if (dropped.Count > 0) Note("Replaced earlier registration(s): " + string.Join(", ", dropped));

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(options))
            {
                // After compaction this is the first free slot. With OPEN and OPEN1 taken it gives
                // OPEN2.
                string mine = NextOpenName(k);
                // The path is quoted so spaces survive. /R opens the add-in read-only.
                k.SetValue(mine, "/R \"" + xllPath + "\"", RegistryValueKind.String);
                Note("Registered as " + mine + " -> " + xllPath);
            }
            RegisterUninstaller(xllPath);
        }

        /// <summary>
        /// Extract the add-in to a file and prove it is intact before anything is
        /// pointed at it. The SHA-256 of the bytes as they are written is compared
        /// with the SHA-256 of the file on disk, so a short or corrupt write is
        /// never installed.
        /// </summary>
        private void WritePayload(string target)
        {
            // Staging beside the target keeps the final File.Move on the same volume.
            string staging = target + ".new";
            byte[] expected;

            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(XllName))
            {
                if (s == null) throw new SetupException("This installer was built without the add-in inside it. Download it again.");
                using (SHA256 hash = SHA256.Create())
                using (FileStream to = new FileStream(staging, FileMode.Create, FileAccess.Write, FileShare.None))
                using (CryptoStream cs = new CryptoStream(to, hash, CryptoStreamMode.Write))
                {
                    s.CopyTo(cs);
                    // This flushes the final block so hash.Hash covers every byte. Reading it
                    // earlier would fail or be incomplete.
                    cs.FlushFinalBlock();
                    expected = hash.Hash;
                }
            }

            using (SHA256 verify = SHA256.Create())
            using (FileStream check = File.OpenRead(staging))
            {
                // The file is read back from disk and compared with the hash taken while writing.
                // Any mismatch deletes the staging file.
                if (!verify.ComputeHash(check).SequenceEqual(expected))
                {
                    File.Delete(staging);
                    throw new SetupException("The add-in did not write correctly to " + _o.InstallDir + ". Check the disk has space and try again.");
                }
            }

            try
            {
                // While Excel holds the old file loaded, this delete raises an IOException. The
                // staging file is removed so nothing stale is left behind.
                if (File.Exists(target)) File.Delete(target);
            }
            catch (IOException)
            {
                File.Delete(staging);
                throw new SetupException("cymelor.xll is in use. Close every Excel window " +
                    "(check Task Manager for a background Excel) and try again.");
            }
            File.Move(staging, target);
            // The result of DeleteFileW is ignored, so a missing Zone.Identifier stream is not an
            // error.
            DeleteFileW(target + ":Zone.Identifier");
        }

        // ---------- uninstall and Apps & features entry ----------

        /// <summary>
        /// Put a copy of this installer where it keeps working - the download folder or
        /// Downloads gets cleaned up - and point the Apps & features Uninstall button at
        /// it. HKCU, so no admin rights.
        /// </summary>
        private void RegisterUninstaller(string xllPath)
        {
            // With no copy path there is no uninstall entry at all, and InstalledVersion will read
            // null.
            if (_o.SetupCopyPath == null) return;

            if (!RunningFromSetupCopy)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_o.SetupCopyPath));
                // This copy is skipped when already running from the copy, because a file cannot
                // be copied over itself while running.
                File.Copy(SelfPath, _o.SetupCopyPath, true);
                // Clear the mark-of-the-web the copy carried over from the download.
                DeleteFileW(_o.SetupCopyPath + ":Zone.Identifier");
            }

            using (RegistryKey k = Registry.CurrentUser.CreateSubKey(_o.ArpKey))
            {
                string cmd = "\"" + _o.SetupCopyPath + "\"";
                k.SetValue("DisplayName", "cymelor");
                k.SetValue("DisplayVersion", ProductVersion);
                k.SetValue("Publisher", "cymelor");
                k.SetValue("DisplayIcon", _o.SetupCopyPath + ",0");
                k.SetValue("UninstallString", cmd + " /uninstall");
                k.SetValue("QuietUninstallString", cmd + " /uninstall /quiet");
                k.SetValue("InstallLocation", _o.InstallDir);
                k.SetValue("URLInfoAbout", "https://cymelor.example");
                k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
                k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // The size is in KB: the add-in plus the installer copy, rounded down. For
                // example, 3,000,000 + 1,200,000 bytes gives 4101.
                k.SetValue("EstimatedSize", (int)((new FileInfo(xllPath).Length + new FileInfo(_o.SetupCopyPath).Length) / 1024), RegistryValueKind.DWord);
            }
            Note("Added to Apps & features");
        }

        /// <summary>
        /// Set only by Uninstall. ScheduleSelfDelete reads it after the engine's work is done.
        /// </summary>
        public bool DeleteSelfOnExit { get; private set; }

        public void Uninstall()
        {
            if (NeedsExcelClosed) throw new ExcelRunningException();

            string excelKey = null;
            // A missing Excel key does not stop the uninstall. The Excel steps are skipped and the
            // files and uninstall entry are still removed.
            try { excelKey = ResolveExcelKey(); Note("Excel registry root: HKCU\\" + excelKey); }
            catch (SetupException) { Note("No Excel registry root found - skipping Excel's add-in list"); }

            if (excelKey != null)
            {
                var removed = RemoveOpenEntries(excelKey + @"\Options", AllNames);
                Note(removed.Count > 0 ? "Removed OPEN entry: " + string.Join(", ", removed) : "No OPEN entry loaded cymelor");

                // Legacy COM mechanism; nothing in cymelor writes here any more, but an
                // earlier version or a manual workaround could have left an entry behind.
                var leftover = RemoveAddinManagerEntries(excelKey + @"\Add-in Manager", AllNames);
                if (leftover.Count > 0) Note("Removed Add-in Manager entry: " + string.Join(", ", leftover));

                // With false, a missing key is not an error, so a repeat uninstall succeeds.
                Registry.CurrentUser.DeleteSubKeyTree(excelKey + @"\Security\Trusted Locations\" + TrustedName, false);
                Note("Removed trusted location");
            }

            // Settings and the stored passcode are kept, so a reinstall picks up
            // where the user left off. Delete %APPDATA%\Lanvino to clear them.
            if (Directory.Exists(_o.InstallDir))
            {
                // The deletion is recursive. Settings live elsewhere, so they survive.
                Directory.Delete(_o.InstallDir, true);
                Note("Removed " + _o.InstallDir);
            }

            // This runs before the self-delete, so the Apps & features entry disappears even if
            // that deletion never happens.
            Registry.CurrentUser.DeleteSubKeyTree(_o.ArpKey, false);

            if (_o.SetupCopyPath != null && File.Exists(_o.SetupCopyPath))
            {
                if (RunningFromSetupCopy)
                    DeleteSelfOnExit = true;   // cannot delete a running program; ScheduleSelfDelete's job
                else
                    File.Delete(_o.SetupCopyPath);
            }

            Note("Removed from Apps & features");
        }

        /// <summary>Deletes a file or stream, here the Zone.Identifier mark-of-the-web.</summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool DeleteFileW(string path);

        /// <summary>
        /// Delete the installer copy once this process has gone, via a hidden cmd
        /// that waits a few seconds first. Used only by the uninstall path, which runs
        /// from the installer's own file.
        /// </summary>
        public void ScheduleSelfDelete()
        {
            if (!DeleteSelfOnExit) return;
            // ping -n 4 waits about three seconds so this process can exit before del runs. /d
            // skips cmd AutoRun commands.
            Process.Start(new ProcessStartInfo("cmd.exe",
                "/d /c ping -n 4 127.0.0.1 >nul & del /f /q \"" + _o.SetupCopyPath + "\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }

        // ---------- registry helpers ----------

        private static bool LoadsXll(string value, IEnumerable<string> names)
        {
            // This matches only when the file name ends the value and follows a start, slash,
            // quote or space. "/R "C:\x\cymelor.xll"" matches; "mycymelor.xll" does not.
            return value != null && names.Any(n =>
                Regex.IsMatch(value, @"(^|[\\/""\s])" + Regex.Escape(n) + @"""?\s*$", RegexOptions.IgnoreCase));
        }

        // OPEN counts as 0, OPENn as n.
        private static int OpenIndex(string name) { return name.Equals("OPEN", StringComparison.OrdinalIgnoreCase) ? 0 : int.Parse(name.Substring(4), System.Globalization.CultureInfo.InvariantCulture); }
        private static bool IsOpenName(string name) { return Regex.IsMatch(name, @"^OPEN\d*$", RegexOptions.IgnoreCase); }

        /// <summary>
        /// Remove every OPEN value that loads one of the given files and close the
        /// gap, so OPEN, OPEN1, OPEN2... has no missing number. Excel stops reading
        /// OPENn at the first missing one, so a gap would leave later add-ins unloaded.
        /// Returns what it removed.
        /// </summary>
        private static List<string> RemoveOpenEntries(string optionsKey, string[] names)
        {
            var removed = new List<string>();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(optionsKey, true))
            {
                if (k == null) return removed;

                foreach (string n in k.GetValueNames().Where(IsOpenName))
                    if (LoadsXll(k.GetValue(n) as string, names)) { k.DeleteValue(n); removed.Add(n); }

                // The kind and the unexpanded value are kept, so REG_EXPAND_SZ entries are
                // rewritten unchanged. For example, OPEN and OPEN2 left behind become OPEN and
                // OPEN1.
                var survivors = k.GetValueNames().Where(IsOpenName).OrderBy(OpenIndex)
                    .Select(n => new { n, v = k.GetValue(n, null, RegistryValueOptions.DoNotExpandEnvironmentNames), kind = k.GetValueKind(n) })
                    .ToList();
                // Every survivor is deleted before any is rewritten, so renaming never overwrites
                // a value that is still waiting to move.
                foreach (var s in survivors) k.DeleteValue(s.n);
                for (int i = 0; i < survivors.Count; i++)
                    k.SetValue(i == 0 ? "OPEN" : "OPEN" + i.ToString(System.Globalization.CultureInfo.InvariantCulture), survivors[i].v, survivors[i].kind);
            }
            return removed;
        }

        /// <summary>
        /// Remove any entry in Add-in Manager (Excel's legacy COM add-in list) that
        /// loads one of the given files. Current versions leave this key empty, but
        /// an earlier version or a manual workaround could have left entries there.
        /// Returns the value names it removed.
        /// </summary>
        private static List<string> RemoveAddinManagerEntries(string managerKey, string[] names)
        {
            var removed = new List<string>();
            using (RegistryKey k = Registry.CurrentUser.OpenSubKey(managerKey, true))
            {
                if (k == null) return removed;
                foreach (string n in k.GetValueNames())
                    if (n.Length > 0 && LoadsXll(n, names))
                    {
                        k.DeleteValue(n);
                        removed.Add(n);
                    }
            }
            return removed;
        }

        /// <summary>OPEN, or else the first OPENn that is free.</summary>
        private static string NextOpenName(RegistryKey k)
        {
            var taken = new HashSet<string>(k.GetValueNames().Where(IsOpenName), StringComparer.OrdinalIgnoreCase);
            if (!taken.Contains("OPEN")) return "OPEN";
            // Values are compared without regard to case, matching the registry, so "open1" counts
            // as taken.
            int i = 1; while (taken.Contains("OPEN" + i)) i++;
            return "OPEN" + i;
        }

        private void Note(string s) { Log.Add(s); }
    }

    class SetupException : Exception
    {
        public SetupException(string m) : base(m) { }
    }

    /// <summary>Excel was open when the install or uninstall was attempted.</summary>
    sealed class ExcelRunningException : SetupException
    {
        public ExcelRunningException() : base("Excel is open. Save your work and close Excel, then try again.") { }
    }
}
