using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Galnenex.Agent.Core.Interfaces;
using Windows.Foundation;
using Windows.Globalization;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using OcrLine = Galnenex.Agent.Core.Interfaces.OcrLine;
using BitmapData = System.Drawing.Imaging.BitmapData;
using GdiBitmap = System.Drawing.Bitmap;
using GdiImage = System.Drawing.Image;
using GdiImageLockMode = System.Drawing.Imaging.ImageLockMode;
using GdiInterpolationMode = System.Drawing.Drawing2D.InterpolationMode;
using GdiPixelFormat = System.Drawing.Imaging.PixelFormat;
using GdiGraphics = System.Drawing.Graphics;
using GdiRectangle = System.Drawing.Rectangle;

namespace Galnenex.Agent.Automation.Desktop;

/// <summary>
/// Text reader on Windows.Media.Ocr — the optical character recognition that is built into Windows itself, so nothing is shipped or downloaded. It needs at least one OCR language installed on the machine.
/// </summary>
public sealed class WindowsOcr : IOcrEngine
{
    /// <summary>The language tags Windows recognises — empty until at least one OCR language is installed.</summary>
    public IReadOnlyList<string> Languages => OcrEngine.AvailableRecognizerLanguages.Select(language => language.LanguageTag).ToList();

    public async Task<OcrReading> ReadAsync(ScreenSnapshot picture, string? language, CancellationToken cancellationToken)
    {
        // An empty picture returns an empty reading without creating an engine. This means the
        // language is not checked at all in that case.
        if (picture.Width <= 0 || picture.Height <= 0)
        {
            return new OcrReading(string.Empty, Array.Empty<OcrLine>());
        }

        using var bitmap = new GdiBitmap(picture.Width, picture.Height, GdiPixelFormat.Format32bppArgb);
        var data = bitmap.LockBits(new GdiRectangle(0, 0, picture.Width, picture.Height), GdiImageLockMode.WriteOnly, GdiPixelFormat.Format32bppArgb);
        try
        {
            // Row by row, because the bitmap may carry more bytes per row than the picture does.
            for (var row = 0; row < picture.Height; row++)
            {
                // Each element of Pixels is one whole pixel, stored row after row with no padding,
                // so a row starts at row * Width and is Width elements long. Only the destination
                // offset uses Stride.
                Marshal.Copy(picture.Pixels, row * picture.Width, data.Scan0 + (row * data.Stride), picture.Width);
            }
        }
        finally
        {
            // The bitmap must be unlocked before recognition, because ToSoftwareBitmap locks it
            // again.
            bitmap.UnlockBits(data);
        }

        return await RecognizeAsync(bitmap, language, cancellationToken);
    }

    public async Task<OcrReading> ReadFileAsync(string path, string? language, CancellationToken cancellationToken)
    {
        if (!File.Exists(path))
        {
            throw new FileNotFoundException($"Picture not found: {path}", path);
        }

        using var original = GdiImage.FromFile(path);
        // Copying into a new Bitmap turns any file format into something LockBits can read as
        // 32bpp ARGB.
        using var bitmap = new GdiBitmap(original);
        return await RecognizeAsync(bitmap, language, cancellationToken);
    }

    public async Task<OcrReading> ReadPictureAsync(byte[] picture, string? language, CancellationToken cancellationToken)
    {
        using var stream = new MemoryStream(picture);
        using var original = GdiImage.FromStream(stream);
        // The stream stays open for the whole method, because the image can still need it while
        // the copy is made.
        using var bitmap = new GdiBitmap(original);
        return await RecognizeAsync(bitmap, language, cancellationToken);
    }

    /// <summary>The recogniser for a tag such as "en-US" — or, given none, the engine for the user's profile languages, else the first one installed.</summary>
    private static OcrEngine CreateEngine(string? language)
    {
        if (string.IsNullOrWhiteSpace(language))
        {
            // The profile languages are tried first. After that, the first installed language
            // whose engine can be created is used. The method throws only when neither step gives
            // an engine.
            return OcrEngine.TryCreateFromUserProfileLanguages()
                ?? OcrEngine.AvailableRecognizerLanguages.Select(OcrEngine.TryCreateFromLanguage).FirstOrDefault(engine => engine is not null)
                ?? throw new InvalidOperationException("No OCR language is installed on this machine. Add one under Settings → Time & language → Language (with the 'Optical character recognition' feature)");
        }

        // The tag is checked for its form before matching, so a malformed value gets a clearer
        // error than "not installed".
        if (!Windows.Globalization.Language.IsWellFormed(language))
        {
            throw new ArgumentException($"'{language}' is not a language tag (use e.g. en, en-US, tr, de)");
        }

        // A bare "en" is accepted for "en-US"/"en-GB" …
        var match = OcrEngine.AvailableRecognizerLanguages.FirstOrDefault(candidate =>
            candidate.LanguageTag.Equals(language, StringComparison.OrdinalIgnoreCase)
            || candidate.LanguageTag.StartsWith(language + "-", StringComparison.OrdinalIgnoreCase));

        // TryCreateFromLanguage can return null, so an unusable match produces the same error as
        // no match at all.
        var engine = match is null ? null : OcrEngine.TryCreateFromLanguage(match);
        return engine
            ?? throw new InvalidOperationException($"OCR language '{language}' is not installed on this machine. Installed: {string.Join(", ", OcrEngine.AvailableRecognizerLanguages.Select(candidate => candidate.LanguageTag))}");
    }

