using System.Text.Json;
using System.Text.Json.Nodes;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Support;
using Fast.Core.Util;

namespace Fast.Core.Agent;

/// <summary>
/// Keeps this computer working for the shop: the realtime connection that brings print jobs,
/// printer changes and support input, the heartbeat that keeps printing going without it, the
/// retries of jobs that could not print, and the caller ID readers.
/// </summary>
public sealed class PrintAgent
{
    private const string Tag = "Agent";
    private static readonly TimeSpan DefaultHeartbeat = TimeSpan.FromSeconds(60);
    private static readonly HttpClient AuthHttp = new() { Timeout = TimeSpan.FromSeconds(15) };

    private readonly DeviceCredentials _credentials;
    private readonly FastApi _api;
    private readonly PrinterSync _sync;
    private readonly JobQueue _queue;
    private readonly Pairing _pairing;
    private readonly IReadOnlyList<ICallerIdSource> _callerIds;
    private readonly SupportAgent _support;
    private readonly TimeSpan _heartbeatEvery;

    // Connects and disconnects follow one another, so a burst of credential changes never leaves
    // two connections open.
    private readonly SemaphoreSlim _connecting = new(1, 1);
    private readonly List<Task> _loops = [];
    private CancellationTokenSource? _stop;
    private PusherClient? _pusher;
    private volatile AgentStatus _status = AgentStatus.Connecting;
    private volatile bool _revoked;

    public PrintAgent(DeviceCredentials credentials, FastApi api, PrinterSync sync, JobQueue queue, Pairing pairing,
        IReadOnlyList<ICallerIdSource> callerIds, SupportAgent support, TimeSpan? heartbeatEvery = null)
    {
        _credentials = credentials;
        _api = api;
        _sync = sync;
        _queue = queue;
        _pairing = pairing;
        _callerIds = callerIds;
        _support = support;
        _heartbeatEvery = heartbeatEvery ?? DefaultHeartbeat;
    }

    /// <summary>
    /// Unpaired says the server revoked this computer, and stays until it is paired again.
    /// </summary>
    public AgentStatus Status => _credentials.IsPaired ? _status
        : _revoked ? AgentStatus.Unpaired : AgentStatus.NotPaired;

    public DateTimeOffset? LastHeartbeat { get; private set; }

    public void Start()
    {
        if (_stop is not null) return;
        var stop = _stop = new CancellationTokenSource();
        foreach (var source in _callerIds)
            _loops.Add(Task.Run(() => Guard("Caller ID source", () => source.Run(stop.Token))));
        _loops.Add(Task.Run(() => RetryLoop(stop.Token)));
        _loops.Add(Task.Run(() => HeartbeatLoop(stop.Token)));
        _credentials.Changed += OnCredentialsChanged;
        Fire("Connect", Connect);
    }

    /// <summary>
    /// True when the program exits, and everything stops; false drops only the connection, before
    /// it is made again.
    /// </summary>
    public async Task Stop(bool exiting)
    {
        try
        {
            if (exiting)
            {
                _credentials.Changed -= OnCredentialsChanged;
                _stop?.Cancel();
            }
            await _connecting.WaitAsync();
            try { await Disconnect(); }
            finally { _connecting.Release(); }
            if (exiting) await Task.WhenAny(Task.WhenAll(_loops), Task.Delay(TimeSpan.FromSeconds(3)));
        }
        catch (Exception error)
        {
            Log.Warn(Tag, "Stop did not finish cleanly", error);
        }
    }

    private void OnCredentialsChanged()
    {
        if (_credentials.IsPaired) _revoked = false;
        Fire("Reconnect", Connect);
    }

    private async Task Connect()
    {
        await _connecting.WaitAsync();
        try
        {
            await Disconnect();
            if (_stop is not { IsCancellationRequested: false } || !_credentials.IsPaired) return;
            _status = AgentStatus.Connecting;
            // Without a key the heartbeat alone fetches the jobs, and may hand over a key later.
            if (string.IsNullOrWhiteSpace(_credentials.PusherKey))
            {
                Fire("Heartbeat", Beat);
                return;
            }

            var pusher = new PusherClient(_credentials.PusherKey, _credentials.PusherCluster, Authorize, _credentials.PusherHost);
            pusher.Connected += () =>
            {
                _status = AgentStatus.Online;
                Fire("Heartbeat", Beat);
            };
            pusher.Disconnected += () => _status = AgentStatus.Offline;
            // A job posted before the shop's channel is joined comes as no event, so the catch-up
            // waits for the join.
            pusher.Subscribe(_credentials.Channel, new PusherClient.ChannelHandlers { Event = OnEvent, Subscribed = () => Fire("Catch up", CatchUp) });
            pusher.Subscribe(_credentials.DeviceChannel, new PusherClient.ChannelHandlers { Event = OnEvent });
            _pusher = pusher;
            pusher.Start();
        }
        finally
        {
            _connecting.Release();
        }
    }

