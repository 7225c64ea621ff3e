/*
 * Tests how SimLaunch maintains the sim's exe.xml. A new file should get exactly one Launch.Addon
 * entry named SimLaunch.AddonName that runs the exe with --background, and a file that already
 * matches is not rewritten. When the file already exists, other entries must survive, the original
 * is backed up once to .alrofen.bak, and a stale Path is replaced.
 */
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using AlroFen.Updater.Services;
using Xunit;

namespace AlroFen.Updater.Tests;

public class SimLaunchTests
{
    private const string Exe = @"C:\Apps\AlroFen\Updater.exe";

    /// <summary>EnsureRegistered acts only when this process is an .exe, so its file rules are
    /// run through the private Ensure(path, exe).</summary>
    private static void Ensure(string path, string exe) =>
        typeof(SimLaunch).GetMethod("Ensure", BindingFlags.NonPublic | BindingFlags.Static)!
            .Invoke(null, new object[] { path, exe });

    /// <summary>
    /// Returns every entry with our name, so tests can assert there is exactly one.
    /// </summary>
    private static XElement[] Ours(string path) => XDocument.Load(path).Root!.Elements("Launch.Addon")
        .Where(a => (string?)a.Element("Name") == SimLaunch.AddonName).ToArray();

    [Fact]
    public void NewExeXml_GetsBackgroundEntry_AndIsNotRewrittenWhenUnchanged()
    {
        var path = Path.Combine(TestSupport.NewDir(), "exe.xml");
        Ensure(path, Exe);

        var entry = Assert.Single(Ours(path));
        Assert.Equal(Exe, (string?)entry.Element("Path"));
        Assert.Equal("--background", (string?)entry.Element("CommandLine"));
        Assert.Equal("False", (string?)entry.Element("Disabled"));
        // A file that didn't exist before gets no backup.
        Assert.False(File.Exists(path + ".alrofen.bak"));

        // The write time is set far back, so an unchanged time after the second call shows the
        // file was not rewritten.
        var old = new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        File.SetLastWriteTimeUtc(path, old);
        Ensure(path, Exe);
        Assert.Equal(old, File.GetLastWriteTimeUtc(path));
    }

    [Fact]
    public void ExistingExeXml_KeepsOtherEntries_BacksUpOnce_ReplacesStalePath()
    {
        // Windows-1252 is available on .NET only after the code pages provider is registered.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var path = Path.Combine(TestSupport.NewDir(), "exe.xml");
        var original = $"""
            <?xml version="1.0" encoding="Windows-1252"?>
            <SimBase.Document Type="SimConnect" version="1,0">
              <Launch.Addon><Name>Café Tool</Name><Disabled>False</Disabled><Path>C:\cafe.exe</Path></Launch.Addon>
              <Launch.Addon><Name>{SimLaunch.AddonName}</Name><Disabled>False</Disabled><Path>C:\Old\Updater.exe</Path><CommandLine>--background</CommandLine></Launch.Addon>
            </SimBase.Document>
            """;
        // The é in the other entry's name must still read correctly in Windows-1252 after
        // rewriting.
        File.WriteAllText(path, original, Encoding.GetEncoding(1252));

        Ensure(path, Exe);
        // The second call moves the exe again, yet the backup must still hold the original file
        // rather than the output of the first call.
        Ensure(path, @"D:\Moved\Updater.exe");

        Assert.Equal(original, File.ReadAllText(path + ".alrofen.bak", Encoding.GetEncoding(1252)));
        Assert.Contains("<Name>Café Tool</Name>", File.ReadAllText(path, Encoding.GetEncoding(1252)));
        Assert.Equal(@"D:\Moved\Updater.exe", (string?)Assert.Single(Ours(path)).Element("Path"));
    }
}
