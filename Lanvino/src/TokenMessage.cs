using System.Text.Json;

namespace Lanvino {
  // A pre-eval "token" message, parsed once, up front: `text`, `token` and
  // `sheet` must all be strings.
  sealed class TokenMessage {
    internal TokenMessage(string text, string token, string sheet) {
      Text = text; Token = token; Sheet = sheet;
    }

    internal string Text { get; }
    internal string Token { get; }
    internal string Sheet { get; }

    internal static Answer<TokenMessage> Read(JsonElement m) {
      // All three fields are required; any missing one marks the message Broken.
      return WebMessage.Read("token", m, r =>
        new TokenMessage(ReplyRead.Str(r, "text"), ReplyRead.Str(r, "token"), ReplyRead.Str(r, "sheet")));
    }
  }
}
