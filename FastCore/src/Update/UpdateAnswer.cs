namespace Fast.Core.Update;

/// <summary>
/// Outcome of an update check: whether it succeeded, and a message the caller
/// can show.
/// </summary>
public sealed record UpdateAnswer(bool Ok, string Message);
