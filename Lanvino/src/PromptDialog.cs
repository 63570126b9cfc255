using System;
using System.Collections.Generic;
using System.Drawing;
using System.Text.Json;
using System.Windows.Forms;
using ExcelDna.Integration;
using System.Runtime.InteropServices;

namespace Lanvino;

// The one prompt Lanvino offers: a web page that asks, rather than a Windows message box.
//
// A prompt that cannot be attended to (no WebView2 runtime, or Excel not visible) is not opened; the caller
// is told why, so nothing is changed behind a dialog nobody sees.
//
// It is one dialog, not many. Every question is this page with a different `kind` and `fields`.
internal sealed class PromptDialog : WebDialog
{
    // How the prompt looks and what it asks.
    internal sealed class Spec
    {
        // Which page this prompt is - `kind` of the `init` message.
        internal required string Kind;
        internal required string Title;
        internal string Glyph = "";
        internal string Hint;   // one plain line under the header
        internal string OkLabel = "OK";

        // The size the window is built at.
        internal Size BaseSize = new Size(440, 520);
        internal bool Resizable;

        // When set, the window is placed just under this rectangle - the cell the prompt is about, in screen
        // coordinates - and a click outside the window closes it.
        internal Rectangle? Anchor;
        internal Func<Dictionary<string, string>, PromptDialog.PreviewText> Preview;

        internal readonly Dictionary<string, object> Fields = new Dictionary<string, object>();
    }

    // What the page shows as a preview of the values it currently holds.
    internal sealed class PreviewText
    {
        internal PreviewText(IReadOnlyList<string> lines, string note, bool bad) { Lines = lines; Note = note; Bad = bad; }
        internal IReadOnlyList<string> Lines { get; }
        internal string Note { get; }
        internal bool Bad { get; }
    }

    // The page's answer, or why there was none.
    internal readonly struct Answer
    {
        internal Answer(JsonElement? value, string unavailable) { Value = value; Unavailable = unavailable; }
        internal JsonElement? Value { get; }
        internal string Unavailable { get; }
    }

    private readonly Spec _spec;
    private JsonElement? _value;

    // One click outside this window closes it. A `WH_CALLWNDPROC` hook on this thread watches for a
    // `WM_SETCURSOR` whose hit test is `HTERROR` (the pointer is over a window disabled by this modal dialog)
    // and whose mouse message is a button press.
    private ThreadHook _clickAway;
    private bool _clickedAway;
    private const int WH_CALLWNDPROC = 4;
    [StructLayout(LayoutKind.Sequential)] private struct CWPSTRUCT
    {
        public IntPtr lParam;
        public IntPtr wParam;
        public uint message;
        public IntPtr hwnd;
    }
    private const int WM_SETCURSOR = 0x0020;
    // `WM_SETCURSOR`'s low word of `lParam` is the hit test, the high word the mouse message that caused it.
    private const int HTERROR = -2;
    private const int WM_LBUTTONDOWN = 0x0201;
    private const int WM_RBUTTONDOWN = 0x0204;
    private const int WM_MBUTTONDOWN = 0x0207;

    // The root window the message was sent to, so a child of this dialog does not count as "away".
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
    private const uint GA_ROOT = 2;

    /// <summary>
    /// The theme is read once here for the window frame, and read again when the page is
    /// initialised.
    /// </summary>
    private PromptDialog(Spec spec)
        : base(spec.Title, "prompt.html", spec.BaseSize, spec.Resizable, ExplorerWindow.ExplorerUsesDarkMode())
    {
        _spec = spec;
        // The anchor has to be set before the page loads, because the base places the window from
        // it.
        AnchorBelow = spec.Anchor;   // assigned before the page loads
    }

    // Asks the question and returns the page's answer, or `null` when it was cancelled. `Unavailable` comes
    // back non-null instead - naming the reason - when it was never really asked.
    internal static Answer Show(Spec spec)
    {
        // Checked before any window is built, so an unattendable prompt costs nothing and leaves
        // no dialog behind.
        var noWhy = WhyNot();
        if (noWhy != null)
        {
            Log.Info($"{spec.Title}: the prompt was not opened ({noWhy})");
            return new Answer(null, noWhy);
        }
        using var dialog = new PromptDialog(spec);
        ExcelOwner.ShowModal(dialog);
        // The dialog can still find itself unavailable after it is shown, and that reason wins
        // over a cancel.
        if (dialog.Unavailable is { } absent) return new Answer(null, absent);
        Log.Info($"{spec.Title}: prompt ({spec.Kind}) {(dialog._value == null ? "cancelled" : "answered")}");
        return new Answer(dialog._value, null);
    }

