/*
 * Checks the rollback store, which persists in a JSON file the highest trust-root version and the
 * highest status version for each release identity. Accept raises these values and rewrites the
 * file, and Load reads them back into a snapshot, refusing malformed state. The tests cover
 * reloading through a fresh store, refusing lower versions without touching the file, and specific
 * bad file contents.
 */
using System.Text.Json;
using VelteDor.Foundry.Core.Trust;

namespace VelteDorFoundry.Tests;

public sealed class TrustTests : IDisposable
{
    // Status keys are 64 lowercase hex digits; the cases below vary only the first of them.
    private const string KeyTail = "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa";
    private const string StatePrefix = "{\"schemaVersion\":\"1.0\",\"highestTrustRootVersion\":1,";
    /// <summary>
    /// Status versions are kept under these derived identities, built from package ID, version and
    /// a 64-digit hash.
    /// </summary>
    private static readonly string First = TrustRollbackStore.CreateReleaseIdentity("com.example.first", "1.0.0", new string('1', 64));
    private static readonly string Second = TrustRollbackStore.CreateReleaseIdentity("com.example.second", "2.0.0", new string('2', 64));
    private readonly TemporaryFolder _folder = new();

    public void Dispose() => _folder.Dispose();

    [Fact]
    public void AcceptedVersionsAreLoadedBackFromTheFile()
    {
        // The file sits in a subfolder that does not exist yet, so Accept must create it.
        var path = _folder.Combine(Path.Combine("state", "rollback.json"));
        var store = new TrustRollbackStore(path);
        store.Accept(3, First, 5);
        store.Accept(4, Second, 2);

        var snapshot = new TrustRollbackStore(path).Load();

        Assert.Equal(4, snapshot.HighestTrustRootVersion);
        Assert.Equal((5L, 2L), (snapshot.HighestStatusVersion(First), snapshot.HighestStatusVersion(Second)));
        // An identity that was never accepted reads as version 0.
        Assert.Equal(0, snapshot.HighestStatusVersion("never accepted"));
    }

    [Fact]
    public void OlderVersionsAreRefusedAndLeaveTheFileUnchanged()
    {
        var store = new TrustRollbackStore(_folder.Combine("rollback.json"));
        store.Accept(4, First, 5);
        var written = File.ReadAllBytes(store.Path);

        Assert.Throws<InvalidDataException>(() => store.Accept(3, First, 5));
        // Lowering either value is refused even when the other is unchanged, and the file bytes
        // stay identical.
        Assert.Throws<InvalidDataException>(() => store.Accept(4, First, 4));
        Assert.Equal(written, File.ReadAllBytes(store.Path));

        // Re-accepting equal versions is allowed and keeps them.
        store.Accept(4, First, 5);
        Assert.Equal(5, store.Load().HighestStatusVersion(First));
    }

    [Theory]
    [InlineData(StatePrefix + "\"highestTrustRootVersion\":2,\"releaseStatusVersions\":{}}", typeof(InvalidDataException))]
    [InlineData(StatePrefix + "\"releaseStatusVersions\":{\"a" + KeyTail + "\":2,\"\\u0061" + KeyTail + "\":1}}", typeof(InvalidDataException))]
    [InlineData(StatePrefix + "\"releaseStatusVersions\":{},\"extra\":true}", typeof(JsonException))]
    [InlineData(StatePrefix + "\"releaseStatusVersions\":{\"A" + KeyTail + "\":1}}", typeof(InvalidDataException))]
    public void LoadRefusesMalformedState(string contents, Type expected)
    {
        var store = new TrustRollbackStore(_folder.Combine("rollback.json"));
        File.WriteAllText(store.Path, contents);

        Assert.IsType(expected, Record.Exception(() => store.Load()));
    }
}
