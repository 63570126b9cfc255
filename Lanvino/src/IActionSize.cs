namespace Lanvino
{
    /// <summary>A step that can say roughly what it holds, for the history's byte budget.</summary>
    internal interface IActionSize
    {
        long ApproxBytes { get; }
    }
}
