using Fast.Core;

namespace Fast.Windows;

/// <summary>Where the Windows build keeps what it needs to run.</summary>
internal static class Paths
{
    /// <summary>
    /// LocalApplicationData is per user and does not roam, so each Windows user who signs in gets a
    /// separate install, data folder and log.
    /// </summary>
    public static readonly string Root = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "garronor");

    /// <summary>
    /// Data, Logs and WebView all sit under Root, so everything the app writes stays in one folder
    /// per user.
    /// </summary>
    public static readonly string Data = Path.Combine(Root, "data");
    public static readonly string Logs = Path.Combine(Data, "logs");
    public static readonly string WebView = Path.Combine(Root, "webview");

    /// <summary>The file a first run copies in from wherever it was downloaded.</summary>
    public static readonly string InstalledExe = Path.Combine(Root, "garronor.exe");

    /// <summary>The file that is actually running, wherever that is.</summary>
    public static string RunningExe => Environment.ProcessPath ?? InstalledExe;

    /// <summary>Running from the installed folder, as opposed to a copy left in Downloads.</summary>
    public static bool IsInstalled =>
        string.Equals(Path.GetFullPath(RunningExe), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase);
}
