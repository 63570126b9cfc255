namespace Lanvino
{
    /// <summary>A step told when it leaves the history for good.</summary>
    internal interface IDiscardable
    {
        void Discarded();
    }
}
