using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json.Nodes;
using Fast.Core.Util;
using Fast.Core.Data;

namespace Fast.Windows;

/// <summary>
/// The ways garronor comes back if it gets closed or crashes: Restart Manager, a scheduled watchdog task, a relaunch
/// after a crash, and a watch on a window that has stopped answering.
/// </summary>
internal static class Recovery
{
    private const string Tag = "Recovery";

    /// <summary>What the scheduled task runs to check that everything is still there and put it back if it is not.</summary>
    public const string WatchdogFlag = "--watchdog";

    /// <summary>What starts garronor back up.</summary>
    public const string RestartFlag = "--restarted";

    /// <summary>The name the task keeps; removing it needs the same one.</summary>
    private const string TaskName = "garronor watchdog";

    /// <summary>
    /// Whether to leave garronor alone rather than start it back up. Set by anything that is closing the app on
    /// purpose. A crash or a window that stopped answering does not go through those and still comes back.
    /// </summary>
    public static volatile bool Closing;

    /// <summary>
    /// Two minutes at one probe every 5 s is 24 unanswered probes before the window counts as
    /// stuck.
    /// </summary>
    private static readonly TimeSpan StuckAfter = TimeSpan.FromMinutes(2);
    private static readonly TimeSpan PingEvery = TimeSpan.FromSeconds(5);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern int RegisterApplicationRestart(string? commandLine, int flags);

    /// <summary>
    /// RESTART_NO_PATCH: no restart when an update or patch closed the app.
    /// </summary>
    private const int RestartNoPatch = 0x4;

    /// <summary>
    /// RESTART_NO_REBOOT: no restart after a reboot. The watchdog task covers that case.
    /// </summary>
    private const int RestartNoReboot = 0x8;

    private static string ClosedByUserFile => Path.Combine(Paths.Data, "closed-by-user");

    /// <summary>
    /// What the watchdog task runs. Starts the installed app again unless it is running, is not installed, does not
    /// start with Windows, or was closed on purpose.
    /// </summary>
    public static int Watch(Mutex instance)
    {
        bool running;
        try
        {
            // Taking the mutex means no copy holds it. It is released at once, so the copy that
            // Start launches can take it.
            running = !instance.WaitOne(0);
            if (!running) instance.ReleaseMutex();
        }
        catch (AbandonedMutexException)
        {
            // A start died holding the mutex, so it is not running.
            instance.ReleaseMutex();
            running = false;
        }

        // The first reason that applies becomes the decision. Null means nothing holds it back, so
        // start it.
        var decision = running ? "running"
            : !Paths.IsInstalled ? "not installed"
            : !Install.StartsWithWindows ? "left closed: does not start with Windows"
            : File.Exists(ClosedByUserFile) ? "left closed: closed on purpose"
            : null;

        // "running" is written to the file but never logged, so the five-minute runs while the app
        // is open leave no trace in the log.
        if (decision is not null) { Note(decision, log: !running); return 0; }

        // Exit code 1 shows up as the task's last result when the start fails.
        try { Start(); Note("started it", log: true); return 0; }
        catch (Exception ex) { Note($"could not start it: {ex.Message}", log: true); return 1; }
    }

    private static string WatchdogFile => Path.Combine(Paths.Data, "watchdog.txt");

    /// <summary>
    /// The task runs every five minutes, so the log gets only a change of decision. The file always holds the latest.
    /// </summary>
    private static void Note(string decision, bool log)
    {
        try
        {
            // The file holds "<time> <decision>". Matching only on the ending " " + decision
            // treats the same decision at a different time as no change.
            var previous = File.Exists(WatchdogFile) ? File.ReadAllText(WatchdogFile) : "";
            Directory.CreateDirectory(Paths.Data);
            File.WriteAllText(WatchdogFile, $"{DateTimeOffset.UtcNow:O} {decision}");
            if (!log || previous.EndsWith(" " + decision, StringComparison.Ordinal)) return;

            // The watchdog process is short-lived and has not set up the log, so it sets it up
            // here and flushes it before exiting.
            Log.Init(Paths.Logs);
            Log.Info(Tag, $"Watchdog: {decision}");
            Log.Flush(TimeSpan.FromSeconds(2));
        }
        catch { }
    }

    /// <summary>Whether it will come back if it is closed, for the status report.</summary>
    public static JsonObject Report()
    {
        var report = new JsonObject
        {
            ["startsWithWindows"] = Install.StartsWithWindows,
            ["watchdogTask"] = TaskInstalled(),
        };
        try
        {
            // Splitting at the first space only keeps spaces inside the decision, as in "<time>
            // left closed: closed on purpose". A missing file lands in the catch as "never".
            var parts = File.ReadAllText(WatchdogFile).Split(' ', 2);
            if (parts is [var at, var decision]) { report["watchdogLastRun"] = at; report["watchdogDecision"] = decision; }
        }
        catch { report["watchdogLastRun"] = "never"; }
        return report;
    }

