namespace Lanvino;

/// <summary>What a command may have changed, so the snapshot marks that much stale after it.</summary>
internal enum Invalidation
{
    None,
    Nothing,
    ActiveSheet,
    Workbook,
    Settings,
}
