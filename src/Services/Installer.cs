using System.Diagnostics;
using System.IO;
using System.IO.Compression;

namespace AlroFen.Updater.Services;

public sealed class Installer
{
    private const int BackupsToKeep = 2;

    public static bool IsSimRunning()
    {
        return Process.GetProcessesByName("FlightSimulator2024").Length > 0
            || Process.GetProcessesByName("FlightSimulator").Length > 0;
    }

    /// <param name="zipPath">The verified download.</param>
    /// <returns>Path of the installed folder.</returns>
    public string Install(string zipPath, ReleaseManifest release, string communityFolder, IProgress<string>? status)
    {
        // Refused while either simulator process is running, since it may hold the package files
        // open.
        if (IsSimRunning())
            throw new InstallException("Close Microsoft Flight Simulator 2024 before installing.");

        var targetDir = Path.Combine(communityFolder, AppConfig.PackageFolderName);
        var td = new DirectoryInfo(targetDir);
        // If the package folder is a link, install into its real target so the link itself stays
        // in place.
        if (td.Exists && td.LinkTarget is not null)
        {
            var resolved = td.ResolveLinkTarget(returnFinalTarget: true);
            if (resolved is not null && Directory.Exists(resolved.FullName))
                targetDir = resolved.FullName;
        }
        // The work area sits beside the Community folder, so with target Sim\Community\X it is
        // Sim\.alrofen. This keeps staging and backups on the same drive as the target. At a drive
        // root it falls back to the app data folder.
        var communityParent = Directory.GetParent(Path.GetDirectoryName(targetDir)!)?.FullName;
        var workRoot = communityParent is not null
            ? Path.Combine(communityParent, ".alrofen")
            : Path.Combine(AppConfig.DataDir, "work");
        var staging = Path.Combine(workRoot, "staging-" + Guid.NewGuid().ToString("N")[..8]);
        var backupRoot = Path.Combine(workRoot, "backups", "flugstrom650");
        string? backup = null;

        try
        {
            status?.Report("Unpacking…");
            Directory.CreateDirectory(staging);
            ExtractSafe(zipPath, staging, status);

            var packageRoot = FindPackageRoot(staging)
                ?? throw new InstallException("The download doesn't contain an MSFS package (manifest.json missing).");

            // Sanity-check that the package matches what the server claimed.
            var inZip = CommunityLocator.ReadPackageVersion(packageRoot);
            // A package with no readable package_version skips this check.
            if (inZip is not null && VersionUtil.Compare(inZip, release.Version) != 0)
                throw new InstallException($"The package says version {inZip} but the release is {release.Version}.");

            if (Directory.Exists(targetDir))
            {
                status?.Report("Backing up the current version…");
                var oldVer = CommunityLocator.ReadPackageVersion(targetDir) ?? "unknown";
                // The version comes from the old manifest, so Safe replaces characters Windows
                // forbids in folder names.
                backup = Path.Combine(backupRoot, $"{Safe(oldVer)}_{DateTime.Now:yyyyMMdd-HHmmss}");
                Directory.CreateDirectory(backupRoot);
                // Move the folder aside instead of copying — fast, and it stays restorable.
                MoveDirectory(targetDir, backup);
            }

            status?.Report("Installing…");
            try
            {
                // After the backup move targetDir no longer exists, so this move doesn't collide
                // with the old version.
                MoveDirectory(packageRoot, targetDir);
            }
            catch
            {
                // Put the old version back if the new one can't be placed.
                if (backup is not null)
                {
                    // Rollback happens only when a backup was taken. Its own failures are
                    // swallowed so the original error is rethrown.
                    try { if (Directory.Exists(targetDir)) Directory.Delete(targetDir, true); } catch { }
                    try { MoveDirectory(backup, targetDir); } catch { }
                }
                throw;
            }

            // Runs only after a successful install, and the backup just taken counts toward the
            // two kept.
            PruneBackups(backupRoot);
            return targetDir;
        }
        catch (UnauthorizedAccessException)
        {
            // InstallExceptions thrown above pass through untouched; only these system errors are
            // reworded.
            throw new InstallException("Windows blocked access to the Community folder. Close any program using the aircraft files and try again.");
        }
        catch (IOException ex) when (ex is not FileNotFoundException)
        {
            // A missing file is excluded and surfaces as FileNotFoundException.
            throw new InstallException("A file is in use or the disk is full: " + ex.Message);
        }
        finally
        {
            // Staging is removed whether the install succeeded or failed.
            try { if (Directory.Exists(staging)) Directory.Delete(staging, true); } catch { }
        }
    }

