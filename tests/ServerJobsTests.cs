using System.Net;
using System.Net.WebSockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json.Nodes;
using Fast.Core.Agent;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Setup;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Fast.Tests;

public class ServerJobsTests
{
    private static IEnumerable<JsonNode> Rows(JsonObject state, string list) => state[list]!.AsArray().Select(n => n!);

    [Fact]
    public async Task PairingWithACodeFromTheServer()
    {
        await using var stand = await Stand.Start();
        using var shop = new Shop();
        var code = (await stand.Admin("/admin/pairing-codes"))["code"]!.GetValue<string>();

        // The trailing slash is given on purpose; the stored ApiBase must come back without it.
        var paired = (await shop.Setup.Call("pair", new JsonObject { ["code"] = code, ["apiBase"] = stand.Server.HttpBase + "/" }))!;

        Assert.Equal("Stand-in Bistro", paired["storeName"]!.GetValue<string>());
        Assert.True(shop.Credentials.IsPaired);
        Assert.Equal(stand.Server.HttpBase, shop.Credentials.ApiBase);
        // The private channel name is built from the device id.
        Assert.Equal($"private-device{shop.Credentials.DeviceId}", shop.Credentials.DeviceChannel);

        // The POS page asking again is told this computer is already paired.
        await shop.Bridge.Handle($$"""{"type":"pair","code":"{{code}}"}""");
        var answer = shop.Host.Events.Single(e => e.Name == "fast-pair-result").Detail!;
        Assert.Equal("already_paired", answer["reason"]!.GetValue<string>());

        // A code is good for one pairing.
        using var other = new Shop();
        // The code was spent by the first pairing, so a second shop is refused and stays unpaired.
        var refused = await Assert.ThrowsAsync<SetupException>(() =>
            other.Setup.Call("pair", new JsonObject { ["code"] = code, ["apiBase"] = stand.Server.HttpBase }));
        Assert.Contains("not valid", refused.Message);
        Assert.False(other.Credentials.IsPaired);
    }

    [Fact]
    public async Task PrintersFollowTheServerBothWays()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        shop.Agent.Start();

        var saved = (await shop.Setup.Call("savePrinter", Shop.PrinterInput("Kitchen", 9100, "KITCHEN")))!;
        // Paired this time, so the save goes to the server straight away.
        Assert.True(saved["pushed"]!.GetValue<bool>());
        var kitchen = shop.Printers.All().Single();
        var row = Rows(await stand.State(), "printers").Single();
        // The local row keeps the server's id, and the role goes up as the server's "type".
        Assert.Equal((kitchen.ServerId, "Kitchen", "KITCHEN"), (row["id"]!.GetValue<long>(), row["name"]!.GetValue<string>(), row["type"]!.GetValue<string>()));

        // Renamed on the server, it arrives through printer.updated.
        await Stand.Eventually(() => shop.Agent.Status == AgentStatus.Online, "the agent to connect");
        var renamed = row.DeepClone().AsObject();
        renamed["name"] = "Hot kitchen";
        await stand.Admin("/admin/printers", renamed);
        await Stand.Eventually(() => shop.Printers.GetById(kitchen.Id)?.Name == "Hot kitchen", "the renamed printer");

        // A printer the server gained is pulled by sync; the default moves on both sides.
        var bar = (await stand.Admin("/admin/printers", new JsonObject
        {
            ["name"] = "Bar", ["type"] = "BAR", ["transport"] = "WIFI", ["address"] = "127.0.0.1:9101", ["device_id"] = shop.Credentials.DeviceId,
        }))["id"]!.GetValue<long>();
        // device_id ties the new printer to this till, which is what lets sync pull it down.
        await shop.Setup.Call("sync", null);
        var local = shop.Printers.GetByServerId(bar)!;
        await shop.Setup.Call("setDefault", new JsonObject { ["id"] = local.Id });
        Assert.True(shop.Printers.GetById(local.Id)!.IsDefault);
        // Setting the default locally must also move it on the server.
        Assert.True(Rows(await stand.State(), "printers").Single(p => p["id"]!.GetValue<long>() == bar)["is_default"]!.GetValue<bool>());

