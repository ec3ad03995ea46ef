using System.Globalization;

namespace VelteDor.Foundry.Core.Mutations;

/// <summary>
/// A parsed byte pattern in which each position is a concrete byte or a wildcard. It does not
/// change after parsing.
/// </summary>
public sealed class AobPattern
{
    private const int MaximumLength = 4096;
    private readonly AobByte[] _bytes;

    private AobPattern(AobByte[] bytes)
    {
        _bytes = bytes;
    }

    /// <summary>
    /// A read-only wrapper so that callers cannot alter the parsed bytes.
    /// </summary>
    public IReadOnlyList<AobByte> Bytes => Array.AsReadOnly(_bytes);
    public int Length => _bytes.Length;
    public int ConcreteByteCount => _bytes.Count(value => !value.IsWildcard);

    public static AobPattern Parse(string text, string fieldName = "pattern")
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new AobValidationException(fieldName + " is required.");
        }

        // A null separator splits on any whitespace, so runs of spaces, tabs or newlines count as
        // one gap.
        var tokens = text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
        if (tokens.Length > MaximumLength)
        {
            throw new AobValidationException($"{fieldName} cannot exceed {MaximumLength} bytes.");
        }

        var parsed = new AobByte[tokens.Length];
        for (var index = 0; index < tokens.Length; index++)
        {
            var token = tokens[index];
            // Four spellings are accepted for a wildcard.
            if (token is "?" or "??" or "*" or "**")
            {
                parsed[index] = AobByte.Wildcard;
                continue;
            }
            // Each byte needs exactly two hex digits. "A" and "0A0" are both rejected.
            if (token.Length != 2 ||
                !byte.TryParse(token, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
            {
                throw new AobValidationException($"{fieldName} contains invalid byte '{token}' at position {index + 1}. Use two hex digits or ??.");
            }
            parsed[index] = new AobByte(value, false);
        }

        return new AobPattern(parsed);
    }

    /// <summary>
    /// The caller must keep offset + Length within input. Beyond the span's own indexing, nothing
    /// is checked here.
    /// </summary>
    internal bool MatchesAt(ReadOnlySpan<byte> input, int offset)
    {
        for (var index = 0; index < _bytes.Length; index++)
        {
            var expected = _bytes[index];
            if (!expected.IsWildcard && input[offset + index] != expected.Value)
            {
                return false;
            }
        }
        return true;
    }

    public override string ToString() => string.Join(' ', _bytes.Select(value => value.ToString()));
}
