// The stand-in POS server's admin calls, standing in for the POS's own screens: pairing codes,
// print jobs, printers, support commands and input, revoking a till, and a look at its state.
using System.Text.Json.Nodes;

namespace Fast.Stubs.PosServer;

public static class Admin
{
    public static void Map(WebApplication app, State state)
    {
        app.MapPost("/admin/pairing-codes", async (HttpRequest request) =>
            Results.Json(new JsonObject { ["code"] = state.NewPairingCode((await Body(request))?["restaurantId"]?.GetValue<long>()) }));
        app.MapPost("/admin/jobs", (HttpRequest request) => Refusable(async () =>
            new JsonObject { ["jobId"] = state.NewJob((await Body(request))!) }));
        app.MapPost("/admin/printers", (HttpRequest request) => Refusable(async () =>
            state.AdminPrinter((await Body(request))!.AsObject())));
        app.MapPost("/admin/support", (HttpRequest request) => Refusable(async () =>
            new JsonObject { ["id"] = state.QueueSupport((await Body(request))!) }));
        app.MapPost("/admin/input", (HttpRequest request) => Refusable(async () =>
        {
            state.SendInput((await Body(request))!);
            return new JsonObject();
        }));
        app.MapPost("/admin/revoke", (HttpRequest request) => Refusable(async () =>
        {
            state.Revoke((await Body(request))!["deviceId"]!.GetValue<long>());
            return new JsonObject();
        }));
        app.MapGet("/admin/state", () => Results.Json(state.Snapshot()));
    }

    private static async Task<JsonNode?> Body(HttpRequest request) =>
        request.ContentLength is 0 or null && !request.Headers.ContainsKey("Transfer-Encoding")
            ? null
            : await JsonNode.ParseAsync(request.Body);

    private static async Task<IResult> Refusable(Func<Task<JsonObject>> work)
    {
        try
        {
            return Results.Json(await work());
        }
        catch (TrpcError error)
        {
            return Results.Json(new JsonObject { ["error"] = error.Message }, statusCode: error.Status);
        }
        catch (Exception error) when (error is NullReferenceException or InvalidOperationException or System.Text.Json.JsonException)
        {
            return Results.Json(new JsonObject { ["error"] = error.Message }, statusCode: 400);
        }
    }
}
