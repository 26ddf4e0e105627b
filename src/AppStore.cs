using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Xml;

/// <summary>
/// The backup filters: conditions kept for this session and conditions kept in a file. A path is
/// refused when it matches an exclusive condition, or when inclusive conditions exist and it
/// matches none of them.
/// </summary>
public class AppStore
{
    public static readonly AppStore Instance = new AppStore();

    private FileMatchCondition[] sessionEntries = new FileMatchCondition[0];
    private FileMatchCondition[] persistentEntries;

    private static string FiltersFilePath
    {
        get
        {
            return PathHelper.CombinePaths(SettingsStore.AppDataFolder, "filters.xml");
        }
    }

    public FileMatchCondition[] SessionEntries
    {
        get { return this.sessionEntries; }
        set { this.sessionEntries = value; }
    }

    /// <summary>
    /// Loaded once from the filters file; setting it saves the file.
    /// </summary>
    public FileMatchCondition[] PersistentEntries
    {
        get
        {
            if (this.persistentEntries == null)
            {
                List<FileMatchCondition> entries = new List<FileMatchCondition>();
                if (File.Exists(FiltersFilePath))
                {
                    SafeXmlDocument document = SafeXmlDocument.LoadFromXml(File.ReadAllText(FiltersFilePath));
                    foreach (XmlNode node in document.DocumentElement.ChildNodes)
                    {
                        // An unknown kind reads back as null and is left out.
                        FileMatchCondition condition = FileMatchCondition.FromXmlNode(node);
                        if (condition != null)
                            entries.Add(condition);
                    }
                }
                this.persistentEntries = entries.ToArray();
            }
            return this.persistentEntries;
        }
        set
        {
            this.persistentEntries = value;
            StringBuilder builder = new StringBuilder("<FILTERS>");
            foreach (FileMatchCondition condition in value)
                builder.Append(condition.ToConfigString());
            builder.Append("</FILTERS>");
            File.WriteAllText(FiltersFilePath, builder.ToString());
        }
    }

    public bool CanAccess(string path)
    {
        List<FileMatchCondition> conditions = new List<FileMatchCondition>(this.SessionEntries);
        conditions.AddRange(this.PersistentEntries);
        bool hasInclusive = false;
        bool included = false;
        foreach (FileMatchCondition condition in conditions)
        {
            // A folder has no size of its own, so size conditions judge files only.
            if (condition.Kind == ConditionKind.FileSize && PathHelper.IsDirectory(path))
                continue;

            bool matches = condition.IsMatch(path);
            if (!condition.IsActive)
            {
                if (matches)
                    return false;
            }
            else
            {
                hasInclusive = true;
                included |= matches;
            }
        }
        return !hasInclusive || included;
    }
}
