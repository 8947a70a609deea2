// The stand-in POS server's memory: shops' devices, printers, print jobs, support commands and
// what the tills reported, with the work each tRPC procedure does on them.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace Fast.Stubs.PosServer;

/// <summary>A refusal, answered in tRPC's error envelope.</summary>
public sealed class TrpcError(string code, string message, int status) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}

public sealed class State(Func<int> httpsPort)
{
    public const string AuthPath = "/api/pusher/device";
    public const string PusherKey = "stand-in-key";
    private const long DefaultShop = 1;
    private static readonly TimeSpan WatchFor = TimeSpan.FromSeconds(30);

    private readonly byte[] _secret = RandomNumberGenerator.GetBytes(32);
    private readonly object _gate = new();
    private readonly Dictionary<string, long> _codes = [];
    private readonly List<Device> _devices = [];
    private readonly List<JsonObject> _printers = [];
    private readonly List<JsonObject> _jobs = [];
    private readonly List<JsonObject> _support = [];
    private readonly List<JsonObject> _callerIds = [];
    private long _nextId = 1;

    /// <summary>Channel, event name and data of everything the server pushes.</summary>
    public event Action<string, string, JsonNode>? Broadcast;

    private sealed class Device
    {
        public long Id;
        public long ShopId;
        public string Token = "";
        public string? Model;
        public bool Revoked;
        public string? State;
        public JsonNode? Capabilities;
        public string? LastHeartbeat;
        public int Frames;
        public DateTimeOffset WatchingUntil;
    }

    public static string ShopChannel(long shopId) => $"private-shop{shopId}";

    public static string DeviceChannel(long deviceId) => $"private-device{deviceId}";

    private static string Now() => DateTimeOffset.UtcNow.ToString("O", CultureInfo.InvariantCulture);

    // ---- Pusher --------------------------------------------------------------

    public string Sign(string socketId, string channel) =>
        PusherKey + ":" + Convert.ToHexStringLower(HMACSHA256.HashData(_secret, Encoding.UTF8.GetBytes(socketId + ":" + channel)));

    /// <summary>A device may listen to its shop's channel and its own, nothing else.</summary>
    public string? AuthorizeChannel(string? token, string socketId, string channel)
    {
        lock (_gate)
        {
            var device = _devices.FirstOrDefault(d => d.Token == token && !d.Revoked);
            if (device is null || socketId.Length == 0) return null;
            return channel == ShopChannel(device.ShopId) || channel == DeviceChannel(device.Id) ? Sign(socketId, channel) : null;
        }
    }

    // ---- tRPC ----------------------------------------------------------------

    public JsonNode? Call(string procedure, string? token, JsonNode? input)
    {
        if (procedure == "device.completePairing") return CompletePairing(input);
        lock (_gate)
        {
            var device = _devices.FirstOrDefault(d => d.Token == token && !d.Revoked)
                ?? throw new TrpcError("UNAUTHORIZED", "This device is not paired", 401);
            return procedure switch
            {
                "device.me" => new JsonObject
                {
                    ["deviceId"] = device.Id, ["restaurantId"] = device.ShopId, ["name"] = device.Model ?? "", ["storeName"] = StoreName(device.ShopId),
                },
                "device.heartbeat" => Heartbeat(device, input),
                "device.support.pending" => new JsonArray(PendingSupport(device).Select(c => (JsonNode?)new JsonObject
                {
                    ["id"] = c["id"]!.GetValue<long>(), ["command"] = c["command"]!.GetValue<string>(),
                    ["args"] = c["args"]?.DeepClone(), ["expiresAt"] = c["expiresAt"]!.GetValue<string>(),
                }).ToArray()),
                "device.support.complete" => CompleteSupport(device, input),
                "device.support.frame" => Frame(device),
                "device.callerIdEvent" => Add(_callerIds, new JsonObject
                {
                    ["deviceId"] = device.Id, ["phone"] = Text(input, "phone"), ["raw"] = input?["raw"]?.DeepClone(), ["at"] = Now(),
                }),
                "printer.listForDevice" => new JsonArray(DevicePrinters(device).Select(p => p.DeepClone()).ToArray()),
                "printer.upsertFromDevice" => UpsertPrinter(device.ShopId, device.Id, input!.AsObject()),
                "printer.removeFromDevice" => RemovePrinter(device, input),
                "printJob.pending" => new JsonArray(_jobs
                    .Where(j => j["restaurantId"]!.GetValue<long>() == device.ShopId && j["acks"]!.AsArray().Count == 0
                        && (j["deviceId"]?.GetValue<long>() ?? device.Id) == device.Id)
                    .Take(input?["limit"]?.GetValue<int>() ?? 20)
                    .Select(ServerJob).ToArray()),
                "printJob.get" => ServerJob(Job(device, input)),
                "printJob.ack" => Ack(device, input),
                _ => throw new TrpcError("NOT_FOUND", $"No procedure on path \"{procedure}\"", 404),
            };
        }
    }

