using System.IO.Ports;
using System.Text;
using Fast.Core;
using Fast.Core.Agent;
using Fast.Core.CallerId;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Setup;
using Fast.Core.Util;

namespace Fast.Windows.CallerId;

/// <summary>
/// Reads Caller ID on Windows from a serial modem or a CTI Comet.
/// </summary>
/// <remarks>
/// A port that was chosen is used as it is. Otherwise a Comet is preferred, and after it the first port
/// that looks like a modem or answers an <c>AT</c>. Bluetooth ports are skipped.
/// </remarks>
internal sealed class SerialCallerIdReader : ICallerIdSource
{
  private AppSettings _settings;

  private const string Tag = "CallerId";
  private const int ReadTimeoutMs = 500;
  private const int WriteTimeoutMs = 1000;

  /// <summary>How long a port has to answer an <c>AT</c> with an <c>OK</c> before it is written off.</summary>
  private const int ProbeMs = 800;

  private static readonly TimeSpan RetryMin = TimeSpan.FromSeconds(2);
  private static readonly TimeSpan RetryMax = TimeSpan.FromSeconds(10);

  /// <summary>Whether each port name answers like a modem. A port is tried once; a port that has gone is forgotten.</summary>
  private readonly Dictionary<string, bool> _verdicts = new(StringComparer.OrdinalIgnoreCase);

  /// <summary>The capture loop that publishes the events.</summary>
  private readonly CallerIdStream _stream;

  /// <summary>
  /// This is written on the reader thread and read from others. It is null whenever no port is
  /// open.
  /// </summary>
  private volatile string? _device;

  public SerialCallerIdReader(FastApi api, AppSettings settings)
  {
    _settings = settings;
    _stream = new CallerIdStream((e, label) => CallerIdCalls.Publish(api, e, label));
  }

  public bool Attached => _device is not null;
  public string? Device => _device;

  /// <summary>Names of the ports belonging to a CTI Comet.</summary>
  private static HashSet<string> CometPorts()
  {
    var ports = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    try
    {
      // Both enumeration trees are searched. Each matching instance keeps its COM name under
      // Device Parameters.
      foreach (var root in new[] { "SYSTEM\\CurrentControlSet\\Enum\\FTDIBUS", "SYSTEM\\CurrentControlSet\\Enum\\USB" })
      {
        using var enumKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(root);
        if (enumKey is null)
          continue;

        foreach (var id in enumKey.GetSubKeyNames().Where(CometSerial.IsComet))
        {
          using var device = enumKey.OpenSubKey(id);
          if (device is null)
            continue;

          foreach (var instance in device.GetSubKeyNames())
          {
            using var parameters = device.OpenSubKey(instance + "\\Device Parameters");
            if (parameters?.GetValue("PortName") is string name)
              ports.Add(name);
          }
        }
      }
    }
    catch (Exception e) { Log.Warn(Tag, "Could not look for a CTI Comet", e); }
    // On a registry failure, the ports found before it are still returned.
    return ports;
  }

  /// <summary>Every port that exists, whether or not anything is behind it.</summary>
  public static List<SerialPortInfo> Ports()
  {
    try
    {
      using var map = Microsoft.Win32.Registry.LocalMachine.OpenSubKey("HARDWARE\\DEVICEMAP\\SERIALCOMM");
      if (map is null)
        return [];

      // Each value name is the kernel device name and its data is the COM name. Entries whose data
      // does not start with "COM" are dropped.
      return map.GetValueNames()
        .Select(device => (device, name: map.GetValue(device) as string))
        .Where(p => p.name?.StartsWith("COM", StringComparison.OrdinalIgnoreCase) ?? false)
        .Select(p => SerialCallerId.Describe(p.name!, p.device))
        .OrderBy(p => SerialCallerId.Number(p.Name)) // "COM2" before "COM10"
        .ToList();
    }
    catch (Exception e)
    {
      Log.Warn(Tag, "Could not list COM ports", e);
      return [];
    }
  }

  public async Task Run(CancellationToken cancellation)
  {
    var backoff = RetryMin;
    while (!cancellation.IsCancellationRequested)
    {
      bool idle;
      try
      {
        // OpenAndRead blocks on serial reads and sleeps, so it gets a dedicated thread instead of
        // a pool thread.
        idle = await Task.Factory.StartNew(() => OpenAndRead(cancellation), cancellation,
          TaskCreationOptions.LongRunning, TaskScheduler.Default);
      }
      catch (OperationCanceledException) { break; }
      catch (Exception e)
      {
        Log.Warn(Tag, $"Caller ID read on {_device} stopped", e);
        idle = true;
      }

      // This is cleared before waiting, so Attached is false between attempts.
      _device = null;
      // After a read that ran, or after a failure, the wait restarts at 2 s. When Caller ID is off
      // or no port was picked, the wait doubles up to the cap: 2, 4, 8, 10, 10 s.
      backoff = idle ? RetryMin : TimeSpan.FromTicks(Math.Min(backoff.Ticks * 2, RetryMax.Ticks));
      try { await Task.Delay(backoff, cancellation); }
      catch (OperationCanceledException) { break; }
    }
  }

