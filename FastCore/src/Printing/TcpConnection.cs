using System.Net.Sockets;
using Fast.Core.Data;

namespace Fast.Core.Printing;

/// <summary>Connection to a network printer over raw TCP.</summary>
public sealed class TcpConnection : IPrinterConnection
{
    private readonly string _host;
    private readonly int _port;
    private readonly TcpClient _client;
    private NetworkStream? _stream;

    public TcpConnection(string host, int port)
    {
        _host = host;
        _port = port;
        // NoDelay sends each small write at once instead of holding it back to coalesce with later
        // data.
        _client = new TcpClient { NoDelay = true, SendTimeout = 15000 };
    }

    /// <summary>Build a connection from a stored printer record.</summary>
    public static TcpConnection For(Printer printer)
    {
        var ip = printer.Ip;
        // Whitespace-only addresses are rejected too; the port is passed through unchecked.
        if (string.IsNullOrWhiteSpace(ip))
            throw new InvalidOperationException("Network printer is missing an IP address");
        return new TcpConnection(ip, printer.Port);
    }

    public async Task Connect(CancellationToken cancellation)
    {
        await _client.ConnectAsync(_host, _port, cancellation).ConfigureAwait(false);
        _stream = _client.GetStream();
    }

    /// <summary>
    /// Calling this before Connect throws instead of writing.
    /// </summary>
    public Task Write(byte[] bytes, CancellationToken cancellation) =>
        (_stream ?? throw new InvalidOperationException("Not connected"))
            .WriteAsync(bytes, cancellation).AsTask();

    public async Task Flush(CancellationToken cancellation)
    {
        // Without a stream the flush is skipped, but the shutdown and wait below still run.
        if (_stream is not null)
            await _stream.FlushAsync(cancellation).ConfigureAwait(false);
        // Tell the printer we're done writing, then give it a moment to drain
        // its buffer (and any cutter) before we close the socket.
        try { _client.Client.Shutdown(SocketShutdown.Send); } catch (SocketException) { }
        // Cancelling the token ends this wait early with an exception.
        await Task.Delay(200, cancellation).ConfigureAwait(false);
    }

    public ValueTask DisposeAsync()
    {
        _stream?.Dispose();
        _client.Dispose();
        return ValueTask.CompletedTask;
    }
}
