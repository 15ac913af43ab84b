/*
 * Signs workspaces in against the service stand-in through LoginCoordinator and AuthManager: the
 * browser sign-in and its refusals, and the token refresh with rotation.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;
using FlickClient.Core.Sync;

namespace FlickClient.Tests.Service;

public class SignInTests
{
    [Fact]
    public async Task SignInOpensTheSignInPageAndStoresTheAccount()
    {
        var tenant = TestHome.NewTenant();
        await using var service = await FlickService.StartAsync(tenant, "--group", "Media");
        // The coordinator gets its own CredentialStore, yet the credentials it stores are read
        // back through new instances below.
        var login = new LoginCoordinator(new CredentialStore());
        string? completed = null;
        login.OnLoginComplete += name => completed = name;

        // The returned address is the one LoginCoordinator handed to the opener script.
        var opened = await FlickService.OpenedAsync(() => login.StartLoginAsync(tenant));
        Assert.StartsWith(service.Address, opened);
        var link = await FlickService.FollowAsync(opened);
        Assert.StartsWith("flickclient://auth/callback?code=", link);
        await login.HandleCallbackAsync(link);

        Assert.Equal(tenant, completed);
        Assert.Equal($"member@{tenant}.example", new CredentialStore().Load(tenant)!.Email);
        // This client works from the stored credentials alone, with no part of the sign-in above.
        var api = new FlickApiClient(tenant, new AuthManager(tenant, new CredentialStore()));
        Assert.Equal("Media", Assert.Single(await api.ListGroupsAsync()).Name);
    }

    [Theory]
    [InlineData("state")]
    [InlineData("expired")]
    [InlineData("account")]
    public async Task SignInLinkIsRefused(string reason)
    {
        var tenant = TestHome.NewTenant();
        await using var first = await FlickService.StartAsync(tenant, "--group", "Media");
        if (reason == "account")
        {
            // Signed in to the first account, with an upload queued.
            await first.SignInAsync();
            // In the "account" case there is a signed-in account and a queued upload for the
            // workspace before the second account arrives.
            new WorkspaceState { Uploads = [new PendingUpload { RelativePath = "Media/a.txt" }] }.Save(WorkspaceState.StatePath(tenant));
        }
        // Another run of the stand-in has another user.
        await using var second = reason == "account" ? await FlickService.StartAsync(tenant, "--group", "Media") : null;
        // The credentials stored now are kept so the test can check that a refused link leaves
        // them as they were. Outside the "account" case nothing is stored, so this is null.
        var before = new CredentialStore().Load(tenant);
        var login = new LoginCoordinator(new CredentialStore());
        Exception? reported = null;
        login.OnLoginError += error => reported = error;
        // Any completion fails the test, so a refusal must come only through the error path.
        login.OnLoginComplete += _ => Assert.Fail("Signed in.");

        var link = await FlickService.FollowAsync(await FlickService.OpenedAsync(() => login.StartLoginAsync(tenant)));
        // Changing the state value makes the link no longer match the pending request, and the
        // message checked for it is "expired".
        if (reason == "state") link = Regex.Replace(link, "state=[^&]+", "state=other");
        if (reason == "expired")
        {
            // The pending request is stored protected for the current user under
            // LocalApplicationData/Flick/login.bin. The test decrypts it, moves CreatedAt 16
            // minutes back and protects it again, so the coordinator treats it as expired.
            var pending = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Flick", "login.bin");
            var request = JsonNode.Parse(ProtectedData.Unprotect(File.ReadAllBytes(pending), null, DataProtectionScope.CurrentUser))!;
            request["CreatedAt"] = DateTime.UtcNow.AddMinutes(-16);
            File.WriteAllBytes(pending, ProtectedData.Protect(Encoding.UTF8.GetBytes(request.ToJsonString()), null, DataProtectionScope.CurrentUser));
        }

        // The same exception instance is both thrown and passed to OnLoginError.
        var thrown = await Assert.ThrowsAsync<InvalidOperationException>(() => login.HandleCallbackAsync(link));
        Assert.Same(thrown, reported);
        Assert.Contains(reason == "account" ? "different account" : "expired", thrown.Message);
        Assert.Equal(before, new CredentialStore().Load(tenant));
    }

    [Fact]
    public async Task SignInLinkAfterCancelIsRefused()
    {
        var tenant = TestHome.NewTenant();
        await using var service = await FlickService.StartAsync(tenant, "--group", "Media");
        var login = new LoginCoordinator(new CredentialStore());
        login.OnLoginComplete += _ => Assert.Fail("Signed in.");
        var link = await FlickService.FollowAsync(await FlickService.OpenedAsync(() => login.StartLoginAsync(tenant)));

        // The cancel comes after the link was fetched, so the link is valid but its pending
        // request is gone.
        login.Cancel();

        // ThrowsAnyAsync also accepts types derived from IOException.
        await Assert.ThrowsAnyAsync<IOException>(() => login.HandleCallbackAsync(link));
        Assert.Null(new CredentialStore().Load(tenant));
    }

    [Fact]
    public async Task TokenNearExpiryIsRefreshedOnceAndTheOldPairIsRefused()
    {
        var tenant = TestHome.NewTenant();
        // Tokens live one hour, inside the client's 24-hour refresh margin.
        await using var service = await FlickService.StartAsync(tenant, "--group", "Media", "--token-lifetime", "3600");
        await service.SignInAsync();
        var store = new CredentialStore();
        var signedIn = store.Load(tenant)!;
        var auth = new AuthManager(tenant, store);

        // Four concurrent requests for a token start while the token is near expiry.
        var tokens = await Task.WhenAll(Enumerable.Range(0, 4).Select(_ => auth.GetValidTokenAsync()));

        var stored = store.Load(tenant)!;
        // All four got one token, the stored one, so the concurrent calls shared a single refresh.
        Assert.Equal(stored.Token, Assert.Single(tokens.Distinct()));
        Assert.NotEqual(signedIn.Token, stored.Token);
        // The refresh rotated both halves of the pair.
        Assert.NotEqual(signedIn.RefreshToken, stored.RefreshToken);
        store.Save(signedIn, tenant);
        // With the old pair stored again, a new AuthManager must refresh with a refresh token the
        // service has already replaced, and that is refused.
        await Assert.ThrowsAsync<UnauthorizedException>(() => new AuthManager(tenant, store).GetValidTokenAsync());
    }
}
