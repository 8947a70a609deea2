using System.Text.Json.Nodes;
using Fast.Core.Net;
using Fast.Core.Support;

namespace Fast.Tests;

public class SupportTests
{
    /// <summary>The POS window as the support desk sees it: one small frame, and the input it was given.</summary>
    private sealed class Window : ISupportShell
    {
        /// <summary>
        /// One entry for each batch the shell received, so a dropped batch leaves no entry.
        /// </summary>
        public readonly List<IReadOnlyList<SupportInputEvent>> Played = [];
        /// <summary>The limits of the latest capture, as "maxEdge/maxBytes".</summary>
        public volatile string? Limits;
        public bool IsVisible => true;
        public string? CurrentUrl => "https://pos.test/till";
        public Task<ScreenFrame> Capture(int maxEdge, int maxBytes)
        {
            Limits = $"{maxEdge}/{maxBytes}";
            return Task.FromResult(new ScreenFrame([0xFF, 0xD8, 0xFF, 0xD9], 2, 1));
        }
        public Task Reload() => Task.CompletedTask;
        public Task ClearCache() => Task.CompletedTask;
        public Task ApplyPageUpdate() => Task.CompletedTask;
        public Task Input(IReadOnlyList<SupportInputEvent> events)
        {
            lock (Played) Played.Add(events);
            return Task.CompletedTask;
        }
    }

    private static async Task<JsonNode> Answered(Stand stand, long id)
    {
        JsonNode? command = null;
        // The assignment keeps the last row read, so the answered command is returned without
        // fetching it again.
        await Stand.Eventually(async () =>
            (command = (await stand.State())["support"]!.AsArray().Single(c => c!["id"]!.GetValue<long>() == id))!["completedAt"] is not null,
            $"command {id} to be answered");
        return command!;
    }

    [Fact]
    public async Task StatusAndTestPrintCommandsAreAnswered()
    {
        await using var stand = await Stand.Start();
        using var printer = new FakePrinter();
        using var shop = await stand.Paired();
        await shop.Setup.Call("savePrinter", Shop.PrinterInput("Front", printer.Port));
        var local = shop.Printers.All().Single().Id;
        // A hook that extends the status result; its "shell" field is checked below.
        shop.Support.AddStatus = status => status["shell"] = "test";
        shop.Agent.Start();
        var device = shop.Credentials.DeviceId;

        var status = (await stand.Admin("/admin/support", new JsonObject { ["deviceId"] = device, ["command"] = "status" }))["id"]!.GetValue<long>();
        var test = (await stand.Admin("/admin/support", new JsonObject
        {
            ["deviceId"] = device, ["command"] = "testPrint", ["args"] = new JsonObject { ["printerId"] = local },
        }))["id"]!.GetValue<long>();
        var unknown = (await stand.Admin("/admin/support", new JsonObject { ["deviceId"] = device, ["command"] = "dance" }))["id"]!.GetValue<long>();
        var late = (await stand.Admin("/admin/support", new JsonObject
        {
            ["deviceId"] = device, ["command"] = "status", ["expiresAt"] = DateTimeOffset.UtcNow.AddMinutes(-1).ToString("O"),
        }))["id"]!.GetValue<long>();

        var result = (await Answered(stand, status))["result"]!;
        Assert.Equal(Fast.Core.AppInfo.Version, result["version"]!.GetValue<string>());
        Assert.Equal("Front", result["printers"]![0]!["name"]!.GetValue<string>());
        Assert.Equal(0, result["queued"]!.GetValue<int>());
        Assert.Equal("test", result["shell"]!.GetValue<string>());

        var printed = await Answered(stand, test);
        Assert.True(printed["ok"]!.GetValue<bool>(), printed.ToJsonString());
        Assert.True(PrintingTests.Carries((await printer.Next())!, "Test print"));

        Assert.Equal("Unknown command dance", (await Answered(stand, unknown))["error"]!.GetValue<string>());
        var expired = await Answered(stand, late);
        Assert.Equal((false, "Expired"), (expired["ok"]!.GetValue<bool>(), expired["error"]!.GetValue<string>()));
    }

    [Fact]
    public async Task InputReachesALiveViewOnlyWhenTheRulesAllowIt()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        var window = new Window();
        shop.Support.Shell = window;
        shop.Agent.Start();
        var device = shop.Credentials.DeviceId;
        // The live command is sent only after the connection is up.
        await Stand.Eventually(() => shop.Agent.Status == Fast.Core.Agent.AgentStatus.Online, "the agent to connect");

        var live = (await stand.Admin("/admin/support", new JsonObject
        {
            ["deviceId"] = device, ["command"] = "live", ["args"] = new JsonObject { ["maxEdge"] = 640, ["maxBytes"] = 50000 },
        }))["id"]!.GetValue<long>();
        Assert.True((await Answered(stand, live))["ok"]!.GetValue<bool>());
        await Stand.Eventually(async () => (await stand.State())["devices"]![0]!["frames"]!.GetValue<int>() > 0, "a frame");
        Assert.Equal("640/50000", window.Limits);

        // x of 1.5 lies outside the 0 to 1 range of the window, so this batch breaks a rule.
        var offScreen = new JsonArray(new JsonObject { ["type"] = "tap", ["x"] = 1.5, ["y"] = 0.5 });
        // One event over InputRules.MaxEvents. The whole batch must be dropped, not trimmed to the
        // limit.
        var tooMany = new JsonArray(Enumerable.Range(0, InputRules.MaxEvents + 1).Select(_ => (JsonNode?)new JsonObject { ["type"] = "key", ["key"] = "enter" }).ToArray());
        await stand.Admin("/admin/input", new JsonObject { ["deviceId"] = device, ["events"] = offScreen });
        await stand.Admin("/admin/input", new JsonObject { ["deviceId"] = device, ["events"] = tooMany });
        await stand.Admin("/admin/input", new JsonObject { ["deviceId"] = device, ["events"] = new JsonArray(new JsonObject { ["type"] = "tap", ["x"] = 0.25, ["y"] = 0.75 }) });

        await Stand.Eventually(() => { lock (window.Played) return window.Played.Count > 0; }, "the tap");
        // Gives a rejected batch that arrived late time to show up before asserting that only the
        // tap played.
        await Task.Delay(300);
        var played = Assert.Single(window.Played);
        // Only the valid tap reached the window, and its coordinates were passed through
        // unchanged.
        Assert.Equal(new SupportInputEvent("tap", 0.25f, 0.75f), Assert.Single(played));

        // A second live without limits goes back to the defaults.
        await stand.Admin("/admin/support", new JsonObject { ["deviceId"] = device, ["command"] = "live" });
        // The defaults: a 1280 edge and 122880 bytes, which is 120 × 1024.
        await Stand.Eventually(() => window.Limits == "1280/122880", "frames at the default limits");
    }
}
