using Fast.Core.Data;

namespace Fast.Core.Printing;

/// <summary>
/// One row in the list of printers a scan found. Identifier is matched
/// against the printers already added.
/// </summary>
public sealed record DiscoveredDevice
{
    public ConnectionType Type { get; init; }

    public string Name { get; init; } = "";

    /// <summary>
    /// Compared in lower case against the added printers, so a difference in case still matches.
    /// </summary>
    public string Identifier { get; init; } = "";

    public int? UsbVendorId { get; init; }

    public int? UsbProductId { get; init; }

    /// <summary>Only meaningful for Bluetooth. Unbonded devices can be paired first.</summary>
    public bool Bonded { get; init; } = true;

    /// <summary>Likely printers are listed first.</summary>
    public bool LikelyPrinter { get; init; }

    public string? Detail { get; init; }
}
