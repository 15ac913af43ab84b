/*
 * Points the user's home and application-data folders at a temporary folder before any test
 * runs, so credentials, caches, sync state and sync roots are written there and nowhere else.
 * The tests run one at a time, since FLICK_BASE_URL and these folders belong to the process.
 */
using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FlickClient.Tests;

internal static class TestHome
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "flick-tests-" + Guid.NewGuid().ToString("N"));

    [ModuleInitializer]
    internal static void Initialize()
    {
        Directory.CreateDirectory(Path.Combine(Root, ".config"));
        Directory.CreateDirectory(Path.Combine(Root, ".local", "share"));
        Environment.SetEnvironmentVariable("HOME", Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Root, ".local", "share"));
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }

    /// <summary>A new workspace name, so that each test keeps its own credentials and state.</summary>
    public static string NewTenant() => "t" + Guid.NewGuid().ToString("N")[..12];
}
