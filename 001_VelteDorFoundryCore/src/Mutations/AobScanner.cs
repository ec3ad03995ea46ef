namespace VelteDor.Foundry.Core.Mutations;

public static class AobScanner
{
    /// <summary>
    /// Returns ascending offsets, overlapping matches included, and stops once maximumMatches have
    /// been found.
    /// </summary>
    public static IReadOnlyList<int> FindOffsets(
        ReadOnlySpan<byte> input,
        AobPattern pattern,
        int maximumMatches = 1024)
    {
        ArgumentNullException.ThrowIfNull(pattern);
        if (maximumMatches < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maximumMatches), "Maximum matches must be positive.");
        }
        // This is public, so it repeats the planner's three-concrete-byte rule.
        if (pattern.Length < 3 || pattern.ConcreteByteCount < 3)
        {
            throw new AobValidationException("Search pattern must contain at least three concrete bytes.");
        }

        var matches = new List<int>();
        // If the input is shorter than the pattern, the loop never runs and the list is empty.
        for (var offset = 0; offset <= input.Length - pattern.Length; offset++)
        {
            if (!pattern.MatchesAt(input, offset))
            {
                continue;
            }
            matches.Add(offset);
            if (matches.Count >= maximumMatches)
            {
                break;
            }
        }
        return matches.AsReadOnly();
    }
}
