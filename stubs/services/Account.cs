// Stand-in for account.remote-desk.example, the Oracle account API that NativeAccountClient (Ralbenex.Oracle.Transport) speaks:
// POST /v1/native/link/start, /link/poll, /challenge, /execute. Every device that links joins one account
// (owner@remote-desk.example). Link polls and signed actions are verified against the
// device certificate sent at link/start. Where the real service waits for the owner in the portal (link approval,
// trusted-access review, access verification), this stand-in takes the owner's part and approves at the next poll.
// Session requests get their relay room on the stand-in gateway (Gateway.cs); the request ends with the room.
// The account also holds a plain stand-in Android phone (the viewer-* actions) whose shared screen is an image drawn
// here, and a mailbox for browser offers: a remote browser (the viewer page in viewer/, served at /viewer/) posts its
// WebRTC offer to POST /v1/browser/offers and reads the host's answer at GET /v1/browser/offers/<id> (both with the
// owner key that ./start prints; GET /v1/browser/hosts lists the hosts it can ask). Devices, nicknames, access
// profiles and trusted-access policies persist in account.json.
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Ralbenex.Oracle.Services;

public sealed class Account
{
    public sealed class Device
    {
        public string Pin { get; set; } public string Certificate { get; set; } public string Name { get; set; } public string Nickname { get; set; }
        public string Platform { get; set; } = "windows"; public string GrantHash { get; set; } public long GrantExpiresAt { get; set; }
        public Dictionary<string, string> Profiles { get; set; } = new Dictionary<string, string>();
        [JsonIgnore] public long LastSeen; [JsonIgnore] public bool Accepting, UnattendedAccepting, BrowserHosting;
    }
    public sealed class Policy
    {
        public string Id { get; set; } public string Host { get; set; } public string Controller { get; set; } public int Revision { get; set; }
        public string[] Screens { get; set; } public string Layout { get; set; } public string Nonce { get; set; }
        public bool AllowControl { get; set; } public bool AllowClipboard { get; set; } public bool AllowFiles { get; set; } public bool AutomaticConnections { get; set; }
        public long ExpiresAt { get; set; } public bool Enabled { get; set; } public bool Activated { get; set; }
    }
    public sealed class Store
    {
        public string OwnerUid { get; set; } public string Email { get; set; }
        public List<Device> Devices { get; set; } = new List<Device>(); public List<Policy> Policies { get; set; } = new List<Policy>();
    }
    sealed class Link { public string Id, Code, Transcript, Pin, Name; public byte[] Certificate; public long ExpiresAt; public bool Approved; public JsonObject Linked; }
    sealed class Challenge { public string Id, Pin, GrantHash, Action, Transcript; public JsonObject Payload; public long ExpiresAt; }
    sealed class Request
    {
        public string Id, Host, Controller, RequestId, State, Profile, Mode = "attended", PolicyId; public int PolicyRevision;
        public bool WantControl, WantClipboard, WantFiles, Seen; public long ExpiresAt, AuthenticatedAt; public Gateway.Room Room; public JsonObject Authorization;
    }
    sealed class Enrollment { public string Id, PolicyId, Host, State = "pending"; public long ExpiresAt; public bool Seen; }
    sealed class Offer { public string Id, Host, Controller, RequestId, Spki, Text, Hash, Signature, State = "requested", Answer, AnswerSignature, InvitationProfile; public long ExpiresAt; public JsonArray Ice; }
    sealed class Viewing { public string Id, Host, Viewer; public long ExpiresAt; public int Sequence; }

    const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
    const int PhoneWidth = 270, PhoneHeight = 480;
    readonly object gate = new object();
    readonly string path; readonly Gateway gateway; readonly Store store;
    readonly Dictionary<string, Link> links = new Dictionary<string, Link>();
    readonly Dictionary<string, Challenge> challenges = new Dictionary<string, Challenge>();
    readonly List<Request> requests = new List<Request>();
    readonly List<Enrollment> enrollments = new List<Enrollment>();
    readonly List<Offer> offers = new List<Offer>();
    readonly List<Viewing> viewings = new List<Viewing>();
    readonly Dictionary<string, Func<Device, JsonObject, JsonObject>> actions;
    public bool Serving { get; private set; }

    public Account(string path, Gateway gateway)
    {
        this.path = path; this.gateway = gateway;
        store = File.Exists(path) ? JsonSerializer.Deserialize<Store>(File.ReadAllText(path)) : new Store { OwnerUid = "owner-" + Http.Random(8) };
        store.Email ??= "owner@remote-desk.example";
        if (!store.Devices.Exists(d => d.Platform == "android"))
            store.Devices.Add(new Device { Pin = Http.Random(32).ToUpperInvariant(), Name = "Stand-in phone", Platform = "android" });
        Save();
        actions = new Dictionary<string, Func<Device, JsonObject, JsonObject>> {
            ["sync"] = Sync, ["save-access-profile"] = SaveProfile, ["save-device-nickname"] = SaveNickname, ["request"] = RequestSession,
            ["room"] = Room, ["join"] = Join, ["cancel"] = Cancel, ["unlink"] = Unlink,
            ["browser-host"] = BrowserHost, ["browser-answer"] = BrowserAnswer, ["browser-stop"] = BrowserStop,
            ["viewer-configuration"] = ViewerConfiguration, ["viewer-request"] = ViewerRequest, ["viewer-read"] = ViewerRead, ["viewer-stop"] = ViewerStop,
            ["unattendedEnroll"] = Enroll, ["unattendedActivate"] = Activate, ["unattendedPause"] = (d, p) => Change(d, p, "Pause"),
            ["unattendedResume"] = (d, p) => Change(d, p, "Resume"), ["unattendedRevoke"] = (d, p) => Change(d, p, "Revoke"), ["unattendedConnect"] = Connect,
        };
        Serving = true;
    }

