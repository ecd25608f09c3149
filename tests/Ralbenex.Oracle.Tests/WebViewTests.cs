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

        [Fact]
        public void ThePageIsServedFromTheUiFolder()
        {
            var response = Request("https://oracle.localhost/index.html");
            Assert.Equal(200, response.StatusCode);
            using (var content = new MemoryStream())
            {
                using (response.Content) response.Content.CopyTo(content);
                Assert.Equal(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ui", "index.html")), content.ToArray());
            }
        }

        [Theory]
        [InlineData("https://oracle.localhost/favicon.ico")]
        [InlineData("https://oracle.localhost/index.html?page=1")]
        [InlineData("http://oracle.localhost/index.html")]
        [InlineData("https://example.com/index.html")]
        public void ARequestOutsideTheAllowListIsBlocked(string uri)
        {
            Assert.Equal(403, Request(uri).StatusCode);
        }
    }
}
