/*
 * Turns a scanned link or typed code into a six-digit pairing code, claims it through the API, and
 * stores the returned credentials. Claim first checks any existing pairing: if the server still
 * answers, it reports AlreadyPaired; if the server says the pairing is revoked, it forgets it
 * locally and claims the new code; any other error stops the claim. Forget detaches printers
 * before clearing credentials.
 */
using Fast.Core.Net;
using Fast.Core.Util;

namespace Fast.Core.Data;

/// <summary>
/// Links this computer to a shop's account with a one-time code, and undoes that link.
/// </summary>
public sealed class Pairing
{
    private readonly FastApi _api;
    private readonly DeviceCredentials _credentials;
    private readonly PrinterRepository _printers;

    private const string Tag = "Pairing";

    public Pairing(FastApi api, DeviceCredentials credentials, PrinterRepository printers)
    {
        _api = api;
        _credentials = credentials;
        _printers = printers;
    }

    /// <summary>
    /// Reads either a scanned <c>fastpair:</c> link or a typed six-digit code. Returns null when
    /// the input is neither.
    /// </summary>
    public static (string Code, string? ApiBase)? ParseInput(string raw)
    {
        string trimmed = raw.Trim();

        if (trimmed.StartsWith("fastpair:", StringComparison.OrdinalIgnoreCase))
        {
            string[] parts = trimmed.Split(':', 4);
            if (parts.Length < 3)
                return null;

            // Non-digits are dropped here, so a scanned "12-34 56" still yields "123456".
            string scannedCode = new string(parts[2].Where(char.IsAsciiDigit).ToArray());
            string? apiBase = parts.Length == 4 && !string.IsNullOrWhiteSpace(parts[3]) ? parts[3] : null;
            if (scannedCode.Length != 6)
                return null;

            return (scannedCode, apiBase);
        }

        string typedCode = new string(trimmed.Where(char.IsAsciiDigit).ToArray());
        // Unlike the scanned path, typed input may contain only digits, whitespace and hyphens;
        // "12a3456" has six digits but is rejected.
        if (typedCode.Length != 6 || !trimmed.All(c => char.IsAsciiDigit(c) || char.IsWhiteSpace(c) || c == '-'))
            return null;

        return (typedCode, null);
    }

    public async Task<Result> Claim(string code, string apiBase)
    {
        if (_credentials.IsPaired)
        {
            try
            {
                // Calling Me proves the saved pairing still works; a blank server name falls back
                // to the stored one.
                return new Result.AlreadyPaired(Blank((await _api.Me()).StoreName) ?? _credentials.StoreName);
            }
            catch (TrpcException e) when (e.IsRevoked)
            {
                Log.Info(Tag, "Old pairing is gone from the server; claiming the new code");
                // After forgetting, control falls through to the new claim below.
                Forget();
            }
            catch
            {
                // Any other failure keeps the current pairing instead of overwriting it.
                return new Result.Failed("This computer is already set up for " + (Blank(_credentials.StoreName) ?? "a shop") + ". Check the connection and try again, or remove it from the Printers page first.");
            }
        }

        try
        {
            PairingResult paired = await _api.CompletePairing(code, apiBase);
            _credentials.Save(paired, apiBase);
            Log.Info(Tag, $"Paired with {paired.StoreName} as device {paired.DeviceId}");
            return new Result.Paired(paired.StoreName ?? "", paired.DeviceId);
        }
        catch (Exception e)
        {
            return new Result.Failed(Log.Describe(e));
        }
    }

    /// <summary>Drops the link to the server, keeping the printers as local ones.</summary>
    public void Forget()
    {
        // A detach failure is only logged, so the credentials are still cleared.
        try
        {
            _printers.DetachFromServer();
        }
        catch (Exception e)
        {
            Log.Warn(Tag, "Could not detach the local printers", e);
        }
        _credentials.ForgetPairing();
    }

    private static string? Blank(string? value) => string.IsNullOrWhiteSpace(value) ? null : value;

    public abstract record Result
    {
        public sealed record Paired(string StoreName, long DeviceId) : Result;

        public sealed record AlreadyPaired(string? StoreName) : Result;

        public sealed record Failed(string Message) : Result;
    }
}
