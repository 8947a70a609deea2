namespace Fast.Core.Data;

/// <summary>
/// Turning between the API's UPPER_SNAKE values, their stored spelling, and something a person
/// can read.
///
/// <para>The database keeps the exact string the server sent rather than reformatting it, so the
/// same value mean the same thing on both sides without a conversion that could get one of them
/// wrong later.</para>
/// </summary>
public static class EnumText
{
    /// <summary>Back from the stored spelling, or null for a value this build does not know.</summary>
    public static T? Parse<T>(string? value) where T : struct, Enum =>
        Enum.TryParse(value, ignoreCase: true, out T parsed) && Enum.IsDefined(parsed)
            ? parsed
            : null;

    /// <summary>
    /// Any role other than the three named, including one added later, reads as "Invoice".
    /// </summary>
    public static string Label(this PrinterRole role) => role switch
    {
        PrinterRole.RECEIPT => "Customer receipt",
        PrinterRole.KITCHEN => "Kitchen ticket",
        PrinterRole.BAR => "Bar ticket",
        _ => "Invoice",
    };

    /// <summary>
    /// Any template other than the two named, including one added later, gets the last label.
    /// </summary>
    public static string Label(this ReceiptTemplate template) => template switch
    {
        ReceiptTemplate.FAST => "Fast",
        ReceiptTemplate.JUSTEAT => "Just Eat style",
        _ => "Deliveroo style",
    };
}
