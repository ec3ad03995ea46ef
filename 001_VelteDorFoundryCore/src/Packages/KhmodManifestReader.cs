using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace VelteDor.Foundry.Core.Packages;

public static partial class KhmodManifestReader
{
    /// <summary>
    /// Unknown JSON properties make deserialization throw rather than being ignored, and C#
    /// property names map to camelCase keys such as "schemaVersion".
    /// </summary>
    private static readonly JsonSerializerOptions SerializerOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    public static KhmodManifest Load(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        using var stream = File.OpenRead(path);
        return Load(stream);
    }

    public static KhmodManifest Load(Stream stream)
    {
        ArgumentNullException.ThrowIfNull(stream);
        // A JSON literal null deserializes to null and is reported here; malformed JSON throws
        // from the deserializer instead.
        var manifest = JsonSerializer.Deserialize<KhmodManifest>(stream, SerializerOptions)
            ?? throw new InvalidDataException("The manifest is empty.");
        // All rule failures go into one exception, one "- " line each, so a single load shows
        // every problem.
        var errors = Validate(manifest);
        if (errors.Count > 0)
        {
            throw new InvalidDataException(
                "The manifest is invalid:" + Environment.NewLine +
                string.Join(Environment.NewLine, errors.Select(error => "- " + error)));
        }

        return manifest;
    }

    /// <summary>
    /// Checks every rule rather than stopping at the first failure; an empty list means the
    /// manifest passed. Publisher, Game and Executor are read without null checks, so they must be
    /// present.
    /// </summary>
    public static IReadOnlyList<string> Validate(KhmodManifest manifest)
    {
        var errors = new List<string>();
        Require(manifest.SchemaVersion == "1.0", "schemaVersion must be '1.0'.", errors);
        Require(PackageIdPattern().IsMatch(manifest.Id), "id must be a lowercase reverse-DNS identifier.", errors);
        Require(SemanticVersionPattern().IsMatch(manifest.Version), "version must be a semantic version.", errors);
        RequireText(manifest.Name, "name", errors);
        RequireText(manifest.Summary, "summary", errors);
        RequireText(manifest.Publisher.Id, "publisher.id", errors);
        RequireText(manifest.Publisher.Name, "publisher.name", errors);
        RequireText(manifest.Game.Name, "game.name", errors);
        Require(manifest.Game.Stores.Count > 0, "game.stores must contain at least one store identity.", errors);
        Require(manifest.Locations.Count > 0, "locations must contain at least one resolver.", errors);
        Require(manifest.Targets.Count > 0, "targets must contain at least one controlled path.", errors);
        Require(manifest.Executor.ProtocolVersion == "1.0", "executor.protocolVersion must be '1.0'.", errors);
        RequireSafeRelativePath(manifest.Executor.EntryPoint, "executor.entryPoint", errors);

        // Only the first duplicated id per list is reported. Blank ids are skipped here because
        // RequireText reports them.
        CheckUnique(manifest.Locations.Select(item => item.Id), "location", errors);
        CheckUnique(manifest.Targets.Select(item => item.Id), "target", errors);
        CheckUnique(manifest.Runtimes.Select(item => item.Id), "runtime", errors);
        // Lookups are ordinal, so references must match the declared id exactly, including case.
        var locationIds = manifest.Locations.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);
        var runtimeIds = manifest.Runtimes.Select(item => item.Id).ToHashSet(StringComparer.Ordinal);

        foreach (var location in manifest.Locations)
        {
            RequireText(location.Id, "locations[].id", errors);
            Require(location.Resolver is "steam-game" or "windows-local-low",
                $"location '{location.Id}' uses unsupported resolver '{location.Resolver}'.", errors);
            // Resolver-specific fields are checked only for the matching resolver; an unsupported
            // resolver gets just the error above.
            if (location.Resolver == "steam-game")
                RequireText(location.AppId, $"location '{location.Id}'.appId", errors);
            if (location.Resolver == "windows-local-low")
                RequireSafeRelativePath(location.RelativePath, $"location '{location.Id}'.relativePath", errors);
        }

