/*
 * Holds which differences a tree comparison reports and its compare mode, and stores them to or
 * restores them from a SettingNode tree. SaveTo writes the mode as a string child plus the three
 * report flags, with keys and values taken from StringTable. Load builds a fresh instance with
 * defaults: mode PresenceAndContent and flags false. It overrides each value only when its child
 * node is present, so partial or absent settings still yield usable settings.
 */
using System;

/// <summary>
/// Which differences a tree comparison reports
/// </summary>
public class ReportSettings
{
    public bool ReportAll;

    public bool ReportMissing;

    public bool ReportExtra;

    public bool ReportChanged;

    /// <summary>
    /// This default remains whenever no mode is stored or the stored text matches none of the known
    /// values.
    /// </summary>
    public CompareMode Mode = CompareMode.PresenceAndContent;

    public ReportSettings()
    {
    }

    /// <summary>
    /// Writes the settings below the given node
    /// </summary>
    public SettingNode SaveTo(SettingNode node)
    {
        switch (Mode)
        {
            case CompareMode.Presence:
                node.SetChild(new SettingNode(StringTable.Get(42278), StringTable.Get(42706)));
                break;
            case CompareMode.Content:
                node.SetChild(new SettingNode(StringTable.Get(42278), StringTable.Get(42710)));
                break;
            case CompareMode.PresenceAndContent:
                node.SetChild(new SettingNode(StringTable.Get(42278), StringTable.Get(42718)));
                break;
            // Any other enum value is saved as the PresenceAndContent text, and a warning is
            // logged.
            default:
                node.SetChild(new SettingNode(StringTable.Get(42278), StringTable.Get(42718)));
                AppLogger.Instance.Warning(StringTable.Get(42689));
                break;
        }

        node.SetChild(new SettingNode(StringTable.Get(42644), ReportMissing));
        node.SetChild(new SettingNode(StringTable.Get(42681), ReportExtra));
        node.SetChild(new SettingNode(StringTable.Get(42633), ReportChanged));
        // Returns the node it was given, with its children added or replaced.
        return node;
    }

    /// <summary>
    /// Reads the settings from the given node
    /// </summary>
    public static ReportSettings Load(SettingNode node)
    {
        // Starting from defaults means a missing child node leaves that value at its default, not
        // at an error.
        ReportSettings settings = new ReportSettings();
        try
        {
            SettingNode modeNode = node.FindChild(StringTable.Get(42663));
            if (modeNode != null)
            {
                string mode = modeNode.StringValue;
                if (mode == StringTable.Get(42579))
                {
                    settings.Mode = CompareMode.Presence;
                }
                else if (mode == StringTable.Get(42583))
                {
                    settings.Mode = CompareMode.Content;
                }
                else if (mode == StringTable.Get(42591))
                {
                    settings.Mode = CompareMode.PresenceAndContent;
                }
                else
                {
                    // An unrecognized mode string keeps the default PresenceAndContent and logs a
                    // warning rather than failing.
                    AppLogger.Instance.Warning(StringTable.Get(42562));
                }
            }

            SettingNode missingNode = node.FindChild(StringTable.Get(42523));
            if (missingNode != null)
            {
                settings.ReportMissing = missingNode.BoolValue;
            }

            SettingNode extraNode = node.FindChild(StringTable.Get(42504));
            if (extraNode != null)
            {
                settings.ReportExtra = extraNode.BoolValue;
            }

            SettingNode changedNode = node.FindChild(StringTable.Get(42550));
            if (changedNode != null)
            {
                settings.ReportChanged = changedNode.BoolValue;
            }
        }
        catch (Exception ex)
        {
            // On an exception, values read before it are kept, the rest stay at their defaults,
            // and the settings are still returned.
            AppLogger.Instance.Warning(StringTable.Get(42534) + ex.ToString());
        }
        return settings;
    }
}
