using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Lanvino;

/// <summary>
/// Settings, as a web page (resources/settings.html): every tab's values, the
/// shortcut map, the colours, the appearance words, the header and footer fields
/// and the format cycles. Commit checks everything first and saves nothing unless
/// all of it is accepted, and every rejection names the tab that holds it.
/// </summary>
internal sealed class SettingsWebDialog : WebDialog
{
    private LanvinoSettings? _imported;

    internal static void Show(string page, System.Windows.Forms.Form? over = null)
    {
        var unavailable = WebViewHealth.Degraded ? WhyUnavailable() : null;
        if (unavailable is null)
        {
            using var dialog = new SettingsWebDialog(page);
            // The dialog is owned by the given form only when that form can still own it;
            // otherwise Excel owns it.
            if (over is not null && !over.IsDisposed && over.Visible)
                dialog.ShowDialog(over);
            else
                ExcelOwner.ShowModal(dialog);
            // The reason is remembered in _lastUnavailable, so WhyUnavailable can report it later
            // even when the runtime itself is healthy.
            unavailable = _lastUnavailable = dialog.Unavailable;
        }
        if (unavailable is null) return;

        // It did not open: say why on the status line, together with the path of
        // the settings file.
        Log.Error($"Settings could not open: {unavailable}");
        try
        {
            // The status line is best effort: a failure here is logged and goes no further.
            StatusBarSafe.Set((Microsoft.Office.Interop.Excel.Application)ExcelDna.Integration.ExcelDnaUtil.Application, "cymelor: Settings could not open (" + unavailable + "). The settings file is " + Settings.Path_);
        }
        catch (Exception e) { Log.Error("Settings: the status line could not say why Settings did not open", e); }
    }

    // Why Settings cannot open: the WebView2 runtime is missing, or the reason the
    // last attempt gave.
    internal static string? WhyUnavailable() =>
        WebViewHealth.Degraded ? "the WebView2 runtime is not available on this PC" : _lastUnavailable;

    private static string? _lastUnavailable;

    /// Which settings TAB covers a feature - so the add-in can open Settings at its
    /// own settings.
    internal static string? PageOfFeature(string? feature)
    {
        if (feature is null) return null;
        // Only the first painter with this feature decides the tab.
        var prefix = PainterRegistry.All.FirstOrDefault(p => p.Feature == feature)?.SettingsPrefix;
        if (prefix is not null && MainTabPages.TryGetValue(prefix, out var page)) return page;
        // Anything else sits on the gdev tab, which only the owner sees.
        return DevAccess.IsOwner ? "gdev" : null;
    }

    /// Which tab a painter's SettingsPrefix belongs on: the three below have pages
    /// of their own. Everything else falls back to the gdev section.
    private static readonly Dictionary<string, string> MainTabPages = new(StringComparer.Ordinal)
    {
        ["trace"] = "trace",
        ["visualise"] = "visualise",
        ["colourformat"] = "formats",
    };

