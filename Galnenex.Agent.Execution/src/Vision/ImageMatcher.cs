using System;
using System.Collections.Generic;
using System.Linq;

namespace Galnenex.Agent.Execution.Vision;

/// <summary>
/// Locates a small image (a template) inside a larger one with zero-mean normalised
/// cross correlation, which is insensitive to uniform brightness and contrast shifts
/// because the needle is mean-centred and each window is normalised by its own variance.
///
/// <para>
/// Window sums and sums of squares are read in constant time from integral images built
/// once per haystack, so only the inner product with the centred needle is computed per
/// placement.
/// </para>
///
/// <para>
/// Large needles are searched on two levels: a coarse pass on shrunk copies picks a
/// handful of well-separated candidate positions, then a full-resolution pass refines
/// each inside a small window around it.
/// </para>
/// </summary>
public static class ImageMatcher
{
    /// <summary>
    /// How many well-separated positions the coarse pass hands to the fine pass to refine.
    /// Repeated elements can score close to the true peak, so more than one is refined.
    /// </summary>
    private const int Candidates = 16;

    /// <summary>
    /// Finds <paramref name="needle"/> inside <paramref name="haystack"/>, or returns
    /// <see langword="null"/> if nothing reaches <paramref name="minScore"/>.
    /// </summary>
    public static ImageMatch? FindBest(GrayImage haystack, GrayImage needle, double minScore)
    {
        // The shrink factor is chosen from the needle's size. Needles too small to shrink are
        // searched exhaustively at full resolution.
        ImageMatch? match = Find(haystack, needle, ShrinkFactor(needle));

        // A coarse pass that found nothing good enough has not proven absence, so a
        // needle shrunk by four gets a second, finer pass.
        if (match == null || match.Score < minScore)
        {
            // Only factor 4 is retried at 2. Factor 2 has no finer shrunk level before a full
            // search.
            if (ShrinkFactor(needle) == 4)
            {
                var finer = Find(haystack, needle, 2);

                if (finer != null && (match == null || finer.Score > match.Score))
                {
                    match = finer;
                }
            }
        }

        // Written negated so that a NaN score or a NaN minScore is rejected rather than returned.
        if (match == null || !(match.Score >= minScore))
        {
            return null;
        }

        return match;
    }

    /// <summary>
    /// Finds the best position in <paramref name="haystack"/> for <paramref name="needle"/>,
    /// whatever its score.
    /// </summary>
    public static ImageMatch? Find(GrayImage haystack, GrayImage needle)
    {
        // No score threshold is applied, so a result is returned whenever the needle fits.
        return Find(haystack, needle, ShrinkFactor(needle));
    }

    private static ImageMatch? Find(GrayImage haystack, GrayImage needle, int factor)
    {
        // This also keeps every later window range non-negative. A needle larger than the haystack
        // has no placement.
        if (needle.Width > haystack.Width || needle.Height > haystack.Height)
        {
            return null;
        }

        if (factor == 1)
        {
            return Search(
                haystack,
                needle,
                0,
                0,
                haystack.Width - needle.Width,
                haystack.Height - needle.Height);
        }

        var coarseHaystack = haystack.Shrink(factor);
        var coarseNeedle = needle.Shrink(factor);

        // Candidates closer than half the coarse needle are treated as the same place.
        var candidates = PickCandidates(coarseHaystack, coarseNeedle, Candidates,
            Math.Max(1, Math.Min(coarseNeedle.Width, coarseNeedle.Height) / 2));

        ImageMatch? best = null;

        foreach (var (cx, cy) in candidates)
        {
            // A coarse position cx maps back to cx * factor, and the fine search covers two coarse
            // pixels either side. For example, factor 4 and cx = 10 search x from 32 to 48,
            // clipped to valid placements.
            var margin = factor * 2;

            var match = Search(
                haystack,
                needle,
                Math.Max(0, cx * factor - margin),
                Math.Max(0, cy * factor - margin),
                Math.Min(haystack.Width - needle.Width, cx * factor + margin),
                Math.Min(haystack.Height - needle.Height, cy * factor + margin));

            if (match != null && (best == null || match.Score > best.Score))
            {
                best = match;
            }
        }

        return best;
    }

    private static int ShrinkFactor(GrayImage needle)
    {
        // Coarser than this and there are too few pixels left to tell one position from another.
        foreach (var factor in new[] { 4, 2 })
        {
            // The long cast keeps the product from overflowing on huge needles. For example, a
            // 30x20 needle fails at 4 (7x5) and gets factor 2 (15x10 = 150).
            if (needle.Width / factor >= 6 &&
                needle.Height / factor >= 6 &&
                (long)needle.Width / factor * (needle.Height / factor) >= 48)
            {
                return factor;
            }
        }

        return 1;
    }

    private static List<(int X, int Y)> PickCandidates(
        GrayImage haystack,
        GrayImage needle,
        int count,
        int spacing)
    {
        var scores = Scores(haystack, needle, 0, 0, haystack.Width - needle.Width, haystack.Height - needle.Height);
        var width = haystack.Width - needle.Width + 1;

        // OrderByDescending is stable, so equal scores keep row-major order.
        var order = Enumerable.Range(0, scores.Length)
            .OrderByDescending(index => scores[index]);

        var picked = new List<(int, int)>(count);

        foreach (var index in order)
        {
            // Scores are row-major over all placements, which are width wide.
            var x = index % width;
            var y = index / width;

            // A position that differs by less than the spacing is just the same basin seen twice.
            if (picked.Any(p => Math.Abs(p.Item1 - x) < spacing && Math.Abs(p.Item2 - y) < spacing))
            {
                continue;
            }

            picked.Add((x, y));

            // Fewer than count candidates are returned when the coarse image holds fewer separated
            // positions.
            if (picked.Count == count)
            {
                break;
            }
        }

        // Picks are in descending score order, best first.
        return picked;
    }

