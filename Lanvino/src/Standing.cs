using System;

namespace Lanvino
{
    /// <summary>
    /// A standalone slot's standing order: its z and the builder that makes its scene from a
    /// frame. Persist asks for a redraw once a scroll that hid it ends.
    /// </summary>
    internal sealed class Standing
    {
        internal int Z;
        internal Func<GridFrame, OverlayScene> Build { get; init; }
        internal bool Persist;
    }
}
