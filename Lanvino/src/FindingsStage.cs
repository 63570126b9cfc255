using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using Excel = Microsoft.Office.Interop.Excel;

// Lanvino - helpers for host stages: the steps that take the raw
// core result and return it transformed.

namespace Lanvino
{
    // KeepClasses rewrites a result's class list to the given keys and
    // labels; MergeAbstentions adds a host's own abstention reasons to
    // the result's counts.
    internal static class FindingsStage
    {
        internal static void KeepClasses(JsonObject root,
            params (string key, string label)[] stage)
        {
            // A result with no class array, or one that is not an array, is left untouched.
            if (!(root["classes"] is JsonArray classes))
                return;
            var next = new JsonArray();
            // The output follows the order of the stage list, not the engine's order, and drops
            // every class the list does not name.
            foreach (var (key, label) in stage)
            {
                var cls = classes.OfType<JsonObject>()
                    .FirstOrDefault(x => (string)x["key"] == key)
                    ?.DeepClone() as JsonObject;
                if (cls == null)
                    cls = new JsonObject { ["key"] = key };
                cls["label"] = label;
                next.Add(cls);
            }
            root["classes"] = next;
        }

        internal static void MergeAbstentions(JsonObject root,
            IDictionary<string, int> extra)
        {
            // Nothing is written for an empty map, so a result with no abstain_reasons object
            // gains none.
            if (extra.Count == 0) return;
            var reasons = root["abstain_reasons"] as JsonObject
                          ?? new JsonObject();
            foreach (var kv in extra)
                reasons[kv.Key] = ((int?)reasons[kv.Key] ?? 0) + kv.Value;
            root["abstain_reasons"] = reasons;
            // The total is raised only when abstained already holds an integer; otherwise the
            // reasons change and the total is left as it was.
            if (root["abstained"] is System.Text.Json.Nodes.JsonValue v
                && v.TryGetValue<int>(out var total))
                root["abstained"] = total + extra.Values.Sum();
        }
    }
}
