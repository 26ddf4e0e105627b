namespace glacier_ui
{
    /// <summary>
    /// Stored as an int in the profile XML.
    /// </summary>
    public enum AccountType
    {
        Default,
        China,
        OsakaLocal,
        GovCloud,
        Ec2Role,
        EnvironmentVariables,
        ConfigFile,
        Unknown
    }
}

public enum ComparisonKind
{
    Equal,
    NotEqual,
    LessThan,
    GreaterThan
}

public enum ConditionKind
{
    FileName,
    FileSize,
    FileAttributes,
    DateCreated,
    DateModified
}

public enum CompareMode
{
    Presence,
    Content,
    PresenceAndContent
}

public enum ContentMode
{
    TreeHash,
    FileHash
}

public enum ResourceKind
{
    Inventory,
    Archive
}

/// <summary>
/// The retrieval tier. Its value indexes the three prices of a region, so the tiers are 0, 1
/// and 2.
/// </summary>
public enum Mode
{
    Expedited = 0,
    Standard = 1,
    Bulk = 2,
    Unknown = 3
}

/// <summary>
/// The state of a request. Succeeded is the state of a finished, successful request.
/// </summary>
public enum OperationResult
{
    Starting,
    Sending,
    Receiving,
    Succeeded,
    Finished,
    Failed,
    Cancelled
}

/// <summary>
/// What is done with a target that already exists; Unknown is the fallback of ReportTypeRegistry.
/// </summary>
public enum FileDecision
{
    None,
    Skip,
    Replace,
    Rename,
    Unknown
}

/// <summary>
/// Answers to the archive password prompt: d cancels, c accepts, a and b need a non-empty text.
/// </summary>
public enum ArchiveEntry
{
    a,
    b,
    c,
    d
}

/// <summary>
/// a is info, b debug, c warning, d error.
/// </summary>
public enum LogLevel
{
    a,
    b,
    c,
    d
}

/// <summary>
/// The log priority setting: a keeps every entry, b drops debug entries, c keeps warnings and
/// errors only.
/// </summary>
public enum LogPriority
{
    a,
    b,
    c
}

public delegate void PairEventHandler(object sender, PairEventArgs e);
