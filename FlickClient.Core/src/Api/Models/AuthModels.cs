/*
 * Holds the token replies of the two sign-in calls: a refreshed token pair, and the first pair
 * with the signed-in account from the desktop code exchange.
 */
using System.Text.Json.Serialization;

namespace FlickClient.Core.Api.Models;

public record RefreshTokenResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt);

public record DesktopTokenResponse(
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("refreshToken")] string RefreshToken,
    [property: JsonPropertyName("expiresAt")] string ExpiresAt,
    [property: JsonPropertyName("user")] DesktopUser User);

public record DesktopUser(
    [property: JsonPropertyName("id")] string Id,
    [property: JsonPropertyName("email")] string Email,
    [property: JsonPropertyName("name")] string Name);
