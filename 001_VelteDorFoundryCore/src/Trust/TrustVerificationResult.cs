namespace VelteDor.Foundry.Core.Trust;

/// <summary>
/// TrustRootVersion defaults to 0; TrustRollbackStore.Accept only takes versions above 0.
/// </summary>
public sealed record TrustVerificationResult(
    string PackageId,
    string PackageVersion,
    string PublisherId,
    string PublisherKeyId,
    string ReleaseKeyId,
    string ArtifactSha256,
    string ArtifactName,
    long ArtifactSize,
    long? StatusVersion,
    string ReleaseState,
    int TrustRootVersion = 0);
