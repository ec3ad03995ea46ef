using VelteDor.Foundry.Core.Trust;

namespace VelteDor.Foundry.Core.Publishing;

/// <summary>Local facts prepared for a publisher release.</summary>
public sealed record PreparedPublisherRelease(
    string PackageId,
    string PackageVersion,
    string PublisherId,
    PublisherSigningIdentity SigningIdentity,
    ArtifactIdentity Artifact,
    ReadOnlyMemory<byte> EnvelopeBytes,
    string EnvelopeSha256);