        foreach (var target in manifest.Targets)
        {
            RequireText(target.Id, "targets[].id", errors);
            Require(locationIds.Contains(target.Location),
                $"target '{target.Id}' references unknown location '{target.Location}'.", errors);
            Require(target.Mode is "transform" or "create" or "delete",
                $"target '{target.Id}' has unsupported mode '{target.Mode}'.", errors);
            RequireSafeRelativePath(target.Path, $"target '{target.Id}'.path", errors);
            // An empty list passes; each bad fingerprint adds its own copy of the same message.
            foreach (var hash in target.AcceptedSha256)
                Require(Sha256Pattern().IsMatch(hash), $"target '{target.Id}' contains an invalid SHA-256 fingerprint.", errors);
        }

        // With no runtimes declared, this always fails.
        Require(runtimeIds.Contains(manifest.Executor.Runtime),
            $"executor.runtime references unknown runtime '{manifest.Executor.Runtime}'.", errors);
        foreach (var runtime in manifest.Runtimes)
        {
            RequireText(runtime.Kind, $"runtime '{runtime.Id}'.kind", errors);
            RequireText(runtime.Version, $"runtime '{runtime.Id}'.version", errors);
            Require(runtime.Architecture is "x64" or "x86" or "arm64" or "any",
                $"runtime '{runtime.Id}' has unsupported architecture '{runtime.Architecture}'.", errors);
            Require(runtime.Scope is "foundry" or "game" or "user",
                $"runtime '{runtime.Id}' has unsupported scope '{runtime.Scope}'.", errors);
            Require(runtime.Acquisition is "managed" or "bundled" or "external",
                $"runtime '{runtime.Id}' has unsupported acquisition '{runtime.Acquisition}'.", errors);
        }

        return errors;
    }

    private static void CheckUnique(IEnumerable<string> values, string label, List<string> errors)
    {
        var duplicate = values.Where(value => !string.IsNullOrWhiteSpace(value))
            .GroupBy(value => value, StringComparer.Ordinal)
            .FirstOrDefault(group => group.Count() > 1);
        if (duplicate is not null)
            errors.Add($"Duplicate {label} id '{duplicate.Key}'.");
    }

    private static void RequireSafeRelativePath(string value, string label, List<string> errors)
    {
        // Rejects blank paths, paths rooted by the current platform's rules, and any ".." segment
        // under either separator. "a/../b" fails, while "a..b/c" passes.
        if (string.IsNullOrWhiteSpace(value) || Path.IsPathRooted(value) ||
            value.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries).Contains("..", StringComparer.Ordinal))
            errors.Add(label + " must be a safe relative path.");
    }

    private static void RequireText(string value, string label, List<string> errors) =>
        Require(!string.IsNullOrWhiteSpace(value), label + " is required.", errors);

    private static void Require(bool condition, string message, List<string> errors)
    {
        if (!condition)
            errors.Add(message);
    }

    /// <summary>
    /// Needs two or more lowercase alphanumeric segments joined by '.' or '-'. "com.example.mod"
    /// and "a-b" match; "mod" and "Com.x" do not.
    /// </summary>
    [GeneratedRegex("^[a-z0-9]+(?:[.-][a-z0-9]+)+$")]
    private static partial Regex PackageIdPattern();

    /// <summary>
    /// Core numbers may not have leading zeros. "1.2.3-beta+build.5" matches; "1.02.0" does not.
    /// </summary>
    [GeneratedRegex("^(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)\\.(0|[1-9][0-9]*)(?:-[0-9A-Za-z.-]+)?(?:\\+[0-9A-Za-z.-]+)?$")]
    private static partial Regex SemanticVersionPattern();

    [GeneratedRegex("^[0-9A-Fa-f]{64}$")]
    private static partial Regex Sha256Pattern();
}
