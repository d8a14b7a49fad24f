namespace Galnenex.Agent.Core.Interfaces;

/// <summary>
/// Positional record: equality compares the two list fields by reference, not content, and
/// MorePictures joins equality though it is set only through an initializer. Fields is empty, not
/// null, when no form is needed.
/// </summary>
public sealed record AiRequest(
    string Action,                                 // wybór: "🔤 Wyszukaj/Wytnij", "🔍 Wyszukaj", "✂️ Wytnij", "🤖 Przetwórz", "🏷️ Kategoryzuj", "🧾 Formularz"
    string Prompt,                                 // surowy prompt użytkownika
    string Instructions,                           // instruktaż dla modelu (system prompt)
    IReadOnlyList<AiField> Fields,                 // pola do wyspecyfikowania w formularzu lub Fields = Array.Empty<AiField>() (puste)
    IReadOnlyList<string> Categories,              // dla kategoryzacji
    string Text,                                   // główny tekst do przetworzenia, 
    string Source,                                 // np. "UI5:SearchField"
    AiPicture Picture)                             // opcjonalny obrazek
{
    /// <summary>
    /// Defaults to an empty array, so callers that never set it can enumerate without a null check;
    /// Picture stays the primary image.
    /// </summary>
    public IReadOnlyList<AiPicture> MorePictures { get; init; } = Array.Empty<AiPicture>();
}   
