using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Office.Interop.Excel;

#nullable enable

namespace Lanvino
{
    /// <summary>
    /// The .xll's payload materialiser, run before anything that needs the Rust engine.
    ///
    /// The payload is EMBEDDED RESOURCES in the single cymelor.xll file: the native engine
    /// (lanvino_core.dll), the WebView2 loader, and the explorer's static assets. Native
    /// dlls are loaded from a path, so on load they are written to a per-user,
    /// content-versioned cache and loaded from there.
    ///
    /// Version-safe & race-safe: the cache directory name is a hash of the payload's actual
    /// contents, so every add-in version materialises in its own directory. Files inside are
    /// written via a temp file in the same directory + a rename, and verified by SHA-256, so
    /// a concurrent load never sees a partial file. A cache that cannot be written or
    /// verified is refused, and the add-in stays loaded but inert.
    /// </summary>
    internal static class NativeMaterialise
    {
        /// <summary>Prefix of the embedded payload resource names.</summary>
        private const string Prefix = "Lanvino.Payload.";
        private const string EngineDll = "lanvino_core.dll";
        private const string LoaderDll = "WebView2Loader.dll";

        // Failure state machine (the retry logic): a failure that left no engine loaded can be
        // retried by the next command. A payload missing from the FILE, or repeated refusals
        // of the engine load, are terminal: the add-in stays registered but inert.
        private static bool _engineLoaded;          // engine core loaded OK
        private static bool _buildFault;            // missing payload — terminal
        private static bool _retrying;
        private static int _loadRefusals;           // real engine-load refusals — after repeated refusals the verdict is terminal
        private static DateTime _lastRetryUtc = DateTime.MinValue;
        internal static readonly TimeSpan RetryGap = TimeSpan.FromSeconds(30);

        /// <summary>
        /// The payload manifest baked by the build: one <c>name|sha256</c> line per embedded
        /// resource, split at the last '|'.
        /// </summary>
        private const string ManifestResource = "Lanvino.PayloadManifest.txt";
        private static bool _manifestUsed;

        private sealed class Item { internal string Relative = ""; internal byte[] Bytes = Array.Empty<byte>(); internal string Sha = ""; }

        private sealed class PayloadException : Exception
        {
            internal PayloadException(string userMessage, string detail) : base(detail) => UserMessage = userMessage;
            internal string UserMessage { get; }
        }

        private const string OwnerFile = ".lanvino-payload-v1";

        /// <summary>The materialised cache directory, once the payload is loaded.</summary>
        internal static string? CacheDir { get; private set; }

        internal static string? AssetsDir => CacheDir != null ? Path.Combine(CacheDir, "assets") : null;

        /// <summary>Why the payload is not usable, or null when it is.</summary>
        internal static string? FailureReason { get; private set; }

        /// <summary>
        /// Retries a failed install once per <see cref="RetryGap"/>, unless the engine is already
        /// loaded or the failure is terminal. Returns true when the retry succeeded.
        /// </summary>
        internal static bool RetryIfUnstarted(Application? app)
        {
            if (FailureReason == null) return false;
            // A second load refusal (_loadRefusals of 2) is final. _retrying blocks re-entry while
            // a retry is already running.
            if (_engineLoaded || _buildFault || _loadRefusals > 1 || _retrying) return false;
            var now = DateTime.UtcNow;
            if (now - _lastRetryUtc < RetryGap) return false;
            _lastRetryUtc = now;
            _retrying = true;
            try
            {
                Log.Info($"Payload retry: AutoOpen's install failed and nothing is loaded ({FailureReason}) - trying once more");
                Install(app);
                return FailureReason == null;
            }
            catch { return false; }
            finally { _retrying = false; }
        }

