/*
 * Keeps the installed client current and retires an older per-user install. DesktopUpdater checks
 * a release feed every four hours and once 30 seconds after launch, then shows an update window.
 * On install it stops all syncing, hands the release to the updater to apply after exit, and shuts
 * the app down. A small JSON reminder file holds back automatic prompts for the same version for
 * one day. LegacyInstallation runs from Main before the app starts and from the updater's
 * pre-update and pre-uninstall hooks; it quits old client processes, kills thumbnail helpers, and
 * removes shortcuts, registry entries, sync roots and autostart that point at older locations.
 */
using System.Text.Json;
using System.Windows.Threading;
namespace FlickClient;
/// <summary>
/// _busy stops the timer, the launch check and manual checks from overlapping, and AppVersion falls
/// back to "0.0.0" when the assembly carries no version.
/// </summary>
internal sealed class DesktopUpdater { public static DesktopUpdater Shared { get; } = new(); private readonly DispatcherTimer _timer=new(){Interval=TimeSpan.FromHours(4)}; private bool _started,_busy; private static string ReminderPath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),"Flick","update-reminder.json"); public static string AppVersion=>typeof(App).Assembly.GetName().Version?.ToString(3)??"0.0.0";
 /// <summary>
 /// A second call is ignored, so the tick handler is attached only once; the launch check is not
 /// awaited, so Start returns at once.
 /// </summary>
 public void Start(){ if(_started)return; _started=true; _timer.Tick+=async(_,_)=>await CheckAsync(false); _timer.Start(); _=CheckAfterLaunchAsync();}
 /// <summary>
 /// Skips the check if the application has already shut down during the 30-second wait.
 /// </summary>
 private async Task CheckAfterLaunchAsync(){ await Task.Delay(TimeSpan.FromSeconds(30)); if(System.Windows.Application.Current!=null)await CheckAsync(false); }
 /// <summary>
 /// Automatic checks stay silent when the app was not installed through the updater; the early
 /// return still runs finally, which clears _busy.
 /// </summary>
 public async Task CheckAsync(bool manual,System.Windows.Window? owner=null){ if(_busy)return; _busy=true; try{ FlickClient.Views.UpdateWindow? window=null; using var cancellation=new CancellationTokenSource(); var manager=new Velopack.UpdateManager("https://updates.example/desktop/windows"); if(!manager.IsInstalled){ if(manual)System.Windows.MessageBox.Show("Install the latest Flick setup from updates.example/download once to enable in-app updates. Your workspaces and local files are kept.","Flick updates",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information); return;}
 var update=await manager.CheckForUpdatesAsync(); if(update is null){if(manual)System.Windows.MessageBox.Show("Flick is up to date.","Flick updates",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Information); return;}
 // Only automatic checks honour the one-day deferral, so a manual check always shows the window;
 // the owner is set only when the given window is visible.
 string version=update.TargetFullRelease.Version.ToString(); if(!manual&&RecentlyDeferred(version))return; window=new FlickClient.Views.UpdateWindow(version); if(owner?.IsVisible==true)window.Owner=owner; window.CancelRequested+=()=>cancellation.Cancel();
 // A cancel that arrives too late to stop the download is caught by ThrowIfCancellationRequested,
 // so the window closes instead of installing. syncStopped is set before StopAllAsync, so a
 // failure while stopping or applying picks the message that asks the user to reopen Flick to
 // resume syncing.
 window.InstallRequested+=async()=>{ bool syncStopped=false; try{window.Downloading(); await manager.DownloadUpdatesAsync(update,p=>window.Dispatcher.InvokeAsync(()=>window.SetProgress(p)),cancellation.Token); cancellation.Token.ThrowIfCancellationRequested(); window.Installing(); syncStopped=true; await App.TrayViewModel.StopAllAsync(); manager.WaitExitThenApplyUpdates(update.TargetFullRelease); System.Windows.Application.Current.Shutdown();}catch(OperationCanceledException){window.Close();}catch(Exception exception){App.Log("Update failed: "+exception.Message); window.Failed(syncStopped?"The update could not finish. Your installation and local files are kept. Quit and reopen Flick to resume syncing, then try again.":"The update could not finish. Your current Flick installation and local files are kept. Close this window and try again later.");}};
 // ShowDialog blocks until the window closes, and the reminder is saved however it closed, so
 // automatic prompts for this version pause for a day.
 window.ShowDialog(); SaveReminder(version);}catch(Exception exception){App.Log("Update check failed: "+exception.Message); if(manual)System.Windows.MessageBox.Show("Update information is unavailable. Try again later.","Flick updates",System.Windows.MessageBoxButton.OK,System.Windows.MessageBoxImage.Warning);} finally{_busy=false;}}
 /// <summary>
 /// For example, a reminder for 2.1.0 saved at 09:00 UTC suppresses automatic prompts for 2.1.0
 /// until 09:00 the next day, while 2.2.0 prompts at once. A missing or unreadable file counts as
 /// not deferred. The write goes to a .tmp file that is then moved over the old one.
 /// </summary>
 private sealed record Reminder(string Version,DateTimeOffset At); private static bool RecentlyDeferred(string version){try{var state=JsonSerializer.Deserialize<Reminder>(File.ReadAllText(ReminderPath)); return state?.Version==version&&DateTimeOffset.UtcNow-state.At<TimeSpan.FromDays(1);}catch{return false;}} private static void SaveReminder(string version){try{Directory.CreateDirectory(Path.GetDirectoryName(ReminderPath)!);File.WriteAllText(ReminderPath+".tmp",JsonSerializer.Serialize(new Reminder(version,DateTimeOffset.UtcNow)));File.Move(ReminderPath+".tmp",ReminderPath,true);}catch(Exception exception){App.Log("Could not save update reminder: "+exception.Message);}} }

