using System.Text.Json;

namespace Lanvino {
  /// <summary>An edit the pane asks for: one formula for exactly one
  /// cell.</summary>
  sealed class EditFormula {
    internal EditFormula(string sheet, string a1, string formula, string direction) {
      Sheet = sheet; A1 = a1; Formula = formula; Direction = direction;
    }

    internal string Sheet { get; }
    internal string A1 { get; }
    internal string Formula { get; }

    /// <summary>The trace direction, validated at the boundary: "precedents"
    /// or "dependents".</summary>
    internal string Direction { get; }

    internal static Answer<EditFormula> Read(JsonElement m) {
      // Direction is checked with the same rule as `retrace`, so an edit cannot carry a value that
      // a trace would refuse.
      return WebMessage.Read("editFormula", m, r =>
        new EditFormula(ReplyRead.Str(r, "sheet"), ReplyRead.Str(r, "a1"), ReplyRead.Str(r, "formula"), WebMessage.Direction(r)));
    }
  }

  /// <summary>A jsError line as the page posted it. `message` / `source` are
  /// null when absent, and `line` / `col` likewise.</summary>
  sealed class JsError {
    internal JsError(string message, string source, int? line, int? col) {
      Message = message;
      Source = source;
      Line = line;
      Col = col;
    }

    internal string Message { get; }
    internal string Source { get; }
    internal int? Line { get; }
    internal int? Col { get; }

    internal static Answer<JsError> Read(JsonElement m) {
      // Every field is optional, so even an empty error report still parses.
      return WebMessage.Read("jsError", m, r => new JsError(ReplyRead.OptStr(r, "message"), ReplyRead.OptStr(r, "source"), ReplyRead.OptInt(r, "line"), ReplyRead.OptInt(r, "col")));
    }
  }
}
