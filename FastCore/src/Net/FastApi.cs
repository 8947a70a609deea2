/*
 * Wraps a TrpcClient with one method per device procedure: pairing, identity, heartbeat,
 * remote-support polling and replies, caller id reports, printer sync, and print job fetch and
 * acknowledgement. Each method builds a JsonObject input, sends it as a query or mutation, and
 * turns the returned node into a typed record through Read or ReadList with Json.Options.
 * CompletePairing is the only call that passes false and its own apiBase; all others pass true and
 * null. Read throws on a null result, while ReadList quietly yields an empty list for any reply
 * that is not an array.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fast.Core.Data;
using Fast.Core.Util;

namespace Fast.Core.Net;

/// The device tRPC wiring (pair / heartbeat / printers) over <see cref="TrpcClient"/>.
public sealed class FastApi
{
    /// <summary>
    /// Shared by every call; each method hands it a procedure name and input and awaits the reply
    /// node.
    /// </summary>
    readonly TrpcClient _client;
    /// <summary>
    /// Read only by PusherAuthUrl.
    /// </summary>
    readonly DeviceCredentials _credentials;

    public FastApi(TrpcClient client, DeviceCredentials credentials)
    {
        _client = client;
        _credentials = credentials;
    }

    /// Redeem a pairing code for this machine's device token (before it has one, hence the unauthenticated client).
    public async Task<PairingResult> CompletePairing(string code, string apiBase)
    {
        JsonObject input = new()
        {
            ["code"] = code,
            ["platform"] = "windows",
            ["app_version"] = AppInfo.Version,
        };
        // Model is added only when it has non-whitespace text, so the key is absent rather than
        // sent empty.
        if (!string.IsNullOrWhiteSpace(AppInfo.Model))
        {
            input["model"] = AppInfo.Model;
        }
        return Read<PairingResult>(await _client.Mutate("device.completePairing", input, false, apiBase));
    }

    public async Task<DeviceInfo> Me()
    {
        // Unlike Heartbeat, a null reply here is not defaulted; Read turns it into a PARSE
        // TrpcException.
        return Read<DeviceInfo>(await _client.Query("device.me", null, true, null));
    }

    public async Task<HeartbeatReply> Heartbeat(string state, IEnumerable<string> capabilities)
    {
        // The capabilities sequence is enumerated once, here, into a JSON array of strings.
        JsonNode? data = await _client.Mutate("device.heartbeat", new JsonObject
        {
            ["app_version"] = AppInfo.Version,
            ["state"] = state,
            ["capabilities"] = new JsonArray(capabilities.Select(c => (JsonNode?)c).ToArray()),
        }, true, null);

        // The reply shape can grow past what this client knows (`realtime` arrived later);
        // an empty or unparseable reply falls back to the safe defaults.
        try
        {
            return (data is not null ? JsonSerializer.Deserialize<HeartbeatReply>(data, Json.Options) : null) ?? new HeartbeatReply(true, false, null);
        }
        catch (JsonException)
        {
            // Only JsonException is caught; errors thrown by Mutate itself are awaited outside the
            // try and still propagate.
            return new HeartbeatReply(true, false, null);
        }
    }

    // ---- Live remote support -------------------------------------------

    /// Poll the server's queue of pending support commands.
    public async Task<IReadOnlyList<SupportCommand>> PendingSupport()
    {
        // A non-array reply yields an empty list, which looks the same to the caller as an empty
        // queue.
        return ReadList<SupportCommand>(await _client.Query("device.support.pending", null, true, null));
    }

    public Task CompleteSupport(long id, bool ok, JsonObject? result = null, string? error = null)
    {
        // id and ok are always sent; result and error only when non-null.
        JsonObject input = new() { ["id"] = id, ["ok"] = ok };
        if (result is not null)
        {
            input["result"] = result;
        }
        if (error is not null)
        {
            // Errors are capped at 500 characters, e.g. a 620-character message sends only its
            // first 500.
            input["error"] = error.Length > 500 ? error[..500] : error;
        }
        return _client.Mutate("device.support.complete", input, true, null);
    }

    /// Upload one live-view frame (base64 JPEG). Returns whether the server still wants video.
    public async Task<bool> SupportFrame(byte[] jpeg, int width, int height)
    {
        JsonNode? data = await _client.Mutate("device.support.frame", new JsonObject
        {
            ["image"] = Convert.ToBase64String(jpeg),
            ["width"] = width,
            ["height"] = height,
        }, true, null);
        // False when the reply is null, deserializes to null, or has Watching false; a
        // JsonException here is not caught, unlike in Heartbeat.
        return data is not null && (JsonSerializer.Deserialize<FrameReply>(data, Json.Options)?.Watching ?? false);
    }

    /// Report an incoming call's caller id (`callerIdEvent`).
    public Task CallerId(string phone, string? raw = null)
    {
        JsonObject input = new() { ["phone"] = phone };
        // raw is sent only when it has non-whitespace text, capped at 191 characters.
        if (!string.IsNullOrWhiteSpace(raw))
        {
            input["raw"] = raw.Length > 191 ? raw[..191] : raw;
        }
        return _client.Mutate("device.callerIdEvent", input, true, null);
    }

    // ---- Printers (line-scoped, both ways) -------------------------------

    public async Task<IReadOnlyList<ServerPrinter>> ListPrinters()
    {
        return ReadList<ServerPrinter>(await _client.Query("printer.listForDevice", null, true, null));
    }

    /// Returns the saved printer (its server id) — brand-new printers have no ServerId until you push them.
    public async Task<ServerPrinter> UpsertPrinter(Printer printer)
    {
        // Goes through Read, so an empty reply throws instead of returning a printer without a
        // ServerId.
        return Read<ServerPrinter>(await _client.Mutate("printer.upsertFromDevice", ToUpsertInput(printer), true, null));
    }

    public Task RemovePrinter(long serverId)
    {
        return _client.Mutate("printer.removeFromDevice", new JsonObject { ["id"] = serverId }, true, null);
    }

    // ---- Print jobs ------------------------------------------------------

    public async Task<IReadOnlyList<ServerJob>> PendingJobs(int limit = 20)
    {
        // limit is sent as given, default 20, with no clamping here.
        return ReadList<ServerJob>(await _client.Query("printJob.pending", new JsonObject { ["limit"] = limit }, true, null));
    }

    public async Task<ServerJob> GetJob(long jobId)
    {
        return Read<ServerJob>(await _client.Query("printJob.get", new JsonObject { ["jobId"] = jobId }, true, null));
    }

    public Task AckJob(long jobId, bool ok, string? message = null)
    {
        JsonObject input = new() { ["jobId"] = jobId, ["ok"] = ok };
        if (message is not null)
        {
            // Ack messages are capped at 200 characters.
            input["message"] = message.Length > 200 ? message[..200] : message;
        }
        return _client.Mutate("printJob.ack", input, true, null);
    }

    /// The Pusher authorizer endpoint (private channels).
    public string PusherAuthUrl()
    {
        // Plain concatenation with no separator handling, so a base ending in a slash plus a path
        // starting with one gives a double slash.
        return _credentials.ApiBase + _credentials.PusherAuthPath;
    }

    // ---- Input/output coercion -------------------------------------------

    /// Printer row → server upsert input.
    static JsonObject ToUpsertInput(Printer printer)
    {
        JsonObject input = new();
        // Nullable fields (id, device_name, usb_vendor_id, usb_product_id) are omitted when null
        // rather than sent as JSON null.
        if (printer.ServerId is { } sid)
        {
            input["id"] = sid;
        }
        input["name"] = printer.Name;
        // Role, Template and Transport go over the wire as their ToString names, so renaming one
        // of those enum members changes the value sent.
        input["type"] = printer.Role.ToString();
        input["receipt_template"] = printer.Template.ToString();
        input["transport"] = printer.Transport.ToString();
        input["address"] = printer.Address;
        input["model"] = printer.Model;
        if (printer.DeviceName is not null)
        {
            input["device_name"] = printer.DeviceName;
        }
        if (printer.UsbVendorId is { } vid)
        {
            input["usb_vendor_id"] = vid;
        }
        if (printer.UsbProductId is { } pid)
        {
            input["usb_product_id"] = pid;
        }
        input["paper_width"] = printer.PaperWidthMm;
        input["code_page"] = printer.CodePage;
        input["copies"] = printer.Copies;
        input["cash_drawer"] = printer.CashDrawer;
        input["auto_cut"] = printer.AutoCut;
        input["is_enabled"] = printer.Enabled;
        input["is_default"] = printer.IsDefault;
        return input;
    }

    static T Read<T>(JsonNode? node)
    {
        T? value = JsonSerializer.Deserialize<T>(node!, Json.Options);
        // The exception has HttpStatus 200 and FromServer false, so IsUnauthorized and IsRevoked
        // are both false for it.
        return value ?? throw new TrpcException("PARSE", "Empty reply from the server", 200);
    }

    static IReadOnlyList<T> ReadList<T>(JsonNode? node)
    {
        // Both a non-array node (including null) and an array that deserializes to null produce a
        // new empty list.
        return node is JsonArray array
            ? JsonSerializer.Deserialize<List<T>>(array, Json.Options) ?? new List<T>()
            : new List<T>();
    }
}

/// tRPC wire models for print jobs, plus the Pusher event payloads.
public sealed record ServerJob
{
    public long JobId { get; init; }

    /// The device line this print is for.
    public long PrinterId { get; init; }

    public long? OrderId { get; init; }

    /// <summary>
    /// Falls back to "RECEIPT" when the reply has no role.
    /// </summary>
    public string Role { get; init; } = "RECEIPT";

    /// The print markup rendered by the server.
    public string Markup { get; init; } = null!;

    /// <summary>
    /// Defaults to one copy when the reply omits it.
    /// </summary>
    public int Copies { get; init; } = 1;

    public int Generation { get; init; }

    public bool KickDrawer { get; init; }

    /// <summary>
    /// Kept as the raw string from the reply, not parsed; empty when absent.
    /// </summary>
    public string CreatedAt { get; init; } = "";
}

/// The `printJob.new` channel event.
public sealed record PrintJobEvent
{
    /// <summary>
    /// Defaults to 1 when the event carries no version.
    /// </summary>
    public int V { get; init; } = 1;

    public long JobId { get; init; }

    /// Which line the job is for.
    public long PrinterId { get; init; }

    public long? DeviceId { get; init; }

    /// <summary>
    /// Same "RECEIPT" fallback as ServerJob.Role.
    /// </summary>
    public string Role { get; init; } = "RECEIPT";

    public string Markup { get; init; } = null!;

    public bool Fetch { get; init; }

    /// <summary>
    /// Same one-copy fallback as ServerJob.Copies.
    /// </summary>
    public int Copies { get; init; } = 1;

    public int Generation { get; init; }

    public bool KickDrawer { get; init; }

    public long? OrderId { get; init; }

    public string CreatedAt { get; init; } = "";
}

public sealed record PrinterUpdatedEvent
{
    /// <summary>
    /// Defaults to 1 when the event carries no version.
    /// </summary>
    public int V { get; init; } = 1;

    public long PrinterId { get; init; }

    /// <summary>
    /// Falls back to "upsert" when the event has no action.
    /// </summary>
    public string Action { get; init; } = "upsert";

    public string UpdatedAt { get; init; } = null!;
}
