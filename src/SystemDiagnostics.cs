/*
 * Builds a plain-text diagnostic report out of separate sections: machine and OS facts from WMI,
 * the current process's public properties read by reflection, event log entries, the files in the
 * log directory, settings, match conditions, rules and the recent application log. Each section
 * method returns its own string, and BuildReport joins them in a fixed order. Most sections are
 * wrapped so that a failure adds error text instead of ending the report. The two path properties
 * create the report folder under AppLogger.LogDirectory whenever they are read.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.Eventing.Reader;
using System.IO;
using System.Management;
using System.Reflection;
using System.Text;
using System.Xml;

public static class SystemDiagnostics
{
    /// <summary>
    /// Reading this property creates the folder, with any missing parents, if it does not exist
    /// yet. Callers therefore always get a path to a directory that exists at that moment.
    /// </summary>
    private static string DocumentsDirectory
    {
        get
        {
            string directory = AppLogger.LogDirectory + Path.DirectorySeparatorChar + StringTable.Get(33486);
            if (!PathHelper.DirectoryExists(directory))
            {
                PathHelper.EnsureDirectoryTree(directory);
            }
            return directory;
        }
    }

    /// <summary>
    /// Fills one format string with the folder, the separator and the year, month and day taken
    /// from DateTime.Now. Because it reads DocumentsDirectory, getting this path also creates the
    /// folder.
    /// </summary>
    public static string DailyReportPath
    {
        get
        {
            return string.Format(StringTable.Get(33530), DocumentsDirectory, Path.DirectorySeparatorChar, DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
        }
    }

    /// <summary>
    /// The WMI query sits in its own try with an empty catch. If WMI fails, only the header is
    /// written before the OS and runtime lines, and those lines still appear.
    /// </summary>
    public static string HardwareAndOsInfo()
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendFormat(StringTable.Get(33430));
        try
        {
            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.Get(33439)))
            using (ManagementObjectCollection results = searcher.Get())
            {
                foreach (ManagementObject managementObject in results)
                {
                    // Values from several results are appended one after another with no separator
                    // between them.
                    builder.Append(managementObject.Properties[StringTable.Get(33445)].Value.ToString().Trim());
                    managementObject.Dispose();
                }
            }
        }
        catch
        {
        }
        // Takes major, minor and build from Environment.OSVersion, applies one text replacement to
        // the service pack string, and adds ProductInfo.Platform.
        builder.AppendFormat(StringTable.Get(33453), Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor, Environment.OSVersion.Version.Build, Environment.OSVersion.ServicePack.Replace(StringTable.Get(33348), StringTable.Get(33398)), ProductInfo.Platform);
        builder.AppendFormat(StringTable.Get(33403), Environment.Version);
        return builder.ToString();
    }

    /// <summary>
    /// Walks every public property of the current Process object, turns each value into text and
    /// writes a name/value line. A property whose getter throws, or whose value is null
    /// (value.ToString() then throws), is dropped by the per-property catch.
    /// </summary>
    public static string ProcessModulesReport()
    {
        StringBuilder builder = new StringBuilder();
        // One process object serves every property and is disposed when the report is built.
        Process process = Process.GetCurrentProcess();
        PropertyInfo[] properties = process.GetType().GetProperties();
        for (int i = 0; i < properties.Length; i++)
        {
            try
            {
                // When the next property's name ends with the table suffix, the current one is
                // skipped, so only the later of such a pair is written. Which pairs this hits
                // depends on the order that GetProperties returns.
                if (i + 1 < properties.Length
                    && properties[i + 1].Name.Length > 2
                    && properties[i + 1].Name.EndsWith(StringTable.Get(33296)))
                    continue;
                if (StringTable.Get(33301) == properties[i].Name)
                    continue;

                object value = properties[i].GetValue(process, null);
                // Long values of suffix-named properties are shown in megabytes, for example
                // 52428800 / 1048576 = 50.
                if (value is long && properties[i].Name.EndsWith(StringTable.Get(33296)))
                {
                    float megabytes = (long)value / 1048576f;
                    value = megabytes.ToString() + StringTable.Get(33282);
                }
                if (value is ProcessModule)
                {
                    value = string.Format(StringTable.Get(33286), ((ProcessModule)value).ModuleName, ((ProcessModule)value).FileVersionInfo.FileVersion);
                }
                if (value is ProcessThreadCollection)
                {
                    // A thread collection is reduced to its count rather than listed.
                    value = ((ProcessThreadCollection)value).Count;
                }
                if (value is ProcessModuleCollection)
                {
                    StringBuilder moduleList = new StringBuilder(StringTable.Get(33292));
                    foreach (ProcessModule module in (ProcessModuleCollection)value)
                    {
                        // If this machine variable is unset (Mono on Linux reads none), no module
                        // is left out.
                        string programFiles = Environment.GetEnvironmentVariable(StringTable.Get(33329), EnvironmentVariableTarget.Machine);
                        if (programFiles == null || !module.FileName.StartsWith(programFiles, StringComparison.InvariantCultureIgnoreCase))
                            moduleList.AppendFormat(StringTable.Get(33338), module.FileName, module.FileVersionInfo.FileVersion);
                    }
                    // Strips only trailing CR and LF, so the list does not end in a blank line.
                    value = moduleList.ToString().TrimEnd(new char[] { '\r', '\n' });
                }
                // Start info is left out of the report entirely.
                if (value is ProcessStartInfo)
                    continue;
                // Values whose text is empty are not written.
                if (!string.IsNullOrEmpty(value.ToString()))
                    builder.AppendFormat(StringTable.Get(33322), properties[i].Name, value);
            }
            catch
            {
            }
        }
        process.Dispose();
        return builder.ToString();
    }

    /// <summary>
    /// The first WMI query writes the processor count, then two properties of only its first
    /// result; the break stops after one object. The second query writes two properties for every
    /// result. Neither query is guarded here, so errors reach the caller.
    /// </summary>
    public static string DeviceInfo()
    {
        StringBuilder builder = new StringBuilder();
        using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(StringTable.Get(33749)))
        using (ManagementObjectCollection results = searcher.Get())
        {
            builder.AppendFormat(StringTable.Get(33783), Environment.ProcessorCount);
            foreach (ManagementObject managementObject in results)
            {
                builder.AppendFormat(StringTable.Get(33773), managementObject.Properties[StringTable.Get(33668)].Value.ToString().Trim());
                builder.AppendFormat(StringTable.Get(33679), managementObject.Properties[StringTable.Get(33701)].Value.ToString().Trim());
                managementObject.Dispose();
                break;
            }
        }
        using (ManagementObjectSearcher securitySearcher = new ManagementObjectSearcher(StringTable.Get(33709)))
        using (ManagementObjectCollection results = securitySearcher.Get())
        {
            foreach (ManagementObject managementObject in results)
            {
                builder.AppendFormat(StringTable.Get(33538), managementObject.Properties[StringTable.Get(33593)].Value);
                builder.AppendFormat(StringTable.Get(33649), managementObject.Properties[StringTable.Get(33641)].Value);
                managementObject.Dispose();
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads three logs in turn. Each has its own try, so one unreadable log only adds an error
    /// line formatted from ex.Message, and the later logs are still read.
    /// </summary>
    public static string EventLogReport()
    {
        StringBuilder builder = new StringBuilder();
        try
        {
            builder.Append(StringTable.Get(36050));
            builder.Append(ReadEventLog(StringTable.Get(36034)));
        }
        catch (Exception ex)
        {
            builder.AppendFormat(StringTable.Get(36046), ex.Message);
        }
        try
        {
            builder.Append(StringTable.Get(36084));
            builder.Append(ReadEventLog(StringTable.Get(36065)));
        }
        catch (Exception ex)
        {
            builder.AppendFormat(StringTable.Get(36046), ex.Message);
        }
        try
        {
            // The event source name is used here as a log name.
            builder.AppendFormat(StringTable.Get(36074), EventLogWriter.EventSourceName);
            builder.Append(ReadEventLog(EventLogWriter.EventSourceName));
        }
        catch (Exception ex)
        {
            builder.AppendFormat(StringTable.Get(36046), ex.Message);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Reads every record that matches the table's query filter from the named log and writes its
    /// level, time and formatted description.
    /// </summary>
    private static string ReadEventLog(string logName)
    {
        StringBuilder builder = new StringBuilder();
        using (EventLogReader reader = new EventLogReader(new EventLogQuery(logName, PathType.LogName, StringTable.Get(35986))))
        {
            // Each record is disposed when its turn ends, skipped or written.
            for (EventRecord record = null; (record = reader.ReadEvent()) != null; record.Dispose())
            {
                string description = record.FormatDescription();
                if (string.IsNullOrEmpty(description))
                    continue;
                // Outside the application's own log, only records whose description mentions
                // ProductInfo.CompanyName are kept. In the log named after EventSourceName, every
                // record with a description is kept.
                if (!description.Contains(ProductInfo.CompanyName)
                    && EventLogWriter.EventSourceName != logName)
                    continue;

                builder.AppendFormat(StringTable.Get(35954), record.LevelDisplayName, record.TimeCreated, record.FormatDescription());
            }
        }
        return builder.ToString();
    }

    public static string ListDataFiles()
    {
        StringBuilder builder = new StringBuilder();
        // Lists only files directly in the log directory, not in its subfolders, as full paths. A
        // missing directory throws to the caller.
        string[] files = Directory.GetFiles(AppLogger.LogDirectory);
        for (int i = 0; i < files.Length; i++)
        {
            string file = files[i];
            builder.AppendFormat(StringTable.Get(35943), file);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Serializes the settings to XML, parses that text again and writes each child node's name
    /// with the value of its first attribute.
    /// </summary>
    public static string SettingsReport()
    {
        SafeXmlDocument doc = SafeXmlDocument.LoadFromXml(AppSettings.Instance.ToXmlString());
        StringBuilder builder = new StringBuilder();
        foreach (XmlNode node in doc.DocumentElement.ChildNodes)
        {
            // Three node names taken from the table are never written.
            if (StringTable.Get(35951) != node.Name
                && StringTable.Get(35860) != node.Name
                && StringTable.Get(35845) != node.Name)
            {
                // Nodes without attributes produce no line.
                if (node.Attributes.Count > 0)
                {
                    builder.AppendFormat(StringTable.Get(35888), node.Name, node.Attributes[0].Value);
                }
            }
        }
        return builder.ToString();
    }

    /// <summary>
    /// Writes session entries first, then persistent entries, each under its own heading. Every
    /// entry is labelled by IsActive with one of two table strings.
    /// </summary>
    public static string PatternReport()
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(StringTable.Get(35875));
        FileMatchCondition[] conditions = AppStore.Instance.SessionEntries;
        for (int i = 0; i < conditions.Length; i++)
        {
            FileMatchCondition condition = conditions[i];
            builder.AppendFormat(StringTable.Get(36308), (condition.IsActive ? StringTable.Get(36349) : StringTable.Get(36342)), condition.KindName, condition.ComparisonTypeName, condition.HumanReadablePattern);
        }
        builder.Append(StringTable.Get(36325));
        conditions = AppStore.Instance.PersistentEntries;
        for (int i = 0; i < conditions.Length; i++)
        {
            FileMatchCondition condition = conditions[i];
            builder.AppendFormat(StringTable.Get(36308), (condition.IsActive ? StringTable.Get(36349) : StringTable.Get(36342)), condition.KindName, condition.ComparisonTypeName, condition.HumanReadablePattern);
        }
        return builder.ToString();
    }

    /// <summary>
    /// One line per profile, using the profile's ToString.
    /// </summary>
    public static string RuleReport()
    {
        StringBuilder builder = new StringBuilder();
        ServerProfile[] profiles = RuleStore.Rules;
        for (int i = 0; i < profiles.Length; i++)
        {
            ServerProfile profile = profiles[i];
            builder.AppendFormat(StringTable.Get(36254), profile.ToString());
        }
        return builder.ToString();
    }

    /// <summary>
    /// Same as BuildReport with log sections included.
    /// </summary>
    public static string FullReport()
    {
        return BuildReport(true);
    }

    /// <summary>
    /// Appends each section in a fixed order, each inside its own try. The section's method runs
    /// before AppendFormat, so when it throws, the heading is not written and ex.ToString() takes
    /// that section's place.
    /// </summary>
    public static string BuildReport(bool includeLogs)
    {
        StringBuilder builder = new StringBuilder();
        try
        {
            builder.AppendFormat(StringTable.Get(36230), HardwareAndOsInfo());
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        try
        {
            builder.AppendFormat(StringTable.Get(36259), ProcessModulesReport());
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        try
        {
            builder.AppendFormat(StringTable.Get(36191), DeviceInfo());
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        try
        {
            builder.AppendFormat(StringTable.Get(36216), SettingsReport());
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        try
        {
            builder.AppendFormat(StringTable.Get(36207), PatternReport());
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        try
        {
            builder.AppendFormat(StringTable.Get(36127), RuleReport());
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        // When false, the event log and data-file sections are left out. The recent application
        // log is still added at the end either way.
        if (includeLogs)
        {
            try
            {
                builder.AppendFormat(StringTable.Get(36130), EventLogReport());
            }
            catch (Exception ex)
            {
                builder.Append(ex.ToString());
            }
            try
            {
                builder.AppendFormat(StringTable.Get(36569), ListDataFiles());
            }
            catch (Exception ex)
            {
                builder.Append(ex.ToString());
            }
        }
        try
        {
            builder.Append(string.Format(StringTable.Get(36559), AppLogger.Instance.ReadRecentLog()));
        }
        catch (Exception ex)
        {
            builder.Append(ex.ToString());
        }
        return builder.ToString();
    }
}
