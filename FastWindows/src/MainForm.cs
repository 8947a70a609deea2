using System.Text.Json;
using System.Text.Json.Nodes;
using Fast.Core.Bridge;
using Fast.Core.Setup;
using Fast.Core.Util;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Fast.Windows;

/// <summary>
/// The till's one window: the POS page in WebView2, and the setup page shipped inside the program,
/// with the bridges each of them talks to.
/// </summary>
internal sealed class MainForm : Form, IBridgeHost
{
    private new const string Tag = "Window";
    /// <summary>The setup page is served from inside the program under this made-up origin.</summary>
    private const string SetupOrigin = "https://setup.garronor.invalid/";

    private readonly Services _services;
    private readonly bool _devTools;
    private readonly WebView2 _web = new() { Dock = DockStyle.Fill };
    private readonly NativeBridge _bridge;
    private readonly SetupApi _setup;
    private readonly SpeechBridge _speech;

    private bool _closingForApp;
    private bool _proven;
    private volatile bool _capturable;
    private volatile string? _currentUrl;

    public MainForm(Services services, bool devTools)
    {
        _services = services;
        _devTools = devTools;
        Text = "garronor";
        Icon = Icon.ExtractAssociatedIcon(Paths.RunningExe);
        MinimumSize = new Size(800, 600);
        Controls.Add(_web);

        _bridge = new NativeBridge(services.Credentials, services.Settings, services.Printers, services.PrintService, services.Pairing, this);
        _setup = new SetupApi(services.Credentials, services.Settings, services.Printers, services.Sync, services.PrintService,
            services.Pairing, services.Agent, services.Platform);
        _speech = new SpeechBridge(message => RunOnUi(() => _web.CoreWebView2?.PostWebMessageAsJson(message.ToJsonString())));
        services.Support.Shell = new SupportShell(this);
        services.Support.Desktop = new DesktopControl(this);

        _bridge.SnapshotChanged += () => RunOnUi(SendSnapshot);
        services.Settings.Changed += () => RunOnUi(ApplySettings);
        services.Platform.CloseRequested += () => RunOnUi(() =>
        {
            services.Settings.ChecklistDone = true;
            ShowPos();
        });
        services.Platform.UpdateChanged += () => RunOnUi(() =>
        {
            if (ShowingSetup) _web.CoreWebView2?.PostWebMessageAsJson("""{"type":"setup-changed"}""");
        });

        Resize += (_, _) => NoteCapturable();
        VisibleChanged += (_, _) => NoteCapturable();
        Load += async (_, _) => await Start();
        ApplySettings();
    }

    /// <summary>Shown, not minimised, with a page in it: what a screenshot of the window needs.</summary>
    public bool IsCapturable => _capturable && _web.CoreWebView2 is not null;

    public string? CurrentUrl => _currentUrl;

    /// <summary>Kept in a field because the support agent asks from other threads.</summary>
    private void NoteCapturable() => _capturable = Visible && WindowState != FormWindowState.Minimized;

    private bool ShowingSetup => _currentUrl?.StartsWith(SetupOrigin, StringComparison.Ordinal) == true;

    /// <summary>Closes for the program (an update, uninstalling, the quit signal), which is not the shop closing it.</summary>
    public void CloseForApp()
    {
        _closingForApp = true;
        Recovery.Closing = true;
        Close();
    }

    public void BringForward() => RunOnUi(() =>
    {
        if (WindowState == FormWindowState.Minimized) WindowState = _services.Settings.Fullscreen ? FormWindowState.Maximized : FormWindowState.Normal;
        Show();
        Activate();
    });

    /// <summary>
    /// Runs on the UI thread, from whichever thread asks; nothing before the window has a handle,
    /// when there is neither a thread to reach nor a page to change, or once it is gone.
    /// </summary>
    public void RunOnUi(Action action)
    {
        if (IsDisposed || !IsHandleCreated) return;
        if (!InvokeRequired)
        {
            action();
            return;
        }
        try { BeginInvoke(action); }
        catch (InvalidOperationException) { }
    }

    public Task OnUi(Func<CoreWebView2, Task> action) => OnUi<bool>(async core =>
    {
        await action(core);
        return true;
    });

    /// <summary>Runs against the page on the UI thread; default while there is no page yet.</summary>
    public Task<T?> OnUi<T>(Func<CoreWebView2, Task<T>> action)
    {
        if (IsDisposed || !IsHandleCreated) return Task.FromResult<T?>(default);
        var done = new TaskCompletionSource<T?>(TaskCreationOptions.RunContinuationsAsynchronously);
        RunOnUi(async () =>
        {
            try { done.TrySetResult(_web.CoreWebView2 is { } core ? await action(core) : default); }
            catch (Exception error) { done.TrySetException(error); }
        });
        return done.Task;
    }

    public void Dispatch(string eventName, JsonObject? detail) => RunOnUi(() =>
        _web.CoreWebView2?.ExecuteScriptAsync(
            $"window.dispatchEvent(new CustomEvent({JsonSerializer.Serialize(eventName)}, {{ detail: {detail?.ToJsonString() ?? "null"} }}))"));

