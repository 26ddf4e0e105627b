public static class ByteFormatter
{
    private static readonly string[] Units = { "bytes", "KB", "MB", "GB", "TB", "PB" };

    /// <summary>
    /// A size in the largest 1024-based unit that keeps it at 1 or more, with up to two decimals,
    /// e.g. 1536 gives "1.5 KB". With showBytes a size of 1 KB or more is followed by its exact
    /// byte count, e.g. "1.5 KB (1536 bytes)".
    /// </summary>
    public static string FormatSize(long size, bool showBytes)
    {
        double value = size;
        int unit = 0;
        while (unit < Units.Length - 1 && (value >= 1024 || value <= -1024))
        {
            value /= 1024;
            unit++;
        }
        string text = value.ToString("0.##") + " " + Units[unit];
        if (showBytes && unit > 0)
        {
            text += " (" + size + " " + Units[0] + ")";
        }
        return text;
    }
}
