using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using Fast.Core.Data;
using Fast.Core.Util;

namespace Fast.Core.Update;

// Keeps the shop on the newest release by itself. The published manifest is checked every few
// hours, a newer build for this machine is downloaded and verified, and it is put in once the shop
// has rested: nobody using it, nothing queued, and a few minutes have passed since it started.
public sealed class Updater
{
    // Where the newest release is announced.
    public const string ManifestUrl = "https://downloads.example/downloads/windows/latest.json";

    // How often the release is looked for again.
    public static readonly TimeSpan CheckEvery = TimeSpan.FromHours(4);
    // How long the computer has had no one touching it before a downloaded update is put in.
    public static readonly TimeSpan IdleBeforeInstall = TimeSpan.FromMinutes(10);
    // How long after the app starts an update waits before it may be put in.
    public static readonly TimeSpan SettleAfterStart = TimeSpan.FromMinutes(5);
    // How long an install attempt is left alone before trying again, so one that keeps failing does
    // not spend every few minutes stopping the app.
    public static readonly TimeSpan SnoozeAfterAttempt = TimeSpan.FromHours(6);

    const string Tag = "Update";

    readonly SemaphoreSlim _gate = new(1, 1);
    readonly string _directory;
    readonly UpdateState _state;
    readonly JobLedger _jobs;
    readonly IUpdateHost _host;
    readonly HttpClient _http;
    readonly string _arch;
    readonly string _currentVersion;
    readonly string _publicKey;
    readonly string _manifestUrl;
    readonly Func<DateTimeOffset> _clock;
    readonly DateTimeOffset _startedAt;
    readonly TimeSpan _reportGrace;

    string? _latest;
    string? _lastError;
    (string Path, string Version)? _ready;
    string? _downloading;
    int _progress;

    DateTimeOffset _lastCheck = DateTimeOffset.MinValue;
    DateTimeOffset _snoozedUntil = DateTimeOffset.MinValue;
    DateTimeOffset _remoteInputAt = DateTimeOffset.MinValue;

    // Raised when what is known changes, so a screen can show it without waiting.
    public event Action? Changed;

    public Updater(string dataDirectory, UpdateState state, JobLedger jobs, IUpdateHost host,
        HttpMessageHandler? http = null, string? arch = null, string? currentVersion = null,
        string? publicKey = null, string manifestUrl = ManifestUrl, Func<DateTimeOffset>? clock = null,
        TimeSpan? reportGrace = null)
    {
        _directory = Path.Combine(dataDirectory, "updates");
        _state = state;
        _jobs = jobs;
        _host = host;
        _http = new HttpClient(http ?? new HttpClientHandler()) { Timeout = TimeSpan.FromMinutes(10) };
        _arch = arch ?? RuntimeInformation.RuntimeIdentifier;
        _currentVersion = currentVersion ?? AppInfo.Version;
        // The key the release files must be signed with.
        _publicKey = publicKey ?? UpdateKey.PublicKey;
        _manifestUrl = manifestUrl;
        _clock = clock ?? (() => DateTimeOffset.UtcNow);
        _startedAt = _clock();
        _reportGrace = reportGrace ?? TimeSpan.FromSeconds(3);
    }

    // Called on a timer. Never starts a second check while one runs, and checks the manifest only
    // when it is due; a ready build is put in only once the machine is quiet.
    public async Task Tick()
    {
        // WaitAsync(0) returns false at once while another step holds the gate, so an overlapping
        // tick is dropped rather than queued behind it.
        if (!await _gate.WaitAsync(0)) return;
        try
        {
            var now = _clock();
            // On the first tick _lastCheck is MinValue, so a check is due straight away. Fetch
            // stamps _lastCheck before it can fail, so a failed check also waits the full four
            // hours.
            if (now - _lastCheck >= CheckEvery) await Safely(async () =>
            {
                await Prepare(await Fetch());
            });
            // Prepare may have just set _ready, so a fresh download can go in on the same tick if
            // the machine is already quiet.
            if (_ready is { } ready && IsQuiet(now)) await Safely(() => Install(ready));
        }
        finally { _gate.Release(); }
    }

