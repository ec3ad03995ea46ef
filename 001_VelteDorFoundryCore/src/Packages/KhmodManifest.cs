using System;
using System.Collections.Generic;

namespace VelteDor.Foundry.Core.Packages;

/// <summary>
/// String properties default to empty and lists default to empty arrays, so unset values are never
/// null. Publisher, Game, Executor and Capabilities must be set at construction.
/// </summary>
public sealed record KhmodManifest
{
    public string SchemaVersion { get; init; } = string.Empty;
    public string Id { get; init; } = string.Empty;
    public string Version { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
    public string Summary { get; init; } = string.Empty;
    public required PublisherManifest Publisher { get; init; }
    public required GameManifest Game { get; init; }
    public IReadOnlyList<LocationManifest> Locations { get; init; } = Array.Empty<LocationManifest>();
    public IReadOnlyList<TargetManifest> Targets { get; init; } = Array.Empty<TargetManifest>();
    public required ExecutorManifest Executor { get; init; }
    public IReadOnlyList<RuntimeManifest> Runtimes { get; init; } = Array.Empty<RuntimeManifest>();
    public required CapabilityManifest Capabilities { get; init; }
}

/// <summary>
/// Id is compared ordinally with the requested publisher ID during release preparation.
/// </summary>
public sealed record PublisherManifest
{
    public string Id { get; init; } = string.Empty;
    public string Name { get; init; } = string.Empty;
}

public sealed record GameManifest
{
    public string Name { get; init; } = string.Empty;
    public IReadOnlyList<StoreManifest> Stores { get; init; } = Array.Empty<StoreManifest>();
    public IReadOnlyList<string> Processes { get; init; } = Array.Empty<string>();
}