    public void Map(WebApplication app, string host)
    {
        app.MapPost("/v1/native/link/start", c => Handle(c, 16384, LinkStart)).RequireHost(host);
        app.MapPost("/v1/native/link/poll", c => Handle(c, 16384, LinkPoll)).RequireHost(host);
        app.MapPost("/v1/native/challenge", c => Handle(c, 32768, IssueChallenge)).RequireHost(host);
        app.MapPost("/v1/native/execute", c => Handle(c, 16384, Execute)).RequireHost(host);
        app.MapPost("/v1/browser/offers", c => Owner(c, () => Handle(c, 32768, PostOffer))).RequireHost(host);
        app.MapGet("/v1/browser/offers/{id}", (HttpContext c, string id) => Owner(c, () => Handle(c, 0, _ => ReadOffer(id)))).RequireHost(host);
        app.MapDelete("/v1/browser/offers/{id}", (HttpContext c, string id) => Owner(c, () => Handle(c, 0, _ => { offers.RemoveAll(o => o.Id == id); return new JsonObject { ["stopped"] = true }; }))).RequireHost(host);
        app.MapGet("/v1/browser/hosts", c => Owner(c, () => Handle(c, 0, _ => BrowserHosts()))).RequireHost(host);
        // The stand-in viewer page (viewer/index.html, viewer.js) that a remote browser opens.
        app.MapGet("/viewer/{file?}", (HttpContext c, string file) => Viewer(c, file ?? "index.html")).RequireHost(host);
    }

    Task Owner(HttpContext context, Func<Task> next) => Http.Bearer(context, gateway.OwnerKey) ? next() : Http.Error(context, 401, "owner_key_required");

    async Task Handle(HttpContext context, int limit, Func<JsonObject, JsonObject> handler)
    {
        try {
            JsonObject body = limit > 0 ? await Http.Body(context, limit) : null, result;
            lock (gate) { Prune(); result = handler(body); }
            await Http.Send(context, 200, result);
        }
        catch (Fail fail) { await Http.Error(context, fail.Status, fail.Message); }
    }

    void Save()
    {
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(store, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temporary, path, true);
    }

