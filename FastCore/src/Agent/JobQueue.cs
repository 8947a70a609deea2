using System.Globalization;
using System.Text;
using System.Threading.Channels;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Printing;
using Fast.Core.Util;

namespace Fast.Core.Agent;

/// <summary>Durable broker job handling: every outcome, printed or not, is reported to the
/// server, and a job that cannot print is retried from the ledger with backoff.</summary>
public sealed class JobQueue
{
    private const string Tag = "JobQueue";

    public const int MaxAttempts = 5;
    private const long LateAfterMs = 30L * 60_000;     // queued longer than this
    /// <summary>
    /// Indexed by attempts already made, clamped to the last entry. A job that fails every time is
    /// tried five times, waiting 2 s, 5 s, 15 s and 60 s between tries, then ends FAILED.
    /// </summary>
    public static readonly long[] BackoffMs = [2_000, 5_000, 15_000, 60_000];
    private const long LedgerTtlMs = 48L * 3_600_000;  // acknowledged rows older than this are deleted

    private readonly JobLedger jobs;
    private readonly PrinterRepository printers;
    private readonly PrintService printService;
    private readonly FastApi api;
    private readonly SemaphoreSlim _drainLock = new(1, 1);

    // One slot, drop oldest: a queue of drain triggers would just mean draining twice, which is
    // cheap but pointless, and a bounded channel never grows with outages.
    private readonly Channel<long> _retryDue = Channel.CreateBounded<long>(
        new BoundedChannelOptions(1) { FullMode = BoundedChannelFullMode.DropOldest });

    public JobQueue(JobLedger jobs, PrinterRepository printers, PrintService printService, FastApi api)
    {
        this.jobs = jobs;
        this.printers = printers;
        this.printService = printService;
        this.api = api;
    }

    /// <summary>Raised once a job's final outcome is stored, before it is reported to the
    /// server. Fires for printed and for finally failed jobs alike, not for a retry.</summary>
    public event Action<Job, bool, string?>? Finished;

    public ChannelReader<long> RetryDue => _retryDue.Reader;

    /// <summary>
    /// A fetch event carries no markup. The null makes the drain pull the markup from the server.
    /// </summary>
    public Task Offer(PrintJobEvent e) => Accept(new Job
    {
        JobId = e.JobId,
        PrinterId = e.PrinterId,
        Role = e.Role,
        OrderId = e.OrderId,
        Markup = e.Fetch ? null : e.Markup,
        Copies = e.Copies,
        Generation = e.Generation,
        KickDrawer = e.KickDrawer,
        CreatedAt = ParseTimestamp(e.CreatedAt)
    });

    public Task Offer(ServerJob j) => Accept(new Job
    {
        JobId = j.JobId,
        PrinterId = j.PrinterId,
        Role = j.Role,
        OrderId = j.OrderId,
        Markup = j.Markup,
        Copies = j.Copies,
        Generation = j.Generation,
        KickDrawer = j.KickDrawer,
        CreatedAt = ParseTimestamp(j.CreatedAt)
    });

    private Task Accept(Job job)
    {
        // A job for a printer not set up here is dropped without being stored or acknowledged.
        if (printers.GetByServerId(job.PrinterId) is null) return Task.CompletedTask;
        // A job already in the ledger is reopened with the new generation and content rather than
        // stored twice.
        if (!jobs.InsertIfNew(job)) jobs.Reopen(job.JobId, job.Generation, job.Markup, job.Copies, job.KickDrawer);
        return Task.CompletedTask;
    }

    /// <summary>Offers every job the server still has pending for this device; a failed pull
    /// is only logged.</summary>
    public async Task PullPending()
    {
        try
        {
            foreach (var job in await api.PendingJobs(20))
                await Offer(job);
        }
        catch (Exception error)
        {
            Log.Warn(Tag, "Pending pull failed", error);
        }
    }

    /// A drain that starts while another is still running waits for it, so no job is walked
    /// by two drains at once.
    public async Task Drain()
    {
        await _drainLock.WaitAsync();
        try
        {
            // Acks that did not land in earlier passes go out before any new work.
            await FlushAcks();
            long now = Now();
            var down = new Dictionary<long, string>();  // printer failed this pass: the rest of its jobs fail with the same message
            foreach (var job in jobs.Claimable(now, 20))
            {
                var printerRow = printers.GetByServerId(job.PrinterId);
                if (printerRow is null)
                {
                    await Finish(job, false, "Printer no longer set up on this device");
                    continue;
                }
                if (!printerRow.Enabled)
                {
                    await Finish(job, false, "Printer is switched off");
                    continue;
                }
                // Once a printer fails in this pass, its remaining jobs fail with the same message
                // instead of each waiting on it again. Each one still uses up an attempt.
                if (down.TryGetValue(job.PrinterId, out var blocked))
                {
                    await Finish(job, false, blocked);
                    continue;
                }
                // A drawer kick with no markup prints empty content. A null from FetchMarkup means
                // the job was already finished or rescheduled there.
                if ((job.Markup ?? (job.KickDrawer ? "" : await FetchMarkup(job))) is not { } markup) continue;
                var result = await printService.Print(printerRow with { Copies = job.Copies }, WithLateNotice(markup, job, printerRow.CharsPerLine), job.KickDrawer);
                if (!result.Ok) down[job.PrinterId] = result.Message;
                await Finish(job, result.Ok, result.Ok ? null : result.Message);
            }
            jobs.DeleteAckedBefore(now - LedgerTtlMs);
        }
        finally
        {
            _drainLock.Release();
        }
    }

