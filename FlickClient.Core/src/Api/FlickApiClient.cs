/*
 * Calls the workspace's service on behalf of one signed-in account. Every call goes through one
 * send path: it builds the address from the tenant's base URL, adds the bearer token from the
 * AuthManager and the client's User-Agent, sends any body as camelCase JSON and turns a non-2xx
 * answer into FlickApiException with the message of the body's "error" field. The named calls
 * below wrap the paths that sync, sharing and the shell use.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using FlickClient.Core.Api.Models;
using FlickClient.Core.Auth;
using FlickClient.Core.Config;
using FlickClient.Core.Sync;

namespace FlickClient.Core.Api;

public sealed class FlickApiClient(string tenant, AuthManager auth)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly HttpClient Http = new() { Timeout = FlickConstants.RequestTimeout };

    public async Task<T> RequestAsync<T>(string method, string path, object? body, CancellationToken ct = default)
    {
        using var response = await SendAsync(method, path, body, ct);
        return (await response.Content.ReadFromJsonAsync<T>(Json, ct))!;
    }

    public Task<List<Group>> ListGroupsAsync() => RequestAsync<List<Group>>("GET", "/api/groups", null);

    /// <summary>Lists every file and folder of one group, with a cursor for later deltas.</summary>
    public Task<DeltaSyncResponse> FullSyncAsync(string groupId) =>
        RequestAsync<DeltaSyncResponse>("GET", "/api/sync?groupId=" + Uri.EscapeDataString(groupId), null);

    /// <summary>The changes after the cursor; a refused cursor answers 410 Gone.</summary>
    public Task<DeltaSyncResponse> DeltaSyncAsync(string? groupId, string cursor) =>
        RequestAsync<DeltaSyncResponse>("GET", "/api/sync?cursor=" + Uri.EscapeDataString(cursor)
            + (groupId is null ? "" : "&groupId=" + Uri.EscapeDataString(groupId)), null);

    /// <summary>The same clientRequestId returns the folder the first request created.</summary>
    public Task<Folder> CreateFolderAsync(string name, string groupId, string? parentId, string clientRequestId) =>
        RequestAsync<Folder>("POST", "/api/folders", new { name, groupId, parentId, clientRequestId });

    public Task<FlickFile> FetchFileAsync(string id) => RequestAsync<FlickFile>("GET", $"/api/files/{id}", null);

    public Task<DownloadUrlResponse> DownloadUrlAsync(string id) =>
        RequestAsync<DownloadUrlResponse>("GET", $"/api/files/{id}/download-url", null);

    public Task<Company> FetchCurrentWorkspaceAsync() => RequestAsync<Company>("GET", "/api/company", null);

    /// <summary>The file's preview image, or null when it has none.</summary>
    public Task<byte[]?> ThumbnailAsync(string fileId, CancellationToken ct = default) =>
        BytesAsync($"/api/files/{fileId}/thumbnail", ct);

    /// <summary>The folder's cover image, or null when it has none.</summary>
    public Task<byte[]?> FolderCoverAsync(string folderId, CancellationToken ct = default) =>
        BytesAsync($"/api/folders/{folderId}/cover", ct);

    public Task<DesktopShareResponse> CreateShareAsync(DesktopShareRequest request, CancellationToken ct = default) =>
        RequestAsync<DesktopShareResponse>("POST", "/api/shares", request, ct);

    private async Task<byte[]?> BytesAsync(string path, CancellationToken ct)
    {
        try
        {
            using var response = await SendAsync("GET", path, null, ct);
            return await response.Content.ReadAsByteArrayAsync(ct);
        }
        catch (FlickApiException ex) when (ex.StatusCode == HttpStatusCode.NotFound) { return null; }
    }

    private async Task<HttpResponseMessage> SendAsync(string method, string path, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(new HttpMethod(method), new Uri(FlickConstants.BaseUrl(tenant), path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await auth.GetValidTokenAsync());
        request.Headers.TryAddWithoutValidation("User-Agent", FlickConstants.UserAgent);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        var response = await Http.SendAsync(request, ct);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            // A body that is not the service's {"error"} JSON, such as a proxy's page, falls back
            // to the status line.
            string? message = null;
            try
            {
                using var error = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct));
                message = error.RootElement.GetProperty("error").GetString();
            }
            catch (Exception ex) when (ex is JsonException or KeyNotFoundException or InvalidOperationException) { }
            throw new FlickApiException(response.StatusCode, message ?? $"Flick answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
    }
}

/// <summary>A non-2xx answer from the service, with its status code and error message.</summary>
public sealed class FlickApiException(HttpStatusCode statusCode, string message) : Exception(message)
{
    public HttpStatusCode StatusCode { get; } = statusCode;
}
