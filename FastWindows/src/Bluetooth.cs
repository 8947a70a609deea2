using Microsoft.VisualBasic;
using Microsoft.Win32;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;

namespace Fast.Windows;

/// <summary>Bluetooth printers: finding them, pairing them, and the COM port Windows gives a paired one.</summary>
internal static class Bluetooth
{
    /// <summary>The serial port profile, which a Bluetooth receipt printer offers.</summary>
    private const string SerialPortService = "{00001101-0000-1000-8000-00805F9B34FB}";
    private const string AddressProperty = "System.Devices.Aep.DeviceAddress";

    private static readonly string[] PrinterHints = ["print", "pos", "receipt", "thermal", "rpp", "mtp", "pt-"];

    public sealed record Device(string Name, string Address, bool Paired, bool LooksLikePrinter, string? Port);

    /// <summary>Paired devices and the ones in range; waits for Windows' own inquiry to finish.</summary>
    public static IReadOnlyList<Device> Search()
    {
        var found = new List<Device>();
        foreach (var paired in new[] { true, false })
        {
            var devices = DeviceInformation.FindAllAsync(BluetoothDevice.GetDeviceSelectorFromPairingState(paired),
                [AddressProperty], DeviceInformationKind.AssociationEndpoint).AsTask().GetAwaiter().GetResult();
            foreach (var device in devices)
            {
                if (device.Properties.TryGetValue(AddressProperty, out var raw) && raw is string text && Normalise(text) is { } address
                    && found.All(d => d.Address != address))
                    found.Add(new Device(device.Name, address, paired, IsPrinter(device), paired ? PortFor(address) : null));
            }
        }
        return found;
    }

    /// <summary>
    /// Custom pairing, because Windows shows a desktop program no prompt of its own: a confirm-only
    /// request is accepted, and a PIN request asks the person for the PIN.
    /// </summary>
    public static bool Pair(string address)
    {
        if (Normalise(address) is not { } mac) return false;
        using var device = BluetoothDevice.FromBluetoothAddressAsync(Convert.ToUInt64(mac.Replace(":", ""), 16)).AsTask().GetAwaiter().GetResult();
        if (device is null) return false;
        if (device.DeviceInformation.Pairing.IsPaired) return true;
        var custom = device.DeviceInformation.Pairing.Custom;
        custom.PairingRequested += (_, request) =>
        {
            if (request.PairingKind == DevicePairingKinds.ConfirmOnly) request.Accept();
            else if (AskPin(device.Name) is { Length: > 0 } pin) request.Accept(pin);
        };
        var result = custom.PairAsync(DevicePairingKinds.ConfirmOnly | DevicePairingKinds.ProvidePin).AsTask().GetAwaiter().GetResult();
        return result.Status is DevicePairingResultStatus.Paired or DevicePairingResultStatus.AlreadyPaired;
    }

    /// <summary>On a thread of its own, as the request comes on one that cannot show a window; empty when cancelled.</summary>
    private static string AskPin(string name)
    {
        var pin = "";
        var prompt = new Thread(() => pin = Interaction.InputBox($"The PIN for {name} (often 0000 or 1234):", "Pair a Bluetooth printer"));
        prompt.SetApartmentState(ApartmentState.STA);
        prompt.Start();
        prompt.Join();
        return pin.Trim();
    }

    /// <summary>
    /// The outgoing COM port of a paired device: its serial port service instance, which Windows
    /// names after the device's address.
    /// </summary>
    public static string? PortFor(string address)
    {
        var mac = address.Replace(":", "");
        using var services = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\BTHENUM");
        if (services is null) return null;
        foreach (var service in services.GetSubKeyNames().Where(s => s.StartsWith(SerialPortService, StringComparison.OrdinalIgnoreCase)))
        {
            using var serviceKey = services.OpenSubKey(service);
            foreach (var instance in serviceKey?.GetSubKeyNames() ?? [])
            {
                if (!instance.Contains("&" + mac + "_", StringComparison.OrdinalIgnoreCase)) continue;
                using var parameters = serviceKey!.OpenSubKey(instance + @"\Device Parameters");
                if (parameters?.GetValue("PortName") is string port) return port;
            }
        }
        return null;
    }

    private static bool IsPrinter(DeviceInformation device)
    {
        try
        {
            using var bluetooth = BluetoothDevice.FromIdAsync(device.Id).AsTask().GetAwaiter().GetResult();
            if (bluetooth?.ClassOfDevice.MajorClass == BluetoothMajorClass.Imaging) return true;
        }
        catch (Exception) { }
        return PrinterHints.Any(hint => device.Name.Contains(hint, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>"aa-bb-cc-dd-ee-ff" or "aabbccddeeff" as "AA:BB:CC:DD:EE:FF", the form PrinterForm checks.</summary>
    private static string? Normalise(string address)
    {
        var hex = new string(address.Where(Uri.IsHexDigit).ToArray()).ToUpperInvariant();
        return hex.Length == 12 ? string.Join(':', hex.Chunk(2).Select(pair => new string(pair))) : null;
    }
}
