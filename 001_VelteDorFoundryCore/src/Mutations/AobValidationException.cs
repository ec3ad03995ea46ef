namespace VelteDor.Foundry.Core.Mutations;

/// <summary>
/// Raised for rejected patterns, recipes, match counts and overlapping writes.
/// </summary>
public sealed class AobValidationException : Exception
{
    public AobValidationException(string message) : base(message) { }
}
