// Stand-in for gateway.remote-desk.example, the Oracle relay gateway that GatewayProbe, GatewayRoom and RelayStream
// (Ralbenex.Oracle.Transport) and the account server's `room` action reach.
//   GET  /health      -> 200 "Oracle relay\n"
//   POST /v1/rooms    (Authorization: Bearer <owner key>) -> 201 {id: 32 hex, hostKey, controllerKey: 64 hex,
//                     expiresUtc: now + 5 min, invariant round-trip text}. A room that is not paired by then is gone.
//   GET  /oracle/r/<id>  the relay. Its protocol is ours, shared with RelayStream (Ralbenex.Oracle.Transport):
//     1. A WebSocket upgrade with the headers `Authorization: Bearer <token>` and `X-Oracle-Relay-Role: host|controller`.
//        The gateway answers 404 if the room is unknown or expired, 401 without a bearer token, 403 if the role is
//        not host/controller or the token is not that role's key (hostKey / controllerKey), 409 if that role is
//        already connected.
//     2. When both sides are connected the gateway sends the TEXT message `paired` to each.
//     3. After that only BINARY messages: each is forwarded verbatim and in order to the other side (a text message
//        or one over 1 MiB ends the room).
//     4. When either side closes or drops, the gateway closes the other; the room is then gone. A side that leaves
//        before pairing frees its role in the room.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ralbenex.Oracle.Services;

public sealed class Gateway
{
    public const int MaxMessage = 1 << 20;
    public readonly string OwnerKey;
    readonly ConcurrentDictionary<string, Room> rooms = new ConcurrentDictionary<string, Room>();
    readonly Timer sweeper;

    public sealed class Side { public bool Taken; public WebSocket Socket; public readonly SemaphoreSlim Send = new SemaphoreSlim(1, 1); }
    public sealed class Room
    {
        public string Id, HostKey, ControllerKey; public DateTime ExpiresUtc;
        public readonly Side Host = new Side(), Controller = new Side();
        public bool Pairing, Ended;
        public readonly TaskCompletionSource Paired = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        public readonly TaskCompletionSource Closed = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        /// <summary>Called once when the room ends (the account server drops the session request that uses it).</summary>
        public Action<Room> OnEnded;
    }

    public Gateway(string ownerKey)
    {
        OwnerKey = ownerKey;
        sweeper = new Timer(_ => { foreach (var room in rooms.Values) if (!room.Pairing && room.ExpiresUtc <= DateTime.UtcNow) _ = End(room, WebSocketCloseStatus.EndpointUnavailable, "room expired"); }, null, 2000, 2000);
    }

    public Room Create(Action<Room> ended = null)
    {
        if (rooms.Count >= 256) throw new Fail(429, "too_many_rooms");
        string hostKey = Http.Random(32), controllerKey;
        do controllerKey = Http.Random(32); while (controllerKey == hostKey);
        var room = new Room { Id = Http.Random(16), HostKey = hostKey, ControllerKey = controllerKey, ExpiresUtc = DateTime.UtcNow.AddMinutes(5), OnEnded = ended };
        rooms[room.Id] = room;
        return room;
    }

    public void Map(WebApplication app, string host)
    {
        app.MapGet("/health", (HttpContext context) => {
            context.Response.ContentType = "text/plain; charset=us-ascii"; context.Response.ContentLength = 13;
            return context.Response.WriteAsync("Oracle relay\n");
        }).RequireHost(host);
        app.MapPost("/v1/rooms", async (HttpContext context) => {
            if (!Http.Bearer(context, OwnerKey)) { await Http.Error(context, 401, "owner_key_required"); return; }
            Room room;
            try { room = Create(); } catch (Fail fail) { await Http.Error(context, fail.Status, fail.Message); return; }
            await Http.Send(context, 201, new JsonObject { ["id"] = room.Id, ["hostKey"] = room.HostKey, ["controllerKey"] = room.ControllerKey, ["expiresUtc"] = room.ExpiresUtc.ToString("o", System.Globalization.CultureInfo.InvariantCulture) });
        }).RequireHost(host);
        app.Map("/oracle/r/{id}", Relay).RequireHost(host);
    }

