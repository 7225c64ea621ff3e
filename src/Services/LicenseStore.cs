/*
 * Persists the license record as JSON encrypted with Windows DPAPI for the current user, mixed
 * with fixed extra entropy.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace AlroFen.Updater.Services;

/// <summary>
/// Local, device-bound license record. Protected with DPAPI (current user) so the token isn't a
/// plain-text secret on disk.
/// </summary>
public sealed class LicenseStore
{
    private static string FilePath => Path.Combine(AppConfig.DataDir, "license.dat");
    private static readonly byte[] Entropy = "AlroFen.FG650.License.v1"u8.ToArray();

    public LicenseData? Load()
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var cipher = File.ReadAllBytes(FilePath);
            // Unprotect fails for a file from another user or machine, or a damaged one, and Load
            // then returns null just as for a missing file.
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<LicenseData>(plain, Json.Options);
        }
        catch { return null; }
    }

    public void Save(LicenseData data)
    {
        Directory.CreateDirectory(AppConfig.DataDir);
        var plain = JsonSerializer.SerializeToUtf8Bytes(data, Json.Options);
        var cipher = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
        // Replaces any existing record whole.
        File.WriteAllBytes(FilePath, cipher);
    }

    public void Clear()
    {
        // A missing or locked file is ignored.
        try { File.Delete(FilePath); } catch { }
    }
}
