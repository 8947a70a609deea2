using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Fast.Stubs.PosServer;

namespace Fast.Tests;

/// <summary>The stand-in POS server, in-process on free ports, with its admin calls.</summary>
public sealed class Stand : IAsyncDisposable
{
    public readonly PosServer Server;
    private readonly HttpClient _admin;

    private Stand(PosServer server)
    {
        Server = server;
        _admin = new HttpClient { BaseAddress = new Uri(server.HttpBase) };
    }

    /// <summary>
    /// Port 0 for both listeners lets the system choose free ports.
    /// </summary>
    public static async Task<Stand> Start() => new(await PosServer.Start(0, 0));

    public async Task<JsonNode> Admin(string path, JsonObject? body = null)
    {
        using var response = await _admin.PostAsJsonAsync(path, body ?? new JsonObject());
        // A non-success status throws here, failing the calling test.
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<JsonNode>())!;
    }

    public async Task<JsonObject> State() => (await _admin.GetFromJsonAsync<JsonObject>("/admin/state"))!;

    /// <summary>A till paired with a fresh code through its setup page.</summary>
    public async Task<Shop> Paired(Shop? shop = null)
    {
        shop ??= new Shop();
        var code = (await Admin("/admin/pairing-codes"))["code"]!.GetValue<string>();
        await shop.Setup.Call("pair", new JsonObject { ["code"] = code, ["apiBase"] = Server.HttpBase });
        return shop;
    }

    /// <summary>Waits, a short while at most, for something the till does in the background.</summary>
    public static async Task Eventually(Func<Task<bool>> done, string what, int seconds = 15)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!await done())
        {
            // The condition is checked before the deadline, so one already true returns at once;
            // at 15 seconds with 100 ms waits it polls about 150 times before failing.
            if (DateTime.UtcNow > until) Assert.Fail("Timed out waiting for " + what);
            await Task.Delay(100);
        }
    }

    public static Task Eventually(Func<bool> done, string what, int seconds = 15) =>
        Eventually(() => Task.FromResult(done()), what, seconds);

    public async ValueTask DisposeAsync()
    {
        _admin.Dispose();
        await Server.DisposeAsync();
    }
}
