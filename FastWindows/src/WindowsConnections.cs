using Fast.Core.Data;
using Fast.Core.Printing;

namespace Fast.Windows;

/// <summary>
/// Turns a saved <see cref="Printer"/> into a connection, per transport. This is the one place
/// that knows the raw-TCP, spooler and Bluetooth serial implementations exist; printing code only
/// ever asks for "a connection to this printer".
/// </summary>
internal sealed class WindowsConnections : IPrinterConnectionFactory
{
    public IPrinterConnection Create(Printer? printer)
    {
        // A network printer uses TCP even when it also has a queue name.
        if (printer is { Transport: ConnectionType.WIFI })
        {
            return TcpConnection.For(printer);
        }

        // A queue name means the printer is installed in Windows, so it goes through the spooler.
        if (printer?.SpoolQueue is { } queue)
        {
            return new SpoolerConnection(queue);
        }

        // A Bluetooth printer without a queue gets a serial connection. Anything else, including a
        // null printer, throws.
        return printer is { Transport: ConnectionType.BLUETOOTH }
            ? new BluetoothSerialConnection(printer)
            : throw new InvalidOperationException(
                "Add this printer in Windows first, then pick it from the USB list.");
    }

    /// <summary>
    /// Collects the bytes of a job and hands them to the spooler as RAW data on each flush.
    /// </summary>
    private sealed class SpoolerConnection(string queue) : IPrinterConnection, IAsyncDisposable
    {
        /// <summary>
        /// Bytes are held in memory until Flush, and each flush goes to the spooler in one call.
        /// </summary>
        private readonly MemoryStream _bytes = new();
        private nint _handle;

        public Task Connect(CancellationToken cancellation)
        {
            _handle = Native.OpenSpooler(queue);
            return Task.CompletedTask;
        }

        public Task Write(byte[] bytes, CancellationToken cancellation) => _bytes.WriteAsync(bytes, cancellation).AsTask();

        public Task Flush(CancellationToken cancellation)
        {
            // Flushing with nothing written sends nothing.
            if (_bytes.Length == 0)
            {
                return Task.CompletedTask;
            }

            var bytes = _bytes.ToArray();
            // Emptied before the send, so the next flush holds only newer bytes.
            _bytes.SetLength(0);
            // Connect must have run first, because this uses the handle it opened.
            return Task.Run(() => Native.SendRaw(_handle, bytes), cancellation);
        }

        public ValueTask DisposeAsync()
        {
            Native.CloseSpooler(_handle);
            _handle = 0;
            return ValueTask.CompletedTask;
        }
    }
}
