/*
 * Drives the installer's dialogue as a chain of screens. Each Show call builds a SetupScreen,
 * makes it the current one and hands it to the view, and the view reports button presses and link
 * clicks back through Press and Link. Install and uninstall go through Run, which checks for
 * Excel, then has the view run the engine work behind a busy message and call Finished with any
 * exception. A successful install leads straight into the passcode steps, and Ran and LastOutcome
 * record what happened for whoever reads them after the dialogue closes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

// The setup journey as screens. The form only draws them and forwards button
// presses (with any paste-field text); nothing here touches a native control.
namespace Cymelor.Setup
{
    /// <summary>One button a screen offers. Act names the press, Primary marks the default.</summary>
    sealed class SetupButton
    {
        /// <summary>
        /// Press matches this with ordinal string equality and runs only the first button on the
        /// screen whose Act matches.
        /// </summary>
        public string Act = "";
        public string Label = "";
        public bool Primary;
        /// <summary>
        /// Press invokes this when the Act matches; every button built by Btn gets one.
        /// </summary>
        public Action Run;
    }

    /// <summary>One screen: what it says and what the user can do next.</summary>
    sealed class SetupScreen
    {
        public string Title = "";
        public string Body = "";
        public bool Danger;                 // shown in the warning colour
        /// <summary>
        /// Kept in the order handed to Show, which is also the order Press scans.
        /// </summary>
        public readonly List<SetupButton> Buttons = new List<SetupButton>();
        public string LinkText;             // small link under the buttons
        /// <summary>
        /// Link invokes this only when both the screen and the action are non-null, so a null
        /// action means the link does nothing.
        /// </summary>
        public Action LinkAction;
        /// <summary>
        /// SavePasscode checks this to tell whether the current screen still has the paste field
        /// before reporting an error.
        /// </summary>
        public bool PasscodeBox;            // draw the paste field
    }

    sealed class SetupFlow
    {
        private const string PasscodeUrl = "https://cymelor.example/download.html#passcode";

        private readonly SetupEngine _engine;
        private readonly ISetupView _view;
        /// <summary>
        /// Null until Start's first Show, and Press and Link ignore input while it is null.
        /// </summary>
        private SetupScreen _screen;
        /// <summary>
        /// Lets a failed save and the Back button on the kept-passcode screen reopen the same
        /// variant: Later after an install, Back from the welcome screen.
        /// </summary>
        private bool _passcodeAfterInstall;

        /// <summary>
        /// Finished sets this on every outcome, including errors and an open Excel, not only on
        /// success.
        /// </summary>
        public bool Ran { get; private set; }        // the user did set up or remove
        /// <summary>
        /// Null until Finished or SavePasscode sets it.
        /// </summary>
        public string LastOutcome { get; private set; }

        public SetupFlow(SetupEngine engine, ISetupView view) { _engine = engine; _view = view; }

        /// <summary>Open on the uninstall confirmation or the welcome screen.</summary>
        public void Start(bool uninstall)
        {
            if (uninstall) ShowUninstallConfirm();
            else ShowWelcome();
        }

        // ---------- actions called by the view ----------

        /// <summary>A button was pressed: run it, keeping any pasted passcode.</summary>
        public void Press(string act, string passcode)
        {
            if (_screen == null) return;
            // Only the current screen's buttons can run, so an act from a screen that has since
            // been replaced does nothing. The text is stored before Run because AddPasscode reads
            // _pasted rather than taking a parameter; null becomes an empty string.
            foreach (SetupButton b in _screen.Buttons)
                if (b.Act == act) { _pasted = passcode ?? ""; b.Run(); return; }
        }

        /// <summary>The small link was clicked.</summary>
        public void Link() { _screen?.LinkAction?.Invoke(); }

        private void Show(string title, string body, bool danger, string linkText, Action linkAction, bool passcodeBox, params SetupButton[] buttons)
        {
            var s = new SetupScreen { Title = title, Body = body, Danger = danger, LinkText = linkText, LinkAction = linkAction, PasscodeBox = passcodeBox };
            s.Buttons.AddRange(buttons);
            // _screen is replaced before the view draws, so any press the view forwards is matched
            // against this new screen.
            _screen = s;
            _view.ShowScreen(s);
        }
        private void Show(string title, string body, params SetupButton[] buttons)
        { Show(title, body, false, null, null, false, buttons); }

        private static SetupButton Btn(string act, string label, bool primary, Action run)
        { return new SetupButton { Act = act, Label = label, Primary = primary, Run = run }; }

        // ---------- screens ----------

        private void ShowWelcome()
        {
            if (_engine.IsInstalled)
            {
                // Null when the Apps & features key or its DisplayVersion is missing.
                // ProductVersion is never null, so then same is false: the button reads Update and
                // the version sentence is left out. With 1.2 installed and 1.3 running, the body
                // says "Version 1.2 is installed. Install version 1.3 over it".
                var ver = _engine.InstalledVersion;
                var same = ver == SetupEngine.ProductVersion;
                Show("cymelor is already installed",
                    (ver != null ? "Version " + ver + " is installed. " : "") + (same ? "Reinstall it" : "Install version " + SetupEngine.ProductVersion + " over it") + " - your settings and passcode are kept.\n\nOr remove cymelor from Excel.", false, "Add a passcode", () => ShowPasscode(false),
                    false,
                    Btn("install", same ? "Reinstall" : "Update", true, () => Run(false)),
                    Btn("uninstall", "Uninstall", false, ShowUninstallConfirm),
                    Btn("cancel", "Cancel", false, _view.Close));
                return;
            }
            Show("Install cymelor",
                "The formula tracer for Excel.\n\nThis puts one add-in file in your user folder, marks that folder as trusted in Excel, and loads cymelor every time Excel starts. Nothing is sent anywhere.",
                Btn("install", "Install", true, () => Run(false)),
                Btn("cancel", "Cancel", false, _view.Close));
        }

        private void ShowUninstallConfirm()
        {
            Show("Remove cymelor",
                "This removes the add-in from Excel and from your user folder.\n\nYour settings and passcode stay behind, so a reinstall picks up where you left off.",
                Btn("uninstall", "Uninstall", true, () => Run(true)),
                Btn("cancel", "Cancel", false, _view.Close));
        }

        private void ShowExcelOpen(bool uninstall)
        {
            Show("Close Excel first",
                "Excel is open. Save your work, close every Excel window, then press Try again.\n\n" +
                "Excel rewrites its add-in list as it closes, so changing it while Excel runs would be undone. " +
                "If no Excel window is showing, a background Excel may be running - Task Manager lists it.",
                Btn("retry", "Try again", true, () => Run(uninstall)),
                Btn("cancel", "Cancel", false, _view.Close));
        }

        private void Run(bool uninstall)
        {
            // This early check shows the Close Excel screen without starting the busy view. The
            // engine checks again inside Install and Uninstall, and that case comes back through
            // Finished as an ExcelRunningException.
            if (_engine.NeedsExcelClosed) { ShowExcelOpen(uninstall); return; }
            _view.RunBusy(uninstall ? "Removing cymelor..." : "Installing cymelor...",
                () => { if (uninstall) _engine.Uninstall(); else _engine.Install(); },
                error => Finished(uninstall, error));
        }

        private void Finished(bool uninstall, Exception error)
        {
            Ran = true;
            // Tested before the general error branch because ExcelRunningException is also a
            // SetupException; the user goes back to the Close Excel screen, and Try again repeats
            // the same operation.
            if (error is ExcelRunningException) { LastOutcome = "Nothing was changed: Excel was open."; ShowExcelOpen(uninstall); return; }
            if (error != null)
            {
                LastOutcome = (uninstall ? "Could not remove cymelor: " : "Could not install cymelor: ") + error.Message;
                Show(uninstall ? "Could not remove cymelor" : "Could not install cymelor", error.Message, true, null, null, false,
                    Btn("retry", "Try again", true, () => Run(uninstall)),
                    Btn("close", "Close", false, _view.Close));
                return;
            }
            if (uninstall)
            {
                LastOutcome = "cymelor was removed.";
                Show("cymelor is removed", "Excel will no longer load it.\n\nYour settings and passcode are kept in " +
                    Environment.ExpandEnvironmentVariables(@"%APPDATA%\Lanvino") +
                    " - delete that folder too if you want every trace gone.",
                    Btn("close", "Close", true, _view.Close));
                return;
            }
            LastOutcome = "cymelor was installed.";
            // justInstalled is true here, so the third button is Later instead of Back.
            ShowPasscode(true);
        }

        private void ShowPasscode(bool justInstalled)
        {
            _passcodeAfterInstall = justInstalled;
            Show(justInstalled ? "cymelor is installed" : "Add your passcode",
                (justInstalled ? "Last step: press Get passcode" : "Press Get passcode") + ", copy the passcode from the page that opens, then paste it here and press Add passcode.",
                false, null, null, true,
                Btn("addPasscode", "Add passcode", true, AddPasscode),
                Btn("getPasscode", "Get passcode", false, () => { OpenPasscodePage(); _view.FocusPasscode(); }),
                justInstalled ? Btn("later", "Later", false, _view.Close) : Btn("back", "Back", false, ShowWelcome));
        }

        /// <summary>
        /// Overwritten by Press before every button action, so it holds whatever was in the paste
        /// field at the last press.
        /// </summary>
        private string _pasted = "";

        // Add passcode hands the pasted value to PasscodeEntry, which checks it and keeps
        // what is already there unless it is really replacing it.
        private void AddPasscode()
        {
            string path = PasscodeEntry.LicencePath;
            // A failed check leaves the current screen up and shows its message against the paste
            // field. Otherwise there are three cases: the same readable passcode, a different
            // readable one that needs confirmation, or nothing readable, which saves straight
            // away.
            var check = PasscodeEntry.Check(_pasted, path, out var pasted, out var saved, out var current);
            if (!check.Ok) { _view.PasscodeError(check.Message); return; }

            if (saved == PasscodeEntry.Saved.Readable && pasted.SameAs(current))
            { Show("Passcode already added", "That passcode is already added on this PC: " + current.Describe() + ".\n\nOpen Excel and select a cell, then press Ctrl+W.", Btn("finish", "Finish", true, _view.Close)); return; }

            if (saved == PasscodeEntry.Saved.Readable)
            {
                Show("Replace your current passcode?",
                    "A passcode is already added on this PC.\n\nCurrent:  " + current.Describe() + "\nNew:  " + pasted.Describe(),
                    Btn("replace", "Replace", true, () => SavePasscode(pasted, path, null)),
                    Btn("keep", "Keep current", false, () => KeptPasscode(current)));
                return;
            }
            // The note is shown only when an earlier passcode existed but could not be read,
            // telling the user it was overwritten.
            SavePasscode(pasted, path, saved == PasscodeEntry.Saved.Unreadable ? "The passcode saved before could not be read, so this one replaced it.\n\n" : null);
        }

        private void SavePasscode(PasscodeEntry.Passcode p, string path, string note)
        {
            var w = PasscodeEntry.Save(p, path);
            if (!w.Ok)
            {
                // The Replace screen has no paste field, so the passcode screen is reopened first
                // to give the error somewhere to appear.
                if (!_screen.PasscodeBox) ShowPasscode(_passcodeAfterInstall);
                _view.PasscodeError(w.Message);
                return;
            }
            // This appends to an install outcome already recorded. For example, the result is
            // "cymelor was installed. The passcode was added."
            LastOutcome = (Ran ? LastOutcome + " " : "") + "The passcode was added.";
            // Any note is placed before the usual next-step text.
            Show("Passcode added",
                (note ?? "") + "Open Excel and select a cell, then press Ctrl+W.",
                Btn("finish", "Finish", true, _view.Close));
        }

        private void KeptPasscode(PasscodeEntry.Passcode current)
        {
            Show("Current passcode kept", "Nothing was changed. The passcode on this PC is " + current.Describe() + ".",
                Btn("finish", "Finish", true, _view.Close),
                Btn("back", "Back", false, () => ShowPasscode(_passcodeAfterInstall)));
        }

        /// <summary>
        /// Open the passcode page in the default browser; the #passcode anchor
        /// scrolls to the right place.
        /// </summary>
        private void OpenPasscodePage()
        {
            // UseShellExecute is needed for a URL to open in the default browser. If it throws,
            // the user is shown the address to open by hand.
            try { Process.Start(new ProcessStartInfo(PasscodeUrl) { UseShellExecute = true }); }
            catch (Exception) { _view.Tell("Open the passcode page", "Your browser did not open. Open " + PasscodeUrl + " in it."); }
        }
    }
}
