using System.Net;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Fast.Core.Data;
using Fast.Core.Update;

namespace Fast.Tests;

public class UpdaterTests
{
    private const string ManifestUrl = "https://updates.test/latest.json";
    private const string FileUrl = "https://updates.test/build.exe";

    private sealed class Host : IUpdateHost
    {
        public readonly TaskCompletionSource<(string Path, string Version)> Applied = new();
        public TimeSpan IdleFor => TimeSpan.FromHours(1);
        public Task Apply(string stagedPath, string version)
        {
            Applied.TrySetResult((stagedPath, version));
            return Task.CompletedTask;
        }
    }

    /// <summary>Serves the manifest and the build from memory.</summary>
    private sealed class Downloads(string manifest, byte[] build) : HttpMessageHandler
    {
        /// <summary>
        /// Any URL other than the manifest's gets the build bytes, so the hash alone decides
        /// whether the download is accepted.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken) =>
            Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = request.RequestUri!.ToString() == ManifestUrl ? new StringContent(manifest) : new ByteArrayContent(build),
            });
    }

    /// <summary>A manifest for this machine's runtime, signed with a key made here.</summary>
    private static (string Manifest, string PublicKey) Signed(string sha256)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var manifest = new UpdateManifest
        {
            Version = "9.1.0",
            Files = new() { [RuntimeInformation.RuntimeIdentifier] = new UpdateFile(FileUrl, sha256) },
        };
        // Signs SignedText, not the JSON. The signature is added afterwards with "with", so it
        // cannot be part of what was signed. P1363 gives r and s as fixed-width halves, 64 bytes
        // on P-256.
        var signature = key.SignData(Encoding.UTF8.GetBytes(manifest.SignedText), HashAlgorithmName.SHA256,
            DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        var json = JsonSerializer.Serialize(manifest with { Signature = Convert.ToBase64String(signature) }, Fast.Core.Util.Json.Options);
        // The public key goes to the updater as base64 SubjectPublicKeyInfo.
        return (json, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
    }

    private static (Updater, Host) Build(string data, string manifest, string publicKey, byte[] build)
    {
        var host = new Host();
        var updater = new Updater(data, new UpdateState(data), new JobLedger(data), host, new Downloads(manifest, build),
            currentVersion: "1.0.0", publicKey: publicKey, manifestUrl: ManifestUrl, reportGrace: TimeSpan.Zero);
        return (updater, host);
    }

    [Fact]
    public async Task ASignedBuildWhoseHashMatchesIsPutIn()
    {
        using var shop = new Shop();
        var build = Encoding.UTF8.GetBytes("the new build");
        var (manifest, key) = Signed(Convert.ToHexStringLower(SHA256.HashData(build)));
        var (updater, host) = Build(shop.Data, manifest, key, build);

        var answer = await updater.UpdateNow();

        Assert.True(answer.Ok, answer.Message);
        var applied = await host.Applied.Task.WaitAsync(TimeSpan.FromSeconds(10));
        Assert.Equal("9.1.0", applied.Version);
        Assert.Equal(build, await File.ReadAllBytesAsync(applied.Path));
        // A fresh UpdateState reads the pending version back from the data folder, as the next
        // start would.
        Assert.Equal("9.1.0", new UpdateState(shop.Data).Current.Pending);
    }

    [Fact]
    public async Task ADownloadThatDoesNotMatchItsHashIsRefused()
    {
        using var shop = new Shop();
        var (manifest, key) = Signed(Convert.ToHexStringLower(SHA256.HashData("the real build"u8)));
        var (updater, host) = Build(shop.Data, manifest, key, "something else"u8.ToArray());

        await updater.UpdateNow();

        // Polls for up to 100 × 50 ms = 5 s, because the hash check finishes after UpdateNow has
        // returned.
        for (var i = 0; i < 100 && updater.LastError is null; i++) await Task.Delay(50);
        Assert.Equal("The download does not match its hash", updater.LastError);
        Assert.False(host.Applied.Task.IsCompleted);
        Assert.False(updater.IsReady);
    }

    [Fact]
    public async Task AManifestSignedWithAnotherKeyIsNotInstalled()
    {
        using var shop = new Shop();
        var build = "the new build"u8.ToArray();
        var (manifest, _) = Signed(Convert.ToHexStringLower(SHA256.HashData(build)));
        // Only this second key matters; the "00" hash in its manifest is never read.
        var (_, otherKey) = Signed("00");
        var (updater, host) = Build(shop.Data, manifest, otherKey, build);

        var answer = await updater.UpdateNow();

        Assert.False(answer.Ok);
        Assert.Contains("not signed for this app", answer.Message);
        Assert.False(host.Applied.Task.IsCompleted);
    }

    [Fact]
    public void ABuildStartedThreeTimesWithoutProofIsRolledBackAndRefused()
    {
        using var shop = new Shop();
        var state = new UpdateState(shop.Data);
        state.Begin("1.0.0", "1.1.0");

        Assert.Equal(StartDecision.Run, state.OnStart("1.1.0"));
        Assert.Equal(StartDecision.Run, state.OnStart("1.1.0"));
        // The third start without Proven rolls back, and from then on the version is refused.
        Assert.Equal(StartDecision.RollBack, state.OnStart("1.1.0"));
        Assert.True(state.IsRefused("1.1.0"));

        state.Begin("1.0.0", "1.2.0");
        Assert.Equal(StartDecision.Run, state.OnStart("1.2.0"));
        // Once proven, later starts run and the version is not refused.
        state.Proven();
        Assert.Equal(StartDecision.Run, state.OnStart("1.2.0"));
        Assert.False(state.IsRefused("1.2.0"));
    }
}
