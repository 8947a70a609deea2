/*
 * Starts the Windows app as one copy per session, using a named mutex as the lock, and sends
 * flagged runs to the uninstall, watchdog or restart paths before anything else. Once this copy
 * holds the lock it logs, runs the install and rollback steps that may end it early, and then
 * builds the core services and the main form. Two named events let later copies bring the window
 * forward or ask it to quit, and a background thread waits on both. After the form closes it gives
 * the agent a few seconds to stop, flushes the log and releases the lock.
 */
using Fast.Core;
using Fast.Core.Agent;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Printing;
using Fast.Core.Support;
using Fast.Core.Update;
using Fast.Core.Util;
using Fast.Windows.CallerId;

namespace Fast.Windows;

internal static class Program
{
    private const string Tag = "App";
    private const string InstanceName = @"Local\garronor-single-instance";
    private const string ShowName = @"Local\garronor-show";
    private const string QuitName = @"Local\garronor-quit";

    private static readonly TimeSpan TakeOverWait = TimeSpan.FromSeconds(20);
    private static readonly TimeSpan RestartWait = TimeSpan.FromSeconds(60);

    private static readonly TimeSpan UpdateTick = TimeSpan.FromMinutes(1);

    [STAThread]
    private static int Main(string[] args)
    {
        // Created unowned, so no path holds the lock until Acquire succeeds, and the ReleaseMutex
        // calls below run only after that.
        using var instanceLock = new Mutex(initiallyOwned: false, InstanceName);
        if (args.Contains(Install.UninstallFlag)) return Uninstall(instanceLock);

        if (args.Contains(Recovery.WatchdogFlag)) return Recovery.Watch(instanceLock);

        var restart = args.Contains(Recovery.RestartFlag);
        // A copy started with the restart flag waits up to 60 seconds for the copy that is
        // quitting to let go, a take-over waits 20, and a plain second launch waits zero so it
        // returns at once.
        var wait = restart ? RestartWait : args.Contains(Install.TakeOverFlag) ? TakeOverWait : TimeSpan.Zero;
        if (!Acquire(instanceLock, wait))
        {
            // Only clicking the icon can ask for the window to come back to the front. Restarting must not, or
            // the copy that is quitting opens the one starting up.
            if (!restart && EventWaitHandle.TryOpenExisting(ShowName, out var existing)) existing.Set();
            return 0;
        }

        Log.Init(Paths.Logs);
        Log.Info(Tag, $"garronor {AppInfo.Version} starting from {Paths.RunningExe}{(restart ? " after a restart" : "")}");
        Recovery.Opened();
        AppInfo.Model = WindowsPlatform.Model();
        var state = new UpdateState(Paths.Data);

        try
        {
            // A true result means this copy has just been moved into place, so it drops the lock
            // and exits. The portable flag, which the restart arguments add when not running from
            // the installed path, skips the move.
            if (!args.Contains("--portable") && Install.MoveIntoPlace()) { instanceLock.ReleaseMutex(); return 0; }
            if (state.OnStart(AppInfo.Version) == StartDecision.RollBack && Install.RollBack())
            {
                Log.Warn(Tag, $"{AppInfo.Version} did not prove itself, rolled back");
                instanceLock.ReleaseMutex();
                return 0;
            }
        }
        catch (Exception ex) { Log.Warn(Tag, "Install step failed, running from here", ex); }

        Install.Register();
        Recovery.RegisterWithWindows();
        ApplicationConfiguration.Initialize();

        // Without this a control throwing on the UI thread ends the app with no trace in the log.
        Application.ThreadException += (_, e) => Log.Error(Tag, "UI thread error", e.Exception);
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            Log.Error(Tag, "Unhandled error", e.ExceptionObject as Exception);
            // Only a terminating error relaunches, so errors the runtime survives never start a
            // second copy.
            if (e.IsTerminating) Recovery.Relaunch("a crash");
        };
        TaskScheduler.UnobservedTaskException += (_, e) => { Log.Warn(Tag, "Background task error", e.Exception); e.SetObserved(); };

