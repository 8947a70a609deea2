namespace Fast.Core.CallerId;

/// <summary>
/// Reads caller ID bytes from a speaker that speaks the Artech report protocol.
/// </summary>
public sealed class ArtechReports
{
  public const int VendorId = 0xC5CB;

  public const int ReportIdIn = 3;
  public const int ReportIdOut = 2;

  /// <summary>Which message a report carries.</summary>
  public const int TypeIndex = 1;

  /// <summary>Where its payload begins, one byte per report.</summary>
  public const int DataIndex = 8;

  private const int TypeCallerId = 7;

  /// <summary>The speaker simply stops reporting after a while, so it has to be poked again.</summary>
  public const long WakeEveryMs = 15_000;

  private const long QuietResetMs = 2_000;

  private readonly CidMessageDecoder _decoder;
  private readonly Func<long> _now;

  private long? _wokeAt;

  private long _lastByteAt;

  public ArtechReports(Action<CallerIdEvent> onMessage, Func<long>? now = null)
  {
    _decoder = new CidMessageDecoder(onMessage, true);
    _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
  }

  /// <summary>
  /// The wake command, padded to the report length; everything after it stays zero.
  /// </summary>
  public static byte[] WakeReport(int length)
  {
    // At least five bytes, so the fixed indexes 0 to 4 fit even when a shorter report length is
    // given.
    var report = new byte[Math.Max(length, 5)];
    report[0] = ReportIdOut;
    report[1] = 0xAA;
    report[2] = ReportIdOut;
    report[4] = ReportIdOut;
    return report;
  }

  /// <summary>True when the speaker has gone quiet and needs waking again.</summary>
  public bool WakeDue()
  {
    var now = _now();
    // The first call is always due. After that it is due at most once per WakeEveryMs, and each
    // true result restarts the interval, so the caller must send the wake report whenever this
    // returns true.
    if (_wokeAt is { } woke && now - woke < WakeEveryMs)
    {
      return false;
    }
    _wokeAt = now;
    return true;
  }

  /// <summary>False for a report that is too short or not the speaker's input report.</summary>
  public bool OnReport(ReadOnlySpan<byte> report)
  {
    // At least nine bytes are needed to reach DataIndex.
    if (report.Length <= DataIndex || report[0] != ReportIdIn)
    {
      return false;
    }

    // Other report types are accepted but not decoded.
    if (report[TypeIndex] == TypeCallerId)
    {
      _decoder.Feed(report[DataIndex]);
      _lastByteAt = _now();
    }

    return true;
  }

  /// <summary>
  /// A call that never finished must not be tangled together with the next one, which
  /// would produce a name read the night before.
  /// </summary>
  public void Tick()
  {
    // Zero means no message is in progress. A gap of more than QuietResetMs after the last byte
    // discards the partial message.
    if (_lastByteAt is 0 || _now() - _lastByteAt <= QuietResetMs)
    {
      return;
    }
    _decoder.Reset();
    _lastByteAt = 0;
  }
}
