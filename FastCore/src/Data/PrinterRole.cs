/*
 * Four printer roles, carried in JSON as their names rather than as numbers.
 */
using System.Text.Json.Serialization;

namespace Fast.Core.Data;

[JsonConverter(typeof(JsonStringEnumConverter<PrinterRole>))]
public enum PrinterRole
{
    RECEIPT,
    KITCHEN,
    BAR,
    INVOICE,
}
