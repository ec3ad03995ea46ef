using System.Text.Json.Serialization;

namespace VelteDor.Foundry.App.Community;

/// <summary>
/// An absent "revoked" field deserializes as false, meaning not revoked.
/// </summary>
internal sealed record CommunityRevocationData
{
    [JsonPropertyName("revoked")]
    public bool Revoked { get; init; }
}
