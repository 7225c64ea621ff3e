/*
 * Data shapes exchanged with the update server or stored locally, plus the exceptions the services
 * throw. Json.Options uses the web defaults, so keys are camelCase and matched case-insensitively,
 * and each DTO here is read and written with it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace AlroFen.Updater.Services;

internal static class Json
{
    /// <summary>
    /// A shared instance lets the serializer reuse its cached type metadata across calls.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web);
}

public sealed class AgreementDto
{
    /// <summary>
    /// String properties default to empty, so a missing JSON key deserializes as "" rather than
    /// null.
    /// </summary>
    public string Version { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
}

public sealed class ActivationResult
{
    public string Token { get; set; } = "";
    public long ExpiresAt { get; set; }
    public string TesterId { get; set; } = "";
    public string TesterName { get; set; } = "";
    public string Channel { get; set; } = "";
}

/// <summary>Everything the client needs to keep using its license (stored locally, DPAPI-protected).</summary>
public sealed class LicenseData
{
    public string Key { get; set; } = "";
    public string Token { get; set; } = "";
    public long TokenExpiresAt { get; set; }
    public string TesterId { get; set; } = "";
    public string TesterName { get; set; } = "";
    public string Channel { get; set; } = "";
    public string AgreementVersion { get; set; } = "";
    public string SignedName { get; set; } = "";
}

/// <summary>The signed envelope as served by the Worker: canonical JSON string + its ECDSA P-256 signature.</summary>
internal sealed class SignedManifestDto
{
    /// <summary>
    /// Kept as the raw JSON string because the signature covers those exact characters; it is
    /// parsed into ReleaseManifest only after verification.
    /// </summary>
    public string Manifest { get; set; } = "";
    public string Signature { get; set; } = "";
}

public sealed class ReleaseManifest
{
    public string Product { get; set; } = "";
    public string Version { get; set; } = "";
    public string Channel { get; set; } = "";
    public string Notes { get; set; } = "";
    public long Size { get; set; }
    public string Sha256 { get; set; } = "";
    public long PublishedAt { get; set; }
    /// <summary>
    /// MinUpdater is the only nullable manifest field.
    /// </summary>
    public string? MinUpdater { get; set; }
    public string TesterId { get; set; } = "";
    public string MachineId { get; set; } = "";
    public long IssuedAt { get; set; }
}

internal sealed class ErrorDto
{
    /// <summary>
    /// Both are nullable, so a partial error body still falls back to the http_&lt;status&gt; text.
    /// </summary>
    public string? Error { get; set; }
    public string? Message { get; set; }
}

public sealed class ApiException : Exception
{
    /// <summary>
    /// Status is 0 for failures found on the client, such as offline, timeout or bad signature, and
    /// the HTTP status otherwise.
    /// </summary>
    public int Status { get; }
    /// <summary>
    /// A short machine-readable token such as offline, timeout or the server's error field.
    /// </summary>
    public string Code { get; }
    public ApiException(int status, string code, string message, Exception? inner = null)
        : base(message, inner) { Status = status; Code = code; }
}

public sealed class InstallException : Exception
{
    public InstallException(string message) : base(message) { }
}
