// Stand-in for the POS server: its tRPC API, its Pusher and the Pusher auth path, with its state
// held in memory. It does the server's work for one or more shops so that the till can be tried
// and tested without the real one.
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Fast.Stubs.PosServer;

public sealed class PosServer : IAsyncDisposable
{
    private readonly WebApplication _app;

    private PosServer(WebApplication app, State state)
    {
        _app = app;
        State = state;
    }

    public State State { get; }

    /// <summary>Where the till's apiBase points.</summary>
    public string HttpBase => Address("http");

    public int HttpsPort => new Uri(Address("https")).Port;

    public Task Stopped => _app.WaitForShutdownAsync();

    /// <summary>Port 0 picks a free port.</summary>
    public static async Task<PosServer> Start(int httpPort, int httpsPort)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var certificate = Certificate();
        builder.WebHost.ConfigureKestrel(kestrel =>
        {
            kestrel.Listen(IPAddress.Loopback, httpPort);
            kestrel.Listen(IPAddress.Loopback, httpsPort, listen => listen.UseHttps(certificate));
        });
        var app = builder.Build();
        PosServer? server = null;
        var state = new State(() => server!.HttpsPort);
        server = new PosServer(app, state);
        var pusher = new PusherHub(state);

        app.UseWebSockets();
        app.Map("/app/{key}", pusher.Accept);
        app.MapMethods("/api/trpc/{procedure}", ["GET", "POST"], Trpc.Handle(state));
        app.MapPost(State.AuthPath, async (HttpRequest request) =>
        {
            var form = await request.ReadFormAsync();
            var auth = state.AuthorizeChannel(request.Headers["x-device-token"], form["socket_id"].ToString(), form["channel_name"].ToString());
            return auth is null ? Results.StatusCode(403) : Results.Json(new JsonObject { ["auth"] = auth });
        });
        Admin.Map(app, state);
        // The POS page the till shows once paired, as its web address is the server's own.
        app.MapGet("/", () => Results.Content(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "pos.html")), "text/html"));

        await app.StartAsync();
        return server;
    }

    private string Address(string scheme) => _app.Services.GetRequiredService<IServer>().Features
        .Get<IServerAddressesFeature>()!.Addresses.First(a => a.StartsWith(scheme + "://"));

    /// <summary>The committed localhost certificate, with its key kept outside tls/.</summary>
    private static X509Certificate2 Certificate()
    {
        using var pem = X509Certificate2.CreateFromPemFile(
            Path.Combine(AppContext.BaseDirectory, "tls", "localhost.pem"), Path.Combine(AppContext.BaseDirectory, "localhost.key"));
        // Windows' TLS wants a key it can store, which a PEM key is not.
        return X509CertificateLoader.LoadPkcs12(pem.Export(X509ContentType.Pkcs12), null);
    }

    public async ValueTask DisposeAsync()
    {
        await _app.StopAsync();
        await _app.DisposeAsync();
    }
}
