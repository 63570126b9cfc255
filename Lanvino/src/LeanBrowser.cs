using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace Lanvino;

/// <summary>
/// The WebView2 user-data folder, versioned per build.
///
/// WebView2 locks a user-data folder to the environment that created it, so each
/// combination of build and browser arguments gets its own folder, and stale
/// folders beside it are swept once nothing holds their lease.
/// </summary>
internal static class LeanBrowser
{
    // Switches that trim the browser runtime down to what a workbook add-in uses.
    internal const string LookFeatures = "msOverlayScrollbarWinStyle,msOverlayScrollbarWinStyleAnimation";
    internal const string Flags =
        "--in-process-gpu " +
        "--enable-features=NetworkServiceInProcess,NetworkServiceInProcess2," + LookFeatures + " " +
        "--disable-component-update " +
        "--disable-background-networking " +
        "--disable-domain-reliability " +
        "--disable-sync " +
        "--no-pings " +
        "--metrics-recording-only " +
        "--disable-breakpad " +
        "--disable-crash-reporter " +
        "--disable-speech-api " +
        "--disable-default-apps " +
        "--disable-extensions " +
        "--no-first-run " +
        "--disk-cache-size=1 " +
        "--media-cache-size=1 " +
        "--disable-features=StorageServiceOutOfProcess,msSmartScreenProtection,msEdgeTranslate,msWebOOUI,Translate,OptimizationHints,InterestFeedContentSuggestions,MediaRouter,AutofillServerCommunication,CertificateTransparencyComponentUpdater,msSpeechRecognition,SpeechRecognition";

    internal static string Arguments()
    {
        if (!Settings.Current.ExplorerLeanBrowser)
        {
            // Keep the thinner Fluent Web UI scroll bars; everything else browser runs default.
            return "--enable-features=" + LookFeatures;
        }
        return Flags;
    }

    /// <summary>
    /// The environment is created in this build's Explorer folder; its name changes whenever the
    /// arguments or the native cache folder change.
    /// </summary>
    internal static Task<CoreWebView2Environment> CreateEnvironment()
    {
        return CreateIn(ProfileDir(), "Explorer");
    }

    internal static Task<CoreWebView2Environment> CreateSettingsEnvironment()
    {
        return CreateIn(SettingsProfileDir(), "Settings");
    }

    /// <summary>
    /// The Explorer's sibling environment in its own folder, for a view on a
    /// monitor with another DPI.
    /// </summary>
    internal static Task<CoreWebView2Environment> CreateOtherDpiEnvironment()
    {
        string dir = Path.Combine(ProfileRoot(), "otherdpi", ProfileKey());
        return CreateIn(dir, "Other-DPI");
    }

    private static Task<CoreWebView2Environment> CreateIn(string dir, string who)
    {
        // Only the first call for a folder takes a lease, and that lease is never released. A
        // later call for the same folder reuses it and does not wait on the gate again.
        lock (Leases)
        {
            // HoldProfile takes the profile's gate and its lease, so a sweep
            // elsewhere cannot delete this folder while it is in use.
            if (!Leases.ContainsKey(dir))
            {
                Leases[dir] = HoldProfile(dir);
            }
        }

        /*
         * Sweeps stale profile folders beside this one. Active workbooks keep
         * their lease, so their environment is never deleted while WebView2
         * still owns it.
         */
        SweepOthers(dir);

        CoreWebView2EnvironmentOptions options = new()
        {
            IsCustomCrashReportingEnabled = true,
            AdditionalBrowserArguments = Arguments()
        };
        if (!Settings.Current.ExplorerLeanBrowser)
        {
            Log.Info("Lean browser OFF by setting — WebView2 on Chromium defaults, with the Fluent scroll bars");
        }
        Log.Info($"{who} browser profile: {dir} (lean={Settings.Current.ExplorerLeanBrowser})");
        return CoreWebView2Environment.CreateAsync(null, dir, options);
    }

    internal static string ProfileDir()
    {
        return Path.Combine(ProfileRoot(), ProfileKey());
    }

    /// <summary>The settings reading's own profile, deliberately separate from
    /// the Explorer's.</summary>
    internal static string SettingsProfileDir()
    {
        return Path.Combine(ProfileRoot(), "settings", ProfileKey());
    }

    private static string ProfileRoot()
    {
        return Settings.EnvPath("LANVINO_BROWSER_ROOT") ?? Settings.EnvPath("LANVINO_WEBVIEW_DIR")
            ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lanvino", "WebView2");
    }

    /// <summary>
    /// The key is the native cache folder's leaf name (or "default" when there is none), a newline,
    /// then the browser arguments. Toggling the lean setting therefore moves to a new folder rather
    /// than reopening one made with other switches.
    /// </summary>
    private static string ProfileKey()
    {
        string? materialised = NativeMaterialise.CacheDir;
        string identity = (materialised == null ? "default" : Path.GetFileName(materialised)) + "\n"
            + Arguments();
        return OptionsKey(identity);
    }

