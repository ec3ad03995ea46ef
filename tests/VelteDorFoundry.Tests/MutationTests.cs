/*
 * Covers byte-pattern scanning and patch planning over a fixed 14-byte buffer. Patterns are
 * space-separated hex with ?? wildcards, and scanning reports every matching offset, overlapping
 * ones included. AobMutationPlanner turns one recipe into a plan, while AobHackPlanner does so for
 * a set of named mutations. A plan is built against one buffer, and Apply returns a patched copy
 * while refusing input that differs from the planned buffer. Failure cases check that invalid
 * patterns, wrong match counts, overlapping writes and duplicate IDs are refused with messages
 * naming the reason.
 */
using VelteDor.Foundry.Core.Mutations;

namespace VelteDorFoundry.Tests;

public sealed class MutationTests
{
    private static readonly byte[] Data = [0x10, 0xAA, 0x20, 0x90, 0x90, 0xAA, 0xAA, 0xAA, 0xAA, 0x10, 0x77, 0x20, 0x90, 0x90];

    [Fact]
    public void FindOffsetsReportsWildcardAndOverlappingMatches()
    {
        // Matches at 0 (10 AA 20 90 90) and 9 (10 77 20 90 90); the wildcard accepts both AA and
        // 77.
        Assert.Equal([0, 9], AobScanner.FindOffsets(Data, AobPattern.Parse("10 ?? 20 90 90")));
        // Bytes 5 through 8 are four AA, so the three-byte pattern matches at both 5 and 6.
        Assert.Equal([5, 6], AobScanner.FindOffsets(Data, AobPattern.Parse("AA AA AA")));
    }

    [Fact]
    public void AllMatchesRecipePatchesEveryMatchAndKeepsWildcardBytes()
    {
        // The padded title shows that the planner trims it.
        var recipe = new AobMutationRecipe("  Patch both  ", "10 ?? 20 90 90", "EB ?? 20 00", AobMatchPolicy.AllMatches);

        var plan = AobMutationPlanner.Create(recipe, Data);
        var output = plan.Apply(Data);

        Assert.Equal("Patch both", plan.Recipe.Title);
        // A ?? in the replacement keeps the byte already there (AA at 1, 77 at 10); the four-byte
        // replacement leaves the fifth matched byte alone.
        Assert.Equal([0xEB, 0xAA, 0x20, 0x00], output[0..4]);
        Assert.Equal([0xEB, 0x77, 0x20, 0x00], output[9..13]);
        // Apply writes to a copy, leaving the source buffer unchanged.
        Assert.Equal(0x10, Data[0]);
    }

    [Fact]
    public void HackAppliesEveryMutation()
    {
        // "first" matches only at 0 and writes 11 there; "second" matches AA 10 77 at 8, keeping
        // AA at 8 and zeroing offsets 9 and 10.
        var hack = new AobHackDefinition("Two patches",
        [
            new AobHackMutation("first", "10 AA 20", "11"),
            new AobHackMutation("second", "AA 10 77", "?? 00 00")
        ]);

        var output = AobHackPlanner.Create(hack, Data).Apply(Data);

        Assert.Equal([0x11, 0xAA, 0x20, 0x90, 0x90, 0xAA, 0xAA, 0xAA, 0xAA, 0x00, 0x00, 0x20, 0x90, 0x90], output);
    }

    [Theory]
    [InlineData("10 ZZ 20")]
    [InlineData("10 A 20")]
    [InlineData("10 ?? ?? 20")]
    public void InvalidOrTooVaguePatternsAreRefused(string pattern)
    {
        // ZZ is not hex and A has one digit; whether Parse or FindOffsets throws, the same
        // exception type is expected.
        Assert.Throws<AobValidationException>(() => AobScanner.FindOffsets(Data, AobPattern.Parse(pattern)));
    }

    [Theory]
    [InlineData("20 90 90", "00 00 00 00", AobMatchPolicy.AllMatches, 64, "longer")]
    [InlineData("12 34 56", "00", AobMatchPolicy.AllMatches, 64, "not found")]
    [InlineData("20 90 90", "00", AobMatchPolicy.ExactlyOne, 64, "exactly one")]
    [InlineData("20 90 90", "00", AobMatchPolicy.AllMatches, 1, "more than the allowed 1")]
    [InlineData("AA AA AA", "00 00", AobMatchPolicy.AllMatches, 64, "overlap")]
    public void PlannerRefusesBrokenRecipes(string search, string replacement, AobMatchPolicy policy, int maximum, string reason)
    {
        // "20 90 90" matches at 2 and 11, failing ExactlyOne and a cap of 1; a four-byte
        // replacement exceeds the three-byte search; AA AA AA matches at 5 and 6, whose writes
        // would overlap.
        var recipe = new AobMutationRecipe("Recipe", search, replacement, policy, maximum);

        var exception = Assert.Throws<AobValidationException>(() => AobMutationPlanner.Create(recipe, Data));

        Assert.Contains(reason, exception.Message);
    }

    [Fact]
    public void HackRefusesOverlappingWritesAndCollidingIds()
    {
        // "90 90 AA" matches at 3 and writes 3..5, while "AA AA AA AA" matches at 5 and writes 5,
        // so both mutations write offset 5.
        var overlapping = new AobHackDefinition("Hack",
            [new AobHackMutation("a", "90 90 AA", "00 00 00"), new AobHackMutation("b", "AA AA AA AA", "01")]);
        // The IDs " a" and "a " become equal after trimming, which the planner counts as a
        // collision.
        var colliding = new AobHackDefinition("Hack",
            [new AobHackMutation(" a", "10 AA 20", "00"), new AobHackMutation("a ", "10 77 20", "00")]);

        Assert.Contains("overlap", Assert.Throws<AobValidationException>(() => AobHackPlanner.Create(overlapping, Data)).Message);
        Assert.Contains("unique", Assert.Throws<AobValidationException>(() => AobHackPlanner.Create(colliding, Data)).Message);
    }

    [Fact]
    public void ApplyRefusesInputThatChangedSincePlanning()
    {
        var recipePlan = AobMutationPlanner.Create(new AobMutationRecipe("Recipe", "10 AA 20", "00"), Data);
        var hackPlan = AobHackPlanner.Create(new AobHackDefinition("Hack", [new AobHackMutation("a", "10 AA 20", "00")]), Data);
        // ToArray copies so that the shared static Data stays intact for other tests.
        var changed = Data.ToArray();
        changed[0] = 0x11;

        Assert.Throws<InvalidOperationException>(() => recipePlan.Apply(changed));
        Assert.Throws<InvalidOperationException>(() => hackPlan.Apply(changed));
        // A refused Apply leaves the changed input untouched.
        Assert.Equal(0x11, changed[0]);
    }
}
