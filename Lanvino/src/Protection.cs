using Microsoft.Office.Interop.Excel;
using System;

namespace Lanvino;

// Whether a worksheet will take a change from Lanvino. A sheet protected with `UserInterfaceOnly`
// (`ProtectionMode`) still takes changes made from code.
internal enum SheetPermission
{
    Contents,        // cells and charts
    FormatCells,     // formatting, which the sheet's protection may allow
    Outline,         // rows and columns hidden, shown or grouped
}

internal enum ProtectionAnswer { Allowed, Denied, Unreadable, None = Allowed, Open = Allowed }

internal static class Protection
{
    // A write into this sheet's cells and charts. Use `ContentsAt` instead where one range is named.
    internal static ProtectionAnswer Contents(Worksheet ws) => Allows(ws, SheetPermission.Contents);

    // Whether the sheet's contents are protected against code as well as the user; `false` when unreadable.
    internal static bool BlocksSpecialCells(Worksheet ws)
    {
        // Protected with UserInterfaceOnly means code may still write, so only full protection
        // blocks.
        try { return ws.ProtectContents && !ws.ProtectionMode; }
        catch { return false; }
    }

    // A change to which sheets the workbook has is refused by protected structure.
    internal static ProtectionAnswer Structure(Workbook wb) => Read(() => !wb.ProtectStructure);

    /// <summary>
    /// An unprotected sheet, or one protected only against the user, allows everything; formatting
    /// is also allowed when the protection permits formatting cells.
    /// </summary>
    internal static ProtectionAnswer Allows(Worksheet ws, SheetPermission permission) => Read(() =>
        !ws.ProtectContents || ws.ProtectionMode
        || (permission == SheetPermission.FormatCells && ws.Protection.AllowFormattingCells)
        || (permission == SheetPermission.Outline && ws.Protection.AllowFormattingRows && ws.Protection.AllowFormattingColumns));

    // A write that knows its range is allowed when every cell of that range is unlocked.
    internal static ProtectionAnswer ContentsAt(Worksheet ws, Range target)
    {
        var answer = Allows(ws, SheetPermission.Contents);
        // A protected sheet still accepts writes into a range whose cells are all unlocked, even
        // when its settings were unreadable.
        return answer != ProtectionAnswer.Allowed && AllUnlocked(target) ? ProtectionAnswer.Allowed : answer;
    }

    internal static string WhyLocked(Worksheet ws, ProtectionAnswer answer) =>
        "'" + ActionScope.NameOf(ws, "the sheet") + "' "
        + (answer == ProtectionAnswer.Unreadable ? "has unreadable protection settings" : "is protected and the cell is locked - unlock it or unprotect the sheet");

    // The uniform read: a protection setting that cannot be read is neither a yes nor a no.
    private static ProtectionAnswer Read(Func<bool> read)
    {
        try { return read() ? ProtectionAnswer.Allowed : ProtectionAnswer.Denied; }
        catch { return ProtectionAnswer.Unreadable; }
    }

    internal static string Why(Worksheet ws, ProtectionAnswer answer) =>
        "'" + ActionScope.NameOf(ws, "the sheet") + "' "
        + (answer == ProtectionAnswer.Unreadable ? "has unreadable protection settings" : "is protected - unprotect it first");

    // Any write can still fail for a reason that is not protection, so the reason is told truthfully: the
    // sheet is blamed only when it really refuses the write.
    internal static WriteFailure Classify(Worksheet ws, SheetPermission what, Exception ex, Range target = null)
    {
        // No sheet to ask about is not this refusal; the write's own message is the truthful answer.
        if (ws is not null && (what == SheetPermission.Contents ? ContentsAt(ws, target) : Allows(ws, what)) == ProtectionAnswer.Denied)
            return new WriteFailure(true, "'" + ActionScope.NameOf(ws, "the sheet") + "' is protected");
        return new WriteFailure(false, ShortReason(ex));
    }

    // Whether every cell of the range is unlocked; a mixed or unreadable answer counts as locked.
    private static bool AllUnlocked(Range target)
    {
        if (target is null) return false;
        // Locked is null for a mixed range, so only a plain false counts as unlocked.
        try { return target.Locked is bool and false; }
        catch { return false; }
    }

    internal static string ShortReason(Exception ex)
    {
        var message = (ex?.Message ?? "").Trim();
        // Only the first line is kept, trimmed, then cut to 80 characters: a 100-character message
        // becomes 77 characters plus "...".
        var cut = message.IndexOfAny(['\r', '\n']);
        if (cut >= 0) message = message.Substring(0, cut).Trim();
        // An empty message falls back to the exception type's name, and with no exception at all
        // to "see the log".
        return message.Length == 0 ? ex?.GetType().Name ?? "see the log"
            : message.Length > 80 ? message.Substring(0, 77) + "..."
            : message;
    }
}

// Why a write failed: refused by protection, or failed for another reason.
internal readonly struct WriteFailure
{
    internal WriteFailure(bool isProtected, string reason) { Protected = isProtected; Reason = reason; }
    internal bool Protected { get; }
    internal string Reason { get; }
    internal string Text => Protected ? Reason : "could not be written (" + Reason + ")";
    public override string ToString() => Text;
}