    /// <summary>
    /// A key over the options that can make two WebView2 processes disagree about a
    /// user-data folder.
    /// </summary>
    internal static string OptionsKey(string arguments)
    {
        // The hashed text also includes the custom crash-reporting option, so the key covers every
        // option this class sets on the environment. The result is 64 lowercase hex characters.
        using var sha = System.Security.Cryptography.SHA256.Create();
        byte[] raw = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(
            "customCrashReporting=true\narguments=" + arguments));
        return ByteHex.Of(raw).ToLowerInvariant();
    }

    // One lease per profile folder in this process, held for the process's life
    // so a sweep cannot delete a live folder. Keyed case-insensitively so one
    // folder cannot appear under two names.
    private static readonly Dictionary<string, FileStream> Leases =
        new Dictionary<string, FileStream>(StringComparer.OrdinalIgnoreCase);

    // A named mutex per profile: it excludes across threads and processes, and
    // the OS releases it if its holder dies.
    private static Mutex ProfileGate(string dir)
    {
        // The full path is upper-cased and then hashed, so two spellings of one folder that differ
        // only in case share one mutex. The hash also keeps the mutex name free of path
        // separators.
        string key = OptionsKey(Path.GetFullPath(dir).ToUpperInvariant());
        return new Mutex(false, @"Local\Lanvino.WebProfile." + key);
    }

    // A workbook opening on another thread while the sweep works must wait, not
    // race the sweep for the folder — but waiting is not unbounded, so a wedged
    // gate fails one workbook's reading rather than freezing Excel. An abandoned
    // mutex means a process died in the gate; owning it then is still exclusive.
    private static bool Enter(Mutex gate, int waitMs)
    {
        // A timeout returns false. The caller must not release a mutex it does not own.
        try { return gate.WaitOne(waitMs); }
        catch (AbandonedMutexException) { return true; }
    }

    /// <summary>Takes the profile's gate and holds its lease: the lease is
    /// claimed under the gate, before any sweep's own check, and the gate is
    /// released whatever happens.</summary>
    internal static FileStream HoldProfile(string dir)
    {
        using Mutex gate = ProfileGate(dir);
        // The wait is two seconds. If a sweep is still holding the gate after that, this throws
        // instead of blocking Excel's thread.
        if (!Enter(gate, 2000))
        {
            throw new IOException("cymelor browser profile cleanup is busy; reopen the Explorer.");
        }
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dir)!);
            // The lease is a read handle that shares read. A second reader still opens it, but the
            // sweep's exclusive open fails for as long as the handle stays open.
            var lease = File.Open(
                dir + ".lease",
                FileMode.OpenOrCreate,
                FileAccess.Read,
                FileShare.Read);
            // If the folder cannot be created, the lease is closed so no handle is left pinning a
            // folder that does not exist.
            try { Directory.CreateDirectory(dir); return lease; }
            catch { lease.Dispose(); throw; }
        }
        finally { gate.ReleaseMutex(); }
    }

    // Claim a folder for deletion atomically: under its gate — which a live
    // reading also holds while it claims the lease, so the sweep waits for a
    // claim rather than racing past it — and only then with an exclusive
    // open, so nothing can claim between the check and the delete.
    internal static void SweepOthers(string keep)
    {
        try
        {
            string? root = Path.GetDirectoryName(keep);
            if (root == null || !Directory.Exists(root))
            {
                return;
            }
            int swept = 0;
            foreach (string directory in Directory.GetDirectories(root))
            {
                // The comparison ignores case to match the case-insensitive leases.
                if (string.Equals(
                    directory,
                    keep,
                    StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string lease = directory + ".lease";
                // Folders with no lease file are skipped, so only folders this class created are
                // ever deleted.
                if (!File.Exists(lease)
                    // A reparse point makes DeleteDirectory follow into the
                    // target and delete there — the name-based gate cannot
                    // see the target's own name.
                    || (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                {
                    continue;
                }
                using (Mutex gate = ProfileGate(directory))
                {
                    // The wait is zero. A gate held elsewhere means someone is claiming that
                    // folder now, so it is skipped rather than waited on.
                    if (!Enter(gate, 0))
                    {
                        continue;
                    }
                    try
                    {
                        // This exclusive open fails while any process holds the lease. That
                        // IOException is caught below, and the folder is left in place.
                        using var claim = File.Open(
                            lease,
                            FileMode.Open,
                            FileAccess.ReadWrite,
                            FileShare.None);
                        Directory.Delete(directory, true);
                        swept++;
                    }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                    finally { gate.ReleaseMutex(); }
                }
            }
            if (swept > 0)
            {
                Log.Info($"Explorer browser profiles swept: {swept} stale");
            }
        }
        catch (Exception ex)
        {
            Log.Info($"Explorer browser profile sweep skipped ({ex.Message})");
        }
    }
}
