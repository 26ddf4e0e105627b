/// <summary>
/// A BackupFilter used to match files by their file names only
/// </summary>
public class NameCondition : FileMatchCondition {
    public override ComparisonKind[] SupportedComparisonTypes {
        get {
            return new ComparisonKind[] { ComparisonKind.Equal, ComparisonKind.NotEqual };
        }
    }
    public override string Pattern {
        get {
            return this.pattern;
        }
    } 
    public override string HumanReadablePattern {
        get {
            return Pattern;
        }
    }

    private string pattern = "";

    private WildcardRegex regex = new WildcardRegex("");
    /// <summary>
    /// A class to be able to use the BackupFilterCondition with files matching a specific filename
    /// </summary>
    /// <param name="comparison">Comparison operators include:  {(equal, "=="), (complement, "!="), } </param>
    public NameCondition(ComparisonKind comparison, string fileName) : base(true, ConditionKind.FileName, comparison)
    {
        // The pattern is lowercased once here and the path in IsMatch, which makes matching
        // case-insensitive. A null fileName throws.
        this.pattern = fileName.ToLower();
        this.regex = new WildcardRegex(this.pattern);
    }

    public NameCondition(bool inclusive, ComparisonKind comparison, string fileName) : base(inclusive, ConditionKind.FileName, comparison)
    {
        this.pattern = "";
        this.regex = new WildcardRegex("");

        this.pattern = fileName.ToLower();
        this.regex = new WildcardRegex(this.pattern);
    }

    public override bool IsMatch(string _file_path)
    {
        switch (comparisonType)
        {
            case ComparisonKind.Equal:
                // The whole string given is lowercased and tested as it is.
                return regex.IsMatch(_file_path.ToLower());
            case ComparisonKind.NotEqual:
                return !regex.IsMatch(_file_path.ToLower());
        }
        // An unsupported comparison logs and matches every file, not none.
        AppLogger.Instance.Warning("BFC.FileMatch() ComparisonType was " + (int)comparisonType);
        return true;
    }
}
