using System.Globalization;
using System.Text.Json.Nodes;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Printing;
using Fast.Core.Update;
using Fast.Core.Util;

namespace Fast.Core.Support;

/// <summary>
/// Carries out what the support desk asks of this computer: the commands it queues on the
/// server, and the input it sends while it watches a live view.
/// </summary>
public sealed class SupportAgent
{
    private const string Tag = "Support";
    private const int DefaultMaxEdge = 1280;
    private const int DefaultMaxBytes = 122_880;
    private static readonly TimeSpan FrameEvery = TimeSpan.FromSeconds(1);

    private readonly FastApi _api;
    private readonly PrinterRepository _printers;
    private readonly PrinterSync _sync;
    private readonly PrintService _printService;
    private readonly JobLedger _jobs;
    private readonly SemaphoreSlim _polling = new(1, 1);

    /// <summary>The screen a live session shows and plays input on; null while none runs.</summary>
    private volatile LiveTarget? _live;

    public SupportAgent(FastApi api, PrinterRepository printers, PrinterSync sync, PrintService printService, JobLedger jobs)
    {
        _api = api;
        _printers = printers;
        _sync = sync;
        _printService = printService;
        _jobs = jobs;
    }

    public Updater? Updater { get; set; }

    /// <summary>Adds what only the shell knows to the status answer.</summary>
    public Action<JsonObject>? AddStatus { get; set; }

    public ISupportShell? Shell { get; set; }

    public ISystemControl? Desktop { get; set; }

    /// <summary>Answers every command the server holds for this computer, one poll at a time.</summary>
    public async Task Poll()
    {
        await _polling.WaitAsync();
        try
        {
            foreach (var command in await _api.PendingSupport())
                await Answer(command);
        }
        finally
        {
            _polling.Release();
        }
    }

    private async Task Answer(SupportCommand command)
    {
        bool ok;
        JsonObject? result = null;
        string? error = null;
        try
        {
            if (IsPast(command.ExpiresAt)) (ok, error) = (false, "Expired");
            else (ok, result, error) = await Run(command);
        }
        catch (Exception failure)
        {
            Log.Warn(Tag, $"{command.Command} failed", failure);
            (ok, result, error) = (false, null, Log.Describe(failure));
        }
        await _api.CompleteSupport(command.Id, ok, result, error);
        // A live view starts once the server knows the command was taken.
        if (ok && command.Command == "live") StartLive(command.Args);
    }

    private async Task<(bool, JsonObject?, string?)> Run(SupportCommand command)
    {
        switch (command.Command)
        {
            case "status":
                return (true, Status(), null);
            case "live":
                // Checked now, so a shell without a screen answers the command rather than the view.
                _ = Target(command.Args);
                return (true, new JsonObject(), null);
            case "reload":
                await RequireShell().Reload();
                return (true, new JsonObject(), null);
            case "clearCache":
                await RequireShell().ClearCache();
                return (true, new JsonObject(), null);
            case "pageUpdate":
                await RequireShell().ApplyPageUpdate();
                return (true, new JsonObject(), null);
            case "update":
                var answer = await (Updater ?? throw new InvalidOperationException("Updates are not set up")).UpdateNow();
                return (answer.Ok, new JsonObject { ["message"] = answer.Message }, null);
            case "syncPrinters":
                return (await _sync.Pull(), new JsonObject(), null);
            case "testPrint":
                var id = command.Args?["printerId"]?.GetValue<long>() ?? 0;
                var printer = _printers.GetById(id) ?? throw new InvalidOperationException($"No printer {id} on this computer");
                var printed = await _printService.PrintTest(printer);
                return (printed.Ok, new JsonObject { ["message"] = printed.Message }, null);
            default:
                return (false, null, "Unknown command " + command.Command);
        }
    }

    private JsonObject Status()
    {
        var status = new JsonObject
        {
            ["version"] = AppInfo.Version,
            ["url"] = Shell?.CurrentUrl,
            ["printers"] = new JsonArray(_printers.All().Select(p => (JsonNode?)new JsonObject
            {
                ["id"] = p.Id,
                ["serverId"] = p.ServerId,
                ["name"] = p.Name,
                ["transport"] = p.Transport.ToString(),
                ["identifier"] = p.Identifier,
                ["enabled"] = p.Enabled,
                ["isDefault"] = p.IsDefault,
            }).ToArray()),
            ["queued"] = _jobs.QueuedCount(),
            ["failed"] = _jobs.FailedCount(),
            ["latestFailures"] = new JsonObject(_jobs.LatestFailures()
                .Select(f => KeyValuePair.Create(f.Key.ToString(CultureInfo.InvariantCulture), (JsonNode?)f.Value))),
            ["update"] = Updater?.Status(),
        };
        AddStatus?.Invoke(status);
        return status;
    }

    /// <summary>
    /// Sends frames until the server says nobody is watching. A second live command while one
    /// runs moves the view to the screen it names.
    /// </summary>
    private void StartLive(JsonObject? args)
    {
        // The limits go with the screen, so a second live takes its own along with it.
        var target = Target(args) with
        {
            MaxEdge = args?["maxEdge"]?.GetValue<int>() ?? DefaultMaxEdge,
            MaxBytes = args?["maxBytes"]?.GetValue<int>() ?? DefaultMaxBytes,
        };
        if (Interlocked.Exchange(ref _live, target) is not null) return;
        _ = Task.Run(async () =>
        {
            try
            {
                while (_live is { } live)
                {
                    live.Desktop?.SetConnected(true);
                    var frame = await live.Source.Capture(live.MaxEdge, live.MaxBytes);
                    // A frame that could not be taken is skipped; the next one may be.
                    if (frame is not null && !await _api.SupportFrame(frame.Jpeg, frame.Width, frame.Height)) break;
                    await Task.Delay(FrameEvery);
                }
            }
            catch (Exception error)
            {
                Log.Warn(Tag, "Live view ended", error);
            }
            finally
            {
                _live = null;
                Desktop?.SetConnected(false);
            }
        });
    }

    /// <summary>A batch is played only on a running live view, and only whole.</summary>
    public async Task Input(SupportInput input)
    {
        var events = input.Events ?? [];
        if (_live is not { } live || IsPast(input.ExpiresAt)) return;
        if (events.Count > InputRules.MaxEvents || !events.All(InputRules.IsValid))
        {
            Log.Warn(Tag, $"Refused a batch of {events.Count} input events");
            return;
        }
        // Somebody is at the controls, so an update must not go in under them.
        Updater?.NoteRemoteInput();
        await live.Input(events);
    }

    private LiveTarget Target(JsonObject? args) =>
        args?["desktop"]?.GetValue<bool>() == true
            ? Desktop is { } desktop
                ? new LiveTarget(desktop, desktop.Input, desktop)
                : throw new InvalidOperationException("The desktop cannot be shown from here")
            : new LiveTarget(RequireShell(), RequireShell().Input, null);

    private ISupportShell RequireShell() => Shell ?? throw new InvalidOperationException("The POS window is not open");

    /// <summary>An unreadable time never counts as past.</summary>
    private static bool IsPast(string? time) =>
        DateTimeOffset.TryParse(time, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
        && at < DateTimeOffset.UtcNow;

    private sealed record LiveTarget(IFrameSource Source, Func<IReadOnlyList<SupportInputEvent>, Task> Input, ISystemControl? Desktop, int MaxEdge = 0, int MaxBytes = 0);
}
