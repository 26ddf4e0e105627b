using System;
using System.Diagnostics;

/// <summary>
/// Writes to the system event log, in a log and under a source both named after the program.
/// </summary>
public static class EventLogWriter
{
    public static string EventSourceName
    {
        get
        {
            return ProductInfo.ProductName;
        }
    }

    public static void WriteEventLog(string message)
    {
        try
        {
            // Registering a source needs administrator rights on Windows, so it is done only
            // when the source is missing.
            if (!EventLog.SourceExists(EventSourceName))
            {
                EventLog.CreateEventSource(EventSourceName, EventSourceName);
            }
            EventLog.WriteEntry(EventSourceName, message, EventLogEntryType.Error);
        }
        catch (Exception)
        {
            // SettingsStore calls this from its own catch while loading, so a log that cannot be
            // written drops the entry instead of throwing.
        }
    }
}
