using System.Reflection;

namespace Fast.Core;

/// <summary>What this build is and what it runs on, as told to the server.</summary>
public static class AppInfo
{
    /// <summary>
    /// major.minor.build of the core, which ships with the shell's own version, so it is the form
    /// UpdateManifest.IsNewer compares.
    /// </summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly.GetName().Version is { } v ? $"{v.Major}.{v.Minor}.{Math.Max(v.Build, 0)}" : "0.0.0";

    /// <summary>The computer's make and model, set by the shell at start; blank leaves it unsent.</summary>
    public static string? Model { get; set; }
}
