using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

using Fast.Core.Util;

namespace Fast.Core.Agent;

// Connects to Pusher over a WebSocket the way a browser client does: key and
// cluster, or a self-hosted host. Private channels are authorised through a
// callback before they are subscribed.
public sealed class PusherClient : IAsyncDisposable
{
    /// <summary>
    /// Callbacks for one channel. Event receives the event name and its data as a JSON string.
    /// </summary>
    public sealed class ChannelHandlers
    {
        public Action? Subscribed { get; init; }
        public Action<string>? SubscriptionError { get; init; }
        public Action<string, string>? Event { get; init; }
    }

    private const string Tag = "Pusher";
    /// <summary>
    /// The watchdog checks every 5 seconds, so a missing pong aborts the socket 30 to 35 seconds
    /// after the ping.
    /// </summary>
    private static readonly TimeSpan PongTimeout = TimeSpan.FromSeconds(30);
    private static readonly TimeSpan MaxBackoff = TimeSpan.FromSeconds(30);

    private readonly string _key;
    private readonly string _host;
    private readonly Func<string, string, Task<string>> _authorize;
    private readonly Dictionary<string, ChannelHandlers> _channels = new();
    private readonly CancellationTokenSource _stop = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);

    private ClientWebSocket? _socket;
    private string? _socketId;
    private Task? _loop;
    /// <summary>
    /// Used until the server sends its own value, and kept from one connection to the next.
    /// </summary>
    private TimeSpan _activityTimeout = TimeSpan.FromSeconds(120);
    /// <summary>
    /// Stored as ticks in a long so the receive loop and the watchdog can share it through
    /// Interlocked. A zero in _pingSentTicks means no ping is outstanding.
    /// </summary>
    private long _lastHeardTicks;
    private long _pingSentTicks;

    public event Action? Connected;
    public event Action? Disconnected;

    /// <summary>
    /// Needs a socket id as well as an open socket. The id only arrives with
    /// connection_established, so a socket that is merely open does not count.
    /// </summary>
    public bool IsConnected => _socket?.State == WebSocketState.Open && _socketId is not null;

    public PusherClient(string key, string cluster, Func<string, string, Task<string>> authorize, string? host = null)
    {
        _key = key;
        // An explicit host wins over cluster. A blank cluster gives "ws-eu.pusher.com", and
        // cluster "mt1" gives "ws-mt1.pusher.com".
        _host = string.IsNullOrWhiteSpace(host) ? "ws-" + (string.IsNullOrWhiteSpace(cluster) ? "eu" : cluster) + ".pusher.com" : host.Trim();
        _authorize = authorize;
    }

    // A channel is subscribed again every time the connection is re-established,
    // so whatever was switched on before a drop is still on afterwards.
    public void Subscribe(string channel, ChannelHandlers handlers)
    {
        lock (_channels)
        {
            // Subscribing the same channel again replaces its handlers.
            _channels[channel] = handlers;
        }

        if (IsConnected)
        {
            // Not awaited, because Join reports its own failures. While offline, the channel is
            // joined at the next connection_established.
            _ = Join(channel, handlers);
        }
    }

    public void Start()
    {
        // A second call keeps the loop that is already running.
        _loop ??= Task.Run(RunForever);
    }

    public async ValueTask DisposeAsync()
    {
        // Cancelled before closing, so the loop ends instead of reconnecting after the close.
        _stop.Cancel();

        try
        {
            if (_socket?.State == WebSocketState.Open)
            {
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
                await _socket.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", timeout.Token);
            }
        }
        catch
        {
            // Nobody is listening any more.
        }

        _socket?.Dispose();

        if (_loop is not null)
        {
            // Waits at most 2 seconds for the loop to finish.
            await Task.WhenAny(_loop, Task.Delay(2000));
        }
    }

    private async Task RunForever()
    {
        // With no confirmed connection, the delays run 2, 4, 8, 16 and then 30 seconds.
        var backoff = TimeSpan.FromSeconds(1);

        while (!_stop.IsCancellationRequested)
        {
            var reachedServer = false;

            try
            {
                reachedServer = await RunOnce();
            }
            catch (Exception ex) when (!_stop.IsCancellationRequested)
            {
                Log.Warn(Tag, "Connection lost", ex);
                // A connection the server confirmed before it dropped still reached it; the
                // socket id is only set once connection_established arrives.
                reachedServer = _socketId is not null;
            }

            // Until the next connection_established, IsConnected is false and Join does nothing.
            _socketId = null;

            if (_stop.IsCancellationRequested)
            {
                return;
            }

            // Raised after every ended attempt, including ones the server never confirmed.
            Disconnected?.Invoke();

            // A connection the server confirmed starts the backoff over; one
            // that never got that far waits twice as long each time, up to
            // MaxBackoff.
            backoff = reachedServer ? TimeSpan.FromSeconds(1) : TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, MaxBackoff.Ticks));

            try
            {
                await Task.Delay(backoff, _stop.Token);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    // A connection can look open while nothing reaches the other end. A ping is
    // sent when the wire has been quiet and the socket is aborted if no answer
    // comes, which makes ReceiveAsync below fail and the loop reconnect.
    private async Task<bool> RunOnce()
    {
        using var socket = new ClientWebSocket();

        // Pusher's own ping/pong is the keep-alive here, so the WebSocket-level
        // keep-alive is switched off.
        socket.Options.KeepAliveInterval = TimeSpan.Zero;
        // Published before connecting, so Send and DisposeAsync reach the current socket.
        _socket = socket;

        var url = $"wss://{_host}/app/{_key}?protocol=7&client=fastpos-windows&version={AppInfo.Version}&flash=false";

        using (var connectTimeout = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token))
        {
            // The connect gives up after 20 seconds, or sooner on stop.
            connectTimeout.CancelAfter(TimeSpan.FromSeconds(20));
            await socket.ConnectAsync(new Uri(url), connectTimeout.Token);
        }

        // Only a connection the server has confirmed counts as having reached it.
        var established = false;

        // Reset for each new socket, so a ping left from the last connection cannot abort this
        // one.
        Interlocked.Exchange(ref _lastHeardTicks, DateTime.UtcNow.Ticks);
        Interlocked.Exchange(ref _pingSentTicks, 0);

        // Frames longer than the buffer are collected in message until EndOfMessage.
        var buffer = new byte[16384];
        var message = new MemoryStream();

        using var watching = CancellationTokenSource.CreateLinkedTokenSource(_stop.Token);
        var watchdog = Task.Run(() => Watch(socket, watching.Token));

        try
        {
            while (!_stop.IsCancellationRequested && socket.State == WebSocketState.Open)
            {
                // Only stop cancels this. A silent link is ended by the watchdog aborting the
                // socket.
                var result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), _stop.Token);

                if (result.MessageType == WebSocketMessageType.Close)
                {
                    return established;
                }

                message.Write(buffer, 0, result.Count);

                if (!result.EndOfMessage)
                {
                    continue;
                }

                // GetBuffer avoids a copy. Length limits the read to what was written, and
                // SetLength(0) reuses the stream.
                var text = Encoding.UTF8.GetString(message.GetBuffer(), 0, (int)message.Length);
                message.SetLength(0);

                // Any frame at all proves the link is alive.
                Interlocked.Exchange(ref _lastHeardTicks, DateTime.UtcNow.Ticks);
                Interlocked.Exchange(ref _pingSentTicks, 0);

                // Handle runs inside the receive loop, so no frame is read until it returns. This
                // includes rejoins and the hold on error codes.
                if (await Handle(text))
                {
                    established = true;
                }
            }

            return established;
        }
        finally
        {
            watching.Cancel();

            // The watchdog is given at most a second to notice the cancellation.
            await Task.WhenAny(watchdog, Task.Delay(1000));
        }
    }

    // Watches a connection that looks open but says nothing. A ping is only sent
    // after the wire has been quiet for the activity timeout.
    private async Task Watch(ClientWebSocket socket, CancellationToken cancellation)
    {
        while (!cancellation.IsCancellationRequested && socket.State == WebSocketState.Open)
        {
            try
            {
                // Silence is measured in 5-second steps, so a ping goes out up to 5 seconds after
                // the timeout.
                await Task.Delay(TimeSpan.FromSeconds(5), cancellation);
            }
            catch (OperationCanceledException)
            {
                return;
            }

            var now = DateTime.UtcNow.Ticks;
            var sent = Interlocked.Read(ref _pingSentTicks);

            if (sent != 0)
            {
                if (now - sent > PongTimeout.Ticks)
                {
                    Log.Warn(Tag, "No pong from Pusher, reconnecting", null);
                    socket.Abort();
                    return;
                }

                // While a ping is outstanding, no second one is sent.
                continue;
            }

            if (now - Interlocked.Read(ref _lastHeardTicks) <= _activityTimeout.Ticks)
            {
                continue;
            }

            // Marked before sending. Any frame that arrives resets it to zero.
            Interlocked.Exchange(ref _pingSentTicks, now);

            try
            {
                await Send(new JsonObject
                {
                    ["event"] = "pusher:ping",
                    ["data"] = new JsonObject()
                });
            }
            catch (Exception ex)
            {
                Log.Warn(Tag, "Ping failed", ex);
                // A failed ping is treated like a missing pong.
                socket.Abort();
                return;
            }
        }
    }

    // Returns whether the server has confirmed the connection. Pusher refuses a
    // bad key by a frame rather than by dropping the socket, so reaching it over
    // TCP proves nothing.
    private async Task<bool> Handle(string text)
    {
        JsonObject? frame;

        try
        {
            frame = JsonNode.Parse(text) as JsonObject;
        }
        catch (JsonException)
        {
            // Frames that are not valid JSON, or not an object, are ignored.
            return false;
        }

        if (frame is null)
        {
            return false;
        }

        var name = frame["event"]?.GetValue<string>() ?? "";
        var channel = frame["channel"]?.GetValue<string>();

        // Data arrives either as an object or as a string holding one.
        var data = (frame["data"] is JsonValue value && value.GetValueKind() == JsonValueKind.String)
            ? value.GetValue<string>()
            : frame["data"]?.ToJsonString() ?? "{}";

        switch (name)
        {
            case "pusher:connection_established":
            {
                var parsed = JsonNode.Parse(data);
                _socketId = parsed?["socket_id"]?.GetValue<string>();

                // The server says how long it will wait before closing for
                // silence; the watchdog follows it, capped at 120 seconds.
                var timeout = parsed?["activity_timeout"]?.GetValue<int>();
                if (timeout is > 0)
                {
                    // For example, 300 becomes 120 and 60 stays 60. Zero or a missing value keeps
                    // the previous timeout.
                    _activityTimeout = TimeSpan.FromSeconds(Math.Min(timeout.Value, 120));
                }

                Log.Info(Tag, "Connected");
                // Raised before the rejoins, which may wait on the authorise callback.
                Connected?.Invoke();

                KeyValuePair<string, ChannelHandlers>[] joined;
                lock (_channels)
                {
                    // Copied under the lock, so Join's awaits happen without holding it and
                    // Subscribe can run meanwhile.
                    joined = _channels.ToArray();
                }

                // Rejoin whatever was subscribed before this happened.
                foreach (var (joinedChannel, joinedHandlers) in joined)
                {
                    // Channels are joined one after another, in dictionary order.
                    await Join(joinedChannel, joinedHandlers);
                }

                return true;
            }

            case "pusher:ping":
                await Send(new JsonObject { ["event"] = "pusher:pong", ["data"] = new JsonObject() });
                return false;

            case "pusher:pong":
                return false;

            case "pusher:error":
            {
                var parsed = JsonNode.Parse(data);
                // A missing code counts as 0 and causes no hold.
                var code = parsed?["code"]?.GetValue<int>() ?? 0;
                Log.Warn(Tag, $"Server error {code}: {parsed?["message"]}", null);

                // Codes 4000-4099 will not succeed by connecting again straight
                // away, so the next attempt is held off.
                if (code is >= 4000 and < 4100)
                {
                    // This also stops reading for that long. Stop cancels it, and the resulting
                    // exception ends the attempt.
                    await Task.Delay(MaxBackoff, _stop.Token);
                }

                return false;
            }

            case "pusher_internal:subscription_succeeded":
                // Ignored if the channel is no longer registered.
                if (channel is not null && Handlers(channel) is { } subscribed)
                {
                    subscribed.Subscribed?.Invoke();
                }
                return false;

            default:
                // Anything else is an application event on a channel somebody
                // subscribed to. The rest of Pusher's own vocabulary is ignored.
                if (channel is not null && !name.StartsWith("pusher", StringComparison.Ordinal) && Handlers(channel) is { } handlers)
                {
                    // A throwing handler is logged so it cannot end the connection.
                    try
                    {
                        handlers.Event?.Invoke(name, data);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(Tag, $"Handler for {name} failed", ex);
                    }
                }
                return false;
        }
    }

    // A private channel needs a signature from the authorise callback before the
    // server lets this connection subscribe to it.
    private async Task Join(string channel, ChannelHandlers handlers)
    {
        // Read once, because a reconnect can clear or replace it during the awaits below.
        var socketId = _socketId;

        if (socketId is null)
        {
            return;
        }

        try
        {
            // The callback receives the socket id and channel name and returns the auth string.
            var auth = await _authorize(socketId, channel);

            await Send(new JsonObject
            {
                ["event"] = "pusher:subscribe",
                ["data"] = new JsonObject { ["channel"] = channel, ["auth"] = auth }
            });
        }
        catch (Exception ex)
        {
            Log.Warn(Tag, $"Could not join {channel}", ex);
            // Authorise failures and send failures both reach SubscriptionError.
            handlers.SubscriptionError?.Invoke(Log.Describe(ex));
        }
    }

    private ChannelHandlers? Handlers(string channel)
    {
        lock (_channels)
        {
            return _channels.GetValueOrDefault(channel);
        }
    }

    private async Task Send(JsonObject frame)
    {
        var socket = _socket;

        // A frame sent while the socket is not open is dropped without an error.
        if (socket?.State != WebSocketState.Open)
        {
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(frame.ToJsonString());

        // A WebSocket only allows one send at a time.
        await _sendLock.WaitAsync();
        try
        {
            await socket.SendAsync(new ArraySegment<byte>(bytes), WebSocketMessageType.Text, true, _stop.Token);
        }
        finally
        {
            _sendLock.Release();
        }
    }
}
