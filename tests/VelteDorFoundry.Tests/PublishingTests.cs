/*
 * Tests the publishing path: reading and validating a manifest, building a .khmod zip from a
 * source folder, and inspecting a package for its name, size and SHA-256. It also covers wrapping
 * that identity in a DSSE envelope signed by a publisher key. The happy paths build from the
 * folder written by WriteSource and check the envelope independently with an Ed25519 verifier over
 * the pre-authentication encoding. The refusal cases feed altered manifests, hand-made archives,
 * existing or nested output paths, a foreign publisher ID and a key ID that disagrees with its
 * key, then check exception types and messages.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.Security;
using Org.BouncyCastle.X509;
using VelteDor.Foundry.Core.Packages;
using VelteDor.Foundry.Core.Publishing;
using VelteDor.Foundry.Core.Trust;

namespace VelteDorFoundry.Tests;

public sealed class PublishingTests : IDisposable
{
    /// <summary>
    /// A manifest that passes validation; other tests derive variants by string replacement, so the
    /// substrings they search for must stay exactly as written.
    /// </summary>
    private const string ManifestJson = """
        {"schemaVersion":"1.0","id":"com.example.test-mod","version":"1.2.3","name":"Test","summary":"A test package.",
        "publisher":{"id":"test-publisher","name":"Test Publisher"},"game":{"name":"Game","stores":[{"store":"steam","appId":"1"}]},
        "locations":[{"id":"game","resolver":"steam-game","appId":"1"}],
        "targets":[{"id":"main","location":"game","path":"Game.exe","mode":"transform"}],
        "executor":{"protocolVersion":"1.0","entryPoint":"executor/apply.ps1","runtime":"pwsh"},
        "runtimes":[{"id":"pwsh","kind":"powershell","version":"7.4","architecture":"any","scope":"user","acquisition":"external"}],
        "capabilities":{}}
        """;

    private readonly TemporaryFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void LoadReadsValidManifest()
    {
        var path = _folder.Combine("manifest.json");
        File.WriteAllText(path, ManifestJson);

        var manifest = KhmodManifestReader.Load(path);

        Assert.Equal(("com.example.test-mod", "1.2.3", "test-publisher"), (manifest.Id, manifest.Version, manifest.Publisher.Id));
        Assert.Equal("executor/apply.ps1", manifest.Executor.EntryPoint);
    }

    [Fact]
    public void BuildProducesIdenticalPackagesFromTheSameSource()
    {
        var source = WriteSource();

        var first = KhmodPackageBuilder.Build(source, _folder.Combine("first.khmod"));
        // The two builds differ only in output name, so byte-equal archives require the package
        // bytes to depend on nothing but the source contents.
        var second = KhmodPackageBuilder.Build(source, _folder.Combine("second.khmod"));

        Assert.Equal("com.example.test-mod", first.Manifest.Id);
        Assert.Equal(File.ReadAllBytes(first.Path), File.ReadAllBytes(second.Path));
    }

    [Fact]
    public void InspectReportsTheArtifactIdentity()
    {
        var path = _folder.Combine("package.khmod");
        KhmodPackageBuilder.Build(WriteSource(), path);

        var inspection = PublisherArtifactInspector.Inspect(path);

        var bytes = File.ReadAllBytes(path);
        Assert.Equal("package.khmod", inspection.Artifact.Name);
        Assert.Equal(bytes.Length, inspection.Artifact.Size);
        // The reported identity is the bare file name, the file length and the lowercase hex
        // SHA-256 of the whole file.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(bytes)), inspection.Artifact.Sha256);
    }

    [Fact]
    public void PrepareSignsTheReleaseStatement()
    {
        var path = _folder.Combine("package.khmod");
        KhmodPackageBuilder.Build(WriteSource(), path);
        var signer = new TestSigner();

        // The fixed UnixEpoch timestamp keeps the signed statement reproducible.
        var release = PublisherReleaseEnvelopeBuilder.Prepare(path, "test-publisher", signer, DateTimeOffset.UnixEpoch);

        // EnvelopeSha256 covers exactly the serialized envelope bytes that are returned.
        Assert.Equal(Convert.ToHexStringLower(SHA256.HashData(release.EnvelopeBytes.Span)), release.EnvelopeSha256);
        using var envelope = JsonDocument.Parse(release.EnvelopeBytes);
        var payload = envelope.RootElement.GetProperty("payload").GetBytesFromBase64();
        var signature = envelope.RootElement.GetProperty("signatures")[0];
        Assert.Equal(signer.Identity.KeyId, signature.GetProperty("keyId").GetString());
        // The signature is checked over the DSSE encoding of payloadType and the decoded payload,
        // not over the raw payload or the envelope JSON.
        var preAuthentication = DssePreAuthenticationEncoding.Create(envelope.RootElement.GetProperty("payloadType").GetString()!, payload);
        var verifier = new Ed25519Signer();
        // The verifier key comes only from the SPKI PEM in the release's signing identity, so this
        // also checks that the published key matches the signing key.
        verifier.Init(false, (AsymmetricKeyParameter)new PemReader(new StringReader(release.SigningIdentity.PublicKey)).ReadObject());
        verifier.BlockUpdate(preAuthentication, 0, preAuthentication.Length);
        Assert.True(verifier.VerifySignature(signature.GetProperty("sig").GetBytesFromBase64()));

        using var statement = JsonDocument.Parse(payload);
        var root = statement.RootElement;
        var artifact = root.GetProperty("artifact");
        Assert.Equal(("com.example.test-mod", "1.2.3", "test-publisher"),
            (root.GetProperty("packageId").GetString(), root.GetProperty("packageVersion").GetString(), root.GetProperty("publisherId").GetString()));
        Assert.Equal((new FileInfo(path).Length, release.Artifact.Sha256),
            (artifact.GetProperty("size").GetInt64(), artifact.GetProperty("sha256").GetString()));

        // The longest package ID that Prepare accepts, in a package with a long file name.
        var longId = "com.example." + new string('a', 188);
        // longId is 12 + 188 = 200 characters, and the package file name is 200 characters plus
        // ".khmod".
        var longPath = _folder.Combine(new string('b', 200) + ".khmod");
        KhmodPackageBuilder.Build(WriteSource(ManifestJson.Replace("com.example.test-mod", longId)), longPath);
        Assert.Equal(longId, PublisherReleaseEnvelopeBuilder.Prepare(longPath, "test-publisher", signer, DateTimeOffset.UnixEpoch).PackageId);
    }

    [Fact]
    public void PreAuthenticationEncodingMatchesTheDsseExample()
    {
        // The DSSE pre-authentication encoding is "DSSEv1", type length, type, payload length,
        // payload, joined by spaces; the type here is 29 bytes and "hello world" is 11.
        var encoded = DssePreAuthenticationEncoding.Create("http://example.com/HelloWorld", "hello world"u8);

        Assert.Equal("DSSEv1 29 http://example.com/HelloWorld 11 hello world", Encoding.UTF8.GetString(encoded));
    }

    [Fact]
    public void LoadRefusesInvalidManifests()
    {
        // Only schemaVersion is followed by ,"id" (the executor's "1.0" is followed by
        // entryPoint); "1.02" has a leading zero, so it is not a semantic version.
        var invalid = ManifestJson.Replace("\"1.0\",\"id\"", "\"2.0\",\"id\"").Replace("\"1.2.3\"", "\"1.02\"");
        // An unknown capability key fails during JSON deserialization, hence JsonException rather
        // than InvalidDataException.
        var unknown = ManifestJson.Replace("\"capabilities\":{}", "\"capabilities\":{\"disk\":true}");

        var exception = Assert.Throws<InvalidDataException>(() => KhmodManifestReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(invalid))));
        Assert.ThrowsAny<JsonException>(() => KhmodManifestReader.Load(new MemoryStream(Encoding.UTF8.GetBytes(unknown))));

        // Both messages appear in one exception, so the reader gathers every validation error
        // before throwing.
        Assert.Contains("schemaVersion must be '1.0'.", exception.Message);
        Assert.Contains("version must be a semantic version.", exception.Message);
    }

    [Fact]
    public void BuildRefusesOutputInsideSourceOrOverAnExistingFile()
    {
        var source = WriteSource();
        var existing = _folder.Combine("existing.khmod");
        File.WriteAllText(existing, "keep");

        // An output inside the source folder is invalid data; an existing output file raises
        // IOException and keeps its contents.
        Assert.Throws<InvalidDataException>(() => KhmodPackageBuilder.Build(source, Path.Combine(source, "inside.khmod")));
        Assert.Throws<IOException>(() => KhmodPackageBuilder.Build(source, existing));
        Assert.Equal("keep", File.ReadAllText(existing));
    }

    [Theory]
    [InlineData("duplicate path", "executor/apply.ps1", "Readme.txt", "readme.txt")]
    [InlineData("nested beneath file", "executor/apply.ps1", "data", "data/file.txt")]
    [InlineData("unsafe path", "executor/apply.ps1", "../escape.txt")]
    [InlineData("unsafe path", "executor/apply.ps1", "con.txt")]
    [InlineData("entry point", "other.ps1")]
    public void InspectRefusesUnsafeArchives(string reason, params string[] names)
    {
        // Case-only name differences collide; "data" as a file blocks "data/file.txt"; "../"
        // escapes the root; con.txt is a reserved Windows device name; without executor/apply.ps1
        // the manifest's entry point is absent.
        var path = _folder.Combine("crafted.khmod");
        using (var archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // The archive is written by hand, with manifest.json first and "x" in every other
            // entry, so it can hold layouts the builder would never produce.
            foreach (var (name, text) in names.Select(name => (name, "x")).Prepend(("manifest.json", ManifestJson)))
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open());
                writer.Write(text);
            }
        }

        var exception = Assert.Throws<PublisherPreparationException>(() => PublisherArtifactInspector.Inspect(path));

        Assert.Contains(reason, exception.Message);
    }

    [Fact]
    public void PrepareRefusesAnotherPublisherOrAMismatchedKeyId()
    {
        var path = _folder.Combine("package.khmod");
        KhmodPackageBuilder.Build(WriteSource(), path);
        var signer = new TestSigner();
        // The public key and private key stay the same, but the key ID is replaced, so it no
        // longer equals the hash of the SPKI DER.
        var mismatched = new TestSigner { Identity = signer.Identity with { KeyId = "ed25519:" + new string('0', 64) } };

        var publisher = Assert.Throws<PublisherPreparationException>(() =>
            PublisherReleaseEnvelopeBuilder.Prepare(path, "other-publisher", signer, DateTimeOffset.UnixEpoch));
        var key = Assert.Throws<PublisherPreparationException>(() =>
            PublisherReleaseEnvelopeBuilder.Prepare(path, "test-publisher", mismatched, DateTimeOffset.UnixEpoch));

        Assert.Contains("does not match requested publisher", publisher.Message);
        Assert.Contains("does not match its canonical SPKI bytes", key.Message);
    }

    private string WriteSource(string manifestJson = ManifestJson)
    {
        var source = _folder.Combine("source");
        // The source path is fixed, so a second call rewrites the same files in place.
        Directory.CreateDirectory(Path.Combine(source, "executor"));
        File.WriteAllText(Path.Combine(source, "manifest.json"), manifestJson);
        File.WriteAllText(Path.Combine(source, "executor", "apply.ps1"), "Write-Output 'applied'");
        return source;
    }

    /// <summary>
    /// Signs with an Ed25519 key made for one test, its identity in the canonical form.
    /// </summary>
    private sealed class TestSigner : IPublisherSigner
    {
        /// <summary>
        /// A fresh key per instance, so every signer has its own identity.
        /// </summary>
        private readonly Ed25519PrivateKeyParameters _privateKey = new(new SecureRandom());

        public TestSigner()
        {
            var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(_privateKey.GeneratePublicKey()).GetDerEncoded();
            // Key ID is "ed25519:" plus the lowercase hex SHA-256 of the DER SubjectPublicKeyInfo;
            // the PEM keeps the base64 on one line.
            Identity = new PublisherSigningIdentity("ed25519:" + Convert.ToHexStringLower(SHA256.HashData(der)), "ed25519", "spki-pem",
                "-----BEGIN PUBLIC KEY-----\n" + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----\n");
        }

        /// <summary>
        /// init lets a test swap the identity while keeping the private key that signs.
        /// </summary>
        public PublisherSigningIdentity Identity { get; init; }

        public byte[] Sign(byte[] preAuthenticationEncoding)
        {
            var signer = new Ed25519Signer();
            // true selects signing with the private key; Ed25519 signs the whole buffered message
            // once GenerateSignature is called.
            signer.Init(true, _privateKey);
            signer.BlockUpdate(preAuthenticationEncoding, 0, preAuthenticationEncoding.Length);
            return signer.GenerateSignature();
        }
    }
}
