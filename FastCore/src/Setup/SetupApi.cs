using System.Text.Json;
using System.Text.Json.Nodes;
using Fast.Core.Agent;
using Fast.Core.Data;
using Fast.Core.Printing;
using Fast.Core.Util;

namespace Fast.Core.Setup;

/// <summary>
/// Everything the setup page can ask for.
///
/// One request name, one object in, one object out.
/// </summary>
public sealed class SetupApi
{
    private readonly DeviceCredentials _credentials;
    private readonly AppSettings _settings;
    private readonly PrinterRepository _printers;
    private readonly PrinterSync _sync;
    private readonly PrintService _printService;
    private readonly Pairing _pairing;
    private readonly PrintAgent _agent;
    private readonly IPlatform _platform;

    // Test buttons for the same printer. A second click while the first
    // is still printing is refused rather than printing twice. Keyed by
    // HardwareKey, see TestPrint.
    private readonly HashSet<string> _testing = [];

    private const string Tag = "Setup";

    public SetupApi(
        DeviceCredentials credentials,
        AppSettings settings,
        PrinterRepository printers,
        PrinterSync sync,
        PrintService printService,
        Pairing pairing,
        PrintAgent agent,
        IPlatform platform)
    {
        _credentials = credentials;
        _settings = settings;
        _printers = printers;
        _sync = sync;
        _printService = printService;
        _pairing = pairing;
        _agent = agent;
        _platform = platform;
    }

    /// <summary>
    /// Request names are matched exactly, and an unknown name throws. Fields missing from the input
    /// reach the handlers as "" through Text, so each handler does its own checks. Requests that
    /// change the platform answer with fresh State, while openLogs and close answer with null.
    /// </summary>
    public async Task<JsonNode?> Call(string method, JsonNode? input)
    {
        switch (method)
        {
            case "state":
                return State();

            case "pair":
                return await Pair(Text(input, "code"), Text(input, "apiBase"));

            case "unpair":
                return Unpair();

            case "sync":
                return await Sync();

            case "savePrinter":
                return await SavePrinter(ReadPrinter(input));

            case "deletePrinter":
                return await DeletePrinter(Id(input));

            case "setDefault":
                return await SetDefault(Id(input));

            case "testPrint":
                return await TestPrint(ReadPrinter(input));

            case "scan":
                return await Scan(Transport(input));

            case "pairBluetooth":
                return await PairBluetooth(Text(input, "address"));

            case "setSetting":
                return SetSetting(Text(input, "key"), input?["value"]);

            case "runAction":
                await _platform.RunAction(Text(input, "id"));
                return State();

            case "checkUpdates":
                await _platform.CheckForUpdates();
                return State();

            case "installUpdate":
                await _platform.InstallUpdate();
                return State();

            case "openLogs":
                _platform.OpenLogs();
                return null;

            case "close":
                _platform.CloseSetup();
                return null;

            default:
                throw new SetupException($"Unknown request {method}");
        }
    }

    /// <summary>
    /// Everything the page needs to draw itself. Read once per page
    /// load rather than streamed, so there is nothing to keep in step.
    /// </summary>
    public JsonObject State() => new()
    {
        ["version"] = AppInfo.Version,
        ["paired"] = _credentials.IsPaired,
        ["storeName"] = _credentials.StoreName,
        ["deviceId"] = _credentials.DeviceId,
        ["apiBase"] = _credentials.ApiBase,
        ["agent"] = new JsonObject
        {
            ["status"] = _agent.Status.ToString(),
            ["lastHeartbeat"] = _agent.LastHeartbeat?.ToUnixTimeMilliseconds(),
        },
        ["printers"] = new JsonArray(_printers.All().Select(p => (JsonNode)PrinterJson(p)).ToArray()),
        ["checklist"] = new JsonArray(Checklist().Select(item => JsonSerializer.SerializeToNode(item, Json.Options)).ToArray()),
        ["settings"] = new JsonObject
        {
            ["fullscreen"] = _settings.Fullscreen,
            ["keepScreenOn"] = _settings.KeepScreenOn,
            ["callerIdEnabled"] = _settings.CallerIdEnabled,
            ["callerIdPort"] = _settings.CallerIdPort,
            ["startWithWindows"] = _platform.StartWithWindows,
        },
        // device is what the running caller id watcher is holding, shown
        // next to the port chosen in the settings.
        ["callerId"] = new JsonObject
        {
            ["device"] = _platform.CallerIdDevice,
            ["ports"] = JsonSerializer.SerializeToNode(_platform.SerialPorts(), Json.Options),
        },
        ["update"] = JsonSerializer.SerializeToNode(_platform.Update, Json.Options),
    };

