/*
 * Starts the Flick service stand-in (stubs/FlickServer) in this process on a free loopback port,
 * points FLICK_BASE_URL at it, and signs workspaces in through the client's own sign-in: an
 * xdg-open script first on PATH records the address LoginCoordinator opens, the stand-in's /login
 * answers it with the flickclient:// link, and HandleCallbackAsync stores the credentials.
 */
using FlickClient.Core.Api;
using FlickClient.Core.Auth;
using FlickServer;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;

namespace FlickClient.Tests;

internal sealed class FlickService : IAsyncDisposable, IDisposable
{
    private static readonly string Opened = InstallOpener();
    private readonly WebApplication _app;

    private FlickService(WebApplication app, string tenant, string address) => (_app, Tenant, Address) = (app, tenant, address);

    public string Tenant { get; }

    /// <summary>The stand-in's address, such as http://127.0.0.1:41234; FLICK_BASE_URL holds it.</summary>
    public string Address { get; }

    /// <summary>Starts a stand-in for the workspace with extra start arguments, such as "--group", "Media".</summary>
    public static async Task<FlickService> StartAsync(string tenant, params string[] args)
    {
        var app = FlickServerApp.Build(["--urls", "http://127.0.0.1:0", "--workspace", tenant, .. args]);
        await app.StartAsync();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        Environment.SetEnvironmentVariable("FLICK_BASE_URL", address);
        return new FlickService(app, tenant, address);
    }

    /// <summary>Runs start (a LoginCoordinator.StartLoginAsync) and returns the address it opened in the browser.</summary>
    public static async Task<string> OpenedAsync(Func<Task> start)
    {
        File.Delete(Opened);
        await start();
        for (var waited = 0; !File.Exists(Opened); waited += 50)
        {
            if (waited > 10_000) throw new TimeoutException("Nothing was opened.");
            await Task.Delay(50);
        }
        return File.ReadAllText(Opened).Trim();
    }

    /// <summary>Follows a sign-in address to the stand-in's /login and returns the flickclient:// link it answers.</summary>
    public static async Task<string> FollowAsync(string address)
    {
        using var http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false });
        using var response = await http.GetAsync(address);
        return response.Headers.Location?.OriginalString ?? throw new IOException($"/login answered {response.StatusCode}.");
    }

    /// <summary>Signs the workspace in through LoginCoordinator and returns a new client on the stored credentials.</summary>
    public async Task<FlickApiClient> SignInAsync()
    {
        var login = new LoginCoordinator(new CredentialStore());
        await login.HandleCallbackAsync(await FollowAsync(await OpenedAsync(() => login.StartLoginAsync(Tenant))));
        return new FlickApiClient(Tenant, new AuthManager(Tenant, new CredentialStore()));
    }

    public async ValueTask DisposeAsync()
    {
        if (Environment.GetEnvironmentVariable("FLICK_BASE_URL") == Address)
            Environment.SetEnvironmentVariable("FLICK_BASE_URL", null);
        await _app.StopAsync();
        await _app.DisposeAsync();
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>Puts an xdg-open that writes its argument to a file first on PATH; returns that file.</summary>
    private static string InstallOpener()
    {
        var bin = Directory.CreateDirectory(Path.Combine(TestHome.Root, "bin")).FullName;
        var opened = Path.Combine(bin, "opened");
        var script = Path.Combine(bin, "xdg-open");
        File.WriteAllText(script, $"#!/bin/sh\nprintf '%s' \"$1\" > '{opened}.tmp' && mv '{opened}.tmp' '{opened}'\n");
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(script, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        Environment.SetEnvironmentVariable("PATH", bin + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        return opened;
    }
}
