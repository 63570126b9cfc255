using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using Microsoft.Office.Interop.Excel;
using Application = Microsoft.Office.Interop.Excel.Application;

namespace Lanvino
{
    /// <summary>
    /// Opens the add-in's own Name Manager window, or Excel's own Name Manager when the
    /// take-over is switched off, WebView2 is not available, or the window fails to open.
    /// </summary>
    static class NameManager
    {
        /// <summary>True while Excel's own Name Manager is being opened.</summary>
        internal static bool NativeOpening { get; private set; }

        /// <summary>Whether the last <see cref="Open"/> call opened a Name Manager. Reset at
        /// the top of every <see cref="Open"/>.</summary>
        internal static bool Handled { get; private set; }

        internal static void Open()
        {
            // Handled is cleared first so any early return below reports that no Name Manager
            // opened.
            Handled = false;

            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            // The cast to object compares the COM reference itself with null.
            if ((object)app.ActiveWorkbook == null)
            { StatusBarSafe.SetAndLog(app, "cymelor: no workbook - Name Manager needs one open"); return; }

            // When a test pick is set, the headless path runs and no window opens.
            if (NameDedupe.TestPick != null)
            {
                NameDedupe.RunHeadless(app, app.ActiveWorkbook);
                Handled = true;
                return;
            }

            if (!Settings.Current.TakeOverNameManager) { OpenNative(); return; }

            if (WebViewHealth.Degraded)
            {
                Log.Info("Name Manager: WebView2 is not available, so Excel's own Name Manager opens");
                OpenNative(); return;
            }

            // Any failure opening the add-in's own window falls back to Excel's Name Manager, so
            // the user still gets one.
            try { NameManagerForm.ShowOrFocus(); Handled = true; }
            catch (Exception e)
            { Log.Error("cymelor's Name Manager window could not open - opening Excel's own instead", e); OpenNative(); }
        }

        /// <summary>Opens Excel's own Name Manager, with <see cref="NativeOpening"/> set
        /// around the call.</summary>
        internal static void OpenNative()
        {
            var app = (Microsoft.Office.Interop.Excel.Application)ExcelDnaUtil.Application;
            if ((object)app.ActiveWorkbook == null)
            { StatusBarSafe.SetAndLog(app, "cymelor: no workbook - Name Manager needs one open"); return; }
            // NativeOpening stays true only for the duration of the call, and the finally block
            // clears it even when the call throws.
            NativeOpening = true;
            try { ComMso.Execute(app, "NameManager"); Handled = true; }
            catch (Exception e)
            { Log.Error("Could not open Excel's Name Manager", e); StatusBarSafe.SetAndLog(app, "cymelor: Excel would not open its Name Manager - see the log"); }
            finally { NativeOpening = false; }
        }
    }
}
