// Stand-in for the remote servers Ralbenex Oracle names in its code, for runs on a machine without them:
// gateway.remote-desk.example (Gateway.cs), account.remote-desk.example (Account.cs), integrations.example and
// downloads.example / updates.example (Updates.cs). One process serves them all over HTTPS on 127.0.0.1:443 and tells
// them apart by the Host header; ./start maps the names to 127.0.0.1, makes the certificate and starts it.
// Usage: dotnet Ralbenex.Oracle.Services.dll <state dir>   (the state dir holds server.pfx, pfx.pass, installers/;
// this program adds owner.key, account.json, catalog-key.xml and writes 'ready' once it listens).
using System.Net;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Server.Kestrel.Core;

namespace Ralbenex.Oracle.Services;

public static class Program
{
    public static void Main(string[] args)
    {
        string state = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = Array.Empty<string>(), ContentRootPath = state });
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(options => options.Listen(IPAddress.Loopback, 443, listen => {
            listen.Protocols = HttpProtocols.Http1;
            listen.UseHttps(Path.Combine(state, "server.pfx"), File.ReadAllText(Path.Combine(state, "pfx.pass")).Trim());
        }));
        var app = builder.Build();
        app.UseWebSockets();
        var gateway = new Gateway(Http.Secret(Path.Combine(state, "owner.key")));
        var account = new Account(Path.Combine(state, "account.json"), gateway);
        gateway.Map(app, "gateway.remote-desk.example");
        account.Map(app, "account.remote-desk.example");
        Updates.Map(app, state, account);
        app.Lifetime.ApplicationStarted.Register(() => {
            File.WriteAllText(Path.Combine(state, "ready"), DateTime.UtcNow.ToString("o") + "\n");
            Console.WriteLine("Oracle stand-in servers listening on 127.0.0.1:443");
        });
        app.Run();
    }
}

/// <summary>A refusal with the HTTP status and the error name the Oracle clients read from {"error":...}.</summary>
public sealed class Fail : Exception
{
    public readonly int Status;
    public Fail(int status, string code) : base(code) { Status = status; }
}

public static class Http
{
    static readonly JsonSerializerOptions Compact = new JsonSerializerOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    public static string Text(JsonNode node) => node.ToJsonString(Compact);

    /// <summary>Writes a JSON body with an exact Content-Length (the clients bound it).</summary>
    public static Task Send(HttpContext context, int status, JsonNode body, string type = "application/json; charset=utf-8")
    {
        byte[] bytes = Encoding.UTF8.GetBytes(Text(body));
        context.Response.StatusCode = status; context.Response.ContentType = type; context.Response.ContentLength = bytes.Length;
        context.Response.Headers.CacheControl = "no-store";
        return context.Response.Body.WriteAsync(bytes).AsTask();
    }
    public static Task Error(HttpContext context, int status, string code) => Send(context, status, new JsonObject { ["error"] = code });

    /// <summary>Reads a JSON object body of at most <paramref name="limit"/> bytes (Kestrel answers Expect: 100-continue on the first read).</summary>
    public static async Task<JsonObject> Body(HttpContext context, int limit)
    {
        if (context.Request.ContentLength > limit) throw new Fail(413, "request_too_large");
        using var memory = new MemoryStream(); byte[] chunk = new byte[8192]; int count;
        while ((count = await context.Request.Body.ReadAsync(chunk)) > 0) {
            if (memory.Length + count > limit) throw new Fail(413, "request_too_large");
            memory.Write(chunk, 0, count);
        }
        try { return JsonNode.Parse(new UTF8Encoding(false, true).GetString(memory.ToArray())) as JsonObject ?? throw new Fail(400, "invalid_request"); }
        catch (Exception ex) when (ex is JsonException || ex is ArgumentException) { throw new Fail(400, "invalid_request"); }
    }

    public static string Hex(byte[] value) => Convert.ToHexString(value).ToLowerInvariant();
    public static string Random(int bytes) => Hex(System.Security.Cryptography.RandomNumberGenerator.GetBytes(bytes));
    public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>The 64-hex secret kept in <paramref name="path"/>, made on first use (owner-only file).</summary>
    public static string Secret(string path)
    {
        if (File.Exists(path)) { string text = File.ReadAllText(path).Trim(); if (System.Text.RegularExpressions.Regex.IsMatch(text, "\\A[a-f0-9]{64}\\z")) return text; }
        string value = Random(32);
        File.WriteAllText(path, value + "\n"); OwnerOnly(path);
        return value;
    }
    public static void OwnerOnly(string path) { if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite); }

    /// <summary>Constant-time comparison of a presented bearer token with the expected lower-case hex key.</summary>
    public static bool Bearer(HttpContext context, string expected)
    {
        string header = context.Request.Headers.Authorization.ToString();
        if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
        byte[] given = Encoding.ASCII.GetBytes(header.Substring(7).Trim().ToLowerInvariant()), wanted = Encoding.ASCII.GetBytes(expected);
        return System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(given, wanted);
    }
}
