using System;

namespace Lanvino
{
    /// <summary>Helpers for messages from the Explorer shell's web content.</summary>
    internal static class ExplorerWire
    {
        internal const string OwnOrigin = "https://lanvino.assets/";   // the explorer's shell document origin

        /// <summary>Messages from an origin that is not ours are dropped: a document can embed any origin's content.</summary>
        internal static bool FromOwnOrigin(string source)
            => source != null && source.StartsWith(OwnOrigin, StringComparison.OrdinalIgnoreCase);

        /// <summary>Parses a trace depth with the invariant culture, floored and clamped to 1..20; anything unreadable is "1".</summary>
        internal static string ClampDepth(string text)
            => double.TryParse(text, System.Globalization.NumberStyles.Float,
                   System.Globalization.CultureInfo.InvariantCulture, out var d) && !double.IsNaN(d) && d >= 1
                ? ((int)Math.Min(20, Math.Floor(d))).ToString(System.Globalization.CultureInfo.InvariantCulture)
                : "1";
    }
}
