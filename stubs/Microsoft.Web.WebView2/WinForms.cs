// Stands in for the WebView2 browser control (Microsoft.Web.WebView2.WinForms): an empty WinForms control
// holding the stand-in CoreWebView2 (see Core.cs).
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(SynchronizationContext.Current);
                Browser.Open(CoreWebView2);
            }
            return Task.CompletedTask;
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && CoreWebView2 != null) Browser.Closed(CoreWebView2);
            base.Dispose(disposing);
        }
    }
}
