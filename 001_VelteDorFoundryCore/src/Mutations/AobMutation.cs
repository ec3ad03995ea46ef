namespace VelteDor.Foundry.Core.Mutations;

/// <summary>
/// One planned write: Before holds the bytes seen at Offset when the plan was made and After the
/// bytes that replace them. Both have the replacement pattern's length.
/// </summary>
public sealed record AobMutationWrite(int Offset, byte[] Before, byte[] After);

public sealed class AobMutationPlan
{
    internal AobMutationPlan(AobMutationRecipe recipe, IReadOnlyList<AobMutationWrite> writes)
    {
        Recipe = recipe;
        Writes = writes;
    }

    public AobMutationRecipe Recipe { get; }

    public IReadOnlyList<AobMutationWrite> Writes { get; }

    /// <summary>
    /// Returns a patched copy and leaves input untouched. A write is copied only after its Before
    /// bytes match input, so a plan applies only to data unchanged at those offsets. On any
    /// mismatch nothing is returned.
    /// </summary>
    public byte[] Apply(ReadOnlySpan<byte> input)
    {
        var output = input.ToArray();
        foreach (var write in Writes)
        {
            // The bounds are tested before Slice so that shorter input gets the stale-plan error
            // rather than an ArgumentOutOfRangeException.
            if (write.Offset < 0 ||
                write.Offset + write.Before.Length > input.Length ||
                !input.Slice(write.Offset, write.Before.Length).SequenceEqual(write.Before))
            {
                throw new InvalidOperationException($"The bytes at offset 0x{write.Offset:X} changed after this plan was created.");
            }
            write.After.CopyTo(output, write.Offset);
        }
        return output;
    }
}

public static class AobMutationPlanner
{
    public static AobMutationPlan Create(AobMutationRecipe recipe, ReadOnlySpan<byte> input)
    {
        ArgumentNullException.ThrowIfNull(recipe);
        // A null title becomes empty and is rejected below.
        var title = recipe.Title?.Trim() ?? string.Empty;
        if (title.Length is < 1 or > 60)
        {
            throw new AobValidationException("Title must contain between 1 and 60 characters.");
        }
        if (recipe.MaximumMatches is < 1 or > 64)
        {
            throw new AobValidationException("Maximum matches must be between 1 and 64.");
        }

        var search = AobPattern.Parse(recipe.SearchPattern, "Search pattern");
        var replacement = AobPattern.Parse(recipe.ReplacementPattern, "Replacement pattern");
        if (search.Length < 3 || search.ConcreteByteCount < 3)
        {
            throw new AobValidationException("Search pattern must contain at least three concrete bytes.");
        }
        if (replacement.Length > search.Length)
        {
            throw new AobValidationException("Replacement pattern cannot be longer than the search pattern.");
        }

        // Asks for one more match than allowed so that too many matches can be told apart from
        // exactly the limit. For example, a limit of 64 stops the scan at 65.
        var matches = AobScanner.FindOffsets(input, search, recipe.MaximumMatches + 1);
        if (matches.Count == 0)
        {
            throw new AobValidationException("Search pattern was not found.");
        }
        if (matches.Count > recipe.MaximumMatches)
        {
            throw new AobValidationException($"Search pattern matched more than the allowed {recipe.MaximumMatches} locations.");
        }
        if (recipe.MatchPolicy == AobMatchPolicy.ExactlyOne && matches.Count != 1)
        {
            throw new AobValidationException($"Search pattern matched {matches.Count} locations; this recipe requires exactly one.");
        }

        var writes = new List<AobMutationWrite>(matches.Count);
        foreach (var offset in matches)
        {
            // Only the first replacement.Length bytes of each match are captured. The replacement
            // is never longer than the search pattern, so the slice stays inside the match.
            var before = input.Slice(offset, replacement.Length).ToArray();
            // Starts from a copy so that wildcard positions in the replacement keep the original
            // byte.
            var after = before.ToArray();
            for (var patternIndex = 0; patternIndex < replacement.Length; patternIndex++)
            {
                var value = replacement.Bytes[patternIndex];
                if (!value.IsWildcard)
                {
                    after[patternIndex] = value.Value;
                }
            }
            writes.Add(new AobMutationWrite(offset, before, after));
        }

        // Matches may overlap, for example "AA AA AA" in four AA bytes matches at 0 and 1. Only
        // the written ranges are compared, so a short replacement can let overlapping matches
        // pass.
        AobWriteConflictValidator.RejectOverlaps(
            writes.Select((write, index) => (write.Offset, write.After.Length, $"match {index + 1}")));

        // The stored recipe carries the trimmed title.
        return new AobMutationPlan(recipe with { Title = title }, writes.AsReadOnly());
    }
}
