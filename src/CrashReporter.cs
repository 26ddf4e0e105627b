using System;

/// <summary>
/// Reports an exception of the log's own flush loop. It writes to standard error, never through
/// AppLogger, whose failure is what it reports.
/// </summary>
public static class CrashReporter
{
    public static void LogException(Exception ex)
    {
        Console.Error.WriteLine(ex.ToString());
    }
}
