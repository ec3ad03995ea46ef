namespace VelteDor.Foundry.Core.Mutations;

public sealed record AobHackDefinition(
    string Title,
    IReadOnlyList<AobHackMutation> Mutations);

public sealed record AobHackMutation(
    string MutationId,
    string SearchPattern,
    string ReplacementPattern,
    AobMatchPolicy MatchPolicy = AobMatchPolicy.ExactlyOne,
    int MaximumMatches = 64);

/// <summary>
/// Before holds bytes expected at Offset; After holds bytes written there.
/// </summary>
public sealed record AobHackWrite(
    string MutationId,
    int MutationIndex,
    int Offset,
    byte[] Before,
    byte[] After);
