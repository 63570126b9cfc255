namespace Lanvino;

/// <summary>What a command does while the workbook is refreshing (see RefreshWait.Next).</summary>
internal enum RefreshWaitStep
{
    Run,
    QueueNow,
    QueueLater,
    Refuse,
}
