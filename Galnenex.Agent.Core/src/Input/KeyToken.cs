namespace Galnenex.Agent.Core.Input;

/// <summary>One unit of a keystroke sequence.</summary>
/// <param name="Text"> Typed character by character; never pressed as keys.</param>
/// <param name="Key"> A key (or, empty, just modifiers held down).</param>
/// <param name="Modifiers"> Held while Key is pressed.</param>
public sealed record KeyToken(string? Text, string? Key, IReadOnlyList<string> Modifiers)
{
    /// <summary>
    /// Holds text only, with no key and no modifiers.
    /// </summary>
    public static KeyToken OfText(string text) => new(text, null, Array.Empty<string>());

    /// <summary>
    /// Holds a key plus held modifiers, with no text.
    /// </summary>
    public static KeyToken OfKey(string key, IReadOnlyList<string> modifiers) => new(null, key, modifiers);
}
