/*
 * Collects a workspace name, normalises it and hands it to a LoginCoordinator that starts sign-in
 * in the browser. The coordinator's completion and error events come back through the dispatcher.
 * On completion the workspace is added to the tray model, and on error the failure is shown. Each
 * attempt builds a fresh coordinator, and closing the window cancels the latest one.
 */
using System.Windows;
using System.Windows.Input;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;

namespace FlickClient.Views;

/// <summary>
/// Minimal login form: workspace name, then sign-in in the browser when the user clicks Connect.
/// Used from both first-run setup and the tray's add-workspace flow.
/// </summary>
public partial class LoginWindow : Window
{
    private LoginCoordinator? _loginCoordinator;

    public LoginWindow(string? tenant = null)
    {
        InitializeComponent();
        if (tenant != null) TenantInput.Text = tenant;
        TenantInput.Focus();
    }

    private void TenantInput_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Return)
            StartLogin();
    }

    private void Connect_Click(object sender, RoutedEventArgs e) => StartLogin();

    private async void StartLogin()
    {
        // Trimmed and lower-cased, so " Acme " and "acme" request the same workspace.
        var tenant = TenantInput.Text.Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(tenant))
        {
            StatusText.Text = "Please enter a workspace name.";
            return;
        }

        ConnectButton.IsEnabled = false;
        StatusText.Text = "Opening browser for login...";
        StatusText.Foreground = FindResource("TextSecondaryBrush") as System.Windows.Media.Brush;

        // A new coordinator is created on every click; the previous one is cancelled first, and the
        // one stored in this field is cancelled in OnClosed.
        _loginCoordinator?.Cancel();
        _loginCoordinator = new LoginCoordinator(App.CredentialStore);
        _loginCoordinator.OnLoginComplete += tenant =>
        {
            // Handlers go through Dispatcher.Invoke because WPF elements may only be touched on
            // the dispatcher thread.
            Dispatcher.Invoke(() =>
            {
                App.TrayViewModel.AddWorkspace(tenant);
                Close();
            });
        };
        _loginCoordinator.OnLoginError += error =>
        {
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = $"Login failed: {error.Message}";
                StatusText.Foreground = FindResource("ErrorBrush") as System.Windows.Media.Brush;
                ConnectButton.IsEnabled = true;
            });
        };

        try
        {
            // Returning from StartLoginAsync does not mean sign-in has finished. Completion
            // arrives later through OnLoginComplete, so the button is re-enabled here for a retry.
            await _loginCoordinator.StartLoginAsync(tenant);
            StatusText.Text = "Finish sign-in in your browser. You can try again here if the link expires.";
            ConnectButton.Content = "Try sign-in again";
            ConnectButton.IsEnabled = true;
        }
        catch (Exception ex)
        {
            StatusText.Text = $"Error: {ex.Message}";
            StatusText.Foreground = FindResource("ErrorBrush") as System.Windows.Media.Brush;
            ConnectButton.IsEnabled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        _loginCoordinator?.Cancel();
        base.OnClosed(e);
    }
}
