using Fast.Core.Net;

namespace Fast.Core.Support;

// What a forwarded input event is allowed to be. Coordinates are a fraction of the shop's own
// screen, never pixels; swipes, text and keys are bounded.
public static class InputRules
{
    public const int MaxEvents = 20;

    static readonly HashSet<string> Keys = new() { "back", "enter", "backspace", "tab", "escape" };

    /// <summary>
    /// An unknown type or a missing field makes the event invalid.
    /// </summary>
    public static bool IsValid(SupportInputEvent e) => e.Type switch
    {
        "tap" => IsFraction(e.X) && IsFraction(e.Y),
        "swipe" => IsFraction(e.X1) && IsFraction(e.Y1) && IsFraction(e.X2) && IsFraction(e.Y2)
            && e.Ms is >= 50 and <= 2000,
        "text" => !string.IsNullOrEmpty(e.Text) && e.Text.Length <= 200,
        "key" => e.Key is not null && Keys.Contains(e.Key),
        _ => false,
    };

    /// <summary>
    /// Null fails, and so does NaN, because every comparison with NaN is false.
    /// </summary>
    static bool IsFraction(float? value) => value is >= 0f and <= 1f;
}
