/// <summary>
/// An abstract class that defines functionality related to a single pattern/test for backup filtering.
/// </summary>
public abstract class FileMatchCondition {
    /// <summary>
    /// The pattern of a derived class, as it is written to a BackupProfile.
    /// </summary>
    public abstract string Pattern { get; }
    public abstract string HumanReadablePattern { get; }

    /// <summary>
    /// The supported comparison types of this instance
    /// </summary>
    public abstract ComparisonKind[] SupportedComparisonTypes { get; }

    public abstract bool IsMatch(string _file_path);

    private static int nextId = 0;
    private int id;

    /// <summary>
    /// The number uniquely identifier for this instance
    /// </summary>
    public int Id
    {
        get
        {
            return id;
        }
    }
    /// <summary>
    /// This does not advance nextId, so a later constructed instance can receive the same Id as one
    /// set here.
    /// </summary>
    public void SetId(int newId)
    {
        id = newId;
    }

    /// <summary>
    /// The type of condition used in a backup filter that differentiates it from other backup filters
    /// </summary>
    protected ConditionKind conditionKind;
    /// <summary>
    /// The instance type for this filter
    /// </summary>
    public ConditionKind Kind {
        get {
            return conditionKind;
        }
    }
    /// <summary>
    /// The string value of <seealso cref="Kind"/>
    /// <seealso cref="ConditionKind"/>
    /// </summary>
    public string KindName {
        get {
            return ConditionKindName(conditionKind);
        }
    }
    /// <summary>
    /// Returns the string representation of <paramref name="kind"/>
    /// </summary>
    public static string ConditionKindName(ConditionKind kind)
    {
        // Display names only; the config stores the numeric enum value, not these strings.
        switch (kind)
        {
            case ConditionKind.FileName:
                return "FILENAME";
            case ConditionKind.FileSize:
                return "FILESIZE";
            case ConditionKind.FileAttributes:
                return "FILEATTRIBUTES";
            case ConditionKind.DateCreated:
                return "DATECREATED";
            case ConditionKind.DateModified:
                return "DATEMODIFIED";
            default:
                AppLogger.Instance.Warning("ConditionType.toString _type was unsupported.  Rethink your enum.");
                return "unknown";
        }
    }

    /// <summary>
    /// The Comparison type of this instance
    /// </summary>
    protected ComparisonKind comparisonType = ComparisonKind.Equal;

    public ComparisonKind ComparisonType
    {
        get
        {
            return comparisonType;
        }
    }
    public string ComparisonTypeName
    {
        get {
            return ComparisonTypeToString(comparisonType);
        }
    }
    /// <summary>
    /// Returns the string representation of <paramref name="comparison"/>
    /// </summary>
    public static string ComparisonTypeToString(ComparisonKind comparison)
    {
        // Display names only; note the spelling "LESSERTHAN", which anything comparing these
        // strings must match.
        switch (comparison)
        {
            case ComparisonKind.Equal:
                return "EQUAL";
            case ComparisonKind.GreaterThan:
                return "GREATERTHAN";
            case ComparisonKind.LessThan:
                return "LESSERTHAN";
            case ComparisonKind.NotEqual:
                return "NOTEQUAL";
            default:
                AppLogger.Instance.Warning("ConditionComparisonType.toString _comparisontype was unsupported.  Rethink your enum.");
                return "unknown";
        }
    }

    /// <summary>
    /// Whether or not this instance is to be used inclusively or exclusively in filtering
    /// </summary>
    public bool IsActive = true;
    /// <summary>
    /// Base constructor for child instances
    /// <seealso cref="ComparisonType"/>
    /// <seealso cref="Kind"/>
    /// </summary>
    public FileMatchCondition(bool inclusive, ConditionKind kind, ComparisonKind comparison)
    {
        IsActive = inclusive;
        conditionKind = kind;
        comparisonType = comparison;
        // Interlocked keeps ids unique even when conditions are built on several threads; the
        // first instance gets 1.
        id = System.Threading.Interlocked.Increment(ref nextId);
    }
    /// <summary>
    /// Returns this instance as a member of a BackupProfile XmlElement
    /// </summary>
    public string ToConfigString()
    {

        // Both enums are written as integers, so renumbering ConditionKind or ComparisonKind
        // changes what saved profiles mean. The pattern is escaped so quotes, ampersands or angle
        // brackets cannot break the attribute. IsActive is written as "True"/"False", which
        // bool.Parse reads back.
        return string.Format("<CONDITION INC=\"{0}\" ST=\"{1}\" CT=\"{2}\" VALUE=\"{3}\" />",
            IsActive,
            (int)conditionKind,
            (int)comparisonType,
            System.Security.SecurityElement.Escape(Pattern));
    }

    /// <summary>
    /// Constructs an instance of this class derived somehow by using a member of a BackupProfile XmlElement
    /// </summary>
    public static FileMatchCondition FromXmlNode(System.Xml.XmlNode element)
    {
        // A missing attribute makes the indexer return null and this throws; malformed numbers or
        // booleans throw FormatException. Only an unknown ST value is handled softly.
        bool inclusive = bool.Parse(element.Attributes["INC"].InnerText);
        ConditionKind kind = (ConditionKind)int.Parse(element.Attributes["ST"].InnerText);
        // The cast does not check the value; an unknown CT reaches the subclass, whose IsMatch
        // then logs and returns true.
        ComparisonKind comparison = (ComparisonKind)int.Parse(element.Attributes["CT"].InnerText);
        // InnerText gives the unescaped text, undoing the Escape in ToConfigString.
        string value = element.Attributes["VALUE"].InnerText;
        switch (kind)
        {
            case ConditionKind.FileName:
                return new NameCondition(inclusive, comparison, value);
            case ConditionKind.FileSize:
                return new SizeCondition(inclusive, comparison, value);
            case ConditionKind.FileAttributes:
                return new AttributeCondition(inclusive, comparison, value);
            // Each kind must map to the class that passes the same kind to base, or a save and
            // load would change the condition's type.
            case ConditionKind.DateCreated:
                return new WriteTimeCondition(inclusive, comparison, value);
            case ConditionKind.DateModified:
                return new AccessTimeCondition(inclusive, comparison, value);
            default:
                AppLogger.Instance.Warning("BackupFilterCondition.fromXmlElement bfc.type was an unknown value.  val=" + (int)kind);
                // Callers must expect null for an unknown kind.
                return null;
        }
    }
}
