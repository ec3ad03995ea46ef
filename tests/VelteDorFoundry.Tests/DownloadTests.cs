/*
 * Exercises the artifact downloader against two in-process HTTP stubs. One plays an endpoint that
 * answers a bearer-token request with a redirect, and the other plays a host that serves the
 * artifact bytes. Each test builds a downloader from a fixed-token provider and both stubs, then
 * calls DownloadAsync with a request naming the staging path, expected size and SHA-256. It then
 * checks the result, the staged file and the Authorization headers each stub recorded. The staging
 * file lives in a per-instance temporary folder that Dispose removes.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using VelteDor.Foundry.Core.Downloads;

namespace VelteDorFoundry.Tests;

public sealed class DownloadTests : IDisposable
{
    private const string ArtifactUrl = "https://artifacts.example.test/package.khmod";
    private static readonly byte[] Artifact = Encoding.UTF8.GetBytes("release artifact bytes");
    /// <summary>
    /// Lowercase hex of the artifact's SHA-256, the form the downloader reports in its result.
    /// </summary>
    private static readonly string ArtifactSha256 = Convert.ToHexStringLower(SHA256.HashData(Artifact));
    /// <summary>
    /// Every Request() points at the same staging file inside this folder, so each test depends on
    /// the folder being fresh.
    /// </summary>
    private readonly TemporaryFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public async Task DownloadStagesAndVerifiesTheArtifact()
    {
        var endpoint = Endpoint(ArtifactUrl);
        var host = new ServerStub(_ => Serve(Artifact));
        using var downloader = CreateDownloader("secret-token", endpoint, host);

        // The expected hash is given in upper case but compared to a lowercase result, so the
        // downloader must match hashes case-insensitively and report lowercase.
        var result = await downloader.DownloadAsync(Request() with { ExpectedSha256 = ArtifactSha256.ToUpperInvariant() });

        Assert.Equal((Request().StagingPath, (long)Artifact.Length, ArtifactSha256), (result.Path, result.Size, result.Sha256));
        Assert.Equal(Artifact, File.ReadAllBytes(result.Path));
        // The token reaches only the endpoint; the host records null, so the bearer header is not
        // carried across the redirect.
        Assert.Equal(["Bearer secret-token"], endpoint.Authorizations);
        Assert.Equal([null], host.Authorizations);
    }

    [Fact]
    public async Task ForbiddenArtifactIsRetriedWithAFreshRedirect()
    {
        var endpoint = Endpoint(ArtifactUrl);
        var attempts = 0;
        // The first host request gets 403; the second endpoint authorization below shows the
        // downloader went back for a new redirect rather than retrying the old location.
        var host = new ServerStub(_ => ++attempts == 1 ? new HttpResponseMessage(HttpStatusCode.Forbidden) : Serve(Artifact));
        using var downloader = CreateDownloader("secret-token", endpoint, host);

        var result = await downloader.DownloadAsync(Request());

        Assert.Equal(ArtifactSha256, result.Sha256);
        Assert.Equal(2, endpoint.Authorizations.Count);
    }

    [Theory]
    [InlineData("wrong hash")]
    [InlineData("longer body")]
    [InlineData("not a redirect")]
    [InlineData("http redirect")]
    public async Task RefusedDownloadsLeaveNoStagingFile(string fault)
    {
        // The endpoint varies by fault: a 200 with no Location, a redirect to plain http, or the
        // normal https redirect for the hash and length cases.
        var endpoint = new ServerStub(_ => fault switch
        {
            "not a redirect" => new HttpResponseMessage(HttpStatusCode.OK),
            "http redirect" => Redirect("http://artifacts.example.test/package.khmod"),
            _ => Redirect(ArtifactUrl)
        });
        // "longer body" appends one zero byte, one more than the request's expected size; because
        // Serve clears Content-Length, the excess is only found while counting streamed bytes.
        var host = new ServerStub(_ => Serve(fault == "longer body" ? [.. Artifact, 0] : Artifact));
        using var downloader = CreateDownloader("secret-token", endpoint, host);
        // Only the expected hash changes here, so the refusal comes from the digest comparison
        // after the full body is received.
        var request = fault == "wrong hash" ? Request() with { ExpectedSha256 = new string('0', 64) } : Request();

        await Assert.ThrowsAsync<ArtifactDownloadException>(() => downloader.DownloadAsync(request));

        // Every refusal must leave no file at the staging path, whether it fails before writing or
        // after streaming.
        Assert.False(File.Exists(request.StagingPath));
    }

    [Fact]
    public async Task MissingTokenAndExistingStagingFileAreRefused()
    {
        // A whitespace-only token must be refused, since the endpoint stub would otherwise still
        // see a Bearer scheme.
        using var withoutToken = CreateDownloader(" ", Endpoint(ArtifactUrl), new ServerStub(_ => Serve(Artifact)));
        using var downloader = CreateDownloader("secret-token", Endpoint(ArtifactUrl), new ServerStub(_ => Serve(Artifact)));

        await Assert.ThrowsAsync<ArtifactDownloadException>(() => withoutToken.DownloadAsync(Request()));
        // The file is written after the token case so that this refusal can only come from the
        // existing staging file; the check below proves it was not overwritten.
        File.WriteAllText(Request().StagingPath, "earlier");
        await Assert.ThrowsAsync<ArtifactDownloadException>(() => downloader.DownloadAsync(Request()));

        Assert.Equal("earlier", File.ReadAllText(Request().StagingPath));
    }

    private ArtifactDownloadRequest Request() => new(
        new Uri("https://downloads.example.test/releases/1/download"), _folder.Combine("staged.khmod"), Artifact.Length, ArtifactSha256);

    /// <summary>
    /// The token provider ignores its argument and always yields the given token.
    /// </summary>
    private static ArtifactDownloader CreateDownloader(string token, ServerStub endpoint, ServerStub host) =>
        new(_ => ValueTask.FromResult(token), endpoint, host);

    /// <summary>
    /// Plays the download endpoint: a bearer token earns a redirect to the artifact.
    /// </summary>
    private static ServerStub Endpoint(string location) => new(request =>
        request.Headers.Authorization?.Scheme == "Bearer" ? Redirect(location) : new HttpResponseMessage(HttpStatusCode.Unauthorized));

    private static HttpResponseMessage Redirect(string location) =>
        new(HttpStatusCode.Found) { Headers = { Location = new Uri(location) } };

    private static HttpResponseMessage Serve(byte[] body)
    {
        var content = new ByteArrayContent(body);
        // Without an advertised length the downloader has to count the streamed bytes itself.
        content.Headers.ContentLength = null;
        return new HttpResponseMessage(HttpStatusCode.OK) { Content = content };
    }

    /// <summary>
    /// Answers each request in process and records the Authorization header it carried.
    /// </summary>
    private sealed class ServerStub(Func<HttpRequestMessage, HttpResponseMessage> respond) : HttpMessageHandler
    {
        /// <summary>
        /// One entry per request in arrival order, null when no Authorization header was sent.
        /// </summary>
        public List<string?> Authorizations { get; } = [];

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Authorizations.Add(request.Headers.Authorization?.ToString());
            return Task.FromResult(respond(request));
        }
    }
}