    private JsonNode CompletePairing(JsonNode? input)
    {
        lock (_gate)
        {
            var code = Text(input, "code");
            if (!_codes.Remove(code, out var shopId)) throw new TrpcError("BAD_REQUEST", "That code is not valid or was already used", 400);
            var device = new Device
            {
                Id = _nextId++, ShopId = shopId, Token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(24)),
                Model = input?["model"]?.GetValue<string>(),
            };
            _devices.Add(device);
            return new JsonObject
            {
                ["deviceToken"] = device.Token, ["deviceId"] = device.Id, ["restaurantId"] = shopId,
                ["channel"] = ShopChannel(shopId), ["storeName"] = StoreName(shopId),
                ["pusherKey"] = PusherKey, ["pusherCluster"] = "", ["pusherHost"] = $"localhost:{httpsPort()}",
                ["pusherAuthPath"] = AuthPath,
            };
        }
    }

    private JsonNode Heartbeat(Device device, JsonNode? input)
    {
        device.State = Text(input, "state");
        device.Capabilities = input?["capabilities"]?.DeepClone();
        device.LastHeartbeat = Now();
        return new JsonObject
        {
            ["ok"] = true,
            ["supportPending"] = PendingSupport(device).Any(),
            ["realtime"] = new JsonObject { ["pusherKey"] = PusherKey, ["pusherCluster"] = "", ["pusherHost"] = $"localhost:{httpsPort()}" },
        };
    }

    private IEnumerable<JsonObject> PendingSupport(Device device) =>
        _support.Where(c => c["deviceId"]!.GetValue<long>() == device.Id && c["completedAt"] is null);

    private JsonNode? CompleteSupport(Device device, JsonNode? input)
    {
        var id = input?["id"]?.GetValue<long>();
        var command = _support.FirstOrDefault(c => c["id"]!.GetValue<long>() == id && c["deviceId"]!.GetValue<long>() == device.Id)
            ?? throw new TrpcError("NOT_FOUND", "No such support command", 404);
        command["ok"] = input?["ok"]?.GetValue<bool>() ?? false;
        command["result"] = input?["result"]?.DeepClone();
        command["error"] = input?["error"]?.DeepClone();
        command["completedAt"] = Now();
        // The desk watches a live view for a while after the till takes it on.
        if (command["command"]!.GetValue<string>() == "live" && command["ok"]!.GetValue<bool>())
            device.WatchingUntil = DateTimeOffset.UtcNow + WatchFor;
        return null;
    }

    private JsonNode Frame(Device device)
    {
        device.Frames++;
        return new JsonObject { ["watching"] = DateTimeOffset.UtcNow < device.WatchingUntil };
    }

    // A till's printers are its own lines of the shop.
    private IEnumerable<JsonObject> DevicePrinters(Device device) =>
        _printers.Where(p => p["restaurant_id"]!.GetValue<long>() == device.ShopId && p["device_id"]?.GetValue<long>() == device.Id);

    /// <summary>Inserts a printer, or updates the one its id names; the server stamps id and updated_at.</summary>
    private JsonObject UpsertPrinter(long shopId, long? deviceId, JsonObject row)
    {
        var id = row["id"]?.GetValue<long>();
        var stored = _printers.FirstOrDefault(p => p["id"]!.GetValue<long>() == id && p["restaurant_id"]!.GetValue<long>() == shopId);
        var printer = row.DeepClone().AsObject();
        printer["id"] = stored?["id"]!.GetValue<long>() ?? _nextId++;
        printer["restaurant_id"] = shopId;
        printer["device_id"] = deviceId ?? stored?["device_id"]?.GetValue<long>();
        printer["updated_at"] = Now();
        if (stored is not null) _printers.Remove(stored);
        _printers.Add(printer);
        Push(ShopChannel(shopId), "printer.updated", new JsonObject
        {
            ["v"] = 1, ["printerId"] = printer["id"]!.GetValue<long>(), ["action"] = "upsert", ["updatedAt"] = printer["updated_at"]!.GetValue<string>(),
        });
        return (JsonObject)printer.DeepClone();
    }

    private JsonNode? RemovePrinter(Device device, JsonNode? input)
    {
        var id = input?["id"]?.GetValue<long>();
        var printer = DevicePrinters(device).FirstOrDefault(p => p["id"]!.GetValue<long>() == id)
            ?? throw new TrpcError("NOT_FOUND", "No such printer", 404);
        _printers.Remove(printer);
        Push(ShopChannel(device.ShopId), "printer.updated", new JsonObject
        {
            ["v"] = 1, ["printerId"] = id, ["action"] = "delete", ["updatedAt"] = Now(),
        });
        return null;
    }

    private JsonObject Job(Device device, JsonNode? input)
    {
        var id = input?["jobId"]?.GetValue<long>();
        return _jobs.FirstOrDefault(j => j["jobId"]!.GetValue<long>() == id && j["restaurantId"]!.GetValue<long>() == device.ShopId)
            ?? throw new TrpcError("NOT_FOUND", "No such print job", 404);
    }

    private static JsonNode ServerJob(JsonObject job) => new JsonObject
    {
        ["jobId"] = job["jobId"]!.GetValue<long>(), ["printerId"] = job["printerId"]!.GetValue<long>(),
        ["orderId"] = job["orderId"]?.DeepClone(), ["role"] = job["role"]!.GetValue<string>(),
        ["markup"] = job["markup"]!.GetValue<string>(), ["copies"] = job["copies"]!.GetValue<int>(),
        ["generation"] = job["generation"]!.GetValue<int>(), ["kickDrawer"] = job["kickDrawer"]!.GetValue<bool>(),
        ["createdAt"] = job["createdAt"]!.GetValue<string>(),
    };

    private JsonNode? Ack(Device device, JsonNode? input)
    {
        Job(device, input)["acks"]!.AsArray().Add(new JsonObject
        {
            ["deviceId"] = device.Id, ["ok"] = input?["ok"]?.GetValue<bool>() ?? false, ["message"] = input?["message"]?.DeepClone(), ["at"] = Now(),
        });
        return null;
    }

    // ---- Admin ---------------------------------------------------------------

    public string NewPairingCode(long? shopId)
    {
        lock (_gate)
        {
            string code;
            do code = RandomNumberGenerator.GetInt32(1_000_000).ToString("D6", CultureInfo.InvariantCulture);
            while (_codes.ContainsKey(code));
            _codes[code] = shopId ?? DefaultShop;
            return code;
        }
    }

    /// <summary>Queues a job for a printer the server knows and tells the printer's shop.</summary>
    public long NewJob(JsonNode input)
    {
        lock (_gate)
        {
            var printerId = input["printerId"]?.GetValue<long>();
            var printer = _printers.FirstOrDefault(p => p["id"]!.GetValue<long>() == printerId)
                ?? throw new TrpcError("NOT_FOUND", "No such printer", 404);
            var shopId = printer["restaurant_id"]!.GetValue<long>();
            var fetch = input["fetch"]?.GetValue<bool>() ?? false;
            var job = new JsonObject
            {
                ["jobId"] = _nextId++, ["printerId"] = printerId, ["restaurantId"] = shopId,
                ["deviceId"] = input["deviceId"]?.DeepClone(), ["orderId"] = input["orderId"]?.DeepClone(),
                ["role"] = input["role"]?.GetValue<string>() ?? printer["type"]?.GetValue<string>() ?? "RECEIPT",
                ["markup"] = input["markup"]?.GetValue<string>() ?? "", ["copies"] = input["copies"]?.GetValue<int>() ?? 1,
                ["generation"] = 1, ["kickDrawer"] = input["kickDrawer"]?.GetValue<bool>() ?? false,
                ["fetch"] = fetch, ["createdAt"] = Now(), ["acks"] = new JsonArray(),
            };
            _jobs.Add(job);
            var message = ServerJob(job).AsObject();
            message["v"] = 1;
            message["fetch"] = fetch;
            message["deviceId"] = job["deviceId"]?.DeepClone();
            // A fetch event leaves the markup for the till to ask for.
            if (fetch) message.Remove("markup");
            Push(ShopChannel(shopId), "printJob.new", message);
            return job["jobId"]!.GetValue<long>();
        }
    }

    public JsonObject AdminPrinter(JsonObject row)
    {
        lock (_gate) return UpsertPrinter(row["restaurant_id"]?.GetValue<long>() ?? DefaultShop, row["device_id"]?.GetValue<long>(), row);
    }

    public long QueueSupport(JsonNode input)
    {
        lock (_gate)
        {
            var command = new JsonObject
            {
                ["id"] = _nextId++, ["deviceId"] = input["deviceId"]!.GetValue<long>(), ["command"] = input["command"]!.GetValue<string>(),
                ["args"] = input["args"]?.DeepClone(),
                ["expiresAt"] = input["expiresAt"]?.GetValue<string>() ?? DateTimeOffset.UtcNow.AddMinutes(5).ToString("O", CultureInfo.InvariantCulture),
                ["queuedAt"] = Now(),
            };
            _support.Add(command);
            return command["id"]!.GetValue<long>();
        }
    }

    public void SendInput(JsonNode input)
    {
        var deviceId = input["deviceId"]!.GetValue<long>();
        Push(DeviceChannel(deviceId), "support.input", new JsonObject
        {
            ["v"] = 1, ["events"] = input["events"]?.DeepClone(),
            ["expiresAt"] = input["expiresAt"]?.GetValue<string>() ?? DateTimeOffset.UtcNow.AddSeconds(30).ToString("O", CultureInfo.InvariantCulture),
        });
    }

    public void Revoke(long deviceId)
    {
        lock (_gate)
            foreach (var device in _devices.Where(d => d.Id == deviceId)) device.Revoked = true;
    }

    public JsonObject Snapshot()
    {
        lock (_gate)
            return new JsonObject
            {
                ["devices"] = new JsonArray(_devices.Select(d => (JsonNode?)new JsonObject
                {
                    ["id"] = d.Id, ["restaurantId"] = d.ShopId, ["model"] = d.Model, ["revoked"] = d.Revoked, ["state"] = d.State,
                    ["capabilities"] = d.Capabilities?.DeepClone(), ["lastHeartbeat"] = d.LastHeartbeat, ["frames"] = d.Frames,
                }).ToArray()),
                ["printers"] = new JsonArray(_printers.Select(p => p.DeepClone()).ToArray()),
                ["jobs"] = new JsonArray(_jobs.Select(j => j.DeepClone()).ToArray()),
                ["callerIds"] = new JsonArray(_callerIds.Select(c => c.DeepClone()).ToArray()),
                ["support"] = new JsonArray(_support.Select(c => c.DeepClone()).ToArray()),
            };
    }

    // ---- Helpers -------------------------------------------------------------

    private void Push(string channel, string name, JsonNode data) => Broadcast?.Invoke(channel, name, data);

    private static JsonNode? Add(List<JsonObject> list, JsonObject row)
    {
        list.Add(row);
        return null;
    }

    private static string StoreName(long shopId) => shopId == DefaultShop ? "Stand-in Bistro" : $"Stand-in Bistro {shopId}";

    private static string Text(JsonNode? input, string key) => input?[key]?.GetValue<string>() ?? "";
}
