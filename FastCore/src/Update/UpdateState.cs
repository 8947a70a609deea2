using Fast.Core.Util;

namespace Fast.Core.Update;

// What has been tried on this machine, kept on disk: the install under way, and the builds that
// were started too often without proving themselves, so they are not offered again.
public sealed class UpdateState
{
    // Two goes, because one try that could not start may have been bad luck rather than what
    // will always be.
    public const int StartsBeforeRollBack = 2;

    /// <summary>
    /// Every call loads and saves the whole file, so state survives a restart between any two
    /// calls.
    /// </summary>
    readonly JsonFile<Model> _file;

    public UpdateState(string dataDirectory)
    {
        _file = new JsonFile<Model>(Path.Combine(dataDirectory, "update.json"));
    }

    public Model Current => _file.Load();

    // An install from one build to another is about to start.
    public void Begin(string from, string to)
    {
        var model = _file.Load();
        model.Pending = to;
        model.Previous = from;
        model.StartsWithoutProof = 0;
        _file.Save(model);
    }

    // Called as the program starts. A pending build that keeps starting without proving itself
    // is refused and rolled back.
    public StartDecision OnStart(string runningVersion)
    {
        var model = _file.Load();
        if (model.Pending is null) return StartDecision.Run;
        // Something other than the pending build is running, such as the previous one after a
        // rollback, so the pending install is dropped.
        if (model.Pending != runningVersion)
        {
            model.Pending = null;
            model.StartsWithoutProof = 0;
            _file.Save(model);
            return StartDecision.Run;
        }
        model.StartsWithoutProof++;
        // With StartsBeforeRollBack at 2, starts one and two run, and the third start without
        // Proven is refused.
        if (model.StartsWithoutProof > StartsBeforeRollBack)
        {
            if (!model.Refused.Contains(runningVersion)) model.Refused.Add(runningVersion);
            model.Pending = null;
            model.StartsWithoutProof = 0;
            _file.Save(model);
            return StartDecision.RollBack;
        }
        // Saved before the app runs, so a start that crashes still counts.
        _file.Save(model);
        return StartDecision.Run;
    }

    // The pending build has shown that it works: nothing is pending any more.
    public void Proven()
    {
        var model = _file.Load();
        if (model.Pending is null) return;
        model.Pending = null;
        model.StartsWithoutProof = 0;
        _file.Save(model);
    }

    // Whether this machine already failed to start on the version given, so it is not installed
    // again.
    public bool IsRefused(string version) => _file.Load().Refused.Contains(version);

    public sealed class Model
    {
        public string? Pending { get; set; }
        public string? Previous { get; set; }
        public int StartsWithoutProof { get; set; }
        public List<string> Refused { get; set; } = new();
    }
}
