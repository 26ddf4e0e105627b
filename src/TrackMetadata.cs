using System;
using System.Linq;
using System.Text;

/// <summary>
/// The constructors replace a null source with an empty string.
/// </summary>
public class TrackMetadata
{
    public string Source = string.Empty;
    public DateTime Modified = DateTime.MinValue;
    public EntryHeader Options = new EntryHeader();

    private TrackMetadata()
    {
    }

    public TrackMetadata(string source, DateTime modified, EntryHeader options)
    {
        this.Source = source ?? string.Empty;
        this.Modified = modified;
        this.Options = options;
    }

    public TrackMetadata(string source, DateTime modified)
    {
        this.Source = source ?? string.Empty;
        this.Modified = modified;
    }

    public TrackMetadata(string source)
    {
        this.Source = source ?? string.Empty;
    }

    /// <summary>
    /// The part of Source after its last separator: remote names use '/', a plain path another
    /// client wrote may use '\'.
    /// </summary>
    public string FileName
    {
        get
        {
            return this.Source.Substring(this.Source.LastIndexOfAny(new char[] { '/', '\\' }) + 1);
        }
    }

    /// <summary>
    /// Source is Base64 of its UTF-8 bytes, so any characters survive the surrounding text. The
    /// options part is added only when IsTransformed is true.
    /// </summary>
    public string Serialize()
    {
        StringBuilder builder = new StringBuilder();
        builder.AppendFormat(StringTable.a(45245), Convert.ToBase64String(TrackMetadata.m_Encoding.GetBytes(this.Source)));
        builder.AppendFormat(StringTable.a(45226), TimeOffsetHelper.FormatUtcShort(this.Modified));
        builder.AppendFormat(StringTable.a(45141), TrackMetadata.FormatTag);
        if (this.Options.IsTransformed)
        {
            builder.AppendFormat(StringTable.a(45127), this.Options.Serialize());
        }
        builder.Append(StringTable.a(45170));
        return builder.ToString();
    }

    public static TrackMetadata Parse(string metadata)
    {
        // Null or empty input yields metadata with an empty Source.
        return MetadataParser.Parse(metadata);
    }

    private static readonly string FormatTag = StringTable.a(45173);

    private static UTF8Encoding m_Encoding = new UTF8Encoding();
}
