/*
 * Finds the simulator's Community folder and reads the installed package version from it. A
 * user-set override wins if that folder exists. Otherwise each known UserCfg.opt location is
 * scanned for an InstalledPackagesPath line, and the first one whose Community subfolder exists is
 * returned. The version comes from the package_version field of manifest.json inside the package
 * folder.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace AlroFen.Updater.Services;

public sealed class CommunityLocator
{
    /// <summary>Where MSFS keeps UserCfg.opt. Microsoft Store builds live under the package LocalCache.</summary>
    private static IEnumerable<string> UserCfgCandidates()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        // The packaged-app install keeps UserCfg.opt under its LocalCache; this candidate is tried
        // before the roaming path.
        yield return Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache", "UserCfg.opt");
        yield return Path.Combine(roaming, "Microsoft Flight Simulator 2024", "UserCfg.opt");
    }

    public string? FindCommunityFolder()
    {
        var over = UserSettings.Load().CommunityFolderOverride;
        // An override pointing at a folder that no longer exists is ignored, not treated as an
        // error.
        if (!string.IsNullOrWhiteSpace(over) && Directory.Exists(over)) return over;

        foreach (var cfg in UserCfgCandidates())
        {
            if (!File.Exists(cfg)) continue;
            try
            {
                foreach (var line in File.ReadLines(cfg))
                {
                    var m = PackagesPathLine.Match(line);
                    if (m.Success)
                    {
                        // Example: InstalledPackagesPath "D:\Sim" yields D:\Sim\Community; if that
                        // folder is missing, scanning continues with later lines and files.
                        var candidate = Path.Combine(m.Groups[1].Value, "Community");
                        if (Directory.Exists(candidate)) return candidate;
                    }
                }
            }
            catch (IOException) { /* game writes the file; just try the next candidate */ }
        }
        return null;
    }

    public string? GetInstalledVersion(string communityFolder)
    {
        var dir = Path.Combine(communityFolder, AppConfig.PackageFolderName);
        var manifest = Path.Combine(dir, "manifest.json");
        if (!File.Exists(manifest)) return null;
        // A manifest that exists but can't be parsed or lacks package_version reports "unknown",
        // so an installed package is still told apart from none.
        return ReadPackageVersion(dir) ?? "unknown";
    }

    public static string? ReadPackageVersion(string packageFolder)
    {
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(Path.Combine(packageFolder, "manifest.json")));
            // A non-string package_version makes GetString throw, which the catch turns into null.
            return doc.RootElement.TryGetProperty("package_version", out var v) ? v.GetString() : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// The capture is lazy, so the path ends at the first closing quote.
    /// </summary>
    private static readonly Regex PackagesPathLine =
        new("^\\s*InstalledPackagesPath\\s+\"(.+?)\"", RegexOptions.Compiled);
}
