namespace Lanvino
{
    /// <summary>A strip of the screen in screen pixels, as the witness copies it.</summary>
    internal struct WitnessRect
    {
        internal int X, Y, W, H;
        internal WitnessRect(int x, int y, int w, int h) { X = x; Y = y; W = w; H = h; }
    }

    /// <summary>
    /// The witness's answer, handed back on Excel's thread: the strips' signature when Ok, else
    /// why not. Covered says the strips were hidden under another window.
    /// </summary>
    internal sealed class WitnessRead
    {
        internal readonly bool Ok, Covered;
        internal readonly long Sig;
        internal readonly string Why;
        internal readonly double Ms, PlanMs;

        internal WitnessRead(bool ok, long sig, string why, bool covered, double ms, double planMs)
        { Ok = ok; Sig = sig; Why = why ?? ""; Covered = covered; Ms = ms; PlanMs = planMs; }

        internal static WitnessRead No(string why, bool covered, double planMs) { return new WitnessRead(false, 0, why, covered, 0, planMs); }
    }
}
