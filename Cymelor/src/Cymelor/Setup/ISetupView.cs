using System;

namespace Cymelor.Setup
{
    /// <summary>What SetupFlow asks of the window that draws its screens.</summary>
    interface ISetupView
    {
        void ShowScreen(SetupScreen screen);
        void Close();
        /// <summary>
        /// Shows text in place of the buttons while work runs off the window's thread, then calls
        /// done back on it with the work's error, or null.
        /// </summary>
        void RunBusy(string text, Action work, Action<Exception> done);
        void FocusPasscode();
        /// <summary>Shown under the paste field of the passcode screen.</summary>
        void PasscodeError(string message);
        void Tell(string title, string text);
    }
}
