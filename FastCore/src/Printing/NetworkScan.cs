/*
 * Builds every address .1 to .254 on up to three local /24 prefixes and probes each with IsOpen on
 * the given port. It returns one device per host that accepted a TCP connection, sorted by the
 * address's last octet. Up to 128 probes run at once. They share a lock-guarded result list and a
 * progress counter incremented atomically.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Fast.Core.Data;

namespace Fast.Core.Printing;

/// <summary>
/// Finds network printers by trying the raw print port on every address of the local subnets.
/// </summary>
public static class NetworkScan
{
    public static async Task<IReadOnlyList<DiscoveredDevice>> Run(int port = Printer.DefaultTcpPort, int timeoutMs = 400,
        IProgress<(int, int)>? progress = null, CancellationToken cancellation = default)
    {
        // Each prefix yields 254 hosts, so two subnets mean 508 probes.
        var hosts = LocalSubnets()
            .SelectMany(prefix => Enumerable.Range(1, 254).Select(i => $"{prefix}.{i}"))
            .ToList();
        var found = new List<DiscoveredDevice>();
        var done = 0;
        using var throttle = new SemaphoreSlim(128);

        await Task.WhenAll(hosts.Select(async host =>
        {
            // The wait sits outside the try, so a cancelled wait throws out through WhenAll
            // without releasing a slot it never took.
            await throttle.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                if (await IsOpen(host, port, timeoutMs, cancellation).ConfigureAwait(false))
                {
                    // Probes complete on different threads, so adds to the shared list are
                    // serialised.
                    lock (found)
                        found.Add(new DiscoveredDevice
                        {
                            Type = ConnectionType.WIFI,
                            Name = "Network printer",
                            Identifier = $"{host}:{port}",
                        });
                }
            }
            finally
            {
                throttle.Release();
                // Reports (finished, total) once per host, whether it answered or not, so the
                // first value ends at hosts.Count.
                progress?.Report((Interlocked.Increment(ref done), hosts.Count));
            }
        })).ConfigureAwait(false);

        return found
            .OrderBy(d => IPAddress.Parse(d.Identifier.Split(':')[0]).GetAddressBytes()[3])
            .ToList();
    }

    public static async Task<bool> IsOpen(string host, int port, int timeoutMs, CancellationToken cancellation = default)
    {
        using var client = new TcpClient();
        // The linked source ends the connect at timeoutMs or on the caller's cancellation,
        // whichever comes first.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation);
        timeout.CancelAfter(timeoutMs);
        try
        {
            await client.ConnectAsync(host, port, timeout.Token).ConfigureAwait(false);
            return true;
        }
        catch
        {
            // A refusal, a timeout and a cancellation all count as closed.
            return false;
        }
    }

    /// <summary>
    /// The first three octets of up to three local IPv4 subnets, interfaces with a gateway first.
    /// </summary>
    static IEnumerable<string> LocalSubnets() =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            .OrderByDescending(n => n.GetIPProperties().GatewayAddresses.Count > 0)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address))
            .Select(a => string.Join('.', a.Address.ToString().Split('.').Take(3)))
            .Where(prefix => !prefix.StartsWith("169.254", StringComparison.Ordinal))
            .Distinct()
            .Take(3);
}
