using System.Text.RegularExpressions;
using Fast.Core.Util;

namespace Fast.Core.CallerId;

/// <summary>
/// Where every caller ID reader hands what it heard: decoded calls, a modem's caller ID lines and
/// CallerID.com records. Each call is published once, off the reader's loop.
/// </summary>
public sealed partial class CallerIdStream
{
    private const string Tag = "CallerId";
    /// <summary>A modem's lines for one call come together; this much quiet ends the call.</summary>
    private const long QuietMs = 1_000;
    /// <summary>A serial modem's text and its MDMF bytes both report the same ring.</summary>
    private const long SameCallMs = 5_000;

    private readonly Func<CallerIdEvent, string, Task> _publish;
    private readonly object _gate = new();
    private readonly Dictionary<string, string> _modem = [];
    private long _modemAt;
    private string? _lastPhone;
    private long _lastAt;

    public CallerIdStream(Func<CallerIdEvent, string, Task> publish) => _publish = publish;

    // "NMBR = 07700900123", as a modem sends each part of a call.
    [GeneratedRegex(@"^\s*(DATE|TIME|NMBR|NAME)\s*=\s*(.*?)\s*$")]
    private static partial Regex ModemLine();

    // "01 I S 0000 G A1 12/17 04:54 PM 770-263-7111 CALLERID.COM": line, in or out, start or end,
    // duration, checksum, rings, date, time, then the number and the name.
    [GeneratedRegex(@"^\d{2} ([IO]) ([SE]) \d{4} [GB] \S{2} (\d{2})/(\d{2}) (\d{2}):(\d{2}) ([AP])M (\S+)\s*(.*?)\s*$")]
    private static partial Regex Record();

    public void OnEvent(CallerIdEvent e, string label)
    {
        lock (_gate)
        {
            var now = Environment.TickCount64;
            if (e.Phone.Length == 0 || (e.Phone == _lastPhone && now - _lastAt < SameCallMs)) return;
            (_lastPhone, _lastAt) = (e.Phone, now);
        }
        _ = Task.Run(async () =>
        {
            try { await _publish(e, label); }
            catch (Exception error) { Log.Warn(Tag, "Could not publish a call", error); }
        });
    }

    public void OnLine(string line)
    {
        if (Record().Match(line) is { Success: true } record)
        {
            // Only the start of an incoming call is a call; its end and outgoing calls are not.
            if (record.Groups[1].Value != "I" || record.Groups[2].Value != "S") return;
            var hour = int.Parse(record.Groups[5].Value) % 12 + (record.Groups[7].Value == "P" ? 12 : 0);
            OnEvent(new CallerIdEvent(record.Groups[8].Value, Blank(record.Groups[9].Value),
                record.Groups[3].Value + record.Groups[4].Value, $"{hour:D2}{record.Groups[6].Value}"), "CallerID.com Ethernet Link");
            return;
        }
        if (ModemLine().Match(line) is not { Success: true } part) return;
        CallerIdEvent? finished = null;
        lock (_gate)
        {
            // A new call's first line ends the one before it.
            if (part.Groups[1].Value == "DATE") finished = TakeModemCall();
            _modem[part.Groups[1].Value] = part.Groups[2].Value;
            _modemAt = Environment.TickCount64;
        }
        if (finished is not null) OnEvent(finished, "Modem (serial)");
    }

    /// <summary>Publishes a modem's call once its lines have stopped coming.</summary>
    public void Tick()
    {
        CallerIdEvent? finished;
        lock (_gate)
        {
            if (_modem.Count == 0 || Environment.TickCount64 - _modemAt < QuietMs) return;
            finished = TakeModemCall();
        }
        if (finished is not null) OnEvent(finished, "Modem (serial)");
    }

    private CallerIdEvent? TakeModemCall()
    {
        var call = _modem.TryGetValue("NMBR", out var number)
            ? new CallerIdEvent(number, Blank(_modem.GetValueOrDefault("NAME")), _modem.GetValueOrDefault("DATE"), _modem.GetValueOrDefault("TIME"))
            : null;
        _modem.Clear();
        return call;
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
