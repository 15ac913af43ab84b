/*
 * Tracks each workspace connected on this PC, pairing its WorkspaceInfo in an observable list with
 * a sync engine held in a concurrent map keyed by tenant. LoadWorkspaces restores tenants from the
 * credential store, then starts one thumbnail pipe server. AddWorkspace replaces any existing
 * entry and hands off to InitialiseAsync, which reads cached state, fetches live details, then
 * builds and starts the engine. Engine status changes reach the UI through the dispatcher and
 * Changed.
 */
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.IO.Pipes;
using System.Windows;
using FlickClient.CloudProvider;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;
using FlickClient.Core.Sync;

namespace FlickClient.ViewModels;

/// <summary>
/// Every workspace connected on this PC, each with its own sync engine.
/// </summary>
public sealed class TrayViewModel : System.ComponentModel.INotifyPropertyChanged
{
    public ObservableCollection<WorkspaceInfo> Workspaces { get; } = new();
    /// <summary>
    /// An entry appears only after InitialiseAsync builds the engine, so Engine returns null for a
    /// workspace still connecting or one that failed to start.
    /// </summary>
    private readonly ConcurrentDictionary<string, SyncEngine> _engines = new();
    private ThumbnailPipeServer? _thumbnails;
    public SyncActivityLog ActivityLog { get; } = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Flick", "activity.json"));

    public event Action? Changed;

    public bool HasWorkspaces => Workspaces.Count > 0;
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public SyncEngine? Engine(string tenant) =>
        _engines.GetValueOrDefault(tenant);

    /// <summary>Restore from saved credentials without opening a browser.</summary>
    public void LoadWorkspaces()
    {
        foreach (var tenant in App.CredentialStore.ListTenants())
        {
            // Already-listed tenants are skipped, so a second call does not restart their engines.
            if (Workspaces.Any(w => w.Tenant == tenant)) continue;
            AddWorkspace(tenant);
        }
        // Removed first, so a second call does not add a second handler.
        ActivityLog.EntriesChanged -= OnEntriesChanged;
        ActivityLog.EntriesChanged += OnEntriesChanged;
        // The path lookup appends a backslash to each root, so a root of C:\Flick\Acme matches
        // C:\Flick\Acme\a.png but not C:\Flick\AcmeOld\a.png; a path outside every root gives
        // null.
        _thumbnails ??= new ThumbnailPipeServer(
            path => _engines.FirstOrDefault(e =>
                path.StartsWith(e.Value.RootPath.TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase)).Value
                is { } engine
                ? Workspaces.FirstOrDefault(w => Engine(w.Tenant) == engine)?.ApiClient
                : null, App.Log);
        _thumbnails.Start();
    }

    private void OnEntriesChanged() => Changed?.Invoke();

    public async void AddWorkspace(string tenant)
    {
        var credentials = App.CredentialStore.Load(tenant);
        var existing = Workspaces.FirstOrDefault(w => w.Tenant == tenant);
        // The old engine is stopped before its entry is replaced, so one tenant never has two
        // engines running.
        if (_engines.TryRemove(tenant, out var old)) await old.StopAsync();
        if (existing is not null) Workspaces.Remove(existing);

        var auth = new AuthManager(tenant, App.CredentialStore);
        var ws = new WorkspaceInfo
        {
            Tenant = tenant,
            Name = tenant,
            Email = credentials?.Email ?? "Sign in again",
            AuthManager = auth,
            ApiClient = new FlickApiClient(tenant, auth)
        };
        Workspaces.Add(ws);
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasWorkspaces)));
        // The task is discarded; InitialiseAsync catches its own failures and reports them as
        // status.
        _ = InitialiseAsync(ws);
    }

    private async Task InitialiseAsync(WorkspaceInfo ws)
    {
        try
        {
            var state = WorkspaceState.Load(WorkspaceState.StatePath(ws.Tenant));
            // The cached name shows first; the live fetch below overrides it when the server
            // answers.
            ws.Name = state.WorkspaceName ?? ws.Name;
            try
            {
                // A failed fetch is only logged, so the engine still starts with the cached name.
                var details = await ws.ApiClient.FetchCurrentWorkspaceAsync();
                ws.Name = details.Name;
                ws.StorageUsedBytes = details.StorageUsedBytes;
                ws.StorageQuotaBytes = details.StorageQuotaBytes;
                ws.LogoUrl = details.LogoDownloadUrl;
            }
            catch (Exception ex) { App.Log("Workspace details unavailable: " + ex.Message); }
            // A workspace replaced or removed while it was connecting gets no engine, so one tenant
            // never has two engines running.
            if (!Workspaces.Contains(ws)) return;

            var engine = new SyncEngine(ws.Tenant, ws.Name, ws.ApiClient, App.Log)
            {
                ActivityLog = ActivityLog
            };
            _engines[ws.Tenant] = engine;
            // Engine events may fire off the UI thread, so status updates are queued on the
            // dispatcher before touching the bound WorkspaceInfo.
            engine.Changed += () => Application.Current?.Dispatcher.BeginInvoke(new Action(() =>
            {
                ws.Status = engine.Status;
                Changed?.Invoke();
            }));
            await engine.StartAsync();
        }
        catch (Exception ex)
        {
            ws.Status = ex is UnauthorizedException ? "Sign-in needed" : "Needs attention";
            App.Log("Connect " + ws.Tenant + ": " + ex.Message);
            ActivityLog.Log("error", ws.Name, "file", ex.Message, ws.Tenant);
        }
        Changed?.Invoke();
    }

    public void RemoveWorkspace(string tenant)
    {
        // Saved credentials are deleted as well, so LoadWorkspaces will not restore this tenant.
        if (_engines.TryRemove(tenant, out var engine)) engine.Unregister();
        App.CredentialStore.Delete(tenant);
        var ws = Workspaces.FirstOrDefault(w => w.Tenant == tenant);
        if (ws is not null) Workspaces.Remove(ws);
        PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasWorkspaces)));
        Changed?.Invoke();
    }

    public async Task StopAllAsync()
    {
        _thumbnails?.Dispose();
        _thumbnails = null;
        await Task.WhenAll(_engines.Values.Select(engine => engine.StopAsync()));
    }

    public async Task ConnectionAvailableAsync()
    {
        foreach (var engine in _engines.Values)
        {
            // Engines are awaited one at a time; a failure is logged and the remaining engines
            // still reconnect.
            try { await engine.ConnectionAvailableAsync(); }
            catch (Exception ex) { App.Log("Reconnect: " + ex.Message); }
        }
    }

    /// <summary>Synchronous variant of StopAllAsync.</summary>
    public void StopAll()
    {
        _thumbnails?.Dispose();
        foreach (var engine in _engines.Values) engine.Stop();
    }
}
