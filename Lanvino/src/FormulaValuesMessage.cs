using System.Text.Json;

namespace Lanvino {
  /// <summary>A page's question about cached values. `id` is the
  /// correlation the page uses for its reply.</summary>
  sealed class FormulaValuesMessage {
    /// <summary>
    /// The page matches the reply to its question by `id`, so it is passed back unchanged.
    /// </summary>
    internal FormulaValuesMessage(int id, string homeSheet, string homeA1, string token) {
      Id = id; HomeSheet = homeSheet; HomeA1 = homeA1; Token = token;
    }

    internal int Id { get; }
    internal string HomeSheet { get; }
    internal string HomeA1 { get; }
    internal string Token { get; }

    internal static Answer<FormulaValuesMessage> Read(JsonElement m) {
      // All four fields are required; a missing one marks the whole message Broken.
      return WebMessage.Read("formulaValues", m, r =>
        new FormulaValuesMessage(ReplyRead.Int(r, "id"), ReplyRead.Str(r, "homeSheet"), ReplyRead.Str(r, "homeA1"), ReplyRead.Str(r, "token")));
    }
  }
}
