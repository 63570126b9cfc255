namespace Lanvino
{
    /// <summary>One thing captured before an edit and sealed after it, put back to either side on request.</summary>
    internal interface ICaptured
    {
        string What { get; }
        /// <summary>Whether the sheet now shows that side.</summary>
        bool Holds(Side side);
        bool Alive(out string why);
        bool OnSheet(string wbName, string wsName);
        /// <param name="attempting">Signalled just before a write is attempted.</param>
        Restored Restore(Side side, out string note, System.Action attempting = null);
        long ApproxBytes { get; }
        void Seal();
    }
}
