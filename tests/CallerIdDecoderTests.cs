using System.Text;
using Fast.Core.CallerId;

namespace Fast.Tests;

public class CallerIdDecoderTests
{
    /// <summary>A data message as the line carries it: type, length, body, then the checksum.</summary>
    internal static byte[] Message(byte type, byte[] body)
    {
        var bytes = new List<byte> { type, (byte)body.Length };
        bytes.AddRange(body);
        bytes.Add((byte)(-bytes.Sum(b => b) & 0xFF));
        return [.. bytes];
    }

    internal static byte[] Mdmf(string stamp, string? number, string? name, string? noNumber = null)
    {
        var body = new List<byte>();
        void Add(byte kind, string? value)
        {
            if (value is null) return;
            body.Add(kind);
            // Each length is one byte, so a value longer than 255 characters would wrap.
            body.Add((byte)value.Length);
            body.AddRange(Encoding.ASCII.GetBytes(value));
        }
        Add(0x01, stamp);
        Add(0x02, number);
        Add(0x04, noNumber);
        Add(0x07, name);
        return Message(0x80, [.. body]);
    }

    internal static byte[] Sdmf(string stamp, string number) => Message(0x04, Encoding.ASCII.GetBytes(stamp + number));

    /// <summary>
    /// Sends one byte per 16-byte report, always as type 7, and each report must be accepted.
    /// </summary>
    private static void Report(ArtechReports reports, IEnumerable<byte> bytes)
    {
        foreach (var value in bytes)
        {
            var report = new byte[16];
            report[0] = ArtechReports.ReportIdIn;
            report[ArtechReports.TypeIndex] = 7;
            report[ArtechReports.DataIndex] = value;
            Assert.True(reports.OnReport(report));
        }
    }

    [Fact]
    public void MdmfAndSdmfCallsComeOutOfArtechReports()
    {
        var calls = new List<CallerIdEvent>();
        var reports = new ArtechReports(calls.Add, () => 1_000);

        // The channel seizure and marks before a message are skipped.
        Report(reports, [0x55, 0x55, .. Mdmf("12251830", "07700900123", "J SMITH")]);
        Report(reports, Sdmf("01020304", "01632960000"));
        Report(reports, Mdmf("12251831", null, null, noNumber: "P"));

        Assert.Equal(
        [
            new CallerIdEvent("07700900123", "J SMITH", "1225", "1830"),
            new CallerIdEvent("01632960000", null, "0102", "0304"),
            new CallerIdEvent("P", null, "1225", "1831"),
        ], calls);
    }

    [Fact]
    public void ABadChecksumIsDroppedAndAHalfMessageIsClearedByAQuietGap()
    {
        var calls = new List<CallerIdEvent>();
        long now = 1_000;
        var reports = new ArtechReports(calls.Add, () => now);

        var damaged = Mdmf("12251830", "07700900123", "J SMITH");
        // This flips one bit inside the stamp, so the checksum no longer sums to zero.
        damaged[5] ^= 0x01;
        Report(reports, damaged);
        Assert.Empty(calls);

        var whole = Mdmf("12251832", "07700900456", "A JONES");
        Report(reports, whole[..6]);
        // Without this quiet gap, the next message would append to the six stale bytes and fail
        // too.
        now += 2_500;
        reports.Tick();
        Report(reports, whole);

        Assert.Equal([new CallerIdEvent("07700900456", "A JONES", "1225", "1832")], calls);
    }

    [Fact]
    public void ReportsThatAreNotTheSpeakersAreRefused()
    {
        var reports = new ArtechReports(_ => Assert.Fail("nothing to decode"));
        // An 8-byte report is the wrong length; the blank 16-byte one is refused as well.
        Assert.False(reports.OnReport(new byte[8]));
        Assert.False(reports.OnReport(new byte[16]));
    }
}
