using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace AlroFen.Updater.Services;

public static class MachineId
{
    private static string? _cached;

    /// <summary>
    /// Stable, anonymous device fingerprint: SHA-256 of the Windows MachineGuid.
    /// Same value every launch; re-imaging the PC produces a new one.
    /// </summary>
    public static string Get()
    {
        if (_cached is not null) return _cached;

        string raw;
        try
        {
            // The 64-bit view reads the same key whether the process is 32- or 64-bit.
            using var hk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var key = hk.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            raw = key?.GetValue("MachineGuid") as string
                  ?? throw new InvalidOperationException("MachineGuid missing");
        }
        catch
        {
            // This fallback ties the id to the PC and user names, so renaming either changes it.
            raw = Environment.MachineName + "|" + Environment.UserName;
        }

        // Trimmed and lowercased first, so case or spacing differences don't change the
        // 64-character hex result.
        return _cached = Convert.ToHexString(
            SHA256.HashData(Encoding.UTF8.GetBytes("AlroFen.FG650:" + raw.Trim().ToLowerInvariant())))
            .ToLowerInvariant();
    }
}