    private static bool TaskInstalled()
    {
        // schtasks /Query exits with 0 only when a task of that name exists.
        try { return Schtasks($"/Query /TN \"{TaskName}\"").Exit == 0; }
        catch { return false; }
    }

    /// <remarks>Starting it has to mean wanting it back, even before the watchdog has run again.</remarks>
    public static void Opened()
    {
        // File.Delete does not throw for a missing file. Any other failure is ignored so that
        // starting never fails on it.
        try { File.Delete(ClosedByUserFile); } catch { }
    }

    /// <summary>Called before closing, so the watchdog does not open it back up a moment later.</summary>
    public static void ClosedByUser()
    {
        try { Directory.CreateDirectory(Paths.Data); File.WriteAllText(ClosedByUserFile, DateTimeOffset.UtcNow.ToString("O")); }
        catch (Exception ex) { Log.Warn(Tag, "Could not note the close", ex); }
    }

    /// <summary>
    /// Ask Windows to start garronor again if it crashes or hangs, but not after a patch or a reboot. The watchdog
    /// task covers the rest.
    /// </summary>
    public static void RegisterWithWindows()
    {
        try
        {
            // The return value is an HRESULT, where 0 means success. Only the arguments are
            // passed; Windows starts the same executable again.
            var hr = RegisterApplicationRestart(RestartArguments, RestartNoPatch | RestartNoReboot);
            if (hr != 0) Log.Warn(Tag, $"RegisterApplicationRestart returned {hr:x}");
        }
        catch (Exception ex) { Log.Warn(Tag, "Could not register for restart", ex); }
    }

    /// <summary>
    /// Starts a fresh copy, unless the app is closing on purpose or has restarted too often. True only if that copy
    /// started.
    /// </summary>
    public static bool Relaunch(string why)
    {
        // Closing is checked first, so an exception thrown while closing on purpose does not bring
        // the app back.
        if (Closing) return false;

        // Too many restarts in a short time means a loop; the watchdog task tries again later.
        if (!new CrashHistory(Paths.Data).TryRestart())
        {
            // The flush is needed because the caller may be a process that is about to terminate.
            Log.Error(Tag, $"Not restarting after {why}: too many restarts in the last few minutes, the watchdog will try later");
            Log.Flush(TimeSpan.FromSeconds(2));
            return false;
        }

        Log.Warn(Tag, $"Restarting after {why}");
        Log.Flush(TimeSpan.FromSeconds(2));
        // The new copy gets --restarted, so it waits up to 60 s for this copy's lock instead of
        // deferring to it.
        try { Start(); return true; }
        catch (Exception ex)
        {
            Log.Error(Tag, "Could not start a fresh copy", ex);
            Log.Flush(TimeSpan.FromSeconds(1));
            return false;
        }
    }

    /// <summary>
    /// A window that has stopped answering for two minutes means the copy that holds the lock is stuck, so a fresh
    /// copy is started and this one kills itself. The lock goes with it.
    /// </summary>
    public static void WatchUiThread(Control window)
    {
        // Starting at now means the first two minutes count from when the watch begins. The value
        // is a long shared between threads, so it is only read and written through Interlocked.
        var answeredAt = Stopwatch.GetTimestamp();
        var watcher = new Thread(() =>
        {
            var last = Stopwatch.GetTimestamp();
            while (!window.IsDisposed)
            {
                Thread.Sleep(PingEvery);
                var driftAt = Stopwatch.GetTimestamp();
                // Several waits stopped together is the machine waking from sleep. The process slept too, so its windows
                // keep the answer they had, and the next probe decides whether anything was actually wrong.
                if (Stopwatch.GetElapsedTime(last, driftAt) > PingEvery * 6) Interlocked.Exchange(ref answeredAt, driftAt);
                last = driftAt;
                try
                {
                    // BeginInvoke needs a window handle. Until one exists, no probe is posted.
                    if (window.IsHandleCreated)
                        window.BeginInvoke(() => Interlocked.Exchange(ref answeredAt, Stopwatch.GetTimestamp()));
                }
                catch (InvalidOperationException) { break; } // closed between the check and the call
                // A probe posted just now counts only after the UI thread runs it, so a healthy
                // window always reads at most one ping old.
                if (Stopwatch.GetElapsedTime(Interlocked.Read(ref answeredAt), driftAt) < StuckAfter) continue;

                Log.Error(Tag, $"The window has not answered for {StuckAfter.TotalMinutes:0} minutes");
                // Relaunch comes first and the kill second. The kill abandons the mutex, which the
                // new copy's Acquire accepts as owned. The kill happens even if Relaunch declined;
                // the watchdog task tries again later.
                Relaunch("a stuck window");
                Process.GetCurrentProcess().Kill();
            }
        }) { IsBackground = true, Name = "ui-watch" };
        watcher.Start();
    }

