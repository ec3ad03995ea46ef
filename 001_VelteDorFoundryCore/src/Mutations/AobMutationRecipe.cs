namespace VelteDor.Foundry.Core.Mutations;

/// <summary>
/// The defaults demand exactly one match and cap matches at 64.
/// </summary>
public sealed record AobMutationRecipe(
    string Title,
    string SearchPattern,
    string ReplacementPattern,
    AobMatchPolicy MatchPolicy = AobMatchPolicy.ExactlyOne,
    int MaximumMatches = 64);
