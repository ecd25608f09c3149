// Stands in for Microsoft.Web.WebView2.WinForms.WebView2 (the WebView2 SDK's WinForms control) off
// Windows. The page shows in chromium's own window, opened over the control's place on the same
// DISPLAY; the control owns that browser, moves it over its place or off screen as the control or
// its form is shown or hidden, and ends it on Dispose. As the control inside its form on Windows,
// it holds the WinForms focus while the page has focus: it takes it when the page gains focus, takes
// it back from a window of the app shown without activation (Mono activates those all the same),
// and when the page's window loses focus to another application its form, if it holds the focus, is
// deactivated and left without it. Where the focus went is asked of the X server, which has moved it
// before the page hears of the blur; the forms' own focus changes only once Mono has handled that.
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        private Task starting;
        private Uri source;
        private Form away; // off screen; holds the focus while the user is in another application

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
            core.PageFocus = OnPageFocus;
            // Mono raises no VisibleChanged on a control whose form is hidden.
            if (FindForm() is Form form) form.VisibleChanged += delegate { OnVisibleChanged(EventArgs.Empty); };
            if (!Visible) core.ShowWindow(false, Point.Empty);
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
            if (IsHandleCreated) BeginInvoke(new Action(() => CoreWebView2?.ShowWindow(Visible, PointToScreen(Point.Empty)))); else if (!Visible) CoreWebView2?.ShowWindow(false, Point.Empty);
        }

        private void OnPageFocus(bool focused) {
            if (focused) { if (!Focused) Focus(); return; }
            var form = FindForm();
            if (form == null || !form.ContainsFocus || FocusInThisApp()) return;
            if (away == null) { away = new Form { Owner = form, ShowInTaskbar = false, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = new Rectangle(-32000, -32000, 1, 1) }; away.Show(); }
            away.Focus();
            typeof(Form).GetMethod("OnDeactivate", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, new object[] { EventArgs.Empty });
        }

        private static IntPtr display;

        /// <summary>Whether the X server's input focus is in a window of one of the app's open forms.</summary>
        private static bool FocusInThisApp() {
            if (display == IntPtr.Zero) display = XOpenDisplay(IntPtr.Zero);
            if (display == IntPtr.Zero) return false;
            XGetInputFocus(display, out IntPtr focus, out _);
            IntPtr top = TopWindow(focus);
            return top != IntPtr.Zero && Application.OpenForms.Cast<Form>().Any(form => form.IsHandleCreated && TopWindow(form.Handle) == top);
        }

        /// <summary>The window's ancestor just below the root (a window manager's frame, where there is one); zero for none.</summary>
        private static IntPtr TopWindow(IntPtr window) {
            while ((long)window > 1) { // 0 and 1 are None and PointerRoot
                if (XQueryTree(display, window, out IntPtr root, out IntPtr parent, out IntPtr children, out _) == 0) return IntPtr.Zero;
                if (children != IntPtr.Zero) XFree(children);
                if (parent == root) return window;
                window = parent;
            }
            return IntPtr.Zero;
        }

        [DllImport("libX11")] private static extern IntPtr XOpenDisplay(IntPtr name);
        [DllImport("libX11")] private static extern int XGetInputFocus(IntPtr display, out IntPtr focus, out int revertTo);
        [DllImport("libX11")] private static extern int XQueryTree(IntPtr display, IntPtr window, out IntPtr root, out IntPtr parent, out IntPtr children, out int count);
        [DllImport("libX11")] private static extern int XFree(IntPtr data);

        protected override void OnLostFocus(EventArgs e) {
            base.OnLostFocus(e);
            if (IsHandleCreated) BeginInvoke(new Action(() => {
                var taker = Application.OpenForms.Cast<Form>().FirstOrDefault(form => form.ContainsFocus);
                if (taker != null && (bool)typeof(Form).GetProperty("ShowWithoutActivation", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(taker)) Focus();
            }));
        }

        protected override void Dispose(bool disposing) {
            if (disposing) CoreWebView2?.Close();
            base.Dispose(disposing);
        }
    }
}
