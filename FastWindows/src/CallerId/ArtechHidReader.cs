using System.Collections.Concurrent;
using Fast.Core.Agent;
using Fast.Core.CallerId;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Util;

namespace Fast.Windows.CallerId;

/// <summary>
/// Watches for an Artech USB Caller ID box and reports the calls it sees.
///
/// Only interfaces with a report longer than eight bytes and an output report of at
/// least five bytes are taken, which skips the keyboards the box also enumerates as.
/// </summary>
internal sealed class ArtechHidReader : ICallerIdSource {
    /// <summary>
    /// How often the bus is asked which of our units are attached.
    /// </summary>
    private static readonly TimeSpan ScanEvery = TimeSpan.FromSeconds(5);

    /// <summary>
    /// How often a reader wakes up between reports so its session can keep time.
    /// </summary>
    private static readonly TimeSpan TickEvery = TimeSpan.FromMilliseconds(500);

    private readonly AppSettings _config;
    private const string Tag = "CallerIdArtech";

    // Reports fetched per read.
    private const int ReportsPerRead = 64;

    // Device path -> product name for every unit with a reader open.
    private readonly ConcurrentDictionary<string, string> _open = new();

    private readonly CallerIdStream _stream;

    public ArtechHidReader(FastApi api, AppSettings settings) {
        _config = settings;
        _stream = new CallerIdStream((e, label) => CallerIdCalls.Publish(api, e, label));
    }

    /// <summary>
    /// True while at least one unit has a reader open; entries leave only in Read's finally.
    /// </summary>
    public bool Attached => !_open.IsEmpty;
    /// <summary>
    /// Null when no unit is open, otherwise the label of whichever entry enumerates first.
    /// </summary>
    public string Device => _open.Values.FirstOrDefault();

    /// <summary>
    /// Owns the loop that finds units and starts a reader for each. Shuts down when the
    /// caller signals the cancellation token.
    /// </summary>
    public async Task Run(CancellationToken cancellation) {
        while (!cancellation.IsCancellationRequested) {
            if (_config.CallerIdEnabled) {
                foreach (var device in Scan()) {
                    // TryAdd keeps one reader per device path, so a unit already open is skipped
                    // on later scans.
                    if (_open.TryAdd(device.Path, Label(device))) {
                        // Not awaited: Read contains its own failures and removes its entry,
                        // letting a replugged unit be picked up on a later scan.
                        Task.Run(() => Read(device, cancellation), cancellation);
                    }
                }
            }

            try {
                await Task.Delay(ScanEvery, cancellation);
            }
            catch (OperationCanceledException) {
                break;
            }
        }
    }

    private static List<Hid.Device> Scan() {
        try {
            return Hid.Find(ArtechReports.VendorId).Where(d => d.InputLength > ArtechReports.DataIndex && d.OutputLength >= 5).ToList();
        }
        catch (Exception e) {
            Log.Warn(Tag, "HID scan failed", e);
            // A failed scan just yields no devices; the loop tries again after ScanEvery.
            return [];
        }
    }

    /// <summary>
    /// Owns one unit until it disconnects or the agent stops. Failures are contained here
    /// so one unplugged unit never takes the loop down.
    /// </summary>
    private async Task Read(Hid.Device device, CancellationToken cancellation) {
        var label = Label(device);
        try {
            await using var stream = Hid.Open(device.Path);
            Log.Info(Tag, $"{label} attached (product {device.ProductId:x4}, " +
                          $"reports {device.InputLength}/{device.OutputLength})");

            var session = new ArtechReports(e => _stream.OnEvent(e, label));
            // Room for 64 reports per read; with 9-byte reports that is 576 bytes.
            var buffer = new byte[device.InputLength * ReportsPerRead];
            var typesLogged = new HashSet<int>();
            var lastReportDumped = false;
            Task<int>? pending = null;
            // ReadAsync first, then wait on whichever of {that read, a tick}
            // finishes first. A read the tick beats stays pending for the next pass.
            while (!cancellation.IsCancellationRequested && _config.CallerIdEnabled) {
                if (session.WakeDue()) {
                    await Wake(stream, device);
                }

                // Reuse a read the tick beat, so a second read is never issued into the same
                // buffer while one is outstanding.
                pending ??= stream.ReadAsync(buffer, cancellation).AsTask();
                var tick = Task.Delay(TickEvery, cancellation);
                if (await Task.WhenAny(pending, tick) == pending) {
                    var read = await pending;
                    pending = null;
                    // Zero or less means the stream ended; leave the loop and let finally free the
                    // slot.
                    if (read <= 0) {
                        break;
                    }
                    // One read can return several reports back to back.
                    for (var offset = 0; offset + device.InputLength <= read; offset += device.InputLength) {
                        // Only whole reports are parsed: a 20-byte read of 9-byte reports yields
                        // offsets 0 and 9, and the last 2 bytes are dropped.
                        var report = buffer.AsSpan(offset, device.InputLength);
                        if (!session.OnReport(report) && !lastReportDumped) {
                            // One warning per unit is enough.
                            lastReportDumped = true;
                            Log.Warn(Tag, $"{label}: unexpected report layout, first byte {report[0]:x2}");
                        }
                        // Each distinct type byte is logged once per open reader.
                        if (typesLogged.Add(report[ArtechReports.TypeIndex])) {
                            Log.Info(Tag, $"{label}: reports of type {report[ArtechReports.TypeIndex]:x2}");
                        }
                    }
                }

                // Runs every pass, whether a report arrived or the tick won.
                session.Tick();
            }

            // A read still pending here is abandoned with stream and buffer.
            pending?.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested) {
            // Shutting down; the finally still drops the device from the set.
        }
        catch (Exception e) {
            Log.Warn(Tag, label + " read stopped", e);
        }
        finally {
            // Freeing the path lets the next scan reopen the unit.
            _open.TryRemove(device.Path, out _);
        }
    }

    /// <summary>
    /// Tells the box the host is listening.
    /// </summary>
    private static async Task Wake(FileStream stream, Hid.Device device) {
        // Sized to the interface's output report length.
        var frame = ArtechReports.WakeReport(device.OutputLength);
        try {
            await stream.WriteAsync(frame);
        }
        catch (IOException) {
            // Transports with no interrupt OUT endpoint refuse the write outright.
            // The control transfer is the fallback they need.
            if (!Hid.SetOutputReport(stream.SafeFileHandle, frame)) {
                // Only logged; reading carries on without the wake.
                Log.Warn(Tag, "The box refused the wake command");
            }
        }
    }

    /// <summary>
    /// Keeps a product name that already says Artech, otherwise prefixes it: "USB Phone" becomes
    /// "Artech USB Phone". No product name gives a fixed label.
    /// </summary>
    private static string Label(Hid.Device device) => device.Product is { } p
        ? (p.Contains("artech", StringComparison.OrdinalIgnoreCase) ? p : $"Artech {p}")
        : "Artech Caller ID box";
}
