/*
 * Checks and tidies a printer's settings before they are stored. AddressError trims the address
 * and tests it against a pattern picked by transport, and Errors gathers that result with the
 * name, paper width, code page and copies checks into a map keyed by field name, which stays empty
 * when everything passes. Normalise trims text fields, adds the default TCP port to a Wi‑Fi
 * address that has none, upper-cases Bluetooth MACs, takes USB vendor and product ids from a
 * vendor:product address, clears those ids on other transports and clamps copies.
 */
using System.Text.RegularExpressions;

namespace Fast.Core.Data;

public static partial class PrinterForm
{
    [GeneratedRegex(@"^(\d{1,3}\.){3}\d{1,3}(:\d{1,5})?$")]
    private static partial Regex Wifi();

    [GeneratedRegex(@"^([0-9A-Fa-f]{2}:){5}[0-9A-Fa-f]{2}$")]
    private static partial Regex Mac();

    [GeneratedRegex(@"^[0-9A-Fa-f]{4}:[0-9A-Fa-f]{4}$")]
    private static partial Regex VendorProduct();

    /// <summary>What is wrong with the address, or null when it is fine.</summary>
    public static string? AddressError(ConnectionType transport, string? address)
    {
        var value = (address ?? "").Trim();

        if (value.Length == 0)
        {
            return "Required";
        }

        switch (transport)
        {
            case ConnectionType.WIFI:
                if (!Wifi().IsMatch(value) || !OctetsInRange(value) || !PortInRange(value))
                {
                    return "Use 192.168.1.50 or 192.168.1.50:9100";
                }
                break;
            case ConnectionType.BLUETOOTH:
                if (!Mac().IsMatch(value))
                {
                    return "Use the MAC, for example 00:11:22:33:44:55";
                }
                break;
            case ConnectionType.USB:
                if (!IsUsbAddress(value))
                {
                    return "Pick the printer from the list, or use vendor:product like 04b8:0e28";
                }
                break;
        }

        return null;
    }

    public static Dictionary<string, string> Errors(Printer printer)
    {
        var errors = new Dictionary<string, string>();

        if (string.IsNullOrWhiteSpace(printer.Name))
        {
            errors["name"] = "Give it a name, for example Kitchen";
        }

        var addressError = AddressError(printer.Transport, printer.Address);
        if (addressError is not null)
        {
            errors["address"] = addressError;
        }

        if (printer.PaperWidthMm is not (58 or 80))
        {
            errors["paperWidthMm"] = "58 or 80 mm";
        }

        if (printer.CodePage is not (0 or 16))
        {
            errors["codePage"] = "Standard or Windows-1252";
        }

        if (printer.Copies is < 1 or > 5)
        {
            errors["copies"] = "Between 1 and 5";
        }

        return errors;
    }

    public static Printer Normalise(Printer printer)
    {
        var address = printer.Address.Trim();
        if (printer.Transport == ConnectionType.WIFI && !address.Contains(':'))
        {
            address += ":" + Printer.DefaultTcpPort;
        }

        if (printer.Transport == ConnectionType.BLUETOOTH)
        {
            address = address.ToUpperInvariant();
        }

        int? vendor = printer.UsbVendorId;
        int? product = printer.UsbProductId;
        if (printer.Transport == ConnectionType.USB)
        {
            if (address.StartsWith(Printer.SpoolPrefix, StringComparison.OrdinalIgnoreCase))
            {
                // Only the "spool:" prefix is normalised; existing USB ids are kept and unset ones
                // stay unset.
                address = Printer.SpoolPrefix + address[Printer.SpoolPrefix.Length..].Trim();
            }
            else if (VendorProduct().IsMatch(address))
            {
                address = address.ToLowerInvariant();
                // Read as hexadecimal after lower-casing, so 04B8:0E28 is stored as 04b8:0e28 with
                // vendor 1208 and product 3624.
                vendor = Convert.ToInt32(address[..4], 16);
                product = Convert.ToInt32(address[5..], 16);
            }
        }
        else
        {
            // Switching away from USB must not keep USB ids.
            vendor = product = null;
        }

        // Copies outside 1 to 5 are pulled to the nearest end, so 0 becomes 1 and 9 becomes 5.
        return printer with
        {
            Name = printer.Name.Trim(),
            Address = address,
            Model = printer.Model.Trim(),
            UsbVendorId = vendor,
            UsbProductId = product,
            Copies = Math.Clamp(printer.Copies, 1, 5),
        };
    }

    /// <summary>
    /// A spool address is accepted only when some non-blank text follows the prefix.
    /// </summary>
    private static bool IsUsbAddress(string value) =>
        VendorProduct().IsMatch(value) ||
        (value.StartsWith(Printer.SpoolPrefix, StringComparison.OrdinalIgnoreCase) &&
         value[Printer.SpoolPrefix.Length..].Trim().Length > 0);

    /// <summary>
    /// The part after the colon is the port, so only the part before it is split into octets.
    /// </summary>
    private static bool OctetsInRange(string value) =>
        value.Split(':')[0].Split('.').All(octet => int.Parse(octet) <= 255);

    /// <summary>A port, when one is given, is one a printer can listen on: 1 to 65535.</summary>
    private static bool PortInRange(string value) =>
        value.Split(':') is not [_, var port] || int.Parse(port) is >= 1 and <= 65535;
}
