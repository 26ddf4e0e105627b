/*
 * Represents one archive entry as read from or written to the playlist JSON: an id, size, creation
 * date, tree hash and parsed description metadata. ReadFrom fills a fresh instance field by field
 * from a JSON reader positioned inside a track object. The string properties store their values as
 * UTF-8 bytes and return empty strings when unset.
 */
using System;
using System.Linq;
using System.Text;
using Newtonsoft.Json;

/// <summary>
/// ArchiveId and TreeHash are held as UTF-8 bytes; their getters return an empty string when unset.
/// </summary>
public class Track
{
    private byte[] m_ArchiveId;
    public long Size;
    private byte[] m_TreeHash;
    /// <summary>
    /// The default has an empty Source, so a track built by ReadFrom has usable metadata even if no
    /// description appears.
    /// </summary>
    public TrackMetadata Metadata = new TrackMetadata(null);
    public DateTime CreationDate = DateTime.MinValue;

    public Track(string archiveId, TrackMetadata metadata)
    {
        // Goes through the property setter, so a null or empty id leaves the id unset and the
        // getter returns an empty string.
        this.ArchiveId = archiveId;
        this.Metadata = metadata;
    }

    private Track()
    {
    }

    public string ArchiveId
    {
        get
        {
            if (this.m_ArchiveId != null && this.m_ArchiveId.Length != 0)
            {
                return Track.m_Encoding.GetString(this.m_ArchiveId);
            }
            return string.Empty;
        }
        set
        {
            // A null or empty value is ignored, so once set the archive id cannot be cleared.
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            this.m_ArchiveId = Track.m_Encoding.GetBytes(value);
        }
    }

    public string TreeHash
    {
        get
        {
            if (this.m_TreeHash != null && this.m_TreeHash.Length != 0)
            {
                return Track.m_Encoding.GetString(this.m_TreeHash);
            }
            return string.Empty;
        }
        set
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }
            this.m_TreeHash = Track.m_Encoding.GetBytes(value);
        }
    }

    public bool IsPlaceholder
    {
        get
        {
            // True when Source ends with the string returned by StringTable.a(46965); EndsWith
            // with one argument compares using the current culture.
            return this.Metadata.Source.EndsWith(StringTable.a(46965));
        }
    }

    //read a track record from the reader
    public static Track ReadFrom(JsonTextReader reader)
    {
        Track track = new Track();
        // Each pass reads a property name. The loop stops at the EndObject that closes this track,
        // leaving the reader on that token.
        while (reader.Read())
        {
            if (JsonToken.EndObject == reader.TokenType)
            {
                break;
            }
            if (reader.Value == null)
            {
                continue;
            }
            string text = reader.Value as string;
            // Each recognized key is followed by an explicit Read onto its value; unrecognized
            // keys and their values match no branch and are passed over.
            if (!(text != ("ArchiveId")))
            {
                reader.Read();
                track.ArchiveId = (string)reader.Value;
            }
            else if (!(text != ("CreationDate")))
            {
                try
                {
                    reader.Read();
                    // Accepts a reader-converted DateTime or a string; on failure it logs and
                    // CreationDate stays MinValue.
                    if (reader.Value is DateTime)
                    {
                        track.CreationDate = ((DateTime)reader.Value);
                    }
                    else
                    {
                        track.CreationDate = DateTime.Parse((string)reader.Value);
                    }
                }
                catch (Exception ex)
                {
                    AppLogger.Instance.Warning(string.Format("Error parsing iso8601 date: {0}: {1}", reader.Value, ex.ToString()));
                }
            }
            else if (!(text != ("Size")))
            {
                reader.Read();
                // Json.NET returns integer numbers as long. A quoted number arrives as a string
                // and is parsed, so "1024" becomes 1024. A failure here is not caught and leaves
                // ReadFrom.
                if (reader.Value is long)
                {
                    track.Size = (long)reader.Value;
                }
                else
                {
                    track.Size = long.Parse((string)reader.Value);
                }
            }
            else if (!(text != ("SHA256TreeHash")) || text == StringTable.a(46981))
            {
                reader.Read();
                track.TreeHash = ((string)reader.Value);
            }
            else if (!(text != ("ArchiveDescription")))
            {
                reader.Read();
                string metadata = (string)reader.Value;
                try
                {
                    track.Metadata = TrackMetadata.Parse(metadata);
                    // The archive-id fallback works only if ArchiveId came before ArchiveDescription in
                    // the object.
                    if (string.IsNullOrEmpty(track.Metadata.Source))
                    {
                        track.Metadata.Source = track.ArchiveId;
                    }
                }
                catch (Exception ex)
                {
                    // On failure Metadata keeps its previous value, the empty default unless a
                    // description was read earlier.
                    AppLogger.Instance.Warning(string.Format("Error parsing metadata: {0}: {1}", metadata, ex.ToString()));
                }
            }
        }
        return track;
    }

    private static UTF8Encoding m_Encoding = new UTF8Encoding();
}
