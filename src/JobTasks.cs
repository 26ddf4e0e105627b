/*
 * Defines the request tasks that drive a remote job workflow for one account: posting item
 * headers, paging through the job list, starting inventory or archive jobs, polling a job until it
 * completes, and downloading an inventory result into a local cache file. Most tasks follow one Do
 * pattern: run base.Do, return early when stopped, call PrepareRequest, build the request with
 * GetRequest, then report through SetStatusInfo. CooldownTask makes no request of its own; on
 * every poll it runs a nested ResourceFetchTask and replaces its target with the fetched state.
 * Constructors call AssignStatus only after filling in the fields that the status text reads.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Reflection;
using System.Management;
using System.Diagnostics;
using System.Collections.Generic;
using System.Threading;
using Ionic.Zip;
using Newtonsoft.Json;

public class PostItemsTask : ApiRequest
{
    /// <summary>
    /// The headers are sent together as one JSON list, and their count appears in both status
    /// texts.
    /// </summary>
    private Header[] headers;
    protected override void AssignStatus()
    {
        Status = String.Format(StringTable.Get(44640), this.headers.Length, account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }

    public PostItemsTask(NameValue account, Header[] headers) : base(account)
    {
        this.headers = headers;
        SetParameter(StringTable.Get(44551), StringTable.Get(44557));
        AssignStatus();
    }
    /// <summary>
    /// Returns false only when base.Do fails; a stopped task or an empty header array returns true
    /// without sending anything. The response is read to the end and discarded, so success means
    /// only that GetResponse did not throw.
    /// </summary>
    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        if (headers.Length == 0)
            return true;

        PrepareRequest();
        string body = HeaderJson.SerializeAsList(this.headers);
        // The hash is computed from the exact string written below, and it is assigned before
        // GetRequest is called.
        PayloadHash = Sha256Hex(body);
        System.Net.HttpWebRequest webRequest = GetRequest(StringTable.Get(44598), StringTable.Get(44601));
        // ContentLength is the UTF-8 byte count, which matches StreamWriter's default UTF-8
        // encoding; body.Length would undercount non-ASCII text, e.g. "é" is one char but two
        // bytes.
        webRequest.ContentLength = Encoding.UTF8.GetByteCount(body);
        using (var writer = new StreamWriter(webRequest.GetRequestStream()))
        {
            writer.Write(body);
        }
        using (System.Net.WebResponse response = webRequest.GetResponse())
        using (var stream = response.GetResponseStream())
        {
            new StreamReader(stream).ReadToEnd();
        }
        this.SetStatusInfo(String.Format(StringTable.Get(44604), this.headers.Length, account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
public class PageListTask : ApiRequest
{
	/// <summary>
	/// Returns a fresh array copy, so callers cannot change the list the task holds.
	/// </summary>
	public ByteRange[] Jobs { get { return this.entries.ToArray(); } }
    protected override void AssignStatus()
    {
        Status = StringTable.Get(45007) + account.Value + StringTable.Get(45053) + ProfileManager.Current.GetRegionName(account.Name);
    }

	private List<ByteRange> entries = new List<ByteRange>();

    public PageListTask(NameValue account) : base(account)
    {
        AssignStatus();
    }
    /// <summary>
    /// Pages through the job list: each response's jobs are appended and the marker it returns is
    /// sent with the next request. Stopping between pages keeps the pages already read and still
    /// returns true with a status.
    /// </summary>
    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        string marker = null;
        // Clearing first makes a repeated Do rebuild the list rather than append duplicates.
        this.entries.Clear();
        do
        {
            // Removing the parameter on the first pass keeps a marker left over from an earlier Do
            // call from being sent.
            if (!String.IsNullOrEmpty(marker))
                this.SetParameter(StringTable.Get(45027), marker);
            else
                this.RemoveParameter(StringTable.Get(45027));

            using (WebResponse webResp = GetRequest(StringTable.Get(45028), StringTable.Get(45032)).GetResponse())
            using (Stream stream = webResp.GetResponseStream())
            {
                Parser page = Parser.Parse(stream);
                this.entries.AddRange(page.Jobs);
                marker = page.Marker;
            }
        }
        while (!String.IsNullOrEmpty(marker) && !this.isStopped);

        this.SetStatusInfo(String.Format(StringTable.Get(44947), this.entries.Count, account.Value) + ProfileManager.Current.GetRegionName(account.Name));
        return true;
    }
}
public class CooldownTask : ApiRequest
{
    public ByteRange Target { get { return this.target; } }
    protected override void AssignStatus()
    {
        this.UpdateStatus(0);
    }

    private ByteRange target = new ByteRange();

    public CooldownTask(NameValue account, ByteRange target) : base(account)
    {
        this.target = target;
        this.UpdateStatus(0);
    }

    /// <summary>
    /// Builds the status from the target's kind, and for an archive also sets TotalBytes to the
    /// range length or the whole archive size. The range is shown inclusive: start 0 and length
    /// 1048576 display as 0 to 1048575. A positive delay appends the local time of the next poll;
    /// any kind other than the two handled throws.
    /// </summary>
    private void UpdateStatus(double delaySeconds)
    {
        switch (this.Target.Kind)
        {
        case ResourceKind.Inventory:
            Status = String.Format(StringTable.Get(44936), ByteRange.KindName(this.Target.Kind), account.Value, account.Name);
            break;
        case ResourceKind.Archive:
            this.TotalBytes = this.Target.HasRange ? this.Target.RangeLength : this.Target.ArchiveSize;
            String kindText = this.Target.HasRange ?
                String.Format(StringTable.Get(44969), ByteRange.KindName(this.Target.Kind), this.Target.RangeStart, this.Target.RangeStart + this.Target.RangeLength - 1) :
                ByteRange.KindName(this.Target.Kind);
            Status = String.Format(StringTable.Get(44867), new object[] { kindText, account.Value, this.Target.Record.Description, account.Name, ModeConverter.ToText(this.Target.Mode).ToLower() });
            break;
        default:
            throw new Exception(StringTable.Get(44900));
        }
        
        if (delaySeconds > 0)
            Status = Status + StringTable.Get(44814) + DateTime.Now.AddSeconds(delaySeconds).ToString() + StringTable.Get(44863);
    }

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        // An archive target without a record key or description fails at once with a failure code
        // and message, before any polling.
        if (Target.Kind == ResourceKind.Archive && (String.IsNullOrEmpty(Target.Record.Key) || String.IsNullOrEmpty(Target.Record.Description)))
        {
            this.FailureCode = StringTable.Get(44861);
            this.FailureMessage = String.Format(StringTable.Get(43218), ProductInfo.CompanyName);
            return false;
        }

        // Each pass fetches the job's state through a new ResourceFetchTask that shares this
        // task's credentials, copies its failure on error, and returns true once the job reports
        // IsComplete.
        while (true)
        {
            ResourceFetchTask stat = new ResourceFetchTask(account, Target.Id) { Credentials = this.Credentials };
            if (!WorkerPool.ProcessTask(stat))
            {
                this.FailureCode = stat.FailureCode;
                this.FailureMessage = stat.FailureMessage;
                return false;
            }

            // The fetched state replaces the target, so later status text and Cancel use it.
            this.target = stat.Info;
            if (stat.Info.IsComplete)
                return true;

            // The default wait is MaxItems.Value minutes; it stays in force when no required delay
            // applies or that delay has already passed.
            double sleepTime = AppSettings.Instance.MaxItems.Value * 60;
            TimeSpan elapsed = DateTime.Now - this.target.CreationDate;
            int requiredDelay = 0;
            // Example: a Standard job created one hour ago has elapsed 3600 s, less than 10800, so
            // sleepTime becomes creation plus 10800 minus now, about 7200 s. Expedited sets 60 s
            // and leaves requiredDelay at 0, so it polls every minute. An unknown mode logs a
            // warning and keeps the default wait.
            if (this.Target.Kind == ResourceKind.Archive)
            {
                switch (this.Target.Mode)
                {
                case Mode.Expedited:
                    sleepTime = 60;
                    break;
                case Mode.Standard:
                    requiredDelay = 10800;
                    break;
                case Mode.Bulk:
                    requiredDelay = 18000;
                    break;
                default:
                    AppLogger.Instance.Warning(StringTable.Get(43255));
                    break;
                }
            }
            else if (ResourceKind.Inventory == this.Target.Kind)
                requiredDelay = 10800;
            else
                throw new Exception(StringTable.Get(43160));

            // Duration() takes the absolute value, so a creation date in the future is measured by
            // its distance from now.
            if (elapsed.Duration().TotalSeconds < requiredDelay)
            {
                TimeSpan remaining = this.target.CreationDate.AddSeconds(requiredDelay) - DateTime.Now;
                sleepTime = remaining.TotalSeconds;
            }
            this.UpdateStatus(sleepTime);

            // Sleeping one second at a time lets a stop take effect within about a second. The
            // loop runs sleepTime rounded up, e.g. 7200 iterations for 7199.4; zero or negative
            // skips straight to the next poll.
            for (var i = 0; i < sleepTime; i++)
            {
                if (this.isStopped)
                    return true;
                Thread.Sleep(1000);
            }
        }
    }

    /// <summary>
    /// Records the target's id in EntryListStore before the base cancel runs.
    /// </summary>
    public override void Cancel()
    {
        EntryListStore.Add(Target.Id);
        base.Cancel();
    }
}
public class ResourceFetchTask : ApiRequest
{
    protected override void AssignStatus()
    {
        Status = String.Format(StringTable.Get(43170), this.Info.Id, ProfileManager.Current.GetRegionName(account.Name));
    }

    public ByteRange Info = new ByteRange();

    public ResourceFetchTask(NameValue account, string id) : base(account)
    {
        this.Info.Id = id;
        AssignStatus();
    }
    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        // The job id is appended to the request path, and the parsed response replaces Info
        // entirely, including the id that the constructor set.
        using (WebResponse webResp = GetRequest(StringTable.Get(43081), StringTable.Get(43085) + this.Info.Id).GetResponse())
        using (Stream stream = webResp.GetResponseStream())
		    this.Info = ByteRange.Parse(stream);

        this.SetStatusInfo(String.Format(StringTable.Get(43127), this.Info.Id));
        return true;
    }
}
public abstract class HttpPostTask : ApiRequest
{
    public ByteRange Info = new ByteRange();

    public HttpPostTask(NameValue account) : base(account) { }

    /// <summary>
    /// Starts the job described by Info and stores the new job's id in Info.Id. The body is written
    /// as ASCII, one byte per character, so body.Length serves as ContentLength.
    /// </summary>
    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        string body = Info.ToRequestBody();
        PayloadHash = Sha256Hex(body);
        AppLogger.Instance.Debug(body);
        System.Net.HttpWebRequest httpRequest = GetRequest(StringTable.Get(43028), StringTable.Get(43039));
        httpRequest.ContentLength = body.Length;
        using (var writer = new StreamWriter(httpRequest.GetRequestStream(), System.Text.Encoding.ASCII))
            writer.Write(body);

        using (System.Net.WebResponse response = httpRequest.GetResponse())
        {
            // The new id is read from a response header, not from the body, which is drained and
            // discarded.
            this.Info.Id = response.Headers[StringTable.Get(43010)];
            using (var stream = response.GetResponseStream())
                new StreamReader(stream).ReadToEnd();
        }

        this.SetStatusInfo(String.Format(StringTable.Get(43021), new object[] { ByteRange.KindName(this.Info.Kind), account.Value, this.Info.Record.Description, ProfileManager.Current.GetRegionName(account.Name) }));
        
        return true;
    }
}
public class ListingRequestTask : HttpPostTask
{
    protected override void AssignStatus()
    {
        Status = String.Format(StringTable.Get(43487), ByteRange.KindName(this.Info.Kind), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }

    public ListingRequestTask(NameValue account) : base(account)
    {
        // The kind is set before AssignStatus because the status text reads it.
        this.Info.Kind = ResourceKind.Inventory;
        AssignStatus();
    }
}
public class ResourceTask : HttpPostTask
{
    protected override void AssignStatus()
    {
        String kindText = this.Info.HasRange ?
            String.Format(StringTable.Get(43489), ByteRange.KindName(this.Info.Kind), this.Info.RangeStart, this.Info.RangeStart + this.Info.RangeLength - 1) :
            ByteRange.KindName(this.Info.Kind);

        Status = String.Format(StringTable.Get(43419), new object[] { kindText, account.Value, this.Info.Record.Description, ProfileManager.Current.GetRegionName(account.Name), ModeConverter.ToText(this.Info.Mode).ToLower() });
    }
    
    /// <summary>
    /// Creates an archive job for a track: the record pairs the local path (folder plus the track's
    /// file name) with the track metadata, and TotalBytes is the full track size.
    /// </summary>
    public ResourceTask(NameValue account, Track track, string folder, Mode mode) : base(account)
    {
        this.Info.Kind = ResourceKind.Archive;
        string path = PathHelper.CombinePaths(folder, track.Metadata.FileName);
        this.Info.Mode = mode;
        this.Info.ArchiveId = track.ArchiveId;
        this.TotalBytes = track.Size;
        this.Info.Record = new CacheRecord(path, track.Metadata);
        AssignStatus();
    }

    public ResourceTask(NameValue account, ByteRange info) : base(account)
    {
        this.Info = info;
        // This matches how CooldownTask.UpdateStatus sizes an archive target: the range length
        // when a range is set, otherwise the whole archive.
        this.TotalBytes = info.HasRange ? info.RangeLength : info.ArchiveSize;
        AssignStatus();
    }
}
public class RangedResourceTask : ResourceTask
{

    //set range / size
    public RangedResourceTask(NameValue account, Track track, string folder, long start, long length, Mode mode) : base(account, track, folder, mode)
    {
        // The base constructor already built the status without the range, so AssignStatus runs
        // again once RangeStart and RangeLength are set; TotalBytes is replaced by the range
        // length.
        this.Info.RangeStart = start;
        this.TotalBytes = length;
        this.Info.RangeLength = length;
        AssignStatus();
    }
}
public abstract class DownloadTaskBase : ArchiveOperation
{
    protected ByteRange current;
    public ByteRange Current { get { return this.current; } }

    public DownloadTaskBase(NameValue account) : base(account) { }


    protected static void SetRangeHeader(System.Net.HttpWebRequest request, long offset)
    {
        // The header is set by invoking a non-public instance method of WebHeaderCollection
        // through reflection, with the name and the offset-formatted value taken from StringTable.
        var method = typeof(System.Net.WebHeaderCollection).GetMethod(StringTable.Get(43453), BindingFlags.NonPublic | BindingFlags.Instance);
        string headerName = StringTable.Get(43346);
        string headerValue = string.Format(StringTable.Get(43348), offset);
        method.Invoke(request.Headers, new object[] { headerName, headerValue });
    }

    public override void Cancel()
    {
        // Records the current job's id in EntryListStore before the base cancel runs.
        EntryListStore.Add(Current.Id);
        base.Cancel();
    }
}

public class FileDownloadTask : DownloadTaskBase
{
    public Playlist Playlist { get { return this.playlist; } }
    protected override void AssignStatus()
    {
        Status = String.Format(StringTable.Get(43329), account.Value, account.Name);
    }

    private Playlist playlist = new Playlist();

    public FileDownloadTask(NameValue account, ByteRange info) : base(account)
    {
        this.current = info;
        AssignStatus();
        // TotalBytes comes from the inventory size and later presizes the output file.
        this.TotalBytes = this.current.InventorySize;
    }
    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        System.Net.HttpWebRequest httpRequest = GetRequest(StringTable.Get(43283), StringTable.Get(43287) + this.current.Id + StringTable.Get(43289));
        // -1 is Timeout.Infinite, so waiting for the response has no time limit.
        httpRequest.Timeout = -1;
        // A positive BytesTransferred resumes the download from that byte offset instead of starting
        // over.
        if (this.BytesTransferred > 0)
            SetRangeHeader(httpRequest, this.BytesTransferred);
        using (WebResponse webResp = httpRequest.GetResponse())
        {
            string path = DataCache.GetCachePath(CredentialId, account);
            // Data goes to a temporary file beside the cache path and is moved only after the copy
            // finishes, so the cache path never holds a partial download.
            string tempPath = path + StringTable.Get(43265);

            // The response stream is wrapped in a ChunkedStream that takes BytesPerSecondLimit.
            using (Stream input = new ChunkedStream(webResp.GetResponseStream(), BytesPerSecondLimit))
            using (FileStream output = PathHelper.OpenWriteStream(tempPath))
            {
                // Presizing and seeking let resumed bytes land at their own offset: with 4 MB of
                // 10 MB done, the file is 10 MB long and writing starts at 4 MB.
                output.SetLength(this.TotalBytes);
                output.Seek(this.BytesTransferred, SeekOrigin.Begin);
                this.CopyStream(input, output, false);
            }

            // A stop during the copy leaves the partial temporary file in place, with the cache
            // file and playlist unchanged, and still returns true.
            if (this.isStopped)
                return true;
            PathHelper.MoveFile(tempPath, path);
            // The playlist is parsed from the moved cache file, not from the response stream.
            using (FileStream file = PathHelper.OpenReadStream(path))
                this.playlist = Playlist.Load(file);
        }

        if (this.isStopped)
            return true;

        this.SetStatusInfo(String.Format(StringTable.Get(43268), this.playlist.InventoryDate.ToString(), account.Value, ProfileManager.Current.GetRegionName(account.Name)));
        return true;
    }
}
