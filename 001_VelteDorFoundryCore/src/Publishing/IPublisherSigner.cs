namespace VelteDor.Foundry.Core.Publishing;

/// <summary>
/// Holds the publisher's private key on the caller's side, so the library only ever sees the
/// public identity and the signatures.
/// </summary>
public interface IPublisherSigner
{
    PublisherSigningIdentity Identity { get; }

    /// <summary>
    /// Returns the Ed25519 signature, 64 bytes, over the DSSE pre-authentication encoding.
    /// </summary>
    byte[] Sign(byte[] preAuthenticationEncoding);
}
