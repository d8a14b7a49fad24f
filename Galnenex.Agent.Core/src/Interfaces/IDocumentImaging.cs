namespace Galnenex.Agent.Core.Interfaces;

/// <summary>Reads real documents locally — PDFs rendered through PDFium, pictures through Windows OCR.</summary>
public interface IDocumentImaging
{
    /// <summary>
    /// Password is only for encrypted PDFs and may be null.
    /// </summary>
    Task<int> PageCountAsync(string path, string? password, CancellationToken cancellationToken);

    /// <summary>The selected pages as PNG, rendered at the requested resolution.</summary>
    Task<IReadOnlyList<byte[]>> RenderPagesAsync(string path, string? password, IReadOnlyList<int> pages, int dpi, CancellationToken cancellationToken);

    /// <summary>
    /// Reads text from an in-memory picture in the given OCR language.
    /// </summary>
    Task<OcrReading> ReadPictureAsync(byte[] picture, string language, CancellationToken cancellationToken);

    /// <summary>Picture → JPEG, shrunk to fit the given dimensions and byte limits — for MCP image content.</summary>
    byte[] ToJpeg(byte[] picture, int maxSide, int maxBytes);
}
