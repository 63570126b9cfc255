using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using Excel = Microsoft.Office.Interop.Excel;
using ExcelDna.Integration;

namespace Lanvino;

// The OneDrive Link button: copy the web address of the workbook in front, to paste it as a
// hyperlink anywhere.
internal static class OneDriveLink
{
    #region The button's logo

    // The button shows the OneDrive icon itself, read from the client that is installed,
    // rather than Office's link glyph. Null when there is no client, or the icon cannot be
    // read, so the button falls back to Office's own picture.
    private static Bitmap? _logo;
    /// <summary>
    /// This flag is set before the attempt, so a failed read is never retried this session and
    /// later calls return null.
    /// </summary>
    private static bool _logoRead;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern uint PrivateExtractIcons(string file, int index, int cx, int cy,
        [Out] IntPtr[] icons, [Out] uint[]? ids, uint count, uint flags);

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr icon);

    // The file holding the client's own icon: the install the registry names, else the two
    // places the client installs itself - machine-wide, then per user. Empty strings are
    // skipped by the caller.
    private static IEnumerable<string> ClientPaths()
    {
        string? trigger = null;
        try
        {
            using var key = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\OneDrive");
            trigger = key?.GetValue("OneDriveTrigger") as string;
        }
        catch (Exception ex)
        {
            Log.Info($"OneDrive Link: the client's registry entry is unread ({ex.GetType().Name})");
        }
        // An empty string holds the first slot when there is no registry value, and the caller
        // skips it.
        yield return trigger ?? "";
        foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            yield return Path.Combine(Environment.GetFolderPath(root), "Microsoft OneDrive", "OneDrive.exe");
        yield return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "OneDrive", "OneDrive.exe");
    }

    // Null when there is no client to borrow the icon from, or it cannot be read: the
    // button then keeps Office's link picture - absent is the wrong image, never wrong
    // behaviour.
    internal static Bitmap? Logo()
    {
        if (_logoRead) return _logo;
        _logoRead = true;
        try
        {
            var path = ClientPaths().FirstOrDefault(p => p.Length > 0 && System.IO.File.Exists(p));
            if (path == null)
            {
                Log.Info("OneDrive Link: no OneDrive client found on this PC - the button shows Office's link picture");
                return null;
            }
            // 32 px times this screen's scale (96 dpi = 100%), never less than 32, so the
            // icon reduces from above at every ordinary setting.
            var wanted = 32;
            try
            {
                using var graphics = Graphics.FromHwnd(IntPtr.Zero);
                // For example, 144 dpi gives 48 px, and 72 dpi is raised to the floor of 32.
                wanted = Math.Max(32, (int) Math.Round(32 * graphics.DpiX / 96));
            }
            catch (Exception ex) { Log.Info($"OneDrive Link: the screen scaling is unread ({ex.GetType().Name}) - a 32 px logo is used"); }
            var handles = new IntPtr[1];
            var made = PrivateExtractIcons(path, 0, wanted, wanted, handles, null, 1, 0);
            // Zero means no icon was found, and 0xFFFFFFFF means the file could not be read;
            // either way there is nothing to destroy.
            if (made == 0 || made == 0xFFFFFFFF || handles[0] == IntPtr.Zero)
            {
                Log.Info($"OneDrive Link: {path} gave no icon - the button shows Office's link picture");
                return null;
            }
            // ToBitmap copies the pixels, so the native handle can be destroyed whatever happens,
            // and the bitmap still outlives it.
            try { using var icon = Icon.FromHandle(handles[0]); _logo = icon.ToBitmap(); }
            finally { DestroyIcon(handles[0]); }
        }
        catch (Exception ex) { Log.Info($"OneDrive Link: the OneDrive logo is unread ({ex.GetType().Name}) - the button shows Office's link picture"); }
        return _logo;
    }
    #endregion

    // The whole action. Failing quietly is the only bad failure here: every "can't" below
    // tells the user why the click did nothing.
    internal static void Copy()
    {
        // Copy is assumed to run on Excel's thread from the button, where the application object
        // is available.
        var app = (Excel.Application) ExcelDnaUtil.Application!;
        var book = app.ActiveWorkbook;
        if (book == null) { Tell(app, "No workbook is open, so there is no link to copy."); return; }
        var address = AddressOf(book.FullName);
        if (address == null)
        {
            // An empty Path means the workbook has never been saved, which calls for a different
            // message than a local file outside OneDrive.
            Tell(app, book.Path.Length == 0
                ? $"'{book.Name}' has not been saved yet, so it has no OneDrive address. Save it to OneDrive or SharePoint first."
                : $"'{book.Name}' is not saved in OneDrive or SharePoint, so it has no link to copy.");
            return;
        }
        // SetText returns the error text, or null when it succeeds.
        var failed = ClipboardKeep.SetText(address);
        if (failed != null) { Tell(app, $"The link could not be copied: {failed}. Try again."); return; }
        // Status bar, deliberately not a dialog: the point is that pasting can follow
        // straight away.
        StatusBarSafe.SetAndLog(app, $"cymelor: copied the OneDrive link to {book.Name}");
    }

    // Status bar, plus a dialog of our own: when the copy does nothing the user can see no
    // failure, so the why has to arrive where they are looking.
    private static void Tell(Excel.Application app, string why)
    {
        StatusBarSafe.SetAndLog(app, $"cymelor: OneDrive Link - {why}");
        PromptDialog.Tell("OneDrive Link", why, "about", out var skipped);
        if (skipped != null)
            Log.Info($"OneDrive Link: the message could not be shown ({skipped}); the status line has it");
    }

    // The OneDrive/SharePoint address of a file, or null when OneDrive does not hold it.
    // Pure string work - web URLs are already addresses; a path is looked up in the
    // folders OneDrive is synced into. No COM call, and a miss is a miss: the clipboard is
    // left alone rather than given a local path that would not paste anywhere useful.
    internal static string? AddressOf(string full)
    {
        if (full.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || full.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
            return full.Replace(" ", "%20");
        // The longest mount point is tried first, so a library nested inside another library's
        // folder matches its own web address.
        foreach (var folder in SyncedFolders().OrderByDescending(folder => folder.Local.Length))
        {
            // The trailing backslash stops a folder like "C:\A" from matching "C:\AB\x.xlsx".
            var banner = folder.Local.TrimEnd('\\') + "\\";
            if (!full.StartsWith(banner, StringComparison.OrdinalIgnoreCase)) continue;
            var tail = full.Substring(banner.Length).Split('\\');
            // Each path segment is escaped separately, so the slashes between them stay literal
            // while spaces and "#" are encoded.
            return folder.Web.TrimEnd('/') + "/" + string.Join("/", tail.Select(Uri.EscapeDataString));
        }
        return null;
    }

    // Every library OneDrive keeps on this PC, with its web address, read from the
    // SyncEngines registry, so nothing is hard-coded.
    // A personal library's address gets the library's own CID appended, which gives this
    // account's address; business libraries need no such join.
    private static IEnumerable<(string Local, string Web)> SyncedFolders()
    {
        var found = new List<(string, string)>();
        try
        {
            using var root = Microsoft.Win32.Registry.CurrentUser
                .OpenSubKey(@"Software\SyncEngines\Providers\OneDrive");
            if (root == null) return found;
            foreach (var library in root.GetSubKeyNames())
            {
                try
                {
                    using var key = root.OpenSubKey(library);
                    // A library missing either its mount point or its namespace cannot map any
                    // path, so it is skipped.
                    if (key?.GetValue("MountPoint") is not string local) continue;
                    if (key.GetValue("UrlNamespace") is not string web) continue;
                    if (key.GetValue("LibraryType") is string type && type == "personal"
                        && key.GetValue("CID") is string cid && cid.Length > 0)
                        web = web.TrimEnd('/') + "/" + cid;
                    found.Add((local, web));
                }
                catch (Exception ex)
                {
                    // One unreadable library is skipped and logged, and the rest are still
                    // collected.
                    Log.Info($"OneDrive Link: synced library '{library}' unread ({ex.GetType().Name})");
                }
            }
        }
        catch (Exception ex)
        {
            Log.Info($"OneDrive Link: the synced libraries are unread ({ex.GetType().Name})");
        }
        return found;
    }
}
