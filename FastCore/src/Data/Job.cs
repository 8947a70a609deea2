namespace Fast.Core.Data;

/// <summary>
/// One print job as the printer service sees it: durable, leased, retried, and agnostic
/// about where the bytes came from. Ids are unique, so a persisted ledger can
/// dedupe re-deliveries.
/// </summary>
public sealed record Job
{
    /// <summary>
    /// These strings are persisted in jobs.json and compared exactly by JobLedger. Changing them
    /// would strand jobs already on disk.
    /// </summary>
    public const string Queued = "QUEUED";
    public const string Printed = "PRINTED";
    public const string Failed = "FAILED";

    /// <summary>
    /// This keys the ledger and sets claim order, lowest id first.
    /// </summary>
    public long JobId { get; init; }
    public long PrinterId { get; init; }

    /// <summary>RECEIPT | KITCHEN — the dispatching role.</summary>
    public string Role { get; init; } = "RECEIPT";

    /// <summary>The bill behind a receipt job, for ack/reprint.</summary>
    public long? OrderId { get; init; }

    /// <summary>Composed receipt markup. Safe to store in the ledger.</summary>
    public string? Markup { get; init; }

    public int Copies { get; init; } = 1;

    /// <summary>Dispatch generation — a reprint bumps it so a stale echo is dropped.</summary>
    public int Generation { get; init; }

    /// <summary>Kick the cash drawer on success.</summary>
    public bool KickDrawer { get; init; }

    /// <summary>
    /// DeleteAckedBefore compares this against its cutoff, so it must use the same clock units the
    /// caller passes in.
    /// </summary>
    public long CreatedAt { get; init; }

    /// <summary>QUEUED | PRINTED | FAILED.</summary>
    public string Status { get; init; } = Queued;

    /// <summary>
    /// Reopen resets this to 0.
    /// </summary>
    public int Attempts { get; init; }
    public string? LastError { get; init; }

    /// <summary>Backoff hold: QUEUED jobs are not claimable until this time.</summary>
    public long NextAttemptAt { get; init; }

    /// <summary>The terminal state has been reported to the server, so it may be dropped.</summary>
    public bool Acked { get; init; }
}
