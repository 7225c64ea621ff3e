using System.IO;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace AlroFen.Updater.Services;

/// <summary>
/// Keeps this app registered in MSFS's exe.xml so the sim launches it at startup
/// (as background). That makes the "did the plane update, is the server up?" check
/// no longer depend on anyone opening this window or finding its desktop shortcut.
///
/// MSFS only reads exe.xml at startup, so a fresh entry takes effect the NEXT time the
/// sim starts - which is exactly when the plane will need checking again.
/// </summary>
public static class SimLaunch
{
    public const string AddonName = "FLUGSTROM 650 Updater";
    public const string BackgroundArg = "--background";

    /// <summary>A profile belongs to the sim when UserCfg.opt is in it (it is rewritten
    /// every time MSFS exits). We write into every one found - there is usually exactly
    /// one.</summary>
    private static IEnumerable<string> SimFolders()
    {
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var roaming = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        yield return Path.Combine(local, "Packages", "Microsoft.Limitless_8wekyb3d8bbwe", "LocalCache");
        yield return Path.Combine(roaming, "Microsoft Flight Simulator 2024");
    }

    public static void EnsureRegistered()
    {
        var exe = Environment.ProcessPath;
        // Only a real .exe path is registered; a null path or a host-launched path such as a .dll
        // leaves exe.xml alone.
        if (string.IsNullOrEmpty(exe) || !exe.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;

        foreach (var folder in SimFolders())
        {
            // A folder without UserCfg.opt is not a sim profile, so no exe.xml is created there.
            if (!File.Exists(Path.Combine(folder, "UserCfg.opt"))) continue;
            // A failure in one profile is logged and does not stop the other profiles from being
            // registered.
            try { Ensure(Path.Combine(folder, "exe.xml"), exe); }
            catch (Exception e) { Log($"exe.xml in {folder}: {e.Message}"); }
        }
    }

    private static void Ensure(string path, string exe)
    {
        // Same file the sim wrote - keep its encoding (Windows-1252) and everything in
        // it untouched.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        var existed = File.Exists(path);
        var doc = existed
            ? XDocument.Load(path, LoadOptions.PreserveWhitespace)
            : new XDocument(
                new XDeclaration("1.0", "Windows-1252", null),
                new XElement("SimBase.Document",
                    new XAttribute("Type", "SimConnect"), new XAttribute("version", "1,0"),
                    new XElement("Descr", "Auto launch external applications on MSFS start"),
                    new XElement("Filename", "exe.xml"), new XElement("Disabled", "False")));

        var root = doc.Root ?? throw new InvalidOperationException("exe.xml has no root element");
        // The entry is matched by Name only, and only the first match is considered.
        var add = root.Elements("Launch.Addon").FirstOrDefault(x => (string?)x.Element("Name") == AddonName);
        // The file is written only if the path, the argument or the Disabled flag differ. That
        // keeps repeated startups from rewriting the file.
        if (add != null
            && (string?)add.Element("Path") == exe
            && (string?)add.Element("CommandLine") == BackgroundArg
            && (string?)add.Element("Disabled") == "False")
            return; // already exactly what we want

        // The backup is made once. Later runs never overwrite it, so it keeps the first version
        // this app saw.
        if (existed && !File.Exists(path + ".alrofen.bak")) File.Copy(path, path + ".alrofen.bak");
        // Removing before adding leaves one entry under this name instead of a stale one beside
        // the new one.
        add?.Remove(); // stale path (app moved) or different args
        root.Add(new XElement("Launch.Addon",
            new XElement("Name", AddonName),
            new XElement("Disabled", "False"),
            new XElement("Path", exe),
            new XElement("CommandLine", BackgroundArg)));

        // Saves in the encoding the declaration names, or Windows-1252 when none is given.
        var enc = Encoding.GetEncoding(doc.Declaration?.Encoding is { } e && !string.IsNullOrWhiteSpace(e) ? e : "windows-1252");
        // Writing to a temp file and then replacing the original means an interrupted save cannot
        // leave a half-written exe.xml.
        var tmp = path + ".tmp";
        using (var w = XmlWriter.Create(tmp, new XmlWriterSettings { Encoding = enc, Indent = true })) doc.Save(w);
        File.Move(tmp, path, true);

        Log($"registered in {path}");
    }

    private static void Log(string line)
    {
        try
        {
            Directory.CreateDirectory(AppConfig.DataDir);
            File.AppendAllText(Path.Combine(AppConfig.DataDir, "simlaunch.log"),
                $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {line}\r\n");
        }
        catch { /* logging never kills the app */ }
    }
}
