using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>The status line being put together: its parts by kind, and the clause that ends it.</summary>
    internal struct LineParts
    {
        internal List<(TraceFollow.Part, string)> parts;
        internal string tail;
    }
}
