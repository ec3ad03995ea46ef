using System.Net;
using System.Net.Http.Headers;
using System.Security.Cryptography;

namespace VelteDor.Foundry.Core.Downloads;

/// <summary>
/// Downloads in two hops. A bearer-authorised endpoint answers 302 with the artifact URL, which is
/// fetched by a second client. The body streams into a new staging file and is checked for size and
/// SHA-256.
/// </summary>
public sealed class ArtifactDownloader : IDisposable
{
    private const int BufferSize = 128 * 1024;
    private readonly HttpClient _velteDorClient;
    private readonly HttpClient _artifactClient;
    private readonly Func<CancellationToken, ValueTask<string>> _accessTokenProvider;

    public ArtifactDownloader(
        Func<CancellationToken, ValueTask<string>> accessTokenProvider,
        HttpMessageHandler? velteDorHandler = null,
        HttpMessageHandler? artifactHandler = null)
    {
        _accessTokenProvider = accessTokenProvider ?? throw new ArgumentNullException(nameof(accessTokenProvider));
        // Redirects are off, so the 302 is read and checked here rather than followed. Handlers
        // passed in are disposed along with the clients.
        _velteDorClient = new HttpClient(velteDorHandler ?? CreateNoRedirectHandler(), disposeHandler: true);
        _artifactClient = new HttpClient(artifactHandler ?? CreateNoRedirectHandler(), disposeHandler: true);
    }

    public async Task<VerifiedArtifactDownload> DownloadAsync(
        ArtifactDownloadRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateRequest(request);
        // This gives a clear early error. FileMode.CreateNew still rejects a file created after
        // this check.
        if (File.Exists(request.StagingPath))
        {
            throw new ArtifactDownloadException("The staging destination already exists.");
        }

        // A 401 or 403 from the artifact host on the first try triggers one fresh redirect and
        // token. On the second try the same status throws as a non-OK response.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            var artifactUri = await ResolveArtifactUrlAsync(request.DownloadEndpoint, cancellationToken).ConfigureAwait(false);
            using var artifactRequest = new HttpRequestMessage(HttpMethod.Get, artifactUri);
            // Only headers are awaited, so the body is streamed rather than buffered in memory.
            using var response = await _artifactClient.SendAsync(
                artifactRequest,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (attempt == 0 && response.StatusCode is HttpStatusCode.Forbidden or HttpStatusCode.Unauthorized)
            {
                continue;
            }
            if (response.StatusCode != HttpStatusCode.OK)
            {
                throw new ArtifactDownloadException($"Artifact host returned HTTP {(int)response.StatusCode}.");
            }
            return await StageAndVerifyAsync(response, request, cancellationToken).ConfigureAwait(false);
        }

        throw new ArtifactDownloadException("Artifact URL refresh did not produce a usable download.");
    }

