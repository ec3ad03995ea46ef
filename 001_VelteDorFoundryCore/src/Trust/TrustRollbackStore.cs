using System.Text.Json.Serialization;
using System.Text;
using System.IO;
using System.Text.Json;
using System.Security.Cryptography;

namespace VelteDor.Foundry.Core.Trust;

/// <summary>
/// Status versions are keyed by the lowercase hex SHA-256 of the release identity, not by the
/// identity itself.
/// </summary>
public sealed record TrustRollbackSnapshot(
    int HighestTrustRootVersion,
    IReadOnlyDictionary<string, long> ReleaseStatusVersions)
{
    public static TrustRollbackSnapshot Empty { get; } = new(0, new Dictionary<string, long>(StringComparer.Ordinal));

    public long HighestStatusVersion(string releaseIdentity)
    {
        // Must hash exactly as IdentityKey does. An unknown identity yields 0, below any stored
        // value, since stored values are always above 0.
        string key = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(releaseIdentity)));
        return ReleaseStatusVersions.TryGetValue(key, out long value) ? value : 0;
    }
}

public sealed class TrustRollbackStore
{
    /// <summary>
    /// Unknown properties are rejected. Together with the duplicate-property check, the file must
    /// match the document shape exactly.
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        WriteIndented = true
    };

    public TrustRollbackStore(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // Fixed once as absolute, so the lock and temp paths built from it stay put if the working
        // directory changes.
        Path = System.IO.Path.GetFullPath(path);
    }

    public string Path { get; }

    public TrustRollbackSnapshot Load()
    {
        using FileStream lockHandle = AcquireGuard();
        return LoadUnsafe();
    }

    public void Accept(int trustRootVersion, string releaseIdentity, long statusVersion)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(releaseIdentity);
        if (trustRootVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(trustRootVersion));
        }

        if (statusVersion <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(statusVersion));
        }

        using FileStream lockHandle = AcquireGuard();
        TrustRollbackSnapshot current = LoadUnsafe();
        // Equal versions pass, so accepting the same release again succeeds. A rejected call
        // writes nothing.
        if (trustRootVersion < current.HighestTrustRootVersion)
        {
            throw new InvalidDataException("The trust-root version is older than the previously accepted version.");
        }

        string key = IdentityKey(releaseIdentity);
        _ = current.ReleaseStatusVersions.TryGetValue(key, out long currentStatusVersion);
        if (statusVersion < currentStatusVersion)
        {
            throw new InvalidDataException("The release status version is older than the previously accepted version.");
        }

        var updated = new Dictionary<string, long>(current.ReleaseStatusVersions, StringComparer.Ordinal)
        {
            [key] = Math.Max(statusVersion, currentStatusVersion)
        };
        // Max keeps stored versions from ever decreasing.
        TrustRollbackSnapshot next = new(
            Math.Max(trustRootVersion, current.HighestTrustRootVersion),
            updated);
        WriteUnsafe(next);
    }

    /// <summary>
    /// Example: "pkg", "1.2.0", "ab12…" gives "pkg\n1.2.0\nab12…".
    /// </summary>
    public static string CreateReleaseIdentity(
        string packageId,
        string packageVersion,
        string artifactSha256)
        => $"{packageId}\n{packageVersion}\n{artifactSha256}";

    /// <summary>
    /// The .lock file is held open with FileShare.None while Load and Accept run. Failed opens are
    /// retried 100 times at 10 ms, about one second in all.
    /// </summary>
    private FileStream AcquireGuard()
    {
        Directory.CreateDirectory(System.IO.Path.GetDirectoryName(Path)
            ?? throw new IOException("The rollback-state path has no parent directory."));
        string guardPath = Path + ".lock";
        for (int attempt = 0; attempt < 100; attempt++)
        {
            try
            {
                return new FileStream(
                    guardPath,
                    FileMode.OpenOrCreate,
                    FileAccess.ReadWrite,
                    FileShare.None);
            }
            catch (IOException) when (attempt < 99)
            {
                Thread.Sleep(10);
            }
        }

        throw new IOException("Unable to acquire the trust rollback-state lock.");
    }

    private TrustRollbackSnapshot LoadUnsafe()
    {
        if (!File.Exists(Path))
        {
            return TrustRollbackSnapshot.Empty;
        }

        byte[] contents = File.ReadAllBytes(Path);
        StrictJson.RequireNoDuplicateProperties(contents, "trust rollback state");
        TrustRollbackDocument? document = JsonSerializer.Deserialize<TrustRollbackDocument>(contents, SerializerOptions)
            ?? throw new InvalidDataException("Unable to deserialize trust rollback state.");
        // Keys must be 64 lowercase hex characters, the form IdentityKey produces.
        if (document.SchemaVersion != "1.0" ||
            document.HighestTrustRootVersion < 0 ||
            document.ReleaseStatusVersions.Any(item =>
                item.Value <= 0 ||
                item.Key.Length != 64 ||
                item.Key.Any(character => character is < '0' or > '9' and < 'a' or > 'f')))
        {
            throw new InvalidDataException("The trust rollback state is invalid.");
        }

        return new TrustRollbackSnapshot(
            document.HighestTrustRootVersion,
            new Dictionary<string, long>(document.ReleaseStatusVersions, StringComparer.Ordinal));
    }

    private void WriteUnsafe(TrustRollbackSnapshot snapshot)
    {
        // Ordinal sorting makes the written key order the same for the same contents.
        TrustRollbackDocument document = new()
        {
            HighestTrustRootVersion = snapshot.HighestTrustRootVersion,
            ReleaseStatusVersions = new SortedDictionary<string, long>(
                snapshot.ReleaseStatusVersions.ToDictionary(
                    item => item.Key,
                    item => item.Value,
                    StringComparer.Ordinal),
                StringComparer.Ordinal)
        };
        byte[] contents = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(document, SerializerOptions) + "\n");
        // A fresh GUID name with CreateNew never overwrites another writer's temp file.
        string temporaryPath = $"{Path}.{Guid.NewGuid():N}.tmp";
        try
        {
            using (FileStream stream = new(
                       temporaryPath,
                       FileMode.CreateNew,
                       FileAccess.Write,
                       FileShare.None,
                       4096,
                       FileOptions.WriteThrough))
            {
                stream.Write(contents);
                // Flushed to disk before the move, so the renamed file never holds partial
                // contents.
                stream.Flush(true);
            }

            File.Move(temporaryPath, Path, overwrite: true);
        }
        finally
        {
            // After a successful move the temp file is gone. File.Delete does not throw for a
            // missing file.
            File.Delete(temporaryPath);
        }
    }

    private static string IdentityKey(string releaseIdentity)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(releaseIdentity)));

    private sealed record TrustRollbackDocument
    {
        public string SchemaVersion { get; init; } = "1.0";

        public int HighestTrustRootVersion { get; init; }

        public IReadOnlyDictionary<string, long> ReleaseStatusVersions { get; init; } =
            new Dictionary<string, long>();
    }
}
