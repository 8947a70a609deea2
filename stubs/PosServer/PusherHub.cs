// The stand-in POS server's Pusher: protocol 7 over a WebSocket, private channels checked against
// the auth signature, ping and pong, and the events the server broadcasts.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fast.Stubs.PosServer;

public sealed class PusherHub
{
    private const int ActivityTimeout = 120;

    private readonly State _state;
    private readonly ConcurrentDictionary<Connection, byte> _connections = new();

    public PusherHub(State state)
    {
        _state = state;
        state.Broadcast += (channel, name, data) =>
        {
            foreach (var connection in _connections.Keys.Where(c => c.Channels.ContainsKey(channel)))
                _ = connection.Send(new JsonObject { ["event"] = name, ["channel"] = channel, ["data"] = data.ToJsonString() });
        };
    }

    private sealed class Connection(WebSocket socket)
    {
        private readonly SemaphoreSlim _sending = new(1, 1);
        public readonly string SocketId = $"{RandomNumberGenerator.GetInt32(1, int.MaxValue)}.{RandomNumberGenerator.GetInt32(1, int.MaxValue)}";
        public readonly ConcurrentDictionary<string, byte> Channels = new();

        public async Task Send(JsonObject frame)
        {
            await _sending.WaitAsync();
            try
            {
                if (socket.State == WebSocketState.Open)
                    await socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
            }
            catch (Exception error) when (error is WebSocketException or ObjectDisposedException) { }
            finally { _sending.Release(); }
        }
    }

    public async Task Accept(HttpContext http)
    {
        if (!http.WebSockets.IsWebSocketRequest)
        {
            http.Response.StatusCode = 400;
            return;
        }
        using var socket = await http.WebSockets.AcceptWebSocketAsync();
        var connection = new Connection(socket);
        // Real Pusher closes the socket with the error's own code (4001 here). This stub sends the
        // 4001 error frame but closes with 1008.
        if ((string?)http.Request.RouteValues["key"] != State.PusherKey)
        {
            await connection.Send(Error("Application does not exist", 4001));
            await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "unknown app", CancellationToken.None);
            return;
        }
        _connections[connection] = 0;
        try
        {
            await connection.Send(new JsonObject
            {
                ["event"] = "pusher:connection_established",
                ["data"] = new JsonObject { ["socket_id"] = connection.SocketId, ["activity_timeout"] = ActivityTimeout }.ToJsonString(),
            });
            var buffer = new byte[16384];
            var message = new MemoryStream();
            while (socket.State == WebSocketState.Open)
            {
                var read = await socket.ReceiveAsync(buffer, http.RequestAborted);
                if (read.MessageType == WebSocketMessageType.Close) break;
                message.Write(buffer, 0, read.Count);
                if (!read.EndOfMessage) continue;
                var text = Encoding.UTF8.GetString(message.ToArray());
                message.SetLength(0);
                await Handle(connection, text);
            }
        }
        catch (Exception error) when (error is WebSocketException or OperationCanceledException) { }
        finally
        {
            _connections.TryRemove(connection, out _);
        }
    }

    private async Task Handle(Connection connection, string text)
    {
        JsonObject? frame;
        try { frame = JsonNode.Parse(text) as JsonObject; }
        catch (JsonException) { return; }
        var data = frame?["data"] is JsonValue value && value.GetValueKind() == JsonValueKind.String
            ? JsonNode.Parse(value.GetValue<string>())
            : frame?["data"];
        switch (frame?["event"]?.GetValue<string>())
        {
            case "pusher:ping":
                await connection.Send(new JsonObject { ["event"] = "pusher:pong", ["data"] = "{}" });
                break;
            case "pusher:subscribe":
                var channel = data?["channel"]?.GetValue<string>() ?? "";
                var auth = data?["auth"]?.GetValue<string>() ?? "";
                // Only private channels exist here, and each needs the signature for this socket.
                if (!channel.StartsWith("private-", StringComparison.Ordinal)
                    || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(auth), Encoding.UTF8.GetBytes(_state.Sign(connection.SocketId, channel))))
                {
                    await connection.Send(Error($"Invalid signature for {channel}", null));
                    break;
                }
                connection.Channels[channel] = 0;
                await connection.Send(new JsonObject { ["event"] = "pusher_internal:subscription_succeeded", ["channel"] = channel, ["data"] = "{}" });
                break;
            case "pusher:unsubscribe":
                connection.Channels.TryRemove(data?["channel"]?.GetValue<string>() ?? "", out _);
                break;
        }
    }

    private static JsonObject Error(string message, int? code) => new()
    {
        ["event"] = "pusher:error",
        ["data"] = new JsonObject { ["message"] = message, ["code"] = code },
    };
}