    /// <summary>
    /// The platform's own checklist items, followed by pairing and
    /// adding a printer.
    /// </summary>
    private IEnumerable<ChecklistItem> Checklist()
    {
        var common = _platform.Checklist();
        // Platform items come first, so pairing and printers always sit at the end of the list.
        return
        [
            .. common,

            new ChecklistItem(
                "paired",
                "Paired with the shop",
                _credentials.IsPaired ? Blank(_credentials.StoreName) ?? "Paired" : "Not paired yet",
                _credentials.IsPaired,
                _credentials.IsPaired ? null : "Pair"),

            new ChecklistItem(
                "printer",
                "Add a printer",
                "Find printers on the network, over USB or over Bluetooth.",
                _printers.All().Count > 0,
                "Printers"),
        ];
    }

    // -- Pairing ------------------------------------------------------

    private async Task<JsonNode> Pair(string raw, string apiBase)
    {
        // A server that came with the input wins over the one passed in,
        // which in turn wins over the stored one.
        var parsed = Pairing.ParseInput(raw);
        // Null means the input held no usable code, so nothing is sent to the server.
        if (parsed == null)
            throw new SetupException("Type the six digits the POS shows");

        var (digits, linked) = parsed.Value;

        // The order is the server parsed from the code, then a non-blank apiBase from the page,
        // then the stored one.
        var result = await _pairing.Claim(
            digits,
            linked ?? (string.IsNullOrWhiteSpace(apiBase) ? _credentials.ApiBase : apiBase));

        switch (result)
        {
            case Pairing.Result.Paired paired:
                return new JsonObject { ["ok"] = true, ["storeName"] = paired.StoreName };

            case Pairing.Result.AlreadyPaired already:
                throw new SetupException(
                    $"This computer is already paired with {already.StoreName}. " +
                    "Use that code on the other device, or remove this one from the Printers page first.");

            case Pairing.Result.Failed failed:
                throw new SetupException(failed.Message);

            default:
                throw new SetupException("Pairing did not finish");
        }
    }

    private JsonNode Unpair()
    {
        _pairing.Forget();
        return State();
    }

    private async Task<JsonNode> Sync()
    {
        // An unpaired computer skips the pull and just returns the local state. A failed pull
        // throws, but the stored list is left as it was.
        if (_credentials.IsPaired && !await _sync.Pull())
            throw new SetupException("Could not reach the server, showing the last known list");

        return State();
    }

    // -- Printers -----------------------------------------------------

    /// <summary>
    /// Validation runs here, so a typo is kept on screen with its
    /// reasons instead of being saved.
    /// </summary>
    private async Task<JsonNode> SavePrinter(Printer input)
    {
        // Normalising comes before validation, so the errors describe the values that would be
        // stored.
        var printer = PrinterForm.Normalise(input);
        var errors = PrinterForm.Errors(printer);

        // Any error returns ok false with a map of field to message, and nothing is saved.
        if (errors.Count > 0)
            return new JsonObject
            {
                ["ok"] = false,
                ["errors"] = new JsonObject(errors.Select(e => KeyValuePair.Create(e.Key, (JsonNode?)e.Value))),
            };

        var pushed = await _sync.Save(printer);

        // The message tells the page whether the printer reached the POS now, will go once online,
        // or waits for pairing.
        var message = pushed
            ? $"{printer.Name} saved"
            : _credentials.IsPaired
                ? "Saved here, it will reach the POS when this computer is online"
                : "Saved on this computer. Pair it with the shop and it reaches the POS by itself";

        return new JsonObject { ["ok"] = true, ["pushed"] = pushed, ["message"] = message, ["state"] = State() };
    }

    private async Task<JsonNode> DeletePrinter(long id)
    {
        // A missing id is reported rather than passed on to the sync.
        var printer = _printers.GetById(id) ?? throw new SetupException("That printer is already gone");

        await _sync.Delete(printer);

        return State();
    }

    /// <summary>
    /// Goes through <see cref="PrinterSync.SetDefault"/> rather than a
    /// full save.
    /// </summary>
    private async Task<JsonNode> SetDefault(long id)
    {
        // The existence check keeps a stale id from reaching the sync.
        if (_printers.GetById(id) == null)
            throw new SetupException("That printer is already gone");

        await _sync.SetDefault(id);

        return State();
    }

    /// <summary>
    /// One test print at a time per printer. A second click while the
    /// first is still running is refused instead of printing twice.
    /// </summary>
    private async Task<JsonNode> TestPrint(Printer input)
    {
        var printer = PrinterForm.Normalise(input);

        // Only the address is checked, so a printer that is still being filled in and not yet
        // saved can be tested.
        var fault = PrinterForm.AddressError(printer.Transport, printer.Address);
        if (fault != null)
            throw new SetupException(fault);

        // The set is shared between concurrent calls, so every touch takes the lock. The lock
        // cannot be held across the await, so the key is claimed here and released in finally.
        lock (_testing)
        {
            if (!_testing.Add(printer.HardwareKey))
                throw new SetupException("Already printing, give it a moment");
        }

        try
        {
            var result = await _printService.PrintTest(printer);

            Log.Info(Tag, $"Test print to {printer.Name}: {(result.Ok ? "ok" : result.Message)}");

            return new JsonObject
            {
                ["ok"] = result.Ok,
                ["message"] = result.Ok ? "Printed" : result.Message,
            };
        }
        finally
        {
            // Runs even when PrintTest throws. Without it, that printer would refuse every later
            // test print.
            lock (_testing) _testing.Remove(printer.HardwareKey);
        }
    }

