/*
 * Collects a license key, gets the Tester Agreement accepted once through
 * AgreementWindow.PromptAsync, and calls UpdateService.ActivateAsync, closing with DialogResult
 * true on success. A "code_required" error turns the window into a second step: CodePanel appears
 * and a six-digit code is sent with the same key and acceptance. An "agreement_required" error
 * drops the cached acceptance so the next click prompts again. Restore re-enables the controls to
 * suit whichever step is showing.
 */
using System.Windows;
using AlroFen.Updater.Services;

namespace AlroFen.Updater.Views;

public partial class ActivationWindow : Window
{
    private readonly UpdateService _svc;
    /// <summary>
    /// Cached acceptance, reused across retries, the code step and resends so the agreement is not
    /// shown again; it is cleared only on agreement_required.
    /// </summary>
    private (string Version, string Name)? _accepted;

    public ActivationWindow(UpdateService svc, string? message = null)
    {
        InitializeComponent();
        _svc = svc;
        if (!string.IsNullOrWhiteSpace(message)) ShowError(message);
        Loaded += (_, _) => KeyBox.Focus();
    }

    /// <summary>
    /// The step comes from CodePanel's visibility, and nothing here hides the panel again, so once
    /// shown the window stays in the code step.
    /// </summary>
    private bool CodeStep => CodePanel.Visibility == Visibility.Visible;

    private void KeyBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
    {
        // Skips the check if the handler runs before the button field is set, such as while the
        // XAML is still loading.
        if (ActivateButton == null) return;
        // Only letters and digits are counted, so "ABCDE-FGHIJ-KLMNO-PQRST" has 20 and qualifies;
        // the code needs exactly six digits, ignoring other characters.
        ActivateButton.IsEnabled = CodeStep
            ? CodeBox.Text.Count(char.IsDigit) == 6
            : KeyBox.Text.Count(char.IsLetterOrDigit) >= 20;
    }

    private async void ActivateButton_Click(object sender, RoutedEventArgs e)
    {
        ActivateButton.IsEnabled = false;
        KeyBox.IsEnabled = false;
        CodeBox.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        ActivateButton.Content = CodeStep ? "Checking…" : "Activating…";
        try
        {
            // Prompts only when no acceptance is cached; the prompt returns null if the agreement
            // is not accepted.
            _accepted ??= await AgreementWindow.PromptAsync(this, _svc, null);
            if (_accepted == null)
            {
                ShowError("You need to accept the Tester Agreement and NDA to activate FLUGSTROM 650.");
                Restore();
                return;
            }
            // The code is sent only in the code step; otherwise null is passed, which asks the
            // server to issue one.
            await _svc.ActivateAsync(KeyBox.Text, _accepted.Value.Version, _accepted.Value.Name, CodeStep ? CodeBox.Text.Trim() : null, CancellationToken.None);
            DialogResult = true;
        }
        catch (ApiException ex) when (ex.Code == "code_required")
        {
            CodeInfo.Text = ex.Message;
            CodePanel.Visibility = Visibility.Visible;
            Restore();
            KeyBox.IsEnabled = false;
            CodeBox.Focus();
        }
        catch (ApiException ex) when (ex.Code == "agreement_required")
        {
            _accepted = null;
            ShowError(ex.Message);
            Restore();
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
            Restore();
        }
        catch (Exception ex)
        {
            ShowError("Activation failed: " + ex.Message);
            Restore();
        }
    }

    private async void ResendButton_Click(object sender, RoutedEventArgs e)
    {
        // Needs the cached acceptance, which exists once the code step has been reached.
        if (_accepted == null) return;
        ResendButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        // Calling the activate endpoint without a code is what (re)issues one.
        try
        {
            await _svc.ActivateAsync(KeyBox.Text, _accepted.Value.Version, _accepted.Value.Name, null, CancellationToken.None);
            // If the server activates without asking for a code, the dialog closes as a success.
            DialogResult = true;
        }
        catch (ApiException ex) when (ex.Code == "code_required")
        {
            CodeInfo.Text = ex.Message + " (Codes are re-sent at most once a minute; use the newest email.)";
        }
        catch (ApiException ex)
        {
            ShowError(ex.Message);
        }
        finally
        {
            ResendButton.IsEnabled = true;
        }
    }

    private void Restore()
    {
        ActivateButton.Content = CodeStep ? "Verify code" : "Activate";
        KeyBox.IsEnabled = !CodeStep;
        CodeBox.IsEnabled = true;
        // Recomputes the button's enabled state for the current step; the handler ignores its
        // arguments.
        KeyBox_TextChanged(this, null!);
        if (CodeStep) { CodeBox.Focus(); CodeBox.SelectAll(); }
        else { KeyBox.Focus(); KeyBox.SelectAll(); }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
