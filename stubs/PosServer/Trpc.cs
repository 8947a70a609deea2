// The stand-in POS server's tRPC endpoint: input and result in the {"json": …} envelope, one
// procedure a request, errors in tRPC's error envelope with a matching status.
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Fast.Stubs.PosServer;

public static class Trpc
{
    public static RequestDelegate Handle(State state) => async http =>
    {
        var procedure = (string)http.Request.RouteValues["procedure"]!;
        JsonNode? reply;
        try
        {
            var envelope = HttpMethods.IsGet(http.Request.Method)
                ? (string?)http.Request.Query["input"] is { } query ? JsonNode.Parse(query) : null
                : await JsonNode.ParseAsync(http.Request.Body);
            var data = state.Call(procedure, http.Request.Headers["x-device-token"], envelope?["json"]);
            reply = new JsonObject { ["result"] = new JsonObject { ["data"] = new JsonObject { ["json"] = data } } };
        }
        catch (Exception error) when (error is TrpcError or JsonException or InvalidOperationException or FormatException)
        {
            var (code, status) = error is TrpcError refused ? (refused.Code, refused.Status) : ("BAD_REQUEST", 400);
            http.Response.StatusCode = status;
            // Every refusal except 401 carries -32600 here. tRPC gives NOT_FOUND -32004.
            reply = new JsonObject
            {
                ["error"] = new JsonObject
                {
                    ["json"] = new JsonObject
                    {
                        ["message"] = error.Message,
                        ["code"] = status == 401 ? -32001 : -32600,
                        ["data"] = new JsonObject { ["code"] = code, ["httpStatus"] = status, ["path"] = procedure },
                    },
                },
            };
        }
        http.Response.ContentType = "application/json";
        await http.Response.WriteAsync(reply.ToJsonString());
    };
}