    // ---- payload readers: a malformed field is a 400 invalid_request ----
    static JsonValue Value(JsonObject o, string key) => o?[key] as JsonValue;
    static string Str(JsonObject o, string key, int max)
    {
        if (Value(o, key) is not JsonValue v || !v.TryGetValue(out string s) || s.Length == 0 || s.Length > max || s.IndexOfAny(new[] { '\r', '\n', '\0' }) >= 0) throw new Fail(400, "invalid_request");
        return s;
    }
    static string Hex(JsonObject o, string key, int length) { string s = Str(o, key, length); if (!Regex.IsMatch(s, "\\A[a-f0-9]+\\z") || s.Length != length) throw new Fail(400, "invalid_request"); return s; }
    static string Pin(JsonObject o, string key) { string s = Str(o, key, 64); if (!Regex.IsMatch(s, "\\A[A-F0-9]{64}\\z")) throw new Fail(400, "invalid_request"); return s; }
    static bool Bool(JsonObject o, string key)
    {
        var kind = Value(o, key)?.GetValueKind();
        if (kind != JsonValueKind.True && kind != JsonValueKind.False) throw new Fail(400, "invalid_request");
        return kind == JsonValueKind.True;
    }
    static bool OptBool(JsonObject o, string key) => o.ContainsKey(key) && Bool(o, key);
    static long Int(JsonObject o, string key) { if (Value(o, key) is not JsonValue v || !v.TryGetValue(out long n)) throw new Fail(400, "invalid_request"); return n; }
    static byte[] Base64(string text) { try { return Convert.FromBase64String(text); } catch (FormatException) { throw new Fail(400, "invalid_request"); } }
    static string Hash(string grant) => Http.Hex(SHA256.HashData(Encoding.ASCII.GetBytes(grant)));
    static string PinOf(byte[] der) => Convert.ToHexString(SHA256.HashData(der));
    static RSA Key(Device device) => X509CertificateLoader.LoadCertificate(Convert.FromBase64String(device.Certificate)).GetRSAPublicKey();
    static bool Verify(RSA key, string text, byte[] signature) => key.VerifyData(Encoding.UTF8.GetBytes(text), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    Device Find(string pin) => store.Devices.Find(d => d.Pin == pin);
    Device Peer(Device caller, JsonObject p, string key)
    {
        Device peer = Find(Pin(p, key)) ?? throw new Fail(404, "device_not_found");
        if (peer == caller) throw new Fail(400, "invalid_request");
        return peer;
    }
    bool Online(Device d, long now) => d.Platform == "android" || d.LastSeen >= now - 45000;
    bool Busy(Device d) => requests.Exists(r => r.Host == d.Pin || r.Controller == d.Pin);

    void Prune()
    {
        long now = Http.Now; bool changed = false;
        foreach (var id in links.Where(l => l.Value.ExpiresAt <= now).Select(l => l.Key).ToList()) links.Remove(id);
        foreach (var id in challenges.Where(c => c.Value.ExpiresAt <= now).Select(c => c.Key).ToList()) challenges.Remove(id);
        requests.RemoveAll(r => r.Room == null && r.ExpiresAt <= now);
        foreach (var e in enrollments.Where(e => e.ExpiresAt <= now).ToList()) { enrollments.Remove(e); changed |= store.Policies.RemoveAll(p => p.Id == e.PolicyId && !p.Activated) > 0; }
        changed |= store.Policies.RemoveAll(p => p.ExpiresAt <= now) > 0;
        offers.RemoveAll(o => o.ExpiresAt <= now); viewings.RemoveAll(v => v.ExpiresAt <= now);
        if (changed) Save();
    }

    // ---- link ----
    JsonObject LinkStart(JsonObject body)
    {
        byte[] der = Base64(Str(body, "certificate", 8192)); string name = Str(body, "name", 64);
        try { using RSA key = X509CertificateLoader.LoadCertificate(der).GetRSAPublicKey(); if (key == null || key.KeySize < 3072) throw new Fail(400, "invalid_certificate"); }
        catch (CryptographicException) { throw new Fail(400, "invalid_certificate"); }
        if (links.Count >= 64) throw new Fail(429, "too_many_requests");
        long expiresAt = Http.Now + 300000; string id = Http.Random(32), pin = PinOf(der);
        var code = new StringBuilder();
        foreach (byte b in RandomNumberGenerator.GetBytes(10)) { if (code.Length == 5) code.Append('-'); code.Append(Alphabet[b & 31]); }
        var link = new Link { Id = id, Code = code.ToString(), Pin = pin, Name = name, Certificate = der, ExpiresAt = expiresAt,
            Transcript = Http.Text(new JsonArray("Ralbenex Oracle native account link v1", id, pin, name, expiresAt)) };
        links[id] = link;
        return new JsonObject { ["id"] = id, ["code"] = link.Code, ["transcript"] = link.Transcript, ["expiresAt"] = expiresAt, ["fingerprint"] = pin,
            ["verificationUrl"] = "https://account.remote-desk.example/?page=devices#link=" + link.Code.Replace("-", "") };
    }

    JsonObject LinkPoll(JsonObject body)
    {
        string id = Hex(body, "id", 64); byte[] signature = Base64(Str(body, "signature", 1024));
        if (!links.TryGetValue(id, out Link link)) throw new Fail(410, "native_link_expired");
        using (RSA key = X509CertificateLoader.LoadCertificate(link.Certificate).GetRSAPublicKey())
            if (!Verify(key, link.Transcript, signature)) throw new Fail(401, "native_proof_invalid");
        // The owner's part: the first signed poll is approved, the next one receives the grant.
        if (!link.Approved) { link.Approved = true; return new JsonObject { ["state"] = "pending" }; }
        // Later polls of a linked request get the same answer (a client that lost it can ask again until it expires).
        if (link.Linked != null) return (JsonObject)link.Linked.DeepClone();
        Device device = Find(link.Pin);
        if (device == null) {
            if (store.Devices.Count >= 120) throw new Fail(409, "native_account_restricted");
            store.Devices.Add(device = new Device { Pin = link.Pin });
        }
        device.Certificate = Convert.ToBase64String(link.Certificate); device.Name = link.Name;
        byte[] grant = RandomNumberGenerator.GetBytes(32);
        device.GrantHash = Hash(Http.Hex(grant)); device.GrantExpiresAt = Http.Now + 86400000 - 60000;
        byte[] envelope;
        using (RSA key = Key(device)) envelope = key.Encrypt(grant, RSAEncryptionPadding.OaepSHA256);
        Save();
        return link.Linked = new JsonObject { ["state"] = "linked", ["deviceId"] = device.Pin, ["encryptedGrant"] = Convert.ToBase64String(envelope), ["email"] = store.Email, ["expiresAt"] = device.GrantExpiresAt };
    }

    // ---- signed actions ----
    JsonObject IssueChallenge(JsonObject body)
    {
        string pin = Pin(body, "deviceId"), grant = Hex(body, "grant", 64), action = Str(body, "action", 40);
        JsonObject payload = body["payload"] as JsonObject ?? throw new Fail(400, "invalid_request");
        Device device = Find(pin);
        if (device?.GrantHash == null || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(device.GrantHash), Encoding.ASCII.GetBytes(Hash(grant))))
            throw new Fail(401, "native_link_required");
        // An expired link may only be refreshed (a read-only sync, which renews it) for 31 days; after that it is gone for
        // good (the app then deletes its saved link) and only a new link restores access.
        if (device.GrantExpiresAt <= Http.Now && (action != "sync" || device.GrantExpiresAt <= Http.Now - 2678400000L)) throw new Fail(410, "native_link_required");
        if (!actions.ContainsKey(action)) throw new Fail(400, "unsupported_action");
        long expiresAt = Http.Now + 60000; string id = Http.Random(32);
        // The payload is echoed with its keys in the order sent and its values as sent, compactly (no raw CR/LF).
        string transcript = Http.Text(new JsonArray("Ralbenex Oracle native action v1", id, pin, action, payload.DeepClone(), expiresAt));
        if (transcript.Length > (action == "browser-answer" || action == "viewer-request" ? 32768 : 12288)) throw new Fail(413, "request_too_large");
        foreach (var old in challenges.Values.Where(c => c.Pin == pin).OrderBy(c => c.ExpiresAt).SkipLast(31).ToList()) challenges.Remove(old.Id);
        challenges[id] = new Challenge { Id = id, Pin = pin, GrantHash = device.GrantHash, Action = action, Payload = payload, Transcript = transcript, ExpiresAt = expiresAt };
        return new JsonObject { ["id"] = id, ["transcript"] = transcript, ["expiresAt"] = expiresAt };
    }

    JsonObject Execute(JsonObject body)
    {
        string id = Hex(body, "id", 64); byte[] signature = Base64(Str(body, "signature", 1024));
        if (!challenges.Remove(id, out Challenge challenge) || challenge.ExpiresAt <= Http.Now) throw new Fail(401, "native_proof_expired");
        Device device = Find(challenge.Pin);
        if (device == null || device.GrantHash != challenge.GrantHash) throw new Fail(401, "native_link_required");
        using (RSA key = Key(device)) if (!Verify(key, challenge.Transcript, signature)) throw new Fail(401, "native_proof_invalid");
        return actions[challenge.Action](device, challenge.Payload);
    }