    private async Task<string?> FetchMarkup(Job job)
    {
        try
        {
            var full = await api.GetJob(job.JobId);
            if (string.IsNullOrWhiteSpace(full.Markup))
            {
                await Finish(job, false, "The server had no content for this job");
                return null;
            }
            // Stored so that a later retry prints without fetching again.
            jobs.SetMarkup(job.JobId, full.Markup);
            return full.Markup;
        }
        catch (Exception error)
        {
            // Unlike Finish, a retry here reports nothing to the server; the last allowed try
            // still ends the job FAILED through Finish.
            if (job.Attempts + 1 >= MaxAttempts) await Finish(job, false, Log.Describe(error));
            else RetryLater(job, Log.Describe(error));
            return null;
        }
    }

    /// <summary>Kitchen and bar tickets queued longer than the late threshold get a banner
    /// with the time they were queued.</summary>
    internal static string WithLateNotice(string markup, Job job, int charsPerLine, long? now = null)
    {
        if (job.Role is not ("KITCHEN" or "BAR")) return markup;
        // Example: a ticket queued at 12:00 and drained at 12:30 or later gets "LATE PRINT (queued
        // 12:00)" in local time, then a rule of charsPerLine dashes.
        if ((now ?? Now()) - job.CreatedAt < LateAfterMs) return markup;
        var queued = DateTimeOffset.FromUnixTimeMilliseconds(job.CreatedAt).ToLocalTime()
            .ToString("HH:mm", CultureInfo.InvariantCulture);
        return new StringBuilder()
            .Append("<CENTER><BOLD>LATE PRINT (queued ").Append(queued).Append(")\n")
            .Append("<NORMAL><LEFT>").Append('-', charsPerLine).Append('\n')
            .Append(markup)
            .ToString();
    }

    private async Task Finish(Job job, bool ok, string? message)
    {
        int attempts = job.Attempts + 1;
        // A failed try below the limit is still reported to the server as not printed before it is
        // retried.
        if (!ok && attempts < MaxAttempts)
        {
            RetryLater(job, message ?? "Print failed");
            await ReportAck(job.JobId, false, message);
            return;
        }
        // The outcome is stored before the ack, so an ack that does not land is sent again by
        // FlushAcks on the next drain.
        jobs.SetOutcome(job.JobId, ok ? Job.Printed : Job.Failed, attempts, message, 0);
        Finished?.Invoke(job, ok, message);
        await ReportAck(job.JobId, ok, message);
    }

    /// Queues the job again after the backoff and tells the owner how long to wait before the
    /// next drain.
    private void RetryLater(Job job, string message)
    {
        long delay = BackoffMs[Math.Min(job.Attempts, BackoffMs.Length - 1)];
        jobs.SetOutcome(job.JobId, Job.Queued, job.Attempts + 1, message, Now() + delay);
        // This never blocks: with one slot and DropOldest, only the latest delay waits for the
        // reader.
        _retryDue.Writer.TryWrite(delay);
    }

    private async Task ReportAck(long jobId, bool ok, string? message)
    {
        try
        {
            await api.AckJob(jobId, ok, message);
            // Marked only after the call succeeds; until then the row stays in Unacked.
            jobs.MarkAcked(jobId);
        }
        catch (Exception e)
        {
            // An unauthorized answer will not change on a retry, so the ack is not tried again.
            if (e is TrpcException { IsUnauthorized: true }) jobs.MarkAcked(jobId);
            Log.Warn(Tag, $"Ack for job {jobId} did not land", e);
        }
    }

    private async Task FlushAcks()
    {
        // Any status other than PRINTED is reported as not printed.
        foreach (var job in jobs.Unacked())
            await ReportAck(job.JobId, job.Status == Job.Printed, job.LastError);
    }

    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// An unreadable time counts as now, so the job is not treated as late.
    private static long ParseTimestamp(string? value)
        => DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var time)
            ? time.ToUnixTimeMilliseconds()
            : Now();
}
