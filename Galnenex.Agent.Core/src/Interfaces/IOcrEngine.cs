/*
 * Reads text from a screen snapshot or a file path in a chosen language, and exposes its language
 * list.
 */
namespace Galnenex.Agent.Core.Interfaces;

public interface IOcrEngine
{
    IReadOnlyList<string> Languages { get; }

    Task<OcrReading> ReadAsync(ScreenSnapshot picture, string language, CancellationToken cancellationToken);

    Task<OcrReading> ReadFileAsync(string path, string language, CancellationToken cancellationToken);
}
