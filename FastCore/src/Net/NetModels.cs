/*
 * Immutable records for network data: a support input event, device identity with store defaults,
 * and a printer configuration whose snake_case JSON keys are mapped by System.Text.Json
 * attributes.
 */
using System.Text.Json.Serialization;

namespace Fast.Core.Net;

/// <summary>
/// Only Type is required; every other field defaults to null, so one record shape can carry
/// different event kinds.
/// </summary>
public sealed record SupportInputEvent(
    string Type,
    float? X = null,
    float? Y = null,
    float? X1 = null,
    float? Y1 = null,
    float? X2 = null,
    float? Y2 = null,
    long? Ms = null,
    string? Text = null,
    string? Key = null);

/// <summary>
/// When built in code without them, the names default to empty strings, the timezone to
/// "Europe/London" and the currency to lowercase "gbp".
/// </summary>
public sealed record DeviceInfo(
    long DeviceId,
    long RestaurantId,
    string Name = "",
    string StoreName = "",
    string Timezone = "Europe/London",
    string Currency = "gbp");

public sealed record ServerPrinter
{
    public long Id { get; init; }
    public string Name { get; init; } = "";
    public string Type { get; init; } = "RECEIPT";
    /// <summary>
    /// JsonPropertyName maps the snake_case JSON key to this property when serializing and
    /// deserializing.
    /// </summary>
    [property: JsonPropertyName("receipt_template")]
    public string ReceiptTemplate { get; init; } = "FAST";
    public string Transport { get; init; }
    public string Address { get; init; }
    public string Model { get; init; }
    [property: JsonPropertyName("device_name")]
    public string DeviceName { get; init; }
    [property: JsonPropertyName("usb_vendor_id")]
    public int? UsbVendorId { get; init; }
    [property: JsonPropertyName("usb_product_id")]
    public int? UsbProductId { get; init; }
    [property: JsonPropertyName("paper_width")]
    public int PaperWidth { get; init; } = 80;
    [property: JsonPropertyName("code_page")]
    public int CodePage { get; init; } = 0;
    public int Copies { get; init; } = 1;
    [property: JsonPropertyName("cash_drawer")]
    public bool CashDrawer { get; init; } = false;
    [property: JsonPropertyName("auto_cut")]
    public bool AutoCut { get; init; } = true;
    [property: JsonPropertyName("is_enabled")]
    public bool IsEnabled { get; init; } = true;
    [property: JsonPropertyName("is_default")]
    public bool IsDefault { get; init; } = false;
    [property: JsonPropertyName("device_id")]
    public long? DeviceId { get; init; }
    [property: JsonPropertyName("updated_at")]
    public string? UpdatedAt { get; init; }
}
