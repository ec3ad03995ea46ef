namespace VelteDor.Foundry.Core.Mutations;

public sealed class AobHackPlan
{
    internal AobHackPlan(AobHackDefinition hack, IReadOnlyList<AobHackWrite> writes)
    {
        Hack = hack;
        Writes = writes;
    }

    public AobHackDefinition Hack { get; }
    public IReadOnlyList<AobHackWrite> Writes { get; }

    /// <summary>
    /// Every write is checked before any byte is copied, so a mismatch throws without producing
    /// output and the input is never modified.
    /// </summary>
    public byte[] Apply(ReadOnlySpan<byte> input)
    {
        foreach (var write in Writes)
        {
            // An offset outside the input counts as changed bytes, not as a range error.
            if (write.Offset < 0 || write.Offset + write.Before.Length > input.Length ||
                !input.Slice(write.Offset, write.Before.Length).SequenceEqual(write.Before))
            {
                throw new InvalidOperationException($"The bytes for mutation '{write.MutationId}' at offset 0x{write.Offset:X} changed after this plan was created.");
            }
        }

        var output = input.ToArray();
        // Overlaps were rejected when the plan was made, so write order does not affect the
        // result.
        foreach (var write in Writes)
            write.After.CopyTo(output, write.Offset);
        return output;
    }
}

public static class AobHackPlanner
{
    public static AobHackPlan Create(AobHackDefinition hack, ReadOnlySpan<byte> input)
    {
        ArgumentNullException.ThrowIfNull(hack);
        // The limit applies to the trimmed title, and the plan stores it trimmed.
        if (string.IsNullOrWhiteSpace(hack.Title) || hack.Title.Trim().Length > 60)
            throw new AobValidationException("Hack title must contain between 1 and 60 characters.");
        if (hack.Mutations is null || hack.Mutations.Count is < 1 or > 256)
            throw new AobValidationException("A hack must contain between 1 and 256 ordered mutations.");

        var identifiers = new HashSet<string>(StringComparer.Ordinal);
        var writes = new List<AobHackWrite>();
        for (var mutationIndex = 0; mutationIndex < hack.Mutations.Count; mutationIndex++)
        {
            var mutation = hack.Mutations[mutationIndex];
            // A null id becomes empty and is rejected. Trimming happens before the ordinal
            // uniqueness check, so " a" and "a" collide.
            var identifier = mutation.MutationId?.Trim() ?? string.Empty;
            if (identifier.Length is 0 or > 80 || !identifiers.Add(identifier))
                throw new AobValidationException("Mutation IDs must be unique and contain between 1 and 80 characters.");

            // Each mutation is planned against the same unmodified input, so later search patterns
            // never see earlier replacements.
            var plan = AobMutationPlanner.Create(new AobMutationRecipe(
                hack.Title,
                mutation.SearchPattern,
                mutation.ReplacementPattern,
                mutation.MatchPolicy,
                mutation.MaximumMatches), input);
            writes.AddRange(plan.Writes.Select(write => new AobHackWrite(
                identifier, mutationIndex, write.Offset, write.Before, write.After)));
        }

        // Overlaps are checked across all mutations at once, using each write's replacement
        // length.
        AobWriteConflictValidator.RejectOverlaps(writes.Select(write =>
            (write.Offset, write.After.Length, "mutation '" + write.MutationId + "'")));
        // Copying Mutations to an array means later changes to the caller's list do not alter the
        // plan.
        return new AobHackPlan(hack with
        {
            Title = hack.Title.Trim(),
            Mutations = hack.Mutations.ToArray()
        }, writes.AsReadOnly());
    }
}
