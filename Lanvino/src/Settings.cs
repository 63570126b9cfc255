using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvino;

/// <summary>
/// The settings in force (<see cref="Current"/>) and their file, %APPDATA%\Lanvino\settings.json.
/// A file that cannot be read leaves the defaults in force and is copied aside before anything
/// is written over it.
/// </summary>
internal static class Settings
{
    internal static LanvinoSettings Current { get; private set; } = new LanvinoSettings();

    internal static readonly string Path_ = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Lanvino", "settings.json");

    /// <summary>True when the file was there but could not be read this session.</summary>
    internal static bool LoadFailed { get; private set; }

    /// <summary>Where the unreadable file was copied aside; null when none was.</summary>
    internal static string? UnreadableCopy { get; private set; }

    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    internal static void Load()
    {
        LoadFailed = false;
        UnreadableCopy = null;
        var read = File.Exists(Path_) ? ReadFile(Path_) : new LanvinoSettings();
        if (read is null)
        {
            LoadFailed = true;
            var aside = Path_ + ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            try { File.Copy(Path_, aside, true); UnreadableCopy = aside; }
            catch (Exception e) { Log.Error("Settings: the unreadable file could not be copied aside", e); }
            Log.Warn($"Settings: {Path_} could not be read - the defaults are in force" + (UnreadableCopy is null ? "" : $"; the file was kept as {UnreadableCopy}"));
        }
        Current = read ?? new LanvinoSettings();
        NormaliseShortcuts(Current);
        Log.Info($"Settings loaded from {Path_}");
    }

    /// <summary>Writes <see cref="Current"/>; false (logged) when the file could not be written.</summary>
    internal static bool Save() => Write(Path_, Current, "Settings: saving");

    /// <summary>
    /// Puts NEXT in force and saves it. A bundle that did not come from the live settings
    /// (an import or a reset) carries over the keys other builds keep in the live file.
    /// </summary>
    internal static bool Commit(LanvinoSettings next, bool exportedSelection)
    {
        if (exportedSelection) next.Extra = Current.Extra;
        NormaliseShortcuts(next);
        Current = next;
        return Save();
    }

    /// <summary>A deep copy, the shortcuts unbound by a clash included.</summary>
    internal static LanvinoSettings Copy(LanvinoSettings s)
    {
        var copy = JsonSerializer.Deserialize<LanvinoSettings>(JsonSerializer.Serialize(s, Json), Json)!;
        copy.ClashUnbound = new HashSet<string>(s.ClashUnbound, StringComparer.Ordinal);
        return copy;
    }

    /// <summary>Writes this build's settings, without other builds' keys, to PATH.</summary>
    internal static bool ExportTo(string path) => Write(path, Current.WithoutExtra(), "Settings: exporting");

    /// <summary>A settings file read; null (logged) when it cannot be read as settings.</summary>
    internal static LanvinoSettings? ReadFile(string path)
    {
        try { return JsonSerializer.Deserialize<LanvinoSettings>(File.ReadAllText(path), Json) ?? throw new JsonException("the file holds null"); }
        catch (Exception e) { Log.Error($"Settings: {path} could not be read", e); return null; }
    }

