using Fast.Core.Util;

namespace Fast.Core.Data;

/// <summary>Machine-local settings. Deliberately not synced — each till has its own.</summary>
public sealed class AppSettings
{
    private readonly JsonFile<Model> _file;
    private Model _model;
    private readonly object _gate = new();

    public AppSettings(string dataDirectory)
    {
        _file = new JsonFile<Model>(Path.Combine(dataDirectory, "settings.json"));
        _model = _file.Load();
    }

    /// <summary>Lets a till point at a local or staging host without a rebuild.</summary>
    public string WebUrlOverride
    {
        get => _model.WebUrlOverride;
        // The value is stored trimmed. WebUrl uses it as written and does not normalise it the way
        // ApiBase is.
        set => Update(m => m.WebUrlOverride = value.Trim());
    }

    public bool ChecklistDone
    {
        get => _model.ChecklistDone;
        set => Update(m => m.ChecklistDone = value);
    }

    public bool Fullscreen
    {
        get => _model.Fullscreen;
        set => Update(m => m.Fullscreen = value);
    }

    /// <summary>On by default.</summary>
    public bool CallerIdEnabled
    {
        get => _model.CallerIdEnabled;
        set => Update(m => m.CallerIdEnabled = value);
    }

    /// <summary>Keeps the display awake while the app runs — a POS has no business sleeping mid-sale.</summary>
    public bool KeepScreenOn
    {
        get => _model.KeepScreenOn;
        set => Update(m => m.KeepScreenOn = value);
    }

    /// <summary>The caller-ID box's port; empty by default.</summary>
    public string CallerIdPort
    {
        get => _model.CallerIdPort;
        set => Update(m => m.CallerIdPort = value.Trim());
    }

    /// <summary>
    /// The URL the till loads: the override when someone pointed it elsewhere on this
    /// machine, otherwise wherever the paired device says to go.
    /// </summary>
    public string WebUrl(DeviceCredentials credentials)
        => string.IsNullOrWhiteSpace(WebUrlOverride) ? credentials.ApiBase : WebUrlOverride;

    public event Action? Changed;

    /// <summary>A small bag for settings stored on behalf of the web layer.</summary>
    public string? WebSetting(string key)
    {
        // An unknown key gives null.
        lock (_gate) return _model.Web.GetValueOrDefault(key);
    }

    public void PutWebSetting(string key, string value) => Update(m => m.Web[key] = value);

    /// <summary>A copy of everything the web app stored.</summary>
    public IReadOnlyDictionary<string, string> WebSettings()
    {
        // This returns a copy, so callers can enumerate it outside the lock while the web layer
        // keeps writing.
        lock (_gate) return new Dictionary<string, string>(_model.Web);
    }

    /// <summary>
    /// Every setter rewrites settings.json right away and raises Changed, even when the value is
    /// the same.
    /// </summary>
    private void Update(Action<Model> change)
    {
        lock (_gate)
        {
            change(_model);
            _file.Save(_model);
        }
        // Changed is raised after the lock is released, so a handler that blocks or takes other
        // locks does not hold up other callers.
        Changed?.Invoke();
    }

    public sealed class Model
    {
        public string WebUrlOverride { get; set; } = "";
        public bool ChecklistDone { get; set; }
        public bool Fullscreen { get; set; } = true;
        public bool CallerIdEnabled { get; set; } = true;
        public bool KeepScreenOn { get; set; } = true;
        public string CallerIdPort { get; set; } = "";
        public Dictionary<string, string> Web { get; set; } = new();
    }
}
