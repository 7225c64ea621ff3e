using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlroFen.Updater.Services;

/// <summary>
/// Orchestrates the whole user-facing flow: activation -> token refresh -> manifest ->
/// download. Talks to the API through ApiClient and persists the license
/// through LicenseStore.
/// </summary>
public sealed class UpdateService : IDisposable
{
    private readonly ApiClient _api = new();
    public LicenseStore License { get; } = new();
    public CommunityLocator Locator { get; } = new();
    public Installer Installer { get; } = new();

    public Task<AgreementDto> GetAgreementAsync(CancellationToken ct) => _api.GetAgreementAsync(ct);

    /// <summary>Activate with a product key and the accepted agreement version.</summary>
    public async Task<LicenseData> ActivateAsync(string key, string agreementVersion, string signedName,
        string? code, CancellationToken ct)
    {
        // The trimmed key is what gets stored, so later silent renewals send the same value.
        key = key.Trim();
        var a = await _api.ActivateAsync(key, agreementVersion, signedName, code, ct);
        var data = new LicenseData
        {
            Key = key,
            Token = a.Token,
            TesterId = a.TesterId,
            TesterName = a.TesterName,
            Channel = a.Channel,
            TokenExpiresAt = a.ExpiresAt,
            AgreementVersion = agreementVersion,
            SignedName = signedName,
        };
        // Every activation, including silent renewals, persists the new token and expiry.
        License.Save(data);
        return data;
    }

    /// <summary>Latest release for the tester's channel.</summary>
    public Task<ReleaseManifest> GetLatestAsync(CancellationToken ct) =>
        WithTokenAsync(t => _api.GetManifestAsync(t, ct), ct);

    /// <summary>Download the release zip into the app's private download folder, reusing a
    /// previously verified file when there is one. Returns the local path.</summary>
    public async Task<string> DownloadAsync(ReleaseManifest m, IProgress<double>? progress, CancellationToken ct)
    {
        var dir = Path.Combine(AppConfig.DataDir, "downloads");
        Directory.CreateDirectory(dir);
        // The name includes the first 12 characters of the hash, so two builds with the same
        // version get different files. A hash shorter than 12 characters throws here.
        var path = Path.Combine(dir, $"FLUGSTROM650-{m.Version}-{m.Sha256[..12]}.zip");

        // The size check comes first, so a partial file is rejected without hashing it. The
        // manifest hash is lowercased to match Sha256OfFileAsync.
        if (File.Exists(path) && new FileInfo(path).Length == m.Size
            && await Sha256OfFileAsync(path, ct) == m.Sha256.ToLowerInvariant())
        {
            progress?.Report(1);
            return path; // already fully and verifiably downloaded
        }

        // leftovers from a superseded or aborted release
        foreach (var old in Directory.GetFiles(dir))
            if (!string.Equals(old, path, StringComparison.OrdinalIgnoreCase))
                try { File.Delete(old); } catch { }

        await WithTokenAsync(async t =>
        {
            await _api.DownloadAsync(t, m, path, progress, ct);
            return true;
        }, ct);
        return path;
    }

    public async Task DeactivateAsync(CancellationToken ct)
    {
        // Other ApiExceptions still clear the local license. Any other exception propagates, and
        // the license stays.
        try { await WithTokenAsync(async t => { await _api.DeactivateAsync(t, ct); return true; }, ct); }
        catch (ApiException e) when (e.Code == "move_limit")
        {
            throw; // surface to the UI
        }
        catch (ApiException) { /* still clear locally */ }
        License.Clear();
    }

    /// <summary>A token that is valid for at least a day, renewing silently via activation.</summary>
    private async Task<string> TokenAsync(bool forceRefresh, CancellationToken ct)
    {
        var lic = License.Load() ?? throw new ApiException(0, "not_activated", "Enter your product key to continue.", null);
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        // 86_400 seconds is one day. A token with 3,600 seconds left is renewed now.
        if (forceRefresh || lic.TokenExpiresAt - now < 86_400)
        {
            // Renewal re-activates with the stored key, agreement and name but no code.
            lic = await ActivateAsync(lic.Key, lic.AgreementVersion, lic.SignedName, code: null, ct);
        }
        return lic.Token;
    }

    /// <summary>Run <paramref name="call"/> with a token, swapping in a fresh one exactly
    /// once if the server says the token is unusable.</summary>
    private async Task<T> WithTokenAsync<T>(Func<string, Task<T>> call, CancellationToken ct)
    {
        var token = await TokenAsync(false, ct);
        try { return await call(token); }
        catch (ApiException e) when (e.Code is "token_expired" or "bad_token" or "machine_removed")
        {
            token = await TokenAsync(true, ct);
            return await call(token);
        }
    }

    private static async Task<string> Sha256OfFileAsync(string path, CancellationToken ct)
    {
        await using var fs = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(fs, ct);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    public void Dispose() => _api.Dispose();
}
