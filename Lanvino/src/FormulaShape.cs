/*
 * Sends a batch of formula strings to the engine in a single "formula_shape" request and turns its
 * JSON reply into one Shape per formula, in input order. An empty batch returns an empty array
 * without any request. A reply that deserializes to null, is not ok, or carries a different number
 * of shapes than formulas raises InvalidOperationException with the engine's error text when it
 * gave one. Shape can then compare two cell tests by kind, truth and cell name.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Lanvino
{
    // The engine's read of the whole-cell formulas the trace sends it.
    internal static class FormulaShape
    {
        // Read once per question: all the formulas go to the engine in one
        // call.
        internal static Shape[] Of(
            IReadOnlyList<string> formulas
        )
        {
            // An empty list skips the engine call entirely, so callers may pass zero formulas
            // freely.
            if (formulas.Count == 0)
            {
                return Array.Empty<Shape>();
            }
            string json;
            using (var reply = EngineAsk.Ask(
                null,
                "formula_shape",
                new { formulas = formulas },
                true
            ))
            {
                json = reply.Text;
            }
            var parsed = JsonSerializer.Deserialize<Reply>(json);
            // The count check keeps the result index-aligned with the input, which the
            // single-formula overload relies on when it takes element [0].
            if (parsed == null
                || !parsed.Ok
                || parsed.Shapes.Count != formulas.Count)
            {
                throw new InvalidOperationException(
                    "Formula shapes could not be read: "
                        + (parsed?.Error ?? "invalid engine reply")
                );
            }
            return parsed.Shapes.ToArray();
        }

        // One formula.
        internal static Shape Of(string formula)
        {
            return Of(new[] { formula })[0];
        }

        internal sealed class Shape
        {
            [JsonPropertyName("value")]
            public string Value { get; set; }

            [JsonPropertyName("truth")]
            public bool? Truth { get; set; }

            [JsonPropertyName("cell")]
            public string Cell { get; set; }

            [JsonPropertyName("reason")]
            public string Reason { get; set; }

            [JsonPropertyName("kind")]
            public string Kind { get; set; } = "";

            /// <summary>
            /// Only kinds "text" and "number" count as constants; the default empty kind does not.
            /// </summary>
            internal bool IsConstant => Kind is "text" or "number";

            /// <summary>
            /// True only when both shapes are "cell_is" with equal Truth (two nulls match) and the
            /// same cell ignoring case, so "a1" and "A1" match.
            /// </summary>
            internal bool SameTest(Shape other)
            {
                return Kind == "cell_is"
                    && other.Kind == "cell_is"
                    && Truth == other.Truth
                    && string.Equals(
                        Cell,
                        other.Cell,
                        StringComparison.OrdinalIgnoreCase
                    );
            }
        }

        private sealed class Reply
        {
            [JsonPropertyName("ok")]
            public bool Ok { get; set; }

            [JsonPropertyName("error")]
            public string Error { get; set; }

            [JsonPropertyName("shapes")]
            public List<Shape> Shapes { get; set; } = new();
        }
    }
}