        /// <summary>Materialises the payload, loads the native engine from it and sweeps stale caches.</summary>
        internal static string Install(Application? app)
        {
            string? dir = null;
            try
            {
                var started = DateTime.UtcNow;
                var payload = Read();
                using (LockRoot())
                {
                    dir = Materialise(payload, out int cold, out int warm);
                    // The loader is preloaded from the cache before the engine, so the engine does
                    // not resolve it from elsewhere.
                    NativeCore.Preload(Path.Combine(dir, LoaderDll));
                    NativeCore.Install(dir);
                    _engineLoaded = true;
                    CacheDir = dir;
                    FailureReason = null;
                    Log.Info($"Payload ready in {dir} — {cold} extracted, {warm} already present, {(DateTime.UtcNow - started).TotalMilliseconds:F1} ms"
                        + (_manifestUsed ? " (hashes from the build manifest)" : " (hashes computed)"));
                }
                // The sweep runs after the lock is released and takes its own non-blocking lock.
                SweepStale(dir);
                return dir;
            }
            catch (Exception ex) when (_engineLoaded && CacheDir != null)
            {
                Log.Error("Payload loaded from " + CacheDir + ", but a step after the load failed (housekeeping only - the add-in runs normally)", ex);
                return CacheDir;
            }
            catch (Exception ex)
            {
                FailureReason = ReasonFor(ex, dir);
                // A missing payload in the file can never succeed on retry. A failure with dir set
                // happened after materialisation, at the engine load.
                if (ex is PayloadException) _buildFault = true;
                else if (dir != null && !_engineLoaded) _loadRefusals++;
                if (app != null) StatusBarSafe.Set(app, FailureReason);
                Log.Error("PAYLOAD MATERIALISATION FAILED — " + FailureReason + " (cache root " + RootHint() + "); the add-in is loaded but INERT: every command, from the ribbon AND from a keyboard chord, is refused at the point of use with this same reason (the next command retries the install first, if nothing loaded - RetryIfUnstarted).", ex);
                throw;
            }
        }

        private static string ReasonFor(Exception ex, string? dir)
        {
            if (ex is PayloadException payload) return payload.UserMessage;
            if (dir != null)
                return "cymelor unpacked its files but Windows refused to load the engine — no command can run. This machine's policy may be blocking it. Full error: " + Log.LogPath;
            return "cymelor could not verify or update its payload cache — no command can run. The log names the blocked path and cause: " + Log.LogPath;
        }

        private static List<Item> Read()
        {
            var asm = typeof(NativeMaterialise).Assembly;
            var names = asm.GetManifestResourceNames().Where(n => n.StartsWith(Prefix, StringComparison.Ordinal)).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            if (names.Length == 0)
                throw new PayloadException(
                    "This cymelor.xll was packed without its payload, so no command can run. Rebuild it — nothing on this machine can fix an .xll that shipped empty.",
                    "This .xll carries no " + Prefix + "* resources — it was built without the EmbeddedResource items in LanvinoAddin.csproj, so there is no engine to unpack.");
            var items = new List<Item>(names.Length);
            var baked = BuildManifest(asm, names);
            _manifestUsed = baked != null;
            using var sha = SHA256.Create();
            foreach (var name in names)
            {
                using var rs = asm.GetManifestResourceStream(name);
                // The stream length is cast to int, so a single resource must be under 2 GB.
                using var ms = new MemoryStream((int)rs.Length);
                rs.CopyTo(ms);
                byte[] bytes = ms.ToArray();
                // Hashes come from the baked manifest when there is one; otherwise they are computed.
                items.Add(new Item{Relative = name.Substring(Prefix.Length).Replace('\\', '/'), Bytes = bytes,
                    Sha = baked != null && baked.TryGetValue(name, out var h) ? h : Hex(sha.ComputeHash(bytes))});
            }
            // Only the engine is required. Its absence is a build fault and counts as terminal.
            if (!items.Any(i => string.Equals(i.Relative, EngineDll, StringComparison.OrdinalIgnoreCase)))
                throw new PayloadException(
                    "This cymelor.xll was built without its Rust engine, so no command can run. Rebuild: cargo build --release, then dotnet build -c Release.",
                    "The payload carries " + items.Count + " resource(s) but no " + EngineDll + " — the C# was "
                    + "built before the engine existed. Build order is cargo first, then dotnet; the csproj's RequireRustEngine target says the same at build time.");
            // Without the bundled WebView2 loader the engine still works; only the Explorer host is at risk.
            if (!items.Any(i => string.Equals(i.Relative, LoaderDll, StringComparison.OrdinalIgnoreCase)))
                Log.Error("Payload carries no " + LoaderDll + " — the engine will work, but the Explorer's WebView2 host may fail to start on a machine without it in-box.", null);
            return items;
        }

