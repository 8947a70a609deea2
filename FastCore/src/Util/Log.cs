using System.Collections.Concurrent;
using System.Text;

namespace Fast.Core.Util;

/// <summary>
/// File logging. Keeps one file per day in the directory given to Init, and
/// prunes files older than a week.
///
/// Never blocks the calling thread: lines queue and a single background writer
/// drains them. A failed disk write drops the line rather than taking the till
/// down.
/// </summary>
public static class Log
{
    private const int KeepDays = 7;

    /// <summary>
    /// Bounded so a stalled disk cannot grow memory without limit; once 10,000 lines wait, Write
    /// drops new ones.
    /// </summary>
    private static readonly BlockingCollection<string> Queue = new(new ConcurrentQueue<string>(), 10_000);
    private static string? _directory;
    private static Task? _writer;
    /// <summary>Lines queued or still being written; the queue alone is empty while the last one is written.</summary>
    private static int _pending;

    public static event Action<string>? Line;

    /// Where the current log is. Null before Init.
    public static string? Directory => _directory;

    /// <summary>
    /// Re-evaluated for every line, so writes move to a new file at local midnight without a
    /// restart.
    /// </summary>
    public static string CurrentFile =>
        Path.Combine(_directory ?? Path.GetTempPath(), $"fastpos-{DateTime.Now:yyyy-MM-dd}.log");

    /// Called once, when the log directory is known.
    public static void Init(string directory)
    {
        System.IO.Directory.CreateDirectory(directory);
        _directory = directory;
        Prune();
        // ??= keeps a repeat Init from starting a second writer; one consumer keeps lines in queue
        // order.
        _writer ??= Task.Factory.StartNew(Drain, TaskCreationOptions.LongRunning);
    }

    public static void Info(string tag, string message) => Write("INFO", tag, message);
    public static void Warn(string tag, string message, Exception? error = null) =>
        Write("WARN", tag, error is null ? message : $"{message}: {Describe(error)}");
    public static void Error(string tag, string message, Exception? error = null) =>
        Write("ERROR", tag, error is null ? message : $"{message}: {error}");

    /// A short, readable reason, not a type name.
    public static string Describe(Exception error) =>
        error is AggregateException { InnerException: { } inner } ? inner.Message : error.Message;

    /// Give the writer a moment to drain before the process exits.
    public static void Flush(TimeSpan timeout)
    {
        var deadline = DateTime.UtcNow + timeout;
        while (Volatile.Read(ref _pending) > 0 && DateTime.UtcNow < deadline) Thread.Sleep(20);
    }

    private static void Write(string level, string tag, string message)
    {
        var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {level,-5} [{tag}] {message}";
        // Subscribers run on the calling thread and see the line even when the queue then drops
        // it.
        Line?.Invoke(line);
        Interlocked.Increment(ref _pending);
        if (!Queue.TryAdd(line)) Interlocked.Decrement(ref _pending); // Full: drop the line rather than block the caller.
    }

    private static void Drain()
    {
        foreach (var line in Queue.GetConsumingEnumerable())
        {
            // Lines taken before Init are discarded, not kept for later.
            if (_directory is not null)
            {
                try { File.AppendAllText(CurrentFile, line + Environment.NewLine, Encoding.UTF8); }
                catch { /* A failed write drops the line. */ }
            }
            Interlocked.Decrement(ref _pending);
        }
    }

    private static void Prune()
    {
        if (_directory is null) return;
        try
        {
            // Age is by last write time, not the date in the file name.
            var cutoff = DateTime.Now.AddDays(-KeepDays);
            foreach (var file in System.IO.Directory.GetFiles(_directory, "fastpos-*.log"))
                if (File.GetLastWriteTime(file) < cutoff) File.Delete(file);
        }
        catch { /* Housekeeping never fails a launch. */ }
    }
}
