// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 SDK's WinForms control) off
// Windows. The page shows in chromium's own window, opened over the control's place on the same
// DISPLAY; the control owns that browser, shows or minimizes it with itself and ends it on Dispose.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private Task starting;
        private Uri source;

        /// <summary>null until EnsureCoreWebView2Async has finished.</summary>
        public CoreWebView2 CoreWebView2 { get; private set; }

        /// <summary>Call on the UI thread; events of the page are raised on it.</summary>
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null) {
            return starting ?? (starting = Start(environment));
        }

        private async Task Start(CoreWebView2Environment environment) {
            if (environment == null) environment = await CoreWebView2Environment.CreateAsync();
            string window = "";
            if (IsHandleCreated && Width > 0 && Height > 0) {
                Rectangle place = RectangleToScreen(ClientRectangle);
                window = "--window-position=" + place.X + "," + place.Y + " --window-size=" + place.Width + "," + place.Height;
            }
            var core = await CoreWebView2.StartAsync(environment, window);
            if (IsDisposed) { core.Close(); throw new ObjectDisposedException(nameof(WebView2)); }
            CoreWebView2 = core;
            if (!Visible) core.ShowWindow(false);
            if (source != null) core.Navigate(source.AbsoluteUri);
        }

        /// <summary>Setting it navigates, at once or when the core is ready.</summary>
        public Uri Source {
            get => source;
            set { source = value; if (CoreWebView2 != null) CoreWebView2.Navigate(value.AbsoluteUri); }
        }

        protected override void OnVisibleChanged(EventArgs e) {
            base.OnVisibleChanged(e);
            // Deferred, so a form shown again (from the tray) is mapped before the browser is raised.
            if (IsHandleCreated) BeginInvoke(new Action(() => CoreWebView2?.ShowWindow(Visible))); else CoreWebView2?.ShowWindow(Visible);
        }

        protected override void Dispose(bool disposing) {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
