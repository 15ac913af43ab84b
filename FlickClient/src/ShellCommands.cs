/*
 * Explorer's Flick menu. Register writes a Flick submenu for files and folders under the current
 * user's classes, each verb starting the client with --shell <command> <path>; a running client
 * receives those arguments through its command pipe. ExecuteAsync carries the command out: "share"
 * creates a share of the selected synced items and copies its link, "view" opens each item on the
 * web, and "upload" opens the upload window with the selected paths.
 */
using System.Windows;
using FlickClient.CloudProvider;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;
using FlickClient.ViewModels;
using FlickClient.Views;
using Microsoft.Win32;

namespace FlickClient;

internal static class ShellCommands
{
    static readonly (string Command, string Title)[] Verbs = [("share", "Copy share link"), ("view", "View on Flick"), ("upload", "Upload to Flick…")];
    const string NotSynced = "Choose files and folders that Flick has synced to this PC.";

    /// <summary>
    /// Rewritten on every startup so the commands always point at the running executable. These are
    /// the keys LegacyInstallation.CleanupIntegration deletes on uninstall.
    /// </summary>
    public static void Register()
    {
        foreach (var target in new[] { @"Software\Classes\*\shell\Flick", @"Software\Classes\Directory\shell\Flick" })
        {
            using var menu = Registry.CurrentUser.CreateSubKey(target);
            menu.SetValue("MUIVerb", "Flick");
            // An empty SubCommands value makes Explorer build the submenu from the shell subkey.
            menu.SetValue("SubCommands", "");
            foreach (var (command, title) in Verbs)
            {
                using var verb = menu.CreateSubKey(@"shell\" + command);
                verb.SetValue("MUIVerb", title);
                using var line = verb.CreateSubKey("command");
                line.SetValue("", $"\"{Environment.ProcessPath}\" --shell {command} \"%1\"");
            }
        }
    }

    public static async Task ExecuteAsync(string command, string[] paths)
    {
        switch (command)
        {
            case "share":
            {
                var (workspace, engine) = await FindAsync(e => e.FindItem(paths[0]) is not null, NotSynced);
                var items = paths.Select(path => engine.FindItem(path) ?? throw new IOException(NotSynced)).ToList();
                var share = await workspace.ApiClient.CreateShareAsync(DesktopShareRequest.For(items));
                Clipboard.SetText(share.ShareUrl);
                MessageBox.Show("The share link is copied to the clipboard.", "Flick", MessageBoxButton.OK, MessageBoxImage.Information);
                break;
            }
            case "view":
                foreach (var path in paths)
                {
                    var (workspace, engine) = await FindAsync(e => e.FindItem(path) is not null, NotSynced);
                    var item = engine.FindItem(path)!;
                    // The same address as the dashboard's View on Flick.
                    DashboardWindow.Open(new Uri(FlickConstants.BaseUrl(workspace.Tenant), "/groups/" + Uri.EscapeDataString(item.GroupId) + "/files/" + Uri.EscapeDataString(item.Id)).ToString());
                }
                break;
            case "upload":
            {
                // The first workspace whose engine has loaded its state receives the upload.
                var (workspace, engine) = await FindAsync(e => !string.IsNullOrEmpty(e.RootPath), "Connect a Flick workspace first.");
                var window = new UploadWindow(workspace, engine, paths);
                window.Show();
                window.Activate();
                break;
            }
            default:
                throw new ArgumentException("Unknown Flick command: " + command);
        }
    }

    /// <summary>
    /// Polls 30 times at 500 ms, as the upload retry does, because Explorer may start the client
    /// with a command before its workspace engines have loaded.
    /// </summary>
    static async Task<(WorkspaceInfo Workspace, SyncEngine Engine)> FindAsync(Func<SyncEngine, bool> match, string missing)
    {
        for (int attempt = 0; attempt < 30; attempt++)
        {
            foreach (var workspace in App.TrayViewModel.Workspaces.ToList())
                if (App.TrayViewModel.Engine(workspace.Tenant) is { } engine && match(engine))
                    return (workspace, engine);
            await Task.Delay(500);
        }
        throw new IOException(missing);
    }
}
