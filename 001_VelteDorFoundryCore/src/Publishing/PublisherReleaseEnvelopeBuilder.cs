using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelteDor.Foundry.Core.Trust;
using Org.BouncyCastle.OpenSsl;
using Org.BouncyCastle.X509;

namespace VelteDor.Foundry.Core.Publishing;

public static partial class PublisherReleaseEnvelopeBuilder
{
    public const int MaximumEnvelopeBytes = 8_192;

    public static PreparedPublisherRelease Prepare(
        string artifactPath,
        string publisherId,
        IPublisherSigner signer,
        DateTimeOffset issuedAt)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(publisherId);
        ArgumentNullException.ThrowIfNull(signer);
        var inspection = PublisherArtifactInspector.Inspect(artifactPath);
        ValidatePublisherInputs(inspection, publisherId, signer.Identity);

        var payload = CreatePayload(inspection, publisherId, signer.Identity.KeyId, issuedAt.ToUniversalTime());
        // The signature covers this payload type as well as the payload, so it must match the
        // payloadType written in CreateEnvelope character for character.
        var pae = DssePreAuthenticationEncoding.Create("application/vnd.veltedor.foundry.publisher-release.v1+json", payload);
        var signature = signer.Sign(pae);
        // Ed25519 signatures are always 64 bytes. Any other length means the signer used a
        // different algorithm or returned truncated output.
        if (signature.Length != 64)
        {
            throw new PublisherPreparationException(
                $"The publisher signer returned {signature.Length} signature bytes; Ed25519 requires 64.");
        }

