using Fast.Core.Util;

namespace Fast.Core.Data;

/// <summary>
/// The durable print ledger. Every job lands here before any printer touches it; a
/// terminal job stays until the server has recorded its outcome, so nothing a crash
/// interrupted is ever missed.
/// </summary>
public sealed class JobLedger
{
    private readonly JsonFile<Model> _file;
    private readonly Dictionary<long, Job> _jobs;
    private readonly object _gate = new();

    public JobLedger(string dataDirectory)
    {
        _file = new JsonFile<Model>(Path.Combine(dataDirectory, "jobs.json"));
        // A file with a repeated JobId makes ToDictionary throw, so the ledger refuses to load.
        _jobs = _file.Load().Jobs.ToDictionary(j => j.JobId);
    }

    /// <returns>False if this job id is already on record (a replay).</returns>
    public bool InsertIfNew(Job job)
    {
        lock (_gate)
        {
            // On a replay the first record stays as it is, with its status and attempts, and
            // nothing is written.
            if (!_jobs.TryAdd(job.JobId, job))
            {
                return false;
            }
            // Each change rewrites the whole ledger while the lock is held, so the file never lags
            // the in-memory state.
            Persist();
            return true;
        }
    }

    public Job? Get(long jobId)
    {
        lock (_gate) return _jobs.GetValueOrDefault(jobId);
    }

    /// <summary>Oldest queued jobs whose backoff hold has passed.</summary>
    public IReadOnlyList<Job> Claimable(long now, int limit = 20)
    {
        lock (_gate)
        {
            // A job still in its backoff hold is skipped and does not block later ids. At most
            // `limit` jobs come back (20 by default).
            return _jobs.Values
                .Where(j => j.Status == Job.Queued && j.NextAttemptAt <= now)
                .OrderBy(j => j.JobId)
                .Take(limit)
                .ToList();
        }
    }

    /// <summary>Terminal jobs whose outcome the server has not recorded yet.</summary>
    public IReadOnlyList<Job> Unacked()
    {
        lock (_gate)
        {
            // Queued jobs are left out, since only a terminal outcome is reported.
            return _jobs.Values.Where(j => !j.Acked && j.Status != Job.Queued).OrderBy(j => j.JobId).ToList();
        }
    }

    public int QueuedCount()
    {
        lock (_gate) return _jobs.Values.Count(j => j.Status == Job.Queued);
    }

    public int FailedCount()
    {
        lock (_gate) return _jobs.Values.Count(j => j.Status == Job.Failed);
    }

    /// <summary>printer id → the error text of its most recent failure, if any failed job has one.</summary>
    public IReadOnlyDictionary<long, string> LatestFailures()
    {
        lock (_gate)
        {
            // GroupBy keeps source order, so First() is each printer's highest failed id. If
            // printer 3 failed job 10 with "offline" and job 12 with "paper out", it reports
            // "paper out". Failures with no LastError are ignored.
            return _jobs.Values
                .Where(j => j.Status == Job.Failed && j.LastError != null)
                .OrderByDescending(j => j.JobId)
                .GroupBy(j => j.PrinterId)
                .ToDictionary(g => g.Key, g => g.First().LastError!);
        }
    }

    public void SetMarkup(long jobId, string markup)
        => Change(jobId, j => j with { Markup = markup });

    /// <summary>
    /// Re-arms a terminal job under a newer dispatch generation — a reprint. A queued
    /// job (or a stale generation) is left alone.
    /// </summary>
    public bool Reopen(long jobId, int generation, string markup, int copies, bool kickDrawer)
    {
        lock (_gate)
        {
            // If the job is printed at generation 2, Reopen(…, 2, …) returns false and Reopen(…,
            // 3, …) requeues it. An unknown id also returns false.
            if (!_jobs.TryGetValue(jobId, out var j) || j.Generation >= generation || j.Status == Job.Queued)
            {
                return false;
            }
            // NextAttemptAt 0 makes the job claimable at once. Acked false means the reprint's
            // outcome is reported again.
            _jobs[jobId] = j with
            {
                Status = Job.Queued, Attempts = 0, LastError = null, NextAttemptAt = 0,
                Acked = false, Markup = markup, Copies = copies, KickDrawer = kickDrawer,
                Generation = generation
            };
            Persist();
            return true;
        }
    }

    /// <summary>
    /// Clearing Acked makes every new outcome go out to the server again. An unknown id is ignored.
    /// </summary>
    public void SetOutcome(long jobId, string status, int attempts, string? error, long nextAttemptAt)
        => Change(jobId, j => j with { Status = status, Attempts = attempts, LastError = error, NextAttemptAt = nextAttemptAt, Acked = false });

    /// <summary>Terminal job's outcome is durable on the server; its payload can go.</summary>
    public void MarkAcked(long jobId)
        => Change(jobId, j => j with { Acked = true, Markup = j.Status == Job.Queued ? j.Markup : null });

    /// <summary>
    /// Drops acked jobs created before <paramref name="before"/>, so the ledger and its
    /// next persist do not grow without bound.
    /// </summary>
    public void DeleteAckedBefore(long before)
    {
        lock (_gate)
        {
            // Only acked jobs are removed, however old. When nothing is stale, the file is not
            // rewritten.
            var stale = _jobs.Values.Where(j => j.Acked && j.CreatedAt < before).Select(j => j.JobId).ToList();
            if (stale.Count == 0)
            {
                return;
            }
            foreach (long jobId in stale)
            {
                _jobs.Remove(jobId);
            }
            Persist();
        }
    }

    private void Change(long jobId, Func<Job, Job> change)
    {
        lock (_gate)
        {
            // An id that was never inserted or has already been deleted is ignored silently.
            if (!_jobs.TryGetValue(jobId, out var job))
            {
                return;
            }
            _jobs[jobId] = change(job);
            Persist();
        }
    }

    /// <summary>
    /// Values come out in no fixed order, so every reader sorts by JobId itself.
    /// </summary>
    private void Persist() => _file.Save(new Model { Jobs = _jobs.Values.ToList() });

    public sealed class Model
    {
        public List<Job> Jobs { get; set; } = new();
    }
}
