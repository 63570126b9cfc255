using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Lanvino {
  sealed class EvalRow {
    internal int Id { get; }
    internal string Sheet { get; } = "";
    internal string Expr { get; } = "";
    /// <summary>Why the row could not be read; null for a row that was.</summary>
    internal string Why { get; }
    internal string HomeSheet { get; } = "";
    internal string HomeA1 { get; } = "";
    internal int HomeRow { get; }
    internal int HomeCol { get; }
    internal string Token { get; } = "";

    /// <summary>One extra sentence for the page's note; null when
    /// empty.</summary>
    internal string Hint { get; }

    private EvalRow(int id, string why) => (Id, Why) = (id, why);

    private EvalRow(int id, string sheet, string expr, string homeSheet, string homeA1, int homeRow, int homeCol, string token, string hint) {
      Id = id;
      Sheet = sheet;
      Expr = expr;
      HomeSheet = homeSheet;
      HomeA1 = homeA1;
      HomeRow = homeRow;
      HomeCol = homeCol;
      Token = token;
      Hint = hint;
    }

    /// <summary>The row parsed once at the boundary: its id, then every other
    /// field read fail-closed. A row whose fields fail keeps its id and the
    /// first reason, which is also added to `unread`.</summary>
    internal static EvalRow Of(JsonElement item, string at, List<string> unread) {
      // The id is read outside the guard, so a bad id throws out to the batch, and the row cannot
      // be answered by id.
      var id = ReplyRead.Int(item, "id", at);
      var why = new List<string>();
      var row = ReplyRead.Item(() => {
        return new EvalRow(
          id,
          ReplyRead.Str(item, "sheet", at),
          ReplyRead.Str(item, "expr", at),
          ReplyRead.Str(item, "homeSheet", at), ReplyRead.Str(item, "homeA1", at),
          Math.Max(0, ReplyRead.Int(item, "homeRow", at)),
          Math.Max(0, ReplyRead.Int(item, "homeCol", at)),
          ReplyRead.Str(item, "token", at),
          ReplyRead.Str(item, "hint", at) is string hint && hint.Length > 0 ? hint : null);
      }, why);
      if (row != null) return row;
      // `why` holds exactly one reason when the guarded read fails, so why[0] is always there.
      unread.Add(why[0]);
      return new EvalRow(id, why[0]);
    }
  }
}
