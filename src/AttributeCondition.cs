/// <summary>
/// A BackupFilter used to match files by their file attributes only
/// </summary>
public class AttributeCondition : FileMatchCondition {
    public override ComparisonKind[] SupportedComparisonTypes {
        get {
            return new ComparisonKind[] { ComparisonKind.Equal, ComparisonKind.NotEqual };
        }
    }
    public override string Pattern {
        get {
            // Stored as the unsigned decimal value of the flag set, e.g. ReadOnly|Hidden is 1+2,
            // written as "3"; the string constructor parses it back.
            return ((uint)this.attributes).ToString();
        }
    }
    public override string HumanReadablePattern {
        get {
            // Each flag set adds a letter in a fixed order, e.g. ReadOnly|Hidden|Archive gives
            // "RHA"; Normal and Directory add a letter plus a space.
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            if ((this.attributes & System.IO.FileAttributes.Normal) != 0)
            {
                builder.Append("S ");
            }
            if ((this.attributes & System.IO.FileAttributes.Directory) != 0)
            {
                builder.Append("T ");
            }
            if ((this.attributes & System.IO.FileAttributes.ReadOnly) != 0)
            {
                builder.Append("R");
            }
            if ((this.attributes & System.IO.FileAttributes.Hidden) != 0)
            {
                builder.Append("H");
            }
            if ((this.attributes & System.IO.FileAttributes.System) != 0)
            {
                builder.Append("S");
            }
            if ((this.attributes & System.IO.FileAttributes.Archive) != 0)
            {
                builder.Append("A");
            }
            if ((this.attributes & System.IO.FileAttributes.Compressed) != 0)
            {
                builder.Append("C");
            }
            if ((this.attributes & System.IO.FileAttributes.Encrypted) != 0)
            {
                builder.Append("I");
            }
            // Trim drops the trailing space left when Normal or Directory is the last flag shown,
            // so Directory alone gives "T".
            return builder.ToString().Trim().Trim(new char[]{','});
        }
    }

    /// <summary>
    /// Defaults to Normal, but both constructors overwrite it.
    /// </summary>
    private System.IO.FileAttributes attributes = System.IO.FileAttributes.Normal;

    /// <summary>
    /// A class to be able to use the BackupFilterCondition with files matching specific file attributes
    /// </summary>
    /// <param name="comparison">Comparison operators include:  {(equal, "=="), (complement, "!="), } </param>
    public AttributeCondition(ComparisonKind comparison, System.IO.FileAttributes fileAttributes) : base(true, ConditionKind.FileAttributes, comparison)  {
        this.attributes = fileAttributes;
    }

    public AttributeCondition(bool inclusive, ComparisonKind comparison, string fileAttributes) :
        base(inclusive, ConditionKind.FileAttributes, comparison)
    {
        // Parsed as uint and then cast through int, so values with the top bit set wrap instead of
        // failing to fit the enum.
        this.attributes = (System.IO.FileAttributes)(int)uint.Parse(fileAttributes);
    }

    public override bool IsMatch(string _file_path)
    {
        // Only Equal and NotEqual are handled, as SupportedComparisonTypes lists; NotEqual is the
        // exact negation of the Equal test.
        switch (comparisonType)
        {
            case ComparisonKind.Equal:
                return this.MatchesAttributes(_file_path);
            case ComparisonKind.NotEqual:
                return !this.MatchesAttributes(_file_path);
        }
        // Unhandled comparison kinds are logged and counted as a match.
        AppLogger.Instance.Warning("BFCFileAttr.FileMatch() ComparisonType was " + (int)comparisonType);
        return true;
    }

    /// <summary>
    /// Requires every one of the eight listed flags set in the condition to be set on the path too;
    /// extra flags on the file are ignored. Example: condition Hidden|ReadOnly matches a file with
    /// ReadOnly|Hidden|Archive but not one with ReadOnly alone. If the condition sets none of the
    /// eight, every file matches.
    /// </summary>
    private bool MatchesAttributes(string filePath)
    {
        bool matches = true;
        // Read once per call; each check below tests this one value.
        System.IO.FileAttributes fileAttributes = PathHelper.GetAttributes(filePath);
        if ((this.attributes & System.IO.FileAttributes.Normal) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.Normal) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.Directory) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.Directory) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.ReadOnly) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.ReadOnly) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.Hidden) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.Hidden) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.System) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.System) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.Archive) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.Archive) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.Compressed) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.Compressed) != 0;
        }
        if ((this.attributes & System.IO.FileAttributes.Encrypted) != 0)
        {
            matches &= (fileAttributes & System.IO.FileAttributes.Encrypted) != 0;
        }
        return matches;
    }
}
