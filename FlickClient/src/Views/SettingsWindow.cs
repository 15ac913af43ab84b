/*
 * Builds the settings window in code. A checkbox both reflects and edits the per-user Run registry
 * entry that launches the app at Windows sign-in. Below it are a lifecycle note and a button that
 * runs an explicit update check.
 */
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
namespace FlickClient.Views;

/// <summary>
/// Minimal settings window: start-with-Windows toggle, background lifecycle notes and update check.
/// </summary>
public sealed class SettingsWindow : Window
{
    public SettingsWindow()
    {
        Title = "Flick settings";
        Width = 480; Height = 300;
        ResizeMode = ResizeMode.NoResize;
        WindowStartupLocation = WindowStartupLocation.CenterScreen;
        SetResourceReference(BackgroundProperty, "BackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");

        var panel = new StackPanel { Margin = new Thickness(28) };
        Content = panel;

        panel.Children.Add(new TextBlock
        {
            Text = "Settings",
            FontSize = 25,
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 24)
        });

        // Opened read-only and null if the Run key does not exist, in which case the box starts
        // unchecked. Otherwise it is checked only when the FlickDesktop value is present.
        using var runKey = Registry.CurrentUser.OpenSubKey(
            @"Software\Microsoft\Windows\CurrentVersion\Run");
        var startup = new CheckBox
        {
            Content = "Start Flick when I sign in to Windows",
            IsChecked = runKey?.GetValue("FlickDesktop") is not null,
            Margin = new Thickness(0, 0, 0, 24)
        };

        startup.Click += (_, _) =>
        {
            // CreateSubKey opens the key writable and creates it if missing. Checking writes the
            // quoted current executable path followed by --background. Unchecking deletes the
            // value and does not throw if it is already gone.
            using var key = Registry.CurrentUser.CreateSubKey(
                @"Software\Microsoft\Windows\CurrentVersion\Run");
            if (startup.IsChecked == true)
                key.SetValue("FlickDesktop", $"\"{Environment.ProcessPath}\" --background");
            else
                key.DeleteValue("FlickDesktop", throwOnMissingValue: false);
        };

        panel.Children.Add(startup);
        panel.Children.Add(new TextBlock
        {
            Text = "Uploads stay queued while offline. Close the window to keep Flick running in the tray. Use Quit Flick to stop it.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 0, 0, 20)
        });

        var update = new Button { Content = "Check for updates" };
        update.Click += async (_, _) =>
        {
            // Disabled for the duration so repeated clicks cannot start overlapping checks, and
            // finally re-enables it even if the check throws.
            update.IsEnabled = false;
            try   { await DesktopUpdater.Shared.CheckAsync(manual: true, owner: this); }
            finally { update.IsEnabled = true; }
        };
        panel.Children.Add(update);
    }
}
