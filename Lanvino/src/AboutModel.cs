using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// What the About window shows and does: the licence view, the build line, the settings line and
    /// the passcode box. The window only renders it, so the same model runs headless in the tests.
    /// </summary>
    internal sealed class AboutModel
    {
        internal sealed class LicenceView
        {
            public string Headline { get; set; }
            public bool Licensed { get; set; }
            public IReadOnlyList<string> Identities { get; set; }
            public string SignupUrl { get; set; }
        }

        /// <summary>Why Settings can't open here, or null; AutoOpen points it at SettingsWebDialog.WhyUnavailable.</summary>
        internal static Func<string> SettingsUnavailable { get; set; }

        private readonly Func<string, (bool ok, string message)> _activate;
        private readonly Func<LicenceView> _refresh;

        internal AboutModel(LicenceView licence, string build, string settingsUnavailable,
                            Func<string, (bool ok, string message)> activate, Func<LicenceView> refresh)
        {
            Licence = licence;
            Build = build;
            SettingsLine = settingsUnavailable == null ? null : "Settings can't open here: " + settingsUnavailable + ".";
            _activate = activate;
            _refresh = refresh;
        }

        internal LicenceView Licence { get; private set; }
        internal string Build { get; }
        internal string SettingsLine { get; }

        /// <summary>What the last passcode came to; null until one is tried.</summary>
        internal string Result { get; private set; }

        internal static string ReadSettingsUnavailable()
        {
            try
            {
                return SettingsUnavailable?.Invoke();
            }
            catch (Exception e)
            {
                Log.Warn("About: the settings state was unread - " + e.Message);
                return "its state could not be read";
            }
        }

        /// <summary>Takes one passcode as the window's Activate button does, then rebuilds the licence view.</summary>
        internal bool TryPasscode(string passcode)
        {
            var (ok, message) = _activate(passcode ?? "");
            Result = message;
            Licence = _refresh();
            return ok;
        }
    }
}
