/*
 * Tests that CommunityLocator finds the Community folder from the InstalledPackagesPath line of
 * the sim's UserCfg.opt and reads the package version from its manifest.json. They also check that
 * an override saved in UserSettings takes precedence only while its folder exists. SimCommunity
 * builds the shared fixture each test starts from.
 */
using AlroFen.Updater.Services;
using Xunit;

namespace AlroFen.Updater.Tests;

public class CommunityLocatorTests
{
    private const string Package = "Ultra-Long Range Business Jets";

    /// <summary>A sim whose UserCfg.opt (in the profile under XDG_CONFIG_HOME) names a fresh folder
    /// that holds Community; no override is saved.</summary>
    private static string SimCommunity()
    {
        var sim = TestSupport.NewDir();
        var community = Directory.CreateDirectory(Path.Combine(sim, "Community")).FullName;
        var profile = Directory.CreateDirectory(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Microsoft Flight Simulator 2024")).FullName;
        // The path line is indented and quoted among other lines, so detection has to pick it out;
        // Community is expected directly under that path.
        File.WriteAllLines(Path.Combine(profile, "UserCfg.opt"),
            new[] { "Version 1", $"  InstalledPackagesPath \"{sim}\"", "Other 2" });
        // Saving default settings clears any override an earlier test left behind.
        new UserSettings().Save();
        return community;
    }

    [Fact]
    public void FindsCommunityFromUserCfg_AndReadsInstalledVersion()
    {
        var community = SimCommunity();
        var locator = new CommunityLocator();

        Assert.Equal(community, locator.FindCommunityFolder());
        // With no package folder yet, the installed version is null.
        Assert.Null(locator.GetInstalledVersion(community));

        var package = Directory.CreateDirectory(Path.Combine(community, Package)).FullName;
        File.WriteAllText(Path.Combine(package, "manifest.json"), "{ not json");
        // A manifest that isn't valid JSON yields "unknown" rather than null or an exception.
        Assert.Equal("unknown", locator.GetInstalledVersion(community));

        File.WriteAllText(Path.Combine(package, "manifest.json"), "{\"package_version\":\"0.9.4\"}");
        Assert.Equal("0.9.4", locator.GetInstalledVersion(community));
    }

    [Fact]
    public void SavedOverride_WinsWhileItsFolderExists()
    {
        var detected = SimCommunity();
        var chosen = TestSupport.NewDir();
        var settings = UserSettings.Load();
        settings.CommunityFolderOverride = chosen;
        settings.Save();

        Assert.Equal(chosen, new CommunityLocator().FindCommunityFolder());
        // Once the chosen folder is gone, the locator falls back to the folder named in
        // UserCfg.opt.
        Directory.Delete(chosen);
        Assert.Equal(detected, new CommunityLocator().FindCommunityFolder());
    }
}
