#nullable disable
using System;
using System.Windows.Forms;
using ExcelDna.Integration;
using Excel = Microsoft.Office.Interop.Excel;

namespace Lanvino
{
    /// <summary>
    /// The window a Lanvino dialog is owned by: Excel's own window.
    /// </summary>
    internal static class ExcelOwner
    {
        /// <summary>
        /// Excel's own window. ActiveWindow first, Excel's main window as the fallback; null
        /// where neither could be read.
        /// </summary>
        internal static IWin32Window Active()
        {
            try
            {
                Excel.Window win = ((Excel.Application)ExcelDnaUtil.Application).ActiveWindow;
                if (win != null)
                {
                    // Hwnd is converted through Int64 so the handle fits IntPtr on both 32- and
                    // 64-bit Excel.
                    IntPtr hwnd = new IntPtr(Convert.ToInt64(win.Hwnd));
                    if (hwnd != IntPtr.Zero) return new Handle(hwnd);
                }
            }
            catch (Exception ex)
            {
                Log.Info("Dialog owner: ActiveWindow.Hwnd unavailable (" + ex.GetType().Name + ")");
            }
            try
            {
                // Excel-DNA's main window handle is the fallback when there is no active window or
                // its handle reads as zero.
                IntPtr hwnd = ExcelDnaUtil.WindowHandle;
                if (hwnd != IntPtr.Zero) return new Handle(hwnd);
            }
            catch { }
            // A null owner lets ShowDialog fall back to its own default owner.
            return null;
        }

        /// <summary>
        /// Show a dialog form owned by Excel's window. Dispose stays with the caller.
        /// </summary>
        internal static DialogResult ShowModal(Form form)
        {
            return form.ShowDialog(Active());
        }

        private sealed class Handle : IWin32Window
        {
            internal Handle(IntPtr h) { Hwnd = h; }
            private IntPtr Hwnd { get; }
            IntPtr IWin32Window.Handle { get { return Hwnd; } }
        }
    }
}
