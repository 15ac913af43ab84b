/*
 * Runs the tray application: a per-user mutex lets only one instance own the tray, and any later
 * launch sends its command-line arguments to that instance over a named pipe and exits. The owning
 * instance repairs sync roots, registers the sign-in URL scheme and shell commands, builds the
 * tray menu, starts the pipe listener and then handles its own arguments through the same path as
 * forwarded ones. Forwarded and initial arguments both end in HandleArgumentsAsync, which handles
 * quitting, sign-in callbacks, upload retries and shell commands. Render modes bypass all of this
 * and write a PNG before shutting down.
 */
using System.Windows;
using System.Windows.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using FlickClient.CloudProvider;
using FlickClient.Core.Auth;
using FlickClient.Core.Sync;
using FlickClient.Views;
using FlickClient.ViewModels;

namespace FlickClient;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a static field so ownership lasts for the life of the process; disposing it in
    /// OnExit releases the name for the next launch.
    /// </summary>
    private static Mutex? _mutex;
    private static Mutex? _legacyMutex;
    private NotifyIcon? _tray;
    private DashboardWindow? _dashboard;
    private readonly CancellationTokenSource _pipeCts = new();
    /// <summary>
    /// The current user's SID string, appended to the mutex and pipe names so that each Windows
    /// user gets their own instance and channel.
    /// </summary>
    private static readonly string UserSuffix =
        System.Security.Principal.WindowsIdentity.GetCurrent().User!.Value;
    private static string CommandPipe => "FlickDesktopCommands-" + UserSuffix;

    public static CredentialStore CredentialStore { get; } = new();
    public static TrayViewModel TrayViewModel { get; } = new();
    private static readonly object LogLock = new();

    /// <summary>
    /// Appends one timestamped line to the debug log, and never throws: any I/O failure is
    /// swallowed so that logging cannot break the caller.
    /// </summary>
    public static void Log(string text)
    {
        try
        {
            // The lock keeps rotation and appends from different threads in this process from
            // interleaving.
            lock (LogLock)
            {
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Flick", "flick-debug.log");
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                // Once the file passes 5,000,000 bytes it is renamed to ".previous", replacing any
                // earlier one, so at most two log files exist.
                if (File.Exists(path) && new FileInfo(path).Length > 5000000)
                {
                    File.Move(path, path + ".previous", true);
                }
                File.AppendAllText(path, $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {text}\n");
            }
        }
        catch { }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        ThemeManager.Start();
        // Render modes need at least a mode and an output path; they skip the mutex so they can
        // run while the tray instance is running.
        if (e.Args.Length >= 2 && e.Args[0] is "--render-menu" or "--render-upload")
        {
            // Dark is the default here; only an explicit --light switches the component render to
            // light.
            ThemeManager.Apply(!e.Args.Contains("--light"));
            RenderComponent(e.Args[0], e.Args[1]);
            Shutdown();
            return;
        }
        if (e.Args.Length >= 2 && e.Args[0] == "--render-demo")
        {
            if (e.Args.Contains("--light"))
            {
                ThemeManager.Apply(false);
            }
            if (e.Args.Contains("--dark"))
            {
                ThemeManager.Apply(true);
            }
            RenderDemo(e.Args[1]);
            Shutdown();
            return;
        }
        // The initial owner flag means the first process holds the mutex from creation; created is
        // false when another process of the same user already holds it.
        _mutex = new Mutex(true, "Global\\FlickDesktopClient-" + UserSuffix, out bool created);
        if (!created)
        {
            try
            {
                // A second launch forwards its whole argument array as one JSON line, waiting up
                // to 3000 ms for the listener, and then quits whether or not delivery succeeded.
                using var pipe = new System.IO.Pipes.NamedPipeClientStream(".", CommandPipe, System.IO.Pipes.PipeDirection.Out);
                await pipe.ConnectAsync(3000);
                using var writer = new StreamWriter(pipe);
                await writer.WriteLineAsync(System.Text.Json.JsonSerializer.Serialize(e.Args));
            }
            catch (Exception exception)
            {
                Log("Could not reach Flick: " + exception.Message);
            }
            Shutdown();
            return;
        }
        // The unsuffixed name, shared by every user, is held only by an older instance that is still
        // running. It is only looked for, never held, so another user's instance of this version
        // blocks nothing, and another user's older instance, which this user may not open, is not
        // this user's to quit.
        bool legacyRunning;
        try { legacyRunning = Mutex.TryOpenExisting("Global\\FlickDesktopClient", out _legacyMutex); }
        catch (UnauthorizedAccessException) { legacyRunning = false; }
        if (legacyRunning)
        {
            System.Windows.MessageBox.Show("An older Flick application is still running. Quit it from its tray menu, then open this version. Your workspace files are kept.", "Quit the older Flick application", MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return;
        }
        // Cleanup runs only after both mutexes are held, so it never unregisters roots that a
        // running instance is still using.
        if (e.Args.Contains("--cleanup"))
        {
            SyncRootRegistrar.UnregisterAll();
            Shutdown();
            return;
        }
        // The log hook is set before the repair so that repair messages reach the debug log.
        SyncRootRegistrar.Log = Log;
        await SyncRootRegistrar.RepairRegisteredRootsAsync();
        RegisterProtocol();
        ShellCommands.Register();
        DispatcherUnhandledException += (_, args) =>
        {
            Log(args.Exception.Message);
            System.Windows.MessageBox.Show(args.Exception.Message, "Flick", MessageBoxButton.OK, MessageBoxImage.Warning);
            args.Handled = true;
        };
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log(args.Exception.Message);
            args.SetObserved();
        };

        // The stream only needs to live until the Icon is built from it, so the using scope is
        // enough.
        using var icon = GetResourceStream(new Uri("pack://application:,,,/Assets/flick.ico"))!.Stream;
        _tray = new NotifyIcon { Icon = new System.Drawing.Icon(icon), Text = "Flick Desktop", Visible = true };
        _tray.MouseClick += (_, args) => { if (args.Button == MouseButtons.Left) ShowDashboard(); };
        var menu = new ContextMenuStrip();
        menu.Items.Add("Open Flick", null, (_, _) => ShowDashboard());
        menu.Items.Add("Workspaces", null, (_, _) => new TrayFlyout().Show());
        menu.Items.Add("Check for updates…", null, async (_, _) => await DesktopUpdater.Shared.CheckAsync(true, null));
        menu.Items.Add("Quit Flick", null, (_, _) => Shutdown());
        _tray.ContextMenuStrip = menu;
        ThemeManager.Changed += ApplyTrayTheme;
        ApplyTrayTheme();
        TrayViewModel.LoadWorkspaces();
        Microsoft.Win32.SystemEvents.PowerModeChanged += PowerChanged;
        System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged += NetworkChanged;
        // The listener is started without awaiting it and runs until _pipeCts is cancelled in
        // OnExit.
        _ = ListenAsync(_pipeCts.Token);
        // With --background the app starts in the tray only; otherwise the dashboard opens at
        // once.
        if (!e.Args.Contains("--background"))
        {
            ShowDashboard();
        }
        // The first instance's own arguments go through the same handler as forwarded ones, so a
        // sign-in link that launched the app is processed here.
        await HandleArgumentsAsync(e.Args);
        DesktopUpdater.Shared.Start();
    }

    /// <summary>
    /// Runs at startup and again on every theme change; items are coloured one by one because each
    /// carries its own colours as well as the strip's.
    /// </summary>
    private void ApplyTrayTheme()
    {
        if (_tray?.ContextMenuStrip is not { } menu)
        {
            return;
        }
        menu.BackColor = TrayColors.Read("SurfaceBrush");
        menu.ForeColor = TrayColors.Read("TextBrush");
        menu.ShowImageMargin = false;
        menu.Renderer = new ToolStripProfessionalRenderer(new TrayColors());
        foreach (ToolStripItem item in menu.Items)
        {
            item.BackColor = menu.BackColor;
            item.ForeColor = menu.ForeColor;
        }
    }

    /// <summary>
    /// Resuming from sleep counts as the connection coming back, the same as a network change.
    /// </summary>
    private async void PowerChanged(object? sender, PowerModeChangedEventArgs args)
    {
        if (args.Mode == PowerModes.Resume)
        {
            await TrayViewModel.ConnectionAvailableAsync();
        }
    }

    private async void NetworkChanged(object? sender, System.Net.NetworkInformation.NetworkAvailabilityEventArgs args)
    {
        if (args.IsAvailable)
        {
            await TrayViewModel.ConnectionAvailableAsync();
        }
    }

    /// <summary>
    /// Reuses a single dashboard window, restoring it if minimized and bringing it to the front.
    /// </summary>
    public void ShowDashboard()
    {
        _dashboard ??= new DashboardWindow();
        _dashboard.Show();
        if (_dashboard.WindowState == WindowState.Minimized)
        {
            _dashboard.WindowState = WindowState.Normal;
        }
        _dashboard.Activate();
    }

    /// <summary>
    /// Serves one client at a time: each loop creates a fresh server instance that is limited to
    /// the current user, reads one JSON line and disposes the pipe before the next wait.
    /// </summary>
    private async Task ListenAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var pipe = new System.IO.Pipes.NamedPipeServerStream(CommandPipe, System.IO.Pipes.PipeDirection.In, 1, System.IO.Pipes.PipeTransmissionMode.Byte, System.IO.Pipes.PipeOptions.Asynchronous | System.IO.Pipes.PipeOptions.CurrentUserOnly);
                await pipe.WaitForConnectionAsync(ct);
                using var reader = new StreamReader(pipe);
                // An empty connection reads as "[]", which becomes an empty array and so opens the
                // dashboard.
                string line = await reader.ReadLineAsync(ct) ?? "[]";
                var args = System.Text.Json.JsonSerializer.Deserialize<string[]>(line) ?? Array.Empty<string>();
                // Awaiting this returns once the lambda hands back its Task, so the next
                // connection can be accepted while a long handler is still running.
                await Dispatcher.InvokeAsync(async () => await HandleArgumentsAsync(args));
            }
            catch (OperationCanceledException) { break; }
            catch (Exception exception) { Log(exception.Message); }
        }
    }

    /// <summary>
    /// Every failure, including the retry timeout, ends in a warning box and never propagates to
    /// the listener or to startup.
    /// </summary>
    private async Task HandleArgumentsAsync(string[] args)
    {
        try
        {
            // --quit wins wherever it appears in the arguments.
            if (args.Contains("--quit"))
            {
                Shutdown();
                return;
            }

            // The first argument with the flickclient scheme, in any letter case, is treated as
            // the browser sign-in callback.
            string? callback = args.FirstOrDefault(a => a.StartsWith("flickclient://", StringComparison.OrdinalIgnoreCase));
            if (callback is not null)
            {
                var coordinator = new LoginCoordinator(CredentialStore);
                coordinator.OnLoginComplete += tenant => Dispatcher.Invoke(() =>
                {
                    TrayViewModel.AddWorkspace(tenant);
                    ShowDashboard();
                    foreach (var login in Windows.OfType<LoginWindow>().ToList())
                    {
                        login.Close();
                    }
                });
                await coordinator.HandleCallbackAsync(callback);
            }
            else if (args.Length == 3 && args[0] == "--retry-upload")
            {
                // Polls 30 times at 500 ms, about 15 seconds, because the workspace engine or its
                // upload may not be loaded yet when the retry arrives soon after startup.
                for (int attempt = 0; attempt < 30; attempt++)
                {
                    var engine = TrayViewModel.Engine(args[1]);
                    // Matches by server file id and skips cancelled entries, so a cancelled upload
                    // counts as gone.
                    var upload = engine?.Snapshot.Uploads.FirstOrDefault(u => u.ServerFileId == args[2] && !u.Cancelled);
                    if (upload is not null)
                    {
                        await engine!.RetryAsync(upload.Id);
                        return;
                    }
                    await Task.Delay(500);
                }
                throw new IOException("This upload is no longer in the workspace queue.");
            }
            else if (args.Length >= 3 && args[0] == "--shell")
            {
                await ShellCommands.ExecuteAsync(args[1], args.Skip(2).ToArray());
            }
            else if (args.Length == 0)
            {
                ShowDashboard();
            }
        }
        catch (Exception exception)
        {
            System.Windows.MessageBox.Show(exception.Message, "Flick", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Builds a dashboard seeded with one demo workspace, 8 GiB used of a 1 TiB quota, and writes
    /// it as a 1220 by 810 PNG without ever showing a window.
    /// </summary>
    private static void RenderDemo(string path)
    {
        TrayViewModel.Workspaces.Add(new WorkspaceInfo
        {
            Tenant = "demo",
            Name = "Northline Studio",
            Email = "team@example.com",
            Status = "Up to date",
            StorageUsedBytes = 8_589_934_592L,
            StorageQuotaBytes = 1_099_511_627_776L,
        });
        var root = new DashboardWindow(preview: true);
        var panel = (System.Windows.Controls.Panel)root.Content;
        panel.Background = root.Background;
        // Because the window is never shown, layout has to be forced by hand before rendering or
        // the bitmap would be empty.
        panel.Measure(new System.Windows.Size(1220, 810));
        panel.Arrange(new Rect(0, 0, 1220, 810));
        panel.UpdateLayout();
        // At 96 DPI one device-independent unit is one pixel, so the bitmap size matches the
        // layout size.
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(1220, 810, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(panel);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Renders either the themed context menu or the upload dialog's content at a fixed size into a
    /// PNG at the given path.
    /// </summary>
    private static void RenderComponent(string mode, string path)
    {
        FrameworkElement content;
        int w, h;
        if (mode == "--render-menu")
        {
            var menu = new System.Windows.Controls.ContextMenu();
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Open workspace" });
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Retry upload" });
            menu.Items.Add(new System.Windows.Controls.MenuItem { Header = "Open Manage Groups" });
            // Applying the template creates the menu's visual tree, whose first child is the
            // themed chrome that gets rendered.
            menu.ApplyTemplate();
            content = (FrameworkElement)System.Windows.Media.VisualTreeHelper.GetChild(menu, 0);
            w = 240; h = 130;
        }
        else
        {
            var info = new FlickClient.ViewModels.WorkspaceInfo
            {
                Tenant = "demo",
                Name = "Northline Studio",
                ApiClient = new FlickClient.Core.Api.FlickApiClient("demo", new FlickClient.Core.Auth.AuthManager("demo", CredentialStore)),
            };
            var engine = new FlickClient.CloudProvider.SyncEngine("demo", info.Name, info.ApiClient, _ => { }, null, null);
            content = (FrameworkElement)new FlickClient.Views.UploadWindow(info, engine, new[] { "sample-photo.jpg" }, Array.Empty<FlickClient.Core.Api.Models.Group>()).Content;
            // Once detached from its window the content has no window background, so the theme
            // brush is set on it directly.
            content.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "BackgroundBrush");
            w = 600; h = 390;
        }
        content.Measure(new System.Windows.Size(w, h));
        content.Arrange(new Rect(0, 0, w, h));
        content.UpdateLayout();
        var target = new System.Windows.Media.Imaging.RenderTargetBitmap(w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        target.Render(content);
        var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
        encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(target));
        using var stream = File.Create(path);
        encoder.Save(stream);
    }

    /// <summary>
    /// Writes the per-user URL scheme under the current user's registry hive on every startup, so
    /// the handler always points at the running executable.
    /// </summary>
    private static void RegisterProtocol()
    {
        // The %1 placeholder is quoted so the whole callback URL arrives as a single argument.
        string command = $"\"{Environment.ProcessPath}\" \"%1\"";
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\flickclient");
        key.SetValue(string.Empty, "Flick Desktop sign-in");
        // The empty "URL Protocol" value is what marks the key as a URL scheme.
        key.SetValue("URL Protocol", string.Empty);
        using var commandKey = key.CreateSubKey(@"shell\open\command");
        commandKey.SetValue(string.Empty, command);
    }

    /// <summary>
    /// Cancelling the pipe token makes the listener leave through OperationCanceledException; the
    /// mutexes are released last so a new instance cannot start while engines are still stopping.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        ThemeManager.Changed -= ApplyTrayTheme;
        ThemeManager.Stop();
        _pipeCts.Cancel();
        TrayViewModel.StopAll();
        _tray?.Dispose();
        _legacyMutex?.Dispose();
        _mutex?.Dispose();
        base.OnExit(e);
    }
}
