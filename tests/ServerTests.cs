/*
 * Tests ApiClient and UpdateService against a FakeServer built with one status and body, which
 * records each request with its body. They cover the shape of an activation request and its
 * refusal, fetching the agreement, and the manifest signature check. They also check the token and
 * machine-id headers and that calls needing a licence send nothing without one. The rest cover
 * downloads verified by size and SHA-256, reuse of a kept download, and how non-JSON replies and
 * an unreachable server map to ApiException codes.
 */
using System.Security.Cryptography;
using System.Text.Json;
using AlroFen.Updater.Services;
using Xunit;

namespace AlroFen.Updater.Tests;

/// <summary>Each test points FG650_SERVER_URL at its own FakeServer, so they don't run in parallel.</summary>
[CollectionDefinition("server", DisableParallelization = true)]
public class ServerCollection { }

[Collection("server")]
public class ServerTests
{
    /// <summary>
    /// Keeps every progress value in order, so a test can check the final report.
    /// </summary>
    private sealed class Recorder : IProgress<double>
    {
        public List<double> Reports { get; } = new();
        public void Report(double value) => Reports.Add(value);
    }

    /// <summary>
    /// The download body is 200,000 random bytes; the checks look only at its length and SHA-256.
    /// </summary>
    private static readonly byte[] Zip = RandomNumberGenerator.GetBytes(200_000);

    private static ReleaseManifest Release(long size, string sha256) =>
        new() { Version = "1.4.0", Size = size, Sha256 = sha256 };

