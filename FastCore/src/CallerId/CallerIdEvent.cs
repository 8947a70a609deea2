namespace Fast.Core.CallerId;

/// <summary>One caller ID message as the speaker sent it, split between number, name, date and time.</summary>
public sealed record CallerIdEvent(
  string Phone,
  string? Name = null,
  string? Date = null,
  string? Time = null);
