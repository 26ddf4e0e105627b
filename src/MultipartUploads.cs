using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Ionic.Zip;
using Newtonsoft.Json;
using System.Security.Cryptography;
using System.Xml.Serialization;
using System.Management;

/// <summary>
/// This class represents the information regarding a segment of a download.
/// </summary>
public class SegmentTracker
{
    public string UploadId;

    public bool IsActive;

    long totalSize;

    CancellationHandle[] handles;

    List<PartRange> members = new List<PartRange>();

    public int SelectedIndex = -1;

    public SegmentTracker( CancellationHandle[] handles, long totalSize )
    {
        this.handles = handles;

        this.totalSize = totalSize;
    }

    public void AddSegment( PartRange range )
    {
        lock (members)
        {
            // Only an exact repeat of start and length is skipped, so the same bytes added with
            // different bounds are stored and counted again.
            if (ContainsRange(range.Start, range.Length) == false)
                members.Add( range );
        }
    }

    public bool ContainsRange( long offset, long length )
    {
        // AddSegment already holds this lock when it calls here. Monitor locks are re-entrant, so
        // this does not block.
        lock (members)
        {
            foreach(var member in members)
            {
                if (member.Start == offset && member.Length == length)
                    return true;
            }

            return false;
        }
    }

    public bool IsFullyCovered
    {
        get
        {
            long covered = 0;

            lock( members )
            {
                foreach( var member in members )
                {
                    covered += member.Length;
                }
            }

            // Coverage is judged only by the summed lengths, not by position. This is true only
            // when the stored lengths add up to exactly totalSize.
            return covered == totalSize;
        }
    }

    public bool HasUploadId
    {
        get
        {
            return !string.IsNullOrEmpty( UploadId );
        }
    }

    public void CancelAll()
    {
        if( handles == null )
            return;

        lock( members )
        {
            // The loop uses a local copy of the array because the field is cleared once the loop
            // finishes; a call that waited here while another cleared it finds null and returns.
            CancellationHandle[] current = handles;
            if( current == null )
                return;

            for( int n = 0; n < current.Length; n++ )
            {
                current[n].Cancel();
            }

            // Clearing the array makes any later call return at the null check, so each handle is
            // cancelled at most once through this tracker.
            handles = null;
        }
    }
}

/// <summary>
/// Helper class containing information of a list of byte ranges.
/// </summary>
public class RangeManifest
{
    /// <summary>
    /// The byte ranges
    /// </summary>
    public PartRange[] Ranges
    {
        get
        {
            // Each read returns a new array copy, so changing it does not alter the manifest.
            return this.ranges.ToArray();
        }
    }

    public string Marker
    {
        get
        {
            return this.m_Marker;
        }
    }

    List<PartRange> ranges = new List<PartRange>();

    string m_Marker = string.Empty;

    /// <summary>
    /// Constructor of an RangeManifest objects
    /// </summary>
    RangeManifest()
    {
    }

    /// <summary>
    /// Helper method to create a range manifest structure given a stream.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <returns></returns>
    public static RangeManifest Parse( Stream stream )
    {
        string json = new StreamReader( stream ).ReadToEnd();

        var obj = new JavaScriptSerializer().DeserializeObject( json ) as Dictionary<string, object>;

        RangeManifest toReturn = new RangeManifest();

        // A missing or null "Parts" gives an empty range list rather than an error.
        if( obj.ContainsKey( "Parts" ) )
        {
            if( obj[ "Parts" ] != null )
            {
                var elements = obj[ "Parts" ] as object[];
                foreach( var element in elements )
                {
                    toReturn.ranges.Add( PartRange.FromObject( element ) );
                }
            }
        }

        // Marker stays an empty string when the marker is absent or null.
        if( obj.ContainsKey( "Marker" ) )
        {
            if(obj["Marker"] != null)
                toReturn.m_Marker = obj[ "Marker" ].ToString();
        }

        return toReturn;
    }
}

/// <summary>
/// Byte range
/// </summary>
public class PartRange
{
    /// <summary>
    /// Offset to start download in the archive
    /// </summary>
    public long Start;