        // A delete the server turned away goes again with the next pull, not merged back.
        await shop.Setup.Call("savePrinter", Shop.PrinterInput("Spare", 9102));
        var spare = shop.Printers.All().Single(p => p.Name == "Spare");
        // Requests to this base fail, so the server never hears of the delete. The printer is
        // still gone locally.
        shop.Credentials.SetApiBase(stand.Server.HttpBase + "/down");
        await shop.Setup.Call("deletePrinter", new JsonObject { ["id"] = spare.Id });
        shop.Credentials.SetApiBase(stand.Server.HttpBase);
        await shop.Setup.Call("sync", null);
        // Kitchen and Bar only. Spare was not merged back from the server, and the sync sent its
        // delete again.
        Assert.Equal(2, shop.Printers.All().Count);
        Assert.DoesNotContain(Rows(await stand.State(), "printers"), p => p["id"]!.GetValue<long>() == spare.ServerId);

        await shop.Setup.Call("deletePrinter", new JsonObject { ["id"] = kitchen.Id });
        Assert.DoesNotContain(Rows(await stand.State(), "printers"), p => p["id"]!.GetValue<long>() == kitchen.ServerId);
        // A pull already under way may bring it back once; the next pull settles it.
        await shop.Setup.Call("sync", null);
        Assert.Single(shop.Printers.All());

