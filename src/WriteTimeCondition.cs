/// <summary>
/// A BackupFilter used to match files by their date of creation only
/// </summary>
public class WriteTimeCondition : FileMatchCondition {
    public override ComparisonKind[] SupportedComparisonTypes {
        get {
            return new ComparisonKind[] { ComparisonKind.Equal, ComparisonKind.NotEqual, ComparisonKind.GreaterThan, ComparisonKind.LessThan };
        }
    }
    public override string Pattern {
        get {
            // Written with ToBinary so that the DateTimeKind survives the round trip through the
            // FromBinary call in the string constructor.
            return this.date.ToBinary().ToString();
        }
    }
    public override string HumanReadablePattern {
        get {
            return this.date.ToString();
        }
    }

    private System.DateTime date = System.DateTime.MinValue;

    public WriteTimeCondition(ComparisonKind comparison, System.DateTime dateCreated) :
        base(true, ConditionKind.DateCreated, comparison)
    {
        this.date = dateCreated;
    }

    public WriteTimeCondition(bool inclusive, ComparisonKind comparison, string dateCreated) :
        base(inclusive, ConditionKind.DateCreated, comparison)
    {
        // The text must be the decimal long that Pattern produces; anything else makes long.Parse
        // throw.
        this.date = System.DateTime.FromBinary(long.Parse(dateCreated));
    }


    public override bool IsMatch(string _file_path)
    {
        // The file's creation time, as returned by PathHelper, is what gets compared.
        System.DateTime fileDate = PathHelper.GetCreationTime(_file_path);
        switch (comparisonType)
        {
            case ComparisonKind.GreaterThan:
                return fileDate > this.date;
            case ComparisonKind.LessThan:
                return fileDate < this.date;
            case ComparisonKind.Equal:
                // DateTime equality looks only at ticks, not Kind, so only an identical tick count
                // matches.
                return fileDate == this.date;
            case ComparisonKind.NotEqual:
                return fileDate != this.date;
        }
        // A comparison kind outside the four handled cases is logged and then treated as a match.
        AppLogger.Instance.Warning("BFC.FileMatch() ComparisonType was " + (int)comparisonType);
        return true;
    }
}
