/*
 * Returns the index of the candidate box best placed relative to an anchor box, or -1 when none
 * qualifies. Side positions reject candidates whose centre lies past the anchor centre on the
 * wrong side, then score the rest by the edge gap plus twice the cross-axis centre offset. Any
 * other position uses straight centre distance.
 */
namespace Galnenex.Agent.Core.Interfaces;

public static class AnchorMath
{
    // Rank candidates by distance from the anchor centre while preserving the requested side and
    // vertical/horizontal lane preference.
    public static int Pick(
        AnchorPosition position,
        (double X, double Y, double Width, double Height) anchor,
        IReadOnlyList<(double X, double Y, double Width, double Height)?> candidates)
    {
        var best = -1;
        var bestDistance = double.MaxValue;
        var (ax, ay, aw, ah) = anchor;
        var anchorCenterX = ax + aw / 2;
        var anchorCenterY = ay + ah / 2;
        for (var i = 0; i < candidates.Count; i++)
        {
            // Null entries are skipped but still take up an index, so the result indexes the
            // caller's list.
            if (candidates[i] is not var (x, y, w, h))
            {
                continue;
            }

            var centerX = x + w / 2;
            var centerY = y + h / 2;
            // Example: anchor (0,0,100,20), Right, candidate (110,5,50,20) gives gap 10, centre
            // offset 5, score 10+5*2=20.
            var distance = position switch
            {
                AnchorPosition.Right => centerX >= ax + aw / 2 ? Math.Max(0, x - (ax + aw)) + Math.Abs(centerY - anchorCenterY) * 2 : (double?)null,
                AnchorPosition.Left => centerX <= ax + aw / 2 ? Math.Max(0, ax - (x + w)) + Math.Abs(centerY - anchorCenterY) * 2 : null,
                AnchorPosition.Below => centerY >= ay + ah / 2 ? Math.Max(0, y - (ay + ah)) + Math.Abs(centerX - anchorCenterX) * 2 : null,
                AnchorPosition.Above => centerY <= ay + ah / 2 ? Math.Max(0, ay - (y + h)) + Math.Abs(centerX - anchorCenterX) * 2 : null,
                _ => Math.Sqrt((centerX - anchorCenterX) * (centerX - anchorCenterX) + (centerY - anchorCenterY) * (centerY - anchorCenterY))
            };
            // The strict comparison keeps the earliest candidate on a tie.
            if (distance is { } value && value < bestDistance)
            {
                bestDistance = value;
                best = i;
            }
        }

        return best;
    }
}