    JsonObject Sync(Device device, JsonObject p)
    {
        long now = Http.Now;
        device.Accepting = Bool(p, "accepting"); device.UnattendedAccepting = Bool(p, "unattendedAccepting"); device.BrowserHosting = Bool(p, "browserHosting"); device.LastSeen = now;
        if (device.GrantExpiresAt <= now) { device.GrantExpiresAt = now + 86400000 - 60000; Save(); }
        // The owner's part: a pending review or access verification seen at one poll is approved by the next.
        foreach (var e in enrollments.Where(e => e.Host == device.Pin && e.State == "pending")) { if (e.Seen) e.State = "approved"; e.Seen = true; }
        foreach (var r in requests.Where(r => r.Controller == device.Pin && r.State == "authorizing")) {
            if (r.Seen) { r.State = "requested"; r.AuthenticatedAt = now; r.ExpiresAt = now + 120000; }
            r.Seen = true;
        }
        var devices = new JsonArray();
        foreach (var d in store.Devices) {
            if (d.Platform == "android") { d.LastSeen = now; d.Accepting = d.BrowserHosting = true; }
            bool saved = device.Profiles.TryGetValue(d.Pin, out string profile);
            var row = new JsonObject { ["fingerprint"] = d.Pin, ["name"] = d.Name, ["lastSeen"] = d.LastSeen, ["busyUntil"] = Busy(d) ? now + 15000 : 0L,
                ["platform"] = d.Platform, ["nickname"] = d.Nickname, ["canEditNickname"] = true, ["accessProfile"] = profile ?? "view-only", ["accessProfileSaved"] = saved,
                ["shared"] = false, ["browserHosting"] = d.BrowserHosting, ["acceptingRequests"] = d.Accepting, ["unattendedAccepting"] = d.UnattendedAccepting };
            if (d.GrantExpiresAt > 0) row["linkExpiresAt"] = d.GrantExpiresAt;
            devices.Add(row);
        }
        var rows = new JsonArray();
        foreach (var r in requests.Where(r => r.Host == device.Pin || r.Controller == device.Pin).TakeLast(40)) rows.Add(RequestJson(r));
        var browser = new JsonArray();
        foreach (var o in offers.Where(o => o.Host == device.Pin && device.BrowserHosting).Take(5))
            browser.Add(new JsonObject { ["id"] = o.Id, ["host"] = o.Host, ["controller"] = o.Controller, ["state"] = o.State, ["expiresAt"] = o.ExpiresAt });
        var policies = new JsonArray();
        foreach (var policy in store.Policies.Where(x => x.Host == device.Pin || x.Controller == device.Pin).Take(20)) policies.Add(PolicyJson(policy));
        var pending = new JsonArray();
        foreach (var e in enrollments.Where(e => e.Host == device.Pin).Take(20))
            pending.Add(new JsonObject { ["id"] = e.Id, ["state"] = e.State, ["revision"] = store.Policies.Find(x => x.Id == e.PolicyId)?.Revision ?? 1, ["expiresAt"] = e.ExpiresAt });
        return new JsonObject { ["deviceId"] = device.Pin, ["remoteAccessGranted"] = false, ["devices"] = devices, ["requests"] = rows, ["email"] = store.Email,
            ["browserRequests"] = browser, ["unattended"] = new JsonObject { ["policies"] = policies, ["enrollments"] = pending, ["grantExpiresAt"] = device.GrantExpiresAt },
            ["ownNickname"] = device.Nickname };
    }

    static JsonObject RequestJson(Request r)
    {
        var row = new JsonObject { ["id"] = r.Id, ["host"] = r.Host, ["controller"] = r.Controller, ["state"] = r.State, ["expiresAt"] = r.ExpiresAt, ["mode"] = r.Mode };
        if (r.Profile != null) row["profile"] = r.Profile;
        if (r.Mode == "unattended") { row["policyId"] = r.PolicyId; row["policyRevision"] = r.PolicyRevision; row["wantControl"] = r.WantControl; row["wantClipboard"] = r.WantClipboard; row["wantFiles"] = r.WantFiles; }
        return row;
    }

    JsonObject PolicyJson(Policy p) => new JsonObject {
        ["id"] = p.Id, ["ownerUid"] = store.OwnerUid, ["host"] = p.Host, ["controller"] = p.Controller, ["hostName"] = Label(p.Host), ["controllerName"] = Label(p.Controller),
        ["revision"] = p.Revision, ["screens"] = new JsonArray(p.Screens.Select(s => (JsonNode)s).ToArray()), ["layout"] = p.Layout, ["allowControl"] = p.AllowControl,
        ["allowClipboard"] = p.AllowClipboard, ["allowFiles"] = p.AllowFiles, ["automaticConnections"] = p.AutomaticConnections, ["expiresAt"] = p.ExpiresAt,
        ["enabled"] = p.Enabled, ["voice"] = false, ["microphone"] = false, ["automaticFiles"] = false };
    string Label(string pin) { Device d = Find(pin); return d?.Nickname ?? d?.Name ?? "Removed device"; }

    JsonObject SaveProfile(Device device, JsonObject p)
    {
        Device peer = Peer(device, p, "peer"); string profile = Str(p, "profile", 32);
        if (profile != "view-only" && profile != "attended-full" && profile != "unattended-full") throw new Fail(400, "invalid_profile");
        device.Profiles[peer.Pin] = profile; Save();
        return new JsonObject { ["saved"] = true, ["profile"] = profile, ["remoteAccessGranted"] = false };
    }

    JsonObject SaveNickname(Device device, JsonObject p)
    {
        Device target = Find(Pin(p, "fingerprint")) ?? throw new Fail(404, "device_not_found");
        string nickname = null;
        if (p["nickname"] != null) {
            nickname = Str(p, "nickname", 48);
            if (nickname != nickname.Trim() || !nickname.IsNormalized(NormalizationForm.FormC) || nickname.Any(c => char.IsControl(c) || CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.Format)) throw new Fail(400, "invalid_nickname");
        }
        target.Nickname = nickname; Save();
        return new JsonObject { ["saved"] = true, ["remoteAccessGranted"] = false, ["nickname"] = nickname };
    }

    Request Open(Device device, Device peer, JsonObject p, bool unattended)
    {
        long now = Http.Now;
        if (peer.Platform != "windows") throw new Fail(409, "host_not_receiving");
        if (!Online(peer, now)) throw new Fail(409, "host_offline");
        if (!(unattended ? peer.UnattendedAccepting : peer.Accepting)) throw new Fail(409, "host_not_receiving");
        if (Busy(device) || Busy(peer)) throw new Fail(409, "device_busy");
        var request = new Request { Id = Http.Random(32), Host = peer.Pin, Controller = device.Pin, RequestId = Hex(p, "requestId", 32), State = "requested", ExpiresAt = now + 120000 };
        requests.Add(request);
        return request;
    }

