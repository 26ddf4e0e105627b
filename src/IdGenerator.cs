using System;

public static class IdGenerator
{
    /// <summary>
    /// Eight hex characters taken from a new GUID, for a name that must not clash with an
    /// existing one.
    /// </summary>
    public static string NewShortId()
    {
        return Guid.NewGuid().ToString("N").Substring(0, 8);
    }
}
