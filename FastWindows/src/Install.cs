using System.Diagnostics;
using Fast.Core;
using Fast.Core.Util;
using Microsoft.Win32;

namespace Fast.Windows;

// Where the app lives, how it starts, and how it is removed. A failed update is undone by
// [RollBack], which puts the previous build back.
internal static class Install
{
    private const string Tag = "Install";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\fastpos";
    private const string RunValue = "fastpos";
    private const string ShortcutName = "fastpos.lnk";

    static string StartMenuShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), ShortcutName);

    static string DesktopShortcut =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), ShortcutName);

    // The command line every copy started by this class is given, so it knows it is taking over
    // from a previous one.
    public const string TakeOverFlag = "--updated";

    // What the Uninstall registry entry hands Apps & features to run when the app is removed
    // from there.
    public const string UninstallFlag = "--uninstall";

    /// <summary>
    /// Returns true only when it has started a copy from the install location; false when this copy
    /// is already the installed one.
    /// </summary>
    public static bool MoveIntoPlace()
    {
        if (Paths.IsInstalled)
        {
            return false;
        }

        Directory.CreateDirectory(Paths.Root);
        // Replaces any executable already at the install location.
        File.Copy(Paths.RunningExe, Paths.InstalledExe, overwrite: true);
        Start(Paths.InstalledExe);
        return true;
    }

    public static void Register()
    {
        // A copy running from anywhere else leaves Windows untouched.
        if (!Paths.IsInstalled)
        {
            return;
        }

        // Read before CreateSubKey below, which would make the key exist on every run.
        bool firstRun;
        using (var existing = Registry.CurrentUser.OpenSubKey(UninstallKey)) firstRun = existing == null;
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!)
            {
                key.SetValue("DisplayName", RunValue);
                key.SetValue("DisplayVersion", AppInfo.Version);
                key.SetValue("Publisher", RunValue);
                key.SetValue("DisplayIcon", Paths.InstalledExe);
                key.SetValue("InstallLocation", Paths.Root);
                // Quoted because the install path may contain spaces.
                key.SetValue("UninstallString", $"\"{Paths.InstalledExe}\" {UninstallFlag}");
                key.SetValue("NoModify", 1, RegistryValueKind.DWord);
                key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                // In kilobytes: a 50 MB executable is recorded as 51200.
                key.SetValue("EstimatedSize", (int)(new FileInfo(Paths.InstalledExe).Length / 1024), RegistryValueKind.DWord);
            }

            // Recreated whenever it is missing.
            if (!File.Exists(StartMenuShortcut))
            {
                Shortcut(StartMenuShortcut);
            }

            // Only on the first install, so a person who deletes it does not find it back.
            if (firstRun && !File.Exists(DesktopShortcut))
            {
                Shortcut(DesktopShortcut);
            }

            // On the first install, and again whenever it is already on, so the value points at
            // the running copy.
            if (firstRun || StartsWithWindows)
            {
                // Writes the running executable's path, which Register only reaches when running
                // from the install location.
                StartWithWindows(true);
            }

            Recovery.InstallWatchdog();
        }
        catch (Exception e)
        {
            // None of this is worth stopping start-up for; it is logged so a machine that never
            // gets registered says why.
            Log.Warn(Tag, "Could not register the app with Windows", e);
        }
    }

    public static bool StartsWithWindows
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
    }

    public static void StartWithWindows(bool on)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKey)!;
        if (on)
        {
            // Quoted because values here are read as a command line. Only this entry is ours to
            // remove: whatever else is there is left alone.
            key.SetValue(RunValue, $"\"{Paths.RunningExe}\"");
        }
        else
        {
            key.DeleteValue(RunValue, throwOnMissingValue: false);
        }
    }

    public static void Uninstall()
    {
        // The start-up entry and watchdog go first, so nothing restarts the app while its files
        // are removed.
        StartWithWindows(false);
        Recovery.RemoveWatchdog();
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        foreach (var shortcut in new[] { StartMenuShortcut, DesktopShortcut })
        {
            try
            {
                // A shortcut that is already gone does not throw.
                File.Delete(shortcut);
            }
            catch
            {
                // A shortcut that cannot be removed does not stop the rest of the uninstall.
            }
        }

        // Deferred: the running executable is inside the directory, so it is removed a few
        // seconds after this process has gone.
        Process.Start(new ProcessStartInfo("cmd.exe", $"/c ping 127.0.0.1 -n 4 > nul & rmdir /s /q \"{Paths.Root}\"")
        {
            CreateNoWindow = true,
            UseShellExecute = false,
            WindowStyle = ProcessWindowStyle.Hidden
        });
    }

    // Puts the previous build back if the one we are now running fails at startup.
    public static bool RollBack()
    {
        var current = Paths.RunningExe;
        var previous = current + ".old";
        // Without a ".old" there is nothing to return to, and the current build stays.
        if (!File.Exists(previous))
        {
            return false;
        }

        var failed = current + ".bad";
        // A ".bad" from an earlier rollback is cleared, since File.Move will not overwrite it. The
        // failed build is kept beside the restored one.
        File.Delete(failed);
        File.Move(current, failed);
        File.Move(previous, current);
        Start(current);
        return true;
    }

    public static void Start(string exe)
    {
        // Started directly rather than through the shell, with the take-over flag.
        Process.Start(new ProcessStartInfo(exe, TakeOverFlag) { UseShellExecute = false });
    }

    // Late binding through the WScript.Shell COM object.
    private static void Shortcut(string path)
    {
        // Throws when the ProgID is not registered; Register catches it along with the rest.
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell")
            ?? throw new InvalidOperationException("No WScript.Shell"))!;
        dynamic link = shell.CreateShortcut(path)!;
        link.TargetPath = Paths.InstalledExe;
        link.WorkingDirectory = Paths.Root;
        link.Description = "fastpos till";
        link.Save();
    }
}
