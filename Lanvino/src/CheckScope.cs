namespace Lanvino
{
    // How much of the workbook one check crawls: the active sheet, or every sheet.
    internal enum CheckScope
    {
        Workbook,
        ActiveSheet,
    }
}
