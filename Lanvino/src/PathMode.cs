namespace Lanvino
{
    // The drill chain's step on a trace move: Reset restarts it, Push appends, Keep replaces the last step.
    internal enum PathMode { Reset, Push, Keep }
}
