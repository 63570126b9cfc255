using System;
using System.Drawing;
using System.Text.Json;

namespace Lanvino;

/// <summary>
/// The About window (about.html): the licence, the build, why Settings can't open if it can't,
/// and the passcode box. What it shows and does is the <see cref="AboutModel"/>'s.
/// </summary>
internal sealed class AboutWebDialog : WebDialog
{
    private readonly AboutModel _model;

    private AboutWebDialog(AboutModel model)
        : base("About cymelor", "about.html", new Size(520, 560), false, ExplorerWindow.ExplorerUsesDarkMode()) => _model = model;

    /// <summary>Shows the window until it is closed; null when it opened, otherwise why it could not.</summary>
    internal static string ShowModal(AboutModel model)
    {
        if (WebViewHealth.Degraded) return "the WebView2 runtime is not available on this PC";
        using var dialog = new AboutWebDialog(model);
        ExcelOwner.ShowModal(dialog);
        return dialog.Unavailable;
    }

    protected override void OnPageReady() => Send("init");

    private void Send(string type)
    {
        var l = _model.Licence;
        Post(new
        {
            type,
            theme = ExplorerWindow.ExplorerUsesDarkMode() ? "dark" : "light",
            headline = l.Headline,
            licensed = l.Licensed,
            identities = l.Identities,
            signupUrl = l.SignupUrl,
            build = _model.Build,
            settingsLine = _model.SettingsLine,
            result = _model.Result,
        });
    }

    protected override void OnPageMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "passcode":
                var ok = _model.TryPasscode(m.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String ? t.GetString() : "");
                Log.Info($"About: a passcode was {(ok ? "taken" : "not taken")} - {_model.Result}");
                Send("update");
                break;
            case "openSignup":
                try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(_model.Licence.SignupUrl) { UseShellExecute = true }); }
                catch (Exception e) { Log.Error("About: the passcode page could not be opened", e); }
                break;
            case "close": Close(); break;
            default: Log.Info($"About: page message '{type}' has no handler"); break;
        }
    }
}
