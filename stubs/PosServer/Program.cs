// Stand-in POS server: starts on the ports given (--http, --https) and runs until stopped.
using Fast.Stubs.PosServer;

int Port(string flag, int fallback) =>
    Array.IndexOf(args, flag) is var at and >= 0 && at + 1 < args.Length ? int.Parse(args[at + 1]) : fallback;

await using var server = await PosServer.Start(Port("--http", 5080), Port("--https", 5443));
Console.WriteLine($"Stand-in POS server on {server.HttpBase} (Pusher on wss://localhost:{server.HttpsPort}). Ctrl+C stops it.");
await server.Stopped;