        var state = (await shop.Setup.Call("unpair", null))!;
        Assert.False(state["paired"]!.GetValue<bool>());
        // The printers stay, as local ones to push to the next shop.
        Assert.True(shop.Printers.All().Single().Dirty);
    }

    [Fact]
    public async Task PairingAgainKeepsOneSetOfPrinters()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        foreach (var (name, port) in new[] { ("Front", 9100), ("Kitchen", 9101), ("Bar", 9102) })
            await shop.Setup.Call("savePrinter", Shop.PrinterInput(name, port));

        await shop.Setup.Call("unpair", null);
        // Re-pairing pushes the three Dirty printers. The sync must match them to the server rows,
        // giving 3 printers, not 6.
        await stand.Paired(shop);
        await shop.Setup.Call("sync", null);
        Assert.Equal(3, shop.Printers.All().Count);
    }

    private static async Task<(long ServerId, long LocalId)> PrinterOn(Shop shop, int port)
    {
        await shop.Setup.Call("savePrinter", Shop.PrinterInput("Front", port));
        var printer = shop.Printers.All().Single();
        // Throws unless the save was pushed, so the shop must already be paired.
        return (printer.ServerId!.Value, printer.Id);
    }

    private static async Task<JsonNode> Job(Stand stand, long jobId) =>
        Rows(await stand.State(), "jobs").Single(j => j["jobId"]!.GetValue<long>() == jobId);

    [Fact]
    public async Task AJobFromTheServerPrintsAndIsAcknowledged()
    {
        await using var stand = await Stand.Start();
        using var printer = new FakePrinter();
        using var shop = await stand.Paired();
        var (serverId, _) = await PrinterOn(shop, printer.Port);
        shop.Agent.Start();
        await Stand.Eventually(() => shop.Agent.Status == AgentStatus.Online, "the agent to connect");

        // A job for another till of the shop is that till's.
        var elsewhere = (await stand.Admin("/admin/jobs", new JsonObject { ["printerId"] = serverId, ["markup"] = "Not here\n", ["deviceId"] = shop.Credentials.DeviceId + 1 }))["jobId"]!.GetValue<long>();
        var pushed = (await stand.Admin("/admin/jobs", new JsonObject { ["printerId"] = serverId, ["markup"] = "<BOLD>Order 17\n" }))["jobId"]!.GetValue<long>();
        Assert.True(PrintingTests.Carries((await printer.Next())!, "Order 17"));
        // With fetch set, the event carries no markup and the till has to ask the server for it.
        var fetched = (await stand.Admin("/admin/jobs", new JsonObject { ["printerId"] = serverId, ["markup"] = "Held on the server\n", ["fetch"] = true }))["jobId"]!.GetValue<long>();
        Assert.True(PrintingTests.Carries((await printer.Next())!, "Held on the server"));

        foreach (var id in new[] { pushed, fetched })
            await Stand.Eventually(async () => (await Job(stand, id))["acks"]!.AsArray().Any(a => a!["ok"]!.GetValue<bool>()), $"the ack of job {id}");
        Assert.Equal(Fast.Core.Data.Job.Printed, shop.Jobs.Get(pushed)!.Status);
        Assert.Null(shop.Jobs.Get(elsewhere));
        Assert.Empty((await Job(stand, elsewhere))["acks"]!.AsArray());
    }

    [Fact]
    public async Task AJobWhosePrinterRefusesIsReportedAndKeptForItsRetry()
    {
        await using var stand = await Stand.Start();
        int port;
        using (var gone = new FakePrinter()) port = gone.Port;
        using var shop = await stand.Paired();
        var (serverId, _) = await PrinterOn(shop, port);

        // A job whose markup the server cannot give ends FAILED on its last try, as a print would.
        await shop.Queue.Offer(new PrintJobEvent { JobId = 999_999, PrinterId = serverId, Fetch = true });
        // Puts the job one try short of MaxAttempts, so this drain is its last try. The server has
        // no job 999999, so the markup fetch fails.
        shop.Jobs.SetOutcome(999_999, Fast.Core.Data.Job.Queued, JobQueue.MaxAttempts - 1, null, 0);
        await shop.Queue.Drain();
        Assert.Equal(Fast.Core.Data.Job.Failed, shop.Jobs.Get(999_999)!.Status);

        shop.Agent.Start();
        await Stand.Eventually(() => shop.Agent.Status == AgentStatus.Online, "the agent to connect");

        var id = (await stand.Admin("/admin/jobs", new JsonObject { ["printerId"] = serverId, ["markup"] = "Nobody hears this\n" }))["jobId"]!.GetValue<long>();

        await Stand.Eventually(async () => (await Job(stand, id))["acks"]!.AsArray().Count > 0, "the failure report");
        Assert.False((await Job(stand, id))["acks"]![0]!["ok"]!.GetValue<bool>());
        var kept = shop.Jobs.Get(id)!;
        // After a first failure the job stays Queued with one attempt and a retry time set, while
        // the server gets a failed ack.
        Assert.Equal((Fast.Core.Data.Job.Queued, 1), (kept.Status, kept.Attempts));
        Assert.True(kept.NextAttemptAt > 0);
    }

    [Fact]
    public async Task TheAgentIsOnlineOnceConnectedAndUnpairedOnceRevoked()
    {
        await using var stand = await Stand.Start();
        using var shop = await stand.Paired();
        // Before Start the status is already Connecting, not Offline.
        Assert.Equal(AgentStatus.Connecting, shop.Agent.Status);
        shop.Agent.Start();

        await Stand.Eventually(() => shop.Agent.Status == AgentStatus.Online, "the agent to connect");
        await Stand.Eventually(async () => Rows(await stand.State(), "devices").Single()["state"]?.GetValue<string>() == "Online", "an Online heartbeat");

        await stand.Admin("/admin/revoke", new JsonObject { ["deviceId"] = shop.Credentials.DeviceId });
        // A revoke from the server clears the credentials, not just the connection.
        await Stand.Eventually(() => shop.Agent.Status == AgentStatus.Unpaired, "the agent to notice");
        Assert.False(shop.Credentials.IsPaired);
    }

    [Fact]
    public async Task AConfirmedConnectionThatDropsIsRetriedAfterTheShortestWait()
    {
        // A Pusher host that confirms each connection, then drops it without a close.
        using var pem = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "tls", "localhost.pem"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 0, listen => listen.UseHttps(pem)));
        await using var host = builder.Build();
        var arrivals = new List<DateTime>();
        host.UseWebSockets();
        host.Map("/app/{key}", async (HttpContext http) =>
        {
            using var socket = await http.WebSockets.AcceptWebSocketAsync();
            lock (arrivals) arrivals.Add(DateTime.UtcNow);
            var established = """{"event":"pusher:connection_established","data":"{\"socket_id\":\"1.1\"}"}""";
            await socket.SendAsync(Encoding.UTF8.GetBytes(established), WebSocketMessageType.Text, true, CancellationToken.None);
            // Held long enough for the client to see the confirmation, then dropped with no close
            // frame.
            await Task.Delay(200);
            http.Abort();
        });
        await host.StartAsync();
        var port = new Uri(host.Urls.Single()).Port;

        // "key" fills the {key} part of the /app route above.
        await using var pusher = new PusherClient("key", "", (_, _) => Task.FromResult(""), $"localhost:{port}");
        pusher.Start();

        // Each drop waits one second, where a connection never confirmed would wait 2, then 4.
        await Stand.Eventually(() => { lock (arrivals) return arrivals.Count >= 3; }, "two reconnects");
        // Confirmed drops wait 1 s each, so three arrivals come about 2.4 s apart, including two
        // 200 ms holds. Unconfirmed waits of 2 s then 4 s would take at least 6 s.
        Assert.True(arrivals[2] - arrivals[0] < TimeSpan.FromSeconds(4), $"{arrivals[2] - arrivals[0]}");
    }
}
