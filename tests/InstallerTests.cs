/*
 * Tests Installer.Install with zip archives built on the fly. It should place the package in the
 * Package folder under Community and back up the version it replaces. It should also refuse a bad
 * archive without touching what is installed. Install builds a release holding manifest.json and
 * SimObjects/a.cfg, whose text is the version, optionally nested under a prefix folder. Installed
 * reads the version back through CommunityLocator.ReadPackageVersion.
 */
using System.IO.Compression;
using AlroFen.Updater.Services;
using Xunit;

namespace AlroFen.Updater.Tests;

public class InstallerTests
{
    private const string Package = "Ultra-Long Range Business Jets";
    /// <summary>
    /// Community sits under a Sim folder in a fresh directory, so the .alrofen folder beside it is
    /// also private to this test instance.
    /// </summary>
    private readonly string _community = Directory.CreateDirectory(Path.Combine(TestSupport.NewDir(), "Sim", "Community")).FullName;

    private static string Zip(params (string Name, string Content)[] entries)
    {
        var path = Path.Combine(TestSupport.NewDir(), "release.zip");
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, content) in entries)
        {
            // Disposing the writer closes the entry before the next one is created, since a
            // ZipArchive in Create mode allows only one open entry at a time.
            using var w = new StreamWriter(zip.CreateEntry(name).Open());
            w.Write(content);
        }
        return path;
    }

    private static string Manifest(string version) => $"{{\"package_version\":\"{version}\"}}";

    private string Install(string version, string prefix = "") =>
        new Installer().Install(Zip((prefix + "manifest.json", Manifest(version)), (prefix + "SimObjects/a.cfg", version)),
            new ReleaseManifest { Version = version }, _community, null);

    private string? Installed() => CommunityLocator.ReadPackageVersion(Path.Combine(_community, Package));

    [Fact]
    public void Install_PlacesPackage_BacksUpOldVersion_KeepsTwoBackups()
    {
        Assert.Equal(Path.Combine(_community, Package), Install("1.0"));
        Install("1.1", prefix: "build/"); // wrapped in one folder
        Install("1.2");
        Install("1.3");

        Assert.Equal("1.3", Installed());
        Assert.Equal("1.3", File.ReadAllText(Path.Combine(_community, Package, "SimObjects", "a.cfg")));
        // Backups live in .alrofen/backups/flugstrom650 beside Community. Installing 1.1, 1.2 and
        // 1.3 backs up 1.0, 1.1 and 1.2 in turn, and only the two newest are kept.
        var backups = Directory.GetDirectories(Path.Combine(_community, "..", ".alrofen", "backups", "flugstrom650"))
            .Select(d => CommunityLocator.ReadPackageVersion(d)).OrderBy(v => v);
        Assert.Equal(new[] { "1.1", "1.2" }, backups);
    }

    [Fact]
    public void Install_CommunityLinkedToAnotherDrive_PlacesPackage()
    {
        // /dev/shm is another file system than the temp folder on most Linux machines.
        var elsewhere = Directory.CreateDirectory(Path.Combine(Directory.Exists("/dev/shm") ? "/dev/shm" : TestSupport.Root, "alrofen-" + Guid.NewGuid().ToString("N")[..8])).FullName;
        try
        {
            Directory.Delete(_community);
            // Community becomes a symbolic link to a folder on another file system, while .alrofen
            // stays beside the link.
            Directory.CreateSymbolicLink(_community, elsewhere);
            Install("1.0");
            Install("1.1");

            Assert.Equal("1.1", CommunityLocator.ReadPackageVersion(Path.Combine(elsewhere, Package)));
        }
        finally { Directory.Delete(elsewhere, true); }
    }

    [Theory]
    [InlineData("a.cfg", "2.0")] // the package says another version than the release
    [InlineData("../x", "1.1")]  // an entry that climbs out of the folder
    public void Install_RefusesBadPackage_KeepsInstalledVersion(string entry, string packageVersion)
    {
        Install("1.0");
        // One row gives a package whose manifest disagrees with the release version; the other has
        // an entry that climbs out of its folder.
        var zip = Zip(("manifest.json", Manifest(packageVersion)), (entry, "x"));

        Assert.Throws<InstallException>(() =>
            new Installer().Install(zip, new ReleaseManifest { Version = "1.1" }, _community, null));
        Assert.Equal("1.0", Installed());
        // The climbing entry must not have been written to .alrofen/x.
        Assert.False(File.Exists(Path.Combine(_community, "..", ".alrofen", "x")));
    }
}