    async Task Relay(HttpContext context, string id)
    {
        if (!context.WebSockets.IsWebSocketRequest) { await Http.Error(context, 400, "websocket_required"); return; }
        if (!Regex.IsMatch(id, "\\A[a-f0-9]{32}\\z") || !rooms.TryGetValue(id, out Room room) || room.Ended || (!room.Pairing && room.ExpiresUtc <= DateTime.UtcNow)) { await Http.Error(context, 404, "room_not_found"); return; }
        if (!context.Request.Headers.Authorization.ToString().StartsWith("Bearer ", StringComparison.Ordinal)) { await Http.Error(context, 401, "relay_token_required"); return; }
        string role = context.Request.Headers["X-Oracle-Relay-Role"].ToString();
        Side side = role == "host" ? room.Host : role == "controller" ? room.Controller : null, other = side == room.Host ? room.Controller : room.Host;
        if (side == null || !Http.Bearer(context, role == "host" ? room.HostKey : room.ControllerKey)) { await Http.Error(context, 403, "relay_token_refused"); return; }
        lock (room) { if (side.Taken || room.Ended) side = null; else side.Taken = true; }
        if (side == null) { await Http.Error(context, 409, "role_already_connected"); return; }
        WebSocket socket;
        try { socket = await context.WebSockets.AcceptWebSocketAsync(); }
        catch { lock (room) side.Taken = false; throw; }
        bool pair;
        lock (room) { side.Socket = socket; pair = other.Socket != null && !room.Pairing && !room.Ended; if (pair) room.Pairing = true; }
        if (pair) {
            // "paired" goes out under each side's send lock before any forwarded data can.
            try { await SendText(room.Host, "paired"); await SendText(room.Controller, "paired"); room.Paired.TrySetResult(); }
            catch { await End(room, WebSocketCloseStatus.EndpointUnavailable, "pairing failed"); }
        }
        await Pump(room, side, other, context.RequestAborted);
    }

    static async Task SendText(Side side, string text)
    {
        await side.Send.WaitAsync();
        try { await side.Socket.SendAsync(Encoding.ASCII.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None); }
        finally { side.Send.Release(); }
    }

    async Task Pump(Room room, Side side, Side other, CancellationToken aborted)
    {
        WebSocket socket = side.Socket; byte[] buffer = new byte[65536]; var message = new MemoryStream();
        var status = WebSocketCloseStatus.NormalClosure; string reason = "peer left";
        try {
            while (true) {
                var result = await socket.ReceiveAsync(buffer, aborted);
                if (result.MessageType == WebSocketMessageType.Close) break;
                if (result.MessageType != WebSocketMessageType.Binary) { status = WebSocketCloseStatus.ProtocolError; reason = "binary messages only"; break; }
                if (message.Length + result.Count > MaxMessage) { status = WebSocketCloseStatus.MessageTooBig; reason = "message too big"; break; }
                message.Write(buffer, 0, result.Count);
                if (!result.EndOfMessage) continue;
                // A well-behaved side waits for "paired"; data sent earlier waits here until the pair exists.
                await Task.WhenAny(room.Paired.Task, room.Closed.Task);
                if (room.Ended) break;
                await other.Send.WaitAsync(aborted);
                try { await other.Socket.SendAsync(new ArraySegment<byte>(message.GetBuffer(), 0, (int)message.Length), WebSocketMessageType.Binary, true, aborted); }
                finally { other.Send.Release(); }
                message.SetLength(0);
            }
        }
        catch (Exception ex) when (ex is WebSocketException || ex is OperationCanceledException || ex is IOException || ex is ObjectDisposedException) { }
        bool leaveOnly;
        lock (room) { leaveOnly = !room.Pairing && !room.Ended; if (leaveOnly) { side.Socket = null; side.Taken = false; } }
        if (leaveOnly) await Close(side, socket, status, reason);
        else await End(room, status, reason);
    }

    /// <summary>Ends a room: closes both sides, forgets it and tells its owner once.</summary>
    public async Task End(Room room, WebSocketCloseStatus status = WebSocketCloseStatus.NormalClosure, string reason = "session ended")
    {
        bool first;
        lock (room) { first = !room.Ended; room.Ended = true; }
        rooms.TryRemove(room.Id, out _);
        room.Closed.TrySetResult();
        if (!first) return;
        await Task.WhenAll(Close(room.Host, room.Host.Socket, status, reason), Close(room.Controller, room.Controller.Socket, status, reason));
        try { room.OnEnded?.Invoke(room); } catch { }
    }

    static async Task Close(Side side, WebSocket socket, WebSocketCloseStatus status, string reason)
    {
        if (socket == null) return;
        bool locked = await side.Send.WaitAsync(2000);
        try {
            if (socket.State == WebSocketState.Open || socket.State == WebSocketState.CloseReceived)
                await socket.CloseOutputAsync(status, reason, new CancellationTokenSource(3000).Token);
        }
        catch { }
        finally { if (locked) side.Send.Release(); }
        // A side that never answers the close is dropped; its own pump then ends.
        _ = Task.Delay(5000).ContinueWith(_ => { if (socket.State != WebSocketState.Closed) socket.Abort(); });
    }
}
