namespace Lanvino
{
    /// <summary>A step whose after-state is read once it is no longer on top.</summary>
    internal interface ISealableAction
    {
        void SealAfter();
    }
}
