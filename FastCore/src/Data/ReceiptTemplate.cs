/*
 * Three receipt template choices, serialised in JSON by name, so the exact casing matters.
 */
using System.Text.Json.Serialization;

namespace Fast.Core.Data;

[JsonConverter(typeof(JsonStringEnumConverter<ReceiptTemplate>))]
public enum ReceiptTemplate
{
    FAST,
    JUSTEAT,
    DELIVEROO,
}