    /// <summary>
    /// Amount of bytes to download
    /// </summary>
    public long Length;

    /// <summary>
    /// The hash
    /// </summary>
    public string TreeHash;

    /// <summary>
    /// Prevents a default instance of the <see cref="PartRange"/> class from being created.
    /// </summary>
    PartRange()
    { 
    }

    public PartRange( long start, long length, string treeHash )
    {
        Start = start;
        this.Length = length;
        this.TreeHash = treeHash;
    }

    /// <summary>
    /// Helper method to create a byte range given a object.
    /// </summary>
    /// <param name="obj">The obj.</param>
    /// <returns></returns>
    public static PartRange FromObject( object obj )
    {
        PartRange result = new PartRange();
        var dict = obj as Dictionary<string, object>;

        //Get the information range of this file
        if( dict[ "RangeInBytes" ] != null )
        {
            string range = dict[ "RangeInBytes" ].ToString();
            int index = range.IndexOf( '-' );

            // Only the first dash splits start from end. Text with no dash is rejected here rather
            // than parsed as one number.
            if( index == -1 ) throw new Exception( "Unknown byte range format: " + range );

            result.Start = long.Parse( range.Substring( 0, index ) );
            // The range text is inclusive at both ends, so the length adds one. For example,
            // "0-1048575" gives Start 0 and Length 1048576.
            result.Length = long.Parse( range.Substring( index + 1 ) ) - result.Start + 1;
        }
        if( dict[ "SHA256TreeHash" ] != null )
            result.TreeHash = dict[ "SHA256TreeHash" ].ToString();

        return result;
    }
}

/// <summary>
/// This class represents a manifest (list of entries and a marker)
/// </summary>
public class Manifest
{
    /// <summary>
    /// List of entries of the manifest.
    /// </summary>
    public ManifestEntry[] Entries
    {
        get
        {
            return this.entries.ToArray();
        }
    }

    public string Marker
    {
        get
        {
            return this.m_Marker;
        }
    }

    List<ManifestEntry> entries = new List<ManifestEntry>();

    string m_Marker = string.Empty;

    /// <summary>
    /// Prevents a default instance of the <see cref="Manifest"/> class from being created.
    /// </summary>
    Manifest()
    { 
    }

    /// <summary>
    /// Helper method to create a manifest given a stream.
    /// </summary>
    /// <param name="stream">The stream.</param>
    /// <returns></returns>
    public static Manifest Parse( Stream stream )
    {
        string json = new StreamReader( stream ).ReadToEnd();

        var obj = new JavaScriptSerializer().DeserializeObject( json ) as Dictionary<string, object>;

        Manifest response = new Manifest();
        // A missing or null "UploadsList" gives an empty entry list.
        if( obj.ContainsKey( "UploadsList" ) )
        {
            if( obj[ "UploadsList" ] != null )
            {
                var elements = obj[ "UploadsList" ] as object[];
                foreach( var element in elements )
                {
                    response.entries.Add( ManifestEntry.FromObject( element ) );
                }
            }
        }

        if( obj.ContainsKey( "Marker" ) )
        {
            if( obj[ "Marker" ] != null )
                response.m_Marker = obj[ "Marker" ].ToString();
        }

        return response;
    }
}

/// <summary>
/// This class represents a manifest entry
/// </summary>
public class ManifestEntry
{
    public TrackMetadata Metadata = new TrackMetadata( (string)null );

    /// <summary>
    /// The time
    /// </summary>
    public DateTime Modified = DateTime.MinValue;

    public string UploadId;

    /// <summary>
    /// Size of the content of this item
    /// </summary>
    public long PartSize;

    public string VaultArn;

    public ManifestEntry()
    {
    }

