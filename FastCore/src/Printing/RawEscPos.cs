using System.Text.RegularExpressions;

namespace Fast.Core.Printing;

/// <summary>
/// Encodes a small receipt markup language into ESC/POS bytes for thermal printers.
///
/// Covers the common command set: bold, underline, text size, alignment, line feed, paper cut
/// and cash drawer kick.
/// </summary>
public static partial class RawEscPos
{
    const byte Esc = 0x1B;
    const byte Gs = 0x1D;
    const byte Lf = 0x0A;

    /// <summary>
    /// The printer's standard character table, used unless a printer is set otherwise.
    /// <see cref="TextBytes"/> maps £, · and € for it.
    /// </summary>
    public const int DefaultCodePage = 0;

    /// <summary>
    /// Code pages selectable per printer, as (ESC t byte, label).
    /// </summary>
    public static readonly (int Page, string Name)[] CodePages =
    {
        (0, "Standard (recommended)"),
        (16, "Windows-1252"),
    };

    public static byte[] Encode(string markup, int charsPerLine = 32, int codePage = DefaultCodePage)
    {
        using var output = new MemoryStream();

        // Initialise, then pin the whole job to one charset so everything below — and whatever
        // the printer remembers into the next job — renders the same way.
        output.Write(Init);
        output.Write(SingleByte);
        // The page byte must be the same value later passed to TextBytes, or mapped characters
        // print from the wrong table.
        output.Write([Esc, 0x74, (byte)codePage]);
        output.Write(FontA);
        // This tracks whether <MEDIUM> left Font B on, so BackToFontA writes nothing when it
        // didn't.
        var fontB = false;

        void BackToFontA()
        {
            if (!fontB) return;
            output.Write(FontA);
            // Font B was given MediumSpacing, so the default spacing has to come back along with
            // Font A.
            output.Write(DefaultSpacing);
            fontB = false;
        }

        foreach (var token in Tokenize(markup))
        {
            switch (token)
            {
                case "<BOLD>": output.Write(BoldOn); break;
                // This clears bold, size, underline and Font B, but leaves the alignment as it
                // was.
                case "<NORMAL>":
                    output.Write(BoldOff);
                    output.Write(SizeNormal);
                    output.Write(UnderlineOff);
                    BackToFontA();
                    break;
                case "<BIG>":
                    // Font A comes back first so big text after <MEDIUM> is not drawn in Font B.
                    BackToFontA();
                    output.Write(SizeBig);
                    break;
                case "<TALL>":
                    BackToFontA();
                    output.Write(SizeTall);
                    break;
                // Between normal and big: the printer's narrower Font B at double size, with its
                // own line spacing. Font A and the default spacing come back with the next
                // <NORMAL>, <BIG> or <TALL>.
                case "<MEDIUM>":
                    output.Write(FontB);
                    output.Write(SizeBig);
                    output.Write(MediumSpacing);
                    fontB = true;
                    break;
                // This does not leave Font B, so after <MEDIUM> it gives single-size Font B text.
                case "<SMALL>": output.Write(SizeNormal); break; // single height; real font-B small is rarely supported
                case "<UNDERLINE>": output.Write(UnderlineOn); break;
                case "<CENTER>": output.Write(Center); break;
                case "<LEFT>": output.Write(Left); break;
                case "<RIGHT>": output.Write(Right); break;
                case "<LINE>":
                    // Alignment stays centred after <LINE> and <DLINE> until a <LEFT> or <RIGHT>.
                    output.Write(Center); // ASCII dashes
                    // The rule is charsPerLine characters long at normal width, for example 32
                    // dashes.
                    output.Write(TextBytes(new string('-', charsPerLine), codePage));
                    output.Write(NewLine);
                    break;
                case "<DLINE>":
                    output.Write(Center);
                    output.Write(TextBytes(new string('=', charsPerLine), codePage));
                    output.Write(NewLine);
                    break;
                case "<BR>": output.Write(NewLine); break;
                case "<CUT>":
                    output.Write(NewLine); output.Write(NewLine); output.Write(NewLine);
                    output.Write(Cut);
                    break;
                case "<DRAWER>": output.Write(Drawer); break;
                default:
                    // Newlines in text become LF and empty segments write nothing. For example,
                    // "a\n\nb" gives a, LF, LF, b, and a trailing newline gives one LF.
                    var lines = token.Split('\n');
                    for (var i = 0; i < lines.Length; i++)
                    {
                        if (lines[i].Length > 0) output.Write(TextBytes(lines[i], codePage));
                        if (i < lines.Length - 1) output.Write(NewLine);
                    }
                    break;
            }
        }

        // Reset so nothing leaks into the next job, Font B and its spacing included.
        BackToFontA();
        output.Write(SizeNormal);
        output.Write(BoldOff);
        output.Write(UnderlineOff);
        output.Write(Left);
        return output.ToArray();
    }

