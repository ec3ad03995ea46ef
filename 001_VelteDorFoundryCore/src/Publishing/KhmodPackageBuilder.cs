using System.IO.Compression;
using VelteDor.Foundry.Core.Packages;

namespace VelteDor.Foundry.Core.Publishing;

/// <summary>Builds compatible .khmod ZIP packages with a deterministic member list.</summary>
public static class KhmodPackageBuilder
{
    /// <summary>
    /// ZIP timestamps cannot go earlier than 1980-01-01. Pinning every entry to that date keeps
    /// rebuilds of the same source byte-identical.
    /// </summary>
    private static readonly DateTimeOffset ArchiveTimestamp = new(1980, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>Creates a compatible .khmod package. The package remains unpublished and unsigned.</summary>
    public static PublisherArtifactInspection Build(string sourceDirectory, string outputPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourceDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(outputPath);
        var source = Path.GetFullPath(sourceDirectory).TrimEnd(Path.DirectorySeparatorChar);
        var destination = Path.GetFullPath(outputPath);
        if (!Directory.Exists(source)) throw new DirectoryNotFoundException("Package source directory does not exist: " + source);
        if (!string.Equals(Path.GetExtension(destination), ".khmod", StringComparison.Ordinal)) throw new InvalidDataException("Package output must use the lowercase .khmod extension.");
        if (File.Exists(destination)) throw new IOException("Refusing to overwrite existing package: " + destination);
        var relative = Path.GetRelativePath(source, destination);
        // A relative path that does not climb out with ".." means the output sits inside the
        // source. Enumeration would then pack the temporary file or the package into itself.
        if (!Path.IsPathRooted(relative) && relative != ".." && !relative.StartsWith(".." + Path.DirectorySeparatorChar, StringComparison.Ordinal)) throw new InvalidDataException("Package output cannot be placed inside its source directory.");
        var manifestPath = Path.Combine(source, "manifest.json");
        if (!File.Exists(manifestPath)) throw new InvalidDataException("Package source must contain manifest.json at its root.");
        var manifest = KhmodManifestReader.Load(manifestPath);
        var entryPoint = Path.Combine(source, manifest.Executor.EntryPoint.Replace('/', Path.DirectorySeparatorChar));
        if (!File.Exists(entryPoint)) throw new InvalidDataException("Package executor entry point is missing: " + manifest.Executor.EntryPoint);
        // Ordinal sorting makes member order independent of file-system enumeration order, which
        // the deterministic output depends on.
        var members = EnumerateMembers(source).OrderBy(item => item.ArchivePath, StringComparer.Ordinal).ToArray();
        if (members.Length == 0) throw new InvalidDataException("Package source contains no files.");
        var parent = Path.GetDirectoryName(destination);
        if (parent == null) throw new IOException("Package output has no parent directory.");
        Directory.CreateDirectory(parent);
        // The temporary file shares the destination's directory so the final move stays on one
        // volume. The GUID keeps concurrent builds apart.
        var temporary = Path.Combine(parent, "." + Path.GetFileName(destination) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        var published = false;
        try
        {
            using (var stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 131072, FileOptions.WriteThrough))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, false))
            {
                foreach (var member in members)
                {
                    var entry = archive.CreateEntry(member.ArchivePath, CompressionLevel.Optimal);
                    entry.LastWriteTime = ArchiveTimestamp;
                    // Clearing the attributes keeps host permissions out of the archive bytes. The
                    // inspector's link check then sees no link bits.
                    entry.ExternalAttributes = 0;
                    using var input = new FileStream(member.FullPath, FileMode.Open, FileAccess.Read, FileShare.Read, 131072, FileOptions.SequentialScan);
                    using var output = entry.Open();
                    input.CopyTo(output);
                }
            }
            // The move never overwrites, so a file created at the destination after the earlier
            // check makes it throw.
            File.Move(temporary, destination, overwrite: false);
            published = true;
            return PublisherArtifactInspector.Inspect(destination);
        }
        catch
        {
            // A package that moved into place but failed inspection is removed, so no unchecked
            // output is left behind.
            if (published) File.Delete(destination);
            throw;
        }
        finally
        {
            // After a successful move this path no longer exists, and File.Delete ignores missing
            // files.
            File.Delete(temporary);
        }
    }

    private static IEnumerable<PackageMember> EnumerateMembers(string source)
    {
        var stack = new Stack<string>();
        stack.Push(source);
        while (stack.Count > 0)
        {
            var directory = stack.Pop();
            foreach (var path in Directory.EnumerateFileSystemEntries(directory))
            {
                var attributes = File.GetAttributes(path);
                // Links are rejected before any directory is pushed, so a link cannot pull in
                // files from outside the source tree.
                if (attributes.HasFlag(FileAttributes.ReparsePoint)) throw new InvalidDataException("Package source cannot contain links or reparse points: " + Path.GetRelativePath(source, path));
                if (attributes.HasFlag(FileAttributes.Directory)) { stack.Push(path); continue; }
                // ZIP paths use forward slashes, matching how the inspector normalizes names.
                var relative = Path.GetRelativePath(source, path).Replace('\\', '/');
                yield return new PackageMember(path, relative);
            }
        }
    }

    private sealed record PackageMember(string FullPath, string ArchivePath);
}