    JsonObject RequestSession(Device device, JsonObject p)
    {
        Device peer = Peer(device, p, "peer"); string requestId = Hex(p, "requestId", 32);
        Request existing = requests.Find(r => r.Controller == device.Pin && r.RequestId == requestId);
        if (existing != null) return new JsonObject { ["id"] = existing.Id };
        string profile = p.ContainsKey("profile") ? Str(p, "profile", 32) : null;
        if (profile != null && !new[] { "view-only", "attended-full", "unattended-full", "invited-view", "invited-control" }.Contains(profile)) throw new Fail(400, "invalid_profile");
        Request request = Open(device, peer, p, false); request.Profile = profile;
        return new JsonObject { ["id"] = request.Id };
    }

    Request Mine(Device device, JsonObject p, bool host)
    {
        string id = Hex(p, "id", 64);
        return requests.Find(r => r.Id == id && (host ? r.Host : r.Controller) == device.Pin) ?? throw new Fail(404, "request_not_found");
    }

    JsonObject Room(Device device, JsonObject p)
    {
        Request request = Mine(device, p, true); long now = Http.Now;
        if (request.Room == null) {
            if (request.State != "requested") throw new Fail(409, "request_not_ready");
            if (request.Mode == "unattended") {
                Policy policy = store.Policies.Find(x => x.Id == request.PolicyId);
                if (policy == null || !policy.Enabled || policy.ExpiresAt <= now || policy.Revision != request.PolicyRevision) { requests.Remove(request); throw new Fail(409, "host_not_receiving"); }
                request.Authorization = new JsonObject { ["voice"] = false, ["microphone"] = false, ["files"] = request.WantFiles, ["policyId"] = policy.Id, ["ownerUid"] = store.OwnerUid,
                    ["host"] = request.Host, ["controller"] = request.Controller, ["revision"] = policy.Revision, ["screens"] = new JsonArray(policy.Screens.Select(s => (JsonNode)s).ToArray()),
                    ["layout"] = policy.Layout, ["allowControl"] = request.WantControl, ["allowClipboard"] = request.WantClipboard, ["allowFiles"] = request.WantFiles,
                    ["policyExpiresAt"] = policy.ExpiresAt, ["authorizationId"] = Http.Random(32), ["authenticatedAt"] = request.AuthenticatedAt,
                    ["sessionExpiresAt"] = Math.Min(policy.ExpiresAt, now + 600000 - 1000) };
            }
            // The request lives as long as its relay room: it ends when the room is not paired in time or either side leaves.
            request.Room = gateway.Create(_ => { lock (gate) requests.Remove(request); });
            request.State = "ready"; request.ExpiresAt = new DateTimeOffset(request.Room.ExpiresUtc).ToUnixTimeMilliseconds();
        }
        var result = new JsonObject { ["endpoint"] = "wss://gateway.remote-desk.example:443/oracle/r/" + request.Room.Id, ["peer"] = request.Controller, ["peerName"] = Label(request.Controller),
            ["key"] = request.Room.HostKey, ["expiresAt"] = new DateTimeOffset(request.Room.ExpiresUtc).ToUnixTimeMilliseconds(), ["mode"] = request.Mode };
        if (request.Profile == "invited-view" || request.Profile == "invited-control") result["sessionExpiresAt"] = now + 600000 - 1000;
        if (request.Authorization != null) result["authorization"] = request.Authorization.DeepClone();
        return result;
    }

    JsonObject Join(Device device, JsonObject p)
    {
        Request request = Mine(device, p, false);
        if (request.State != "ready" || request.Room == null || request.Room.Ended) throw new Fail(409, "request_not_ready");
        var invitation = new JsonObject { ["v"] = 1, ["endpoint"] = "wss://gateway.remote-desk.example/oracle/r/" + request.Room.Id, ["host"] = request.Host,
            ["recipient"] = request.Controller, ["key"] = request.Room.ControllerKey, ["expires"] = request.Room.ExpiresUtc.ToString("o", CultureInfo.InvariantCulture) };
        string text = "oracle-invite-v1:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(Http.Text(invitation))).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var result = new JsonObject { ["invitation"] = text, ["mode"] = request.Mode };
        if (request.Authorization != null) result["authorization"] = request.Authorization.DeepClone();
        return result;
    }

    void End(Request request)
    {
        requests.Remove(request);
        if (request.Room != null) { var room = request.Room; _ = Task.Run(() => gateway.End(room)); }
    }

    JsonObject Cancel(Device device, JsonObject p)
    {
        string id = Hex(p, "id", 64);
        Request request = requests.Find(r => r.Id == id && (r.Host == device.Pin || r.Controller == device.Pin));
        if (request != null) End(request);
        int offersStopped = offers.RemoveAll(o => o.Id == id && o.Host == device.Pin);
        return new JsonObject { ["cancelled"] = request != null || offersStopped > 0 };
    }

    JsonObject Unlink(Device device, JsonObject p)
    {
        foreach (var r in requests.Where(r => r.Host == device.Pin || r.Controller == device.Pin).ToList()) End(r);
        offers.RemoveAll(o => o.Host == device.Pin); viewings.RemoveAll(v => v.Viewer == device.Pin);
        enrollments.RemoveAll(e => e.Host == device.Pin);
        store.Policies.RemoveAll(x => x.Host == device.Pin || x.Controller == device.Pin);
        store.Devices.Remove(device); Save();
        return new JsonObject { ["unlinked"] = true };
    }