    public void OpenSettings(SettingsRoute route) => RunOnUi(() => ShowSetup(route));

    private async Task Start()
    {
        try
        {
            var environment = await CoreWebView2Environment.CreateAsync(null, Paths.WebView);
            await _web.EnsureCoreWebView2Async(environment);
        }
        catch (Exception error)
        {
            Log.Error(Tag, "WebView2 could not start", error);
            MessageBox.Show(this, "This computer needs the Microsoft Edge WebView2 Runtime. Install it, then open garronor again.",
                "garronor", MessageBoxButtons.OK, MessageBoxIcon.Error);
            CloseForApp();
            return;
        }
        var core = _web.CoreWebView2;
        core.Settings.AreDevToolsEnabled = _devTools;
        core.Settings.AreDefaultContextMenusEnabled = _devTools;
        core.Settings.IsStatusBarEnabled = false;
        core.AddWebResourceRequestedFilter(SetupOrigin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += ServeSetup;
        core.SourceChanged += (_, _) => _currentUrl = core.Source;
        core.NavigationCompleted += OnNavigated;
        core.WebMessageReceived += OnMessage;
        NoteCapturable();

        if (!_services.Credentials.IsPaired || !_services.Settings.ChecklistDone) ShowSetup(_services.Credentials.IsPaired ? SettingsRoute.Printers : SettingsRoute.Pairing);
        else ShowPos();
    }

    private void ShowPos() => _web.CoreWebView2?.Navigate(_services.Settings.WebUrl(_services.Credentials));

    private void ShowSetup(SettingsRoute route) =>
        _web.CoreWebView2?.Navigate(SetupOrigin + "setup.html#" + route.ToString().ToLowerInvariant());

    private void ServeSetup(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var page = typeof(MainForm).Assembly.GetManifestResourceStream("setup.html");
        e.Response = page is null
            ? _web.CoreWebView2.Environment.CreateWebResourceResponse(null, 404, "Not Found", "")
            : _web.CoreWebView2.Environment.CreateWebResourceResponse(page, 200, "OK", "Content-Type: text/html; charset=utf-8");
    }

    private void OnNavigated(object? sender, CoreWebView2NavigationCompletedEventArgs e)
    {
        if (!e.IsSuccess) Log.Warn(Tag, $"The page did not load: {e.WebErrorStatus}");
        // The first page that loads shows this build works, so an update is kept.
        if (e.IsSuccess && !_proven)
        {
            _proven = true;
            _services.UpdateState.Proven();
        }
        if (!ShowingSetup) SendSnapshot();
    }

    private void SendSnapshot()
    {
        if (!ShowingSetup) Dispatch("fast-snapshot", _bridge.Snapshot());
    }

    private async void OnMessage(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            if (JsonNode.Parse(e.WebMessageAsJson) is not JsonObject message) return;
            switch (message["type"]?.GetValue<string>())
            {
                case "setup":
                    // The setup page alone may ask these, and only while it is the page showing.
                    if (e.Source.StartsWith(SetupOrigin, StringComparison.Ordinal) && ShowingSetup) await AnswerSetup(message);
                    break;
                case "speech":
                    await _speech.Handle(message);
                    break;
                default:
                    await _bridge.Handle(message.ToJsonString());
                    break;
            }
        }
        catch (Exception error)
        {
            Log.Error(Tag, "Page message failed", error);
        }
    }

    private async Task AnswerSetup(JsonObject message)
    {
        var answer = new JsonObject { ["type"] = "setup", ["id"] = message["id"]?.DeepClone() };
        try
        {
            answer["result"] = await _setup.Call(message["method"]?.GetValue<string>() ?? "", message["input"]?.DeepClone());
            answer["ok"] = true;
        }
        catch (SetupException error)
        {
            answer["ok"] = false;
            answer["error"] = error.Message;
        }
        catch (Exception error)
        {
            Log.Warn(Tag, "Setup request failed", error);
            answer["ok"] = false;
            answer["error"] = Log.Describe(error);
        }
        // Answered on the UI thread, which a long request may have left.
        RunOnUi(() => _web.CoreWebView2?.PostWebMessageAsJson(answer.ToJsonString()));
    }

    /// <summary>Fullscreen is borderless and maximised; keep-awake holds while the window does.</summary>
    private void ApplySettings()
    {
        var fullscreen = _services.Settings.Fullscreen;
        FormBorderStyle = fullscreen ? FormBorderStyle.None : FormBorderStyle.Sizable;
        WindowState = fullscreen ? FormWindowState.Maximized : FormWindowState.Normal;
        Native.KeepScreenOn(_services.Settings.KeepScreenOn);
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Closed by hand is closed on purpose: neither a relaunch nor the watchdog brings it back.
        if (!_closingForApp && e.CloseReason == CloseReason.UserClosing)
        {
            Recovery.Closing = true;
            Recovery.ClosedByUser();
        }
        Native.KeepScreenOn(false);
        base.OnFormClosing(e);
    }
}
