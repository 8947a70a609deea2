using System.Net;
using System.Text;
using System.Text.Json.Nodes;
using Fast.Core.CallerId;
using Fast.Core.Net;

namespace Fast.Tests;

/// <summary>Each Windows reader's path through the core, publishing to the stand-in server.</summary>
public class CallerIdReaderTests
{
    /// <summary>What CallerIdCalls.Publish does with a call.</summary>
    private static CallerIdStream Stream(FastApi api) => new((e, label) => api.CallerId(e.Phone, e.Name));

    /// <summary>
    /// Polls the server until at least count calls are stored, then returns the last list read.
    /// </summary>
    private static async Task<List<JsonNode>> Calls(Stand stand, int count)
    {
        List<JsonNode> calls = [];
        await Stand.Eventually(async () => (calls = [.. (await stand.State())["callerIds"]!.AsArray().Select(c => c!)]).Count >= count, $"{count} calls");
        return calls;
    }

    private static (string, string?) Call(JsonNode call) => (call["phone"]!.GetValue<string>(), call["raw"]?.GetValue<string>());

    [Fact]
    public async Task ASerialModemsTextCallIsPublishedOnceEvenWhenItAlsoSendsMdmf()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        var stream = Stream(shop.Api);
        // As SerialCallerIdReader joins them: both parsers see every byte.
        var lines = new SerialLines(stream.OnLine);
        var bytes = new CidByteStream(e => stream.OnEvent(e, "MDMF (serial)"));
        void Feed(byte[] data)
        {
            lines.Feed(data);
            bytes.Feed(data);
        }

        Feed(Encoding.ASCII.GetBytes("RING\r\n\r\nDATE = 1225\r\nTIME = 1830\r\nNMBR = 07700900123\r\nNAME = J SMITH\r\n"));
        // Each call is published only after this pause and a Tick.
        await Task.Delay(1_200);
        stream.Tick();
        Feed(Encoding.ASCII.GetBytes("RING\r\nDATE = 1225\r\nTIME = 1831\r\n"));
        Feed(CallerIdDecoderTests.Mdmf("12251831", "07700900456", "A JONES"));
        Feed(Encoding.ASCII.GetBytes("NMBR = 07700900456\r\nNAME = A JONES\r\n"));
        await Task.Delay(1_200);
        stream.Tick();

        await Calls(stand, 2);
        // The extra wait and the second read catch a duplicate that lands late. Order() is there
        // because publish order is not fixed.
        await Task.Delay(300);
        Assert.Equal([("07700900123", "J SMITH"), ("07700900456", "A JONES")], (await Calls(stand, 2)).Select(Call).Order());
    }

    [Fact]
    public async Task ACometsBytesArePublished()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        var stream = Stream(shop.Api);
        var comet = new CometSerial(e => stream.OnEvent(e, "CTI Comet USB"));

        comet.Feed(CallerIdDecoderTests.Mdmf("03141592", "01632960001", "COMET CALLER"));

        Assert.Equal(("01632960001", "COMET CALLER"), Call((await Calls(stand, 1)).Single()));
        // The '+'-separated ID is accepted and the '&'-separated one refused. The test settles no
        // more than that.
        Assert.True(CometSerial.IsComet("VID_0403+PID_6001+A12345"));
        Assert.False(CometSerial.IsComet("VID_067B&PID_2303"));
    }

    [Fact]
    public async Task AnEthernetLinkCallFromTheLanIsPublishedAndOneFromOutsideIsNot()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        var stream = Stream(shop.Api);
        // As EthernetLinkReader joins them.
        void Datagram(IPEndPoint from, string record)
        {
            var datagram = Encoding.ASCII.GetBytes("^^U\0\0\0\0\x89\x79S\0\0\0\x84\x48\x84$" + record);
            if (!EthernetLink.IsLanUnit(from) || EthernetLink.RecordFrom(datagram) is not { } line) return;
            stream.OnLine(line);
        }

        // The sender outside the LAN is dropped by IsLanUnit before its record is parsed.
        Datagram(new IPEndPoint(IPAddress.Parse("203.0.113.9"), 3520), "01 I S 0000 G A1 12/17 04:54 PM 770-263-7000 OUTSIDER       ");
        // This record comes from a LAN unit, but only one call may come out of the three
        // datagrams.
        Datagram(new IPEndPoint(IPAddress.Parse("192.168.1.20"), 3520), "01 I E 0012 G A2 12/17 04:50 PM 770-263-7111 ENDED CALL     ");
        Datagram(new IPEndPoint(IPAddress.Parse("192.168.1.20"), 3520), "01 I S 0000 G A1 12/17 04:55 PM 770-263-7222 CALLERID.COM   ");

        Assert.Equal(("770-263-7222", "CALLERID.COM"), Call((await Calls(stand, 1)).Single()));
        // A datagram that carries no record gives null.
        Assert.Null(EthernetLink.RecordFrom(Encoding.ASCII.GetBytes("^^Id-V")));
    }
}
