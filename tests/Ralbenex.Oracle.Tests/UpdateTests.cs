using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ralbenex.Oracle.Transport;
using Ralbenex.Oracle.Windows;
using Xunit;

namespace Ralbenex.Oracle.Tests
{
    // The update catalog and integration jobs. The catalog key is not in the code, so the catalogs here are signed
    // with the test's own RSA-3072 key and checked through the same ReleaseCatalog.Verify call the app makes.
    // The fixed HTTPS addresses the code fetches are answered by a local HttpListener: WebRequest.RegisterPrefix
    // hands each request for those hosts to a plain HttpWebRequest aimed at the listener.
    public sealed class UpdateTests : IDisposable
    {
        private static readonly RSACryptoServiceProvider Signer = new RSACryptoServiceProvider(3072);
        private static readonly Dictionary<string, KeyValuePair<string, byte[]>> Served = new Dictionary<string, KeyValuePair<string, byte[]>>();
        private static readonly string Local;
        private readonly string cache = Path.Combine(Path.GetTempPath(), "oracle-updates-" + Guid.NewGuid().ToString("N"));

        private sealed class ToListener : IWebRequestCreate
        {
            public WebRequest Create(Uri uri) { return WebRequest.CreateDefault(new Uri(Local + uri.Host + uri.PathAndQuery)); }
        }

        static UpdateTests()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0); probe.Start();
            Local = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/"; probe.Stop();
            var listener = new HttpListener(); listener.Prefixes.Add(Local); listener.Start();
            new Thread(() => { while (true) Answer(listener.GetContext()); }) { IsBackground = true }.Start();
            WebRequest.RegisterPrefix("https://downloads.example/", new ToListener());
            WebRequest.RegisterPrefix("https://integrations.example/", new ToListener());
        }

        private static void Answer(HttpListenerContext context)
        {
            KeyValuePair<string, byte[]> body;
            lock (Served) if (!Served.TryGetValue(context.Request.Url.AbsolutePath, out body)) body = default(KeyValuePair<string, byte[]>);
            if (body.Value == null) context.Response.StatusCode = 404;
            else { context.Response.ContentType = body.Key; context.Response.ContentLength64 = body.Value.Length; context.Response.OutputStream.Write(body.Value, 0, body.Value.Length); }
            context.Response.Close();
        }

        private static void Serve(string hostAndPath, string type, byte[] body) { lock (Served) Served["/" + hostAndPath] = new KeyValuePair<string, byte[]>(type, body); }

        public void Dispose() { if (Directory.Exists(cache)) Directory.Delete(cache, true); }

        private static long Now { get { return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(); } }

        private static object Release(string version, byte[] installer)
        {
            string sha;
            using (var digest = SHA256.Create()) sha = BitConverter.ToString(digest.ComputeHash(installer)).Replace("-", "").ToLowerInvariant();
            return new Dictionary<string, object> { { "version", version }, { "url", "https://downloads.example/downloads/windows/Ralbenex.Oracle.Setup-" + version + ".exe" },
                { "sha256", sha }, { "bytes", installer.Length }, { "publishedAt", Now - 120000 }, { "title", "Ralbenex Oracle " + version },
                { "notes", new[] { "Fixes." } }, { "publisherSigned", false }, { "publisherCertificateSha256", null } };
        }

        private static string Catalog(long sequence, long publishedAt, long expiresAt, params object[] releases)
        {
            var payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "schemaVersion", 1 },
                { "appId", "oracle" }, { "channel", "preview" }, { "sequence", sequence }, { "publishedAt", publishedAt }, { "expiresAt", expiresAt }, { "releases", releases } }));
            return "{\"payload\":\"" + Convert.ToBase64String(payload) + "\",\"signature\":\"" + Convert.ToBase64String(Signer.SignData(payload, CryptoConfig.MapNameToOID("SHA256"))) + "\"}";
        }

        private static byte[] Installer(byte fill) { var bytes = new byte[2048]; for (int i = 0; i < bytes.Length; i++) bytes[i] = (byte)(i * 7 + fill); return bytes; }

        [Fact]
        public void SignedCatalogIsFetchedAndVerifiedAndOffersItsNewestNewerRelease()
        {
            Serve("downloads.example/downloads/windows/updates.json", "application/json", Encoding.UTF8.GetBytes(Catalog(12, Now - 60000, Now + 86400000,
                Release("0.26.3", Installer(2)), Release("99.0.0", Installer(1)), Release("0.27.0", Installer(3)))));

            var catalog = ReleaseCatalog.Verify(UpdateDelivery.FetchCatalog(), Signer.ToXmlString(false), Now, 12);
            var release = catalog.Available("0.26.4");
            Assert.Equal("99.0.0", release.Version);
            Assert.Null(catalog.Available("99.0.0"));
            // An unsigned preview is never installed automatically.
            Assert.False(ReleaseCatalog.CanInstall(release, "0.26.4", true, true));
        }

        [Fact]
        public void CatalogWithAWrongSignatureOrThatIsExpiredOrRolledBackIsRefused()
        {
            var release = Release("0.27.0", Installer(1));
            string key = Signer.ToXmlString(false);
            // Signed by another key: what the stand-in service's catalog meets in the app, which passes the embedded key.
            Assert.Throws<InvalidDataException>(() => ReleaseCatalog.Verify(Catalog(5, Now - 60000, Now + 86400000, release), UpdateTrust.PublicKey, Now, 0));
            Assert.Throws<InvalidDataException>(() => ReleaseCatalog.Verify(Catalog(5, Now - 172800000, Now - 1000, release), key, Now, 0));
            Assert.Throws<InvalidDataException>(() => ReleaseCatalog.Verify(Catalog(5, Now - 60000, Now + 86400000, release), key, Now, 6));
            Assert.Equal(6, ReleaseCatalog.Verify(Catalog(6, Now - 60000, Now + 86400000, release), key, Now, 6).Sequence);
        }

        [Fact]
        public void DownloadWhoseHashDoesNotMatchIsRefusedAndLeavesNoFile()
        {
            var release = Release("98.0.0", Installer(1));
            var catalog = ReleaseCatalog.Verify(Catalog(1, Now - 60000, Now + 86400000, release), Signer.ToXmlString(false), Now, 0);
            Serve("downloads.example/downloads/windows/Ralbenex.Oracle.Setup-98.0.0.exe", "application/octet-stream", Installer(9));

            var error = Assert.Throws<InvalidDataException>(() => UpdateDelivery.Download(catalog.Releases[0], cache));
            Assert.Equal("Update hash mismatch.", error.Message);
            Assert.Empty(Directory.GetFiles(cache));
        }

        [Fact]
        public void IntegrationsAreHealthyOnlyWhenAllThreeConnectAndAStatusGrantingRemoteAccessIsInvalid()
        {
            const string healthy = "{\"schemaVersion\":1,\"service\":\"ralbenex-oracle-integrations\",\"remoteAccessGranted\":false,\"serviceConnected\":true,\"feedbackConnected\":true,\"administrationConnected\":true}";
            Serve("integrations.example/v1/integration-health", "application/json; charset=utf-8", Encoding.UTF8.GetBytes(healthy));
            Assert.True(IntegrationProbe.Check());
            Serve("integrations.example/v1/integration-health", "application/json", Encoding.UTF8.GetBytes(healthy.Replace("\"feedbackConnected\":true", "\"feedbackConnected\":false")));
            Assert.False(IntegrationProbe.Check());
            Assert.Throws<InvalidDataException>(() => IntegrationProbe.Validate(healthy.Replace("\"remoteAccessGranted\":false", "\"remoteAccessGranted\":true")));
        }
    }
}
