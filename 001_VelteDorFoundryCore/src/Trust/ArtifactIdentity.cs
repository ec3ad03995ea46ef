namespace VelteDor.Foundry.Core.Trust;

/// <summary>
/// The artifact's file name, byte count and lowercase hex SHA-256, as signed in a release.
/// </summary>
public sealed record ArtifactIdentity
{
    public string Name { get; init; } = string.Empty;
    public long Size { get; init; }
    public string Sha256 { get; init; } = string.Empty;
}