    private static bool Write(string path, LanvinoSettings s, string what)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var temp = path + ".tmp";
            File.WriteAllText(temp, JsonSerializer.Serialize(s, Json));
            if (File.Exists(path)) File.Delete(path);
            File.Move(temp, path);
            return true;
        }
        catch (Exception e) { Log.Error($"{what} {path} failed", e); return false; }
    }

    // ---------------------------------------------------------------- shortcuts

    internal static string KeyFor(CommandDef cmd) => KeyFor(Current, cmd);

    /// <summary>The key a command is bound to in S: its own setting, else its default unless a clash unbound it.</summary>
    internal static string KeyFor(LanvinoSettings s, CommandDef cmd) =>
        s.Shortcuts.TryGetValue(cmd.Id, out var key) ? key ?? ""
        : s.ClashUnbound.Contains(cmd.Id) ? "" : cmd.DefaultKey ?? "";

    /// <summary>
    /// Stored keys in canonical form; a command's default key that another command's own
    /// setting already holds is unbound for it (ClashUnbound), so one key never runs two.
    /// </summary>
    internal static void NormaliseShortcuts(LanvinoSettings s)
    {
        foreach (var id in s.Shortcuts.Keys.ToList())
            s.Shortcuts[id] = KeyCodes.Canonical(s.Shortcuts[id] ?? "");
        s.ClashUnbound.Clear();
        var taken = CommandRegistry.All.Where(c => !DevAccess.HeldBack(c.Id) && s.Shortcuts.TryGetValue(c.Id, out var k) && k.Length > 0)
            .ToDictionary(c => c.Id, c => s.Shortcuts[c.Id]);
        foreach (var cmd in CommandRegistry.All)
        {
            if (s.Shortcuts.ContainsKey(cmd.Id) || string.IsNullOrEmpty(cmd.DefaultKey) || DevAccess.HeldBack(cmd.Id)) continue;
            var def = KeyCodes.Canonical(cmd.DefaultKey);
            var holder = taken.FirstOrDefault(t => t.Key != cmd.Id && t.Value == def).Key;
            if (holder is null) continue;
            s.ClashUnbound.Add(cmd.Id);
            Log.Info($"Shortcuts: {KeyCodes.Describe(def)} is set for '{holder}', so '{cmd.Id}' goes without its default key");
        }
    }

    // ---------------------------------------------------------------- colours and the Explorer's words

    /// <summary>A painter colour: the stored #RRGGBB for KEY, else FALLBACK.</summary>
    internal static int Color(string key, int fallback) =>
        Current.Colors.TryGetValue(key, out var hex) && ExcelColor.TryParseHex(hex, out var c) ? c : fallback;

    internal static bool UiBool(string key, bool defaultValue) =>
        Current.ExplorerUi.TryGetValue(key, out var v) && bool.TryParse(v, out var b) ? b : defaultValue;

    /// <summary>Stores one of the Explorer's words and saves.</summary>
    internal static bool SetUi(string key, string value)
    {
        Current.ExplorerUi[key] = value;
        return Save();
    }

    internal static Dictionary<string, string> UiAll() => new(Current.ExplorerUi, StringComparer.OrdinalIgnoreCase);

    // ---------------------------------------------------------------- environment knobs

    /// <summary>A path given by an environment variable, expanded and made full; null when unset.</summary>
    internal static string? EnvPath(string name)
    {
        var v = Environment.GetEnvironmentVariable(name)?.Trim().Trim('"');
        return string.IsNullOrEmpty(v) ? null : Path.GetFullPath(Environment.ExpandEnvironmentVariables(v));
    }

    /// <summary>A whole number given by an environment variable; null when unset or not a number.</summary>
    internal static long? EnvLong(string name) =>
        long.TryParse(Environment.GetEnvironmentVariable(name)?.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : null;

    // ---------------------------------------------------------------- headers and footers

    /// <summary>The placeholder fields; an empty stored list means the defaults.</summary>
    internal static List<HeaderFooterField> HeaderFooterFields() => HeaderFooterFields(Current);

    internal static List<HeaderFooterField> HeaderFooterFields(LanvinoSettings s) =>
        s.HeaderFooterFields is { Count: > 0 } f
            ? f.Select(x => new HeaderFooterField { Name = x.Name, Label = x.Label }).ToList()
            : DefaultHeaderFooterFields();

    internal static List<HeaderFooterField> DefaultHeaderFooterFields() =>
        DefaultFields.Select(n => new HeaderFooterField { Name = n, Label = n }).ToList();

    /// <summary>One band's left, centre and right templates; a section not stored takes its default.</summary>
    internal static Dictionary<string, string> HeaderFooterTemplates(HeaderFooter.Band band) => HeaderFooterTemplates(Current, band);

    internal static Dictionary<string, string> HeaderFooterTemplates(LanvinoSettings s, HeaderFooter.Band band)
    {
        var texts = DefaultHeaderFooterTemplates(band);
        var prefix = band == HeaderFooter.Band.Header ? "header." : "footer.";
        foreach (var section in texts.Keys.ToList())
            if (s.HeaderFooterTemplates.TryGetValue(prefix + section, out var t) && t is not null) texts[section] = t;
        return texts;
    }

    internal static Dictionary<string, string> DefaultHeaderFooterTemplates(HeaderFooter.Band band)
    {
        var t = band == HeaderFooter.Band.Header
            ? new[] { "{Client}", "{Project}", "{Revision}" }
            : new[] { "&A", "Page &P of &N", "{Revision}" };
        return new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["left"] = t[0], ["centre"] = t[1], ["right"] = t[2] };
    }

    private static readonly string[] DefaultFields = ["Client", "Project", "Revision"];
}