    // ---- trusted (unattended) access ----
    JsonObject Enroll(Device device, JsonObject p)
    {
        Device peer = Peer(device, p, "peer");
        if (peer.Platform != "windows") throw new Fail(400, "invalid_request");
        if (p["screens"] is not JsonArray list || list.Count < 1 || list.Count > 16) throw new Fail(400, "invalid_request");
        string[] screens = list.Select(s => s is JsonValue v && v.TryGetValue(out string text) && text.Length is > 0 and <= 256 ? text : throw new Fail(400, "invalid_request")).ToArray();
        if (screens.Distinct(StringComparer.Ordinal).Count() != screens.Length) throw new Fail(400, "invalid_request");
        long minutes = Int(p, "durationMinutes"), now = Http.Now;
        if (minutes < 1 || minutes > 43200) throw new Fail(400, "invalid_request");
        // One trusted controller per host pair: a new enrollment replaces the pair's earlier policy.
        foreach (var old in store.Policies.Where(x => x.Host == device.Pin && x.Controller == peer.Pin).ToList()) { store.Policies.Remove(old); enrollments.RemoveAll(e => e.PolicyId == old.Id); }
        if (store.Policies.Count(x => x.Host == device.Pin) >= 20) throw new Fail(409, "too_many_policies");
        var policy = new Policy { Id = Http.Random(32), Host = device.Pin, Controller = peer.Pin, Revision = 1, Screens = screens, Layout = Hex(p, "layout", 64), Nonce = Hex(p, "nonce", 64),
            AllowControl = Bool(p, "allowControl"), AllowClipboard = Bool(p, "allowClipboard"), AllowFiles = Bool(p, "allowFiles"), AutomaticConnections = Bool(p, "automaticConnections"),
            ExpiresAt = now + minutes * 60000 };
        var enrollment = new Enrollment { Id = Http.Random(32), PolicyId = policy.Id, Host = device.Pin, ExpiresAt = now + 300000 };
        store.Policies.Add(policy); enrollments.Add(enrollment); Save();
        JsonObject result = PolicyJson(policy);
        result["policyId"] = policy.Id; result["policyExpiresAt"] = policy.ExpiresAt; result["id"] = enrollment.Id; result["expiresAt"] = enrollment.ExpiresAt;
        return result;
    }

    JsonObject Activate(Device device, JsonObject p)
    {
        string id = Hex(p, "id", 64), nonce = Hex(p, "nonce", 64); long now = Http.Now;
        Enrollment enrollment = enrollments.Find(e => e.Id == id && e.Host == device.Pin) ?? throw new Fail(404, "enrollment_not_found");
        if (enrollment.State != "approved") throw new Fail(409, "enrollment_pending");
        Policy policy = store.Policies.Find(x => x.Id == enrollment.PolicyId) ?? throw new Fail(404, "enrollment_not_found");
        if (policy.Nonce != nonce) throw new Fail(403, "enrollment_refused");
        enrollments.Remove(enrollment); policy.Enabled = policy.Activated = true;
        // The host's link is kept for as long as its trusted access lasts (at most 31 days).
        device.GrantExpiresAt = Math.Max(device.GrantExpiresAt, Math.Min(policy.ExpiresAt, now + 2678400000L - 60000));
        Save();
        return new JsonObject { ["policy"] = PolicyJson(policy), ["grantExpiresAt"] = device.GrantExpiresAt };
    }

    JsonObject Change(Device device, JsonObject p, string operation)
    {
        string id = Hex(p, "id", 64);
        Policy policy = store.Policies.Find(x => x.Id == id && (x.Host == device.Pin || operation == "Revoke" && x.Controller == device.Pin)) ?? throw new Fail(404, "policy_not_found");
        if (operation == "Resume" && (!policy.Activated || policy.Nonce != Hex(p, "nonce", 64))) throw new Fail(403, "policy_refused");
        policy.Enabled = operation == "Resume";
        if (operation == "Revoke") {
            store.Policies.Remove(policy); enrollments.RemoveAll(e => e.PolicyId == id);
            foreach (var r in requests.Where(r => r.PolicyId == id).ToList()) End(r);
        }
        Save();
        return new JsonObject { ["policy"] = PolicyJson(policy) };
    }

    JsonObject Connect(Device device, JsonObject p)
    {
        Device peer = Peer(device, p, "peer"); string requestId = Hex(p, "requestId", 32);
        bool control = Bool(p, "wantControl"), clipboard = Bool(p, "wantClipboard"), files = Bool(p, "wantFiles");
        Request request = requests.Find(r => r.Controller == device.Pin && r.RequestId == requestId);
        if (request == null) {
            Policy policy = store.Policies.Find(x => x.Host == peer.Pin && x.Controller == device.Pin && x.Enabled && x.ExpiresAt > Http.Now) ?? throw new Fail(409, "host_not_receiving");
            if ((control && !policy.AllowControl) || (clipboard && !policy.AllowClipboard) || (files && !policy.AllowFiles)) throw new Fail(403, "native_account_restricted");
            request = Open(device, peer, p, true);
            request.Mode = "unattended"; request.PolicyId = policy.Id; request.PolicyRevision = policy.Revision;
            request.WantControl = control; request.WantClipboard = clipboard; request.WantFiles = files;
            // Without automatic connections the controller's person verifies first (approved here at the next poll).
            if (!policy.AutomaticConnections) request.State = "authorizing"; else request.AuthenticatedAt = Http.Now;
        }
        bool required = request.State == "authorizing";
        return new JsonObject { ["id"] = request.Id, ["verificationRequired"] = required, ["verificationUrl"] = required ? "https://account.remote-desk.example/?page=devices#access=" + request.Id : null };
    }

    // ---- browser offers (a remote browser controls a Windows host) ----
    static readonly byte[] SpkiPrefix = { 0x30, 0x82, 1, 0xa2, 0x30, 13, 6, 9, 42, 134, 72, 134, 0xf7, 13, 1, 1, 1, 5, 0, 3, 0x82, 1, 0x8f, 0, 0x30, 0x82, 1, 0x8a, 2, 0x82, 1, 0x81, 0 };

