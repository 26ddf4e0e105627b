using System;
using System.Globalization;
using System.Text;

/// <summary>
/// Where a retrieved archive goes. It is written into the retrieval job's description and read
/// back from it, so a job listed or described later still knows its local target.
/// </summary>
public class CacheRecord
{
    /// <summary>
    /// The local target path.
    /// </summary>
    public string Key;
    /// <summary>
    /// The archive's remote path.
    /// </summary>
    public string Description;
    /// <summary>
    /// The archive's modified time.
    /// </summary>
    public DateTime Modified;
    /// <summary>
    /// The archive's options.
    /// </summary>
    public EntryHeader Options;

    public CacheRecord(string path, TrackMetadata meta)
    {
        this.Key = path ?? string.Empty;
        this.Description = meta.Source;
        this.Modified = meta.Modified;
        this.Options = meta.Options;
    }

    /// <summary>
    /// Four parts separated by '|': the target path and the remote path as Base64 of their UTF-8
    /// bytes, the modified time in round-trip form and the options, so the text stays within the
    /// printable ASCII a job description allows.
    /// </summary>
    public string Serialize()
    {
        return Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Key)) + "|"
            + Convert.ToBase64String(Encoding.UTF8.GetBytes(this.Description)) + "|"
            + this.Modified.ToString("o", CultureInfo.InvariantCulture) + "|"
            + (this.Options == null ? string.Empty : this.Options.Serialize());
    }

    /// <summary>
    /// A description that was not written by Serialize gives a record with no key and no
    /// description.
    /// </summary>
    public static CacheRecord Parse(string text)
    {
        string[] parts = String.IsNullOrEmpty(text) ? new string[0] : text.Split('|');
        if (parts.Length == 4)
        {
            try
            {
                string path = Encoding.UTF8.GetString(Convert.FromBase64String(parts[0]));
                string remote = Encoding.UTF8.GetString(Convert.FromBase64String(parts[1]));
                DateTime modified = DateTime.Parse(parts[2], CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind);
                EntryHeader options = parts[3].Length == 0 ? null : EntryHeader.Parse(parts[3]);
                return new CacheRecord(path, new TrackMetadata(remote, modified, options));
            }
            catch (FormatException)
            {
            }
        }
        return new CacheRecord(string.Empty, new TrackMetadata(string.Empty));
    }
}
