using System.Collections.Generic;

/// <summary>
/// Orders tracks by Size, smallest first; null sorts before any track, and two nulls are equal.
/// </summary>
public class DurationComparer : IComparer<Track>
{
    public int Compare(Track x, Track y)
    {
        if (x == null && y == null)
        {
            return 0;
        }
        if (x == null)
        {
            return -1;
        }
        if (y == null)
        {
            return 1;
        }
        if (x.Size == y.Size)
        {
            return 0;
        }
        if (x.Size <= y.Size)
        {
            return -1;
        }
        return 1;
    }
}