internal static class LegacyInstallation {
    public static void StopClient() {
        // The trailing separator makes the prefix match only paths inside the folder, not a
        // sibling such as Flick2.
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "Flick") + Path.DirectorySeparatorChar;
        string current = Environment.ProcessPath ?? "";
        // A client running from the legacy root neither stops its peers nor points autostart at
        // itself.
        if (current.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            return; // This running client is the legacy install.
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("FlickClient")) {
            using (process) {
                if (process.Id == Environment.ProcessId)
                    continue;
                string? fileName;
                try { fileName = process.MainModule?.FileName; }
                catch { continue; } // A different session may be unreadable. Leave that process untouched.
                // Only clients whose executable lies under the legacy root are stopped; clients
                // elsewhere keep running.
                if (fileName is null || !fileName.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                    continue;
                // The old client is asked to quit by starting its own executable with --quit. The
                // helper gets up to 5 seconds, and the old process up to 15; if it is still
                // running, the IOException reaches Main, which shows the message and exits.
                var quit = new System.Diagnostics.ProcessStartInfo(fileName, "--quit") { UseShellExecute = false };
                using (var helper = System.Diagnostics.Process.Start(quit)) helper?.WaitForExit(5_000);
                if (!process.WaitForExit(15_000))
                    throw new IOException("Quit the earlier Flick client from its tray menu, then open this version. Your workspace files are kept.");
            }
        }
        // Shortcuts are handled only after every legacy process has exited.
        RemoveLegacyShortcuts(root);
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        var command = run?.GetValue("FlickDesktop") as string;
        // Autostart is rewritten only when it names the legacy root, so a missing entry or one
        // pointing elsewhere is left alone.
        if (command is not null && command.Contains(root, StringComparison.OrdinalIgnoreCase))
            run!.SetValue("FlickDesktop", $"\"{current}\" --background");
    }

