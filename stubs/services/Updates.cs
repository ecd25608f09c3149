// Stand-in for integrations.example (IntegrationProbe in Ralbenex.Oracle.Transport) and for downloads.example / updates.example, the
// release catalog and installers (UpdateDelivery and ReleaseCatalog in Ralbenex.Oracle.Windows).
// The catalog's signing key is not in the code, so this stand-in signs with its own RSA-3072 key (catalog-key.xml in
// the state dir): the app's signature check refuses the
// catalog, as it must. The releases listed are the installers in <state>/installers (Ralbenex.Oracle.Setup-<v>.exe,
// e.g. the setup build output that ./start copies there); an installer that is not there is 404.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralbenex.Oracle.Services;

public static class Updates
{
    const string Prefix = "Ralbenex.Oracle.Setup-";
    static readonly Regex Version = new Regex("\\A(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\.(0|[1-9][0-9]{0,3})\\z");

    public static void Map(WebApplication app, string state, Account account)
    {
        app.MapGet("/v1/integration-health", (HttpContext context) => Http.Send(context, 200, new JsonObject {
            ["schemaVersion"] = 1, ["service"] = "ralbenex-oracle-integrations", ["remoteAccessGranted"] = false,
            // The account service runs in this process; the feedback and administration portals are not stood in.
            ["serviceConnected"] = account.Serving, ["feedbackConnected"] = false, ["administrationConnected"] = false,
        })).RequireHost("integrations.example");

        string installers = Path.Combine(state, "installers");
        using var created = RSA.Create(3072);
        string keyPath = Path.Combine(state, "catalog-key.xml");
        if (!File.Exists(keyPath)) { File.WriteAllText(keyPath, created.ToXmlString(true)); Http.OwnerOnly(keyPath); }
        string keyXml = File.ReadAllText(keyPath);

        app.MapGet("/downloads/windows/updates.json", (HttpContext context) => {
            using var key = RSA.Create(); key.FromXmlString(keyXml);
            byte[] payload = Encoding.UTF8.GetBytes(Http.Text(Catalog(installers)));
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return Http.Send(context, 200, new JsonObject { ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(signature) });
        }).RequireHost("downloads.example", "updates.example");
        app.MapGet("/downloads/windows/{name}", (HttpContext context, string name) => {
            string path = Path.Combine(installers, name);
            if (!name.StartsWith(Prefix, StringComparison.Ordinal) || !name.EndsWith(".exe", StringComparison.Ordinal) || !Version.IsMatch(name.Substring(Prefix.Length, name.Length - Prefix.Length - 4)) || !File.Exists(path))
                return Results.NotFound();
            return Results.File(path, "application/vnd.microsoft.portable-executable");
        }).RequireHost("downloads.example", "updates.example");
    }

    /// <summary>The catalog payload in the key order the app reads, listing the installers present, newest first.</summary>
    static JsonObject Catalog(string installers)
    {
        long now = Http.Now; var releases = new JsonArray();
        var files = Directory.Exists(installers) ? Directory.GetFiles(installers, Prefix + "*.exe") : Array.Empty<string>();
        var found = files.Select(path => (path, version: Path.GetFileNameWithoutExtension(path).Substring(Prefix.Length)))
            .Where(entry => Version.IsMatch(entry.version) && new FileInfo(entry.path).Length is >= 1024 and <= 67108864)
            .OrderByDescending(entry => System.Version.Parse(entry.version)).Take(20);
        foreach (var (path, version) in found) {
            var info = new FileInfo(path);
            using var stream = File.OpenRead(path);
            releases.Add(new JsonObject {
                ["version"] = version, ["url"] = "https://downloads.example/downloads/windows/" + Prefix + version + ".exe",
                ["sha256"] = Http.Hex(SHA256.HashData(stream)), ["bytes"] = info.Length,
                ["publishedAt"] = Math.Min(now, new DateTimeOffset(info.LastWriteTimeUtc).ToUnixTimeMilliseconds()),
                ["title"] = "Ralbenex Oracle " + version, ["notes"] = new JsonArray("Setup built on this machine."),
                ["publisherSigned"] = false, ["publisherCertificateSha256"] = null,
            });
        }
        return new JsonObject { ["schemaVersion"] = 1, ["appId"] = "oracle", ["channel"] = "preview", ["sequence"] = now / 1000,
            ["publishedAt"] = now, ["expiresAt"] = now + 7L * 86400000, ["releases"] = releases };
    }
}
