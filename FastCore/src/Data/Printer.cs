using System.Text.Json.Serialization;

namespace Fast.Core.Data;

/// <summary>
/// A printer as this device knows it. Mirrors the server's printer, plus a few columns the
/// server does not keep, because every one of those means something to the printing code.
///
/// <para>The same value is used for a device that is not paired to a place and has never heard
/// of a server. Those printers exist, and some users live with one for a long time, so the
/// features that are not one are decided in code and failures are quiet.</para>
/// </summary>
public sealed record Printer
{
    public long Id { get; init; }

    /// <summary>Null until the first push gives it one, since that is the only thing that assigns one.</summary>
    public long? ServerId { get; init; }

    /// <summary>What was typed; never used to tell two printers apart.</summary>
    public string Name { get; init; } = "";

    public PrinterRole Role { get; init; }
    public ReceiptTemplate Template { get; init; }
    public ConnectionType Transport { get; init; }

    /// <summary>
    /// An IP address, a Windows queue name as <c>spool:Name</c>, or a MAC address, by transport.
    ///
    /// <para>A Windows queue is addressed by name because that is what a receipt printer's
    /// driver gives it; a MAC survives a printer moving to another network, which an address
    /// does not.</para>
    /// </summary>
    public string Address { get; init; } = "";

    /// <summary>Used to reach for the right driver, never shown to anyone.</summary>
    public string Model { get; init; } = "";

    /// <summary>Only ever shown.</summary>
    public string? DeviceName { get; init; }

    /// <summary>0 is not a real ID, so never invent one.</summary>
    public int? UsbVendorId { get; init; }

    /// <summary>0 is not a real ID, so never invent one.</summary>
    public int? UsbProductId { get; init; }

    /// <summary>
    /// The default of 80 gives 48 characters per line.
    /// </summary>
    public int PaperWidthMm { get; init; } = 80;

    public int CodePage { get; init; }

    public int Copies { get; init; } = 1;
    public bool CashDrawer { get; init; }
    public bool AutoCut { get; init; } = true;
    public bool Enabled { get; init; } = true;
    public bool IsDefault { get; init; }

    /// <summary>
    /// Unix milliseconds in UTC, stamped when the record is built unless a value is given.
    /// </summary>
    public long UpdatedAt { get; init; } = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>Changed here and not yet told to the server.</summary>
    public bool Dirty { get; init; }

    /// <summary>
    /// How many characters fit a printed line. Follows the paper, because a 48-column line on
    /// a 58mm roll does not shrink to fit, it runs past the edge of the paper.
    /// </summary>
    [JsonIgnore]
    public int CharsPerLine => CharsPerLineFor(PaperWidthMm);

    /// <summary>
    /// Anything under 80 gets 32 columns, so 58 gives 32 and 80 or 112 give 48. A zero or negative
    /// width also gives 32.
    /// </summary>
    public static int CharsPerLineFor(int paperWidthMm) => paperWidthMm >= 80 ? 48 : 32;

    /// <summary>The host part of the address, for a network printer.</summary>
    [JsonIgnore]
    public string? Ip => Transport == ConnectionType.WIFI ? Address.Split(':')[0] : null;

    [JsonIgnore]
    public int Port
    {
        get
        {
            string[] parts = Address.Split(':');
            return parts.Length == 2 && int.TryParse(parts[1], out int parsed) ? parsed : DefaultTcpPort;
        }
    }

    /// <summary>
    /// The driver queue named in the address, or null when it is not one.
    ///
    /// <para>The prefix is what tells an install that is new enough to know about this from one
    /// that saves the printer and then throws it away as unreachable: the old check parses the
    /// address as an IP, which simply fails to, so it never fires and the printer survives.</para>
    /// </summary>
    [JsonIgnore]
    public string? SpoolQueue =>
        Address.StartsWith(SpoolPrefix, StringComparison.OrdinalIgnoreCase)
            ? Address[SpoolPrefix.Length..]
            : null;

    /// <summary>What the detail page shows; for a USB printer the address is never worth reading.</summary>
    [JsonIgnore]
    public string Identifier => Transport switch
    {
        ConnectionType.WIFI => Address,
        ConnectionType.BLUETOOTH => DeviceName is null ? Address : $"{DeviceName} ({Address})",
        _ => SpoolQueue is not null ? $"Windows printer: {SpoolQueue}" : DeviceName ?? "USB " + Address,
    };

    /// <summary>
    /// The transport and the address, case-insensitively, as one key for telling saved printers
    /// apart.
    /// </summary>
    [JsonIgnore]
    public string HardwareKey => $"{Transport}:{Address.ToLowerInvariant()}";

    /// <summary>
    /// Used by Port whenever the address carries no usable port.
    /// </summary>
    public const int DefaultTcpPort = 9100;

    /// <summary>
    /// Matched case-insensitively by SpoolQueue, and the queue name is whatever follows it.
    /// </summary>
    public const string SpoolPrefix = "spool:";
}
