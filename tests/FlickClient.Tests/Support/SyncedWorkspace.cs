/*
 * Runs one workspace as the tray client does: the service stand-in with the given groups, a
 * signed-in FlickApiClient, and a SyncEngine with the activity log, started on its default state
 * path and sync root (both under TestHome's temporary folder). A second signed-in client plays
 * another device, and the user's acts on placeholders go through the Cloud Files stand-in:
 * opening a file hydrates it, and pinning is "Always keep on this device".
 */
using FlickClient.CloudProvider;
using FlickClient.Core.Api;
using FlickClient.Core.Sync;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;

namespace FlickClient.Tests;

internal sealed class SyncedWorkspace : IAsyncDisposable
{
    private SyncedWorkspace(FlickService service, FlickApiClient api, SyncActivityLog log)
        => (Service, Api, Log) = (service, api, log);

    public FlickService Service { get; }
    public FlickApiClient Api { get; }
    public SyncActivityLog Log { get; }
    public SyncEngine Engine { get; private set; } = null!;
    public string Tenant => Service.Tenant;
    public string Root => Engine.RootPath;

    /// <summary>Starts the stand-in with these groups, signs in and starts the engine.</summary>
    public static Task<SyncedWorkspace> StartAsync(params string[] groups) => StartAsync(null, groups);

    /// <summary>As above; before the engine's first start, prepare gets the workspace and its default root (not yet created).</summary>
    public static async Task<SyncedWorkspace> StartAsync(Func<SyncedWorkspace, string, Task>? prepare, params string[] groups)
    {
        var service = await FlickService.StartAsync(TestHome.NewTenant(), [.. groups.SelectMany(g => new[] { "--group", g })]);
        var workspace = new SyncedWorkspace(service, await service.SignInAsync(),
            new SyncActivityLog(Path.Combine(TestHome.Root, service.Tenant + "-activity.json")));
        if (prepare is not null) await prepare(workspace, SyncRootRegistrar.GetSyncRootPath($"Studio ({service.Tenant})"));
        await workspace.StartEngineAsync();
        return workspace;
    }

    public async Task StartEngineAsync()
    {
        Engine = new SyncEngine(Tenant, "Studio", Api, _ => { }) { ActivityLog = Log };
        await Engine.StartAsync();
    }

    /// <summary>Stops the engine as the tray does on quit, and starts a new one on the same state.</summary>
    public async Task RestartAsync()
    {
        await Engine.StopAsync();
        await StartEngineAsync();
    }

    public string Full(params string[] parts) => Path.Combine([Root, .. parts]);

    public async Task<string> GroupIdAsync(string name) => (await Api.ListGroupsAsync()).Single(g => g.Name == name).Id;

    /// <summary>Another device signed in to the same workspace.</summary>
    public Task<FlickApiClient> OtherDeviceAsync() => Service.SignInAsync();

    /// <summary>Waits until the condition holds, failing after the timeout.</summary>
    public static async Task WaitUntil(Func<bool> condition, int seconds = 40)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(seconds); !condition(); await Task.Delay(100))
            if (DateTime.UtcNow > deadline) throw new TimeoutException("The condition did not come true in time.");
    }

    /// <summary>Opens the file as a user would: the placeholder's data is fetched through the engine.</summary>
    public static unsafe HRESULT Open(string path)
    {
        PInvoke.CfOpenFileWithOplock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out var handle).ThrowOnFailure();
        using (handle) return PInvoke.CfHydratePlaceholder(handle, 0, -1, CF_HYDRATE_FLAGS.CF_HYDRATE_FLAG_NONE, null);
    }

    /// <summary>"Always keep on this device", as Explorer sets it.</summary>
    public static unsafe void Pin(string path)
    {
        PInvoke.CfOpenFileWithOplock(path, CF_OPEN_FILE_FLAGS.CF_OPEN_FILE_FLAG_NONE, out var handle).ThrowOnFailure();
        using (handle) PInvoke.CfSetPinState(handle, CF_PIN_STATE.CF_PIN_STATE_PINNED, CF_SET_PIN_FLAGS.CF_SET_PIN_FLAG_NONE, null).ThrowOnFailure();
    }

    public async ValueTask DisposeAsync()
    {
        await Engine.StopAsync();
        Engine.Unregister();
        await Service.DisposeAsync();
    }
}
