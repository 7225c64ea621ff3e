/*
 * Wraps the update server's HTTP endpoints: reading the agreement, activating a key, fetching a
 * signed release manifest, streaming the release download and deactivating. Each call goes through
 * SendAsync, which turns network failures and timeouts into ApiException. It then goes through
 * EnsureOkAsync, which turns non-success statuses into ApiException carrying the server's error
 * code. Short calls get a 30-second linked token from Timed, while the download runs only on the
 * caller's token. Authenticated calls need a token from an earlier activation, and DownloadAsync
 * needs a manifest from GetManifestAsync because it checks the bytes against that manifest's size
 * and hash.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace AlroFen.Updater.Services;

/// <summary>Talks to the license Worker (fg650-updates …/v1/*).</summary>
public sealed class ApiClient : IDisposable
{
    /// <summary>
    /// The single shared client; its base address and User-Agent apply to every request, and
    /// Dispose releases it.
    /// </summary>
    private readonly HttpClient _http;

    public ApiClient()
    {
        // With no client-level timeout, a cancellation from SendAsync can only come from the
        // tokens passed in, which is what lets SendAsync tell a timeout from a user cancel.
        _http = new HttpClient
        {
            BaseAddress = new Uri(AppConfig.ServerBaseUrl),
            Timeout = Timeout.InfiniteTimeSpan, // per-request tokens instead (downloads are big)
        };
        _http.DefaultRequestHeaders.UserAgent.ParseAdd("FG650Updater/" + AppConfig.UpdaterVersion);
    }

    public async Task<AgreementDto> GetAgreementAsync(CancellationToken ct)
    {
        // The linked source fires after 30 seconds or when ct fires; the body is read with the
        // same timed token, so sending and reading share one 30-second budget.
        using var timed = Timed(ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, "v1/agreement");
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, timed.Token, ct);
        await EnsureOkAsync(resp, ct);
        // A JSON null body deserializes to null and is reported as bad_response with status 0.
        return await resp.Content.ReadFromJsonAsync<AgreementDto>(Json.Options, timed.Token)
            ?? throw new ApiException(0, "bad_response", "The server sent an empty reply.");
    }

    public async Task<ActivationResult> ActivateAsync(
        string key, string agreementVersion, string signedName, string code, CancellationToken ct)
    {
        using var timed = Timed(ct);
        // Serialized with the web defaults, so these members go out as camelCase keys such as
        // machineId and machineLabel, with the agreement nested as version and signedName.
        var body = new
        {
            key,
            machineId = MachineId.Get(),
            machineLabel = Environment.MachineName,
            updaterVersion = AppConfig.UpdaterVersion,
            agreement = new { version = agreementVersion, signedName },
            code,
        };
        using var req = new HttpRequestMessage(HttpMethod.Post, "v1/activate")
        {
            Content = JsonContent.Create(body, options: Json.Options),
        };
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, timed.Token, ct);
        await EnsureOkAsync(resp, ct);
        return await resp.Content.ReadFromJsonAsync<ActivationResult>(Json.Options, timed.Token)
            ?? throw new ApiException(0, "bad_response", "The server sent an empty reply.");
    }

    /// <summary>Fetches and verifies the manifest. The ECDSA signature is checked against the public key
    /// compiled into the updater — a compromised server can't push a look-alike payload.</summary>
    public async Task<ReleaseManifest> GetManifestAsync(string token, CancellationToken ct)
    {
        using var timed = Timed(ct);
        using var req = new HttpRequestMessage(HttpMethod.Get, "v1/manifest");
        Authorize(req, token);
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, timed.Token, ct);
        await EnsureOkAsync(resp, ct);

        var signed = await resp.Content.ReadFromJsonAsync<SignedManifestDto>(Json.Options, timed.Token)
            ?? throw new ApiException(0, "bad_response", "The server sent an empty reply.");

        // The signature covers the exact manifest string as received, so it is checked before any
        // parsing; a malformed signature makes VerifySignature return false rather than throw.
        if (!VerifySignature(signed.Manifest, signed.Signature))
            throw new ApiException(0, "bad_signature",
                "The update information failed its signature check, so nothing was downloaded.");

        var manifest = JsonSerializer.Deserialize<ReleaseManifest>(signed.Manifest, Json.Options)
            ?? throw new ApiException(0, "bad_response", "Unreadable update information.");

        // The signed machine id must match this PC's; comparing case-insensitively accepts either
        // hex case.
        if (!string.Equals(manifest.MachineId, MachineId.Get(), StringComparison.OrdinalIgnoreCase))
            throw new ApiException(0, "bad_signature", "The update information was issued for a different PC.");

        return manifest;
    }

    /// <summary>Streams the release zip to <paramref name="destPath"/> and verifies SHA-256 on the fly.</summary>
    public async Task DownloadAsync(
        string token, ReleaseManifest m, string destPath,
        IProgress<double>? progress, CancellationToken ct)
    {
        // Escaping keeps characters such as '+' or '/' in the version inside one path segment.
        using var req = new HttpRequestMessage(HttpMethod.Get, "v1/download/" + Uri.EscapeDataString(m.Version));
        Authorize(req, token);
        // ResponseHeadersRead returns once headers arrive so the body can be streamed; ct is
        // passed as both tokens, so a cancel here surfaces as OperationCanceledException, not a
        // timeout ApiException.
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct, ct);
        await EnsureOkAsync(resp, ct);

        var part = destPath + ".part";
        // Progress uses Content-Length when the server sends it, else the manifest's size.
        var total = resp.Content.Headers.ContentLength ?? m.Size;
        long done = 0;
        // Starting below zero makes the first chunk always report.
        double lastReported = -1;
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        await using (var src = await resp.Content.ReadAsStreamAsync(ct))
        await using (var dst = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            var buf = new byte[64 * 1024];
            int n;
            while ((n = await src.ReadAsync(buf, ct)) > 0)
            {
                await dst.WriteAsync(buf.AsMemory(0, n), ct);
                // Hashing each slice as it is written avoids a second pass over the file.
                hash.AppendData(buf, 0, n);
                done += n;
                // Example: with a 200 MB total, reports come about every 1 MB; with a total of 0
                // the ratio stays 0, so only the first chunk reports.
                var p = total > 0 ? (double)done / total : 0;
                if (p - lastReported >= 0.005) // throttle UI marshalling to every 0.5 %
                {
                    lastReported = p;
                    progress?.Report(p);
                }
            }
        }

        var actual = Convert.ToHexString(hash.GetHashAndReset()).ToLowerInvariant();
        // Both the byte count and the hash must match the manifest; the count is compared with
        // m.Size, not the header length.
        if (done != m.Size || actual != m.Sha256.ToLowerInvariant())
        {
            // Deletion is best-effort; the checksum error is thrown either way.
            try { File.Delete(part); } catch { }
            throw new ApiException(0, "bad_download",
                "The download was damaged (checksum mismatch). Please try again.");
        }

        // Only a verified file reaches destPath; overwrite replaces an existing file of that name.
        File.Move(part, destPath, overwrite: true);
        // A final 1 is reported even when throttling skipped the last fraction.
        progress?.Report(1);
    }

    public async Task DeactivateAsync(string token, CancellationToken ct)
    {
        using var timed = Timed(ct);
        using var req = new HttpRequestMessage(HttpMethod.Post, "v1/deactivate");
        Authorize(req, token);
        using var resp = await SendAsync(req, HttpCompletionOption.ResponseContentRead, timed.Token, ct);
        // No body is read; any 2xx status counts as success.
        await EnsureOkAsync(resp, ct);
    }

    // ---------------------------------------------------------------------

    /// <summary>ECDSA P-256 signature check. The X.509 SubjectPublicKeyInfo: 26-byte preamble
    /// (30 59 30 13 06 07 2A 86 48 CE 3D 02 01 06 08 2A 86 48 CE 3D 03 01 07 03 42 00) + 65-byte point.</summary>
    private static bool VerifySignature(string text, string signatureB64)
    {
        try
        {
            // The public key is fixed in the code; any exception from key import, base64 decoding
            // or verification yields false.
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String("MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEywjoutkyxr7SZ+teJXaP+kBsvKdVCGHlEkw3/nsQIsvgPKlVMiJ0Xnha/CKLs7M+HZdIpe62HNSjds5TeoNyoQ=="), out _);
            // Verification runs over the UTF-8 bytes of the text with SHA-256.
            return ecdsa.VerifyData(Encoding.UTF8.GetBytes(text), Convert.FromBase64String(signatureB64),
                HashAlgorithmName.SHA256);
        }
        catch
        {
            return false;
        }
    }

    private static void Authorize(HttpRequestMessage req, string token)
    {
        // Every authenticated call sends the bearer token together with this PC's machine id
        // header.
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        req.Headers.Add("X-Machine-Id", MachineId.Get());
    }

    private static CancellationTokenSource Timed(CancellationToken ct, int seconds = 30)
    {
        // Cancels when the caller's token cancels or after the given seconds; the caller must
        // dispose it to release the timer.
        var c = CancellationTokenSource.CreateLinkedTokenSource(ct);
        c.CancelAfter(TimeSpan.FromSeconds(seconds));
        return c;
    }

    private async Task<HttpResponseMessage> SendAsync(
        HttpRequestMessage req, HttpCompletionOption option,
        CancellationToken token, CancellationToken userToken)
    {
        try
        {
            return await _http.SendAsync(req, option, token);
        }
        catch (HttpRequestException ex)
        {
            // Connection failures carry status 0 and code offline.
            throw new ApiException(0, "offline", "Can't reach the AlroFen update server. Check your internet connection and try again.", ex);
        }
        catch (OperationCanceledException ex) when (!userToken.IsCancellationRequested)
        {
            // A cancellation counts as a timeout only while the caller's token is uncancelled; a
            // user cancel propagates unchanged.
            throw new ApiException(0, "timeout", "The update server took too long to answer. Try again in a minute.", ex);
        }
    }

    private static async Task EnsureOkAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        if (resp.IsSuccessStatusCode) return;
        ErrorDto? err = null;
        // Error bodies that are empty or not JSON are ignored, leaving err null.
        try { err = await resp.Content.ReadFromJsonAsync<ErrorDto>(Json.Options, ct); } catch { }
        var status = (int)resp.StatusCode;
        // Example: a 403 with no readable body becomes code http_403 and message "Server error
        // (403).".
        throw new ApiException(status, err?.Error ?? $"http_{status}", err?.Message ?? $"Server error ({status}).");
    }

    public void Dispose() => _http.Dispose();
}
