/*
 * Drives the updater's single window as a small state machine: a check fetches the latest release,
 * compares it with the installed version, downloads and verifies the archive, and then waits in
 * Ready until the user installs. The Mode field, set only through SetMode, decides what the action
 * button does and which buttons are enabled, while _installing blocks closing, exiting and
 * re-checks during an install. A ten-second timer watches whether the simulator is running,
 * rate-limits re-checks while it stays open and offers the install when it closes. Closing the
 * window hides it to the tray instead of quitting when running in the background or while the
 * simulator is open, and license errors from the service lead back through the activation or
 * agreement dialogs before checking again.
 */
using System;
using System.Windows;
using AlroFen.Updater.Services;
using Microsoft.Win32;

namespace AlroFen.Updater.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Busy disables the action, folder and deactivate buttons; each other mode gives the action
    /// button its own label and its own behaviour in ActionButton_Click.
    /// </summary>
    private enum Mode { Busy, Ready, Retry, UpToDate, Done }

    private readonly UpdateService _svc = new();
    /// <summary>
    /// Cancelled only when the window really tears down, so an in-flight check or download ends in
    /// OperationCanceledException, which CheckAsync swallows.
    /// </summary>
    private readonly System.Threading.CancellationTokenSource _cts = new();
    private Mode _mode;
    /// <summary>
    /// True only while InstallAsync runs; it blocks ExitApp, window closing and CheckNowAsync so an
    /// install is not interrupted.
    /// </summary>
    private bool _installing;
    /// <summary>
    /// Release, downloaded archive path and Community folder from the last check; CheckAsync clears
    /// the first two at its start, and InstallAsync needs all three to be set.
    /// </summary>
    private ReleaseManifest? _release;
    private string? _zipPath;
    private string? _community;
    /// <summary>
    /// Set by the constructor or when a manual close hides the window; once true, later closes hide
    /// to the tray, and a simulator close with nothing pending quits the app.
    /// </summary>
    private bool _background;
    private bool _started;
    /// <summary>
    /// Set by ExitApp so OnClosing lets the close through and skips its own Shutdown call.
    /// </summary>
    private bool _exiting;
    private bool _toldTray;
    /// <summary>
    /// Simulator state seen on the previous tick; SimTick treats a change from running to not
    /// running as the moment to offer the install.
    /// </summary>
    private bool _simWasRunning;
    /// <summary>
    /// MinValue makes the first hourly rate-limit comparison pass.
    /// </summary>
    private DateTime _lastSimCheck = DateTime.MinValue;
    private readonly System.Windows.Threading.DispatcherTimer _simTimer =
        new() { Interval = TimeSpan.FromSeconds(10) };

    public MainWindow(bool background = false)
    {
        InitializeComponent();
        _background = background;
        // The guard stops a window that StartInBackground already started from running a second
        // check when it is later shown.
        Loaded += async (_, _) => { if (!_started) await StartAsync(); };
        Closing += OnClosing;
        _simTimer.Tick += SimTick;
    }

    /// <summary>
    /// Runs one check without showing the window, then keeps watching through the timer, pops up
    /// with a ready build, or quits when there is nothing to offer.
    /// </summary>
    public async void StartInBackground()
    {
        _started = true;
        // No license on this PC – there's nothing to keep checking for. Quit now
        // rather than sitting in the tray until the user gives up and opens us.
        if (_svc.License.Load() == null)
        {
            ExitApp();
            return;
        }
        _simWasRunning = Installer.IsSimRunning();
        await CheckAsync();
        // Stamped after the first check, so if the simulator stays open the timer waits an hour
        // before checking again.
        _lastSimCheck = DateTime.UtcNow;

        if (Installer.IsSimRunning())
        {
            NotifyIfReady();
            _simTimer.Start();
            return; // wait for the sim to close before installing
        }

        if (_mode == Mode.Ready)
        {
            ShowFromTray();
            NotifyIfReady();
            _simTimer.Start();
        }
        else
        {
            // Not Ready covers up to date, no release and failures; with the simulator closed
            // there is nothing to wait for.
            ExitApp();
        }
    }

    public void ShowFromTray()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
    }

    public async System.Threading.Tasks.Task CheckNowAsync()
    {
        // Ignored while a check or install is running, so repeated tray clicks cannot start
        // overlapping checks.
        if (_mode == Mode.Busy || _installing) return;
        await CheckAsync();
    }

    public void ExitApp()
    {
        // Refuses during an install, so the tray Exit item does nothing then.
        if (_installing) return;
        _exiting = true;
        Close();
        // Close alone only reaches OnClosing; _exiting makes it tear down instead of hiding, and
        // Shutdown here ends the app.
        Application.Current.Shutdown();
    }

    private void NotifyIfReady()
    {
        // Only a downloaded, verified release is announced; the text depends on whether the
        // simulator is running at this moment.
        if (_mode == Mode.Ready && _release is not null)
            App.Tray?.Notify($"FLUGSTROM 650 {_release.Version} is ready",
                Installer.IsSimRunning()
                    ? "Downloaded and verified. It installs when you close Microsoft Flight Simulator."
                    : "Downloaded and verified. Click to install.");
    }

    /// <summary>
    /// Each ten-second tick re-checks while the simulator runs and reacts once to the simulator
    /// closing.
    /// </summary>
    private async void SimTick(object? sender, EventArgs e)
    {
        var simRunning = Installer.IsSimRunning();
        if (simRunning && !_installing && _mode != Mode.Busy)
        {
            // While the sim keeps running, background re-checks are rate-limited
            // to once an hour, so the same release isn't announced on every tick.
            var recheckAllowed = !_simWasRunning || (DateTime.UtcNow - _lastSimCheck) > TimeSpan.FromHours(1);
            // For example, with the simulator open since the last check, every tick within the
            // following hour skips the check and the first tick after the hour runs one.
            if (recheckAllowed)
            {
                _lastSimCheck = DateTime.UtcNow;
                var prior = _release?.Version;
                await CheckAsync();
                // Comparing with the version from before the check keeps a re-check that finds the
                // same build from notifying again.
                if (_mode == Mode.Ready && _release?.Version != prior) NotifyIfReady();
            }
        }

        // The running-to-closed edge is handled once, because _simWasRunning is updated at the end
        // of the tick.
        if (!simRunning && _simWasRunning)
        {
            if (_mode == Mode.Ready)
            {
                ShowFromTray();
                SetStatus("Microsoft Flight Simulator is closed. Click Install now to update.", true);
                App.Tray?.Notify($"Install FLUGSTROM 650 {_release?.Version}", "MSFS is closed - click to install the update.");
            }
            else if (_mode == Mode.Busy)
            {
                // A check is still downloading: the transition is handled on a tick after it ends.
                return;
            }
            else if (_background && !IsVisible)
            {
                // Nothing was pending and nothing failed: there's nothing to show.
                ExitApp();
                return;
            }
        }
        // Not reached on the Busy and exit returns, so a close that happened during a download is
        // seen again on a later tick.
        _simWasRunning = simRunning;
    }

    /// <summary>
    /// Foreground start: watches the simulator from the beginning, asks for activation when no
    /// license is stored, and then checks.
    /// </summary>
    private async System.Threading.Tasks.Task StartAsync()
    {
        _started = true;
        _simWasRunning = Installer.IsSimRunning();
        _simTimer.Start();

        if (_svc.License.Load() is null)
        {
            // Declining activation closes the window, which OnClosing may turn into hiding to the
            // tray instead of quitting.
            if (!PromptActivation()) { Close(); return; }
        }
        await CheckAsync();
    }

    /// <summary>
    /// Shows the activation dialog modally over this window and returns true only when it reports
    /// success; message carries the server's reason, if any.
    /// </summary>
    private bool PromptActivation(string? message = null)
    {
        ShowFromTray();
        var window = new ActivationWindow(_svc, message) { Owner = this };
        if (window.ShowDialog() == true) return true;
        // Declined: the window may only hide to the tray, so it must not stay busy.
        SetMode(Mode.Retry);
        return false;
    }

    /// <summary>
    /// Resets the view and release, then passes the updater-version, installed-version and
    /// Community folder tests before downloading; each early exit sets a non-busy mode.
    /// </summary>
    private async System.Threading.Tasks.Task CheckAsync()
    {
        _release = null;
        _zipPath = null;
        SetMode(Mode.Busy);
        TitleText.Text = "Checking for updates…";
        NotesText.Text = "";
        LatestText.Text = "";
        ArrowText.Visibility = Visibility.Collapsed;
        SetStatus("Checking for updates…", ok: true);
        RefreshLicenseText();

        _community = _svc.Locator.FindCommunityFolder();
        // Without a Community folder there is no installed version, shown as not installed, but
        // the release check still runs.
        var installed = _community is null ? null : _svc.Locator.GetInstalledVersion(_community);
        InstalledText.Text = installed ?? "Not installed";

        try
        {
            var release = await _svc.GetLatestAsync(_cts.Token);
            _release = release;
            NotesText.Text = release.Notes;
            RefreshLicenseText();

            // A release can demand a minimum updater version; an older updater stops here before
            // any download.
            if (!string.IsNullOrEmpty(release.MinUpdater)
                && VersionUtil.Compare(AppConfig.UpdaterVersion, release.MinUpdater) < 0)
            {
                TitleText.Text = "New updater needed";
                SetStatus($"Build {release.Version} needs updater {release.MinUpdater} or newer. Get the new updater from AlroFen Simulations.", ok: false);
                SetMode(Mode.Retry);
                return;
            }

            // An installed version of "unknown" never counts as up to date, so it is offered the
            // release; otherwise a release that is not newer than the installed one stops here.
            if (installed is not null && installed != "unknown"
                && VersionUtil.Compare(release.Version, installed) <= 0)
            {
                TitleText.Text = "You're up to date";
                SetStatus($"FLUGSTROM 650 {installed} is the latest {release.Channel} build.", ok: true);
                SetMode(Mode.UpToDate);
                return;
            }

            TitleText.Text = installed is null ? "Install " + release.Version : "Update to " + release.Version;
            ArrowText.Visibility = Visibility.Visible;
            LatestText.Text = release.Version;

            // The version is shown before this test so the user sees what is available even when
            // it cannot be downloaded yet.
            if (_community is null)
            {
                SetStatus("MSFS 2024 Community folder not found. Click \"Community folder…\" to choose it.", ok: false);
                SetMode(Mode.Retry);
                return;
            }

            SetStatus("Downloading " + FormatSize(release.Size) + "…", ok: true);
            DownloadBar.Value = 0;
            DownloadBar.Visibility = Visibility.Visible;
            // Progress created on the UI thread posts each report back to it, so the bar and
            // status are set directly; P0 multiplies v by 100, so 0.42 shows as 42 %.
            var progress = new Progress<double>(v =>
            {
                DownloadBar.Value = v;
                SetStatus($"Downloading… {v:P0} of {FormatSize(release.Size)}", ok: true);
            });
            _zipPath = await _svc.DownloadAsync(release, progress, _cts.Token);
            DownloadBar.Visibility = Visibility.Collapsed;
            SetStatus(Installer.IsSimRunning() ? "Download verified. It installs when you close Microsoft Flight Simulator." : "Download verified. The installer is ready.", ok: true);
            SetMode(Mode.Ready);
        }
        catch (OperationCanceledException) { /* window closing */ }
        catch (ApiException ex) { await HandleApiErrorAsync(ex); }
        catch (Exception ex)
        {
            TitleText.Text = "Something went wrong";
            SetStatus(ex.Message, ok: false);
            SetMode(Mode.Retry);
        }
    }

    private async System.Threading.Tasks.Task HandleApiErrorAsync(ApiException ex)
    {
        DownloadBar.Visibility = Visibility.Collapsed;
        switch (ex.Code)
        {
            case "revoked":
            case "invalid_key":
            case "expired":
            case "not_activated":
            case "machine_limit":
            case "code_required":
                // The stored license is dropped before prompting, so declining leaves this PC with
                // none.
                _svc.License.Clear();
                if (PromptActivation(ex.Message)) await CheckAsync();
                else { SetStatus(ex.Message, ok: false); Close(); }
                break;

            case "agreement_required":
                var license = _svc.License.Load();
                // Without a stored key there is nothing to reactivate with, so activation is
                // requested instead.
                if (license is null) { if (PromptActivation()) await CheckAsync(); else Close(); return; }
                try
                {
                    ShowFromTray();
                    var accepted = await AgreementWindow.PromptAsync(this, _svc, ex.Message);
                    if (accepted is null)
                    {
                        TitleText.Text = "Agreement not accepted";
                        SetStatus("You need to accept the Tester Agreement and NDA to keep receiving builds.", ok: false);
                        SetMode(Mode.Retry);
                        return;
                    }
                    // Reactivating the same key with the accepted agreement version and name
                    // records the acceptance; the check below then runs again.
                    await _svc.ActivateAsync(license.Key, accepted.Value.Version, accepted.Value.Name,
                        null, _cts.Token);
                }
                catch (ApiException e) when (e.Code != "agreement_required") { await HandleApiErrorAsync(e); return; }
                catch (Exception e)
                {
                    // Another agreement_required or a local failure ends here instead of leaving
                    // the window busy.
                    TitleText.Text = "Something went wrong";
                    SetStatus(e.Message, ok: false);
                    SetMode(Mode.Retry);
                    return;
                }
                await CheckAsync();
                break;

            // No release yet is shown in the normal colour and treated like up to date, so Check
            // again is offered.
            case "no_release":
                TitleText.Text = "No build yet";
                SetStatus(ex.Message, ok: true);
                SetMode(Mode.UpToDate);
                break;

            default:
                TitleText.Text = "Couldn't check for updates";
                SetStatus(ex.Message, ok: false);
                SetMode(Mode.Retry);
                break;
        }
    }

    /// <summary>
    /// Installs the downloaded archive once the simulator is closed; the install itself runs on a
    /// pool thread so the window stays responsive.
    /// </summary>
    private async System.Threading.Tasks.Task InstallAsync()
    {
        if (_release is null || _zipPath is null || _community is null) return;
        // Loops until the simulator is gone or the user cancels; pressing OK while it still runs
        // asks again.
        while (Installer.IsSimRunning())
        {
            var choice = MessageBox.Show(this,
                "Microsoft Flight Simulator 2024 is running. Close it, then click OK to continue.",
                "FLUGSTROM 650", MessageBoxButton.OKCancel, MessageBoxImage.Warning);
            if (choice != MessageBoxResult.OK) return;
        }
        // A timer re-check may have run while the box was open; only its finished build installs.
        if (_mode != Mode.Ready) return;

        // Copied to locals so a check that later clears the fields cannot change what this install
        // uses.
        var release = _release;
        var zip = _zipPath;
        var community = _community;
        // Created on the UI thread, so status reports from the install thread are posted back to
        // it.
        var progress = new Progress<string>(s => SetStatus(s, ok: true));

        _installing = true;
        SetMode(Mode.Busy);
        CloseButton.IsEnabled = false;
        try
        {
            await System.Threading.Tasks.Task.Run(() => _svc.Installer.Install(zip, release, community, progress));
            // Deleting the archive is best effort; a failure there does not turn a finished
            // install into an error.
            try { System.IO.File.Delete(zip); } catch { }
            InstalledText.Text = release.Version;
            ArrowText.Visibility = Visibility.Collapsed;
            LatestText.Text = "";
            TitleText.Text = release.Version + " installed";
            SetStatus("Installed. Start MSFS 2024 to fly the new build.", ok: true);
            SetMode(Mode.Done);
        }
        catch (Exception ex)
        {
            SetStatus("Install failed: " + ex.Message + " Your previous version was kept.", ok: false);
            // Back to Ready keeps the same archive and folder, so the action button can retry the
            // install.
            SetMode(Mode.Ready);
        }
        finally
        {
            _installing = false;
            CloseButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Busy has no case; the button is disabled in that mode anyway.
    /// </summary>
    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        switch (_mode)
        {
            case Mode.Ready: await InstallAsync(); break;
            case Mode.Retry:
            case Mode.UpToDate: await CheckAsync(); break;
            case Mode.Done: Close(); break;
        }
    }

    /// <summary>
    /// Goes through OnClosing, which may only hide the window.
    /// </summary>
    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async void AgreementButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var doc = await _svc.GetAgreementAsync(_cts.Token);
            // viewOnly opens the agreement for reading; no acceptance is sent from here.
            new AgreementWindow(doc, null, viewOnly: true) { Owner = this }.ShowDialog();
        }
        catch (ApiException ex) { SetStatus(ex.Message, ok: false); }
    }

    private async void FolderButton_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog
        {
            Title = "Choose your MSFS 2024 Community folder",
        };
        if (_community is not null) dialog.InitialDirectory = _community;
        // Cancelling the dialog leaves the settings and current state unchanged.
        if (dialog.ShowDialog(this) != true) return;

        // The chosen folder is saved as an override in user settings before a fresh check runs.
        var settings = UserSettings.Load();
        settings.CommunityFolderOverride = dialog.FolderName;
        settings.Save();
        await CheckAsync();
    }

    private async void DeactivateButton_Click(object sender, RoutedEventArgs e)
    {
        var choice = MessageBox.Show(this,
            "Remove the FLUGSTROM 650 license from this PC?\n\nYou can then activate your key on another PC. The aircraft stays installed, but this PC won't get updates until you activate again.",
            "FLUGSTROM 650", MessageBoxButton.YesNo, MessageBoxImage.Question);
        if (choice != MessageBoxResult.Yes) return;

        SetMode(Mode.Busy);
        SetStatus("Deactivating…", ok: true);
        // No cancellation token is passed, so closing the window does not cancel a deactivation in
        // progress.
        try { await _svc.DeactivateAsync(System.Threading.CancellationToken.None); }
        catch (ApiException ex) { SetStatus(ex.Message, ok: false); SetMode(Mode.Retry); return; }

        // After deactivation the user is offered activation again; declining closes the window.
        if (PromptActivation()) await CheckAsync();
        else Close();
    }

    /// <summary>
    /// Three outcomes: cancel while installing, hide to the tray when backgrounded or the simulator
    /// is open and the close did not come from ExitApp, or tear down.
    /// </summary>
    private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_installing)
        {
            e.Cancel = true;
            SetStatus("Please wait — installing. Closing now could leave the aircraft half-installed.", ok: false);
            return;
        }

        // Closed the window by hand: keep watching MSFS through the tray while running
        // in the background or while the sim is open; otherwise quit entirely.
        if (!_exiting && (_background || Installer.IsSimRunning()))
        {
            e.Cancel = true;
            _background = true;
            Hide();
            if (!_toldTray)
            {
                _toldTray = true;
                App.Tray?.Notify("FLUGSTROM 650 Updater is still running",
                    "It keeps checking while MSFS is open and offers the update when you close the sim. Right-click the tray icon to exit.");
            }
            return;
        }

        // Teardown cancels any pending check or download before disposing the service it uses.
        _simTimer.Stop();
        _cts.Cancel();
        _svc.Dispose();
        // A close from ExitApp already calls Shutdown itself.
        if (!_exiting) Application.Current.Shutdown();
    }

    private void SetMode(Mode mode)
    {
        _mode = mode;
        var busy = mode == Mode.Busy;
        ActionButton.IsEnabled = !busy;
        FolderButton.IsEnabled = !busy;
        DeactivateButton.IsEnabled = !busy;
        // Leaving Busy hides the download bar, so early exits from a check never leave it showing.
        if (!busy) DownloadBar.Visibility = Visibility.Collapsed;
        // Busy keeps whatever label the button already had.
        ActionButton.Content = mode switch
        {
            Mode.Ready => "Install now",
            Mode.Retry => "Try again",
            Mode.UpToDate => "Check again",
            Mode.Done => "Done",
            _ => ActionButton.Content,
        };
    }

    private void SetStatus(string text, bool ok)
    {
        StatusText.Text = text;
        // FindResource throws if either brush key is missing from the resources.
        StatusText.Foreground = (System.Windows.Media.Brush)FindResource(ok ? "OkBrush" : "ErrorBrush");
    }

    private void RefreshLicenseText()
    {
        var license = _svc.License.Load();
        LicenseText.Text = license is null
            ? "Updater " + AppConfig.UpdaterVersion
            : $"Licensed to {license.TesterName} · {license.Channel} channel · Updater {AppConfig.UpdaterVersion}";
    }

    /// <summary>
    /// Divides by 1024 until below 1024 or at GB; for example 5,347,737 bytes becomes 5222.4 KB and
    /// then 5.1 MB, and 1024 bytes prints as "1 KB".
    /// </summary>
    private static string FormatSize(long bytes)
    {
        string[] units = { "B", "KB", "MB", "GB" };
        double value = bytes;
        int i = 0;
        while (value >= 1024 && i < units.Length - 1) { value /= 1024; i++; }
        return $"{value:0.#} {units[i]}";
    }
}