    /// <summary>
    /// Bytes the printer actually sees for this text, one per character.
    ///
    /// £, · and € are mapped to their byte in the selected code page; dashes and curly quotes
    /// fold to ASCII. Windows-1252 passes the characters from 0xA0 to 0xFF through unchanged;
    /// on the standard page they, like everything else outside ASCII, become '?' rather than a
    /// byte the printer would draw as something unrelated.
    /// </summary>
    static byte[] TextBytes(string text, int codePage)
    {
        var windows = codePage == 16;
        // Any page other than 16 gets the standard page's mapping.
        var pound = windows ? 0xA3 : 0x9C;
        var middot = windows ? 0xB7 : 0xFA;
        var euro = windows ? 0x80 : 0x45; // Std has no euro sign; E is the nearest honest letter.

        // The output has one byte per UTF-16 unit, so a character outside the BMP becomes two '?'.
        var bytes = new byte[text.Length];
        var i = 0;
        foreach (var c in text)
        {
            // Tab and carriage return fall to '?'. A "\r\n" in markup prints a '?' before the line
            // feed.
            bytes[i++] = (byte)(c switch
            {
                '£' => pound,
                '·' => middot,
                '€' => euro,
                '–' or '—' => '-',
                '’' or '‘' => '\'',
                '”' or '“' => '"',
                >= ' ' and <= '~' => c,
                >= '\u00a0' and <= '\u00ff' => windows ? c : '?',
                _ => '?',
            });
        }

        return bytes;
    }

    /// <summary>
    /// Only upper-case letter tags split the text. An unknown tag such as &lt;FOO&gt; reaches the
    /// default case and prints as text, while &lt;br&gt; or &lt;H1&gt; stays inside the text.
    /// </summary>
    [GeneratedRegex("(<[A-Z]+>)")]
    private static partial Regex TagRegex();

    /// <summary>Splits the markup into command tags and literal text, keeping the newlines in the text.</summary>
    private static IEnumerable<string> Tokenize(string input)
    {
        int pos = 0;
        foreach (Match m in TagRegex().Matches(input))
        {
            // Text between two adjacent tags is empty and produces no token.
            if (m.Index > pos) yield return input[pos..m.Index];
            yield return m.Value;
            pos = m.Index + m.Length;
        }
        // This is the text after the last tag, or the whole input when there are no tags.
        if (pos < input.Length) yield return input[pos..];
    }

    /// <summary>The bytes as lower-case hex.</summary>
    public static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    // --- ESC/POS command bytes ---
    static readonly byte[] Init = [Esc, 0x40];                       // ESC @  initialise printer
    static readonly byte[] SingleByte = [0x1C, 0x2E];                // FS .   cancel kanji mode; bytes above 0x7F are characters, not kanji pairs
    static readonly byte[] BoldOn = [Esc, 0x45, 0x01];               // ESC E 1
    static readonly byte[] BoldOff = [Esc, 0x45, 0x00];              // ESC E 0
    static readonly byte[] UnderlineOn = [Esc, 0x2D, 0x01];          // ESC - 1
    static readonly byte[] UnderlineOff = [Esc, 0x2D, 0x00];         // ESC - 0
    static readonly byte[] Left = [Esc, 0x61, 0x00];                 // ESC a 0
    static readonly byte[] Center = [Esc, 0x61, 0x01];               // ESC a 1
    static readonly byte[] Right = [Esc, 0x61, 0x02];                // ESC a 2
    static readonly byte[] SizeNormal = [Gs, 0x21, 0x00];            // GS ! n (0x00 normal; bits set double W/H)
    static readonly byte[] SizeTall = [Gs, 0x21, 0x01];              // double height, normal width
    static readonly byte[] SizeBig = [Gs, 0x21, 0x11];               // double width + double height
    static readonly byte[] Cut = [Gs, 0x56, 0x42, 0x00];             // GS V B 0  feed & partial cut
    static readonly byte[] Drawer = [Esc, 0x70, 0x00, 0x19, 0xFF];   // ESC p 0 pulse drawer on pin 2
    static readonly byte[] NewLine = [Lf];                           // LF
    static readonly byte[] FontA = [Esc, 0x4D, 0x00];                // ESC M 0 Font A, 12x24
    static readonly byte[] FontB = [Esc, 0x4D, 0x01];                // ESC M 1 Font B, 9x17 - narrower, so 42 chars fit 58mm paper where Font A gets 32
    static readonly byte[] MediumSpacing = [Esc, 0x33, 42];          // ESC 3 42 - line spacing of 42 motion units for the double-height Font B lines
    static readonly byte[] DefaultSpacing = [Esc, 0x32];             // ESC 2 default line spacing
}