        // Declared before the updater so its close callback can capture the form, which is
        // assigned further down; the null check covers a callback that comes earlier.
        MainForm? form = null;
        var credentials = new DeviceCredentials(Paths.Data);
        var settings = new AppSettings(Paths.Data);
        var printers = new PrinterRepository(Paths.Data);
        var api = new FastApi(new TrpcClient(credentials), credentials);
        var sync = new PrinterSync(printers, api, credentials);
        var printService = new PrintService(new WindowsConnections());
        var pairing = new Pairing(api, credentials, printers);
        var jobLedger = new JobLedger(Paths.Data);
        var queue = new JobQueue(jobLedger, printers, printService, api);
        var support = new SupportAgent(api, printers, sync, printService, jobLedger);
        var artech = new ArtechHidReader(api, settings);
        var serialCallerId = new SerialCallerIdReader(api, settings);
        var ethernetCallerId = new EthernetLinkReader(api, settings);
        var agent = new PrintAgent(credentials, api, sync, queue, pairing,
            [artech, serialCallerId, ethernetCallerId], support);
        var updater = new Updater(Paths.Data, state, jobLedger, new UpdateHost(() =>
        {
            form?.BeginInvoke(() => form.CloseForApp());
        }), null, null, null, null, "https://updates.example/downloads/windows/latest.json");
        support.Updater = updater;
        support.AddStatus = status => status["recovery"] = Recovery.Report();
        var platform = new WindowsPlatform(settings, updater, () =>
            artech.Device ?? serialCallerId.Device ?? ethernetCallerId.Device);

        form = new MainForm(new Services(credentials, settings, printers, sync, printService, pairing, agent, support, state, platform),
            devTools: args.Contains("--devtools"));

        // Auto-reset, so each Set wakes one wait and the event clears itself, and one click brings
        // the window forward once.
        using var show = new EventWaitHandle(false, EventResetMode.AutoReset, ShowName);
        using var quit = new EventWaitHandle(false, EventResetMode.AutoReset, QuitName);
        var signals = new Thread(() =>
        {
            var both = new WaitHandle[] { show, quit };
            while (true)
            {
                // WaitAny returns 0 for show and 1 for quit, matching the order of the array.
                if (WaitHandle.WaitAny(both) is 0) form.BringForward();
                else form.BeginInvoke(() => form.CloseForApp());
            }
        }) { IsBackground = true };
        signals.Start();

        agent.Start();
        Recovery.WatchUiThread(form);
        // The first update check runs one minute after start, then once a minute until the timer
        // is disposed at exit.
        using var updateRunner = new System.Threading.Timer(_ => updater.Tick(), null, UpdateTick, UpdateTick);

        Application.Run(form);

        Log.Info(Tag, "Closing");
        // Stop runs on a pool thread with a four-second cap, so a stop that hangs cannot hold up
        // the exit; a timeout just moves on.
        try { Task.Run(() => agent.Stop(true)).Wait(TimeSpan.FromSeconds(4)); }
        catch (Exception ex) { Log.Warn(Tag, "Agent did not stop cleanly", ex); }
        Log.Flush(TimeSpan.FromSeconds(2));
        // A mutex belongs to the thread that acquired it, so this has to run on the thread that
        // ran Main.
        instanceLock.ReleaseMutex();
        return 0;
    }

    /// <summary>
    /// Returns 1 if the user cancels. Otherwise it asks a running copy to quit, waits up to 20
    /// seconds for the lock, and uninstalls whether or not the lock came free.
    /// </summary>
    private static int Uninstall(Mutex instance)
    {
        ApplicationConfiguration.Initialize();
        if (MessageBox.Show(
                "Remove garronor from this computer? It stops printing here, and the printers set up on this computer are removed with it.",
                "garronor", MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK)
            return 1;

        if (EventWaitHandle.TryOpenExisting(QuitName, out var quit)) quit.Set();
        Acquire(instance, TakeOverWait);
        Install.Uninstall();
        return 0;
    }

    /// <summary>Waiting is understood. An abandoned mutex means we now own it and must release it, exactly once.</summary>
    private static bool Acquire(Mutex mutex, TimeSpan wait)
    {
        try { return mutex.WaitOne(wait); }
        catch (AbandonedMutexException) { return true; }
    }
}
