namespace VelteDor.Foundry.Core.Publishing;

/// <summary>
/// Prepare accepts only Algorithm "ed25519" and PublicKeyEncoding "spki-pem", with a KeyId that
/// matches the canonical SPKI hash.
/// </summary>
public sealed record PublisherSigningIdentity(
    string KeyId,
    string Algorithm,
    string PublicKeyEncoding,
    string PublicKey);