    // Removes the legacy installer's Start Menu shortcuts that still point into the legacy root,
    // and the folder itself once it is empty.
    private static void RemoveLegacyShortcuts(string root) {
        // Returns quietly when the WScript.Shell ProgID is unavailable or the folder is missing.
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Flick");
        var type = Type.GetTypeFromProgID("WScript.Shell");
        if (type is null || !Directory.Exists(folder))
            return;
        dynamic? shell = null;
        try {
            shell = Activator.CreateInstance(type);
            foreach (var name in new[] { "Flick.lnk", "Uninstall Flick.lnk" }) {
                string path = Path.Combine(folder, name);
                if (!File.Exists(path)) continue;
                dynamic? link = null;
                try {
                    // A shortcut is deleted only if its target lies under the legacy root, and
                    // each link object is released even when reading the target throws.
                    link = shell!.CreateShortcut(path);
                    if (((string)link.TargetPath).StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        File.Delete(path);
                } finally { if (link is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(link); }
            }
            // The folder is removed only when empty; any error here is logged rather than
            // rethrown, so startup goes on.
            if (!Directory.EnumerateFileSystemEntries(folder).Any()) Directory.Delete(folder);
        } catch (Exception exception) {
            App.Log("Could not remove an old Flick shortcut: " + exception.Message);
        } finally {
            if (shell is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shell);
        }
    }

    /// <summary>
    /// Kills dllhost processes that have loaded FlickClient.NativeShell.dll from any of three
    /// install roots, so those DLL files are no longer in use; errors for one process are logged
    /// and the loop continues.
    /// </summary>
    public static void StopThumbnailHosts() {
        string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        string[] roots = [
            Path.Combine(localAppData, "FlickDesktop") + Path.DirectorySeparatorChar,
            Path.Combine(localAppData, "Flick", "shell") + Path.DirectorySeparatorChar,
            Path.Combine(localAppData, "Programs", "Flick") + Path.DirectorySeparatorChar,
        ];
        foreach (var process in System.Diagnostics.Process.GetProcessesByName("dllhost")) {
            using (process) {
                try {
                    // Processes in other sessions are left untouched.
                    if (process.SessionId != System.Diagnostics.Process.GetCurrentProcess().SessionId) continue;
                    if (!process.Modules.Cast<System.Diagnostics.ProcessModule>().Any(m =>
                        m.ModuleName.Equals("FlickClient.NativeShell.dll", StringComparison.OrdinalIgnoreCase) &&
                        roots.Any(r => m.FileName.StartsWith(r, StringComparison.OrdinalIgnoreCase)))) continue;
                    process.Kill();
                    process.WaitForExit(5_000);
                } catch (Exception e) {
                    App.Log("Could not stop the Flick thumbnail helper: " + e.Message);
                }
            }
        }
    }

    public static void CleanupIntegration() {
        string workspaces = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "workspaces");
        if (Directory.Exists(workspaces)) {
            // Searches every subfolder for state.json files and sets RebuildMissingPlaceholders on
            // each before sync roots are unregistered.
            foreach (var statePath in Directory.EnumerateFiles(workspaces, "state.json", SearchOption.AllDirectories)) {
                var state = Core.Sync.WorkspaceState.Load(statePath);
                state.RebuildMissingPlaceholders = true;
                state.Save(statePath);
            }
        }
        // Helpers are stopped before their shell-extension registry keys are deleted.
        StopThumbnailHosts();
        CloudProvider.SyncRootRegistrar.UnregisterAll();
        foreach (string key in new[] {"Software\\Classes\\flickclient","Software\\Classes\\*\\shell\\Flick","Software\\Classes\\Directory\\shell\\Flick","Software\\Flick\\DesktopShell","Software\\Classes\\CLSID\\{62D5F4D0-2BC7-4B49-AE0B-E894AD711001}","Software\\Classes\\CLSID\\{62D5F4D0-2BC7-4B49-AE0B-E894AD711002}"})
            Microsoft.Win32.Registry.CurrentUser.DeleteSubKeyTree(key, false);
        using var run = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true);
        run?.DeleteValue("FlickDesktop", false);
    }
}
