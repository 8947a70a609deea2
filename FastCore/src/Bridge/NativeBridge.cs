/*
 * Connects a webview to this device's printers, pairing and settings. Handle parses one JSON
 * message and switches on its "type": print requests choose a printer through Resolve and go to
 * the print service, pairing codes go to Pairing, and setting writes go to AppSettings. Outcomes
 * are not returned to the caller; they go back through the host as "fast-print-result" or
 * "fast-pair-result" events. Snapshot bundles device info, the printer list and web settings, and
 * SnapshotChanged fires whenever printers, credentials or settings raise Changed, so the host can
 * ask for a fresh snapshot.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Fast.Core.CallerId;
using Fast.Core.Data;
using Fast.Core.Net;
using Fast.Core.Printing;
using Fast.Core.Util;

namespace Fast.Core.Bridge;

public sealed class NativeBridge
{
    private const string Tag = "Bridge";
    private const string PrintResult = "fast-print-result";
    private const string PairResult = "fast-pair-result";
    private const string AlreadyPaired = "already_paired";

    private readonly DeviceCredentials credentials;
    private readonly AppSettings settings;
    private readonly PrinterRepository printers;
    private readonly PrintService printService;
    private readonly Pairing pairing;
    private readonly IBridgeHost host;

    public NativeBridge(
        DeviceCredentials credentials, AppSettings settings, PrinterRepository printers,
        PrintService printService, Pairing pairing, IBridgeHost host)
    {
        this.credentials = credentials;
        this.settings = settings;
        this.printers = printers;
        this.printService = printService;
        this.pairing = pairing;
        this.host = host;
        // The event carries no data; listeners are expected to call Snapshot again to see what
        // changed.
        printers.Changed += RaiseSnapshotChanged;
        credentials.Changed += RaiseSnapshotChanged;
        settings.Changed += RaiseSnapshotChanged;
    }

    public event Action? SnapshotChanged;

    public JsonObject Snapshot() => new()
    {
        ["info"] = Info(),
        ["printers"] = ListPrinters(),
        ["settings"] = new JsonObject(settings.WebSettings()
            .Select(pair => KeyValuePair.Create(pair.Key, (JsonNode?)pair.Value)))
    };

    public JsonObject Info() => new()
    {
        ["version"] = AppInfo.Version,
        ["platform"] = "windows",
        ["localPrinterIds"] = true,
        ["printerCount"] = printers.All().Count,
        ["deviceId"] = credentials.DeviceId,
        ["paired"] = credentials.IsPaired
    };

    public JsonArray ListPrinters() => new(printers.All().Select(p => (JsonNode?)new JsonObject
    {
        ["id"] = p.Id,
        ["serverId"] = p.ServerId,
        ["name"] = p.Name,
        ["role"] = p.Role.ToString(),
        ["template"] = p.Template.ToString(),
        ["transport"] = p.Transport.ToString(),
        ["identifier"] = p.Identifier,
        ["paperWidthMm"] = p.PaperWidthMm,
        ["enabled"] = p.Enabled,
        ["copies"] = p.Copies,
        ["cashDrawer"] = p.CashDrawer,
        ["isDefault"] = p.IsDefault
    }).ToArray());

    // A webview whose message could not be dispatched should never take the process down with it
    public async Task Handle(string messageJson)
    {
        try
        {
            // JSON that parses to something other than an object is dropped silently, and
            // malformed JSON throws and is logged below; a missing or unknown type does nothing.
            if (JsonNode.Parse(messageJson) is not JsonObject message) return;
            switch (message["type"]?.GetValue<string>())
            {
                case "print":
                    // The payload must be a JSON string holding more JSON; if it is a nested
                    // object, GetValue throws and the message ends in the catch below.
                    await Print(message["payload"]?.GetValue<string>() ?? "");
                    break;
                case "pair":
                    await PairWithCode(message["code"]?.GetValue<string>() ?? "");
                    break;
                case "setSetting":
                    var key = message["key"]?.GetValue<string>();
                    if (!string.IsNullOrEmpty(key))
                        settings.PutWebSetting(key, message["value"]?.GetValue<string>() ?? "");
                    break;
                case "openSettings":
                    host.OpenSettings(SettingsRoute.Printers);
                    break;
                case "openPairing":
                    host.OpenSettings(SettingsRoute.Pairing);
                    break;
            }
        }
        catch (Exception error)
        {
            Log.Error(Tag, "Bridge message failed", error);
        }
    }

    private async Task Print(string payloadJson)
    {
        JsonObject? payload = null;
        try
        {
            // If the payload does not parse, it stays null and every field reads as empty, so the
            // request ends as "Nothing to print" with an empty jobId.
            payload = JsonNode.Parse(payloadJson) as JsonObject;
        }
        catch (JsonException)
        {
        }
        var jobId = Text(payload?["jobId"]);
        // An empty markup with no drawer kick prints the chrome of a blank slip: nothing to do
        var markup = Text(payload?["markup"]);
        // Only a JSON boolean true kicks the drawer; the string "true" counts as false.
        var kickDrawer = payload?["kickDrawer"] is JsonValue v && v.TryGetValue(out bool kick) && kick;
        if (string.IsNullOrWhiteSpace(markup) && !kickDrawer)
        {
            DispatchPrint(jobId, false, "Nothing to print");
            return;
        }
        // A positive copies value overrides the printer's own count only for this print, on a copy
        // made with `with`.
        var printer = Resolve(Positive(payload?["printerId"]), Positive(payload?["localPrinterId"]),
            EnumText.Parse<PrinterRole>(Text(payload?["role"])));
        if (printer is null)
        {
            DispatchPrint(jobId, false, "No printer set up on this computer");
            return;
        }
        var copies = Positive(payload?["copies"]);
        if (copies != null) printer = printer with { Copies = (int)copies };
        var result = await printService.Print(printer, markup, kickDrawer);
        DispatchPrint(jobId, result.Ok, result.Ok ? $"Printed to {printer.Name}" : result.Message);
    }

    /// A local id is looked up first, then a server id, then the role; only the role falls back
    /// to the default printer or the first enabled one.
    internal Printer? Resolve(long? serverId, long? localId, PrinterRole? role)
    {
        var enabled = printers.All().Where(p => p.Enabled).ToList();
        // Disabled printers are never chosen. An explicit id that matches no enabled printer
        // returns null with no fallback, so a localId of 7 that points at a disabled printer gives
        // "No printer set up on this computer". A role with no match falls through to the default
        // printer.
        if (localId is { } local) return enabled.FirstOrDefault(p => p.Id == local);
        if (serverId is { } server) return enabled.FirstOrDefault(p => p.ServerId == server);
        if (role is { } wanted)
        {
            var byRole = enabled.FirstOrDefault(p => p.Role == wanted);
            if (byRole != null) return byRole;
        }
        return enabled.FirstOrDefault(p => p.IsDefault) ?? enabled.FirstOrDefault();
    }

    private async Task PairWithCode(string code)
    {
        // Everything except ASCII digits is stripped first, so "123-456" becomes "123456", while
        // "12 345" leaves five digits and is rejected.
        var digits = new string(code.Where(char.IsAsciiDigit).ToArray());
        if (digits.Length != 6)
        {
            DispatchPair(false, "That is not a six digit code");
            return;
        }
        switch (await pairing.Claim(digits, credentials.ApiBase))
        {
            case Pairing.Result.Paired p:
                DispatchPair(true, p.StoreName, deviceId: p.DeviceId);
                break;
            case Pairing.Result.AlreadyPaired p:
                // The reason field lets the webview tell an existing pairing apart from any other
                // failure.
                DispatchPair(false, $"This computer is already paired with {p.StoreName}.", reason: AlreadyPaired);
                break;
            case Pairing.Result.Failed f:
                DispatchPair(false, f.Message);
                break;
        }
    }

    private void DispatchPrint(string jobId, bool ok, string message) =>
        host.Dispatch(PrintResult, new JsonObject { ["jobId"] = jobId, ["ok"] = ok, ["message"] = message });

    private void DispatchPair(bool ok, string message, long? deviceId = null, string? reason = null) =>
        host.Dispatch(PairResult, new JsonObject { ["ok"] = ok, ["message"] = message, ["deviceId"] = deviceId, ["reason"] = reason });

    private void RaiseSnapshotChanged() => SnapshotChanged?.Invoke();

    private static long? Positive(JsonNode? node)
    {
        // Returns only positive whole numbers: 3 gives 3, 2.0 gives 2, "12" gives 12, while 2.5,
        // 0, -1, "abc" and true all give null.
        if (node is not JsonValue v) return null;
        if (v.TryGetValue(out long n)) return n > 0 ? n : null;
        if (v.TryGetValue(out double d) && d > 0 && d == Math.Floor(d)) return (long)d;
        return v.TryGetValue(out string? s) && long.TryParse(s, out n) && n > 0 ? n : null;
    }

    /// <summary>
    /// A value that is not a JSON string, such as a numeric jobId, reads as an empty string.
    /// </summary>
    private static string Text(JsonNode? node) => node is JsonValue v && v.TryGetValue(out string? s) ? s : "";
}
