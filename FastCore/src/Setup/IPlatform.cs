/*
 * Defines what setup code needs from the host platform, along with the small immutable records
 * those members return and an exception type that carries only a message.
 */
using Fast.Core.Data;
using Fast.Core.Printing;

namespace Fast.Core.Setup;

/// <summary>
/// The platform services the setup screens depend on.
/// </summary>
public interface IPlatform
{
    Task<IReadOnlyList<DiscoveredDevice>> Scan(ConnectionType transport, CancellationToken cancellation);

    Task<bool> PairBluetooth(string address, CancellationToken cancellation);

    IReadOnlyList<ChecklistItem> Checklist();

    Task RunAction(string id);

    bool StartWithWindows { get; set; }

    IReadOnlyList<SerialPortInfo> SerialPorts();

    string CallerIdDevice { get; }

    UpdateStatus Update { get; }

    Task CheckForUpdates();

    void OpenLogs();

    void CloseSetup();

    /// <summary>
    /// Default body completes at once and does nothing, so implementations that don't override it
    /// install no update.
    /// </summary>
    public Task InstallUpdate() => Task.CompletedTask;
}

// One entry in the setup checklist.
public sealed record ChecklistItem(string Id, string Title, string Detail, bool Done, string? ActionLabel = null);

public sealed record SerialPortInfo(string Name, string Description);

public sealed record UpdateStatus(string State, string? Available = null, string? Message = null)
{
    /// <summary>
    /// Shared default whose State is idle and whose optional fields are both null.
    /// </summary>
    public static readonly UpdateStatus Idle = new("idle");
}

public sealed class SetupException(string message) : Exception(message);
