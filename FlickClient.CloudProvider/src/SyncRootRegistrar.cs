/*
 * Registers each workspace's sync root with the Cloud Files API (display name, identity = the
 * registration id, whole-file hydration, placeholders always created by Flick) and remembers which
 * folder each registration id uses in Flick/syncroots.json under local app data, in place of the
 * registry. A remembered root counts as registered only while the Cloud Files API still reports a
 * sync root with that identity at its folder, so a registration Windows dropped is noticed.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using FlickClient.Core.Config;
using Windows.Win32;
using Windows.Win32.Foundation;
using Windows.Win32.Storage.CloudFilters;

namespace FlickClient.CloudProvider;

public static class SyncRootRegistrar
{
    private static readonly object Gate = new();

    public static Action<string>? Log { get; set; }

    private static string RecordsPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "syncroots.json");

    /// <summary>The folder registered for id, or null when there is none or Windows no longer has it.</summary>
    public static string? GetRegisteredPath(string id)
    {
        lock (Gate) return Records().TryGetValue(id, out var path) && IsRegistered(path, id) ? path : null;
    }

    /// <summary>The default root for a new workspace, such as %USERPROFILE%\Flick\Team (acme).</summary>
    public static string GetSyncRootPath(string name) => Path.Combine(FlickConstants.SyncRootBasePath, name);

    /// <summary>Registers (or updates) the root on the thread pool; a former folder of the same id is released.</summary>
    public static Task RegisterAsync(string id, string displayName, string path) => Task.Run(() =>
    {
        lock (Gate)
        {
            var records = Records();
            path = Path.GetFullPath(path);
            if (records.TryGetValue(id, out var former) && former != path) PInvoke.CfUnregisterSyncRoot(former);
            Register(id, displayName, path);
            records[id] = path;
            Save(records);
        }
        Log?.Invoke($"Sync root {displayName} registered at {path}");
    });

    public static void Unregister(string id, string displayName)
    {
        lock (Gate)
        {
            var records = Records();
            if (!records.Remove(id, out var path)) return;
            PInvoke.CfUnregisterSyncRoot(path);
            Save(records);
        }
        Log?.Invoke($"Sync root {displayName} unregistered");
    }

    public static void UnregisterAll()
    {
        lock (Gate)
        {
            foreach (var path in Records().Values) PInvoke.CfUnregisterSyncRoot(path);
            Save([]);
        }
        Log?.Invoke("All sync roots unregistered");
    }

    /// <summary>
    /// Releases registrations whose folder no longer exists. A folder that lost only its
    /// registration is left to its engine, which rebuilds the placeholders when it registers again.
    /// </summary>
    public static Task RepairRegisteredRootsAsync() => Task.Run(() =>
    {
        foreach (var (id, path) in Records().Where(r => !Directory.Exists(r.Value)))
            Unregister(id, Path.GetFileName(path));
    });

    private static unsafe void Register(string id, string displayName, string path)
    {
        var identity = Encoding.UTF8.GetBytes(id);
        fixed (char* name = displayName)
        fixed (byte* pIdentity = identity)
        {
            var registration = new CF_SYNC_REGISTRATION
            {
                StructSize = (uint)sizeof(CF_SYNC_REGISTRATION),
                ProviderName = new PCWSTR(name),
                SyncRootIdentity = pIdentity,
                SyncRootIdentityLength = (uint)identity.Length,
            };
            // CloudSyncEngine creates every placeholder and serves whole files only.
            var policies = new CF_SYNC_POLICIES
            {
                StructSize = (uint)sizeof(CF_SYNC_POLICIES),
                Hydration = new CF_HYDRATION_POLICY { Primary = CF_HYDRATION_POLICY_PRIMARY.CF_HYDRATION_POLICY_FULL },
                Population = new CF_POPULATION_POLICY { Primary = CF_POPULATION_POLICY_PRIMARY.CF_POPULATION_POLICY_ALWAYS_FULL },
            };
            PInvoke.CfRegisterSyncRoot(path, registration, policies, CF_REGISTER_FLAGS.CF_REGISTER_FLAG_UPDATE).ThrowOnFailure();
        }
    }

    private static unsafe bool IsRegistered(string path, string id)
    {
        var identity = Encoding.UTF8.GetBytes(id);
        var size = sizeof(CF_SYNC_ROOT_BASIC_INFO) + identity.Length;
        var buffer = stackalloc byte[size];
        uint length;
        if (PInvoke.CfGetSyncRootInfoByPath(path, CF_SYNC_ROOT_INFO_CLASS.CF_SYNC_ROOT_INFO_BASIC, buffer, (uint)size, &length).Failed) return false;
        var info = (CF_SYNC_ROOT_BASIC_INFO*)buffer;
        var returned = (int)(length - ((byte*)&info->SyncRootIdentity - buffer));
        return new ReadOnlySpan<byte>(&info->SyncRootIdentity, returned).SequenceEqual(identity);
    }

    private static Dictionary<string, string> Records()
        => File.Exists(RecordsPath) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(RecordsPath))! : [];

    private static void Save(Dictionary<string, string> records)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(RecordsPath)!);
        File.WriteAllText(RecordsPath, JsonSerializer.Serialize(records));
    }
}