    /// <summary>
    /// Uppercase hex from Convert.ToHexString is the form placed in the manifest's Sha256 for these
    /// tests.
    /// </summary>
    private static string Sha256Hex(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes));

    [Fact]
    public async Task Activate_SendsTrimmedKeyAndAgreement_RefusalStoresNoLicence()
    {
        using var server = new FakeServer(403, """{"error":"invalid_key","message":"Unknown key."}""");
        using var svc = new UpdateService();

        // The key carries surrounding spaces, and the request body must hold it trimmed.
        var ex = await Assert.ThrowsAsync<ApiException>(() =>
            svc.ActivateAsync("  ABCDE-FGHIJ-KLMNO-PQRST ", "3", "Jane Tester", "123456", CancellationToken.None));

        // A JSON error reply surfaces its HTTP status, error and message as Status, Code and
        // Message.
        Assert.Equal((403, "invalid_key", "Unknown key."), (ex.Status, ex.Code, ex.Message));
        var (request, body) = Assert.Single(server.Requests);
        Assert.Equal(("POST", "/v1/activate"), (request.HttpMethod, request.Url!.AbsolutePath));
        var json = JsonDocument.Parse(body).RootElement;
        Assert.Equal("ABCDE-FGHIJ-KLMNO-PQRST", json.GetProperty("key").GetString());
        Assert.Equal("3", json.GetProperty("agreement").GetProperty("version").GetString());
        Assert.Equal("Jane Tester", json.GetProperty("agreement").GetProperty("signedName").GetString());
        Assert.Equal(MachineId.Get(), json.GetProperty("machineId").GetString());
        Assert.Equal("123456", json.GetProperty("code").GetString());
        Assert.Null(svc.License.Load());
    }

    [Fact]
    public async Task GetAgreement_ReturnsTheServersAgreement()
    {
        using var server = new FakeServer(200, """{"version":"3","title":"Tester Agreement","text":"Keep it secret."}""");
        using var svc = new UpdateService();

        var a = await svc.GetAgreementAsync(CancellationToken.None);

        Assert.Equal(("3", "Tester Agreement", "Keep it secret."), (a.Version, a.Title, a.Text));
        Assert.Equal("/v1/agreement", Assert.Single(server.Requests).Request.Url!.AbsolutePath);
    }

    [Fact]
    public async Task GetManifest_SendsTokenAndMachineId_RefusesBadSignature()
    {
        // The manifest is sent as a JSON string nested inside the reply, beside a signature of 64
        // zero bytes that the client must reject.
        var manifest = JsonSerializer.Serialize(new { version = "1.4.0", machineId = MachineId.Get() });
        using var server = new FakeServer(200, JsonSerializer.Serialize(new { manifest, signature = Convert.ToBase64String(new byte[64]) }));
        using var api = new ApiClient();

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetManifestAsync("tok-1", CancellationToken.None));

        Assert.Equal("bad_signature", ex.Code);
        // The headers are checked on the recorded request even though its reply was refused.
        var request = Assert.Single(server.Requests).Request;
        Assert.Equal("Bearer tok-1", request.Headers["Authorization"]);
        Assert.Equal(MachineId.Get(), request.Headers["X-Machine-Id"]);
    }

    [Fact]
    public async Task GetLatest_WithoutLicence_FailsBeforeAnyRequest()
    {
        using var server = new FakeServer(200, "{}");
        using var svc = new UpdateService();

        // With no saved licence the service fails with not_activated, so the server records
        // nothing.
        var ex = await Assert.ThrowsAsync<ApiException>(() => svc.GetLatestAsync(CancellationToken.None));

        Assert.Equal("not_activated", ex.Code);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Download_VerifiedBytesLandAtDestination()
    {
        using var server = new FakeServer(200, Zip);
        using var api = new ApiClient();
        var dest = Path.Combine(TestSupport.NewDir(), "release.zip");
        var progress = new Recorder();

        // The last progress report must be 1, and no .part file may remain after success.
        await api.DownloadAsync("tok-1", Release(Zip.Length, Sha256Hex(Zip)), dest, progress, CancellationToken.None);

        Assert.Equal(Zip, File.ReadAllBytes(dest));
        Assert.False(File.Exists(dest + ".part"));
        Assert.Equal(1, progress.Reports[^1]);
        var request = Assert.Single(server.Requests).Request;
        // The download path ends with the release version.
        Assert.Equal(("/v1/download/1.4.0", "Bearer tok-1"), (request.Url!.AbsolutePath, request.Headers["Authorization"]));
    }

    [Theory]
    [InlineData(true)]  // size differs from the manifest
    [InlineData(false)] // hash differs from the manifest
    public async Task Download_Mismatch_ThrowsAndLeavesNoFile(bool wrongSize)
    {
        using var server = new FakeServer(200, Zip);
        using var api = new ApiClient();
        var dest = Path.Combine(TestSupport.NewDir(), "release.zip");
        // In the first case the expected size is one byte too large. In the second the hash is
        // that of a single zero byte, which differs from the body's.
        var release = wrongSize ? Release(Zip.Length + 1, Sha256Hex(Zip)) : Release(Zip.Length, Sha256Hex(new byte[1]));

        var ex = await Assert.ThrowsAsync<ApiException>(() => api.DownloadAsync("tok-1", release, dest, null, CancellationToken.None));

        Assert.Equal("bad_download", ex.Code);
        // On a mismatch, neither the destination nor its .part file may remain.
        Assert.False(File.Exists(dest));
        Assert.False(File.Exists(dest + ".part"));
    }

    [Fact]
    public async Task DownloadService_ReusesVerifiedFile_WithoutAskingServer()
    {
        using var server = new FakeServer(200, Zip);
        using var svc = new UpdateService();
        var release = Release(Zip.Length, Sha256Hex(Zip));
        var dir = Directory.CreateDirectory(Path.Combine(AppConfig.DataDir, "downloads")).FullName;
        // A kept download is named FLUGSTROM650-{version}-{first 12 hash characters}.zip in
        // DataDir/downloads. Since this file matches the release's size and hash, the service
        // returns its path without a request.
        var kept = Path.Combine(dir, $"FLUGSTROM650-1.4.0-{release.Sha256[..12]}.zip");
        File.WriteAllBytes(kept, Zip);

        Assert.Equal(kept, await svc.DownloadAsync(release, null, CancellationToken.None));
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task Deactivate_WithoutLicence_CompletesAndLeavesNone()
    {
        using var server = new FakeServer(200, "{}");
        using var svc = new UpdateService();

        // Deactivating without a licence completes without contacting the server.
        await svc.DeactivateAsync(CancellationToken.None);

        Assert.Null(svc.License.Load());
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task ErrorReplies_NonJsonStatusAndNoServer()
    {
        using (var server = new FakeServer(503, "<html>Service Unavailable</html>"))
        using (var api = new ApiClient())
        {
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetAgreementAsync(CancellationToken.None));
            // A 503 with an HTML body has no error JSON, so the code falls back to http_ followed
            // by the status.
            Assert.Equal((503, "http_503"), (ex.Status, ex.Code));
        }

        // The server URL now points at a port where nothing in this test listens, so the
        // connection fails with status 0 and code offline.
        Environment.SetEnvironmentVariable("FG650_SERVER_URL", $"http://127.0.0.1:{TestSupport.FreePort()}/");
        using (var api = new ApiClient())
        {
            var ex = await Assert.ThrowsAsync<ApiException>(() => api.GetAgreementAsync(CancellationToken.None));
            Assert.Equal((0, "offline"), (ex.Status, ex.Code));
        }
    }
}