        /// <summary>
        /// The build's payload manifest as a resource-name→sha256 map, or null — and null means
        /// "compute the hashes" (absent resource, malformed or incomplete manifest, or any
        /// failure while reading it).
        /// </summary>
        private static Dictionary<string, string>? BuildManifest(Assembly asm, string[] names)
        {
            try
            {
                using var ms = asm.GetManifestResourceStream(ManifestResource);
                if (ms == null) return null;
                using var reader = new StreamReader(ms, Encoding.UTF8);
                var map = new Dictionary<string, string>(StringComparer.Ordinal);
                for (string? line; (line = reader.ReadLine()) != null; )
                {
                    if (line.Length == 0) continue;
                    int tab = line.LastIndexOf('|');              // guarded below; a malformed line kills the map
                    // The hash part must be exactly 64 characters, the length of a SHA-256 in hex.
                    // A key before the '|' must be non-empty.
                    if (tab <= 0 || line.Length - tab - 1 != 64) return null;
                    map[line.Substring(0, tab)] = line.Substring(tab + 1).ToLowerInvariant();
                }
                // Exactly one hash per payload resource — anything else falls back to hashing.
                if (map.Count != names.Length || names.Any(n => !map.ContainsKey(n))) return null;
                return map;
            }
            catch { return null; }
        }

        // ------------------------------------------------------------------
        // Filesystem custody: exclusive owner, fixed-name lock, owned-file cleanup, Excel-held sweep.
        // ------------------------------------------------------------------

        /// <summary>Exclusive cross-process lock on one payload cache root.</summary>
        private sealed class CacheLock : IDisposable
        {
            internal const int LockTries = 40, LockTryMs = 250;
            private readonly Mutex mutex;
            internal bool Held { get; }

            internal CacheLock(string root) : this(root, LockTries, true) { }

            internal CacheLock(string root, int tries, bool throwIfBusy)
            {
                using var sha = SHA256.Create();
                // The root is upper-cased and hashed so that paths differing only in case share
                // one lock, and any length or character fits a mutex name. Local\ limits the lock
                // to the current session.
                mutex = new Mutex(false, @"Local\Lanvino.Payload." + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(root.ToUpperInvariant()))));
                try
                {
                    try
                    {
                        // With tries of zero there is exactly one immediate attempt (WaitOne(0)).
                        // Otherwise there are up to tries waits of LockTryMs each, so the default
                        // 40 × 250 ms comes to about 10 s before the lock counts as busy.
                        bool won = tries <= 0 && mutex.WaitOne(0);
                        for (int t = 0; t < tries && !won; t++) won = mutex.WaitOne(LockTryMs);
                        if (!won && throwIfBusy)
                            throw new IOException("Lanvino payload cache is busy in another process; retry opening the add-in.");
                        Held = won;
                    }
                    catch (AbandonedMutexException) { Held = true; }
                }
                catch { mutex.Dispose(); throw; }
                // A mutex that was never acquired must not be released in Dispose, so it is
                // disposed here instead.
                if (!Held) mutex.Dispose();
            }

