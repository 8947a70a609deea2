/*
 * Three connection kinds, written to and read from JSON as their names rather than numbers.
 */
using System.Text.Json.Serialization;

namespace Fast.Core.Data;

[JsonConverter(typeof(JsonStringEnumConverter<ConnectionType>))]
public enum ConnectionType
{
    WIFI,
    BLUETOOTH,
    USB,
}
