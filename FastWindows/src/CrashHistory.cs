using System.Globalization;

namespace Fast.Windows;

/// <summary>
/// The recent restarts after a crash or a stuck window, kept on disk, so a copy that dies at
/// every start does not restart forever.
/// </summary>
internal sealed class CrashHistory(string dataDirectory)
{
    private const int MaxRestarts = 3;
    private static readonly TimeSpan Window = TimeSpan.FromMinutes(10);

    private string File => Path.Combine(dataDirectory, "restarts.txt");

    /// <summary>False when there were too many restarts lately; otherwise this one is noted.</summary>
    public bool TryRestart()
    {
        var now = DateTimeOffset.UtcNow;
        var recent = Read().Where(at => now - at < Window).ToList();
        if (recent.Count >= MaxRestarts) return false;
        recent.Add(now);
        try
        {
            Directory.CreateDirectory(dataDirectory);
            System.IO.File.WriteAllLines(File, recent.Select(at => at.ToString("O", CultureInfo.InvariantCulture)));
        }
        catch (IOException) { }
        return true;
    }

    private IEnumerable<DateTimeOffset> Read()
    {
        string[] lines;
        try { lines = System.IO.File.ReadAllLines(File); }
        catch (IOException) { return []; }
        return lines.Select(line => DateTimeOffset.TryParse(line, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at) ? at : (DateTimeOffset?)null)
            .OfType<DateTimeOffset>();
    }
}
