using System.Text.Json.Nodes;
using Fast.Core.Data;

namespace Fast.Core.Net;

/// <summary>Result of exchanging a pairing code for a device.</summary>
public sealed record PairingResult(
    string DeviceToken, long DeviceId, long RestaurantId, string Channel,
    string StoreName = "",
    string PusherAuthPath = "/api/pusher/device",
    string PusherKey = "",
    string PusherCluster = "",
    string? PusherHost = null);

/// <summary>Realtime transport details returned by the backend.</summary>
public sealed record RealtimeConfig(
    string PusherKey = "",
    string PusherCluster = "",
    string? PusherHost = null);

/// <summary>Reply to a ping. Also carries the background-support flags.</summary>
public sealed record HeartbeatReply(
    bool Ok = true,
    bool SupportPending = false,
    RealtimeConfig? Realtime = null);

/// <summary>A pending background-support command.</summary>
public sealed record SupportCommand(
    long Id,
    string Command,
    JsonObject? Args = null,
    string? ExpiresAt = null);

/// <summary>Reply to submitting a command's result.</summary>
public sealed record FrameReply(bool Watching = false);

/// <summary>Envelope for a batch of captured input events.</summary>
public sealed record SupportInput(
    int V = 1,
    IReadOnlyList<SupportInputEvent>? Events = null,
    string? ExpiresAt = null);
