using Fast.Core.Net;
using Fast.Core.Util;

namespace Fast.Core.Data;

/// <summary>
/// What this computer is: the bearer token issued at pairing, the Pusher
/// channel to listen on, and the API base to talk to. Replacing these is the whole of
/// "re-register the till".
/// </summary>
public sealed class DeviceCredentials
{
    public const string DefaultApiBase = "https://pos.example";
    private const string DefaultAuthPath = "/api/pusher/device";

    private readonly JsonFile<Model> _file;
    private Model _model;

    public DeviceCredentials(string dataDirectory)
    {
        _file = new JsonFile<Model>(Path.Combine(dataDirectory, "credentials.json"));
        _model = _file.Load();
    }

    public event Action? Changed;

    public string? Token => _model.Token;
    /// <summary>
    /// This is 0 until pairing and again after ForgetPairing. That makes IsPaired false and
    /// DeviceChannel empty.
    /// </summary>
    public long DeviceId => _model.DeviceId;
    public long RestaurantId => _model.RestaurantId;
    public string StoreName => _model.StoreName;
    public string Channel => _model.Channel;
    public string PusherKey => _model.PusherKey;
    public string PusherCluster => _model.PusherCluster;
    public string PusherHost => _model.PusherHost;

    /// <summary>Where to authorise the private channel; falls back to the default path when none was stored.</summary>
    public string PusherAuthPath =>
        string.IsNullOrWhiteSpace(_model.PusherAuthPath) ? DefaultAuthPath : _model.PusherAuthPath;

    /// <summary>The API base the till talks to.</summary>
    public string ApiBase => NormaliseBase(_model.ApiBase);

    /// <summary>A second, per-device channel.</summary>
    public string DeviceChannel => DeviceId > 0 ? $"private-device{DeviceId}" : "";

    /// <summary>
    /// A token alone is not enough. A stored token with DeviceId 0 still counts as unpaired.
    /// </summary>
    public bool IsPaired => !string.IsNullOrWhiteSpace(Token) && DeviceId > 0;

    /// <summary>Stores what pairing returned — overwriting whatever was there, which is how the till moves between hosts.</summary>
    public void Save(PairingResult result, string apiBase)
    {
        // A fresh Model replaces everything. Missing optional strings become "", so the getters
        // never return null, and a blank auth path falls back to the default.
        _model = new Model
        {
            Token = result.DeviceToken,
            DeviceId = result.DeviceId,
            RestaurantId = result.RestaurantId,
            StoreName = result.StoreName ?? "",
            Channel = result.Channel,
            PusherKey = result.PusherKey ?? "",
            PusherCluster = result.PusherCluster ?? "",
            PusherHost = result.PusherHost ?? "",
            PusherAuthPath = string.IsNullOrWhiteSpace(result.PusherAuthPath) ? DefaultAuthPath : result.PusherAuthPath!,
            ApiBase = NormaliseBase(apiBase)
        };
        // The file is written before Changed fires, so the new pairing is already on disk even if
        // a handler throws.
        _file.Save(_model);
        Changed?.Invoke();
    }

    /// <summary>Whether the server's realtime settings differ from the stored ones.</summary>
    public bool RealtimeDiffers(RealtimeConfig config)
        => !string.IsNullOrWhiteSpace(config.PusherKey)
           && (config.PusherKey != PusherKey
               || (config.PusherCluster ?? "") != PusherCluster
               || (config.PusherHost ?? "") != PusherHost);

    /// <summary>Points an already-paired till at a newly deployed host's Pusher.</summary>
    public void SaveRealtime(RealtimeConfig config)
    {
        // Only the realtime fields change; token, ids, channel and ApiBase stay as they are.
        // RealtimeDiffers never reports a blank server key as a change, and it does not compare
        // the auth path.
        _model.PusherKey = config.PusherKey ?? "";
        _model.PusherCluster = config.PusherCluster ?? "";
        _model.PusherHost = config.PusherHost ?? "";
        _file.Save(_model);
        Changed?.Invoke();
    }

    public void SetApiBase(string value)
    {
        _model.ApiBase = NormaliseBase(value);
        _file.Save(_model);
    }

    /// <summary>Clears the pairing but keeps the chosen host, so re-registering defaults to the right place.</summary>
    public void ForgetPairing()
    {
        // Token goes to null and DeviceId to 0, so IsPaired turns false. PusherAuthPath returns to
        // its default.
        _model = new Model { ApiBase = _model.ApiBase };
        _file.Save(_model);
        Changed?.Invoke();
    }

    public static string NormaliseBase(string? value)
    {
        string trimmed = (value ?? "").Trim().TrimEnd('/');
        return string.IsNullOrEmpty(trimmed) ? DefaultApiBase : trimmed;
    }

    public sealed class Model
    {
        public string? Token { get; set; }
        public long DeviceId { get; set; }
        public long RestaurantId { get; set; }
        public string StoreName { get; set; } = "";
        public string Channel { get; set; } = "";
        public string PusherKey { get; set; } = "";
        public string PusherCluster { get; set; } = "";
        public string PusherHost { get; set; } = "";
        public string PusherAuthPath { get; set; } = DefaultAuthPath;
        public string ApiBase { get; set; } = DefaultApiBase;
    }
}
