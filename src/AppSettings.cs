using System;

/// <summary>
/// The application's settings. Every public SettingNode field is saved and read by SettingsStore;
/// the node names are the names the code reads them by.
/// </summary>
public class AppSettings : SettingsStore
{
    private static volatile AppSettings mInstance;
    private static object mInstanceLocker = new object();

    /// <summary>
    /// Pool sizes: RetryCount for FirstNotice, RetryDelay for ThirdNotice, BackoffLimit for the
    /// other pools. Changing one resizes its pools.
    /// </summary>
    public SettingNode<int> RetryCountSetting = new SettingNode<int>("RetryCount", 4);
    public SettingNode<int> RetryDelaySetting = new SettingNode<int>("RetryDelay", 2);
    public SettingNode<int> BackoffLimitSetting = new SettingNode<int>("BackoffLimit", 4);

    /// <summary>
    /// Seconds between the attempts of a request.
    /// </summary>
    public SettingNode<int> Level = new SettingNode<int>("Level", 5);

    /// <summary>
    /// Minutes between polls of a retrieval job.
    /// </summary>
    public SettingNode<int> MaxItems = new SettingNode<int>("MaxItems", 15);

    /// <summary>
    /// The transfer limit in KiB a second, applied while EnableTracing is on.
    /// </summary>
    public SettingNode<int> BufferSize = new SettingNode<int>("BufferSize", 1024);
    public SettingNode<bool> EnableTracing = new SettingNode<bool>("EnableTracing", false);

    /// <summary>
    /// Hashes one file at a time.
    /// </summary>
    public SettingNode<bool> Compress = new SettingNode<bool>("Compress", false);

    /// <summary>
    /// The part size of a multipart upload and the largest file sent in one request, in bytes.
    /// </summary>
    public SettingNode<long> MaxMessageSize = new SettingNode<long>("MaxMessageSize", 67108864L);

    /// <summary>
    /// Splits files larger than MaxMessageSize into parts.
    /// </summary>
    public SettingNode<bool> UseCompression = new SettingNode<bool>("UseCompression", true);

    /// <summary>
    /// Writes the log file.
    /// </summary>
    public SettingNode<bool> CheckCertificate = new SettingNode<bool>("CheckCertificate", true);

    public SettingNode<string> DataFolderSetting = new SettingNode<string>("DataFolder", SettingsStore.AppDataFolder);

    /// <summary>
    /// What is done with a download target that already exists; None asks.
    /// </summary>
    public SettingNode<FileDecision> LogTargetSetting = new SettingNode<FileDecision>("LogTarget", FileDecision.None);

    public SettingNode<LogPriority> PrioritySetting = new SettingNode<LogPriority>("Priority", LogPriority.a);

    /// <summary>
    /// The saved adapter addresses, separated by commas.
    /// </summary>
    public SettingNode<string> TagsSetting = new SettingNode<string>("Tags", string.Empty);

    private AppSettings() : base("AppSettings")
    {
    }

    public static AppSettings Instance
    {
        get
        {
            if (mInstance == null)
            {
                lock (mInstanceLocker)
                {
                    if (mInstance == null)
                    {
                        mInstance = new AppSettings();
                    }
                }
            }
            return mInstance;
        }
    }

    public int RetryCount
    {
        get { return this.RetryCountSetting.Value; }
    }

    public int RetryDelay
    {
        get { return this.RetryDelaySetting.Value; }
    }

    public int BackoffLimit
    {
        get { return this.BackoffLimitSetting.Value; }
    }

    public string DataFolder
    {
        get { return this.DataFolderSetting.Value; }
    }

    public FileDecision LogTarget
    {
        get { return this.LogTargetSetting.Value; }
    }

    public LogPriority Priority
    {
        get { return this.PrioritySetting.Value; }
    }

    /// <summary>
    /// Null when no addresses are saved.
    /// </summary>
    public string[] Tags
    {
        get
        {
            if (string.IsNullOrEmpty(this.TagsSetting.Value))
            {
                return null;
            }
            return this.TagsSetting.Value.Split(',');
        }
        set
        {
            this.TagsSetting.Value = value == null ? string.Empty : string.Join(",", value);
        }
    }
}
