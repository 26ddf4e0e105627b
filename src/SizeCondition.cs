/// <summary>
/// A BackupFilter used to match files by their file sizes only
/// </summary>
public class SizeCondition : FileMatchCondition {
    public override ComparisonKind[] SupportedComparisonTypes {
        get {
            return new ComparisonKind[] { ComparisonKind.Equal, ComparisonKind.NotEqual, ComparisonKind.GreaterThan, ComparisonKind.LessThan };
        }
    }
    public override string Pattern {
        get {
            // Saved as a plain byte count so long.Parse in the string constructor reads it back;
            // HumanReadablePattern is for display only.
            return this.size.ToString();
        }
    }
    public override string HumanReadablePattern {
        get {
            return ByteFormatter.FormatSize(this.size, true);
        }
    }

    private long size = 0;

    /// <summary>
    /// A class to be able to use the BackupFilterCondition with files matching a specific file size
    /// </summary>
    /// <param name="comparison">Comparison operators include:  {(equal, "=="), (complement, "!="), (greaterthan, ">="), (lessthan, "<=")} </param>
    public SizeCondition(ComparisonKind comparison, long fileSize) : base( true, ConditionKind.FileSize, comparison) {
        this.size = fileSize;
    }

    public SizeCondition(bool inclusive, ComparisonKind comparison, string fileSize) : base(inclusive, ConditionKind.FileSize, comparison)
    {
        // Text that is not a whole number throws FormatException; there is no fallback size.
        this.size = long.Parse(fileSize);
    }

    public override bool IsMatch(string _file_path)
    {
        // The length is read on every call, so the result reflects the file at match time.
        long fileSize = PathHelper.GetFileLength(_file_path);
        switch (comparisonType)
        {
            // The comparisons are strict: a file of exactly this size matches neither GreaterThan
            // nor LessThan.
            case ComparisonKind.GreaterThan:
                return fileSize > this.size;
            case ComparisonKind.LessThan:
                return fileSize < this.size;
            case ComparisonKind.Equal:
                return fileSize == this.size;
            case ComparisonKind.NotEqual:
                return fileSize != this.size;
        }
        AppLogger.Instance.Warning("BFC.FileMatch() ComparisonType was " + (int)comparisonType);
        return true;
    }
}
