namespace Lanvino
{
    /// <summary>Which of the mirror's pictures a placement shows: the newest, an older one, or all.</summary>
    internal enum Shown { UpToDate, Older, All }

    /// <summary>Excel's record for a frame, in pixels from the rest: 1 found, 0 not read yet, -1 none (EtwPlacement.RecordAt).</summary>
    internal delegate int LateRecord(long frameQpc, out double sx, out double sy);

    /// <summary>Where zero lag's plans go: the mirror plays them on its live visual, or stops them.</summary>
    internal interface IZeroLagSink
    {
        void Go(ZeroLag.Plan plan);
        void Stop(long gen, string why);
    }
}
