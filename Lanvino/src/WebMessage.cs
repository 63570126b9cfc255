using System.Globalization;
using System.Text.Json;

namespace Lanvino {
  /// <summary>What the page is allowed to say, parsed once. Each kind carries
  /// the fields its handler reads. A read failure marks the whole message
  /// Broken.</summary>
  static class WebMessage {
    /// <summary>
    /// The type is read on its own first, so a message can be routed before its kind-specific
    /// fields are checked.
    /// </summary>
    internal static Answer<string> TypeOf(JsonElement m) {
      return ReplyRead.ParseAs("a message from the page", m, r => ReplyRead.Str(r, "type"));
    }

    internal static Answer<(int Id, string Query)> Expand(JsonElement m) {
      return Read("expand", m, r => (ReplyRead.Int(r, "id"), ReplyRead.Str(r, "query")));
    }

    internal static Answer<string> Retrace(JsonElement m) {
      return Read("retrace", m, r => Direction(r));
    }

    internal static Answer<int> Crumb(JsonElement m) {
      return Read("crumb", m, r => ReplyRead.Int(r, "index"));
    }

    /// <summary>A setting's value arrives as a flag, a number or text, and is
    /// passed on as text.</summary>
    internal static Answer<(string Key, string Value)> SettingChange(JsonElement m) {
      return Read("settingChange", m, r => {
        string key = ReplyRead.Str(r, "key");
        JsonElement value = ReplyRead.Any(r, "value");
        string text;
        switch (value.ValueKind) {
          case JsonValueKind.True: text = "true"; break;
          case JsonValueKind.False: text = "false"; break;
          case JsonValueKind.String: text = value.GetString() ?? ""; break;
          // The raw JSON text is kept as written, so a number such as 1.50 passes on as "1.50"
          // rather than being reformatted.
          case JsonValueKind.Number: text = value.GetRawText(); break;
          // Null, objects and arrays are refused, so the setting never receives an empty or
          // structured value.
          default: throw ReplyRead.Broken("value", "", value, "a flag, a number or text");
        }
        return (key, text);
      });
    }

    internal static Answer<(string Key, string Value)> PopupColour(JsonElement m) {
      return Read("popupColour", m, r => (ReplyRead.Str(r, "key"), ReplyRead.Str(r, "value")));
    }

    internal static Answer<(int Width, int Height)> Autosize(JsonElement m) {
      return Read("autosize", m, r => (ReplyRead.Int(r, "w"), ReplyRead.Int(r, "h")));
    }

    internal static Answer<string> SendReadyRun(JsonElement m) {
      return Read("sendReadyRun", m, r => ReplyRead.Str(r, "row"));
    }

    /// <summary>The stamp a message must arrive with.</summary>
    internal static Answer<(string Book, long Trace, long Rev)> Stamp(JsonElement m) {
      return ReplyRead.ParseAs("the message's view stamp", m, StampOf);
    }

    /// <summary>The stamp a message arrives with, or null when it carries
    /// none.</summary>
    internal static Answer<(string Book, long Trace, long Rev)?> OptStamp(JsonElement m) {
      // A stamp counts as absent only when all three keys are missing; with any one present, all
      // three must read or the message is Broken.
      return ReplyRead.ParseAs("the message's view stamp", m, r =>
        !Has(r, "workbook") && !Has(r, "traceId") && !Has(r, "dataRevision")
          ? ((string Book, long Trace, long Rev)?)null
          : StampOf(r));
    }

    static (string Book, long Trace, long Rev) StampOf(JsonElement r) {
      return (ReplyRead.Str(r, "workbook"), ReplyRead.Long(r, "traceId"), ReplyRead.Long(r, "dataRevision"));
    }

    static bool Has(JsonElement r, string key) => r.TryGetProperty(key, out _);

    /// <summary>The boundary in one place: what the page said, parsed or
    /// Broken, `build` naming only what differs.</summary>
    internal static Answer<T> Read<T>(string type, JsonElement m, System.Func<JsonElement, T> build) {
      return ReplyRead.ParseAs("the page's " + type + " message", m, build);
    }

    internal static string Direction(JsonElement r) {
      // Any direction other than these two exact strings marks the message Broken.
      return ReplyRead.OneOf(r, "direction", "", new[] { "precedents", "dependents" });
    }

    /// <summary>A colour must arrive as exactly "#RRGGBB".</summary>
    internal static int Rgb(JsonElement o, string key, string at) {
      return RgbOf(ReplyRead.Str(o, key, at), key, at);
    }

    /// <summary>Only a present key is read - an absent one stays null.</summary>
    internal static int? OptRgb(JsonElement o, string key, string at) {
      string hex = ReplyRead.OptStr(o, key, at);
      return hex == null ? (int?)null : RgbOf(hex, key, at);
    }

    static int RgbOf(string hex, string key, string at) {
      int rgb;
      // The hex check allows only six digits after '#', so "#FF0000" gives 0xFF0000 (16711680),
      // while "#F00" or "FF0000" are refused. The sign flag is not allowed, so a leading '-' fails
      // the parse.
      return hex.Length == 7 && hex[0] == '#'
        && int.TryParse(hex.Substring(1), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out rgb)
        ? rgb
        : throw ReplyRead.Broken(key, at, "\"" + hex + "\"", "a #RRGGBB colour");
    }
  }
}
