using System.Text.Json.Serialization;

namespace Lanvino
{
    /// <summary>An engine request naming one op and the sheet it runs on: <c>{"op":…,"sheet":…}</c>.</summary>
    internal sealed class NamedArg<TName, TValue>
    {
        internal NamedArg(TName name, TValue value)
        {
            Name = name;
            Value = value;
        }

        [JsonPropertyName("op")]
        public TName Name { get; }

        [JsonPropertyName("sheet")]
        public TValue Value { get; }
    }
}