    private static void ExtractSafe(string zipPath, string dest, IProgress<string>? status)
    {
        // The trailing separator stops a sibling such as "staging-ab12cd34x" from passing the
        // prefix check for "staging-ab12cd34".
        var full = Path.GetFullPath(dest).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        using var archive = ZipFile.OpenRead(zipPath);
        var total = archive.Entries.Count;
        var done = 0;
        var lastPct = -1;
        foreach (var entry in archive.Entries)
        {
            done++;
            var target = Path.GetFullPath(Path.Combine(dest, entry.FullName));
            // Any entry resolving outside staging, such as "..\..\x", aborts the extraction.
            if (!target.StartsWith(full, StringComparison.OrdinalIgnoreCase))
                throw new InstallException("The download contains an unsafe file path, so nothing was installed.");

            // Entries ending in a slash have an empty Name and are folders.
            if (string.IsNullOrEmpty(entry.Name)) // directory
            {
                Directory.CreateDirectory(target);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                entry.ExtractToFile(target, overwrite: true);
            }
            // Integer percent, reported only at multiples of 5. With 3 entries the steps are 33,
            // 66 and 100, so only 100 is shown.
            var pct = total > 0 ? done * 100 / total : 100;
            if (pct != lastPct && pct % 5 == 0)
            {
                lastPct = pct;
                status?.Report($"Unpacking… {pct}%");
            }
        }
    }

    /// <summary>The zip may contain the package folder at its top level, or wrapped in one extra folder
    /// (a build artefact root like "build/out/Ultra-Long Range Business Jets/").</summary>
    private static string? FindPackageRoot(string staging)
    {
        if (File.Exists(Path.Combine(staging, "manifest.json"))) return staging;
        var named = Path.Combine(staging, AppConfig.PackageFolderName);
        if (File.Exists(Path.Combine(named, "manifest.json"))) return named;
        var subs = Directory.GetDirectories(staging).Where(d => File.Exists(Path.Combine(d, "manifest.json"))).ToArray();
        // Zero or several candidate folders are ambiguous and give null.
        return subs.Length == 1 ? subs[0] : null;
    }

    /// <summary>Moves a directory, even across drives (falls back to copy + delete).</summary>
    private static void MoveDirectory(string src, string dst)
    {
        // Directory.Move can't cross volumes, so different roots fall back to copy then delete. A
        // junction or symlink can hide another volume behind the same root: the move then fails
        // with ERROR_NOT_SAME_DEVICE (EXDEV on Unix) and falls back the same way.
        var sameDrive = string.Equals(Path.GetPathRoot(Path.GetFullPath(src)),
                                      Path.GetPathRoot(Path.GetFullPath(dst)),
                                      StringComparison.OrdinalIgnoreCase);
        if (sameDrive)
        {
            try
            {
                Directory.Move(src, dst);
                return;
            }
            catch (IOException ex) when (ex.HResult is unchecked((int)0x80070011) or 18) { }
        }
        CopyDirectory(src, dst);
        Directory.Delete(src, recursive: true);
    }

    private static void CopyDirectory(string src, string dst)
    {
        Directory.CreateDirectory(dst);
        foreach (var f in Directory.GetFiles(src))
            File.Copy(f, Path.Combine(dst, Path.GetFileName(f)), overwrite: true);
        foreach (var d in Directory.GetDirectories(src))
            CopyDirectory(d, Path.Combine(dst, Path.GetFileName(d)));
    }

    private static void PruneBackups(string backupRoot)
    {
        if (!Directory.Exists(backupRoot)) return;
        // Sorted newest first by creation time. Everything after the first two is deleted, and
        // delete failures are ignored.
        foreach (var old in new DirectoryInfo(backupRoot).GetDirectories()
                 .OrderByDescending(d => d.CreationTimeUtc).Skip(BackupsToKeep))
        {
            try { old.Delete(true); } catch { }
        }
    }

    private static string Safe(string s) =>
        string.Concat(s.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
