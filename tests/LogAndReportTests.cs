using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

public class LogAndReportTests
{
    private static int LogLines()
    {
        return File.Exists(AppLogger.LogFilePath) ? File.ReadAllLines(AppLogger.LogFilePath).Length : 0;
    }

    private static int Count(string text, string part)
    {
        int count = 0;
        for (int i = text.IndexOf(part, StringComparison.Ordinal); i >= 0; i = text.IndexOf(part, i + part.Length, StringComparison.Ordinal))
            count++;
        return count;
    }

    // ---- Log ----

    /// <summary>
    /// Entries of each level reach the daily log file as one line each, as the log command
    /// flushes them, unless the priority drops them; the flush loop does not write them again.
    /// (The line format is hidden text, so lines are counted, not read.)
    /// </summary>
    [Theory]
    [InlineData(LogPriority.a, 4)]
    [InlineData(LogPriority.b, 3)]
    [InlineData(LogPriority.c, 2)]
    public void EntriesReachTheDailyLogUnderThePriority(LogPriority priority, int expectedLines)
    {
        AppSettings settings = AppSettings.Instance;
        LogPriority saved = settings.Priority;
        AppLogger log = AppLogger.Instance;
        settings.CheckCertificate.Value = true;
        settings.PrioritySetting.Value = priority;
        try
        {
            log.Flush();
            int before = LogLines();

            log.Debug("debug entry");
            log.Info("info entry");
            log.Warning("warning entry");
            log.Error("error entry");
            log.Flush();

            Assert.Equal(before + expectedLines, LogLines());
            Thread.Sleep(1000);
            Assert.Equal(before + expectedLines, LogLines());
        }
        finally
        {
            settings.PrioritySetting.Value = saved;
        }
    }

    [Fact]
    public void NoLogFileIsWrittenWhenLoggingToFileIsOff()
    {
        AppSettings settings = AppSettings.Instance;
        AppLogger log = AppLogger.Instance;
        log.Flush();
        int before = LogLines();
        settings.CheckCertificate.Value = false;
        try
        {
            log.Error("error entry");
            log.Flush();
            Assert.Equal(before, LogLines());
        }
        finally
        {
            settings.CheckCertificate.Value = true;
        }
        // The entry was dropped, not kept for a later write.
        log.Flush();
        Assert.Equal(before, LogLines());
    }

    // ---- Diagnostic report ----

    /// <summary>
    /// The filter section lists the session conditions, then under its second heading the
    /// persistent ones; the rule section one line a rule. (BuildReport's section formats are
    /// hidden text without a place for the section, so the sections are read directly; each line
    /// is its hidden line format.)
    /// </summary>
    [Fact]
    public void ReportHasOneLinePerConditionAndRule()
    {
        AppStore store = AppStore.Instance;
        FileMatchCondition[] session = store.SessionEntries, persistent = store.PersistentEntries;
        ServerProfile[] rules = RuleStore.Rules;
        string filtersFile = Path.Combine(SettingsStore.AppDataFolder, "filters.xml");
        string rulesFile = Path.Combine(SettingsStore.AppDataFolder, "inclusion.xml");
        bool hadFilters = File.Exists(filtersFile), hadRules = File.Exists(rulesFile);
        try
        {
            store.SessionEntries = new FileMatchCondition[]
            {
                new NameCondition(ComparisonKind.Equal, "*.tmp"),
                new NameCondition(false, ComparisonKind.Equal, "*.bak"),
            };
            store.PersistentEntries = new FileMatchCondition[] { new SizeCondition(ComparisonKind.Equal, 10) };
            RuleStore.Save(new[]
            {
                new ServerProfile(true, "r1", "v*", "*", Ionic.Zlib.CompressionLevel.Default, null),
                new ServerProfile(true, "r2", "w*", "*.doc", Ionic.Zlib.CompressionLevel.BestSpeed, "secret"),
                new ServerProfile(false, "r3", "x", "*", Ionic.Zlib.CompressionLevel.None, null),
            });

            string filters = SystemDiagnostics.PatternReport();
            string line = StringTable.Get(36308);
            int split = filters.IndexOf(StringTable.Get(36325), StringComparison.Ordinal);
            Assert.StartsWith(StringTable.Get(35875), filters);
            Assert.Equal(2, Count(filters.Substring(0, split), line));
            Assert.Equal(1, Count(filters.Substring(split), line));
            Assert.Equal(3, Count(SystemDiagnostics.RuleReport(), StringTable.Get(36254)));
        }
        finally
        {
            store.SessionEntries = session;
            store.PersistentEntries = persistent;
            RuleStore.Save(rules);
            if (!hadFilters) File.Delete(filtersFile);
            if (!hadRules) File.Delete(rulesFile);
        }
    }

    [Fact]
    public void ReportIsPostedToTheShareLink()
    {
        string saved = Environment.GetEnvironmentVariable("SHARE_LINK");
        using (var listener = new ServiceListener(r => ServiceListener.Response.Json("{}")))
        {
            Environment.SetEnvironmentVariable("SHARE_LINK", listener.Address + "report");
            try
            {
                string report = SystemDiagnostics.BuildReport(true);
                Assert.True(WorkerPool.ProcessTask(new PayloadPoster(report)));

                ServiceListener.Request request = Assert.Single(listener.Requests);
                Assert.Equal(StringTable.a(50325), request.Method);
                Assert.Equal("/report", request.Path);
                Assert.Equal(report, request.BodyText);
            }
            finally
            {
                Environment.SetEnvironmentVariable("SHARE_LINK", saved);
            }
        }
    }

    [Fact]
    public void PostingWithoutAShareLinkFails()
    {
        string saved = Environment.GetEnvironmentVariable("SHARE_LINK");
        AppSettings.Instance.Level.Value = 0;
        Environment.SetEnvironmentVariable("SHARE_LINK", null);
        try
        {
            Assert.False(WorkerPool.ProcessTask(new PayloadPoster("report") { RetryLimit = 0 }));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SHARE_LINK", saved);
        }
    }

    // ---- Saved adapter addresses ----

    /// <summary>
    /// The state kept per machine (the retrieval jobs recorded in EntryListStore) is reset when
    /// none of the saved adapter addresses is present, and kept when one is.
    /// </summary>
    [Fact]
    public void MachineStateIsResetOnlyWhenTheSavedAddressesAreGone()
    {
        AppSettings settings = AppSettings.Instance;
        string[] saved = settings.Tags;
        string[] present = MacAddressFilter.GetMacAddresses();
        Assert.NotEmpty(present);
        string job = Guid.NewGuid().ToString();
        try
        {
            EntryListStore.Add(job);
            settings.Tags = new[] { "000000000001", present[0] };
            MacAddressFilter.RefreshSavedAddresses();
            Assert.True(EntryListStore.Contains(job));
            Assert.Equal(new[] { "000000000001", present[0] }, settings.Tags);

            settings.Tags = new[] { "000000000001" };
            MacAddressFilter.RefreshSavedAddresses();
            Assert.False(EntryListStore.Contains(job));
            Assert.Null(settings.Tags);

            // The next start saves the addresses present now.
            MacAddressFilter.RefreshSavedAddresses();
            Assert.Equal(present, settings.Tags);
        }
        finally
        {
            settings.Tags = saved;
        }
    }
}
