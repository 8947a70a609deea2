using System.Net;
using System.Net.Sockets;
using Fast.Core.Agent;
using Fast.Core.CallerId;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Util;

namespace Fast.Windows.CallerId;

/// <summary>
/// Hears a CallerID.com Ethernet Link on the local network and reports each call it sees.
///
/// The unit sends its records as UDP datagrams to port 3520, so nothing is sent back.
/// </summary>
internal sealed class EthernetLinkReader : ICallerIdSource {
    private readonly AppSettings _config;
    private const string Tag = "CallerIdEthernet";
    /// <summary>The port the unit sends its records to.</summary>
    private const int Port = 3520;

    private readonly CallerIdStream _stream;
    /// <summary>
    /// Environment.TickCount64 of the last accepted record, or 0 before any; accessed through
    /// Interlocked by both the listener and Attached.
    /// </summary>
    private long _lastPacketAt;
    /// <summary>
    /// Warns once per run of bind failures; cleared after a successful bind.
    /// </summary>
    private bool _warnedBind;

    public EthernetLinkReader(FastApi api, AppSettings settings) {
        _config = settings;
        _stream = new CallerIdStream((e, label) => CallerIdCalls.Publish(api, e, label));
    }

    /// <summary>
    /// True once a unit has been heard recently enough to still count as there.
    /// </summary>
    public bool Attached {
        get {
            var last = Interlocked.Read(ref _lastPacketAt);
            // Counts as attached for a day after the last accepted record; a unit never heard
            // gives false.
            return last > 0 && Environment.TickCount64 - last < AttachedFor.TotalMilliseconds;
        }
    }

    /// <summary>
    /// Names the unit while one counts as attached.
    /// </summary>
    public string Device => Attached ? "CallerID.com Ethernet Link" : null;

    public async Task Run(CancellationToken cancellation) {
        var backoff = RetryMin;
        while (!cancellation.IsCancellationRequested) {
            if (_config.CallerIdEnabled) {
                try {
                    await Listen(cancellation);
                    // Listen returns normally when the setting is switched off, so the next
                    // failure starts backing off from 5 seconds again.
                    backoff = RetryMin;
                }
                catch (OperationCanceledException) {
                    break;
                }
                catch (SocketException e) {
                    if (!_warnedBind) {
                        _warnedBind = true;
                        Log.Warn(Tag, $"Could not listen on UDP {Port}", e);
                    }

                    // Retry less often while something else holds the port.
                    backoff = TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, RetryMax.Ticks));
                }
            }

            try {
                // Also the idle wait while the setting is off. After repeated bind failures the
                // wait runs 10 s, 20 s, 40 s and so on, up to a 5-minute cap.
                await Task.Delay(backoff, cancellation);
            }
            catch (OperationCanceledException) {
                break;
            }
        }
    }

    /// <summary>
    /// Receives datagrams until the socket fails or the agent stops.
    ///
    /// The receive is woken every few seconds rather than blocking until one arrives, so a
    /// change to the setting is noticed promptly.
    /// </summary>
    private async Task Listen(CancellationToken cancellation) {
        using var socket = new UdpClient(AddressFamily.InterNetwork);

        socket.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);

        socket.EnableBroadcast = true;

        // Throws SocketException when the port is taken, which Run turns into a backoff.
        socket.Client.Bind(new IPEndPoint(IPAddress.Any, Port));

        // Bound; a later bind failure is worth warning about again.
        _warnedBind = false;
        Log.Info(Tag, $"Listening for Caller ID on UDP {Port}");

        while (!cancellation.IsCancellationRequested && _config.CallerIdEnabled) {
            // A fresh linked source each pass, so the 5-second timeout restarts for every receive
            // and is disposed with it.
            using var wake = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
            wake.CancelAfter(TimeSpan.FromSeconds(5));

            UdpReceiveResult datagram;
            try {
                datagram = await socket.ReceiveAsync(wake.Token);
            }
            catch (OperationCanceledException) when (!cancellation.IsCancellationRequested) {
                continue;  // The timeout above, taken as "check the switch" rather than as a failure.
            }

            if (!EthernetLink.IsLanUnit(datagram.RemoteEndPoint)) {
                // Drop before parsing.
                continue;
            }
            var name = EthernetLink.RecordFrom(datagram.Buffer);
            // Null means the datagram held no record; it neither counts as a sighting nor reaches
            // the stream.
            if (name is null) {
                continue;
            }

            // _lastPacketAt is never set back to zero, so this logs only for the first record.
            if (Interlocked.Exchange(ref _lastPacketAt, Environment.TickCount64) == 0) {
                Log.Info(Tag, $"Heard a CallerID.com unit at {datagram.RemoteEndPoint.Address}");
            }
            _stream.OnLine(name);
        }
    }

    private static readonly TimeSpan RetryMin = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan RetryMax = TimeSpan.FromMinutes(5);

    /// <summary>
    /// How long after the last datagram the unit still counts as plugged in.
    /// </summary>
    private static readonly TimeSpan AttachedFor = TimeSpan.FromDays(1);
}
