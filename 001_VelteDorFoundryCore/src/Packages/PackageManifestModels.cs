using System;
using System.Collections.Generic;

namespace VelteDor.Foundry.Core.Packages;

/// <summary>
/// Identifies a named package store, such as the community store.
/// </summary>
/// <param name="Store">The store name from the package management contract.</param>
/// <param name="AppId">The application identifier associated with the store.</param>
public sealed record StoreManifest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="StoreManifest"/> class.
    /// </summary>
    public StoreManifest()
    {
        // Unset properties read as empty strings rather than null; nothing here rejects an
        // initializer that assigns null explicitly.
        Store = string.Empty;
        AppId = string.Empty;
    }

    public string Store { get; init; }

    public string AppId { get; init; }
}

/// <summary>
/// Defines one location where matching games may be located.
/// </summary>
/// <param name="Id">The stable location identifier.</param>
/// <param name="Resolver">The resolver that defines the location's base path.</param>
/// <param name="AppId">The application identifier that owns this location.</param>
/// <param name="RelativePath">The path relative to the resolved location base.</param>
public sealed record LocationManifest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="LocationManifest"/> class.
    /// </summary>
    public LocationManifest()
    {
        // As with the other manifests, every string starts empty, so an object initializer only
        // needs to set the fields it knows.
        Id = string.Empty;
        Resolver = string.Empty;
        AppId = string.Empty;
        RelativePath = string.Empty;
    }

    public string Id { get; init; }

    public string Resolver { get; init; }

    public string AppId { get; init; }

    public string RelativePath { get; init; }
}

/// <summary>
/// Describes an executable or directory that may be present in a copied game tree.
/// </summary>
/// <param name="Id">The stable target identifier.</param>
/// <param name="Location">The location identifier used to resolve the target path.</param>
/// <param name="Path">The path relative to the resolved location.</param>
/// <param name="Mode">The target mode: transform, create or delete.</param>
/// <param name="Required">Whether the target is required.</param>
/// <param name="AcceptedSha256">The SHA-256 digests accepted for this target.</param>
public sealed record TargetManifest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="TargetManifest"/> class.
    /// </summary>
    public TargetManifest()
    {
        Id = string.Empty;
        Location = string.Empty;
        Path = string.Empty;
        Mode = string.Empty;
        // An omitted Required flag means required; a plain bool would default to false and leave
        // every unflagged target optional.
        Required = true;
        // Starts as an empty array rather than null, so callers can enumerate the digests without
        // a null check when none are given.
        AcceptedSha256 = Array.Empty<string>();
    }

    public string Id { get; init; }

    public string Location { get; init; }

    public string Path { get; init; }

    public string Mode { get; init; }

    public bool Required { get; init; }

    /// <summary>
    /// Record equality compares this list by reference, so two targets holding the same digests in
    /// different list instances are not equal.
    /// </summary>
    public IReadOnlyList<string> AcceptedSha256 { get; init; }
}

/// <summary>
/// Tells a project-owned executor how to receive and complete an execution.
/// </summary>
/// <param name="ProtocolVersion">The supported execution-control protocol version.</param>
/// <param name="EntryPoint">The entry point to invoke.</param>
/// <param name="Runtime">The runtime required by the entry point.</param>
public sealed record ExecutorManifest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="ExecutorManifest"/> class.
    /// </summary>
    public ExecutorManifest()
    {
        ProtocolVersion = string.Empty;
        EntryPoint = string.Empty;
        Runtime = string.Empty;
    }

    public string ProtocolVersion { get; init; }

    public string EntryPoint { get; init; }

    public string Runtime { get; init; }
}

/// <summary>
/// Describes the runtime required by an executor.
/// </summary>
/// <param name="Id">The stable runtime requirement identifier.</param>
/// <param name="Kind">The runtime kind.</param>
/// <param name="Version">The minimum runtime version.</param>
/// <param name="Architecture">The supported architecture.</param>
/// <param name="Scope">The scope in which the runtime must be available.</param>
/// <param name="Acquisition">The approved acquisition or resolution method.</param>
public sealed record RuntimeManifest
{
    /// <summary>
    /// Initializes a new instance of the <see cref="RuntimeManifest"/> class.
    /// </summary>
    public RuntimeManifest()
    {
        Id = string.Empty;
        Kind = string.Empty;
        Version = string.Empty;
        Architecture = string.Empty;
        Scope = string.Empty;
        Acquisition = string.Empty;
    }

    public string Id { get; init; }

    public string Kind { get; init; }

    public string Version { get; init; }

    public string Architecture { get; init; }

    public string Scope { get; init; }

    public string Acquisition { get; init; }
}

/// <summary>
/// Declares capabilities required from the project-owned executor.
/// Foundry itself defaults to no network, no elevation, and no process termination.
/// </summary>
/// <param name="Network">Whether the executor requires network access.</param>
/// <param name="Elevation">Whether the executor requires elevation.</param>
/// <param name="StopProcesses">Whether the executor may initiate process termination.</param>
public sealed record CapabilityManifest
{
    /// <summary>
    /// These flags keep the bool default of false, so each capability stays off unless a manifest
    /// sets it to true.
    /// </summary>
    public bool Network { get; init; }

    public bool Elevation { get; init; }

    public bool StopProcesses { get; init; }
}
