using System.Text;

namespace Fast.Core.CallerId;

/// <summary>Splits a serial port's bytes into the text lines they carry.</summary>
public sealed class SerialLines
{
    /// <summary>Binary caller ID comes down the same port; a run this long without a line end is not text.</summary>
    private const int MaxLine = 256;

    private readonly Action<string> _onLine;
    private readonly StringBuilder _line = new();

    public SerialLines(Action<string> onLine) => _onLine = onLine;

    public void Feed(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            if (b is (byte)'\r' or (byte)'\n')
            {
                if (_line.Length > 0) _onLine(_line.ToString());
                _line.Clear();
            }
            else if (b >= 0x20 && b < 0x7F)
            {
                if (_line.Length >= MaxLine) _line.Clear();
                _line.Append((char)b);
            }
        }
    }
}
