/*
 * Reads the page's trace-render telemetry through WebMessage.Read; a mistyped or missing field
 * breaks the message.
 */
using System.Text.Json;

namespace Lanvino {
  // The page's trace-render telemetry: renderMs, rowCount, visibleEvalPending.
  sealed class TraceRendered {
    internal TraceRendered(double renderMs, int rowCount, bool visibleEvalPending) {
      RenderMs = renderMs; RowCount = rowCount; VisibleEvalPending = visibleEvalPending;
    }

    internal double RenderMs { get; }
    internal int RowCount { get; }
    internal bool VisibleEvalPending { get; }

    /// <summary>
    /// All three fields are required: renderMs as a double, rowCount as an int, visibleEvalPending
    /// as a bool.
    /// </summary>
    internal static Answer<TraceRendered> Read(JsonElement m) {
      return WebMessage.Read("traceRendered", m, r =>
        new TraceRendered(ReplyRead.Double(r, "renderMs"), ReplyRead.Int(r, "rowCount"), ReplyRead.Bool(r, "visibleEvalPending")));
    }
  }
}
