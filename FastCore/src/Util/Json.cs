using System.Text.Json;

namespace Fast.Core.Util;

/// <summary>
/// The one set of serializer options: camelCase names and case-insensitive reading. The enums
/// carry their own converters, so they need nothing here.
/// </summary>
public static class Json
{
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}
