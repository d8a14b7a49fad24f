using System;

namespace Galnenex.Agent.Execution.Vision;

/// <summary>
/// A picture reduced to a brightness value for each pixel.
/// Looking for text does not need the colours, only where it is light and
/// where it is dark, so one brightness value per pixel is all the picture needs.
/// </summary>
public sealed class GrayImage
{
    public GrayImage(int width, int height, float[] pixels)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentException("A picture needs a width and a height");
        }

        // A pixel array of any other length would make the row arithmetic in Shrink read outside
        // the picture.
        if (pixels.Length != width * height)
        {
            throw new ArgumentException("The pixels do not fit the size");
        }

        Width = width;
        Height = height;
        Pixels = pixels;
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>The brightness of every pixel, row after row, from 0 to 255.</summary>
    public float[] Pixels { get; }

    /// <summary>
    /// Takes a picture made of blue, green, red and an unused byte — one
    /// number for each — and reduces it to the brightness of the pixel.
    /// The weighting is how much each colour contributes to what the eye
    /// takes for light, which is why green counts most.
    /// </summary>
    public static GrayImage FromBgra(int width, int height, int[] bgra)
    {
        float[] result = new float[width * height];
        for (int i = 0; i < result.Length; i++)
        {
            int p = bgra[i];
            // The packed int holds blue in the low byte, then green, then red; the top byte is
            // ignored. The weights add to 1, so white 0xFFFFFF gives 255.
            result[i] = 0.114f * (p & 0xFF) + 0.587f * ((p >> 8) & 0xFF) + 0.299f * ((p >> 16) & 0xFF);
        }

        return new GrayImage(width, height, result);
    }

    /// <summary>
    /// Makes a picture that is <paramref name="factor"/> times smaller in
    /// each direction, by taking the average brightness of every square the
    /// size of one pixel of the small picture.
    ///
    /// The average is taken over that square widened by half a square on
    /// each side. A letter thinner than a pixel then still shows in the
    /// small picture, because part of it stands in each of the pixels its
    /// squares overlap.
    /// </summary>
    public GrayImage Shrink(int factor)
    {
        if (factor <= 1)
        {
            return this;
        }

        // Integer division drops the remainder: a 103-pixel width at factor 4 gives 25 columns,
        // and the last 3 pixels only count through the widened edge.
        int resultWidth = Width / factor;
        int resultHeight = Height / factor;
        if (resultWidth == 0 || resultHeight == 0)
        {
            throw new ArgumentException($"The picture is too small to shrink {factor} times");
        }

        // The totals make it quick to take the average of any square easily.
        int totalWidth = Width + 1;
        // Summed-area table with an extra zero row and column, so a lookup at index 0 needs no
        // bounds check.
        double[] totals = new double[totalWidth * (Height + 1)];
        for (int y = 0; y < Height; y++)
        {
            double running = 0;
            for (int x = 0; x < Width; x++)
            {
                running += Pixels[y * Width + x];
                // Each cell is the sum of every pixel above and to the left: the row's running sum
                // plus the cell one row up.
                totals[(y + 1) * totalWidth + x + 1] = totals[y * totalWidth + x + 1] + running;
            }
        }

        float[] result = new float[resultWidth * resultHeight];
        // For factor 4, reach is 2, so a square covers 8 pixels across instead of 4; at the edges
        // it is clipped to the picture.
        int reach = factor / 2;
        for (int y = 0; y < resultHeight; y++)
        {
            int top = Math.Max(0, y * factor - reach);
            int bottom = Math.Min(Height, y * factor + factor + reach);
            for (int x = 0; x < resultWidth; x++)
            {
                int left = Math.Max(0, x * factor - reach);
                int right = Math.Min(Width, x * factor + factor + reach);

                double sum = totals[bottom * totalWidth + right] - totals[top * totalWidth + right]
                           - totals[bottom * totalWidth + left] + totals[top * totalWidth + left];
                // The divisor is the clipped area, so edge pixels are still averages, not sums
                // over fewer pixels.
                result[y * resultWidth + x] = (float)(sum / ((bottom - top) * (right - left)));
            }
        }

        return new GrayImage(resultWidth, resultHeight, result);
    }
}
