using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using System;
using System.Collections.Generic;

namespace Lanvino
{
    /// <summary>
    /// Point 4: the Workbook Links pane. Excel's internal IDs for it are
    /// tried first; the built-in links dialog is the fallback.
    /// </summary>
    internal static class ExternalLinks
    {
        internal static void Manage()
        {
            var app = (Application)ExcelDnaUtil.Application;
            Workbook wb = app.ActiveWorkbook;
            if (wb == null) { StatusBarSafe.SetAndLog(app, "cymelor: no workbook"); return; }

            // The list the pane will show - read first so the user sees what
            // is pointing out, not just that a window opened. An empty list
            // is a real answer only when the read SUCCEEDED.
            if (!TryReadSources(wb, out List<string> sources, out string readError))
            {
                StatusBarSafe.SetAndLog(app, "cymelor: the workbook's link list could not be read (" + readError + ") — see the log");
                return;
            }
            // An empty list is trusted here only because the read above succeeded.
            string empty = sources.Count == 0
                ? "Excel lists no workbook links for this file right now"
                : "";
            if (empty.Length > 0)
                StatusBarSafe.SetAndLog(app, "cymelor: " + empty + " - opening its Workbook Links pane");

            // Excel keeps more than one internal ID for the same pane across
            // versions. Only ExecuteMso throwing means "not this one" — the
            // first ID that does not throw stops the loop.
            bool shown = false;
            foreach (string id in PaneIds)
            {
                Log.Info($"Workbook Links: asking Excel for '{id}' ({sources.Count} source(s) listed)");
                // A call that does not throw is taken as the pane being shown, and no later ID is
                // tried.
                try { ComMso.Execute(app, id); }
                catch (Exception ex) { Log.Info($"Workbook Links: '{id}' not available ({ex.GetType().Name})"); continue; }
                shown = true;
                break;
            }
            if (shown) return;
            // This dialog is tried only when every pane ID threw.
            try { app.Dialogs[XlBuiltInDialog.xlDialogOpenLinks].Show(); }
            catch (Exception ex)
            {
                Log.Error("Could not open any workbook-links UI", ex);
                StatusBarSafe.SetAndLog(app, "cymelor: " + (empty.Length > 0 ? empty + ", and " : "") + "Excel would not open its Workbook Links pane — see the log");
            }
        }

        // Only Excel links (xlLinkSourceExcelLinks) are read, not OLE or DDE links.
        internal static bool TryReadSources(Workbook wb, out List<string> sources, out string error)
        {
            sources = new List<string>();
            error = null;
            try
            {
                // LinkSources returns a non-array value when there are no links, so that case
                // leaves an empty list and counts as success.
                if (wb.LinkSources(XlLink.xlExcelLinks) is Array arr)
                    foreach (object o in arr)
                    {
                        string s = o?.ToString() ?? "";
                        // Null or empty entries are dropped so they never reach BreakLink.
                        if (s.Length > 0) sources.Add(s);
                    }
                return true;
            }
            catch (Exception ex) { Log.Error("LinkSources failed", ex); error = ex.GetType().Name; return false; }
        }

        private static readonly string[] PaneIds = { "WorkbookLinksPane", "WorkbookLinks", "EditLinksToFiles" };
    }

    /// <summary>
    /// Point 1: a feedback envelope that carries the engine, build and
    /// workbook already filled in. mailto: rather than SMTP: no credentials
    /// to lose, the user reads the address before sending, and their own
    /// mail program (with their own signature) does the sending.
    /// </summary>
    internal static class Feedback
    {
        internal const string Address = "feedback@addin.example";

        /// <summary>The build fingerprint every diagnostic in this add-in quotes.</summary>
        internal static string BuildId()
        {
            // Returns a placeholder rather than throwing, because the status text and the e-mail
            // both quote this value.
            try { return ProductVersion.BuildIdOf(ExcelDnaUtil.XllPath); }
            catch (Exception ex) { Log.Error("Feedback: the build fingerprint could not be read", ex); return "unknown build"; }
        }

        internal static void Open()
        {
            var app = (Application)ExcelDnaUtil.Application;
            // Each field starts as "?" and is filled by its own try, so one failing COM or native
            // call still leaves the others in the e-mail.
            string excel = "?", build = "?", os = "?", engine = "?";
            try { excel = app.Version; } catch { }
            // InvariantCulture keeps the build number free of locale group separators.
            try { build = app.Build.ToString(System.Globalization.CultureInfo.InvariantCulture); } catch { }
            try { os = app.OperatingSystem; } catch { }
            try { engine = NativeCore.Version(); } catch { }
            string buildId = BuildId();

            string body =
                "What happened, or what would you like cymelor to do?\r\n\r\n\r\n\r\n" +
                "-----\r\n" +
                "cymelor: " + ProductVersion.Current + " - build " + buildId + "\r\n" +
                "Engine: " + engine + "\r\n" +
                "Excel: " + excel + " build " + build + " - " + os + "\r\n" +
                "If something went wrong, attaching the log helps: " + Log.LogPath + "\r\n";
            // Subject and body are percent-encoded separately; the CRLF pairs in the body become
            // %0D%0A, which mailto needs for line breaks.
            string url =
                "mailto:" + Address +
                "?subject=" + Uri.EscapeDataString("cymelor " + ProductVersion.Current + " feedback") +
                "&body=" + Uri.EscapeDataString(body);

            // With the test setting on, the full URL is logged and nothing is launched.
            if (Settings.Current.FeedbackNoLaunch)
            {
                Log.Info($"Feedback: not launched (feedbackNoLaunch) - {url}");
                StatusBarSafe.SetAndLog(app, "cymelor: feedback email built but not opened (test setting).");
                return;
            }
            try
            {
                // UseShellExecute hands the mailto URL to the user's registered mail handler;
                // without a handler, Start throws.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
                StatusBarSafe.SetAndLog(app, "cymelor: a feedback email to " + Address + " is open in your mail program - nothing is sent until you press Send.");
            }
            catch (Exception ex)
            {
                Log.Error("Feedback: no mail program opened the link", ex);
                // The fallback message repeats the address and build details so the user can write
                // in by hand.
                StatusBarSafe.SetAndLog(app,
                    "cymelor: no mail program is set up here - email " + Address +
                    " and quote cymelor " + ProductVersion.Current + ", build " + buildId + ".");
            }
        }
    }
}
