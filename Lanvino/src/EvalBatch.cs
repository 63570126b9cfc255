using System.Collections.Generic;
using System.Text.Json;

namespace Lanvino {
  /// <summary>
  /// A batch of formula rows to evaluate.
  /// </summary>
  sealed class EvalBatch {
    /// <summary>Rows are capped: rows past the first Cap are not read. The cap
    /// is enforced at parse.</summary>
    internal const int Cap = 12;
    internal List<EvalRow> Items { get; } = new List<EvalRow>();

    /// <summary>Why each dropped row was dropped.</summary>
    internal List<string> Unread { get; } = new List<string>();

    /// <summary>The batch parsed once: at most Cap rows, each read fail-closed,
    /// with every failure noted in Unread.</summary>
    internal static Answer<EvalBatch> Read(JsonElement m) {
      return WebMessage.Read("evalBatch", m, r => {
        var batch = new EvalBatch();
        int seen = 0;
        foreach (var (item, at) in ReplyRead.Arr(r, "items", "")) {
          // The post-increment stops the loop after exactly Cap rows: with 15 items, rows 0 to 11
          // are read and the last 3 are never examined.
          if (seen++ >= Cap) break;
          // A row whose id itself fails is dropped here with its reason, while field failures are
          // kept inside EvalRow.
          batch.Items.Add(ReplyRead.Item(() => EvalRow.Of(item, at, batch.Unread), batch.Unread));
        }
        return batch;
      });
    }
  }
}
