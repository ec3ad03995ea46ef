namespace VelteDor.Foundry.Core.Mutations;

internal static class AobWriteConflictValidator
{
    public static void RejectOverlaps(IEnumerable<(int Offset, int Length, string Source)> ranges)
    {
        // After sorting by offset, any overlap shows up between neighbours, so one pass suffices.
        // Ranges that only touch, such as 0..4 then 4, are allowed.
        var ordered = ranges.OrderBy(range => range.Offset).ThenBy(range => range.Length).ToArray();
        for (var index = 1; index < ordered.Length; index++)
        {
            var previous = ordered[index - 1];
            var range = ordered[index];
            if (range.Offset < previous.Offset + previous.Length)
            {
                throw new AobValidationException($"Planned writes overlap: {previous.Source} at 0x{previous.Offset:X} and {range.Source} at 0x{range.Offset:X}.");
            }
        }
    }
}
