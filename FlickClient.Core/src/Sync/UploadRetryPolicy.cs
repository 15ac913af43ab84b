/*
 * Sorts upload and sync failures: network failures, timeouts, 408, 429 and 5xx answers are
 * transient and retried after a growing delay, while a refused or missing sign-in needs the user.
 * IsWithin tells whether a queued path lies under a folder.
 */
using System.Net;
using FlickClient.Core.Api;
using FlickClient.Core.Auth;

namespace FlickClient.Core.Sync;

public static class UploadRetryPolicy
{
    public static bool IsTransient(Exception ex) => ex switch
    {
        FlickApiException api => Transient(api.StatusCode),
        // No status code means the request never got an answer.
        HttpRequestException http => http.StatusCode is not { } code || Transient(code),
        TaskCanceledException or TimeoutException => true,
        _ => false,
    };

    public static bool NeedsSignIn(Exception ex) =>
        ex is UnauthorizedException or FlickApiException { StatusCode: HttpStatusCode.Unauthorized };

    /// <summary>No delay before the first attempt, then 15 seconds doubling up to 15 minutes.</summary>
    public static TimeSpan Delay(int attempts) =>
        attempts <= 0 ? TimeSpan.Zero : TimeSpan.FromSeconds(Math.Min(900, 15 << Math.Min(attempts - 1, 6)));

    /// <summary>True for a path below the folder, such as G\A\b.txt in G\A, ignoring letter case.</summary>
    public static bool IsWithin(string path, string folder) =>
        path.StartsWith(folder + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);

    private static bool Transient(HttpStatusCode code) =>
        code is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests || (int)code >= 500;
}