    private async Task Disconnect()
    {
        if (Interlocked.Exchange(ref _pusher, null) is { } pusher) await pusher.DisposeAsync();
    }

    /// <summary>What was missed while the connection was down.</summary>
    private async Task CatchUp()
    {
        await _queue.PullPending();
        await _queue.Drain();
        await _sync.Pull();
    }

    private async Task<string> Authorize(string socketId, string channel)
    {
        using var request = new HttpRequestMessage(HttpMethod.Post, _api.PusherAuthUrl())
        {
            Content = new FormUrlEncodedContent([new("socket_id", socketId), new("channel_name", channel)]),
        };
        request.Headers.Add("x-device-token", _credentials.Token);
        using var response = await AuthHttp.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return JsonNode.Parse(await response.Content.ReadAsStringAsync())?["auth"]?.GetValue<string>()
            ?? throw new InvalidOperationException("The server gave no channel signature");
    }

    private void OnEvent(string name, string data)
    {
        switch (name)
        {
            case "printJob.new":
                var job = JsonSerializer.Deserialize<PrintJobEvent>(data, Json.Options);
                // Jobs aimed at another till of the same shop are that till's.
                if (job is null || (job.DeviceId is { } device && device != _credentials.DeviceId)) return;
                Fire("Print job", async () =>
                {
                    await _queue.Offer(job);
                    await _queue.Drain();
                });
                break;
            case "printer.updated":
                Fire("Printer pull", _sync.Pull);
                break;
            case "support.input":
                if (JsonSerializer.Deserialize<SupportInput>(data, Json.Options) is { } input)
                    Fire("Support input", () => _support.Input(input));
                break;
        }
    }

    private async Task HeartbeatLoop(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            await Beat();
            try { await Task.Delay(_heartbeatEvery, stop); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task Beat()
    {
        if (!_credentials.IsPaired) return;
        try
        {
            string[] capabilities = _callerIds.Any(source => source.Attached) ? ["print", "callerId"] : ["print"];
            var reply = await _api.Heartbeat(Status.ToString(), capabilities);
            LastHeartbeat = DateTimeOffset.UtcNow;
            // Saving raises Changed, which makes the connection again with the new settings.
            if (reply.Realtime is { } realtime && _credentials.RealtimeDiffers(realtime)) _credentials.SaveRealtime(realtime);
            if (reply.SupportPending) Fire("Support poll", _support.Poll);
            if (_pusher?.IsConnected != true)
            {
                await _queue.PullPending();
                await _queue.Drain();
            }
        }
        catch (TrpcException error) when (error.IsRevoked)
        {
            Log.Warn(Tag, "The server no longer knows this computer", error);
            // Set before forgetting, so the change it raises shows Unpaired rather than NotPaired.
            _revoked = true;
            _pairing.Forget();
        }
        catch (Exception error)
        {
            Log.Warn(Tag, "Heartbeat failed", error);
        }
    }

    private async Task RetryLoop(CancellationToken stop)
    {
        try
        {
            while (!stop.IsCancellationRequested)
            {
                var delay = await _queue.RetryDue.ReadAsync(stop);
                await Task.Delay(TimeSpan.FromMilliseconds(delay), stop);
                await Guard("Retry drain", _queue.Drain);
            }
        }
        catch (OperationCanceledException)
        {
        }
    }

    private static void Fire(string what, Func<Task> work) => _ = Task.Run(() => Guard(what, work));

    private static async Task Guard(string what, Func<Task> work)
    {
        try { await work(); }
        catch (OperationCanceledException) { }
        catch (Exception error) { Log.Warn(Tag, what + " failed", error); }
    }
}