    JsonObject PostOffer(JsonObject body)
    {
        Device host = Find(Pin(body, "host")); string requestId = Hex(body, "requestId", 64), spki = Str(body, "spki", 900);
        if (host == null || host.Platform != "windows") throw new Fail(404, "device_not_found");
        if (Value(body, "offer") is not JsonValue value || !value.TryGetValue(out string offer) || offer.Length > 12000 || offer.Contains('\0')) throw new Fail(400, "invalid_request");
        byte[] key = Base64(spki);
        if (key.Length != 422 || !key.AsSpan(0, SpkiPrefix.Length).SequenceEqual(SpkiPrefix) || key[33] < 0x80 || !key.AsSpan(417).SequenceEqual(new byte[] { 2, 3, 1, 0, 1 })) throw new Fail(400, "invalid_browser_key");
        string invitation = body["invitationProfile"] == null ? null : Str(body, "invitationProfile", 32);
        if (invitation != null && invitation != "invited-view" && invitation != "invited-control") throw new Fail(400, "invalid_profile");
        string signature = Str(body, "offerSignature", 512);
        using (RSA rsa = RSA.Create()) {
            rsa.ImportSubjectPublicKeyInfo(key, out _);
            if (!ScriptVerify(rsa, new object[] { "Ralbenex Oracle browser offer v1", requestId, host.Pin, spki, offer, true }, Base64(signature))) throw new Fail(401, "native_proof_invalid");
        }
        if (offers.Count(o => o.Host == host.Pin) >= 5) throw new Fail(429, "too_many_requests");
        string id = Http.Random(32);
        var entry = new Offer { Id = id, Host = host.Pin, Controller = Convert.ToHexString(SHA256.HashData(key)), RequestId = requestId, Spki = spki, Text = offer,
            Hash = Http.Hex(SHA256.HashData(Encoding.UTF8.GetBytes(offer))), Signature = signature, InvitationProfile = invitation, ExpiresAt = Http.Now + 600000 - 1000,
            Ice = new JsonArray(new JsonObject { ["urls"] = new JsonArray("turns:turn.remote-desk.example:443?transport=tcp", "turn:turn.remote-desk.example:3478?transport=udp"),
                ["username"] = "oracle-" + id.Substring(0, 8), ["credential"] = Http.Random(16) }) };
        offers.Add(entry);
        return new JsonObject { ["id"] = id, ["controller"] = entry.Controller, ["offerHash"] = entry.Hash, ["expiresAt"] = entry.ExpiresAt, ["iceServers"] = entry.Ice.DeepClone() };
    }

    /// <summary>The account's Windows devices a browser can ask for now (online and advertising browser hosting).</summary>
    JsonObject BrowserHosts()
    {
        var hosts = new JsonArray();
        foreach (var d in store.Devices.Where(d => d.Platform == "windows" && d.Certificate != null && d.BrowserHosting && Online(d, Http.Now)))
            hosts.Add(new JsonObject { ["fingerprint"] = d.Pin, ["name"] = Label(d.Pin) });
        return new JsonObject { ["hosts"] = hosts };
    }

    static Task Viewer(HttpContext context, string file)
    {
        string type = file == "index.html" ? "text/html; charset=utf-8" : file == "viewer.js" ? "text/javascript; charset=utf-8" : null;
        if (type == null) return Http.Error(context, 404, "not_found");
        context.Response.Headers.ContentSecurityPolicy = "default-src 'self'; img-src 'self' data:";
        context.Response.Headers.CacheControl = "no-store"; context.Response.ContentType = type;
        return context.Response.SendFileAsync(Path.Combine(AppContext.BaseDirectory, "viewer", file));
    }

    JsonObject ReadOffer(string id)
    {
        Offer offer = offers.Find(o => o.Id == id) ?? throw new Fail(404, "browser_request_not_found");
        return new JsonObject { ["id"] = offer.Id, ["state"] = offer.State, ["answer"] = offer.Answer, ["answerSignature"] = offer.AnswerSignature, ["expiresAt"] = offer.ExpiresAt };
    }

    Offer HostOffer(Device device, JsonObject p) { string id = Hex(p, "id", 64); return offers.Find(o => o.Id == id && o.Host == device.Pin) ?? throw new Fail(404, "browser_request_not_found"); }

    JsonObject BrowserHost(Device device, JsonObject p)
    {
        Offer o = HostOffer(device, p);
        return new JsonObject { ["id"] = o.Id, ["host"] = o.Host, ["requestId"] = o.RequestId, ["controller"] = o.Controller, ["spki"] = o.Spki, ["offer"] = o.Text, ["offerHash"] = o.Hash,
            ["offerSignature"] = o.Signature, ["expiresAt"] = o.ExpiresAt, ["voice"] = false, ["microphone"] = false, ["leaseMilliseconds"] = 30000, ["iceServers"] = o.Ice.DeepClone(),
            ["invitationProfile"] = o.InvitationProfile };
    }

    JsonObject BrowserAnswer(Device device, JsonObject p)
    {
        Offer o = HostOffer(device, p);
        if (Value(p, "answer") is not JsonValue value || !value.TryGetValue(out string answer) || answer.Length > 12000) throw new Fail(400, "invalid_request");
        string signature = Str(p, "signature", 1024);
        using (RSA key = Key(device))
            if (!ScriptVerify(key, new object[] { "Ralbenex Oracle browser answer v1", o.Id, device.Pin, o.Controller, o.Hash, answer, o.ExpiresAt }, Base64(signature))) throw new Fail(401, "native_proof_invalid");
        o.Answer = answer; o.AnswerSignature = signature; o.State = "answered";
        return new JsonObject { ["saved"] = true };
    }

    JsonObject BrowserStop(Device device, JsonObject p) { offers.Remove(HostOffer(device, p)); return new JsonObject { ["stopped"] = true }; }

