using System.IO;
using System.Windows;
using AlroFen.Updater.Services;
using Microsoft.Win32;

namespace AlroFen.Updater.Views;

public partial class AgreementWindow : Window
{
    private readonly AgreementDto _agreement;
    private readonly bool _viewOnly;
    private bool _readToEnd;

    public string SignedName => NameBox.Text.Trim();

    public AgreementWindow(AgreementDto agreement, string? message = null, bool viewOnly = false)
    {
        InitializeComponent();
        _agreement = agreement;
        _viewOnly = viewOnly;
        TitleText.Text = agreement.Title;
        BodyText.Text = agreement.Text;
        if (!string.IsNullOrWhiteSpace(message)) IntroText.Text = message + " Scroll to the end to continue.";
        if (viewOnly)
        {
            // View-only mode replaces any message passed in.
            IntroText.Text = "Agreement version " + agreement.Version + ".";
            SignPanel.Visibility = Visibility.Collapsed;
            HintText.Visibility = Visibility.Collapsed;
            DeclineButton.Visibility = Visibility.Collapsed;
            AcceptButton.Content = "Close";
            AcceptButton.IsEnabled = true;
            return;
        }
        var license = new LicenseStore().Load();
        // Prefills the name signed for a stored license, if there is one.
        if (!string.IsNullOrEmpty(license?.SignedName)) NameBox.Text = license.SignedName;
    }

    /// <summary>
    /// Fetches the agreement and shows the modal. Returns the version and typed legal name
    /// to send with the activation, or null if the agreement was declined
    /// (the caller should then not proceed).
    /// </summary>
    public static async Task<(string Version, string Name)?> PromptAsync(Window? owner, UpdateService svc, string? message)
    {
        var a = await svc.GetAgreementAsync(CancellationToken.None);
        var w = new AgreementWindow(a, message) { Owner = owner };
        // Only AcceptButton_Click sets DialogResult to true; any other way of closing the window
        // yields null.
        return w.ShowDialog() == true ? (a.Version, w.SignedName) : null;
    }

    private void Scroller_ScrollChanged(object sender, System.Windows.Controls.ScrollChangedEventArgs e)
    {
        // Satisfied if they can't scroll any further (also short agreements that fit).
        if (Scroller.ScrollableHeight <= 0 || Scroller.VerticalOffset >= Scroller.ScrollableHeight - 4)
            _readToEnd = true;
        UpdateState();
    }

    private void Inputs_Changed(object sender, RoutedEventArgs e) => UpdateState();

    private void UpdateState()
    {
        // AcceptButton can still be null while the window initializes.
        if (_viewOnly || AcceptButton == null) return;
        var allowed = _readToEnd && AgreeBox.IsChecked == true && SignedName.Length >= 3;
        AcceptButton.IsEnabled = allowed;
        // The hint names the first unmet condition, checked in the same order as the rules above.
        HintText.Text = !_readToEnd ? "Scroll to the end of the agreement to enable I agree."
            : SignedName.Length < 3 ? "Type your full legal name."
            : AgreeBox.IsChecked != true ? "Tick the box to confirm you agree."
            : "Your typed name and today's date are recorded as your electronic signature.";
    }

    private void AcceptButton_Click(object sender, RoutedEventArgs e)
    {
        if (_viewOnly) { Close(); return; }
        try
        {
            // Quiet local copy of what was accepted under which name.
            Directory.CreateDirectory(AppConfig.DataDir);
            // One file per agreement version, so accepting the same version again overwrites it.
            File.WriteAllText(Path.Combine(AppConfig.DataDir, "Tester-Agreement-" + _agreement.Version + "-accepted.txt"), Compose(true));
        }
        catch { /* no local copy is fine */ }
        DialogResult = true;
    }

    private void SaveCopy_Click(object sender, RoutedEventArgs e)
    {
        var dlg = new SaveFileDialog
        {
            FileName = "FLUGSTROM 650 Tester Agreement.txt",
            Filter = "Text file (*.txt)|*.txt",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dlg.ShowDialog(this) == true)
            File.WriteAllText(dlg.FileName, Compose(!_viewOnly && SignedName.Length >= 3 && AgreeBox.IsChecked == true));
    }

    private string Compose(bool signed)
    {
        var doc = _agreement.Text + "\r\n\r\n----\r\nAgreement version: " + _agreement.Version + "\r\n";
        if (signed) doc += $"Accepted electronically by: {SignedName}\r\nDate: {DateTimeOffset.Now:yyyy-MM-dd HH:mm zzz}\r\n";
        // Turning CRLF into LF first, then LF into CRLF, gives uniform CRLF endings without
        // doubling the CR already present.
        return doc.Replace("\r\n", "\n").Replace("\n", "\r\n");
    }
}
