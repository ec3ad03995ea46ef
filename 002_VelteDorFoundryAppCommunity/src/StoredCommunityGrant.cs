using System.Text.Json.Serialization;

namespace VelteDor.Foundry.App.Community;

/// <summary>
/// JSON names are fixed by attributes, so renaming a property keeps stored grants readable.
/// </summary>
public sealed record StoredCommunityGrant
{
    [JsonPropertyName("format_version")]
    public string FormatVersion { get; init; } = "1.0";

    [JsonPropertyName("client_id")]
    public string ClientId { get; init; } = "veltedor-foundry";

    [JsonPropertyName("access_token")]
    public string AccessToken { get; init; } = string.Empty;

    [JsonPropertyName("refresh_token")]
    public string RefreshToken { get; init; } = string.Empty;

    [JsonPropertyName("authorized_at")]
    public DateTimeOffset AuthorizedAt { get; init; }

    [JsonPropertyName("rotated_at")]
    public DateTimeOffset RotatedAt { get; init; }

    /// <summary>
    /// Missing timestamps deserialize as DateTimeOffset.MinValue rather than failing.
    /// </summary>
    [JsonPropertyName("access_expires_at")]
    public DateTimeOffset AccessExpiresAt { get; init; }

    [JsonPropertyName("refresh_expires_at")]
    public DateTimeOffset RefreshExpiresAt { get; init; }

    [JsonPropertyName("scope")]
    public string Scope { get; init; } = string.Empty;
}
