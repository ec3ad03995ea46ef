namespace VelteDor.Foundry.Core.Mutations;

/// <summary>
/// How many matches a recipe accepts. ExactlyOne demands a single match; AllMatches accepts any
/// count from 1 to the recipe's MaximumMatches and writes at every match.
/// </summary>
public enum AobMatchPolicy
{
    ExactlyOne,
    AllMatches
}
