namespace Galnenex.Agent.Execution.Vision;

/// <summary>
/// Element location in screen pixels, with its centre as the natural tap point.
/// </summary>
public sealed record ImageMatch(int X, int Y, int Width, int Height, double Score)
{
    /// <summary>
    /// The horizontal centre of the match, using floor division.
    /// </summary>
    public int CenterX => X + Width / 2;

    /// <summary>See <see cref="CenterX"/>.</summary>
    public int CenterY => Y + Height / 2;
}
