/*
 * Tray panel bound to the shared tray view model. It lists workspaces, opens a workspace address
 * in the default browser and disconnects workspaces. It also starts the login window or quits the
 * app. It closes itself when it loses focus and after most actions.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using FlickClient.ViewModels;

namespace FlickClient.Views;

/// <summary>
/// Small fluent panel shown when the tray icon is clicked.
/// </summary>
public partial class TrayFlyout : Window
{
    public TrayFlyout()
    {
        InitializeComponent();
        DataContext = App.TrayViewModel;
        WorkspacesList.ItemsSource = App.TrayViewModel.Workspaces;
        UpdateVisibility();

        Deactivated += (_, _) =>
        {
            // Deactivation can also fire while a handler below is already closing the window. The
            // IsLoaded check and the empty catch keep that second Close from throwing.
            try { if (IsLoaded) Close(); } catch { }
        };
    }

    /// <summary>
    /// Visibility is computed once from the count. It is refreshed only at construction and after a
    /// disconnect, not when the collection changes elsewhere.
    /// </summary>
    private void UpdateVisibility()
    {
        bool hasWorkspaces = App.TrayViewModel.Workspaces.Count > 0;
        WorkspacesList.Visibility = hasWorkspaces ? Visibility.Visible : Visibility.Collapsed;
        EmptyState.Visibility     = hasWorkspaces ? Visibility.Collapsed : Visibility.Visible;
        AddWorkspaceBtn.Visibility = hasWorkspaces ? Visibility.Visible : Visibility.Collapsed;
    }

    private void ToggleWorkspaceActivity_Click(object sender, RoutedEventArgs e)
    {
        // The Activity button's Tag is the whole WorkspaceInfo, while the other handlers receive
        // only the tenant string.
        if (sender is Button { Tag: WorkspaceInfo workspace })
            workspace.IsExpanded = !workspace.IsExpanded;
    }

    private void AddWorkspace_Click(object sender, RoutedEventArgs e)
    {
        var login = new LoginWindow();
        login.Show();
        Close();
    }

    private void Workspace_Click(object sender, RoutedEventArgs e)
    {
        if (sender is Button { Tag: string tenant })
            OpenTenantInBrowser(tenant);
    }

    private void ContextOpenBrowser_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tenant })
            OpenTenantInBrowser(tenant);
    }

    private void ContextDisconnect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is MenuItem { Tag: string tenant })
        {
            App.TrayViewModel.RemoveWorkspace(tenant);
            UpdateVisibility();
        }
    }

    private void OpenTenantInBrowser(string tenant)
    {
        try
        {
            Process.Start(new ProcessStartInfo { FileName = $"https://{tenant}.workspaces.example", UseShellExecute = true });
        }
        catch { }
        Close();
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        Close();
        System.Windows.Application.Current.Shutdown();
    }
}
