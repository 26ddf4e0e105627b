/*
 * Holds an in-memory list of archive tracks for one vault, along with the vault id and inventory
 * date, and reads or writes it as a JSON document. Every member that touches the list locks on the
 * list object itself, so readers get snapshot copies or totals while other threads add or remove
 * tracks. Load walks the JSON token by token and builds each track through Track.ReadFrom. Save
 * writes the same shape by hand to a temporary file, then moves that file over the target.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Threading;

public class Playlist
{
    /// <summary>
    /// Shared list guarded by locking on itself; every access in this class goes through Monitor on
    /// this object.
    /// </summary>
    private List<Track> m_cache = new List<Track>();
    public string VaultArn;
    public DateTime InventoryDate = DateTime.MinValue;

    public Track[] Tracks
    {
        get
        {
            //lock the list and return the tracks
            object @lock = this.m_cache;
            Track[] array;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Returns a copy, so callers can enumerate it while the list changes, and changes
                // to the array never reach the cache.
                array = m_cache.ToArray();
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
            return array;
        }
    }

    public bool IsEmpty
    {
        get
        {
            object @lock = this.m_cache;
            bool result;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                result = (m_cache.Count < 1);
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
            return result;
        }
    }

    /// <summary>
    /// Sums Size over all tracks, e.g. 100, 200 and 50 give 350; an empty list gives 0.
    /// </summary>
    public long TotalSize
    {
        get
        {
            //total size of all tracks
            long total = 0L;
            object @lock = this.m_cache;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Summed under the lock so a concurrent add or remove cannot change the list
                // mid-enumeration, which would throw.
                foreach (Track track in m_cache)
                {
                    total += track.Size;
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
            return total;
        }
    }

    public static Playlist Load(Stream stream)
    {
        // Stays false until the ArchiveList key is seen; after that only object starts are acted
        // on, each becoming a track.
        bool inArchiveList = false;
        Playlist playlist = new Playlist();
        JsonTextReader jsonTextReader = null;
        try
        {
            jsonTextReader = new JsonTextReader(new StreamReader(stream));
            while (jsonTextReader.Read())
            {
                //parse json
                if (!inArchiveList)
                {
                    // Tokens without a value, such as start-object markers, are skipped while
                    // scanning the header keys.
                    if (jsonTextReader.Value == null)
                    {
                        continue;
                    }
                    string text = jsonTextReader.Value as string;
                    // The double negation is a plain equality test, so this runs when the key is
                    // VaultARN; the extra Read steps onto its value.
                    if (!(text != ("VaultARN")))
                    {
                        jsonTextReader.Read();
                        playlist.VaultArn = (string)jsonTextReader.Value;
                    }
                    else if (text != "InventoryDate")
                    {
                        // Keys other than the three handled here fall through and are ignored.
                        if (text == "ArchiveList")
                        {
                            inArchiveList = true;
                        }
                    }
                    else
                    {
                        jsonTextReader.Read();
                        try
                        {
                            // The reader may hand back the date already as a DateTime or as a
                            // string. If both fail, InventoryDate keeps DateTime.MinValue.
                            if (jsonTextReader.Value is DateTime)
                            {
                                playlist.InventoryDate = ((DateTime)jsonTextReader.Value);
                            }
                            else
                            {
                                playlist.InventoryDate = DateTime.Parse((string)jsonTextReader.Value);
                            }
                        }
                        catch
                        {
                            AppLogger.Instance.Warning("Cannot parse Last backup iso time: " + jsonTextReader.Value.ToString());
                        }
                    }
                }
                else if (JsonToken.StartObject == jsonTextReader.TokenType)
                {
                    // ReadFrom consumes tokens up to the track's closing EndObject, so this loop
                    // resumes after the whole track object.
                    playlist.AddTrack(Track.ReadFrom(jsonTextReader));
                }
            }
        }
        catch (Exception ex)
        {
            // Any error ends reading, but the playlist is still returned with the header values
            // and tracks gathered so far, so a damaged file gives a partial list rather than an
            // exception.
            AppLogger.Instance.Warning("Error reading cache: " + ex.ToString());
        }
        finally
        {
            if (jsonTextReader != null)
            {
                jsonTextReader.Close();
                jsonTextReader = null;
            }
        }
        return playlist;
    }

    //writes the list to a temporary file and moves it into place
    public void Save(string file)
    {
        // Writing to a side file first leaves the existing target untouched until the final move.
        string tempFile = file + (".tmp");
        Stream stream = File.Open(tempFile, FileMode.Create, FileAccess.Write, FileShare.Read);
        try
        {
            // {0} is "VaultARN", {1} VaultArn, {3} "InventoryDate", {2} the formatted InventoryDate, {4}
            // "ArchiveList"; note {3} comes before {2}.
            string header = string.Format("{{\"{0}\":{1},\"{3}\":\"{2}\",\"{4}\":[", new object[]
			{
				"VaultARN",
				JsonConvert.ToString(this.VaultArn),
				TimeOffsetHelper.FormatUtcLong(this.InventoryDate),
				"InventoryDate",
				"ArchiveList"
			});
            stream.Write(this.m_Encoding.GetBytes(header), 0, this.m_Encoding.GetByteCount(header));
            object @lock = m_cache;
            bool lockTaken = false;
            try
            {
                Monitor.Enter(@lock, ref lockTaken);
                // Every record but the last gets a trailing comma. With three tracks, records 0
                // and 1 end in a comma and line break and record 2 in a line break only, keeping
                // the array valid JSON.
                for (int i = 0; i < m_cache.Count; i++)
                {
                    Track track = m_cache[i];
                    // Each record uses the keys ReadFrom recognizes. The tree-hash key is
                    // StringTable.a(46981), a name ReadFrom also accepts, and the description is
                    // the metadata's Serialize output quoted as a JSON string.
                    string text = string.Concat(new string[]
					{
						"{\"ArchiveId\":",
						JsonConvert.ToString(track.ArchiveId),
						",\"ArchiveDescription\":",
						JsonConvert.ToString(track.Metadata.Serialize()),
						",\"CreationDate\":",
						string.Format("\"{0}\",", track.CreationDate),
						string.Format("\"Size\":{0},\"", track.Size),
						StringTable.a(46981),
						"\":",
						JsonConvert.ToString(track.TreeHash),
						"}",
						(i + 1 < m_cache.Count) ? ",\r\n" : "\r\n"
					});
                    stream.Write(this.m_Encoding.GetBytes(text), 0, this.m_Encoding.GetByteCount(text));
                }
            }
            finally
            {
                if (lockTaken)
                {
                    Monitor.Exit(@lock);
                }
            }
            // Closes the array opened in the header, then the outer object.
            string footer = "]}";
            stream.Write(this.m_Encoding.GetBytes(footer), 0, this.m_Encoding.GetByteCount(footer));
        }
        finally
        {
            if (stream != null)
            {
                stream.Dispose();
            }
        }
        // Runs only after the stream is disposed, so the temp file is complete and closed when it
        // replaces the target. If writing threw, the move is skipped and the temp file remains.
        PathHelper.MoveFile(tempFile, file);
    }

    /// <summary>
    /// Removes only the first track whose ArchiveId matches; if none matches, it logs a warning and
    /// leaves the list unchanged.
    /// </summary>
    public void RemoveTrack(string archiveId)
    {
        object @lock = this.m_cache;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(@lock, ref lockTaken);
            Track found = null;
            foreach (Track track in m_cache)
            {
                if (track.ArchiveId == archiveId)
                {
                    found = track;
                    break;
                }
            }
            // Removal happens after the loop ends, since changing the list inside foreach would
            // throw.
            if (found != null)
            {
                m_cache.Remove(found);
            }
            else
            {
                AppLogger.Instance.Warning("Could not find file to remove in cache!");
            }
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(@lock);
            }
        }
    }

    public void AddTrack(Track track)
    {
        //lock the list, add the track
        object @lock = this.m_cache;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(@lock, ref lockTaken);
            // No check is made for a null track or one already in the list.
            this.m_cache.Add(track);
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(@lock);
            }
        }
    }

    public void Clear()
    {
        //lock the list and clear
        object @lock = this.m_cache;
        bool lockTaken = false;
        try
        {
            Monitor.Enter(@lock, ref lockTaken);
            this.m_cache.Clear();
        }
        finally
        {
            if (lockTaken)
            {
                Monitor.Exit(@lock);
            }
        }
    }

    private ASCIIEncoding m_Encoding = new ASCIIEncoding();
}
