using System;
using System.Collections.Generic;

/// <summary>
/// Orders header names by their lower-case form, character by character, as the canonical
/// headers of a signed request are ordered. Names differing only in case are one header; null
/// comes first.
/// </summary>
public class NullableStringComparer : IComparer<string>
{
    public int Compare(string x, string y)
    {
        if (x == null)
        {
            return y == null ? 0 : -1;
        }
        if (y == null)
        {
            return 1;
        }
        return string.CompareOrdinal(x.ToLowerInvariant(), y.ToLowerInvariant());
    }
}
