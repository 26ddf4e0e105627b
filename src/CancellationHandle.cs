using System;
using System.IO;
using System.Net;

/// <summary>
/// One part of a multipart upload. The parts of one file share a SegmentTracker: the first part
/// to run starts the upload (its id is the tracker's UploadId), each part adds its range, the part that
/// covers the file completes the upload, and the first part that fails cancels the others.
/// ChunkCompleted is raised once a file, by the part that completed or ended the upload.
/// </summary>
public class CancellationHandle : ArchiveWriter
{
    public event ApiRequest.CompletedHandler ChunkCompleted;

    private string localPath;
    private long size;
    private long offset;
    private long length;
    private int index;
    private long count;
    private long partSize;

    protected override void AssignStatus()
    {
        Status = string.Format("Upload part {0} of {1} of {2} to {3} ({4})", this.index, this.count, this.metadata.Source, account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }

    public CancellationHandle(NameValue account, TrackMetadata metadata, string localPath, long size, long offset, long length, int index, long count, long partSize, string title) : base(account, title)
    {
        this.metadata = metadata;
        this.Session = new Track((string)null, metadata);
        this.localPath = localPath;
        this.BodyText = localPath;
        this.size = size;
        this.offset = offset;
        this.length = length;
        this.index = index;
        this.count = count;
        this.partSize = partSize;
        this.TotalBytes = length;
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        // The first part to run starts the upload; the others wait here for its id.
        lock (this.Selection)
        {
            if (!this.Selection.HasUploadId)
                this.Selection.UploadId = this.Initiate();
        }

        using (FileStream stream = PathHelper.OpenReadStream(this.localPath))
        {
            // A part already stored by an earlier attempt is not sent again.
            if (!this.Selection.ContainsRange(this.offset, this.length))
            {
                string treeHash = this.HashRange(stream, this.offset, this.length);
                if (this.isStopped)
                    return true;

                this.ClearHeaders();
                this.SetHeader("Content-Range", string.Format("bytes {0}-{1}/*", this.offset, this.offset + this.length - 1L));
                using (this.SendBody("PUT", "multipart-uploads/" + this.Selection.UploadId, stream, this.length, treeHash))
                {
                }
                this.Selection.AddSegment(new PartRange(this.offset, this.length, treeHash));
            }

            // Only one part completes the upload: the one that finds the file covered first.
            bool completes = false;
            lock (this.Selection)
            {
                if (this.Selection.IsFullyCovered && (this.Selection.SelectedIndex == -1 || this.Selection.SelectedIndex == this.index))
                {
                    this.Selection.SelectedIndex = this.index;
                    completes = true;
                }
            }

            if (completes)
            {
                stream.Seek(0L, SeekOrigin.Begin);
                string archiveHash = HexEncoder.ToHexString(this.ComputeLockedChunkHash(stream, this.size));
                if (this.isStopped)
                    return true;

                this.ClearHeaders();
                this.PayloadHash = null;
                this.SetHeader("x-amz-sha256-tree-hash", archiveHash);
                this.SetHeader("x-amz-archive-size", this.size.ToString());
                using (WebResponse response = this.GetRequest("POST", "multipart-uploads/" + this.Selection.UploadId).GetResponse())
                    this.StoreArchive(response.Headers["x-amz-archive-id"], this.size, archiveHash);

                this.SetStatusInfo(string.Format("Uploaded {0} to {1} as {2}", this.metadata.Source, account.Value, this.Session.ArchiveId));
                return true;
            }
        }

        this.SetStatusInfo(string.Format("Uploaded part {0} of {1} of {2}", this.index, this.count, this.metadata.Source));
        return true;
    }

    /// <summary>
    /// Starts the multipart upload with the archive's description and returns its id.
    /// </summary>
    private string Initiate()
    {
        // The options copied onto the part describe the file as it was before compression.
        if (this.ReuseExisting)
            this.ApplySettings();

        this.ClearHeaders();
        this.PayloadHash = null;
        this.SetHeader("x-amz-archive-description", this.metadata.Serialize());
        this.SetHeader("x-amz-part-size", this.partSize.ToString());
        using (WebResponse response = this.GetRequest("POST", "multipart-uploads").GetResponse())
            return response.Headers["x-amz-multipart-upload-id"];
    }

    public override void Finally()
    {
        // The first part that ends without success ends the upload and cancels the other parts.
        if (this.State != OperationResult.Succeeded)
        {
            bool ends = false;
            lock (this.Selection)
            {
                if (this.Selection.SelectedIndex == -1)
                {
                    this.Selection.SelectedIndex = this.index;
                    ends = true;
                }
            }
            if (ends)
                this.Selection.CancelAll();
        }

        base.Finally();

        if (this.Selection.SelectedIndex != this.index)
            return;

        ApiRequest.CompletedHandler handler = ChunkCompleted;
        if (handler != null)
            handler(this);
    }
}