    /// <summary>
    /// Creates a manifest entry object given an object.
    /// </summary>
    /// <param name="obj">The obj.</param>
    /// <returns></returns>
    public static ManifestEntry FromObject( object obj )
    {
        ManifestEntry entry = new ManifestEntry();

        var dict = obj as Dictionary<string, object>;

        if( dict[ "ArchiveDescription" ] != null )
        {
            string description = dict[ "ArchiveDescription" ].ToString();
            entry.Metadata = TrackMetadata.Parse( description );
        }

        if( dict[ "CreationDate" ] != null )
        {
            // DateTime.Parse uses the current culture. When "CreationDate" is null, Modified stays
            // DateTime.MinValue.
            entry.Modified = DateTime.Parse( dict[ "CreationDate" ].ToString() );
        }

        if( dict[ "MultipartUploadId" ] != null )
            entry.UploadId = dict[ "MultipartUploadId" ].ToString();

        if( dict[ "PartSizeInBytes" ] != null )
        {
            // The value goes through ToString before parsing, so both a JSON number and a numeric
            // string are accepted.
            entry.PartSize = long.Parse( dict[ "PartSizeInBytes" ].ToString() );
        }

        if( dict[ "VaultARN" ] != null )
            entry.VaultArn = dict[ "VaultARN" ].ToString();

        return entry;
    }
}

/// <summary>
/// A name/value pair
/// </summary>
public class Header
{
    public string Key;

    public string Value;

    public Header( string key, string value )
    {
        Key = key;
        this.Value = value;
    }
}

/// <summary>
/// Converter class of Header[] to json object and vice-versa
/// </summary>
public static class HeaderJson
{
    /// <summary>
    /// Converts a header array to a json (map)
    /// </summary>
    /// <param name="headers">The headers.</param>
    /// <returns></returns>
    public static string SerializeAsMap( Header[] headers )
    {
        var map = new Dictionary<string, object>();

        foreach( var header in headers )
        {
            // Dictionary.Add throws ArgumentException on a duplicate key, so the header keys must
            // be unique.
            map.Add( header.Key, header.Value );
        }

        var rv = new Dictionary<string, object>();

        // The output shape is {"Tags":{...}}, which is the same shape ParseHeaders reads
        // back.
        rv.Add( "Tags", map );

        return new JavaScriptSerializer().Serialize( rv );
    }

    /// <summary>
    /// Converts the keys of a header array to a json (array)
    /// </summary>
    /// <param name="headers">The headers.</param>
    /// <returns></returns>
    public static string SerializeAsList( Header[] headers )
    {
        var keys = new List<object>();

        foreach( var header in headers )
        {
            keys.Add( header.Key );
        }

        var rv = new Dictionary<string, object>();

        // Only the keys are written, so the values cannot be rebuilt from this form.
        rv.Add( "TagKeys", keys.ToArray() );

        return new JavaScriptSerializer().Serialize( rv );
    }

    /// <summary>
    /// Converts a json (map) to a header array
    /// </summary>
    /// <param name="fs">The fs.</param>
    /// <returns></returns>
    public static Header[] ParseHeaders( Stream fs )
    {
        string json = new StreamReader( fs ).ReadToEnd();

        var obj = new JavaScriptSerializer().DeserializeObject( json ) as Dictionary<string, object>;

        List<Header> nvp = new List<Header>();

        // A missing or null "Tags" gives an empty array.
        if( obj.ContainsKey( "Tags" ) )
        {
            if( obj[ "Tags" ] != null )
            {
                var dict = obj[ "Tags" ] as Dictionary<string, object>;
                foreach( var key in dict.Keys )
                {
                    nvp.Add( new Header( key, dict[ key ].ToString() ) );
                }
            }
        }

        return nvp.ToArray();
    }
}

public static class ModeConverter
{
    public static string ToText( Mode mode )
    {
        switch( mode )
        {
            case Mode.Expedited:
                return "finish";
            case Mode.Standard:
                return "disregard";
            case Mode.Bulk:
                return "retry";
            case Mode.Unknown:
            // Values with no case of their own also become "unknown", which FromText turns back
            // into Mode.Unknown.
            default:
                return "unknown";
        }
    }

    public static Mode FromText( string value )
    {
        // Matching is exact and case-sensitive. Any other text, including null, maps to Unknown.
        if( value == "finish" )
            return Mode.Expedited;

        if( value == "disregard" )
            return Mode.Standard;

        if( value == "retry" )
            return Mode.Bulk;

        return Mode.Unknown;
    }
}