    // Why this prompt cannot be attended to, or `null` when it can.
    private static string WhyNot()
    {
        // Health is checked before visibility, so a missing runtime is reported even when Excel is
        // hidden.
        if (WebViewHealth.Degraded) return "the WebView2 runtime is not available on this PC";
        // A hidden Excel is refused, because a modal dialog in it could never be answered and
        // would block the caller.
        try { if (!((Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application).Visible) return "Excel is not visible, so nobody could answer it"; }
        // Could not read it at all, so say that rather than presenting an absence of information as a read.
        catch (Exception e) { return "whether Excel is visible could not be read (" + e.GetType().Name + ")"; }
        return null;
    }

    // An anchored prompt installs the click-away hook once it is shown.
    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Only anchored prompts close on a click away; an unanchored one is closed only by the
        // page.
        if (_spec.Anchor == null) return;
        var hook = new ThreadHook();
        // If the hook is refused, the prompt still works: the page or Esc closes it, and clicks on
        // Excel only beep.
        if (hook.Install(WH_CALLWNDPROC, OnCallWndProc, out var error)) { _clickAway = hook; return; }
        Log.Info($"{Who}: click-away hook refused (win32 {error}) - Esc or a choice closes it, a click on Excel beeps");
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        // Removed on close so the hook does not outlive the window it calls into.
        _clickAway?.Remove();
        _clickAway = null;
        base.OnFormClosed(e);
    }

    // Dispose removes the hook as well, in case the form was never closed.
    protected override void Dispose(bool disposing)
    {
        // Removal is repeated here for a form that was disposed without closing; both removals
        // clear the field, so the hook is removed at most once here.
        if (disposing) { _clickAway?.Remove(); _clickAway = null; }
        base.Dispose(disposing);
    }

    private IntPtr OnCallWndProc(int code, IntPtr wParam, IntPtr lParam)
    {
        var hook = _clickAway; // held locally, so an unhook in between cannot fail this read
        try
        {
            // A negative code must be passed on unprocessed. After a click away, later messages
            // are ignored until the window closes.
            if (code >= 0 && !_clickedAway && hook is not null)
            {
                var s = Marshal.PtrToStructure<CWPSTRUCT>(lParam);
                var l = s.lParam.ToInt64();
                // The hit test is a signed low word, so HTERROR (-2) arrives as 0xFFFE and needs
                // the short cast.
                var hit = unchecked((short)(l & 0xFFFF));
                var origin = unchecked((int)(l >> 16 & 0xFFFF));
                // HTERROR together with a button press means the user clicked a window this modal
                // dialog disabled, such as Excel.
                var asks = s.message == WM_SETCURSOR && hit == HTERROR && origin is WM_LBUTTONDOWN or WM_RBUTTONDOWN or WM_MBUTTONDOWN;
                // A message aimed at this dialog's own root, such as one for its WebView child, is
                // not a click away.
                if (asks && GetAncestor(s.hwnd, GA_ROOT) != Handle)
                {
                    // Set before the close is queued, so a second `WM_SETCURSOR` cannot close the window twice.
                    _clickedAway = true;
                    // Close is queued, not called, because the hook runs inside another window's
                    // message dispatch.
                    BeginInvoke(new Action(() => { Log.Info($"{Who}: a click away closed it"); Close(); }));
                }
            }
        }
        catch { /* a hook procedure must not throw into the hook chain */ }
        // The hook chain is always continued, even when the message is consumed or an exception is
        // swallowed.
        return hook is null ? IntPtr.Zero : hook.Next(code, wParam, lParam);
    }

    protected override void OnPageReady()
    {
        // Spec fields are copied first, so the fixed keys below override any field of the same
        // name.
        var init = new Dictionary<string, object>(_spec.Fields)
        {
            ["type"] = "init",
            ["theme"] = ExplorerWindow.ExplorerUsesDarkMode() ? "dark" : "light",
            ["kind"] = _spec.Kind,
            ["title"] = _spec.Title,
            ["glyph"] = _spec.Glyph,
            ["hint"] = _spec.Hint,
            ["okLabel"] = _spec.OkLabel,
        };
        Post(init);
    }

