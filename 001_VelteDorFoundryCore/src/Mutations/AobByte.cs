namespace VelteDor.Foundry.Core.Mutations;

public readonly record struct AobByte(byte Value, bool IsWildcard = false)
{
    public static AobByte Wildcard { get; } = new(0, true);
    /// <summary>
    /// Pattern text: "??" for wildcards, otherwise uppercase hex like "0A".
    /// </summary>
    public override string ToString() => IsWildcard ? "??" : $"{Value:X2}";
}
