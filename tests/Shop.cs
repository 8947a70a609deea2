using System.Net;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using Fast.Core.Agent;
using Fast.Core.Bridge;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Printing;
using Fast.Core.Setup;
using Fast.Core.Support;

namespace Fast.Tests;

/// <summary>
/// One till's services, joined as Program joins them, over a data folder of its own. Printers
/// are reached over TCP, where Windows would pick the transport.
/// </summary>
public sealed class Shop : IDisposable
{
    /// <summary>
    /// A fresh temp folder for each Shop, so tests running side by side share no files. It is
    /// removed in Dispose.
    /// </summary>
    public readonly string Data = Directory.CreateTempSubdirectory("fast-test-").FullName;
    public readonly DeviceCredentials Credentials;
    public readonly AppSettings Settings;
    public readonly PrinterRepository Printers;
    public readonly FastApi Api;
    public readonly PrinterSync Sync;
    public readonly PrintService PrintService;
    public readonly Pairing Pairing;
    public readonly JobLedger Jobs;
    public readonly JobQueue Queue;
    public readonly SupportAgent Support;
    public readonly PrintAgent Agent;
    public readonly SetupApi Setup;
    public readonly NativeBridge Bridge;
    public readonly Page Host = new();

    public Shop(ICallerIdSource[]? callerIds = null)
    {
        // Built in dependency order: each service takes ones made above it, so moving a line can
        // pass an unset field.
        Credentials = new DeviceCredentials(Data);
        Settings = new AppSettings(Data);
        Printers = new PrinterRepository(Data);
        Api = new FastApi(new TrpcClient(Credentials), Credentials);
        Sync = new PrinterSync(Printers, Api, Credentials);
        PrintService = new PrintService(new Tcp(), TimeSpan.FromMilliseconds(50));
        Pairing = new Pairing(Api, Credentials, Printers);
        Jobs = new JobLedger(Data);
        Queue = new JobQueue(Jobs, Printers, PrintService, Api);
        Support = new SupportAgent(Api, Printers, Sync, PrintService, Jobs);
        Agent = new PrintAgent(Credentials, Api, Sync, Queue, Pairing, callerIds ?? [], Support, TimeSpan.FromMilliseconds(500));
        Setup = new SetupApi(Credentials, Settings, Printers, Sync, PrintService, Pairing, Agent, new Platform());
        Bridge = new NativeBridge(Credentials, Settings, Printers, PrintService, Pairing, Host);
    }

    /// <summary>
    /// Always a loopback address, so a FakePrinter on that port receives the job. The role defaults
    /// to RECEIPT.
    /// </summary>
    public static JsonObject PrinterInput(string name, int port, string role = "RECEIPT") => new()
    {
        ["printer"] = new JsonObject
        {
            ["name"] = name, ["role"] = role, ["transport"] = "WIFI", ["address"] = $"127.0.0.1:{port}",
        },
    };

    public void Dispose()
    {
        // The agent is stopped and waited on first, so nothing is still writing into the folder
        // while it is deleted.
        Agent.Stop(true).Wait();
        // A file still held open leaves the folder behind rather than failing the test.
        try { Directory.Delete(Data, true); } catch (IOException) { }
    }

    public sealed class Tcp : IPrinterConnectionFactory
    {
        public IPrinterConnection Create(Printer printer) => TcpConnection.For(printer);
    }

    /// <summary>The page side of the bridge: what it was told.</summary>
    public sealed class Page : IBridgeHost
    {
        public readonly List<(string Name, JsonObject? Detail)> Events = [];
        /// <summary>
        /// Events can come from background work while a test is running, so adds are locked.
        /// </summary>
        public void Dispatch(string eventName, JsonObject? detail) { lock (Events) Events.Add((eventName, detail)); }
        public void OpenSettings(SettingsRoute route) { }
    }

    /// <summary>
    /// A machine with nothing to find, pair or update, so setup calls never reach real hardware.
    /// </summary>
    private sealed class Platform : IPlatform
    {
        public Task<IReadOnlyList<DiscoveredDevice>> Scan(ConnectionType transport, CancellationToken cancellation) =>
            Task.FromResult<IReadOnlyList<DiscoveredDevice>>([]);
        public Task<bool> PairBluetooth(string address, CancellationToken cancellation) => Task.FromResult(false);
        public IReadOnlyList<ChecklistItem> Checklist() => [];
        public Task RunAction(string id) => Task.CompletedTask;
        public bool StartWithWindows { get; set; }
        public IReadOnlyList<SerialPortInfo> SerialPorts() => [];
        public string CallerIdDevice => "";
        public UpdateStatus Update => UpdateStatus.Idle;
        public Task CheckForUpdates() => Task.CompletedTask;
        public void OpenLogs() { }
        public void CloseSetup() { }
    }
}

/// <summary>A receipt printer on loopback: keeps what each connection carried.</summary>
public sealed class FakePrinter : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly List<byte[]> _received = [];
    /// <summary>
    /// Counts connections that have been received but not yet read by Next.
    /// </summary>
    private readonly SemaphoreSlim _arrived = new(0);

    public FakePrinter()
    {
        _listener.Start();
        // Runs until Dispose; a failure in it only stops further accepts.
        _ = Accept();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    /// <summary>The next connection's bytes, or null when none comes in time.</summary>
    public async Task<byte[]?> Next(int seconds = 10)
    {
        // A timeout returns null instead of throwing, so a test can assert that nothing arrived.
        if (!await _arrived.WaitAsync(TimeSpan.FromSeconds(seconds))) return null;
        // Oldest first, in the order the connections finished.
        lock (_received) { var first = _received[0]; _received.RemoveAt(0); return first; }
    }

    private async Task Accept()
    {
        try
        {
            while (true)
            {
                using var client = await _listener.AcceptTcpClientAsync();
                using var buffer = new MemoryStream();
                // Reads until the sender closes. One entry holds everything one connection
                // carried, such as both copies of a job.
                await client.GetStream().CopyToAsync(buffer);
                lock (_received) _received.Add(buffer.ToArray());
                _arrived.Release();
            }
        }
        catch (Exception) { }
    }

    public void Dispose() => _listener.Stop();
}