    private async Task<Uri> ResolveArtifactUrlAsync(Uri downloadEndpoint, CancellationToken cancellationToken)
    {
        // The token is fetched on every resolve, so a retry uses whatever the provider returns
        // now.
        var accessToken = await _accessTokenProvider(cancellationToken).ConfigureAwait(false);
        if (string.IsNullOrWhiteSpace(accessToken))
        {
            throw new ArtifactDownloadException("No OAuth access token is available.");
        }

        using var request = new HttpRequestMessage(HttpMethod.Get, downloadEndpoint);
        // The bearer token is set only on this request, never on the artifact request.
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", accessToken);
        using var response = await _velteDorClient.SendAsync(
            request,
            HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        // Only 302 is accepted; 301, 303 and 307 are rejected.
        if (response.StatusCode != HttpStatusCode.Found)
        {
            throw new ArtifactDownloadException($"VelteDor Download returned HTTP {(int)response.StatusCode} instead of 302.");
        }
        var location = response.Headers.Location;
        // Only an absolute HTTPS target is followed.
        if (location is null || !location.IsAbsoluteUri || location.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArtifactDownloadException("VelteDor returned an invalid artifact redirect.");
        }
        return location;
    }

    private static async Task<VerifiedArtifactDownload> StageAndVerifyAsync(
        HttpResponseMessage response,
        ArtifactDownloadRequest request,
        CancellationToken cancellationToken)
    {
        // A wrong advertised length is rejected before writing. A missing header is still caught
        // by counting below.
        if (response.Content.Headers.ContentLength is { } advertisedLength && advertisedLength != request.ExpectedSize)
        {
            throw new ArtifactDownloadException("Artifact Content-Length does not match release metadata.");
        }

        var bytes = System.Buffers.ArrayPool<byte>.Shared.Rent(BufferSize);
        // This is set only after CreateNew succeeds, so a failed open never deletes a file it did
        // not create.
        var ownsStagingFile = false;
        try
        {
            using var hasher = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using var input = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
            await using var output = new FileStream(
                request.StagingPath,
                FileMode.CreateNew,
                FileAccess.Write,
                FileShare.None,
                BufferSize,
                FileOptions.Asynchronous | FileOptions.SequentialScan);
            ownsStagingFile = true;
            long totalBytes = 0;

            while (true)
            {
                // The rented array may be larger than BufferSize, so its full length is used.
                var read = await input.ReadAsync(bytes.AsMemory(0, bytes.Length), cancellationToken).ConfigureAwait(false);
                if (read == 0)
                {
                    break;
                }
                totalBytes += read;
                // Checked per chunk, so an oversized body stops as soon as it passes the expected
                // size.
                if (totalBytes > request.ExpectedSize)
                {
                    throw new ArtifactDownloadException("Artifact exceeded its signed byte size.");
                }
                // Hashes exactly the bytes written to the file.
                hasher.AppendData(bytes, 0, read);
                await output.WriteAsync(bytes.AsMemory(0, read), cancellationToken).ConfigureAwait(false);
            }
            await output.FlushAsync(cancellationToken).ConfigureAwait(false);
            if (totalBytes != request.ExpectedSize)
            {
                throw new ArtifactDownloadException("Artifact byte size does not match release metadata.");
            }

            var actualHash = hasher.GetHashAndReset();
            // ValidateRequest ensured 64 hex digits, so this yields 32 bytes in either letter
            // case.
            var expectedHash = Convert.FromHexString(request.ExpectedSha256);
            if (!CryptographicOperations.FixedTimeEquals(actualHash, expectedHash))
            {
                throw new ArtifactDownloadException("Artifact SHA-256 does not match release metadata.");
            }
            // The reported hash is always lowercase.
            return new VerifiedArtifactDownload(request.StagingPath, totalBytes, Convert.ToHexStringLower(actualHash));
        }
        catch
        {
            // Any failure, cancellation included, removes the partial file and rethrows the
            // original exception.
            if (ownsStagingFile)
            {
                DeletePartialFile(request.StagingPath);
            }
            throw;
        }
        finally
        {
            // The buffer is cleared so that artifact bytes do not linger in the shared pool.
            System.Buffers.ArrayPool<byte>.Shared.Return(bytes, clearArray: true);
        }
    }

    private static void ValidateRequest(ArtifactDownloadRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        if (!request.DownloadEndpoint.IsAbsoluteUri || request.DownloadEndpoint.Scheme != Uri.UriSchemeHttps)
        {
            throw new ArgumentException("The VelteDor download endpoint must be an absolute HTTPS URI.", nameof(request));
        }
        if (string.IsNullOrWhiteSpace(request.StagingPath))
        {
            throw new ArgumentException("A staging path is required.", nameof(request));
        }
        // A size of 0 is allowed, and the empty body must then match the expected hash.
        if (request.ExpectedSize < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(request), "Expected artifact size cannot be negative.");
        }
        if (request.ExpectedSha256.Length != 64 || request.ExpectedSha256.Any(character => !char.IsAsciiHexDigit(character)))
        {
            throw new ArgumentException("Expected artifact SHA-256 must contain 64 hexadecimal characters.", nameof(request));
        }
    }

    /// <summary>
    /// No redirects, decompression or cookies, so the counted and hashed bytes are the body exactly
    /// as sent. No cookie passes between the two hosts.
    /// </summary>
    private static SocketsHttpHandler CreateNoRedirectHandler() => new()
    {
        AllowAutoRedirect = false,
        AutomaticDecompression = DecompressionMethods.None,
        UseCookies = false
    };

    /// <summary>
    /// Best effort: a failed delete must not hide the exception being rethrown.
    /// </summary>
    private static void DeletePartialFile(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
            // Cleanup failure is non-fatal.
        }
    }

    public void Dispose()
    {
        _velteDorClient.Dispose();
        _artifactClient.Dispose();
    }
}

public sealed class ArtifactDownloadException : Exception
{
    public ArtifactDownloadException(string message) : base(message) { }
    public ArtifactDownloadException(string message, Exception innerException) : base(message, innerException) { }
}

/// <summary>
/// ExpectedSize and ExpectedSha256 come from the signed release metadata; the hash may be given in
/// either letter case.
/// </summary>
public sealed record ArtifactDownloadRequest(
    Uri DownloadEndpoint,
    string StagingPath,
    long ExpectedSize,
    string ExpectedSha256);

/// <summary>
/// A staged artifact whose size and lowercase hex SHA-256 matched the request.
/// </summary>
public sealed record VerifiedArtifactDownload(string Path, long Size, string Sha256);