    private static async Task<OcrReading> RecognizeAsync(GdiBitmap original, string? language, CancellationToken cancellationToken)
    {
        var engine = CreateEngine(language);
        var maximum = (int)OcrEngine.MaxImageDimension;

        // Windows.Media.Ocr turns away anything larger than MaxImageDimension — so a very large window is reduced by its longest side, with the ratio remembered so the lines end up back in the space they came from.
        var scale = Math.Min(1d, maximum / (double)Math.Max(original.Width, original.Height));
        // If a picture is too large for the engine, it is shrunk along its longest side. For
        // example, with a maximum of 4000, an 8000×2000 picture gets a scale of 0.5 and is read at
        // 4000×1000.
        GdiBitmap? scaled = scale < 1d ? Resize(original, (int)(original.Width * scale), (int)(original.Height * scale)) : null;

        try
        {
            using var softwareBitmap = ToSoftwareBitmap(scaled ?? original);
            // Checking for cancellation before the await means a call that is already cancelled
            // never starts a recognition.
            cancellationToken.ThrowIfCancellationRequested();
            var result = await engine.RecognizeAsync(softwareBitmap).AsTask(cancellationToken);

            var lines = result.Lines.Select(line =>
            {
                var words = line.Words.ToList();
                var left = words.Min(word => word.BoundingRect.X);
                var top = words.Min(word => word.BoundingRect.Y);
                var right = words.Max(word => word.BoundingRect.X + word.BoundingRect.Width);
                var bottom = words.Max(word => word.BoundingRect.Y + word.BoundingRect.Height);

                // Dividing by the scale puts each box back into the original picture's space. At a
                // scale of 0.5, a word found at x=100 is reported at x=200. At a scale of 1, the
                // values pass through unchanged apart from rounding.
                return new OcrLine(line.Text, (int)Math.Round(left / scale), (int)Math.Round(top / scale), (int)Math.Round((right - left) / scale), (int)Math.Round((bottom - top) / scale));
            }).ToList();

            // The lines are joined in the order the engine returns them, one per line of text.
            return new OcrReading(string.Join(Environment.NewLine, lines.Select(line => line.Text)), lines);
        }
        finally
        {
            // Only the shrunk copy is disposed here. The original bitmap belongs to the caller,
            // who disposes it.
            scaled?.Dispose();
        }
    }

    /// <summary>Windows.Media.Ocr reads SoftwareBitmap in Bgra8 — which is how a 32bpp ARGB bitmap lies in memory, with the alpha in the top byte.</summary>
    private static SoftwareBitmap ToSoftwareBitmap(GdiBitmap bitmap)
    {
        var whole = new GdiRectangle(0, 0, bitmap.Width, bitmap.Height);
        var data = bitmap.LockBits(whole, GdiImageLockMode.ReadOnly, GdiPixelFormat.Format32bppArgb);
        try
        {
            // The buffer holds whole strides, including any padding. Padded rows are trimmed
            // further down.
            var bytes = new byte[data.Stride * bitmap.Height];
            Marshal.Copy(data.Scan0, bytes, 0, bytes.Length);

            // SoftwareBitmap copies the buffer, so the bitmap can be unlocked as soon as we leave.
            if (data.Stride == bitmap.Width * 4)
            {
                return SoftwareBitmap.CreateCopyFromBuffer(bytes.AsBuffer(), BitmapPixelFormat.Bgra8, bitmap.Width, bitmap.Height, BitmapAlphaMode.Ignore);
            }

            // Some bitmaps pad the end of each row, so only the pixels of each row are copied, back to back.
            var rows = new byte[(bitmap.Width * 4) * bitmap.Height];
            for (var row = 0; row < bitmap.Height; row++)
            {
                Buffer.BlockCopy(bytes, row * data.Stride, rows, row * bitmap.Width * 4, bitmap.Width * 4);
            }

            return SoftwareBitmap.CreateCopyFromBuffer(rows.AsBuffer(), BitmapPixelFormat.Bgra8, bitmap.Width, bitmap.Height, BitmapAlphaMode.Ignore);
        }
        finally
        {
            bitmap.UnlockBits(data);
        }
    }

    private static GdiBitmap Resize(GdiBitmap source, int width, int height)
    {
        // On a very thin picture, scaling can round one side down to zero. For example, 20000×1 at
        // a scale of 0.5 would be 10000×0, so each side is kept at least 1 pixel.
        var target = new GdiBitmap(Math.Max(1, width), Math.Max(1, height), GdiPixelFormat.Format32bppArgb);
        using var graphics = GdiGraphics.FromImage(target);
        graphics.InterpolationMode = GdiInterpolationMode.HighQualityBicubic;
        graphics.DrawImage(source, 0, 0, target.Width, target.Height);
        return target;
    }
}