    // The shop asks to be updated at once: look for a release now, and put one in when there is a
    // newer one. The answer says what will happen, so the owner hears why nothing did when there
    // is nothing to put in. The install runs after the answer goes out, because it stops this
    // program.
    public async Task<UpdateAnswer> UpdateNow()
    {
        // Clearing the snooze also frees the timed path, even when this request returns early
        // without installing.
        _snoozedUntil = DateTimeOffset.MinValue;
        UpdateManifest? manifest;
        try { manifest = await Fetch(); }
        catch (Exception e) { return new UpdateAnswer(false, "Could not read the latest release: " + Log.Describe(e)); }
        if (manifest is null) return new UpdateAnswer(false, "No release has been published yet");
        // These checks mirror the ones Prepare makes, so the answer predicts what the background
        // work will do.
        if (!UpdateManifest.IsNewer(manifest.Version, _currentVersion))
            return new UpdateAnswer(true, "Already on " + _currentVersion + ", the newest");
        if (_state.IsRefused(manifest.Version))
            return new UpdateAnswer(false, manifest.Version + " failed to start on this computer before, so it is not installed again");
        if (manifest.PickFor(_currentVersion, _arch, _publicKey) is null)
            return new UpdateAnswer(false, $"The {manifest.Version} release is not signed for this app or has no {_arch} build");
        // Waits a moment before installing so the answer can reach the caller first.
        _ = Task.Run(async () =>
        {
            // Waits rather than skipping, so a request that arrives during a timed check runs
            // after it instead of being lost.
            await _gate.WaitAsync();
            try
            {
                await Safely(async () =>
                {
                    await Prepare(manifest);
                    // _ready stays null when Prepare found nothing to put in, for example because
                    // the version became refused meanwhile.
                    if (_ready is { } ready)
                    {
                        await Task.Delay(_reportGrace);
                        await Install(ready);
                    }
                });
            }
            finally { _gate.Release(); }
        });
        // Returns before the download and install run, so a later failure shows up only through
        // LastError and Status.
        return new UpdateAnswer(true, "Installing " + manifest.Version + " over " + _currentVersion);
    }

    // What the screen shows about updates: what might install, and when it last looked.
    public JsonObject Status()
    {
        var status = new JsonObject { ["channel"] = "direct", ["arch"] = _arch };
        if (_latest is not null) status["latest"] = _latest;
        if (_ready is { } ready) status["downloaded"] = ready.Version;
        if (_lastCheck > DateTimeOffset.MinValue) status["checkedAt"] = _lastCheck.ToString("O");
        if (_lastError is not null) status["lastError"] = _lastError;
        return status;
    }

    // Whether a prepared build is waiting to be put in.
    public bool IsReady => _ready is not null;

    // The build being downloaded right now, with how far through it is. Null when nothing is
    // downloading.
    public (string Version, int Percent)? Downloading
    {
        get
        {
            // Reading the field once keeps a concurrent reset to null from giving a null version
            // with a progress value.
            var version = _downloading;
            return version is null ? null : (version, _progress);
        }
    }

    // The prepared build's version. Null while none is ready.
    public string? ReadyVersion => _ready?.Version;

    public string? LastError => _lastError;

    // Whether the last successful check found nothing newer than this computer runs.
    public bool IsLatest => _latest is not null && !UpdateManifest.IsNewer(_latest, _currentVersion);

    // Asks for the newest release now, and starts downloading it in the background when it is
    // newer than what runs here and not already downloaded.
    public async Task CheckNow()
    {
        UpdateManifest? manifest;
        try
        {
            manifest = await Fetch();
            _lastError = null;
        }
        catch (Exception e)
        {
            _lastError = "Could not check for updates: " + Log.Describe(e);
            Changed?.Invoke();
            return;
        }
        // Refused versions are not filtered here; Prepare drops them and clears any downloads.
        if (manifest is not null && UpdateManifest.IsNewer(manifest.Version, _currentVersion) && _ready?.Version != manifest.Version)
        {
            _ = Task.Run(async () =>
            {
                await _gate.WaitAsync();
                try { await Safely(() => Prepare(manifest)); }
                finally
                {
                    _gate.Release();
                    // Raised after the gate is released, whether the download succeeded or failed.
                    Changed?.Invoke();
                }
            });
            // Changed is left to the background task, so the screen hears once the download has
            // finished.
            return;
        }
        Changed?.Invoke();
    }

    // Puts the downloaded build in on request, if any is ready, without waiting for the quiet
    // moment. Runs off the caller's path because Install stops the process. The same gate as the
    // timed path, so nothing else is checking while the build goes in.
    public Task InstallNow() => Task.Run(async () =>
    {
        await _gate.WaitAsync();
        try
        {
            if (_ready is { } ready) await Safely(() => Install(ready));
        }
        finally { _gate.Release(); }
    });

    // Somebody is using the machine remotely: keep off installing until there has been nobody at it.
    public void NoteRemoteInput() => _remoteInputAt = _clock();

