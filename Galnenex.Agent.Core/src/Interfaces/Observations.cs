// OBSERVATION SURFACE -- the agent's eyes. Nothing in this file performs an
// action; it only measures the world.

using System.Collections.Generic;

namespace Galnenex.Agent.Core.Interfaces;

/// <summary>
/// Handle defaults to 0 when no handle is supplied.
/// </summary>
public sealed record WindowInfo(
    string Title,
    string Path,
    int ProcessId,
    int X,
    int Y,
    int Width,
    int Height,
    bool IsMinimized,
    bool IsMaximized,
    long Handle = 0);

public sealed record ElementInfo(
    string Name,
    string AutomationId,
    string ClassName,
    string ControlType);

public sealed record ScreenArea(int X, int Y, int Width, int Height);

// A raw image of the screen. Comparing two of these measures how much the
// visible world changed between two moments -- the primitive under "did
// something happen after that click?".
public sealed class ScreenSnapshot(int width, int height, int[] pixels)
{
    private readonly int[] _pixels = pixels;

    public int Width { get; } = width;
    public int Height { get; } = height;

    public double DifferenceFrom(ScreenSnapshot other)
    {
        // Snapshots of different sizes count as fully changed (100) instead of being compared
        // pixel by pixel.
        if (other.Width != Width || other.Height != Height)
        {
            return 100d;
        }

        // An empty image has nothing to compare, and returning here keeps the division below from
        // dividing by zero.
        if (_pixels.Length == 0)
        {
            return 0d;
        }

        var changed = 0;
        for (var i = 0; i < _pixels.Length; i++)
        {
            if (_pixels[i] != other._pixels[i])
            {
                changed++;
            }
        }

        // The result is a percentage from 0 to 100. For example, 50 changed pixels out of 2,000
        // gives 2.5.
        return changed * 100d / _pixels.Length;
    }

    public int[] Pixels => _pixels;
}

public sealed record OcrLine(string Text, int X, int Y, int Width, int Height);

// OCR output is only a signal, never ground truth.
public sealed record OcrReading(string Text, IReadOnlyList<OcrLine> Lines);