    private static ImageMatch? Search(
        GrayImage haystack,
        GrayImage needle,
        int left,
        int top,
        int right,
        int bottom)
    {
        if (right < left || bottom < top)
        {
            // An empty window after clipping yields no match instead of an empty score array.
            return null;
        }

        var scores = Scores(haystack, needle, left, top, right, bottom);
        var width = right - left + 1;

        var best = 0;

        // A strict comparison keeps the first maximum, so ties resolve to the top-most, then
        // left-most placement.
        for (var i = 1; i < scores.Length; i++)
        {
            if (scores[i] > scores[best])
            {
                best = i;
            }
        }

        // Negative correlations are reported as zero, so Score always lies in [0, 1].
        return new ImageMatch(
            left + best % width,
            top + best / width,
            needle.Width,
            needle.Height,
            Math.Clamp(scores[best], 0, 1));
    }

    /// <summary>
    /// Zero-normalised cross correlation for every placement of the needle in the window,
    /// in <c>[-1, 1]</c>, row-major over the window.
    /// </summary>
    /// <remarks>
    /// A placement where either operand has no variance has no defined correlation. If both
    /// are flat, the placement is scored by how close its brightness is to the needle's;
    /// if only one is flat, it scores zero.
    /// </remarks>
    private static double[] Scores(
        GrayImage haystack,
        GrayImage needle,
        int left,
        int top,
        int right,
        int bottom)
    {
        var n = needle.Width * needle.Height;
        var mean = needle.Pixels.Average();

        var centred = new float[n];
        var needleEnergy = 0.0;

        for (var i = 0; i < n; i++)
        {
            centred[i] = needle.Pixels[i] - mean;
            needleEnergy += centred[i] * centred[i];
        }

        var (sum, squares) = Integrals(haystack);

        var stride = haystack.Width + 1;

        // Four-corner read of a needle-sized window at (x, y). The stride is haystack width + 1
        // because of the zero border row and column.
        double WindowTotal(double[] table, int y, int x)
            => table[(y + needle.Height) * stride + x + needle.Width] - table[y * stride + x + needle.Width]
                - table[(y + needle.Height) * stride + x] + table[y * stride + x];

        var width = right - left + 1;
        var height = bottom - top + 1;

        var scores = new double[width * height];
        // The same per-pixel threshold as windows, applied to the needle's own energy.
        var flatNeedle = needleEnergy < 0.001 * n;

        // Rows of the window are independent and every read is through the two
        // read-only integral images, so the window parallelises with no merge step.
        System.Threading.Tasks.Parallel.For(0, height, row =>
        {
            var y = top + row;

            for (var column = 0; column < width; column++)
            {
                var x = left + column;

                var windowSum = WindowTotal(sum, y, x);
                // This is the sum of squared deviations (n times the variance), the same scale as
                // needleEnergy, so the 0.001 * n threshold means a per-pixel variance below 0.001.
                var variance = WindowTotal(squares, y, x) - windowSum * windowSum / n;
                var flatWindow = variance < 0.001 * n;

                double score;

                if (flatNeedle | flatWindow)
                {
                    // Two flat patches score by how close their means are. For example, window
                    // mean 100 and needle mean 120 give 1 - 20/255 ≈ 0.92.
                    score = flatNeedle & flatWindow ? 1 - Math.Abs(windowSum / n - mean) / 255 : 0;
                }
                else
                {
                    double dot = 0;

                    for (var ny = 0; ny < needle.Height; ny++)
                    {
                        var haystackRow = (y + ny) * haystack.Width + x;
                        var needleRow = ny * needle.Width;

                        for (var nx = 0; nx < needle.Width; nx++)
                        {
                            // Raw haystack pixels are enough here because the centred needle sums
                            // to zero, which cancels the window's mean out of the product.
                            dot += haystack.Pixels[haystackRow + nx] * centred[needleRow + nx];
                        }
                    }

                    // Both energies are sums over n pixels, so the ratio is the correlation in
                    // [-1, 1].
                    score = dot / Math.Sqrt(needleEnergy * variance);
                }

                scores[row * width + column] = score;
            }
        });

        return scores;
    }

    /// <summary>
    /// Integral images of the pixels and of their squares, so the mean and variance of any
    /// window are available without visiting the window's pixels again.
    /// </summary>
    /// <remarks>
    /// The first row and column stay zero, so every window read can go through the same
    /// four-corner formula without a bounds check.
    /// </remarks>
    private static (double[] Sum, double[] Squares) Integrals(GrayImage image)
    {
        var stride = image.Width + 1;

        // Doubles keep the sums of squares of large screenshots exact enough for subtracting
        // corners.
        var sum = new double[stride * (image.Height + 1)];
        var squares = new double[sum.Length];

        for (var y = 0; y < image.Height; y++)
        {
            double rowSum = 0;
            double rowSquares = 0;

            for (var x = 0; x < image.Width; x++)
            {
                double p = image.Pixels[y * image.Width + x];

                rowSum += p;
                rowSquares += p * p;

                // Each cell is the cell above plus this row's running total, giving the sum over
                // everything above and left of (x, y) inclusive.
                sum[(y + 1) * stride + x + 1] = sum[y * stride + x + 1] + rowSum;
                squares[(y + 1) * stride + x + 1] = squares[y * stride + x + 1] + rowSquares;
            }
        }

        return (sum, squares);
    }
}
