using System.IO.Ports;
using Fast.Core.Data;
using Fast.Core.Printing;

namespace Fast.Windows;

/// <summary>A Bluetooth printer reached through the COM port Windows made when it was paired.</summary>
internal sealed class BluetoothSerialConnection(Printer printer) : IPrinterConnection
{
    private SerialPort? _port;

    public Task Connect(CancellationToken cancellation) => Task.Run(() =>
    {
        var name = Bluetooth.PortFor(printer.Address)
            ?? throw new IOException($"{printer.Name} is not paired with Windows, pair it from the scan first");
        var port = new SerialPort(name) { WriteTimeout = 15_000 };
        port.Open();
        _port = port;
    }, cancellation);

    public Task Write(byte[] bytes, CancellationToken cancellation) =>
        (_port ?? throw new InvalidOperationException("Not connected")).BaseStream.WriteAsync(bytes, cancellation).AsTask();

    /// <summary>Waits until the port has sent everything, so closing does not cut the job short.</summary>
    public async Task Flush(CancellationToken cancellation)
    {
        if (_port is null) return;
        await _port.BaseStream.FlushAsync(cancellation);
        while (_port.BytesToWrite > 0) await Task.Delay(50, cancellation);
    }

    public ValueTask DisposeAsync()
    {
        _port?.Dispose();
        return ValueTask.CompletedTask;
    }
}
