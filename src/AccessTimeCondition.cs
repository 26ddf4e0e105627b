/// <summary>
/// A BackupFilter used to match files by their date of modification only
/// </summary>
public class AccessTimeCondition : FileMatchCondition {
    public override ComparisonKind[] SupportedComparisonTypes {
        get {
            return new ComparisonKind[] { ComparisonKind.Equal, ComparisonKind.NotEqual, ComparisonKind.GreaterThan, ComparisonKind.LessThan };
        }
    }
    public override string Pattern {
        get {
            // ToBinary keeps the DateTimeKind along with the ticks, so the string constructor's
            // FromBinary restores the same value when the condition is read back from
            // configuration.
            return this.date.ToBinary().ToString();
        }
    }
    public override string HumanReadablePattern {
        get {
            return this.date.ToString();
        }
    }
    private System.DateTime date = System.DateTime.MinValue;

    public AccessTimeCondition(ComparisonKind comparison, System.DateTime dateModified) :
        base(true, ConditionKind.DateModified, comparison)
    {
        this.date = dateModified;
    }

    public AccessTimeCondition(bool inclusive, ComparisonKind comparison, string dateModified) :
        base(inclusive, ConditionKind.DateModified, comparison)
    {
        // Expects the decimal text that Pattern writes; non-numeric text makes long.Parse throw.
        this.date = System.DateTime.FromBinary(long.Parse(dateModified));
    }

    public override bool IsMatch(string _file_path)
    {
        // The file's last write time, as returned by PathHelper, is what gets compared.
        System.DateTime fileDate = PathHelper.GetLastWriteTime(_file_path);
        switch (comparisonType)
        {
            case ComparisonKind.GreaterThan:
                return fileDate > this.date;
            case ComparisonKind.LessThan:
                return fileDate < this.date;
            case ComparisonKind.Equal:
                // DateTime equality compares ticks only and ignores Kind, so a match needs the
                // exact same tick count.
                return fileDate == this.date;
            case ComparisonKind.NotEqual:
                return fileDate != this.date;
        }
        // Any comparison outside the four handled kinds is logged and treated as a match, so the
        // file is not filtered out.
        AppLogger.Instance.Warning("BFC.FileMatch() ComparisonType was " + (int)comparisonType);
        return true;
    }
}
