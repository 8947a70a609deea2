using System.Text;

namespace Fast.Core.CallerId;

/// <summary>
/// Decodes caller ID data messages one byte at a time: SDMF (type 0x04, the date and time then
/// the number) and MDMF (type 0x80, a run of parameters), each with its length and a checksum
/// that makes all of the message's bytes sum to 0 mod 256.
/// </summary>
public sealed class CidMessageDecoder
{
    private const byte Sdmf = 0x04;
    private const byte Mdmf = 0x80;

    // MDMF parameter types.
    private const byte DateTime = 0x01;
    private const byte Number = 0x02;
    private const byte NoNumber = 0x04;
    private const byte Name = 0x07;
    private const byte NoName = 0x08;

    private readonly Action<CallerIdEvent> _onMessage;
    private readonly bool _checksum;
    private readonly List<byte> _body = new();

    private byte _type;
    private int _length = -1;

    /// <param name="checksum">Whether a message must sum to zero to count; one that does not is dropped.</param>
    public CidMessageDecoder(Action<CallerIdEvent> onMessage, bool checksum)
    {
        _onMessage = onMessage;
        _checksum = checksum;
    }

    public void Feed(byte value)
    {
        // Until a message type turns up, bytes are line noise or the channel seizure.
        if (_type == 0)
        {
            if (value is Sdmf or Mdmf) _type = value;
            return;
        }
        if (_length < 0)
        {
            _length = value;
            return;
        }
        if (_body.Count < _length)
        {
            _body.Add(value);
            return;
        }

        // This byte is the checksum.
        var sum = _type + _length + value + _body.Sum(b => b);
        var body = _body.ToArray();
        var type = _type;
        Reset();
        if (_checksum && (sum & 0xFF) != 0) return;
        if ((type == Sdmf ? FromSdmf(body) : FromMdmf(body)) is { } call) _onMessage(call);
    }

    /// <summary>Drops whatever message was half read.</summary>
    public void Reset()
    {
        _type = 0;
        _length = -1;
        _body.Clear();
    }

    private static CallerIdEvent? FromSdmf(byte[] body)
    {
        if (body.Length < 8) return null;
        var stamp = Text(body.AsSpan(0, 8));
        return new CallerIdEvent(Text(body.AsSpan(8)), null, stamp[..4], stamp[4..]);
    }

    private static CallerIdEvent? FromMdmf(byte[] body)
    {
        string? number = null, reason = null, name = null, date = null, time = null;
        for (var i = 0; i + 1 < body.Length;)
        {
            int kind = body[i], length = body[i + 1];
            if (i + 2 + length > body.Length) break;
            var value = Text(body.AsSpan(i + 2, length));
            switch (kind)
            {
                case DateTime when value.Length >= 8:
                    date = value[..4];
                    time = value[4..8];
                    break;
                case Number: number = value; break;
                case NoNumber: reason = value; break;
                case Name: name = value; break;
                // A withheld name is reported as its reason, just as a withheld number is.
                case NoName: name ??= value; break;
            }
            i += 2 + length;
        }
        return (number ?? reason) is { } phone ? new CallerIdEvent(phone, name, date, time) : null;
    }

    private static string Text(ReadOnlySpan<byte> bytes) => Encoding.ASCII.GetString(bytes).Trim();
}
