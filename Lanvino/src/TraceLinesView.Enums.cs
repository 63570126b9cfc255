namespace Lanvino
{
    internal sealed partial class TraceLinesView
    {
        /// <summary>Which way a line runs: In from a precedent, Out to a dependent. Precedents and Preceding name In.</summary>
        internal enum FlowDir { In, Out, Precedents = In, Preceding = In }

        /// <summary>How a line's end is known: read from the trace, inferred, or a numbered reference.</summary>
        internal enum Tag { Confirmed, Inferred, Reference }

        /// <summary>What a drawn box outlines.</summary>
        internal enum BoxKind { Cell, Ref, Resolved, WholeCell, NewlyVisibleEdge, NewlyVisibleCorner }

        /// <summary>A rectangle's sides as flags (the CutSides values): 1 left, 2 top, 4 right, 8 bottom.</summary>
        [System.Flags]
        internal enum Side { None = 0, Left = 1, Top = 2, Right = 4, Bottom = 8 }
    }
}
