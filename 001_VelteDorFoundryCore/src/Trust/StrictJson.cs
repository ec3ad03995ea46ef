using System.Text.Json;

namespace VelteDor.Foundry.Core.Trust;

/// <summary>
/// The JSON serializer keeps the last of two properties with the same name, so a duplicated key
/// could hide a second value from anyone reading the file. Documents are checked here before they
/// are deserialized.
/// </summary>
public static class StrictJson
{
    /// <summary>
    /// Throws InvalidDataException, naming the description, when any object at any depth holds the
    /// same property name twice. Names are compared ordinally after unescaping.
    /// </summary>
    public static void RequireNoDuplicateProperties(ReadOnlySpan<byte> json, string description)
    {
        var reader = new Utf8JsonReader(json);
        // One set of names per open object. A property name always belongs to the innermost open
        // object, so arrays need no entry of their own.
        var openObjects = new Stack<HashSet<string>>();
        while (reader.Read())
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.StartObject:
                    openObjects.Push(new HashSet<string>(StringComparer.Ordinal));
                    break;
                case JsonTokenType.EndObject:
                    _ = openObjects.Pop();
                    break;
                case JsonTokenType.PropertyName:
                    var name = reader.GetString()!;
                    if (!openObjects.Peek().Add(name))
                        throw new InvalidDataException($"The {description} contains duplicate property '{name}'.");
                    break;
            }
        }
    }
}
