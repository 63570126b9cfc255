using Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>A write to the grid and the typed-edit watch's judgement of it (<see cref="TypingWatch.Written"/>).</summary>
    internal delegate void WriteJudged(object sh, Range target, bool typed, string why, bool editCommit);
}
