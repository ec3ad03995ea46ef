using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using VelteDor.Foundry.Core.Packages;
using VelteDor.Foundry.Core.Trust;

namespace VelteDor.Foundry.Core.Publishing;

/// <summary>Result of parsing a final local .khmod before any signature or upload exists.</summary>
public sealed record PublisherArtifactInspection(string Path, KhmodManifest Manifest, ArtifactIdentity Artifact);

/// <summary>Validates a .khmod ZIP container before it is signed.</summary>
public static class PublisherArtifactInspector
{
    /// <summary>Fully validates byte identity, archive shape and package-relative manifest path safety.</summary>
    public static PublisherArtifactInspection Inspect(string artifactPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(artifactPath);
        var fullPath = Path.GetFullPath(artifactPath);
        if (!fullPath.EndsWith(".khmod", StringComparison.Ordinal))
            throw new PublisherPreparationException("The artifact name must end in .khmod.");
        try
        {
            using var file = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            if (file.Length < 1) throw new PublisherPreparationException("The .khmod artifact must contain at least one byte.");
            // The hash covers the file's exact bytes. The stream is rewound because hashing reads
            // it to the end.
            var digest = Convert.ToHexStringLower(SHA256.HashData(file));
            _ = file.Seek(0, SeekOrigin.Begin);
            using var archive = new ZipArchive(file, ZipArchiveMode.Read, leaveOpen: true);
            var normalizedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            ZipArchiveEntry? manifestEntry = null;
            var filePaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                var normalized = NormalizeArchivePath(entry.FullName);
                var identity = normalized.TrimEnd('/');
                // Trimming the trailing slash makes "lib" and "lib/" collide. The case-insensitive
                // set rejects "A.txt" beside "a.txt", which would overwrite each other when
                // extracted on a case-insensitive file system.
                if (!normalizedPaths.Add(identity))
                    throw new PublisherPreparationException($"The archive contains duplicate path '{entry.FullName}' after case-insensitive normalization.");
                RejectSpecialEntry(entry);
                var isDirectory = normalized.EndsWith("/", StringComparison.Ordinal);
                if (!isDirectory) _ = filePaths.Add(normalized);
                // The comparison is ordinal, so "Manifest.json" does not count as the root
                // manifest.
                if (string.Equals(normalized, "manifest.json", StringComparison.Ordinal))
                {
                    if (isDirectory || manifestEntry is not null)
                        throw new PublisherPreparationException("The archive must contain exactly one root manifest.json file.");
                    manifestEntry = entry;
                }
            }
            RejectFileDirectoryConflicts(filePaths);
            if (manifestEntry is null)
                throw new PublisherPreparationException("The archive must contain exactly one root manifest.json file.");
            KhmodManifest manifest;
            using (var manifestStream = manifestEntry.Open()) manifest = KhmodManifestReader.Load(manifestStream);
            // The entry point is normalized the same way as archive names, and the set's comparer
            // makes the lookup case-insensitive.
            var entryPoint = NormalizeManifestPath(manifest.Executor.EntryPoint);
            if (!filePaths.Contains(entryPoint))
                throw new PublisherPreparationException($"The manifest executor entry point '{manifest.Executor.EntryPoint}' is missing from the archive.");
            var artifact = new ArtifactIdentity
            {
                Name = Path.GetFileName(fullPath),
                Size = file.Length,
                Sha256 = digest,
            };
            return new PublisherArtifactInspection(fullPath, manifest, artifact);
        }
        catch (Exception exception) when (exception is not PublisherPreparationException)
        {
            // Only I/O, ZIP-format and JSON failures become preparation errors. Other exceptions
            // propagate unchanged.
            if (exception is IOException or InvalidDataException or System.Text.Json.JsonException)
                throw new PublisherPreparationException("The .khmod artifact could not be inspected safely.", exception);
            throw;
        }
    }

    private static string NormalizeArchivePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || path.Contains('\0', StringComparison.Ordinal) ||
            path.StartsWith('/') || path.StartsWith('\\') || (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':'))
            throw new PublisherPreparationException($"The archive contains unsafe path '{path}'.");
        // NFC normalization makes composed and decomposed spellings of the same name collide in
        // the duplicate check.
        var normalized = path.Replace('\\', '/').Normalize(NormalizationForm.FormC);
        var isDirectory = normalized.EndsWith("/", StringComparison.Ordinal);
        var segments = normalized.Split('/');
        // A directory entry's final '/' leaves one empty trailing segment, which is not checked.
        // For example, "a/b/" splits into "a", "b", "" and only two segments are tested. Any other
        // empty segment, as in "a//b", is unsafe.
        if ((isDirectory ? segments.Length - 1 : segments.Length) <= 0 || segments.Take(isDirectory ? segments.Length - 1 : segments.Length).Any(IsUnsafeWindowsSegment))
            throw new PublisherPreparationException($"The archive contains unsafe path '{path}'.");
        return normalized;
    }

    private static string NormalizeManifestPath(string path) =>
        path.Replace('\\', '/').Normalize(NormalizationForm.FormC);

    private static bool IsUnsafeWindowsSegment(string segment)
    {
        if (string.IsNullOrEmpty(segment) || segment == "." || segment == ".." || segment.EndsWith(' ') || segment.EndsWith('.') ||
            segment.Any(character => character < ' ' || character is '<' or '>' or ':' or '"' or '|' or '?' or '*'))
            return true;
        // The device check uses the stem before the first dot, so "con.txt" and "NUL.tar.gz" are
        // rejected too.
        var stem = segment.Split('.')[0];
        return stem.Equals("CON", StringComparison.OrdinalIgnoreCase) || stem.Equals("PRN", StringComparison.OrdinalIgnoreCase) ||
            stem.Equals("AUX", StringComparison.OrdinalIgnoreCase) || stem.Equals("NUL", StringComparison.OrdinalIgnoreCase) ||
            IsNumberedDeviceName(stem, "COM") || IsNumberedDeviceName(stem, "LPT");
    }

    /// <summary>
    /// This matches COM1–COM9 and LPT1–LPT9 only. COM0 and COM10 pass.
    /// </summary>
    private static bool IsNumberedDeviceName(string value, string prefix) =>
        value.Length == 4 && value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) && value[3] is >= '1' and <= '9';

    private static void RejectFileDirectoryConflicts(IReadOnlySet<string> filePaths)
    {
        foreach (var path in filePaths)
        {
            // Every prefix before a '/' is tested, so "a/b/c" checks "a" and "a/b". A file cannot
            // also serve as a directory.
            var separator = path.IndexOf('/');
            while (separator >= 0)
            {
                var ancestor = path[..separator];
                if (filePaths.Contains(ancestor))
                    throw new PublisherPreparationException($"The archive path '{path}' is nested beneath file entry '{ancestor}'.");
                separator = path.IndexOf('/', separator + 1);
            }
        }
    }

    private static void RejectSpecialEntry(ZipArchiveEntry entry)
    {
        // The high 16 bits hold the Unix mode, where type 0xA000 is a symbolic link. The low 16
        // bits hold the Windows attributes.
        var unixType = (entry.ExternalAttributes >> 16) & 0xF000;
        var windowsAttributes = (FileAttributes)(entry.ExternalAttributes & 0xFFFF);
        if (unixType == 0xA000 || windowsAttributes.HasFlag(FileAttributes.ReparsePoint))
            throw new PublisherPreparationException($"The archive contains unsupported link or reparse-point entry '{entry.FullName}'.");
    }
}

/// <summary>User-visible boundary for local .khmod publication preparation.</summary>
public sealed class PublisherPreparationException : Exception
{
    public PublisherPreparationException(string message) : base(message)
    {
    }

    public PublisherPreparationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
