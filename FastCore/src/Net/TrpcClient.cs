using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Fast.Core.Data;

namespace Fast.Core.Net;

/// <summary>
/// Talks to the tRPC HTTP API, authenticated with the device's device token.
/// The native side calls the few procedures it needs one at a time, so there is no
/// <c>?batch=1</c>; input and result travel in the <c>{"json": …}</c> envelope.
/// </summary>
public sealed class TrpcClient
{
    private readonly DeviceCredentials _credentials;
    private readonly HttpClient _http;

    public TrpcClient(DeviceCredentials credentials, HttpMessageHandler? handler = null)
    {
        _credentials = credentials;
        // Connection tuning: a pooled connection older than five minutes is retired rather
        // than reused — peers (and routers in between) quietly drop idle sockets, and reusing
        // one of those is what turns into a spurious failure on the first request after a lull.
        handler ??= new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromSeconds(10),
            PooledConnectionLifetime = TimeSpan.FromMinutes(5),
        };
        // A handler passed in is used exactly as given, so it does not get the connect timeout or
        // pool lifetime set above. When the 30 s limit passes, the send fails with a
        // TaskCanceledException, not a TrpcException.
        _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
        _http.DefaultRequestHeaders.UserAgent.Add(
            new ProductInfoHeaderValue("garronor-windows", AppInfo.Version));
    }

    /// <summary>Runs a tRPC query and returns the unwrapped result node.</summary>
    public Task<JsonNode?> Query(
        string path, JsonNode? input = null, bool authenticated = true, string? baseOverride = null)
        => Call(path, input, authenticated, baseOverride, post: false);

    /// <summary>Runs a tRPC mutation and returns the unwrapped result node.</summary>
    public Task<JsonNode?> Mutate(
        string path, JsonNode? input = null, bool authenticated = true, string? baseOverride = null)
        => Call(path, input, authenticated, baseOverride, post: true);

    private async Task<JsonNode?> Call(
        string path, JsonNode? input, bool authenticated, string? baseOverride, bool post)
    {
        // An override is normalised the same way as the stored base, so a trailing slash never
        // doubles up before /api/trpc.
        string baseUrl = baseOverride != null
            ? DeviceCredentials.NormaliseBase(baseOverride)
            : _credentials.ApiBase;
        // A mutation with no input still travels as json:null.
        JsonObject envelope = new() { ["json"] = input?.DeepClone() };

        HttpRequestMessage request;
        if (post)
        {
            request = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/api/trpc/{path}")
            {
                Content = new StringContent(envelope.ToJsonString(), Encoding.UTF8, "application/json")
            };
        }
        else
        {
            // A GET with no input sends no query string. With input, the whole envelope is
            // URL-escaped: {"id":5} becomes ?input=%7B%22json%22%3A%7B%22id%22%3A5%7D%7D.
            string query = input == null ? "" : "?input=" + Uri.EscapeDataString(envelope.ToJsonString());
            request = new HttpRequestMessage(HttpMethod.Get, $"{baseUrl}/api/trpc/{path}{query}");
        }
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (authenticated)
        {
            // This fails before any request is sent. The false flag marks it as a code the server
            // did not supply.
            string token = _credentials.Token
                ?? throw new TrpcException("UNAUTHORIZED", "This computer is not paired", 401, false);
            request.Headers.Add("x-device-token", token);
        }

        using HttpRequestMessage ownedRequest = request;
        using HttpResponseMessage response = await _http.SendAsync(request).ConfigureAwait(false);
        // The body is read before the status is checked, so error replies still have their text
        // for AsException.
        string raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

        // tRPC reports most failures with an HTTP error status *and* a JSON body — but some
        // middleware answers before tRPC gets a say. So: what the body carries wins over
        // the status code, which is only a description of last resort.
        JsonNode? body = null;
        // An empty body also throws JsonException here and leaves body null.
        try { body = JsonNode.Parse(raw); }
        catch (JsonException) { /* not JSON — turned away before tRPC could answer */ }

        JsonNode? error = (body as JsonObject)?["error"];
        // An "error" object counts as failure even under a 2xx status.
        if (error != null || !response.IsSuccessStatusCode)
        {
            throw AsException(error, (int)response.StatusCode, raw);
        }

        // A literal null in result.data reads as missing and becomes PARSE. A {"json":null}
        // wrapper instead unwraps to a null result.
        JsonNode? data = (body as JsonObject)?["result"]?["data"];
        return data == null
            ? throw new TrpcException("PARSE", "Unexpected reply from the server", (int)response.StatusCode, false)
            : Unwrap(data);
    }

    /// <summary>
    /// The envelope is only stripped when a "json" key is present, so bare replies pass through
    /// unchanged.
    /// </summary>
    private static JsonNode? Unwrap(JsonNode? node)
        => node is JsonObject o && o.ContainsKey("json") ? o["json"] : node;

    private static TrpcException AsException(JsonNode? error, int status, string raw)
    {
        JsonNode? body = Unwrap(error);
        JsonObject? errorObject = body as JsonObject;
        JsonObject? data = errorObject?["data"] as JsonObject;
        // A code or message that isn't a JSON string is ignored, and the HTTP status or body
        // stands in for it.
        string? code = data?["code"]?.GetValueKind() == JsonValueKind.String
            ? data["code"]!.GetValue<string>() : null;
        string? message = errorObject?["message"]?.GetValueKind() == JsonValueKind.String
            ? errorObject["message"]!.GetValue<string>() : null;
        // A proxy or CDN error page comes back as HTML — show a trimmed slice rather than the
        // whole document.
        string snippet = raw.Length > 200 ? raw[..200] : raw;
        // The last argument is true only when the server's JSON supplied the code. An empty or
        // blank 502 body reads "Request failed (502)".
        return new TrpcException(code ?? HttpCode(status),
            message ?? (string.IsNullOrWhiteSpace(snippet) ? $"Request failed ({status})" : snippet),
            status, code != null);
    }

    /// <summary>
    /// Any unlisted status, such as 500 or 502, maps to "ERROR".
    /// </summary>
    private static string HttpCode(int status) => status switch
    {
        401 => "UNAUTHORIZED",
        403 => "FORBIDDEN",
        404 => "NOT_FOUND",
        429 => "TOO_MANY_REQUESTS",
        _ => "ERROR"
    };
}