        var encoded = CreateEnvelope(payload, signer.Identity.KeyId, signature);
        // The size is checked on the final bytes, trailing newline included. The 88 base64
        // characters of the signature and the roughly 4/3 growth of the base64 payload count
        // toward this limit. It still fits the longest IDs, version and artifact name that
        // ValidatePublisherInputs allows, even with every name character escaped, at under 5.4 KB.
        if (encoded.Length > MaximumEnvelopeBytes)
        {
            throw new PublisherPreparationException(
                $"The publisher envelope is {encoded.Length} bytes; the v1 limit is {MaximumEnvelopeBytes}.");
        }
        // Lowercase hex SHA-256 of the exact envelope bytes, trailing newline included.
        var digest = Convert.ToHexStringLower(SHA256.HashData(encoded));
        return new PreparedPublisherRelease(
            inspection.Manifest.Id, inspection.Manifest.Version, publisherId,
            signer.Identity, inspection.Artifact, encoded, digest);
    }

    private static void ValidatePublisherInputs(
        PublisherArtifactInspection inspection,
        string publisherId,
        PublisherSigningIdentity identity)
    {
        // Ordinal, case-sensitive match. An empty manifest publisher ID never matches, because
        // publisherId was checked for whitespace.
        if (!string.Equals(inspection.Manifest.Publisher.Id, publisherId, StringComparison.Ordinal))
        {
            throw new PublisherPreparationException(
                $"Manifest publisher '{inspection.Manifest.Publisher.Id}' does not match requested publisher '{publisherId}'.");
        }

        // Lengths here count UTF-16 chars, not bytes or runes.
        if (inspection.Manifest.Id.Length > 200)
        {
            throw new PublisherPreparationException(
                "The manifest package ID exceeds 200 characters.");
        }

        if (inspection.Manifest.Version.Length > 100)
        {
            throw new PublisherPreparationException(
                "The manifest package version exceeds 100 characters.");
        }

        // Lowercase alphanumeric segments joined by single '.' or '-'. "acme-mods.tools" passes;
        // "acme--x", "-acme" and "Acme" fail.
        if (publisherId.Length > 100
            || !PublisherIdPattern().IsMatch(publisherId))
        {
            throw new PublisherPreparationException(
                "The publisher ID must be a lowercase identifier no longer than 100 characters.");
        }

        if (!KeyIdPattern().IsMatch(identity.KeyId)
            || identity.Algorithm != "ed25519"
            || identity.PublicKeyEncoding != "spki-pem"
            || string.IsNullOrWhiteSpace(identity.PublicKey))
        {
            throw new PublisherPreparationException(
                "The publisher signer identity is not a supported Ed25519 SPKI key.");
        }

        ValidateCanonicalPublicKey(identity);

        var name = inspection.Artifact.Name;
        // The length limit counts runes, so a surrogate pair counts as one character. The
        // control-character test below checks each char and rejects U+0000 to U+001F.
        if (name.EnumerateRunes().Count() > 255
            || name is "." or ".."
            || name.Any(character => character < ' ' || character is '/' or '\\'))
        {
            throw new PublisherPreparationException(
                "The artifact name does not satisfy the signed artifact-name contract.");
        }
    }

    /// <summary>
    /// The PEM must equal the canonical form exactly: LF endings, one base64 line and a trailing
    /// newline. An Ed25519 SPKI is 44 DER bytes, which gives a 60-character base64 line.
    /// </summary>
    private static void ValidateCanonicalPublicKey(PublisherSigningIdentity identity)
    {
        try
        {
            using var reader = new StringReader(identity.PublicKey);
            var parameters = new PemReader(reader).ReadObject() as Org.BouncyCastle.Crypto.Parameters.Ed25519PublicKeyParameters
                ?? throw new PublisherPreparationException("The publisher signer public key is not an Ed25519 SPKI key.");
            var der = SubjectPublicKeyInfoFactory.CreateSubjectPublicKeyInfo(parameters).GetDerEncoded();
            var pem = "-----BEGIN PUBLIC KEY-----\n"
                + Convert.ToBase64String(der) + "\n-----END PUBLIC KEY-----\n";
            // The key ID is derived from the DER bytes, not from the PEM text, so re-wrapping the
            // PEM cannot change it.
            var keyId = "ed25519:" + Convert.ToHexStringLower(SHA256.HashData(der));
            if (!string.Equals(identity.PublicKey, pem, StringComparison.Ordinal)
                || !string.Equals(identity.KeyId, keyId, StringComparison.Ordinal))
            {
                throw new PublisherPreparationException(
                    "The publisher signer key ID or PEM does not match its canonical SPKI bytes.");
            }
        }
        catch (PublisherPreparationException)
        {
            throw;
        }
        catch (Exception exception) when (exception is IOException or ArgumentException)
        {
            throw new PublisherPreparationException(
                "The publisher signer public key could not be parsed safely.", exception);
        }
    }

    private static byte[] CreatePayload(
        PublisherArtifactInspection inspection,
        string publisherId,
        string publisherKeyId,
        DateTimeOffset issuedAt)
    {
        // The writer must be disposed, which flushes it, before WrittenSpan is read. Otherwise the
        // buffer may be incomplete.
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("schemaVersion", "1.0");
            writer.WriteString("packageId", inspection.Manifest.Id);
            writer.WriteString("packageVersion", inspection.Manifest.Version);
            writer.WriteString("publisherId", publisherId);
            writer.WriteString("publisherKeyId", publisherKeyId);
            // The literal 'Z' is only correct because Prepare converts to UTC first.
            // Sub-millisecond precision is dropped.
            writer.WriteString(
                "issuedAt",
                issuedAt.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", System.Globalization.CultureInfo.InvariantCulture));
            writer.WriteStartObject("artifact");
            writer.WriteString("name", inspection.Artifact.Name);
            writer.WriteNumber("size", inspection.Artifact.Size);
            writer.WriteString("sha256", inspection.Artifact.Sha256);
            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        return buffer.WrittenSpan.ToArray();
    }

    private static byte[] CreateEnvelope(ReadOnlySpan<byte> payload, string keyId, ReadOnlySpan<byte> signature)
    {
        var buffer = new ArrayBufferWriter<byte>();
        using (var writer = new Utf8JsonWriter(buffer))
        {
            writer.WriteStartObject();
            writer.WriteString("payloadType", "application/vnd.veltedor.foundry.publisher-release.v1+json");
            writer.WriteBase64String("payload", payload);
            writer.WriteStartArray("signatures");
            writer.WriteStartObject();
            writer.WriteString("keyId", keyId);
            writer.WriteBase64String("sig", signature);
            writer.WriteEndObject();
            writer.WriteEndArray();
            writer.WriteEndObject();
        }

        // One extra byte for the trailing newline, which is part of the hashed and size-checked
        // output.
        var result = new byte[buffer.WrittenCount + 1];
        buffer.WrittenSpan.CopyTo(result);
        result[^1] = (byte)'\n';
        return result;
    }

    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)*$")]
    private static partial Regex PublisherIdPattern();

    [GeneratedRegex("^ed25519:[0-9a-f]{64}$")]
    private static partial Regex KeyIdPattern();
}