    // --- the watchdog --------------------------------------------------------------------------------------

    /// <summary>Creates the scheduled task that checks every five minutes.</summary>
    /// <remarks>Off the UI thread because schtasks takes real seconds.</remarks>
    public static void InstallWatchdog()
    {
        // This is fire-and-forget. Every failure is logged inside, and nothing waits for the
        // result.
        Task.Run(() =>
        {
            var file = Path.Combine(Paths.Data, "watchdog-task.xml");
            try
            {
                Directory.CreateDirectory(Paths.Data);
                // UnicodeEncoding writes UTF-16 with a byte order mark, which matches the encoding
                // declared in the XML.
                File.WriteAllText(file, TaskXml(Paths.InstalledExe), new UnicodeEncoding());
                // /F replaces an existing task of the same name, so installing again refreshes the
                // path it runs.
                var (code, output) = Schtasks($"/Create /TN \"{TaskName}\" /XML \"{file}\" /F");
                if (code != 0) Log.Warn(Tag, $"Could not create the watchdog task ({code}): {output}");
            }
            catch (Exception ex) { Log.Warn(Tag, "Could not create the watchdog task", ex); }
            finally { try { File.Delete(file); } catch { } }
        });
    }

    /// <summary>On uninstall.</summary>
    public static void RemoveWatchdog()
    {
        try { Schtasks($"/Delete /TN \"{TaskName}\" /F"); }
        catch (Exception ex) { Log.Warn(Tag, "Could not remove the watchdog task", ex); }
    }

    /// <summary>
    /// A copy running outside the installed folder restarts with --portable, so the restart does
    /// not try to move it into place.
    /// </summary>
    private static string RestartArguments => !Paths.IsInstalled ? $"{RestartFlag} --portable" : RestartFlag;

    private static void Start()
    {
        // This relaunches the file that is actually running. Under the watchdog, that is the
        // installed file the task points at.
        Process.Start(new ProcessStartInfo(Paths.RunningExe, RestartArguments) { UseShellExecute = false });
    }

    /// <summary>Exit code, then the output.</summary>
    private static (int Exit, string Output) Schtasks(string arguments)
    {
        var info = new ProcessStartInfo("schtasks.exe", arguments)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var process = Process.Start(info)!;
        var output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
        if (!process.WaitForExit(15_000)) process.Kill();
        return (process.ExitCode, output.Trim());
    }

    /// <summary>
    /// Runs as the signed-in user, interactively and with least privilege, every five minutes at low priority and
    /// for at most a minute.
    /// </summary>
    private static string TaskXml(string exe)
    {
        // The account name goes into XML, so characters such as & or < are escaped first.
        var account = System.Security.SecurityElement.Escape(WindowsIdentity.GetCurrent().Name);
        // IgnoreNew skips a run while the last one is still going, and PT1M with
        // AllowHardTerminate ends one that hangs. InteractiveToken runs it only while the user is
        // signed in, so the app opens on their desktop.
        return
            $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <RegistrationInfo>
                <Description>Opens garronor again if it stopped. Does nothing while it is open or after it was closed on purpose.</Description>
              </RegistrationInfo>
              <Triggers>
                <TimeTrigger>
                  <Repetition>
                    <Interval>PT5M</Interval>
                    <StopAtDurationEnd>false</StopAtDurationEnd>
                  </Repetition>
                  <StartBoundary>2026-01-01T00:00:00</StartBoundary>
                  <Enabled>true</Enabled>
                </TimeTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{account}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>LeastPrivilege</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <AllowHardTerminate>true</AllowHardTerminate>
                <StartWhenAvailable>false</StartWhenAvailable>
                <RunOnlyIfNetworkAvailable>false</RunOnlyIfNetworkAvailable>
                <IdleSettings>
                  <StopOnIdleEnd>false</StopOnIdleEnd>
                  <RestartOnIdle>false</RestartOnIdle>
                </IdleSettings>
                <AllowStartOnDemand>true</AllowStartOnDemand>
                <Enabled>true</Enabled>
                <Hidden>false</Hidden>
                <RunOnlyIfIdle>false</RunOnlyIfIdle>
                <WakeToRun>false</WakeToRun>
                <ExecutionTimeLimit>PT1M</ExecutionTimeLimit>
                <Priority>7</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{System.Security.SecurityElement.Escape(exe)}</Command>
                  <Arguments>{WatchdogFlag}</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
    }
}