    bool IsQuiet(DateTimeOffset now)
    {
        // All must hold. _remoteInputAt and _snoozedUntil start at MinValue, so neither blocks
        // before its first use.
        return now - _startedAt >= SettleAfterStart
            && _host.IdleFor >= IdleBeforeInstall
            && now - _remoteInputAt >= IdleBeforeInstall
            && _jobs.QueuedCount() == 0
            && now >= _snoozedUntil;
    }

    async Task<UpdateManifest?> Fetch()
    {
        _lastCheck = _clock();
        using var request = new HttpRequestMessage(HttpMethod.Get, _manifestUrl);
        // no-cache asks any cache on the way not to serve an older manifest than the server has.
        request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
        using var response = await _http.SendAsync(request);
        // 404 means nothing published; every other failing status throws.
        if (response.StatusCode == System.Net.HttpStatusCode.NotFound) return null; // nothing published yet
        response.EnsureSuccessStatusCode();
        var manifest = UpdateManifest.Parse(await response.Content.ReadAsStringAsync())
            ?? throw new InvalidDataException("latest.json is not a manifest");
        _latest = manifest.Version;
        return manifest;
    }

    // Keeps what is downloaded to the newest release that has something for this shop: removes
    // downloads that are no longer wanted, and then downloads the chosen one.
    async Task Prepare(UpdateManifest? manifest)
    {
        var file = manifest?.PickFor(_currentVersion, _arch, _publicKey);
        // A build that is no longer wanted is removed, so a stale download can never be installed
        // later.
        if (manifest is null || file is null || _state.IsRefused(manifest.Version))
        {
            ClearDownloads();
            return;
        }
        if (_ready?.Version == manifest.Version) return; // already in hand

        ClearDownloads();
        Directory.CreateDirectory(_directory);
        var staged = Path.Combine(_directory, "fastpos-" + manifest.Version + ".exe");
        // The download goes to a .part file and takes the staged name only after the hash matches.
        var part = staged + ".part";
        _downloading = manifest.Version;
        _progress = 0;
        Changed?.Invoke();
        try
        {
            using var response = await _http.GetAsync(file.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            // Without a Content-Length the total is 0, and the percentage stays 0 for the whole
            // download.
            var total = response.Content.Headers.ContentLength ?? 0;
            await using var input = await response.Content.ReadAsStreamAsync();
            await using (var output = File.Create(part))
            {
                var buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    // Done in long arithmetic, so large files do not overflow. For example,
                    // 150,000 of 2,000,000 bytes gives 7.
                    var percent = total > 0 ? (int)(received * 100 / total) : 0;
                    // Raises Changed only after a rise of at least five points, so a download
                    // signals about twenty times rather than once per buffer.
                    if (percent >= _progress + 5) { _progress = percent; Changed?.Invoke(); }
                }
            }
        }
        finally { _downloading = null; }
        // A truncated or altered file must never be put in over the working one.
        if (!string.Equals(await UpdateManifest.Sha256Of(part), file.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            File.Delete(part);
            throw new InvalidDataException("The download does not match its hash");
        }
        File.Move(part, staged, overwrite: true);
        _ready = (staged, manifest.Version);
        _lastError = null;
        Log.Info(Tag, "Downloaded " + manifest.Version + " for " + _arch);
    }

    async Task Install((string Path, string Version) ready)
    {
        // Back off the next automatic attempt in case this one does not go in.
        _snoozedUntil = _clock() + SnoozeAfterAttempt;
        Log.Info(Tag, "Installing " + ready.Version + " over " + _currentVersion);
        // Recorded before handing over, so the next start can count launches of the new build
        // against StartsBeforeRollBack.
        _state.Begin(_currentVersion, ready.Version);
        // Hands over to the installer; when it works this process is stopped before returning.
        await _host.Apply(ready.Path, ready.Version);
        // Reached only when Apply returned, meaning the new build did not take over.
        _lastError = ready.Version + " did not install, still running " + _currentVersion + "; the log has why";
        Changed?.Invoke();
    }

    void ClearDownloads()
    {
        // _ready is dropped first, so a file that could not be deleted is never used.
        _ready = null;
        try
        {
            if (Directory.Exists(_directory))
                foreach (var file in Directory.GetFiles(_directory)) File.Delete(file);
        }
        catch (IOException) { }
    }

    async Task Safely(Func<Task> step)
    {
        // Failures are recorded instead of thrown, so the timer and background tasks keep running.
        try { await step(); }
        catch (Exception e)
        {
            _lastError = Log.Describe(e);
            Log.Warn(Tag, "Update step failed", e);
        }
    }
}
