namespace Fast.Core.Printing;

/// <summary>Outcome of a print job, with a message to show the user.</summary>
public sealed record PrintResult(bool Ok, string Message)
{
    /// <summary>
    /// This is the message shown when the caller gives nothing more specific.
    /// </summary>
    public static PrintResult Success(string message = "Printed") => new(true, message);

    public static PrintResult Failure(string message) => new(false, message);
}
