using System.Collections.Concurrent;
using System.Diagnostics;
using Fast.Core.Data;
using Fast.Core.Util;

namespace Fast.Core.Printing;

/// <summary>
/// Encodes a print job for a printer and sends it over a fresh connection from the factory.
/// Jobs for one printer run one at a time, with a short gap between one job's close and the
/// next job's connect, and a refused connect is retried a few times before the job fails.
/// </summary>
public sealed class PrintService(IPrinterConnectionFactory factory, TimeSpan? retryDelay = null)
{
    const string Tag = "Print";

    /// <summary>
    /// Most copies of one job. Bounds printing a 9999 someone typed by mistake, and the time
    /// a job holds the printer for.
    /// </summary>
    const int MaxCopies = 5;

    IPrinterConnectionFactory _factory = factory;
    readonly TimeSpan _retryDelay = retryDelay ?? TimeSpan.FromSeconds(1);

    /// <summary>
    /// One job at a time per printer, so two jobs never write to the same printer at once.
    /// </summary>
    readonly ConcurrentDictionary<string, SemaphoreSlim> _locks = new();

    /// <summary>
    /// When each printer's last job ended, the one the next job's <see cref="ReconnectGap"/>
    /// is measured from.
    /// </summary>
    readonly ConcurrentDictionary<string, long> _lastUsed = new();

    /// <summary>Quiet allowed between one job closing and the next connecting.</summary>
    public static readonly TimeSpan ReconnectGap = TimeSpan.FromMilliseconds(600);

    /// <summary>
    /// Connect attempts a job is allowed before it is failed.
    /// </summary>
    public const int ConnectAttempts = 3;

    /// <summary>Budget for the whole of a job's connecting, retries included.</summary>
    public static readonly TimeSpan ConnectBudget = TimeSpan.FromSeconds(12);

    public async Task<PrintResult> Print(Printer printer, string markup, bool kickDrawer = false)
    {
        // A blank job gets no cut added, so it feeds no paper. Markup that already has a <CUT>
        // keeps just that one.
        if (printer.AutoCut && !string.IsNullOrWhiteSpace(markup) && !markup.Contains("<CUT>"))
            markup += "<CUT>";
        if (kickDrawer && printer.CashDrawer && !markup.Contains("<DRAWER>"))
            markup += "<DRAWER>";

        byte[] bytes;
        try
        {
            // Encoding happens before the printer's lock is taken. Markup that fails to encode
            // never waits for the printer or holds it up.
            bytes = RawEscPos.Encode(markup, printer.CharsPerLine, printer.CodePage);
        }
        catch (Exception e)
        {
            return PrintResult.Failure(Log.Describe(e));
        }

        // Zero or negative copies print once, and anything above the cap prints five. For example,
        // 9999 gives 5.
        var copies = Math.Clamp(printer.Copies, 1, MaxCopies);
        var key = printer.HardwareKey;
        // Printers with the same hardware key share one queue. GetOrAdd may build a spare
        // semaphore in a race, but only the stored one is ever waited on.
        var gate = _locks.GetOrAdd(key, _ => new SemaphoreSlim(1, 1));

        await gate.WaitAsync().ConfigureAwait(false);
        try
        {
            await AwaitReconnectGap(key).ConfigureAwait(false);
            Log.Info(Tag, $"Printing {printer.Name}: {copies} x {bytes.Length} bytes");
            return await Write(printer, bytes, copies).ConfigureAwait(false);
        }
        finally
        {
            // This is stamped in finally, after Write has disposed the connection. Failed jobs
            // therefore also start the reconnect gap.
            _lastUsed[key] = Stopwatch.GetTimestamp();
            gate.Release();
        }
    }

    public Task<PrintResult> PrintTest(Printer printer) =>
        Print(printer, TestReceipt.Build(printer.Name, printer.CharsPerLine, "£"));

    async Task<PrintResult> Write(Printer printer, byte[] bytes, int copies)
    {
        // Connect, write and flush failures are reported as results rather than thrown, so
        // every caller sees one shape of failure. The connection is disposed before the result
        // is returned, so a queued job's connect cannot overlap this one's close.
        var clock = Stopwatch.StartNew();
        // This is 1-based, so with ConnectAttempts at 3 a job connects at most three times.
        var attempt = 1;
        while (true)
        {
            IPrinterConnection connection;
            try
            {
                connection = _factory.Create(printer);
            }
            catch (Exception e)
            {
                return PrintResult.Failure(Log.Describe(e));
            }

            // The connection is disposed at the end of each pass, including a retry's continue. A
            // refused connection is closed before the next one is created.
            await using var opened = connection;
            try
            {
                // Each attempt gets what is left of the budget, but never less than one second. At
                // 11.5 s elapsed it still gets 1 s, so a job can run a little past the budget.
                var remaining = ConnectBudget - clock.Elapsed;
                using var budget = new CancellationTokenSource(
                    remaining > TimeSpan.FromSeconds(1) ? remaining : TimeSpan.FromSeconds(1));
                await connection.Connect(budget.Token).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                var message = Log.Describe(e);
                // The job gives up on whichever comes first: the last allowed attempt or the spent
                // budget.
                if (attempt >= ConnectAttempts || clock.Elapsed >= ConnectBudget)
                {
                    Log.Warn(Tag,
                        $"{printer.Name} refused {attempt} connects in {clock.ElapsedMilliseconds}ms: {message}", null);
                    return PrintResult.Failure(message);
                }
                attempt++;
                await Task.Delay(_retryDelay).ConfigureAwait(false);
                continue;
            }

            try
            {
                // One 30 s limit covers every copy and the flush together, not each copy.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // Copies go back to back on one connection. An appended cut is inside the bytes,
                // so each copy is cut separately.
                for (var i = 0; i < copies; i++)
                    await connection.Write(bytes, timeout.Token).ConfigureAwait(false);
                await connection.Flush(timeout.Token).ConfigureAwait(false);
                return PrintResult.Success($"Printed to {printer.Name}");
            }
            catch (Exception e)
            {
                return PrintResult.Failure(Log.Describe(e));
            }
        }
    }

    async Task AwaitReconnectGap(string key)
    {
        // A printer's first job since start-up connects without waiting.
        if (!_lastUsed.TryGetValue(key, out var last)) return;
        // For example, if the last job ended 200 ms ago, this waits 400 ms.
        var wait = ReconnectGap - Stopwatch.GetElapsedTime(last);
        if (wait > TimeSpan.Zero)
            await Task.Delay(wait).ConfigureAwait(false);
    }
}
