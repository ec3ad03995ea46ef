using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using VelteDor.Foundry.Core.Publishing;

// Builds a .khmod package from a source folder and prepares its signed publisher release envelope.
if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: PublishRelease <package-source-folder> <output.khmod>");
    return 2;
}

var package = KhmodPackageBuilder.Build(args[0], args[1]);
var release = PublisherReleaseEnvelopeBuilder.Prepare(
    package.Path, package.Manifest.Publisher.Id, new InMemoryEd25519Signer(), DateTimeOffset.UtcNow);
Console.WriteLine($"Package: {release.PackageId} {release.PackageVersion}");
Console.WriteLine($"Artifact: {release.Artifact.Name}, {release.Artifact.Size} bytes, SHA-256 {release.Artifact.Sha256}");
Console.WriteLine($"Envelope: {release.EnvelopeBytes.Length} bytes, SHA-256 {release.EnvelopeSha256}");
Console.Write(Encoding.UTF8.GetString(release.EnvelopeBytes.Span));
return 0;

/// <summary>
/// Signs with an Ed25519 key made in memory for this run, so the example needs no key file. Its
/// identity takes the canonical form that Prepare checks.
/// </summary>
internal sealed class InMemoryEd25519Signer : IPublisherSigner
{
    private readonly Ed25519PrivateKeyParameters _privateKey = new(new SecureRandom());

    public InMemoryEd25519Signer()
    {
        var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_privateKey.GeneratePublicKey()).GetDerEncoded();
        Identity = new PublisherSigningIdentity(
            "ed25519:" + Convert.ToHexStringLower(SHA256.HashData(der)),
            "ed25519",
            "spki-pem",
            "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----\n");
    }

    public PublisherSigningIdentity Identity { get; }

    public byte[] Sign(byte[] preAuthenticationEncoding)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, _privateKey);
        signer.BlockUpdate(preAuthenticationEncoding, 0, preAuthenticationEncoding.Length);
        return signer.GenerateSignature();
    }
}
