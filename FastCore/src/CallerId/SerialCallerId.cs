using System.Text.RegularExpressions;
using Fast.Core.Setup;

namespace Fast.Core.CallerId;

/// <summary>The modem handshake for serial caller id and the description a serial port is
/// listed under.
///
/// The handshake: AT answered OK, AT+VCID=1 the caller id modifier, AT#CID=1 a second one for
/// modems that take that spelling instead.</summary>
public static class SerialCallerId
{
    public const int BaudRate = 9600;

    public static readonly string[] AtInit = ["AT\r\n", "AT+VCID=1\r\n", "AT#CID=1\r\n"];
    /// <summary>
    /// OK must stand on its own line, so a reply that only has those letters inside other text does
    /// not count as a modem answer.
    /// </summary>
    private static readonly Regex Ok = new(@"(^|[\r\n])OK([\r\n]|$)");

    /// <summary>Which port is which, decided by the driver the device is served by: a USB to
    /// serial chip, a Bluetooth COM port, a modem or a built in port. A driver not listed here
    /// is shown as it is.</summary>
    private static readonly (string Driver, string Description)[] Drivers =
    [
        ("bth", "Bluetooth"),
        ("vcp", "USB serial, FTDI"), ("ftdi", "USB serial, FTDI"),
        ("prolific", "USB serial, Prolific"),
        ("silabser", "USB serial, Silicon Labs"),
        ("ch34", "USB serial, CH340"),
        ("usbser", "USB serial"), ("modem", "Modem"), ("mdm", "Modem"),
        ("serial", "Built in serial port")
    ];

    /// <summary>The port name together with the kind of device behind it, taken from the last
    /// segment of the device path.</summary>
    public static SerialPortInfo Describe(string name, string device)
    {
        var driver = device.Split('\\', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? device;
        // The first listed driver found in the name wins, so the catch-all "serial" must stay
        // last. With no match the tuple is default and its Description is null.
        var match = Drivers.FirstOrDefault(d => driver.Contains(d.Driver, StringComparison.OrdinalIgnoreCase));
        return new SerialPortInfo(name, match.Description ?? driver);
    }

    /// <summary>
    /// These compare against the descriptions in Drivers, so renaming one there changes these
    /// checks too.
    /// </summary>
    public static bool IsBluetooth(SerialPortInfo port) => port.Description == "Bluetooth";
    public static bool IsModem(SerialPortInfo port) => port.Description == "Modem";
    public static bool AnswersLikeModem(string reply) => Ok.IsMatch(reply);

    /// <summary>The number after the three letter prefix of a port name, so numbered ports sort
    /// com1 com2 com11 rather than com1 com11 com2.</summary>
    public static int Number(string name)
        => int.TryParse(name.AsSpan(3), out var n) ? n : int.MaxValue;
}
