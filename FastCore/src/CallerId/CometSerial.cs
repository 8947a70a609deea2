namespace Fast.Core.CallerId;

/// <summary>
/// A CTI Comet USB: a USB serial port (an FTDI chip) on which the unit sends each call as a
/// binary MDMF message.
/// </summary>
public sealed class CometSerial
{
    /// <summary>The FTDI chip's vendor and the unit's product, as its enumeration key names them.</summary>
    private const string Vendor = "VID_0403";
    private const string Product = "PID_6001";

    private readonly CidByteStream _bytes;

    public CometSerial(Action<CallerIdEvent> onMessage) => _bytes = new CidByteStream(onMessage);

    public void Feed(ReadOnlySpan<byte> bytes) => _bytes.Feed(bytes);

    public void Tick() => _bytes.Tick();

    /// <summary>
    /// Whether a USB or FTDIBUS enumeration key ("VID_0403+PID_6001+serial", "VID_0403&amp;PID_6001")
    /// is a Comet's.
    /// </summary>
    public static bool IsComet(string key)
    {
        var parts = key.ToUpperInvariant().Split('+', '&', '\\');
        return parts.Length >= 2 && parts[0] == Vendor && parts[1] == Product;
    }
}
