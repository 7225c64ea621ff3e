using System.IO;
using System.Threading;
using System.Windows;
using AlroFen.Updater.Services;
using AlroFen.Updater.Views;

namespace AlroFen.Updater;

public partial class App : Application
{
    private Mutex? _singleInstance;
    private EventWaitHandle? _showSignal;
    public static bool BackgroundMode { get; private set; }
    public static TrayIcon Tray { get; private set; } = null!;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        BackgroundMode = e.Args.Any(a => string.Equals(a, "--background", StringComparison.OrdinalIgnoreCase));

        // Initially owned and named in the per-session "Local\" namespace, so only one instance
        // runs per logged-in user; created is false when another process already holds it.
        _singleInstance = new Mutex(true, "Local\\AlroFen.FG650.Updater", out var created);
        // Every launch opens the same named event. AutoReset means each Set wakes the waiting
        // thread once, giving one ShowFromTray call per manual relaunch.
        _showSignal = new EventWaitHandle(false, EventResetMode.AutoReset, "Local\\AlroFen.FG650.Updater.Show");
        if (!created)
        {
            // Already running. Bring it to the front if it's a manual launch; a
            // background (login) launch just leaves the running instance alone.
            if (!BackgroundMode) _showSignal.Set();
            Shutdown();
            return;
        }

        // Marking the exception handled keeps the tray app alive after the message box instead of
        // letting the process end.
        DispatcherUnhandledException += (_, a) =>
        {
            MessageBox.Show(a.Exception.Message, "FLUGSTROM 650 updater", MessageBoxButton.OK, MessageBoxImage.Error);
            a.Handled = true;
        };
        // Hiding the main window to the tray must not end the app; only an explicit Shutdown does.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;

        var main = new MainWindow(BackgroundMode);
        MainWindow = main;
        Tray = new TrayIcon(main);

        var signal = _showSignal;
        new Thread(() =>
        {
            while (signal.WaitOne())
            {
                // Invoke throws once the dispatcher has shut down; breaking ends the loop.
                // IsBackground keeps this thread from holding the process open.
                try { Dispatcher.Invoke(main.ShowFromTray); }
                catch { break; }
            }
        }) { IsBackground = true }.Start();

        if (BackgroundMode) main.StartInBackground(); else main.Show();

        // Keep the sim's auto-launch entry pointed at this install. A best-effort, silent
        // chore: never let it get in the way of the updater itself coming up.
        try { SimLaunch.EnsureRegistered(); } catch { }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        Tray?.Dispose();
        _singleInstance?.Dispose();
        base.OnExit(e);
    }
}

public static class AppConfig
{
    public const string ProductName = "FLUGSTROM 650";
    public const string StudioName = "AlroFen Simulations";
    /// <summary>
    /// Base URL of the update server, WITH the trailing slash. FG650_SERVER_URL, when set, points
    /// it at another server, such as the stand-in in stubs/LicenseServer.
    /// </summary>
    public static string ServerBaseUrl => Environment.GetEnvironmentVariable("FG650_SERVER_URL") ?? "https://updates.example/";
    public const string PackageFolderName = "Ultra-Long Range Business Jets";
    public const string SigningPublicKeySpki = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEywjoutkyxr7SZ+teJXaP+kBsvKdVCGHlEkw3/nsQIsvgPKlVMiJ0Xnha/CKLs7M+HZdIpe62HNSjds5TeoNyoQ==";
    public static string UpdaterVersion =>
        typeof(AppConfig).Assembly.GetName().Version?.ToString(3) ?? "1.0.0";
    public static readonly string DataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AlroFen", "Flugstrom650Updater");
}
