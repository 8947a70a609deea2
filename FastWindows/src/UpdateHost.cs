using System.Reflection;
using Fast.Core.Update;
using Fast.Core.Util;

namespace Fast.Windows;

// Applies a verified build by swapping the files and starting the new copy.
//
// The running executable cannot be overwritten while it runs, so it is moved aside to ".old" and
// the new build is copied into its place; [Install.RollBack] can put the ".old" back.
//
// Safe to call again for the same version: the swap is done only once, and a later call only
// restarts.
internal sealed class UpdateHost : IUpdateHost
{
    private const string Tag = "Update";
    private readonly Action _quit;

    /// <summary>
    /// Held in memory only, so a new process always swaps again.
    /// </summary>
    private string? _swappedIn;

    public UpdateHost(Action quit)
    {
        _quit = quit;
    }

    public TimeSpan IdleFor => Native.IdleFor();

    // Loads every referenced assembly before the files are moved, so this process no longer
    // needs to read them once its executable has been moved aside.
    static void Preload()
    {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var queue = new Queue<Assembly>();
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Keyed by simple name, case-insensitive. A reference that fails to load is still
            // marked seen, so it is not tried again.
            if (seen.Add(assembly.GetName().Name ?? ""))
            {
                queue.Enqueue(assembly);
            }
        }

        while (queue.TryDequeue(out var assembly))
        {
            foreach (var name in assembly.GetReferencedAssemblies())
            {
                if (seen.Add(name.Name ?? ""))
                {
                    try { queue.Enqueue(Assembly.Load(name)); } catch { }
                }
            }
        }

        Log.Info(Tag, $"Loaded {seen.Count} assemblies before the swap");
    }

    public async Task Apply(string stagedPath, string version)
    {
        var exe = Paths.RunningExe;
        var previous = exe + ".old";

        // Once this version has been swapped in, a later call only restarts.
        if (_swappedIn != version)
        {
            try
            {
                // Before the move, so nothing has changed yet if this fails.
                Preload();

                // A stale .old from an earlier update would make File.Move refuse.
                if (File.Exists(previous))
                {
                    File.Delete(previous);
                }
                File.Move(exe, previous);

                // Copied rather than moved, so the staged file is left intact; if the copy fails
                // the running copy is put back.
                try
                {
                    File.Copy(stagedPath, exe);
                }
                catch
                {
                    File.Move(previous, exe);
                    throw;
                }

                _swappedIn = version;
                Log.Info(Tag, "Swapped in " + version + ", restarting");
            }
            catch (Exception e)
            {
                // A failed swap is logged and this copy keeps running; no restart is tried.
                Log.Warn(Tag, "Could not swap in " + version, e);
                return;
            }
        }

        // This copy closes only once the new one has started; a failed start is retried, and
        // this copy keeps running meanwhile.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            Exception? startFailure = null;
            try
            {
                Install.Start(exe);
            }
            catch (Exception e)
            {
                startFailure = e;
            }

            if (startFailure == null)
            {
                try
                {
                    _quit();
                }
                catch (Exception e)
                {
                    Log.Error(Tag, "Could not close for the restart", e);
                    Log.Flush(TimeSpan.FromSeconds(2));
                    // The new copy has already started, so this one exits anyway, after giving the
                    // log up to two seconds to flush.
                    Environment.Exit(0);
                }

                return;
            }

            Log.Error(Tag, $"Could not start {version} (try {attempt})", startFailure);
            await Task.Delay(TimeSpan.FromSeconds(3 * attempt));
        }
    }
}
