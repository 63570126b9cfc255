namespace Lanvino
{
    /// <summary>A step that reports whether its last undo or redo left Excel's own undo list intact.</summary>
    internal interface IKeepsNativeUndo
    {
        bool LastStepKeptNativeUndo { get; }
    }
}