    private SettingsWebDialog(string page) : base("Settings", "settings.html", BaseSize, false, Theme() == "dark") => _startPage = page;

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        // Legend changes while the dialog is open reach the page as a fresh legend.
        Legend.Changed += OnLegendChanged;
    }

    private void OnLegendChanged()
    {
        if (!PageReady || IsDisposed) return;
        // Legend.Changed can fire from another thread, so the post is marshalled to the dialog's
        // thread, and disposal is checked again once it runs there.
        try { BeginInvoke(new Action(() => { if (!IsDisposed) Post(new { type = "legend", legend = LegendPayload() }); })); }
        catch (Exception e) { Log.Error("Settings: the legend could not be refreshed", e); }
    }

    protected override void Dispose(bool disposing)
    {
        // The handler is removed here because the event is static and would otherwise keep the
        // disposed dialog alive.
        if (disposing) Legend.Changed -= OnLegendChanged;
        base.Dispose(disposing);
    }

    protected override void OnPageReady() => SendInit("open", page: _startPage);

    protected override void OnPageMessage(string type, JsonElement m)
    {
        switch (type)
        {
            case "captureKey": OnCaptureKey(m); return;
            case "commit": OnCommit(m); return;
            case "cancel": Close(); return;
            case "export": Export(); return;
            case "import": Import(); return;
            case "openLog": OpenLogFolder(); return;
            case "resetAll": ResetAll(); return;
            case "previewFormats": OnPreviewFormats(m); return;
        }
    }

    protected override void OnPageMessageFailed(string json)
    {
        // Only a failed commit is answered, so the page does not wait on a save that will never
        // come; page "" leaves the tab as it is.
        if (json.Contains("\"commit\""))
            Post(new { type = "refused", message = "Something went wrong saving the settings; the log has the reason.", page = "" });
    }

    /// <summary>The page to open on the first init.</summary>
    private readonly string? _startPage;

    // ================================================================= init
    /// <summary>
    /// Everything the page shows: the settings themselves, the defaults each row
    /// is badged against, the choice descriptions, the shortcut map, the colours,
    /// the cycle lists and the Appearance words.
    /// </summary>
    private void SendInit(string reason, string? page = null)
    {
        // A pending import is shown in place of the live settings until Commit or Reset clears it.
        var src = _imported ?? Settings.Current;
        var defaults = new LanvinoSettings();
        var values = new Dictionary<string, object?>();
        var defaultValues = new Dictionary<string, object?>();
        foreach (var name in Fields)
        {
            var p = Prop(name);
            var d = p.GetValue(defaults);
            var v = p.GetValue(src);
            defaultValues[name] = d;
            // NaN and infinity cannot travel as JSON: send the default instead.
            values[name] = v is double x && (double.IsNaN(x) || double.IsInfinity(x)) ? d : v;
        }
        // The choices each list setting offers, as (value, description) pairs.
        var descriptions = new Dictionary<string, string[][]>
        {
            ["TraceLinesRoute"] = Pairs(TraceLinesStyle.Routes),
            ["TraceLinesAttach"] = Pairs(TraceLinesStyle.Attaches),
            ["TraceLinesRangeEnd"] = Pairs(TraceLinesStyle.RangeEnds),
            ["TraceLinesStroke"] = Pairs(TraceLinesStyle.Strokes),
            ["TraceLinesSourceEnd"] = Pairs(TraceLinesStyle.SourceEnds),
            ["TraceLinesNumberAt"] = Pairs(TraceLinesStyle.NumberAts),
            ["TraceLinesTargetEnd"] = Pairs(TraceLinesStyle.TargetEnds),
            ["TraceLinesAlong"] = Pairs(TraceLinesStyle.Alongs),
            ["TraceLinesMotion"] = Pairs(TraceLinesStyle.Motions),
            ["TraceLinesColour"] = Pairs(TraceLinesStyle.Colours),
            ["PeekGridlines"] = Pairs(PeekGridlines),
            ["ExplorerPark"] = Pairs(ExplorerPark.Modes),
        };
        var commands = CommandRegistry.All.Where(cmd => DevAccess.Allows(cmd.Id)).Select(cmd =>
        {
            var key = KeyCodes.Canonical(StoredKey(cmd));
            var def = KeyCodes.Canonical(cmd.DefaultKey);
            // A command the ribbon shows under another label names that label too.
            var ribbonLabel = Ribbon.LabelFor(cmd.Id);
            var label = ribbonLabel is not null && !string.Equals(ribbonLabel, cmd.Label, StringComparison.Ordinal)
                ? $"{cmd.Label} (ribbon: {ribbonLabel})"
                : cmd.Label;
            return new
            {
                id = cmd.Id, label, help = cmd.Help,
                key,
                keyLabel = key is { Length: > 0 } ? KeyCodes.Describe(key) : "",
                defaultKey = def,
                defaultKeyLabel = def is { Length: > 0 } ? KeyCodes.Describe(def) : "",
                // A command without a ribbon group keeps the flat page.
                group = Ribbon.GroupOf(cmd.Id) is { } group ? new { index = group.Item1, label = group.Item2 } : null,
            };
        }).ToList();
        var isDev = DevAccess.IsOwner;
        // Colours on the gdev tab are sent only to the owner, matching the commit, which ignores
        // them for anyone else.
        var colours = ColorRows().Where(row => isDev || row.Page != "gdev").Select(row =>
        {
            var def = DefaultColorOf(row.Entry, row.Color);
            // For an imported bundle, a colour that is missing or not valid hex shows as the
            // default. Without an import, the effective colour from the painter is shown.
            var stored = _imported is null ? row.Color
                       : _imported.Colors.TryGetValue(row.Entry, out var hex) && ExcelColor.TryParseHex(hex, out var c) ? c : def;
            return new { key = row.Key, page = row.Page, entry = row.Entry, name = row.Name, value = ExcelColor.ToHex(stored), defaultValue = ExcelColor.ToHex(def) };
        }).ToList();
        // An empty stored cycle means the default, as it is saved on commit.
        static string[] Or(List<string> stored, string[] fallback) => stored.Count > 0 ? stored.ToArray() : fallback;
        var fontEntries = PainterRegistry.All.FirstOrDefault(p => p.SettingsPrefix == "colourformat")?.Entries.Invoke().Select(e => e.Item2).ToArray();
        var cycles = new object[]
        {
            Cycle(src, "num", "formats", "Number format cycle", "number_format_cycle", "format", Or(src.NumberFormatCycle, NumberFormats.DefaultNumberCycle), NumberFormats.DefaultNumberCycle),
            Cycle(src, "pct", "formats", "Percent format cycle", "percent_format_cycle", "format", Or(src.PercentFormatCycle, NumberFormats.DefaultPercentCycle), NumberFormats.DefaultPercentCycle),
            Cycle(src, "date", "formats", "Date format cycle", "date_format_cycle", "format", Or(src.DateFormatCycle, NumberFormats.DefaultDateCycle), NumberFormats.DefaultDateCycle),
            Cycle(src, "font", "formats", "Font colour cycle", "font_color_cycle", "colour", Or(src.FontColorCycle, NumberFormats.DefaultFontCycle), NumberFormats.DefaultFontCycle, fontEntries)
        };
        var ui = UiKeys.ToDictionary(k => k.Key, k => UiValue(src, k.Key, k.Fallback));
        var uiOptions = UiKeys.ToDictionary(k => k.Key, k => k.Fallback);
        Post(new
        {
            type = "init",
            reason,
            page,
            isDev,
            theme = ui["theme"],
            path = Settings.Path_,
            loadFailed = Settings.LoadFailed,
            unreadableCopy = Settings.UnreadableCopy,
            imported = _imported is not null,
            values,
            defaults = defaultValues,
            descriptions,
            commands,
            colours,
            cycles,
            ui,
            uiOptions,
            legend = LegendPayload(),
            headerFooter = isDev ? HeaderFooterPayload(src) : null,
            previews = TraceLinesStyle.PreviewInks(),
        });
    }

    /// <summary>One cycle of the Formats page.</summary>
    private static object Cycle(LanvinoSettings src, string id, string page, string title, string commandId, string kind, string[] entries, string[] defaults, string[]? labels = null)
    {
        var cmd = CommandRegistry.ById(commandId);
        var key = cmd is null ? "" : Settings.KeyFor(src, cmd);
        return new
        {
            id, page, title, kind, entries, defaults, labels,
            key = key.Length > 0 ? KeyCodes.Describe(key) : "",
            owner = Ribbon.LabelFor(commandId) ?? "",
        };
    }

    /// <summary>The Formats page's sample values for a cycle's KIND.</summary>
    private static (double Value, string Display)[] PreviewSamples(string kind) => kind switch
    {
        "pct" => [(0.1234, "0.1234"), (-0.05, "-0.05"), (0.0, "0")],
        // Today's date.
        "date" => [(DateTime.Today.ToOADate(), "today")],
        _ => [(1234567.891, "1234567.891"), (-1234567.891, "-1234567.891"), (0.0, "0")],
    };

    /// <summary>
    /// Each requested cycle entry rendered with Excel's TEXT over its kind's sample
    /// values, so the page shows it the way a cell would. An entry TEXT refuses
    /// comes back refused, and Commit refuses to save such an entry (see
    /// <see cref="RefusedFormats"/>).
    /// </summary>
    private void OnPreviewFormats(JsonElement m)
    {
        var id = m.TryGetProperty("id", out var v) && v.TryGetInt32(out var n) ? n : 0;
        var items = new List<object>();
        if (m.TryGetProperty("items", out var arr) && arr.ValueKind == JsonValueKind.Array)
            foreach (var it in arr.EnumerateArray())
            {
                var kind = it.TryGetProperty("kind", out var k) ? k.GetString() ?? "num" : "num";
                var format = it.TryGetProperty("format", out var f) ? f.GetString() ?? "" : "";
                items.Add(PreviewOf(kind, format));
            }
        Post(new { type = "formatPreview", id, items });
    }

    private static object PreviewOf(string kind, string format)
    {
        var samples = PreviewSamples(kind);
        var texts = new List<string>();
        var refused = false;
        string? unread = null;
        foreach (var (sample, _) in samples)
        {
            var render = ExcelText.Render(sample, format);
            // Both loops stop at the first sample that fails, so refused and unread are never both
            // set, and samples is sent only when every sample rendered.
            if (render.Refused) { refused = true; break; }       // one refusal is the verdict
            if (render.Text == null) { unread = render.Unread ?? "no answer"; break; }
            texts.Add(render.Text);
        }
        if (unread != null) Log.Warn($"Settings: the preview of format '{format}' could not be drawn ({unread})");
        return new
        {
            kind, format, refused,
            unread,
            samples = refused || unread != null ? null
                : samples.Select((s, x) => new { label = s.Display, output = texts[x] }).ToArray(),
        };
    }

    /// <summary>
    /// The cycle entries being added that Excel's TEXT refuses over the kind's
    /// sample values (<see cref="PreviewSamples"/>). An entry already in
    /// <paramref name="stored"/> or among the built-in defaults is not tested.
    /// </summary>
    private static List<string> RefusedFormats(string kind, List<string> entries, List<string> stored, string[] defaults)
    {
        var refused = new List<string>();
        // Entries already stored or among the defaults are skipped, so an old entry that TEXT
        // would now refuse still saves; Distinct means a line repeated in the cycle is tested and
        // reported once.
        foreach (var text in entries.Where(e => !stored.Contains(e, StringComparer.Ordinal) && !defaults.Contains(e, StringComparer.Ordinal)).Distinct())
            foreach (var (sample, _) in PreviewSamples(kind))           // one refusal is the verdict
            {
                var render = ExcelText.Render(sample, text);
                if (render.Refused)
                {
                    refused.Add(text);
                    break;
                }
                if (render.Text == null)
                {
                    // TEXT gave no answer: the entry is saved unchecked, and logged.
                    Log.Warn($"Settings: format '{text}' saved unchecked - {render.Unread}");
                    // A null Text without Refused is treated as no verdict: the entry is neither
                    // refused nor tested against the remaining samples.
                    break;
                }
            }
        // If TEXT refuses a built-in default too, its refusals cannot be trusted:
        // the entries are saved unchecked instead, with the reason logged.
        if (refused.Count > 0 && defaults.Length > 0 && ExcelText.Render(PreviewSamples(kind)[0].Value, defaults[0]).Refused)
        {
            Log.Warn($"Settings: Excel's TEXT refuses the built-in format '{defaults[0]}' too, so its refusal of {string.Join(", ", refused)} is unread here - saved unchecked");
            refused.Clear();
        }
        return refused;
    }

    private static string UiValue(LanvinoSettings s, string key, string fallback)
    {
        var options = UiKeys.First(k => k.Key == key).Values;
        // A stored word is matched case-insensitively and sent lower-cased. The commit compares
        // exactly, so a value like "Dark" is read as "dark".
        return s.ExplorerUi.TryGetValue(key, out var v) && options.Contains(v, StringComparer.OrdinalIgnoreCase) ? v.ToLowerInvariant() : fallback;
    }

    /// <summary>
    /// The stored appearance as a plain word ("light"/"dark"), read before the page
    /// exists.
    /// </summary>
    private static string Theme() => UiValue(Settings.Current, "theme", "light");

    private static object LegendPayload()
    {
        var (title, heading, footnote, sections) = Legend.ForSettings();
        var isDev = DevAccess.IsOwner;
        // Sections on the gdev tab reach only the owner.
        return new
        {
            title, heading, footnote,
            sections = sections.Select(s => (Section: s, Page: PageOfFeature(s.Feature) ?? "gdev"))
                .Where(x => isDev || x.Page != "gdev")
                .Select(x => new
                {
                    pageOf = x.Page,
                    painter = x.Section.Painter,
                    heading = x.Section.Title,
                    painted = x.Section.Painted,
                    note = x.Section.Note,
                    rows = x.Section.Rows.Select(r => new { key = r.Key, color = ExcelColor.ToHex(r.Color), label = r.Label, count = r.Count }),
                }).ToList(),
        };
    }

    /// <summary>
    /// The header/footer placeholder fields and each band's templates, with the
    /// built-in defaults so the page can mark what differs.
    /// </summary>
    private static object HeaderFooterPayload(LanvinoSettings src) => new
    {
        fields = HfFieldsPayload(Settings.HeaderFooterFields(src)),
        header = Settings.HeaderFooterTemplates(src, HeaderFooter.Band.Header),
        footer = Settings.HeaderFooterTemplates(src, HeaderFooter.Band.Footer),
        defaults = new
        {
            fields = HfFieldsPayload(Settings.DefaultHeaderFooterFields()),
            header = Settings.DefaultHeaderFooterTemplates(HeaderFooter.Band.Header),
            footer = Settings.DefaultHeaderFooterTemplates(HeaderFooter.Band.Footer),
        },
    };

    /// <summary>
    /// The page's placeholder fields and band templates. Names must be legal and
    /// unique; a set identical to the defaults is stored empty.
    /// </summary>
    private static void CommitHeaderFooter(JsonElement hf, LanvinoSettings next, List<(string Page, string Message)> problems)
    {
        var fields = new List<HeaderFooterField>();
        if (hf.TryGetProperty("fields", out var list) && list.ValueKind == JsonValueKind.Array)
            foreach (var item in list.EnumerateArray())
            {
                var name = (item.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "").Trim();
                var label = (item.TryGetProperty("label", out var l) ? l.GetString() ?? "" : "").Trim();
                if (name.Length == 0) continue;
                if (!HeaderFooter.IsLegalName(name))
                    problems.Add(("gdev", $"Headers & Footers: ‘{name}’ cannot be a placeholder. Use letters, digits and underscores, starting with a letter, and not a cell reference (A1, XFD5)."));
                // An illegal name is still added, so the duplicate check below also sees it; the
                // save fails anyway. A blank label falls back to the name.
                fields.Add(new HeaderFooterField { Name = name, Label = label.Length > 0 ? label : name });
            }
        // Names are unique case-insensitively: "Total" and "total" clash.
        foreach (var twice in fields.GroupBy(f => f.Name, StringComparer.OrdinalIgnoreCase).Where(x => x.Count() > 1))
            problems.Add(("gdev", $"Headers & Footers: ‘{twice.Key}’ is used twice. Placeholder names must be unique."));

        var header = Band("header");
        var footer = Band("footer");
        var defaultFields = Settings.DefaultHeaderFooterFields();
        // Fields are compared in order and case-sensitively, so reordering or relabelling the
        // defaults counts as a change and is stored in full. This branch returns before the
        // rejected names are looked at, but the problems list already holds them.
        if (fields.Count == defaultFields.Count
            && fields.Zip(defaultFields, (a, b) => a.Name == b.Name && a.Label == b.Label).All(x => x)
            && Same(header, Settings.DefaultHeaderFooterTemplates(HeaderFooter.Band.Header))
            && Same(footer, Settings.DefaultHeaderFooterTemplates(HeaderFooter.Band.Footer)))
        {
            next.HeaderFooterFields = new List<HeaderFooterField>();
            next.HeaderFooterTemplates = new Dictionary<string, string>();
            return;
        }

        next.HeaderFooterFields = fields;
        var templates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var section in HfSections)
        {
            templates["header." + section] = header[section];
            templates["footer." + section] = footer[section];
        }
        // Template keys other than the three of each band are carried over from next, so only
        // header.* and footer.* are replaced.
        foreach (var kv in next.HeaderFooterTemplates)
            if (!templates.ContainsKey(kv.Key)) templates[kv.Key] = kv.Value;
        next.HeaderFooterTemplates = templates;

        Dictionary<string, string> Band(string band)
        {
            var texts = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (var part in HfSections)
                texts[part] = hf.TryGetProperty(band, out var b) && b.ValueKind == JsonValueKind.Object
                              && b.TryGetProperty(part, out var t) && t.ValueKind == JsonValueKind.String
                    ? t.GetString() ?? ""
                    : "";
            return texts;
        }

        bool Same(Dictionary<string, string> a, Dictionary<string, string> b) =>
            HfSections.All(s => string.Equals(a[s], b.TryGetValue(s, out var v) ? v : "", StringComparison.Ordinal));
    }

    private static System.Reflection.PropertyInfo Prop(string name) =>
        typeof(LanvinoSettings).GetProperty(name) ?? throw new InvalidOperationException("no setting " + name);

    /// <summary>A command's key as stored: in the imported bundle while one is pending.</summary>
    private string StoredKey(CommandDef cmd) =>
        _imported is not null ? Settings.KeyFor(_imported, cmd) : Settings.KeyFor(cmd);

    /// <summary>
    /// A key pressed on the page for a command: refused when it cannot be bound
    /// or is Excel's undo/redo, otherwise described with the command that holds it.
    /// </summary>
    private void OnCaptureKey(JsonElement m)
    {
        var id = m.GetProperty("id").GetString() ?? "";
        var ctrl = m.GetProperty("ctrl").GetBoolean();
        var shift = m.GetProperty("shift").GetBoolean();
        var alt = m.GetProperty("alt").GetBoolean();
        var code = (System.Windows.Forms.Keys)m.GetProperty("keyCode").GetInt32();
        var key = KeyCodes.FromKeyEvent(new System.Windows.Forms.KeyEventArgs(code
            | (ctrl ? System.Windows.Forms.Keys.Control : System.Windows.Forms.Keys.None)
            | (shift ? System.Windows.Forms.Keys.Shift : System.Windows.Forms.Keys.None)
            | (alt ? System.Windows.Forms.Keys.Alt : System.Windows.Forms.Keys.None)));
        string? refusal = null;
        if (key is null)
            refusal = !ctrl && !alt && (code < System.Windows.Forms.Keys.F1 || code > System.Windows.Forms.Keys.F12)
                ? "Include Ctrl or Alt, or use a function key: a bare key would swallow that key everywhere in Excel."
                : "That key can’t be bound. Letters, digits, F1–F12, arrows and the named keys can.";
        else if (key == KeyCodes.Canonical("^z") || key == KeyCodes.Canonical("^y"))
            refusal = "Ctrl+Z and Ctrl+Y stay Excel’s undo and redo.";
        if (refusal is not null)
        {
            Post(new { type = "keyResult", id, ok = false, key = "", keyLabel = "", message = refusal, holder = (object?)null, excelUse = "" });
            return;
        }

        var onPage = PageKeys(m);
        // The holder is looked up against the keys the page currently shows, not the saved ones,
        // so bindings that are still unsaved count too.
        var holder = CommandRegistry.HolderOf(key, id, c => onPage.TryGetValue(c.Id, out var k) ? k : "");
        Post(new
        {
            type = "keyResult", id, ok = true, key,
            keyLabel = KeyCodes.Describe(key),
            message = "",
            holder = holder is null ? null : new { id = holder.Id, label = holder.Label },
            excelUse = KeyCodes.ExcelUse(key) ?? "",
        });
    }

    /// <summary>The shortcut text the page shows for each command id.</summary>
    private static Dictionary<string, string> PageKeys(JsonElement m)
    {
        var keys = new Dictionary<string, string>(StringComparer.Ordinal);
        if (m.TryGetProperty("keys", out var k) && k.ValueKind == JsonValueKind.Object)
            foreach (var p in k.EnumerateObject())
                keys[p.Name] = p.Value.GetString() ?? "";
        return keys;
    }

    // ================================================================= commit
    /// <summary>
    /// Validate WHOLESALE before touching anything: every tab’s values, the shortcut
    /// map, the format cycles. Only then fold them into the Settings that will be
    /// published - so a rejected field cannot lose an already-accepted one, and a
    /// partly-changed file cannot reach disk by accident.
    /// </summary>
    private void OnCommit(JsonElement m)
    {
        var close = m.TryGetProperty("close", out var o) && o.ValueKind == JsonValueKind.True;
        // The commit edits a copy of the pending import, or of the current settings, so a refusal
        // leaves both untouched.
        var next = Settings.Copy(_imported ?? Settings.Current);
        var problems = new List<(string Page, string Message)>();

        // -------- the as-shown values
        if (m.TryGetProperty("values", out var vals) && vals.ValueKind == JsonValueKind.Object)
            foreach (var name in Fields)
            {
                if (!vals.TryGetProperty(name, out var v)) continue;
                var p = Prop(name);
                // A value of the wrong JSON kind is ignored silently, except for an int that is
                // not whole; that one is reported against its tab.
                if (p.PropertyType == typeof(bool) && v.ValueKind is JsonValueKind.True or JsonValueKind.False) p.SetValue(next, v.GetBoolean());
                else if (p.PropertyType == typeof(int) && WholeNumber(v, out var i)) p.SetValue(next, i);
                else if (p.PropertyType == typeof(double) && v.ValueKind == JsonValueKind.Number) p.SetValue(next, v.GetDouble());
                else if (p.PropertyType == typeof(string) && v.ValueKind == JsonValueKind.String) p.SetValue(next, v.GetString());
                else if (p.PropertyType == typeof(int)) problems.Add((PageOfField(name), $"{name}: not a whole number"));
            }

        // The undo settings are meaningless at zero - it would record nothing - so
        // they are rejected rather than quietly corrected.
        if (next.UndoMaxEntries <= 0 || next.UndoMemoryBudgetMB <= 0)
            problems.Add(("behaviour", "Undo: Actions kept and Memory ceiling must each be a whole number above zero."));

        // -------- shortcuts (blank = none; Excel's Ctrl+Z/Y and two actions on
        //          one key are both refused)
        var declared = PageKeys(m);
        foreach (var cmd in CommandRegistry.All)
            if (declared.TryGetValue(cmd.Id, out var text))
            {
                var key = KeyCodes.Canonical(text);
                if (key == KeyCodes.Canonical("^z") || key == KeyCodes.Canonical("^y"))
                    problems.Add(("keys", $"“{cmd.Label}”: Ctrl+Z and Ctrl+Y stay Excel’s undo and redo."));
                else if (key == KeyCodes.Canonical(cmd.DefaultKey)) { next.Shortcuts.Remove(cmd.Id); next.ClashUnbound.Remove(cmd.Id); }
                else if (key != KeyCodes.Canonical(StoredKey(cmd))) next.Shortcuts[cmd.Id] = key;
            }
        // Duplicates are checked on next after every override above is applied, so a swap of two
        // keys inside one commit is not reported as a clash. Commands HeldBack are skipped, and so
        // are commands with no key.
        var duplicates = CommandRegistry.All.Where(cmd => !DevAccess.HeldBack(cmd.Id))
            .Select(cmd => (Cmd: cmd, Canon: KeyCodes.Canonical(Settings.KeyFor(next, cmd)))).Where(x => x.Canon.Length > 0)
            .GroupBy(x => x.Canon).Where(g => g.Count() > 1);
        foreach (var g in duplicates)
            problems.Add(("keys", $"{KeyCodes.Describe(g.Key)} is on " + string.Join(" and ", g.Select(x => $"“{x.Cmd.Label}”")) + "."));

        // -------- every row on every tab (see ColorRows - one source for both);
        //          a gdev-only colour is ignored unless the owner is editing
        var isDev = DevAccess.IsOwner;
        if (m.TryGetProperty("colours", out var cols) && cols.ValueKind == JsonValueKind.Object)
            foreach (var (key, page, entry, name, color) in ColorRows())
            {
                if (!isDev && page == "gdev") continue;
                if (!cols.TryGetProperty(entry, out var cv) || cv.GetString() is not string text) continue;
                if (!ExcelColor.TryParseHex(text, out var rgb)) problems.Add((page, $"{name}: not a colour ({text})"));
                else if (rgb == DefaultColorOf(entry, color)) next.Colors.Remove(entry);
                else next.Colors[entry] = ExcelColor.ToHex(rgb);
            }

        // -------- Appearance
        if (m.TryGetProperty("ui", out var ui) && ui.ValueKind == JsonValueKind.Object)
            foreach (var (key, fallback, values) in UiKeys)
            {
                if (!ui.TryGetProperty(key, out var v)) continue;
                var t = v.ValueKind switch
                {
                    JsonValueKind.True => "true",
                    JsonValueKind.False => "false",
                    JsonValueKind.String => v.GetString() ?? "",
                    _ => "",
                };
                if (!values.Contains(t, StringComparer.Ordinal)) problems.Add((PageOfUiKey(key), $"{key}: not one of {string.Join(", ", values)} ({t})"));
                else if (t != UiValue(next, key, fallback)) next.ExplorerUi[key] = t;
            }

        // -------- Headers & Footers (owner only)
        if (isDev && m.TryGetProperty("hf", out var hf) && hf.ValueKind == JsonValueKind.Object)
            CommitHeaderFooter(hf, next, problems);

        // -------- the four cycles. Blank lines are dropped, and a list identical
        // to the default is stored EMPTY
        var num = CycleLines("num");
        var pct = CycleLines("pct");
        var date = CycleLines("date");
        var font = CycleLines("font");
        // Any kind's entry TEXT refuses fails the save - see RefusedFormats: a
        // built-in default is exempt, already-stored entries stay.
        foreach (var (kind, page, entries, stored, defaults) in new[]
        {
            ("num", "Number", num, next.NumberFormatCycle, NumberFormats.DefaultNumberCycle),
            ("pct", "Percent", pct, next.PercentFormatCycle, NumberFormats.DefaultPercentCycle),
            ("date", "Date", date, next.DateFormatCycle, NumberFormats.DefaultDateCycle),
        })
        {
            if (entries is null) continue;
            var refused = RefusedFormats(kind, entries, stored, defaults);
            if (refused is { Count: > 0 }) problems.Add(("formats", $"{page} format cycle: Excel can’t read " + string.Join(", ", refused.Select(x => $"‘{x}’")) + "."));
        }
        // Font entries are checked only with TryParseColour and never with TEXT, so they are left
        // out of the loop above.
        var fontBad = font is null ? new List<string>() : font.Where(x => !NumberFormats.TryParseColour(x, out _, out _)).ToList();
        if (fontBad.Count > 0) problems.Add(("formats", "Font colour cycle: not a colour: " + string.Join(", ", fontBad) + ". Use #RRGGBB (e.g. #0000FF) or auto."));
        // A cycle the page did not send (null) keeps its stored list; one equal to the default is
        // stored as [], which the init reads back as the default through Or.
        if (num is not null) next.NumberFormatCycle = SameAsDefault(num, NumberFormats.DefaultNumberCycle) ? [] : num;
        if (pct is not null) next.PercentFormatCycle = SameAsDefault(pct, NumberFormats.DefaultPercentCycle) ? [] : pct;
        if (date is not null) next.DateFormatCycle = SameAsDefault(date, NumberFormats.DefaultDateCycle) ? [] : date;
        if (font is not null) next.FontColorCycle = SameAsDefault(font, NumberFormats.DefaultFontCycle) ? [] : font;

        // -------- refuse WHOLESALE, and move the page to the problems
        if (problems.Count > 0)
        {
            Post(new { type = "refused", message = problems[0].Message, page = problems[0].Page });
            Alert("Nothing was saved", string.Join("\n", problems.Select(p => $"• {p.Message}")), null);
            return;
        }

        // The keys are captured before Commit so that AfterPublish can unbind keys that were live
        // under the old settings.
        var previousKeys = CommandRegistry.AllPossibleKeys().ToList();
        // exportedSelection is true only when an import is pending. Reset passes true as well.
        var wrote = Settings.Commit(next, exportedSelection: _imported is not null);
        // A failure while re-applying is logged, and the commit still counts as done: _imported is
        // cleared and the page is re-initialised.
        try { AfterPublish(previousKeys); }
        catch (Exception e) { Log.Error("Settings: re-applying after a save failed", e); }
        _imported = null;

        // The dialog closes straight away only when the file was written. If writing failed, the
        // "not saved" alert closes it afterwards instead, so the user sees why.
        if (wrote && close) { Close(); return; }       // saved, and asked to close

        SendInit("applied");
        // Settings.Commit returning false still leaves next in force for this session, as NotSaved
        // tells the user.
        if (!wrote) NotSaved(then: close ? new Action(Close) : null);

        // A cycle's lines as the page sent them, trimmed, blanks dropped; null when
        // the page sent no such cycle.
        List<string>? CycleLines(string id) =>
            m.TryGetProperty("cycles", out var all) && all.ValueKind == JsonValueKind.Object
            && all.TryGetProperty(id, out var lines) && lines.ValueKind == JsonValueKind.Array
                ? lines.EnumerateArray().Select(x => (x.GetString() ?? "").Trim()).Where(x => x.Length > 0).ToList()
                : null;
    }

    // ================================================================= validation helpers

    /// <summary>JSON's one representation of "12" vs "12.5": read it as an int or say so.</summary>
    private static bool WholeNumber(JsonElement v, out int n)
    {
        n = 0;
        if (v.ValueKind == JsonValueKind.Number)
        {
            if (v.TryGetInt32(out n)) return true;
            var d = v.GetDouble();
            // A double such as 12.0 is accepted when it is within 1e-9 of a whole value and below
            // int.MaxValue. For example, 12.0000000001 gives 12, while 12.5 is refused.
            if (Math.Abs(d - Math.Round(d)) < 1e-9 && Math.Abs(d) < int.MaxValue) { n = (int)Math.Round(d); return true; }
            return false;
        }
        // A numeric string such as " 12 " is also accepted, parsed with the invariant culture
        // after trimming.
        return v.ValueKind == JsonValueKind.String && int.TryParse((v.GetString() ?? "").Trim(), System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out n);
    }

    // ================================================================= import / export / reset

    private void Export() => ExportDialog();

    private void Import()
    {
        var picked = PickImport();
        if (picked is null) return;
        _imported = picked;     // shown now, saved on Commit
        SendInit("imported");
    }

    /// <summary>Reset ALL settings, confirmed.</summary>
    private void ResetAll()
    {
        Confirm("Reset every setting?", ResetAllQuestion, "Reset", destructive: true, DoResetAll);
    }

    private void DoResetAll()
    {
        var previousKeys = CommandRegistry.AllPossibleKeys().ToList();
        // The reset saves a fresh LanvinoSettings and drops any pending import. The keys
        // captured first let AfterPublish unbind the old shortcuts.
        var wrote = Settings.Commit(new LanvinoSettings(), exportedSelection: true);
        Log.Info("Settings reset to defaults");
        _imported = null;
        AfterPublish(previousKeys);
        SendInit("reset");
        if (!wrote) NotSaved();
    }

    // ================================================================= small maps

    private static string PageOfUiKey(string key) => key is "theme" or "density" or "detectTheme" ? "appearance" : "trace";

    private static string PageOfField(string name) => name.StartsWith("Undo", StringComparison.Ordinal) ? "behaviour" : "trace";
    internal const string ResetAllQuestion =
        "Reset EVERY cymelor setting to its default?\r\n\r\n" +
        "That is everything in the settings file: shortcuts, colours, the four format cycles, the header and footer fields and layout, the Explorer's" +
        " appearance, trace options and window position, how Trace Lines and Peek look, Alt+click sheet switching, the Ctrl+Z takeover and the undo history size." +
        " It takes effect now, whatever you press afterwards.";

    /// <summary>
    /// Every colour, as every tab shows it: the painter's settings name, which tab
    /// holds it, the stored key, the name on screen and the effective colour.
    /// </summary>
    internal static IEnumerable<(string Key, string Page, string Entry, string Name, int Color)> ColorRows()
    {
        foreach (var p in PainterRegistry.InSettingsOrder)
            foreach (var (entry, name) in p.SettingsEntries())
                yield return (p.SettingsName, PageOfFeature(p.Feature) ?? "gdev", p.SettingsPrefix + "." + entry, name, p.ColorFor(entry));
    }

    /// <summary>
    /// A colour's built-in default: the effective colour with the stored value
    /// taken out for the moment of reading it.
    /// </summary>
    internal static int DefaultColorOf(string key, int effective)
    {
        // With no stored value the effective colour already is the default, so nothing needs
        // taking out.
        if (!Settings.Current.Colors.TryGetValue(key, out var stored)) return effective;
        // The stored colour is removed only while ColorRows is read, so the painter reports its
        // built-in colour; the finally puts it back even if enumeration throws. Settings.Current
        // is changed in place here, so nothing else may read it between the remove and the
        // restore.
        Settings.Current.Colors.Remove(key);
        try
        {
            foreach (var row in ColorRows())
                if (row.Entry == key) return row.Color;
            return effective;
        }
        finally { Settings.Current.Colors[key] = stored; }
    }

    /// <summary>
    /// The comparison is by position and case-sensitive: the same formats in another order are not
    /// the default.
    /// </summary>
    internal static bool SameAsDefault(List<string> lines, string[] defaults) =>
        lines.Count == defaults.Length && !lines.Where((l, i) => !string.Equals(l, defaults[i], StringComparison.Ordinal)).Any();

    private void NotSaved(Action? then = null) => Alert(
        "Settings were not saved",
        $"Settings could not be written to\n{Settings.Path_}\n\nThey are active for this session but will be lost when Excel closes. The log has the reason.",
        then: then);

    /// <summary>
    /// Brings the rest of the add-in to the published settings: shortcuts, the
    /// Explorer, the theme, the trace views, the ribbon and the legend.
    /// </summary>
    internal static void AfterPublish(List<string> previousKeys)
    {
        AddIn.ReapplyShortcuts(previousKeys);
        try { ExplorerWindow.ParkSettingsChanged(); }
        catch (Exception e) { Log.Error("Settings: the Explorer could not take the new park setting", e); }
        try { ExplorerWindow.AppearanceChanged(null); }
        catch (Exception e) { Log.Error("Settings: the open Explorer windows could not take the new appearance", e); }
        UiTheme.Announce(null);
        try { TraceFollow.ReconcileWithSettings(); }
        catch (Exception e) { Log.Error("Settings: the running trace views could not be brought to the published list", e); }
        Ribbon.RefreshAll();
        Legend.RefreshIfOpen();
        TraceFollow.Resettle();
    }

    // ================================================================= export / import dialogs

    /// <summary>Writes the settings to a file the user picks.</summary>
    private void ExportDialog()
    {
        using var dialog = new System.Windows.Forms.SaveFileDialog
        {
            Title = "Export settings",
            Filter = "cymelor settings (*.json)|*.json|All files (*.*)|*.*",
            FileName = "cymelor-settings.json",
        };
        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return;
        if (!Settings.ExportTo(dialog.FileName)) Alert("Export failed", "The settings could not be written to that file. The log has the reason.", null);
    }

    /// <summary>Reads settings from a file the user picks; null when none was read.</summary>
    private LanvinoSettings? PickImport()
    {
        using var dialog = new System.Windows.Forms.OpenFileDialog
        {
            Title = "Import settings",
            Filter = "cymelor settings (*.json)|*.json|All files (*.*)|*.*",
        };
        if (dialog.ShowDialog(this) != System.Windows.Forms.DialogResult.OK) return null;
        var settings = Settings.ReadFile(dialog.FileName);
        if (settings is null) Alert("Import failed", "That file could not be read as cymelor settings — nothing changed. The log has the reason.", null);
        return settings;
    }

    // ================================================================= log folder

    internal static void OpenLogFolder()
    {
        try
        {
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Log.LogPath)!);
            // Explorer opens the folder with the log file selected. The folder is created first,
            // so this works even before any log has been written.
            System.Diagnostics.Process.Start("explorer.exe", $"/select,\"{Log.LogPath}\"");
        }
        catch (Exception e) { Log.Error("Could not open the log folder", e); }
    }

    /// <summary>The dialog's fixed size.</summary>
    private static readonly System.Drawing.Size BaseSize = new(980, 720);

    private static readonly string[] Fields =
    [
        "TraceLinesRoute", "TraceLinesCornerRadius", "TraceLinesAttach", "TraceLinesStopShort", "TraceLinesRangeEnd",
        "TraceLinesStroke", "TraceLinesWidth", "TraceLinesHalo", "TraceLinesColour", "TraceLinesSourceEnd",
        "TraceLinesNumberAt", "TraceLinesTargetEnd", "TraceLinesAlong", "TraceLinesMotion", "TraceLinesSpeed",
        "TraceLinesDimOnHover", "FormulaBarHighlight",
        "PeekZoom", "PeekRows", "PeekCols", "PeekLabelWidth", "PeekSmartHeadings", "PeekGridlines",
        // Behaviour.
        "AltClickSheetNav", "AltWheelScroll", "CtrlAltWheelTabs", "KeepExcelActive", "TakeOverNameManager", "ShadowUndoTakeover",
        "UndoMaxEntries", "UndoMemoryBudgetMB",
        "ExplorerPark",
    ];

    // The peek gridline choices.
    private static readonly (string Label, string Value)[] PeekGridlines = [("sheet", "As the peeked sheet shows them"), ("on", "Always on")];

    /// <summary>The Appearance and trace words kept in the Explorer settings: key, default and allowed values. Values lower-cased on save.</summary>
    private static readonly (string Key, string Fallback, string[] Values)[] UiKeys =
    [
        ("theme", "light", ["light", "dark"]),
        ("density", "comfortable", ["comfortable", "compact"]),
        ("detectTheme", "false", ["true", "false"]),
        ("maxDepth", "1", Enumerable.Range(1, 20).Select(d => d.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray()),
        ("crossSheet", "true", ["true", "false"]),
        ("collapseRanges", "true", ["true", "false"]),
        ("mirrorFormat", "true", ["true", "false"]),
        ("excelArgNames", "true", ["true", "false"]),
    ];

    /// <summary>The three header/footer bands, in the order the page lists them.</summary>
    private static readonly string[] HfSections = ["left", "centre", "right"];

    /// <summary>A list of pairs as the JSON arrays the page expects.</summary>
    internal static string[][] Pairs((string A, string B)[] list) => list.Select(c => new[] { c.A, c.B }).ToArray();

    internal static object HfFieldsPayload(List<HeaderFooterField> f) => f.Select(x => new { name = x.Name, label = x.Label }).ToList();
}
