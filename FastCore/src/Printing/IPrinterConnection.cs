namespace Fast.Core.Printing;

// How the bytes reach the printer.
public interface IPrinterConnection : System.IAsyncDisposable
{
    System.Threading.Tasks.Task Connect(System.Threading.CancellationToken cancellation);

    /// <summary>
    /// Write can return before the bytes are handed over. Flush is what waits for that.
    /// </summary>
    System.Threading.Tasks.Task Write(byte[] bytes, System.Threading.CancellationToken cancellation);

    // Waits until everything written so far has been handed over.
    System.Threading.Tasks.Task Flush(System.Threading.CancellationToken cancellation);
}
