using System.Diagnostics;
using System.Drawing.Printing;
using Fast.Core.CallerId;
using Fast.Core.Data;
using Fast.Core.Printing;
using Fast.Core.Setup;
using Fast.Core.Update;
using Fast.Core.Util;
using Fast.Windows.CallerId;

namespace Fast.Windows;

/// <inheritdoc />
internal sealed class WindowsPlatform : IPlatform
{
    public event Action? CloseRequested;

    /// <summary>
    /// Queues Windows installs that are not printers, so they are left out of the list.
    /// </summary>
    private static readonly string[] NotPrinters =
    [
        "Microsoft Print to PDF",
        "Microsoft XPS Document Writer",
        "OneNote",
        "Fax"
    ];

    /// <summary>Substrings that suggest a receipt printer, so the picker can lead with one.</summary>
    private static readonly string[] ReceiptHints =
    [
        "pos", "receipt", "thermal", "tm-", "tm ", "xp-", "rp", "epson", "star", "80", "58"
    ];

    private readonly AppSettings _settings;
    private readonly Updater _updater;
    private readonly Func<string?> _callerIdDevice;

    /// <summary>Actions already opened this session, shown as checked rather than as todos.</summary>
    private readonly HashSet<string> _opened = [];
    /// <summary>
    /// _checking is true only while a check runs. _checked stays true once any check has finished
    /// this session.
    /// </summary>
    private bool _checking;
    private bool _checked;

    public WindowsPlatform(AppSettings settings, Updater updater, Func<string?> callerIdDevice)
    {
        _settings = settings;
        _updater = updater;
        _callerIdDevice = callerIdDevice;
    }

    /// <summary>
    /// Subscriptions go straight to the updater, so removal must pass the same delegate that was
    /// added.
    /// </summary>
    public event Action? UpdateChanged
    {
        add => _updater.Changed += value;
        remove => _updater.Changed -= value;
    }

    // ------------------------------ printers --------------------------------

    public Task<IReadOnlyList<DiscoveredDevice>> Scan(ConnectionType transport, CancellationToken cancellation) =>
        transport switch
        {
            ConnectionType.BLUETOOTH => Task.Run(SearchBluetooth, cancellation),

            // Reading the installed queues is done off the UI thread.
            ConnectionType.USB => Task.Run<IReadOnlyList<DiscoveredDevice>>(() =>
                [.. from name in PrinterSettings.InstalledPrinters.Cast<string>()
                 where !NotPrinters.Any(skip => name.StartsWith(skip, StringComparison.OrdinalIgnoreCase))
                 select new DiscoveredDevice
                 {
                     // Queues are dropped by case-insensitive prefix, so any name starting with an
                     // entry in NotPrinters is left out.
                     Type = ConnectionType.USB,
                     Name = name,
                     Identifier = Printer.SpoolPrefix + name, // tell the picker to use the spooler
                     Detail = "Installed in Windows",

                     // The only thing to go on here, since the queue exposes no model name.
                     LikelyPrinter = ReceiptHints.Any(hint => name.Contains(hint, StringComparison.OrdinalIgnoreCase))
                 }], cancellation),
            _ => Task.FromResult<IReadOnlyList<DiscoveredDevice>>([])
        };

    /// <summary>
    /// Every device the search found, paired or not, with its serial port when it has one.
    /// </summary>
    private static IReadOnlyList<DiscoveredDevice> SearchBluetooth() =>
        [.. from device in Bluetooth.Search()
         select new DiscoveredDevice
         {
             // Bluetooth devices are identified by address.
             Type = ConnectionType.BLUETOOTH,
             Name = device.Name,
             Identifier = device.Address,
             Bonded = device.Paired,
             LikelyPrinter = device.LooksLikePrinter,
             Detail = device.Port != null ? "Paired, " + device.Port
                 : device.Paired ? "Paired"
                 : null
         }];

    /// <summary>Pairing writes to the radio and can be slow (it may wait on the device's keypad), so off the UI thread.</summary>
    public Task<bool> PairBluetooth(string address, CancellationToken cancellation) =>
        Task.Run(() => Bluetooth.Pair(address), cancellation);

    // ------------------------ Windows checklist -----------------------------

    public IReadOnlyList<ChecklistItem> Checklist() =>
    [
        new ChecklistItem(
            "autostart",
            "Start with Windows",
            Detail: StartWithWindows
                ? "Opens by itself after a restart"
                : "Off, the POS stays closed after a restart",
            Done: StartWithWindows,
            ActionLabel: "Turn on"),

        new ChecklistItem(
            "sleep",
            "Never sleeps",
            Detail: _settings.KeepScreenOn
                ? "The screen and the computer stay on while the POS is open"
                : "The screen may go dark during service",
            Done: _settings.KeepScreenOn,
            ActionLabel: "Turn on"),

        new ChecklistItem(
            "signin",
            "Signs in by itself",
            Detail: "After a power cut Windows should not wait at the password screen",
            Done: _opened.Contains("signin"),
            ActionLabel: "Open settings"),

        new ChecklistItem(
            "hours",
            "Updates outside opening hours",
            Detail: "Set active hours so Windows does not restart for an update during service",
            Done: _opened.Contains("hours"),
            ActionLabel: "Open settings")
    ];

