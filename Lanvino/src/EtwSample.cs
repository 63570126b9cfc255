namespace Lanvino
{
    /// <summary>One of Excel's scroll records as the feed read it: a layer's offset and size at its event time.</summary>
    internal struct EtwSample
    {
        internal double X, Y, W, H, Zoom;
        internal long EventQpc;
        internal uint Handle;
        internal bool IsMoving;
    }

    /// <summary>What matching a frame against the feed found.</summary>
    internal enum EtwFate { Value, Pending, NoData, Held, Gliding, Delegated, DisplayLost, VectorBlend }

    /// <summary>A frame placed from Excel's own record, or why it was not.</summary>
    internal sealed class EtwResult
    {
        internal bool Placed, Moving;
        internal double Hx, Sx, Sy, EtwX, EtwY, EtwW, EtwH;
        internal long EtwQpc, WindowEnd;
        internal uint Handle;
        internal int Layer = -1;
        internal EtwPlacement Seed;
        internal EtwFate Fate = EtwFate.NoData;
        internal string Why = "";
    }
}