    /// <summary>
    /// Verifies a signature over JavaScriptSerializer.Serialize(values) as the signer's runtime wrote it: .NET Framework
    /// escapes ' &lt; &gt; &amp; U+0085 U+2028 U+2029 as \uXXXX, Mono only ' &lt; &gt;; both escape controls.
    /// </summary>
    static bool ScriptVerify(RSA key, object[] values, byte[] signature)
    {
        foreach (var (amp, separators) in new[] { (true, true), (false, true), (false, false) }) {
            var text = new StringBuilder("[");
            foreach (object value in values) {
                if (text.Length > 1) text.Append(',');
                if (value is bool flag) { text.Append(flag ? "true" : "false"); continue; }
                if (value is long number) { text.Append(number.ToString(CultureInfo.InvariantCulture)); continue; }
                text.Append('"');
                foreach (char c in (string)value) {
                    switch (c) {
                        case '"': text.Append("\\\""); break; case '\\': text.Append("\\\\"); break; case '\b': text.Append("\\b"); break;
                        case '\f': text.Append("\\f"); break; case '\n': text.Append("\\n"); break; case '\r': text.Append("\\r"); break; case '\t': text.Append("\\t"); break;
                        default:
                            if (c < ' ' || c == '\'' || c == '<' || c == '>' || (amp && c == '&') || (separators && (c == '\u0085' || c == '\u2028' || c == '\u2029'))) text.Append("\\u").Append(((int)c).ToString("x4"));
                            else text.Append(c);
                            break;
                    }
                }
                text.Append('"');
            }
            if (Verify(key, text.Append(']').ToString(), signature)) return true;
        }
        return false;
    }

    // ---- the stand-in Android phone's shared screen (viewer-* actions) ----
    Device Phone => store.Devices.Find(d => d.Platform == "android");

    JsonObject ViewerConfiguration(Device device, JsonObject p) => new JsonObject { ["viewerProtocol"] = 1, ["readIntervalMilliseconds"] = 1000,
        ["devices"] = new JsonArray(new JsonObject { ["fingerprint"] = Phone.Pin, ["name"] = Label(Phone.Pin), ["platform"] = "android", ["width"] = PhoneWidth, ["height"] = PhoneHeight }) };

    JsonObject ViewerRequest(Device device, JsonObject p)
    {
        if (Pin(p, "host") != Phone.Pin) throw new Fail(404, "device_not_found");
        if (viewings.Count(v => v.Viewer == device.Pin) >= 4) throw new Fail(409, "device_busy");
        var viewing = new Viewing { Id = Http.Random(32), Host = Phone.Pin, Viewer = device.Pin, ExpiresAt = Http.Now + 600000 };
        viewings.Add(viewing);
        return new JsonObject { ["id"] = viewing.Id, ["host"] = viewing.Host, ["state"] = "sharing", ["width"] = PhoneWidth, ["height"] = PhoneHeight, ["expiresAt"] = viewing.ExpiresAt };
    }

    Viewing MyViewing(Device device, JsonObject p) { string id = Hex(p, "id", 64); return viewings.Find(v => v.Id == id && v.Viewer == device.Pin) ?? throw new Fail(404, "viewer_session_not_found"); }

    JsonObject ViewerRead(Device device, JsonObject p)
    {
        Viewing viewing = MyViewing(device, p); viewing.Sequence++;
        return new JsonObject { ["id"] = viewing.Id, ["sequence"] = viewing.Sequence, ["capturedAt"] = Http.Now, ["width"] = PhoneWidth, ["height"] = PhoneHeight,
            ["type"] = "image/png", ["image"] = Convert.ToBase64String(PhoneScreen(viewing.Sequence, DateTime.Now)) };
    }

    JsonObject ViewerStop(Device device, JsonObject p) { Viewing viewing = MyViewing(device, p); viewings.Remove(viewing); return new JsonObject { ["id"] = viewing.Id, ["stopped"] = true }; }

    static readonly string[] Glyphs = { "111101101101111", "010110010010111", "111001111100111", "111001111001111", "101101111001001", "111100111001111",
        "111100111101111", "111001001001001", "111101111101111", "111101111001111", "000010000010000" };

    /// <summary>A plain phone screen: a status bar, the clock in block digits and a card that moves with each read.</summary>
    static byte[] PhoneScreen(int sequence, DateTime time)
    {
        const int W = PhoneWidth, H = PhoneHeight, Scale = 6; string clock = time.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
        int cardTop = 200 + sequence * 16 % 200; byte[] raw = new byte[H * (1 + W * 3)];
        for (int y = 0; y < H; y++) {
            int row = y * (1 + W * 3);
            for (int x = 0; x < W; x++) {
                (int r, int g, int b) = (20, 40 + y * 60 / H, 90 + y * 80 / H);
                if (y < 24) (r, g, b) = (10, 10, 10);
                else if (x >= 30 && x < W - 30 && y >= cardTop && y < cardTop + 60) (r, g, b) = (235, 235, 235);
                int cx = x - 39, cy = y - 70;
                if (cx >= 0 && cy >= 0 && cy < 5 * Scale && cx / (4 * Scale) < clock.Length && cx % (4 * Scale) < 3 * Scale) {
                    char c = clock[cx / (4 * Scale)]; string glyph = Glyphs[c == ':' ? 10 : c - '0'];
                    if (glyph[cy / Scale * 3 + cx % (4 * Scale) / Scale] == '1') (r, g, b) = (255, 255, 255);
                }
                raw[row + 1 + x * 3] = (byte)r; raw[row + 2 + x * 3] = (byte)g; raw[row + 3 + x * 3] = (byte)b;
            }
        }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        Chunk(png, "IHDR", new byte[] { 0, 0, W >> 8, W & 255, 0, 0, H >> 8, H & 255, 8, 2, 0, 0, 0 });
        var data = new MemoryStream();
        using (var z = new ZLibStream(data, CompressionLevel.Optimal, true)) z.Write(raw);
        Chunk(png, "IDAT", data.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Chunk(Stream png, string type, byte[] data)
    {
        byte[] head = Encoding.ASCII.GetBytes(type); uint crc = 0xffffffff;
        foreach (byte b in head.Concat(data)) { crc ^= b; for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xedb88320 & (uint)-(int)(crc & 1)); }
        crc = ~crc;
        png.Write(new[] { (byte)(data.Length >> 24), (byte)(data.Length >> 16), (byte)(data.Length >> 8), (byte)data.Length }); png.Write(head); png.Write(data);
        png.Write(new[] { (byte)(crc >> 24), (byte)(crc >> 16), (byte)(crc >> 8), (byte)crc });
    }
}
