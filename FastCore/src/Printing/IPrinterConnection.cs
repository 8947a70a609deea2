namespace Fast.Core.Printing;

// How the bytes reach the printer.
public interface IPrinterConnection : IAsyncDisposable
{
    Task Connect(CancellationToken cancellation);

    /// <summary>
    /// Write can return before the bytes are handed over. Flush is what waits for that.
    /// </summary>
    Task Write(byte[] bytes, CancellationToken cancellation);

    // Waits until everything written so far has been handed over.
    Task Flush(CancellationToken cancellation);
}