    protected override void OnPageMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "ok":
                // A missing or null answer is "cancelled" - but never in silence.
                {
                    // Clone is needed because m's document is not kept once this handler returns.
                    if (m.TryGetProperty("value", out var v) && v.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
                        _value = v.Clone();
                    else
                        Log.Info($"{Who}: OK came with no answer - read as unanswered, nothing is done");
                    Close();
                    break;
                }
            case "cancel": Close(); break;
            case "preview": OnPreview(m); break;
            default:
                Log.Info($"{Who}: page message '{type}' has no handler");
                break;
        }
    }

    // The page sends its current values as text; the spec's `Preview` turns them into lines to show, which are
    // posted back with the request's id.
    private void OnPreview(JsonElement m)
    {
        // A preview request with no Preview is ignored, and no reply is posted.
        if (_spec.Preview is not { } preview) { Log.Info($"{Who}: a preview was asked of a prompt that has none"); return; }
        // The id is echoed back so the page can match a reply to its latest request and drop stale
        // ones.
        if (!m.TryGetProperty("id", out var idValue) || !idValue.TryGetInt32(out var id)
            || !m.TryGetProperty("values", out var values) || values.ValueKind != JsonValueKind.Object)
        { Log.Info($"{Who}: a preview request did not read - the preview is left as it was"); return; }

        // Names are matched case-insensitively, so "Text" and "text" reach Preview as one key, and
        // the last one read wins.
        var read = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in values.EnumerateObject())
        {
            if (p.Value.ValueKind == JsonValueKind.String) read[p.Name] = p.Value.GetString() ?? "";
            else Log.Info($"{Who}: preview value '{p.Name}' is not text - left out of the preview");
        }

        var text = preview(read);
        Post(new { type = "previewed", id, lines = text.Lines, note = text.Note, bad = text.Bad });
    }

    // ---- The questions asked of a prompt ------------------------------------------------------------------
    // Each returns `null` (or `false`) when there is no answer, so callers treat a non-answer as "do nothing".
    // `unavailable`, when not null, is why there was no answer.

    // A colour, as the `#RRGGBB` the page answered with - or `null` when it did not answer with one.
    internal static string AskColour(string title, string hint, int currentOle, out string unavailable)
    {
        var answer = Show(new Spec
        {
            Kind = "colour",
            Title = title,
            Glyph = "colour",
            Hint = hint,
            BaseSize = new Size(420, 420),
            Fields = { ["current"] = ExcelColor.ToHex(currentOle) },
        });
        unavailable = answer.Unavailable;
        // A null Value with null Unavailable means cancelled, and the caller does nothing.
        if (answer.Value is not { } value) return null;

        var hex = ReadHex(value);
        if (hex != null) return hex;
        Log.Info($"{title}: the colour chooser's answer did not read as #RRGGBB - nothing changed");
        // A malformed answer is reported through unavailable, so the caller can tell it apart from
        // a cancel.
        unavailable = "its answer could not be read";
        return null;
    }

    // A text and a colour asked together, the colour as `#RRGGBB`. Returns `null` when cancelled.
    internal static (string Text, string Colour)? AskTextAndColour(string title, string hint, string label,
        string placeholder, int colourOle, out string unavailable)
    {
        var answer = Show(new Spec
        {
            Kind = "text",
            Title = title,
            Glyph = "colour",
            Hint = hint,
            OkLabel = "Add",
            BaseSize = new Size(440, 560),
            Fields =
            {
                ["label"] = label,
                ["value"] = "",
                ["placeholder"] = placeholder,
                ["colour"] = new { hex = ExcelColor.ToHex(colourOle) },
            },
        });
        unavailable = answer.Unavailable;
        if (answer.Value is not { } v)
            return null;
        // The text must be a non-empty string once trimmed, and the colour must read as #RRGGBB.
        // For example " x " is returned as "x".
        if (v.ValueKind == JsonValueKind.Object
            && v.TryGetProperty("text", out var tv) && tv.ValueKind == JsonValueKind.String
            && (tv.GetString() ?? "").Trim() is { Length: > 0 } t
            && v.TryGetProperty("colour", out var cv)
            && ReadHex(cv) is { } hex)
            return (t, hex);

        Log.Info($"{title}: the prompt's answer did not read as a text and a colour - nothing changed");
        unavailable = "its answer could not be read";
        return null;
    }

    // A question with two answers - the page's OK and its Cancel. Only an answer of `true` confirms.
    internal static bool Confirm(string title, string text, string okLabel, bool defaultCancel, string glyph, out string unavailable)
    {
        var answer = Show(new Spec
        {
            Kind = "message",
            Title = title,
            Glyph = glyph,
            Hint = text,
            OkLabel = okLabel,
            BaseSize = new Size(MessageWidthPx, 220),
            Fields =
            {
                ["cancelLabel"] = "Cancel",
                ["defaultCancel"] = defaultCancel,
                ["fitWidth"] = MessageWidthPx,
            },
        });
        unavailable = answer.Unavailable;
        // A cancel, or anything other than JSON true, never confirms.
        if (answer.Value is not { } value) return false;
        if (value.ValueKind == JsonValueKind.True) return true;

        Log.Info($"{title}: the question's answer did not read as OK - read as not confirmed");
        unavailable = "its answer could not be read";
        return false;
    }

    // A statement, not a question: there is no cancel button.
    internal static void Tell(string title, string text, string glyph, out string unavailable)
    {
        unavailable = Show(new Spec
        {
            Kind = "message",
            Title = title,
            Glyph = glyph,
            Hint = text,
            BaseSize = new Size(MessageWidthPx, 200),
            Fields =
            {
                ["cancelLabel"] = null,
                ["fitWidth"] = MessageWidthPx,
            },
        }).Unavailable;
    }

    // The colour, upper-cased, if it is of the shape `#RRGGBB`, else `null`.
    internal static string ReadHex(JsonElement v)
    {
        if (v.ValueKind != JsonValueKind.String) return null;
        var s = (v.GetString() ?? "").Trim();
        // The length and '#' checks limit the shape to exactly #RRGGBB, whatever else TryParseHex
        // accepts. For example " #a0b1c2 " becomes "#A0B1C2".
        return s.Length == 7 && s[0] == '#' && ExcelColor.TryParseHex(s, out _) ? s.ToUpperInvariant() : null;
    }

    // The width of a message prompt, also sent to the page as its fit width.
    private const int MessageWidthPx = 380;
}
