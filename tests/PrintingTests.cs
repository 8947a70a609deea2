using System.Text;
using System.Text.Json.Nodes;

namespace Fast.Tests;

public class PrintingTests
{
    /// <summary>
    /// Matches the bytes as one run anywhere in the output, not only at its start.
    /// </summary>
    internal static bool Carries(byte[] bytes, byte[] part) => bytes.AsSpan().IndexOf(part) >= 0;
    internal static bool Carries(byte[] bytes, string text) => Carries(bytes, Encoding.ASCII.GetBytes(text));
    /// <summary>
    /// ESC @, the ESC/POS reset that a printed job is expected to carry.
    /// </summary>
    internal static readonly byte[] Initialise = [0x1B, 0x40];
    /// <summary>
    /// GS V, the ESC/POS cut; a job that printed but never cut would fail this check.
    /// </summary>
    internal static readonly byte[] Cut = [0x1D, 0x56, 0x42, 0x00];

    [Fact]
    public async Task SavingAPrinterOnAnUnpairedComputerKeepsItHere()
    {
        using var shop = new Shop();

        var saved = (await shop.Setup.Call("savePrinter", Shop.PrinterInput(" Kitchen ", 9100, "KITCHEN")))!;

        Assert.True(saved["ok"]!.GetValue<bool>());
        Assert.False(saved["pushed"]!.GetValue<bool>());
        Assert.StartsWith("Saved on this computer", saved["message"]!.GetValue<string>());
        var printer = Assert.Single(shop.Printers.All());
        // The first printer becomes the default. It stays Dirty because an unpaired computer has
        // no server to push it to.
        Assert.Equal(("Kitchen", "127.0.0.1:9100", true, true), (printer.Name, printer.Address, printer.IsDefault, printer.Dirty));
        // The saved row is what a restart reads back.
        Assert.Equal("Kitchen", Assert.Single(new Fast.Core.Data.PrinterRepository(shop.Data).All()).Name);
    }

    [Fact]
    public void ADamagedSettingsFileReadsAsTheDefaults()
    {
        using var shop = new Shop();
        // A value that differs from the default, so reading true below can only come from the
        // defaults.
        shop.Settings.Fullscreen = false;
        // Truncated JSON, as a write cut off part way would leave it.
        File.WriteAllText(Path.Combine(shop.Data, "settings.json"), "{\"fullscreen\": fal");

        var settings = new Fast.Core.Data.AppSettings(shop.Data);

        Assert.True(settings.Fullscreen);
        // The padded port must be stored trimmed, and the save must leave no settings.json.tmp
        // behind.
        settings.CallerIdPort = " COM3 ";
        Assert.Equal("COM3", new Fast.Core.Data.AppSettings(shop.Data).CallerIdPort);
        Assert.False(File.Exists(Path.Combine(shop.Data, "settings.json.tmp")));
    }

    [Fact]
    public async Task ABadPrinterIsAnsweredWithItsFieldErrorsAndNotSaved()
    {
        using var shop = new Shop();
        // Four fields fail at once (a blank name, a 300 octet, the width, the code page), so every
        // error must come back, not only the first. WIFI is a valid transport and is not reported.
        var input = new JsonObject
        {
            ["printer"] = new JsonObject { ["name"] = " ", ["transport"] = "WIFI", ["address"] = "192.168.1.300", ["paperWidthMm"] = 60, ["codePage"] = 3 },
        };

        var answer = (await shop.Setup.Call("savePrinter", input))!;

        Assert.False(answer["ok"]!.GetValue<bool>());
        var errors = answer["errors"]!.AsObject().Select(e => e.Key).Order();
        Assert.Equal(["address", "codePage", "name", "paperWidthMm"], errors);
        Assert.Empty(shop.Printers.All());
        // With no "printer" object at all, the call throws instead of answering with field errors.
        await Assert.ThrowsAsync<Fast.Core.Setup.SetupException>(() => shop.Setup.Call("savePrinter", new JsonObject()));
    }

    [Fact]
    public async Task ATestPrintReachesThePrinterAsEscPos()
    {
        using var shop = new Shop();
        using var printer = new FakePrinter();

        var answer = (await shop.Setup.Call("testPrint", Shop.PrinterInput("Bar", printer.Port)))!;

        Assert.True(answer["ok"]!.GetValue<bool>(), answer.ToJsonString());
        var bytes = (await printer.Next())!;
        Assert.True(Carries(bytes, Initialise));
        Assert.True(Carries(bytes, "Test print"));
        Assert.True(Carries(bytes, "Bar"));
        Assert.True(Carries(bytes, Cut));
    }

    [Fact]
    public async Task ATestPrintToAPrinterThatRefusesSaysWhy()
    {
        using var shop = new Shop();
        int port;
        // The listener is stopped as soon as its port is known, so the connection is refused.
        using (var gone = new FakePrinter()) port = gone.Port;

        var answer = (await shop.Setup.Call("testPrint", Shop.PrinterInput("Gone", port)))!;

        Assert.False(answer["ok"]!.GetValue<bool>());
        Assert.NotEqual("Printed", answer["message"]!.GetValue<string>());
    }

    [Fact]
    public async Task ThePosPagePrintsThroughTheBridge()
    {
        using var shop = new Shop();
        using var printer = new FakePrinter();
        await shop.Setup.Call("savePrinter", Shop.PrinterInput("Front", printer.Port));
        var payload = new JsonObject { ["jobId"] = "j1", ["markup"] = "<BOLD>Table 4\n", ["copies"] = 2 };

        await shop.Bridge.Handle(new JsonObject { ["type"] = "print", ["payload"] = payload.ToJsonString() }.ToJsonString());
        // Markup that is only whitespace is answered with "Nothing to print" rather than sent.
        await shop.Bridge.Handle("""{"type":"print","payload":"{\"jobId\":\"j2\",\"markup\":\"  \"}"}""");

        // Handle is awaited in turn, so j1's answer is always first.
        var (name, detail) = shop.Host.Events[0];
        Assert.Equal("fast-print-result", name);
        Assert.Equal(("j1", true, "Printed to Front"), (detail!["jobId"]!.GetValue<string>(), detail["ok"]!.GetValue<bool>(), detail["message"]!.GetValue<string>()));
        var bytes = (await printer.Next())!;
        // Two copies go on one connection, each with its own cut.
        Assert.Equal(2, Encoding.ASCII.GetString(bytes).Split("Table 4").Length - 1);
        Assert.True(Carries(bytes, Cut));
        var empty = shop.Host.Events[1].Detail!;
        Assert.Equal(("j2", false, "Nothing to print"), (empty["jobId"]!.GetValue<string>(), empty["ok"]!.GetValue<bool>(), empty["message"]!.GetValue<string>()));
    }

    [Fact]
    public async Task ThePosPageIsToldWhenNoPrinterIsSetUp()
    {
        using var shop = new Shop();

        // The page names printer 7, but nothing is saved, so the answer is about having no
        // printer.
        await shop.Bridge.Handle("""{"type":"print","payload":"{\"jobId\":\"j3\",\"markup\":\"Hello\",\"localPrinterId\":7}"}""");

        Assert.Equal("No printer set up on this computer", shop.Host.Events.Single().Detail!["message"]!.GetValue<string>());
    }
}