    /// <summary>
    /// Unknown ids do nothing. Checklist re-reads autostart and sleep from live state, so it
    /// reflects these changes on its next call.
    /// </summary>
    public Task RunAction(string id)
    {
        switch (id)
        {
            case "autostart":
                StartWithWindows = true;
                break;

            case "sleep":
                _settings.KeepScreenOn = true;
                break;

            // These two are handed to Windows' own settings pages rather than done in-process.
            case "signin":
                Open("ms-settings:signinoptions");
                // Here "done" means the settings page was opened, not that the setting changed.
                // This is held in memory only, so it is lost when the app restarts.
                _opened.Add(id);
                break;

            case "hours":
                Open("ms-settings:windowsupdate-options");
                _opened.Add(id);
                break;
        }

        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public bool StartWithWindows
    {
        get => Install.StartsWithWindows;
        set => Install.StartWithWindows(value);
    }

    /// <inheritdoc />
    public IReadOnlyList<SerialPortInfo> SerialPorts() =>
        [.. SerialCallerIdReader.Ports().Where(p => !SerialCallerId.IsBluetooth(p))];

    /// <inheritdoc />
    public string? CallerIdDevice => _callerIdDevice();

    /// <inheritdoc />
    public UpdateStatus Update
    {
        get
        {
            // Order sets precedence: checking, then downloading, then ready, then the result of
            // the last finished check.
            if (_checking)
            {
                return new UpdateStatus("checking", null, null);
            }

            if (_updater.Downloading is { } downloading)
            {
                return new UpdateStatus("downloading", downloading.Version, $"{downloading.Percent}%");
            }

            if (_updater.ReadyVersion is { } ready)
            {
                return new UpdateStatus("ready", ready, null);
            }

            // "Up to date" and "couldn't look" are different answers, and a thin connection
            // is the ordinary reason for the second one, so it is said rather than left as a
            // page that can only ever be read as final.
            if (_checked)
            {
                // A failure or an up-to-date result is shown only after a check has finished in
                // this session.
                return _updater.LastError is { } failed
                    ? new UpdateStatus("failed", null, failed)
                    : _updater.IsLatest
                        ? new UpdateStatus("upToDate", null, null)
                        : UpdateStatus.Idle;
            }

            // Before any check finishes, the status is Idle even if the updater knows more.
            return UpdateStatus.Idle;
        }
    }

    /// <inheritdoc />
    public async Task CheckForUpdates()
    {
        _checking = true;
        try
        {
            await _updater.CheckNow();
        }
        finally
        {
            // Runs even when CheckNow throws, so the status cannot stay at "checking" and the
            // failure can be shown.
            _checking = false;
            _checked = true;
        }
    }

    /// <inheritdoc />
    public Task InstallUpdate() => _updater.InstallNow();

    /// <inheritdoc />
    public void OpenLogs()
    {
        var directory = Log.Directory;
        // With no log directory, nothing is opened.
        if (directory != null)
        {
            Open(directory);
        }
    }

    public void CloseSetup() => CloseRequested?.Invoke();

    /// <summary>
    /// The manufacturer and model, the way Windows' own settings page names the computer.
    /// Vendor junk like "To Be Filled By O.E.M." is treated as no answer at all rather than
    /// shown as a model, because a blank row in the list is more honest than a made-up one.
    /// </summary>
    public static string Model()
    {
        try
        {
            // OpenSubKey returns null for a missing key, and Read treats that as no value.
            using var bios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
                @"HARDWARE\DESCRIPTION\System\BIOS");

            static string? Read(Microsoft.Win32.RegistryKey? key, string name)
            {
                var value = key?.GetValue(name) as string;
                // Placeholder text is matched case-insensitively anywhere in the value.
                return value is null || string.IsNullOrWhiteSpace(value)
                       || Unnamed.Any(junk => value.Contains(junk, StringComparison.OrdinalIgnoreCase))
                    ? null
                    : value.Trim();
            }

            var maker = Read(bios, "SystemManufacturer");
            // Without a usable product name, the maker alone is not used.
            if (Read(bios, "SystemProductName") is { } product)
            {
                // LENOVO + "LENOVO ThinkPad T14" reads better without saying the name twice.
                var name = maker == null || product.StartsWith(maker.Split(' ')[0], StringComparison.OrdinalIgnoreCase)
                    ? product
                    : maker.Split(' ')[0] + " " + product;
                // Only the maker's first word is added. For example, "Dell Inc." with "OptiPlex
                // 7090" gives "Dell OptiPlex 7090". The result is cut to 64 characters.
                return name.Length > 64 ? name[..64] : name;
            }
        }
        catch
        {
            // No answer is an acceptable answer: this falls back to the machine name.
        }

        // Used when the BIOS key is missing, the product is a placeholder, or any step throws.
        return Environment.MachineName;
    }

    private static readonly string[] Unnamed =
    [
        "to be filled", "system product", "system manufacturer", "default string",
        "not applicable", "o.e.m."
    ];

    /// <summary>
    /// Hands the target to the system's own handlers, so a settings URL or a folder goes to
    /// the same place it would from any other app on the computer.
    /// </summary>
    private static void Open(string target)
    {
        // UseShellExecute is off by default in .NET, and without it a settings URI or a folder
        // cannot be opened.
        Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
    }
}
