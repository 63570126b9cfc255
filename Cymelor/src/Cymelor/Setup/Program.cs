using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Cymelor.Setup
{
    /// <summary>What setup works on, as set from its command line.</summary>
    internal sealed class SetupOptions
    {
        // Set only from the command line; null unless given.
        public string ExcelKey;
        /// <summary>
        /// A given Excel key marks the run as sandboxed, whatever its value.
        /// </summary>
        public bool Sandboxed { get { return ExcelKey != null; } }

        private static string LocalAppData
        {
            get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); }
        }

        public string InstallDir = Path.Combine(LocalAppData, "Lanvino", "bin");
        public string SetupCopyPath = Path.Combine(LocalAppData, "Lanvino", "cymelor-setup.exe");
        public string ArpKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\cymelor";
    }

    internal static class Program
    {
        [DllImport("kernel32.dll")]
        private static extern bool AttachConsole(int pid);

        [STAThread]
        private static int Main(string[] args)
        {
            WebPayload.HookAssemblies();

            // Test hook, not an option.
            string probeFile = Environment.GetEnvironmentVariable("CYMELOR_SETUP_TEST_PROBE");
            // The probe runs before any argument parsing, so the window check can be tested
            // without installing.
            if (!string.IsNullOrEmpty(probeFile)) return ProbeWeb(probeFile);

            SetupOptions engineOptions = new SetupOptions();
            bool quiet = false, install = false, uninstall = false;
            string unexpected = null;

            foreach (string raw in args)
            {
                // "/quiet", "--quiet" and "-q" are treated alike. Only the name is lower-cased;
                // values keep their case.
                string arg = raw.TrimStart('/', '-');
                int eq = arg.IndexOf('=');
                // Example: installto="C:\Apps\" gives the value C:\Apps\, and line 370 trims that
                // to C:\Apps.
                string value = eq < 0 ? null : arg.Substring(eq + 1).Trim('"');
                string name = (eq < 0 ? arg : arg.Substring(0, eq)).ToLowerInvariant();

                switch (name)
                {
                    case "quiet": case "silent": case "q": case "s": quiet = true; continue;
                    case "install": install = true; continue;
                    case "uninstall": case "u": uninstall = true; continue;
                    // An option that needs a value but is given without "=" breaks out of the
                    // switch and counts as unexpected.
                    case "installto": if (value != null) { engineOptions.InstallDir = value.TrimEnd('\\'); continue; } break;
                    case "excelkey": if (value != null) { engineOptions.ExcelKey = value.TrimEnd('\\'); continue; } break;
                    case "arpkey": if (value != null) { engineOptions.ArpKey = value; continue; } break;
                    case "setupcopy": if (value != null) { engineOptions.SetupCopyPath = value; continue; } break;
                }
                // Only the first unknown argument is reported.
                if (unexpected == null) unexpected = raw;
            }

            if (install && uninstall) unexpected = unexpected ?? "/install with /uninstall";
            if (unexpected != null)
            {
                if (!quiet) PlainMessage("Unknown option: " + unexpected + "\n\nRun cymelor-setup.exe with no options to install, or /uninstall to remove cymelor.", false);
                // Exit codes: 3 means a bad command line, 2 means Excel was open, 1 means any
                // other failure, and 0 means success.
                return 3;
            }

            var engine = new SetupEngine(engineOptions);
            int code = quiet ? RunQuiet(engine, uninstall) : RunWindowed(engine, uninstall);
            // Runs after both the quiet and the windowed paths, whatever the result.
            engine.ScheduleSelfDelete();
            return code;
        }

        // Reports through text and the exit code, so a caller can tell why an
        // install did not happen.
        private static int RunQuiet(SetupEngine engine, bool uninstall)
        {
            // Passing -1 attaches to the parent process's console. There is none when setup is
            // started from Explorer, so nothing is printed.
            bool attached = AttachConsole(-1);   // attach to the waiting prompt, if any
            int code = RunEngine(engine, uninstall);
            if (attached)
            {
                // Starts on a fresh line, since the prompt may already have printed over the
                // attached console.
                Console.WriteLine();
                foreach (string line in engine.Log) Console.WriteLine(line);
                Console.WriteLine(code == 0 ? (uninstall ? "Uninstalled." : "Installed.") : "Exit code " + code);
            }
            return code;
        }

        private static int RunEngine(SetupEngine engine, bool uninstall)
        {
            try
            {
                if (uninstall) engine.Uninstall(); else engine.Install();
                return 0;
            }
            catch (ExcelRunningException e)
            {
                engine.Log.Add(e.Message);
                return 2;
            }
            catch (Exception e)
            {
                engine.Log.Add("Failed: " + e.Message);
                return 1;
            }
        }

        /// The normal, windowed run. Falls back to running without the window
        /// when it cannot open.
        private static int RunWindowed(SetupEngine engine, bool uninstall)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Both calls return null when the window can open, and otherwise a reason it cannot.
            string web = WebPayload.Unpack() ?? BrowserMissing();
            if (web == null)
            {
                string why;
                bool pageRan, ran;
                string lastOutcome;
                why = OpenWindow(engine, uninstall, out pageRan, out ran, out lastOutcome);
                // A null reason means the window ran and closed, so the page did the work.
                if (why == null)
                    return 0;   // window closed on its own: nothing more to do
                web = why;
                // Once the page has loaded, the job may be partly done, so the engine is not run a
                // second time without the window.
                if (pageRan)
                {
                    PlainMessage("The setup window stopped unexpectedly (" + web + ")."
                        + (ran && lastOutcome != null ? "\n\n" + lastOutcome : "")
                        + "\n\nRun setup again to finish.", true);
                    return 1;
                }
            }

            return RunWithoutWindow(engine, uninstall, web);
        }

        // Kept out of line, so the window's types load only when used.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BrowserMissing() { return SetupWebWindow.BrowserMissing(); }

        /// Test-only: writes to the probe file the reason the window cannot
        /// open, or "ok" and the loaded line.
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int ProbeWeb(string file)
        {
            string web = WebPayload.Unpack() ?? BrowserMissing();
            System.IO.File.WriteAllText(file,
                web == null ? "ok\n" + SetupWebWindow.Loaded() : "unavailable: " + web);
            return web != null ? 1 : 0;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string OpenWindow(SetupEngine engine, bool uninstall, out bool pageRan, out bool ran, out string outcome)
        {
            using (SetupWebWindow win = new SetupWebWindow(engine, uninstall))
            {
                Application.Run(win);
                pageRan = win.PageReady;
                ran = win.Flow.Ran;
                outcome = win.Flow.LastOutcome;
                return win.Unavailable;
            }
        }

        /// What the windowed path falls back to when the window cannot open on
        /// this PC. Does the job, then says how it went.
        private static int RunWithoutWindow(SetupEngine engine, bool uninstall, string why)
        {
            int code = RunEngine(engine, uninstall);

            string cause = "The setup window could not open on this PC (" + why + ").";
            string message;
            if (code == 2)
                message = "Excel is open, so nothing was changed. Save your work, close every Excel window, then run setup again.\n\n" + cause;
            else if (code != 0)
                message = (uninstall ? "Could not remove cymelor. " : "Could not install cymelor. ")
                          + engine.Log[engine.Log.Count - 1].Replace("Failed: ", "") + "\n\n" + cause;
            else if (uninstall)
                message = "cymelor is removed. Excel will no longer load it.\n\n"
                          + "Your settings and passcode are kept in "
                          + Environment.ExpandEnvironmentVariables("%APPDATA%\\Lanvino")
                          + " - delete that folder too if you want every trace gone.";
            else
                message = "cymelor is installed. Open Excel and select a cell, then press Ctrl+W.\n\n"
                          + cause + " Adding your passcode needs that window: install the "
                          + "Microsoft Edge WebView2 Runtime, then run setup again.";

            PlainMessage(message, code != 0);
            return code;   // non-zero only if the job failed, so the deployment log stays honest
        }

        /// A plain message box. Used only where the work is already done or
        /// could not be done - this window has nothing to interact with.
        private static void PlainMessage(string text, bool warning)
        {
            // Headless hook: under the test flag, record the text instead of
            // showing a box nobody can see.
            string skip = Environment.GetEnvironmentVariable("CYMELOR_SETUP_TEST_NOWEB");
            // When the variable is set, its value names the file that gets the text.
            if (!String.IsNullOrEmpty(skip))
            {
                // Any error writing the test file is ignored, so the result still depends only on
                // the exit code.
                try { System.IO.File.WriteAllText(skip, text); }
                catch (Exception) { }
                return;
            }
            MessageBox.Show(text, "cymelor setup",
                MessageBoxButtons.OK, warning ? MessageBoxIcon.Warning : MessageBoxIcon.Information);
        }
    }
}
