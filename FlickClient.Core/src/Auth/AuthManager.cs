/*
 * Keeps a workspace's access token in memory, backed by the per-tenant credential store, and
 * renews it before it expires. The constructor loads any saved credentials. GetValidTokenAsync
 * returns the cached token, or runs a refresh first, and all callers of RefreshTokensAsync that
 * overlap share one refresh task guarded by a semaphore. The refresh posts the stored refresh
 * token and writes the new pair back through SetCredentials, unless the store's refresh token
 * changed meanwhile, in which case it reloads from the store instead. Logout deletes the stored
 * file and clears the cached token and user fields.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Config;

namespace FlickClient.Core.Auth;

public class AuthManager
{
    private readonly string _tenant;
    private readonly CredentialStore _credentialStore;
    /// <summary>
    /// Guards only reads and writes of _refreshTask, never the network call itself.
    /// </summary>
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// The refresh in flight, shared by every caller that arrives while it runs; null when none is
    /// running.
    /// </summary>
    private Task? _refreshTask;
    private string? _cachedToken;
    private DateTime _cachedExpiresAt;

    public string? UserId { get; private set; }
    public string? UserEmail { get; private set; }
    public string? UserName { get; private set; }
    /// <summary>
    /// Also true when nothing is cached but the store still decrypts a file, so this can read from
    /// disk on each call.
    /// </summary>
    public bool IsAuthenticated => _cachedToken != null || _credentialStore.Load(_tenant) != null;

    public AuthManager(string tenant, CredentialStore credentialStore)
    {
        _tenant = tenant;
        _credentialStore = credentialStore;
        LoadFromStore();
    }

    private void LoadFromStore()
    {
        var creds = _credentialStore.Load(_tenant);
        if (creds == null) return;
        _cachedToken = creds.Token;
        _cachedExpiresAt = creds.ExpiresAt;
        UserId = creds.UserId;
        UserEmail = creds.Email;
        UserName = creds.Name;
    }

    public void SetCredentials(CredentialStore.StoredCredentials credentials)
    {
        _credentialStore.Save(credentials, _tenant);
        _cachedToken = credentials.Token;
        _cachedExpiresAt = credentials.ExpiresAt;
        UserId = credentials.UserId;
        UserEmail = credentials.Email;
        UserName = credentials.Name;
    }

    public async Task<string> GetValidTokenAsync()
    {
        // After Logout or a rejected refresh the cache is null, so the store is read again before
        // giving up.
        if (_cachedToken == null) LoadFromStore();
        if (_cachedToken == null) throw new UnauthorizedException("No credentials stored");

        var expiresWithMargin = DateTime.UtcNow.Add(FlickConstants.TokenRefreshMargin);
        // Refreshes once expiry falls within the margin; with a five-minute margin, a token
        // expiring at 12:04 is renewed when read at 12:00.
        if (expiresWithMargin >= _cachedExpiresAt)
            await RefreshTokensAsync();

        // If another writer rotated the tokens first, this is the token reloaded from the store
        // rather than the one fetched here.
        return _cachedToken;
    }

    public async Task RefreshTokensAsync()
    {
        await _lock.WaitAsync();
        Task refresh;
        try
        {
            refresh = _refreshTask ?? (_refreshTask = DoRefreshAsync());
        }
        finally
        {
            _lock.Release();
        }

        try
        {
            await refresh;
        }
        finally
        {
            await _lock.WaitAsync();
            try
            {
                // Clears the slot only if it still holds this task, so a newer refresh is not
                // dropped, and the next caller after a failure starts a fresh attempt instead of
                // awaiting the old faulted task.
                if (ReferenceEquals(_refreshTask, refresh)) _refreshTask = null;
            }
            finally
            {
                _lock.Release();
            }
        }
    }

    private async Task DoRefreshAsync()
    {
        var creds = _credentialStore.Load(_tenant);
        if (creds == null) throw new UnauthorizedException("No refresh token available");

        using var http = new HttpClient { Timeout = FlickConstants.RequestTimeout };
        http.DefaultRequestHeaders.Add("User-Agent", FlickConstants.UserAgent);

        var response = await http.PostAsJsonAsync(
            new Uri(FlickConstants.BaseUrl(_tenant), "/api/auth/refresh-token"),
            new { refreshToken = creds.RefreshToken });

        if (response.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // Clears the cache so the next GetValidTokenAsync reloads from the store rather than
            // reuse a token whose refresh was refused.
            _cachedToken = null;
            throw new UnauthorizedException("Refresh token rejected");
        }

        response.EnsureSuccessStatusCode();
        var result = await response.Content.ReadFromJsonAsync<RefreshTokenResponse>();
        if (result == null)
            throw new InvalidOperationException("Empty refresh response");

        // A server time with no offset is read as UTC.
        var expiresAt = DateTime.Parse(
            result.ExpiresAt,
            System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);

        // Keeps the user identity from the stored record; only the token pair and expiry change.
        var newCreds = new CredentialStore.StoredCredentials(
            result.Token, result.RefreshToken, expiresAt,
            creds.UserId, creds.Email, creds.Name);

        // If a concurrent process changed the store, don't overwrite.
        if (_credentialStore.Load(_tenant)?.RefreshToken != creds.RefreshToken)
        {
            // The refresh token this call used was already replaced by someone else, so the
            // fetched result is discarded and the stored credentials win.
            LoadFromStore();
            return;
        }

        SetCredentials(newCreds);
    }

    public void Logout()
    {
        _credentialStore.Delete(_tenant);
        _cachedToken = null;
        UserId = UserEmail = UserName = null;
    }
}

public class UnauthorizedException : Exception
{
    public UnauthorizedException(string message) : base(message) { }
}