            public void Dispose()
            {
                if (!Held) return;
                mutex.ReleaseMutex();
                mutex.Dispose();
            }
        }

        private static CacheLock LockRoot() => new(Path.GetFullPath(Root()).TrimEnd('\\', '/'));

        /// <summary>
        /// The non-blocking variant for the sweep: a host that does not get the lock at once
        /// skips the sweep instead of waiting.
        /// </summary>
        private static CacheLock TryLockRoot()
        {
            string root = Path.GetFullPath(Root()).TrimEnd('\\', '/');
            return new CacheLock(root, tries: 0, throwIfBusy: false);
        }

        /// <summary>Refuses any existing path component that is a reparse point.</summary>
        private static void NoLinks(string path)
        {
            // Every existing ancestor up to the volume root is checked, not just the leaf.
            for (string? p = Path.GetFullPath(path); p != null; p = Path.GetDirectoryName(p))
                if (File.Exists(p) || Directory.Exists(p))
                    if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0)
                        throw new IOException("Lanvino payload cache refuses a reparse point: " + p);
        }

        /// <summary>
        /// Trailing dots and spaces are rejected because Windows strips them, which would let two
        /// names map to one file. The marker's own name is reserved.
        /// </summary>
        private static bool ValidRelative(string relative) =>
            relative.Length > 0 && !relative.Equals(OwnerFile, StringComparison.OrdinalIgnoreCase) && !relative.Contains('\\')
            && relative.Split('/').All(p => p.Length > 0 && p != "." && p != ".." && p.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !p.EndsWith(".", StringComparison.Ordinal) && !p.EndsWith(" ", StringComparison.Ordinal));

        private static string Manifest(IEnumerable<Item> payload) => "Lanvino payload v1\n" + string.Join("\n", payload.Select(p => p.Relative + "|" + p.Sha));

        private static string SetHash(IEnumerable<Item> payload)
        {
            using var sha = SHA256.Create();
            // The first 16 hex characters (64 bits) of a SHA-256 over "rel:sha|rel:sha…" name the
            // directory. Any change to a file's name or contents gives a new directory.
            return Hex(sha.ComputeHash(Encoding.ASCII.GetBytes(string.Join("|", payload.Select(p => p.Relative + ":" + p.Sha))))).Substring(0, 16);
        }

        /// <summary>Constant-memory verification of a file against its expected length and hash.</summary>
        private static bool Correct(string file, Item item)
        {
            if (!File.Exists(file)) return false;
            using var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.Read);
            // The length check is cheap and avoids hashing a file of the wrong size.
            if (stream.Length != item.Bytes.Length) return false;
            using var sha = SHA256.Create();
            return Hex(sha.ComputeHash(stream)) == item.Sha;
        }

        /// <summary>Writes the payload into its content-hashed, marker-owned directory and returns that directory.</summary>
        private static string Materialise(List<Item> payload, out int cold, out int warm)
        {
            // Install already holds this lock on the same thread. A Mutex is re-entrant for its
            // owner, so this nested acquire succeeds at once, and each Dispose releases one level.
            using var guard = LockRoot();
            if (payload.Count == 0 || payload.Any(p => !ValidRelative(p.Relative)) || payload.Select(p => p.Relative).Distinct(StringComparer.OrdinalIgnoreCase).Count() != payload.Count)
                throw new IOException("Lanvino payload contains invalid or duplicate paths.");
            string dir = Path.Combine(Path.GetFullPath(Root()), SetHash(payload));
            NoLinks(dir);
            string owner = Path.Combine(dir, OwnerFile);
            string manifest = Manifest(payload);
            bool existed = Directory.Exists(dir);
            // The marker path itself must not be a link, before it is read or replaced.
            NoLinks(owner);
            bool repair = false;
            if (File.Exists(owner))
            {
                string? existing;
                try { existing = File.ReadAllText(owner); }
                catch (IOException) { existing = null; }
                // An unreadable marker, or one that is a strict prefix of the expected manifest (a
                // write cut short), is rewritten. Any other mismatch means another payload claims
                // this directory, and it is refused.
                if (existing == null || existing != manifest && manifest.StartsWith(existing, StringComparison.Ordinal)) repair = true;
                else if (existing != manifest) throw new IOException("Lanvino payload cache ownership marker conflicts: " + owner);
            }
            bool unmarked = false;
            // An existing directory without a marker is adopted only if every file already present
            // matches its expected length and hash. A missing file just marks the directory for a
            // new marker; a differing file aborts.
            if (existed && !File.Exists(owner) || repair)
                foreach (var item in payload)
                {
                    string dest = Path.Combine(dir, item.Relative.Replace('/', Path.DirectorySeparatorChar));
                    NoLinks(dest);
                    if (!File.Exists(dest)) unmarked = true;
                    else if (!Correct(dest, item)) throw new IOException("Lanvino refuses to overwrite an unowned cache directory: " + dir);
                }
            Directory.CreateDirectory(dir);
            // The marker goes through a temp file and a Replace or Move, so readers see either the
            // old or the full new manifest, never a partial one.
            if (!existed || unmarked || repair)
            {
                string auxiliary = owner + "." + Guid.NewGuid().ToString("N") + ".tmp";
                File.WriteAllText(auxiliary, manifest);
                if (File.Exists(owner)) File.Replace(auxiliary, owner, null);
                else File.Move(auxiliary, owner);
            }
            cold = 0; warm = 0;
            foreach (var item in payload)
            {
                string dest = Path.Combine(dir, item.Relative.Replace('/', Path.DirectorySeparatorChar));
                NoLinks(dest);
                Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
                if (Correct(dest, item)) { warm++; continue; }
                // A wrong file cannot be replaced while this directory's dlls are held open by a
                // process, so the install stops with a message instead of failing halfway.
                if (File.Exists(dest) && IsPinned(dir)) throw new IOException("Lanvino payload is damaged and in use; close Excel before retrying: " + dest);
                cold++;
                string tmp = dest + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    // The bytes are written beside the destination, checked, swapped in by Replace
                    // or Move, then checked again. The finally removes the temp file on every
                    // path.
                    File.WriteAllBytes(tmp, item.Bytes);
                    if (!Correct(tmp, item)) throw new IOException("Lanvino payload write failed verification: " + tmp);
                    if (File.Exists(dest)) File.Replace(tmp, dest, null);
                    else File.Move(tmp, dest);
                    if (!Correct(dest, item)) throw new IOException("Lanvino payload failed verification: " + dest);
                }
                finally { if (File.Exists(tmp)) File.Delete(tmp); }
            }
            return dir;
        }

        /// <summary>
        /// Marker-owned deletion of other cache directories: payload files first, directories
        /// next, the owner marker and the directory itself last; the dlls are held open while
        /// deleting so a dll in use makes the directory stay. Non-blocking on the cross-process
        /// lock — a host that loses the sweep race simply skips the sweep.
        /// </summary>
        private static void SweepStale(string keep)
        {
            try
            {
                using var guard = TryLockRoot();
                // Skipping is harmless, because stale directories stay until some host wins the
                // lock.
                if (!guard.Held) { Log.Info("Payload cache sweep skipped (another Excel holds the cache; it will sweep, or the next start will)"); return; }
                string root = Path.GetFullPath(Root());
                NoLinks(root);
                foreach (var candidate in Directory.GetDirectories(root))
                {
                    // The directory just loaded is never a sweep candidate.
                    if (string.Equals(candidate, Path.GetFullPath(keep), StringComparison.OrdinalIgnoreCase)) continue;
                    try
                    {
                        NoLinks(candidate);
                        string marker = Path.Combine(candidate, OwnerFile);
                        NoLinks(marker);
                        if (!File.Exists(marker)) continue;
                        var lines = File.ReadAllLines(marker);
                        // Only markers with this exact header line are considered. Others are left
                        // alone.
                        if (lines.Length < 2 || lines[0] != "Lanvino payload v1") continue;
                        var payload = new List<Item>();
                        foreach (string line in lines.Skip(1))
                        {
                            var parts = line.Split('|');
                            if (parts.Length != 2 || !ValidRelative(parts[0]) || parts[1].Length != 64 || parts[1].Any(c => !"0123456789abcdef".Contains(c))) throw new IOException("Malformed payload ownership marker: " + marker);
                            payload.Add(new Item { Relative = parts[0], Sha = parts[1] });
                        }
                        // The directory name must equal the set hash of the files its marker
                        // lists, so only directories this code created are ever deleted.
                        if (Path.GetFileName(candidate) != SetHash(payload)) continue;
                        var fileSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { marker };
                        var directorySet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        foreach (var item in payload)
                        {
                            string file = Path.Combine(candidate, item.Relative.Replace('/', Path.DirectorySeparatorChar));
                            if (!fileSet.Add(file)) throw new IOException("Duplicate payload ownership path.");
                            // Every ancestor between a file and the candidate directory is
                            // recorded, so nested directories are expected rather than treated as
                            // extra.
                            for (string? parent = Path.GetDirectoryName(file); parent != candidate; parent = Path.GetDirectoryName(parent)) directorySet.Add(parent!);
                        }
                        var seenFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var seenDirs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var queue = new Stack<string>();
                        queue.Push(candidate);
                        while (queue.Count > 0)
                            foreach (var entry in Directory.GetFileSystemEntries(queue.Pop()))
                            {
                                NoLinks(entry);
                                if (Directory.Exists(entry)) { seenDirs.Add(entry); queue.Push(entry); }
                                else seenFiles.Add(entry);
                            }
                        // Anything extra or missing in the tree leaves the directory untouched,
                        // since its contents are then not wholly this payload's.
                        if (!fileSet.SetEquals(seenFiles) || !directorySet.SetEquals(seenDirs)) continue;           // extra or missing entries
                        // Each dll is opened for write. That open fails while the dll is loaded,
                        // so a directory in use is retained. FileShare.Delete still lets the
                        // deletes below proceed while the handles are open.
                        using (var guards = new NativeGuards(fileSet.Where(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase))))
                        {
                            // Non-dll files are deleted first and dlls last. The marker is kept
                            // until the end, so a sweep that stops partway leaves a directory the
                            // next sweep still recognises.
                            foreach (var file in fileSet.Where(p => p != marker).OrderBy(p => p.EndsWith(".dll", StringComparison.OrdinalIgnoreCase) ? 1 : 0))
                                File.Delete(file);       // the marker stays until last; dlls go after the other files
                            // The longest paths are the deepest, so children are removed before
                            // their parents and each Directory.Delete sees an empty directory.
                            foreach (var directory in directorySet.OrderByDescending(p => p.Length)) Directory.Delete(directory);
                            File.Delete(marker);
                            Directory.Delete(candidate);
                        }
                    }
                    catch (Exception ex) { Log.Info($"Payload cache retained {candidate} ({Short(ex)})"); }
                }
            }
            catch (Exception ex)
            {
                // The SWEEP is skipped, not the payload — which is already loaded and the cache
                // this machine is running. Housekeeping must never decide the startup.
                Log.Info($"Payload cache sweep skipped ({Short(ex)})");
            }
        }

        private static bool IsPinned(string dir)
        {
            try
            {
                var queue = new Stack<string>();
                queue.Push(dir);
                var dlls = new List<string>();
                while (queue.Count > 0)
                    foreach (var entry in Directory.GetFileSystemEntries(queue.Pop()))
                    {
                        NoLinks(entry);
                        if (Directory.Exists(entry)) queue.Push(entry);
                        else if (entry.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) dlls.Add(entry);
                    }
                foreach (string p in dlls)
                {
                    // An exclusive write open fails while the dll is loaded. Any failure while
                    // scanning counts as pinned.
                    try { using var stream = new FileStream(p, FileMode.Open, FileAccess.Write, FileShare.None); }
                    catch (IOException) { return true; }
                    catch (UnauthorizedAccessException) { return true; }
                }
                return false;
            }
            catch { return true; }
        }

        /// <summary>
        /// Precedence is the settings value, then LANVINO_CACHE_ROOT, then the
        /// LocalApplicationData default.
        /// </summary>
        private static string Root()
        {
            string? p = Settings.Current.NativeCacheRoot;
            if (!string.IsNullOrWhiteSpace(p)) return p!;
            string? env = Environment.GetEnvironmentVariable("LANVINO_CACHE_ROOT");
            if (!string.IsNullOrWhiteSpace(env)) return env!;
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvino", "cache");
        }

        /// <summary>
        /// A fallback hint for the log only, used if resolving the root throws.
        /// </summary>
        private static string RootHint()
        { try { return Root(); } catch { return @"%LOCALAPPDATA%\Lanvino\cache"; } }

        private static string Short(Exception ex) => ex.Message.Replace("\r", " ").Replace("\n", " ").Trim();
        private static string Hex(byte[] b) => ByteHex.Of(b).ToLowerInvariant();

        private sealed class NativeGuards : IDisposable
        {
            private readonly List<FileStream> streams = new();
            internal NativeGuards(IEnumerable<string> paths)
            {
                try { foreach (var p in paths) streams.Add(new FileStream(p, FileMode.Open, FileAccess.Write, FileShare.Delete)); }
                catch { Dispose(); throw; }
            }
            public void Dispose() { foreach (var s in streams) s.Dispose(); }
        }
    }
}