  private bool OpenAndRead(CancellationToken cancellation)
  {
    if (!_settings.CallerIdEnabled)
      return false;

    var chosen = _settings.CallerIdPort;
    var comets = CometPorts();
    if (Pick(chosen, comets) is not { } name)
      return false;

    var comet = comets.Contains(name);
    // A Comet is read at 1200 baud and everything else at 9600.
    using var port = Configure(new SerialPort(name), ReadTimeoutMs, comet ? 1_200 : SerialCallerId.BaudRate);
    port.Open();
    _device = name;
    Log.Info(Tag, "Reading Caller ID on " + name + (comet ? " (CTI Comet USB)" : ""));

    if (comet)
    {
      ReadComet(port, chosen, cancellation);
      return true;
    }

    // Send the modem its init strings.
    foreach (var init in SerialCallerId.AtInit)
    {
      try { port.Write(init); } catch (TimeoutException) { }
      // The pause gives the modem time to take each command before the next. A write timeout is
      // ignored so one stuck command does not stop the rest.
      Thread.Sleep(300);
    }

    var lines = new SerialLines(_stream.OnLine);
    var bytes = new CidByteStream(e => _stream.OnEvent(e, "MDMF (serial)"));
    var buffer = new byte[1024];
    // The loop leaves when cancelled, when disabled or when another port is chosen. The 500 ms
    // read timeout bounds how long that takes to notice.
    while (!cancellation.IsCancellationRequested && _settings.CallerIdEnabled && _settings.CallerIdPort == chosen)
    {
      try
      {
        var read = port.Read(buffer, 0, buffer.Length);
        if (read > 0)
        {
          // Both parsers see every byte, so a modem's text lines and its binary MDMF are both
          // decoded.
          lines.Feed(buffer.AsSpan(0, read));
          bytes.Feed(buffer.AsSpan(0, read));
        }
      }
      catch (TimeoutException) { }

      // The ticks also run after a timeout, so they keep happening while the line is quiet.
      _stream.Tick();
      bytes.Tick();
    }
    return true;
  }

  /// <summary>
  /// Read a CTI Comet to the end.
  /// </summary>
  private void ReadComet(SerialPort port, string chosen, CancellationToken cancellation)
  {
    var bytes = new CometSerial(e => _stream.OnEvent(e, "CTI Comet USB"));
    var buffer = new byte[256];
    while (!cancellation.IsCancellationRequested && _settings.CallerIdEnabled && _settings.CallerIdPort == chosen)
    {
      try
      {
        var read = port.Read(buffer, 0, buffer.Length);
        if (read > 0)
          bytes.Feed(buffer.AsSpan(0, read));
      }
      catch (TimeoutException) { }

      // The shared stream is ticked here too, as in the modem loop, so a call it holds is not
      // left waiting while the Comet is read.
      _stream.Tick();
      bytes.Tick();
    }
  }

  /// <summary>The port to read: the one that was chosen, else a Comet, else a modem.</summary>
  private string? Pick(string chosen, HashSet<string> comets)
  {
    var ports = Ports();
    // A chosen port is used only while it is present. Otherwise nothing is read, and there is no
    // fallback to a Comet or a modem.
    if (chosen.Length > 0)
      return ports.Any(p => p.Name.Equals(chosen, StringComparison.OrdinalIgnoreCase)) ? chosen : null;

    if (ports.FirstOrDefault(p => comets.Contains(p.Name)) is { } comet)
      return comet.Name;

    // A port that had been decided and has since gone.
    foreach (var name in _verdicts.Keys.Where(k => ports.All(p => !p.Name.Equals(k, StringComparison.OrdinalIgnoreCase))).ToList())
      _verdicts.Remove(name);

    foreach (var port in ports.Where(p => !SerialCallerId.IsBluetooth(p)))
    {
      // Each present port is decided once, and a cached "no" is not retried.
      if (!_verdicts.TryGetValue(port.Name, out var modem))
      {
        // The description check comes first, so the port is opened for an AT probe only when that
        // check fails.
        modem = SerialCallerId.IsModem(port) || AnswersAt(port.Name);
        _verdicts[port.Name] = modem;
        if (modem)
          Log.Info(Tag, $"{port.Name} ({port.Description}) looks like a Caller ID modem");
      }

      if (modem)
        return port.Name;
    }
    return null;
  }

  /// <summary>Whether anything on the other end is a modem, by asking it.</summary>
  private static bool AnswersAt(string name)
  {
    try
    {
      using var port = Configure(new SerialPort(name), 100);
      port.Open();
      // Stale bytes left in the buffer could otherwise pass for an answer.
      port.DiscardInBuffer();
      port.Write("AT\r\n");

      var reply = new StringBuilder();
      var deadline = Environment.TickCount64 + ProbeMs;
      // The loop polls every 50 ms until ProbeMs has passed, about 16 reads in all.
      while (Environment.TickCount64 < deadline)
      {
        reply.Append(port.ReadExisting());
        if (SerialCallerId.AnswersLikeModem(reply.ToString()))
          return true;

        Thread.Sleep(50);
      }
    }
    catch (Exception) { } // locked, so somebody else owns the line
    return false;
  }

  private static SerialPort Configure(SerialPort port, int readTimeoutMs, int baudRate = SerialCallerId.BaudRate)
  {
    port.BaudRate = baudRate;
    port.DataBits = 8;
    port.Parity = Parity.None;
    port.StopBits = StopBits.One;
    port.DtrEnable = true;
    port.RtsEnable = true;
    port.ReadTimeout = readTimeoutMs;
    port.WriteTimeout = WriteTimeoutMs;
    return port;
  }
}
