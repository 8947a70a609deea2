namespace Fast.Core.CallerId;

/// <summary>
/// A serial stream of binary caller ID (MDMF and SDMF). A message left half-way is dropped after
/// a quiet gap, as ArtechReports does for the Artech box, so it never joins the next call.
/// </summary>
public sealed class CidByteStream
{
    private const long QuietResetMs = 2_000;

    private readonly CidMessageDecoder _decoder;
    private long _lastByteAt;

    public CidByteStream(Action<CallerIdEvent> onMessage) => _decoder = new CidMessageDecoder(onMessage, true);

    public void Feed(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes) _decoder.Feed(b);
        _lastByteAt = Environment.TickCount64;
    }

    public void Tick()
    {
        if (_lastByteAt is 0 || Environment.TickCount64 - _lastByteAt <= QuietResetMs) return;
        _decoder.Reset();
        _lastByteAt = 0;
    }
}
