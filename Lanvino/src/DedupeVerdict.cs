namespace Lanvino
{
    /// <summary>What the plan makes of one duplicated name: left alone, or merged onto the survivor -
    /// its own cells, or the same value in other cells.</summary>
    internal enum DedupeVerdict
    {
        Left,
        Clean,
        CleanValue,
        /// <summary>The preview's words for the two merges.</summary>
        Safe = Clean,
        SafeDifferentCells = CleanValue,
    }
}
