/*
 * Runs the browser sign-in in two steps that may happen in separate runs of the client.
 * StartLoginAsync makes a random verifier and state, saves them DPAPI-encrypted to a pending file,
 * and opens the sign-in page with the SHA-256 challenge of the verifier. HandleCallbackAsync later
 * reads that file, checks the returned link against it, and exchanges the code and verifier for
 * tokens. On success the tokens go into the credential store, the pending file is deleted and
 * OnLoginComplete fires. Any failure raises OnLoginError and is rethrown.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Web;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;

namespace FlickClient.Core.Auth;

public sealed class LoginCoordinator(CredentialStore store)
{
    private static readonly string PendingPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Flick", "login.bin");

    public event Action<string>? OnLoginComplete;
    public event Action<Exception>? OnLoginError;

    /// <summary>
    /// Base64url without padding, as used for PKCE values; 32 random bytes give 43 characters.
    /// </summary>
    private static string Base64Url(byte[] data) => Convert.ToBase64String(data)
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    public Task StartLoginAsync(string tenant)
    {
        tenant = FlickConstants.ValidateTenant(tenant);
        var request = new LoginRequest(
            tenant,
            Base64Url(RandomNumberGenerator.GetBytes(32)),
            Base64Url(RandomNumberGenerator.GetBytes(32)),
            DateTime.UtcNow);

        Directory.CreateDirectory(Path.GetDirectoryName(PendingPath)!);
        var pending = ProtectedData.Protect(
            Encoding.UTF8.GetBytes(JsonSerializer.Serialize(request)), null, DataProtectionScope.CurrentUser);
        // Only one sign-in can be pending, because a new start overwrites this file, so a link
        // from an earlier start then fails the state check.
        File.WriteAllBytes(PendingPath, pending);
        var challenge = Base64Url(SHA256.HashData(Encoding.UTF8.GetBytes(request.Verifier)));
        var url = $"{new Uri(FlickConstants.BaseUrl(tenant), "/login")}?desktop=1&logintype=flickclient"
            + $"&code_challenge={challenge}&state={request.State}";
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        return Task.CompletedTask;
    }

    public async Task HandleCallbackAsync(string callback)
    {
        try
        {
            var uri = new Uri(callback);
            if (uri.Scheme != "flickclient"
                || uri.Host != "auth"
                || uri.AbsolutePath != FlickConstants.CallbackPath)
                throw new InvalidOperationException("Invalid Flick sign-in link.");

            var pending = File.ReadAllBytes(PendingPath);
            var request = JsonSerializer.Deserialize<LoginRequest>(
                ProtectedData.Unprotect(pending, null, DataProtectionScope.CurrentUser))!;
            var query = HttpUtility.ParseQueryString(uri.Query);
            // Returns a parameter only when it appears exactly once, so a repeated state or code
            // counts as missing and fails the checks below.
            string? One(string key) => query.GetValues(key)?.Length == 1 ? query.GetValues(key)![0] : null;
            // All of these cases give one message: a request older than fifteen minutes, a state
            // or tenant that differs from the pending request, or a code that is not exactly 64
            // characters.
            if (DateTime.UtcNow - request.CreatedAt > TimeSpan.FromMinutes(15)
                || One("state") != request.State
                || One("tenant") != request.Tenant
                || One("code")?.Length != 64)
                throw new InvalidOperationException("The sign-in link expired. Start sign-in again.");

            using var http = new HttpClient { Timeout = FlickConstants.RequestTimeout };
            using var response = await http.PostAsJsonAsync(
                    new Uri(FlickConstants.BaseUrl(request.Tenant), "/api/auth/desktop-code"),
                    new { action = "exchange", code = One("code"), verifier = request.Verifier, deviceName = "Flick Windows" });
            response.EnsureSuccessStatusCode();
            var result = await response.Content.ReadFromJsonAsync<DesktopTokenResponse>()
                ?? throw new IOException("Sign-in did not return an account.");

            var existing = store.Load(request.Tenant);
            // Stops a different user from replacing the workspace's stored account while its
            // upload queue is not empty; the same user, or no stored account, passes.
            if (existing is not null && existing.UserId != result.User.Id
                && WorkspaceState.Load(WorkspaceState.StatePath(request.Tenant)).Uploads.Count != 0)
                throw new InvalidOperationException("Recover or finish queued files before switching this workspace to a different account.");
            store.Save(new CredentialStore.StoredCredentials(
                result.Token, result.RefreshToken,
                DateTime.Parse(result.ExpiresAt, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AdjustToUniversal),
                result.User.Id, result.User.Email, result.User.Name), request.Tenant);
            // Reached only on success, so after any failure the pending request stays on disk
            // until it expires or a new start overwrites it.
            File.Delete(PendingPath);
            OnLoginComplete?.Invoke(request.Tenant);
        }
        catch (Exception error)
        {
            OnLoginError?.Invoke(error);
            // Rethrows after notifying, so the caller sees the failure as well as the subscribers.
            throw;
        }
    }

    /// <summary>Removes the pending request, so a link that arrives later is refused.</summary>
    public void Cancel() => File.Delete(PendingPath);

    private sealed record LoginRequest(string Tenant, string Verifier, string State, DateTime CreatedAt);
}