    /// <summary>
    /// Searches one transport for up to 30 seconds. Likely printers come
    /// first, and each row says whether it is already added.
    /// </summary>
    private async Task<JsonNode> Scan(ConnectionType transport)
    {
        // Disposing the source also disposes its timer, so a scan that ends early leaves nothing
        // running.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));

        var found = transport == ConnectionType.WIFI
            ? await NetworkScan.Run(Printer.DefaultTcpPort, 400, null, timeout.Token)
            : await _platform.Scan(transport, timeout.Token);

        var known = _printers.All().Select(p => p.HardwareKey).ToHashSet();

        // Descending on a bool puts true first. OrderBy is stable, so each group keeps the order
        // the scan found.
        return new JsonArray(found
            .OrderByDescending(d => d.LikelyPrinter)
            .Select(d =>
            {
                var node = JsonSerializer.SerializeToNode(d, Json.Options)!.AsObject();
                // This counts as added only when HardwareKey has the form Type:identifier in lower
                // case. For example, Type WIFI and "AB:CD" give "WIFI:ab:cd".
                node["added"] = known.Contains($"{d.Type}:{d.Identifier.ToLowerInvariant()}");
                return (JsonNode)node;
            })
            .ToArray());
    }

    /// <summary>
    /// Asks the platform to pair with a Bluetooth printer. A part that
    /// wants a PIN has to be answered, so this waits up to a minute.
    /// </summary>
    private async Task<JsonNode> PairBluetooth(string address)
    {
        // The wait is longer than the scan timeout, so there is time to answer a PIN prompt on the
        // printer.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));

        if (!await _platform.PairBluetooth(address, timeout.Token))
            throw new SetupException(
                "Pairing did not go through. Check the printer is on, and if it asks for a PIN try 0000 or 1234.");

        return new JsonObject { ["ok"] = true };
    }

    // -- Settings -----------------------------------------------------

    /// <summary>
    /// One setting per call, and the whole state back, so the toggle
    /// that was flipped shows what was actually stored.
    /// </summary>
    private JsonNode SetSetting(string key, JsonNode? value)
    {
        switch (key)
        {
            case "fullscreen":
                _settings.Fullscreen = Flag(value);
                break;

            case "keepScreenOn":
                _settings.KeepScreenOn = Flag(value);
                break;

            case "callerIdEnabled":
                _settings.CallerIdEnabled = Flag(value);
                break;

            case "callerIdPort":
                // A null value clears the chosen port to "".
                _settings.CallerIdPort = value?.GetValue<string>() ?? "";
                break;

            case "startWithWindows":
                // Stored by the platform, not AppSettings. It is read back from the same place in
                // State.
                _platform.StartWithWindows = Flag(value);
                break;

            default:
                throw new SetupException($"Unknown setting {key}");
        }

        return State();
    }

    // -- JSON shaping -------------------------------------------------

    private static JsonObject PrinterJson(Printer printer)
    {
        var node = JsonSerializer.SerializeToNode(printer, Json.Options)!.AsObject();

        // Written after serialising, so these keys hold the printer's own values whatever the
        // serializer options emit or name them.
        node["identifier"] = printer.Identifier;

        node["charsPerLine"] = printer.CharsPerLine;

        return node;
    }

    /// <summary>
    /// A missing printer, a JSON null, or a body that will not bind all end as a SetupException, so
    /// the page gets one readable message.
    /// </summary>
    private static Printer ReadPrinter(JsonNode? input)
    {
        try
        {
            var node = input?["printer"];
            return node == null
                ? throw new SetupException("No printer in the request")
                : JsonSerializer.Deserialize<Printer>(node.ToJsonString(), Json.Options)
                    ?? throw new SetupException("No printer in the request");
        }
        catch (JsonException)
        {
            throw new SetupException("Some of those settings could not be read");
        }
    }

    private static ConnectionType Transport(JsonNode? input) =>
        EnumText.Parse<ConnectionType>(Text(input, "transport"))
            ?? throw new SetupException("Pick how the printer is connected");

    /// <summary>
    /// The id must be a JSON number that fits a long. A quoted "5" is refused.
    /// </summary>
    private static long Id(JsonNode? input) =>
        input?["id"] is JsonValue value && value.TryGetValue<long>(out var id)
            ? id
            : throw new SetupException("No printer in the request");

    /// <summary>
    /// A missing key, a null or a non-string value all read as "".
    /// </summary>
    private static string Text(JsonNode? input, string key) =>
        input?[key] is JsonValue value && value.TryGetValue<string>(out var text) ? text : "";

    /// <summary>
    /// Only a JSON true turns a setting on. Anything else, including the string "true", turns it
    /// off.
    /// </summary>
    private static bool Flag(JsonNode? value) => value is JsonValue v && v.TryGetValue<bool>(out var flag) && flag;

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;
}
