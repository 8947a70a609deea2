/*
 * Builds a printer test page as one string of newline-ended lines carrying inline layout tags,
 * sized to the printer's character width. Build lays out header, rules, a two-column details block
 * through Columns and the wrapped body text through Wrap.
 */
using System.Text;

namespace Fast.Core.Printing;

/// <summary>
/// A deliberately simple test print. It does not reuse the order receipt
/// template.
/// </summary>
public static class TestReceipt
{
    private const string Body =
        "If the line above is one row and the amount reads correctly, this printer is set up.";

    public static string Build(string printerName, int charsPerLine, string currencySymbol = "£")
    {
        // Width never drops below 16, so a charsPerLine of 0 still gives 16-character rules.
        var width = Math.Max(charsPerLine, 16);
        var sb = new StringBuilder();
        sb.Append("<CENTER><BIG><BOLD>FAST PRINTER\n");
        sb.Append("<NORMAL><CENTER>Test print\n");
        sb.Append("<LEFT>").Append('=', width).Append('\n');
        sb.Append("<CENTER><TALL><BOLD>").Append(printerName).Append('\n');
        sb.Append("<NORMAL><LEFT>").Append('-', width).Append('\n');
        // Columns are measured in characters here; the receipt engine
        // only ever sees finished lines.
        sb.Append(Columns("Characters per line", width.ToString(), width)).Append('\n');
        sb.Append(Columns("Sample amount", currencySymbol + "12.34", width)).Append('\n');
        sb.Append('-', width).Append('\n');
        foreach (var line in Wrap(Body, width)) sb.Append(line).Append('\n');
        sb.Append('=', width).Append('\n');
        return sb.ToString();
    }

    private static string Columns(string left, string right, int width)
    {
        var gap = width - left.Length - right.Length;
        // If there is no room for even one space, the right text moves to its own line; at width
        // 16, "Characters per line" is 19 characters, so its value prints below it.
        if (gap < 1) return left + "\n" + right;
        return left + new string(' ', gap) + right;
    }

    private static IEnumerable<string> Wrap(string text, int width)
    {
        var line = new StringBuilder();
        foreach (var word in text.Split(' '))
        {
            // The first word of a line is always taken, so a word longer than width stays whole on
            // its own line.
            if (line.Length == 0) { line.Append(word); continue; }
            if (line.Length + 1 + word.Length <= width) { line.Append(' ').Append(word); continue; }
            yield return line.ToString();
            line.Clear().Append(word);
        }
        if (line.Length > 0) yield return line.ToString();
    }
}
