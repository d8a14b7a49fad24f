using Galnenex.Agent.Core.Interfaces;
using PDFtoImage;
using SkiaSharp;

namespace Galnenex.Agent.Automation.Desktop;

/// <summary>
/// Reads documents on the agent itself: PDF pages are drawn through PDFium (the PDFtoImage package, whose native
/// libraries come for Windows and Linux on x64 and Arm), pictures are read through <see cref="WindowsOcr"/>. A scanned
/// PDF has no text layer, so its pages have to become pictures before anything can read them.
/// </summary>
public sealed class WindowsDocumentImaging : IDocumentImaging
{
    /// <summary>Made on first use only: the OCR engine is Windows-only, and rendering and counting must not need it.</summary>
    private readonly Lazy<WindowsOcr> _ocr = new(() => new WindowsOcr());

    /// <summary>PDFium keeps global state and is not safe to call from two threads at once.</summary>
    private static readonly SemaphoreSlim Pdfium = new(1, 1);

    public async Task<int> PageCountAsync(string path, string? password, CancellationToken cancellationToken)
    {
        var pdf = await File.ReadAllBytesAsync(path, cancellationToken);
        return await WithPdfiumAsync(() => Conversion.GetPageCount(pdf, password), cancellationToken);
    }

    /// <param name="pages">Page numbers counted from 1, as a task writes them.</param>
    public async Task<IReadOnlyList<byte[]>> RenderPagesAsync(string path, string? password, IReadOnlyList<int> pages, int dpi, CancellationToken cancellationToken)
    {
        var pdf = await File.ReadAllBytesAsync(path, cancellationToken);
        // The white background stands in for paper: OCR and models read black text on a transparent page badly.
        var options = new RenderOptions(Dpi: dpi, WithAnnotations: true, BackgroundColor: SKColors.White);
        var rendered = new List<byte[]>(pages.Count);
        foreach (var page in pages)
        {
            cancellationToken.ThrowIfCancellationRequested();
            rendered.Add(await WithPdfiumAsync(() =>
            {
                using var png = new MemoryStream();
                Conversion.SavePng(png, pdf, page - 1, password, options);
                return png.ToArray();
            }, cancellationToken));
        }

        return rendered;
    }

    public Task<OcrReading> ReadPictureAsync(byte[] picture, string language, CancellationToken cancellationToken) =>
        _ocr.Value.ReadPictureAsync(picture, language, cancellationToken);

    /// <summary>
    /// Shrinks the picture until its longest side fits <paramref name="maxSide"/>, then lowers the JPEG quality and,
    /// failing that, the size again until it fits <paramref name="maxBytes"/>: a model reads a smaller page better
    /// than none.
    /// </summary>
    public byte[] ToJpeg(byte[] picture, int maxSide, int maxBytes)
    {
        // SKBitmap.Decode(byte[]) throws when no codec reads the bytes; SKCodec.Create answers null.
        using var codec = SKCodec.Create(new MemoryStream(picture));
        using var original = (codec is null ? null : SKBitmap.Decode(codec))
            ?? throw new ArgumentException("The picture is not in a format that can be read (PNG, JPEG, GIF, BMP, WEBP)");
        var scale = Math.Min(1d, maxSide / (double)Math.Max(original.Width, original.Height));
        while (true)
        {
            var width = Math.Max(1, (int)(original.Width * scale));
            var height = Math.Max(1, (int)(original.Height * scale));
            using var resized = scale < 1d
                ? original.Resize(new SKImageInfo(width, height), new SKSamplingOptions(SKCubicResampler.Mitchell))
                : original.Copy();
            using var image = SKImage.FromBitmap(resized);
            foreach (var quality in new[] { 85, 70, 55, 40 })
            {
                using var data = image.Encode(SKEncodedImageFormat.Jpeg, quality);
                if (data.Size <= maxBytes) return data.ToArray();
            }

            // Even the lowest quality is too large: a smaller page is tried; a picture of one pixel is the end.
            if (width == 1 && height == 1)
                throw new ArgumentException($"The picture cannot be made smaller than {maxBytes} bytes");
            scale *= 0.75;
        }
    }

    private static async Task<T> WithPdfiumAsync<T>(Func<T> work, CancellationToken cancellationToken)
    {
        await Pdfium.WaitAsync(cancellationToken);
        try
        {
            return await Task.Run(work, cancellationToken);
        }
        finally
        {
            Pdfium.Release();
        }
    }
}
