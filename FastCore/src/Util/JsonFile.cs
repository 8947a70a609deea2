using System.Text.Json;

namespace Fast.Core.Util;

/// <summary>
/// One model kept as a JSON file. A missing or unreadable file reads as a fresh model, so a
/// damaged file never stops the till from starting.
/// </summary>
public sealed class JsonFile<T> where T : new()
{
    private readonly string _path;

    public JsonFile(string path) => _path = path;

    public T Load()
    {
        try
        {
            if (!File.Exists(_path)) return new T();
            return JsonSerializer.Deserialize<T>(File.ReadAllText(_path), Json.Options) ?? new T();
        }
        catch (Exception error) when (error is IOException or JsonException or UnauthorizedAccessException)
        {
            Log.Warn("JsonFile", $"Could not read {_path}, starting afresh", error);
            return new T();
        }
    }

    /// <summary>
    /// Written beside the file and then moved over it, so a crash mid-write leaves the old file
    /// whole rather than half a new one.
    /// </summary>
    public void Save(T model)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path))!);
        var temporary = _path + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(model, Json.Options));
        File.Move(temporary, _path, overwrite: true);
    }
}
