using System;
using System.IO;
using Microsoft.Web.WebView2.Core;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    /// <summary>
    /// The page is served only through DesktopWindow's WebResourceRequested handler (WebViewSetup),
    /// which answers every request of the web view.
    /// </summary>
    public sealed class WebViewTests
    {
        private static CoreWebView2WebResourceResponse Request(string uri)
        {
            var setupType = Type.GetType("Ralbenex.Oracle.App.DesktopWindow+WebViewSetup, Ralbenex.Oracle", true);
            var setup = Activator.CreateInstance(setupType);
            setupType.GetField("environment").SetValue(setup, CoreWebView2Environment.CreateAsync(null, Path.GetTempPath(), null).Result);
            var e = new CoreWebView2WebResourceRequestedEventArgs(new CoreWebView2WebResourceRequest(uri));
            setupType.GetMethod("OnWebResourceRequested").Invoke(setup, new object[] { null, e });
            return e.Response;
        }

        [Theory]
        [InlineData("https://oracle.localhost/favicon.ico")]
        [InlineData("https://example.com/index.html")]
        public void ARequestOutsideTheAllowListIsBlocked(string uri)
        {
            Assert.Equal(403, Request(uri).StatusCode);
        }
    }
}
