using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// A retrieval job: what is sent to start it and what the service tells about it. The local
/// target travels in the job's description, so a job listed or described later still has it.
/// </summary>
public class ByteRange
{
    public string Id;
    public ResourceKind Kind = ResourceKind.Archive;
    public Mode Mode = Mode.Standard;
    public long RangeStart;
    public long RangeLength;
    public long ArchiveSize;
    public long InventorySize;
    public CacheRecord Record = new CacheRecord(string.Empty, new TrackMetadata(string.Empty));
    /// <summary>
    /// The archive id.
    /// </summary>
    public string ArchiveId;
    public DateTime CreationDate = DateTime.MinValue;
    public bool IsComplete;
    /// <summary>
    /// The tree hash of the whole archive.
    /// </summary>
    public string ArchiveTreeHash;
    /// <summary>
    /// The tree hash of the job's output (the range when the job has one).
    /// </summary>
    public string TreeHash;

    /// <summary>
    /// Only part of the archive is retrieved. A job that the service describes with a range over
    /// the whole archive has none.
    /// </summary>
    public bool HasRange
    {
        get { return this.RangeLength > 0; }
    }

    public static string KindName(ResourceKind kind)
    {
        return kind == ResourceKind.Inventory ? "inventory-retrieval" : "archive-retrieval";
    }

    /// <summary>
    /// The Initiate Job body.
    /// </summary>
    public string ToRequestBody()
    {
        Dictionary<string, object> body = new Dictionary<string, object>();
        body.Add("Type", KindName(this.Kind));
        if (this.Kind == ResourceKind.Inventory)
        {
            body.Add("Format", "JSON");
        }
        else
        {
            body.Add("ArchiveId", this.ArchiveId);
            body.Add("Tier", TierName(this.Mode));
            if (this.HasRange)
                body.Add("RetrievalByteRange", this.RangeStart + "-" + (this.RangeStart + this.RangeLength - 1));
        }
        if (!String.IsNullOrEmpty(this.Record.Key))
            body.Add("Description", this.Record.Serialize());
        return new JavaScriptSerializer().Serialize(body);
    }

    /// <summary>
    /// One job as the Describe Job reply gives it.
    /// </summary>
    public static ByteRange Parse(Stream stream)
    {
        string json = new StreamReader(stream).ReadToEnd();
        return FromDictionary(new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>);
    }

    /// <summary>
    /// One job of a Describe Job reply or of the job list.
    /// </summary>
    public static ByteRange FromDictionary(Dictionary<string, object> job)
    {
        ByteRange result = new ByteRange();
        result.Id = Text(job, "JobId");
        result.Kind = Text(job, "Action") == "InventoryRetrieval" ? ResourceKind.Inventory : ResourceKind.Archive;
        result.ArchiveId = Text(job, "ArchiveId");
        result.ArchiveSize = Number(job, "ArchiveSizeInBytes");
        result.InventorySize = Number(job, "InventorySizeInBytes");
        result.Mode = TierFromName(Text(job, "Tier"));
        result.Record = CacheRecord.Parse(Text(job, "JobDescription"));
        result.ArchiveTreeHash = Text(job, "ArchiveSHA256TreeHash");
        result.TreeHash = Text(job, "SHA256TreeHash");
        object completed;
        result.IsComplete = job.TryGetValue("Completed", out completed) && completed is bool && (bool)completed;
        string created = Text(job, "CreationDate");
        if (!String.IsNullOrEmpty(created))
            result.CreationDate = DateTime.Parse(created, CultureInfo.InvariantCulture);

        // "start-end", both ends inclusive: "0-1048575" is start 0 and length 1048576.
        string range = Text(job, "RetrievalByteRange");
        int dash = String.IsNullOrEmpty(range) ? -1 : range.IndexOf('-');
        if (dash > 0)
        {
            long start = long.Parse(range.Substring(0, dash), CultureInfo.InvariantCulture);
            long length = long.Parse(range.Substring(dash + 1), CultureInfo.InvariantCulture) - start + 1;
            if (start != 0 || length != result.ArchiveSize)
            {
                result.RangeStart = start;
                result.RangeLength = length;
            }
        }
        return result;
    }

    public static string TierName(Mode mode)
    {
        switch (mode)
        {
        case Mode.Expedited:
            return "Expedited";
        case Mode.Bulk:
            return "Bulk";
        default:
            return "Standard";
        }
    }

    private static Mode TierFromName(string tier)
    {
        if (tier == "Expedited")
            return Mode.Expedited;
        // A job without a tier runs in the service's default tier.
        if (String.IsNullOrEmpty(tier) || tier == "Standard")
            return Mode.Standard;
        if (tier == "Bulk")
            return Mode.Bulk;
        return Mode.Unknown;
    }

    private static string Text(Dictionary<string, object> job, string name)
    {
        object value;
        if (job.TryGetValue(name, out value) && value != null)
            return value.ToString();
        return null;
    }

    private static long Number(Dictionary<string, object> job, string name)
    {
        object value;
        if (job.TryGetValue(name, out value) && value != null)
            return Convert.ToInt64(value, CultureInfo.InvariantCulture);
        return 0;
    }
}
