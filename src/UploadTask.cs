using System.IO;
using System.Net;

/// <summary>
/// Uploads one file as one archive in a single request.
/// </summary>
public class UploadTask : ArchiveWriter
{
    protected override void AssignStatus()
    {
        Status = string.Format("Upload {0} to {1} ({2})", this.metadata.Source, account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }

    public UploadTask(NameValue account, TrackMetadata metadata, string title, string localPath) : base(account, title)
    {
        this.metadata = metadata;
        this.Session = new Track((string)null, metadata);
        this.BodyText = localPath;
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        using (FileStream stream = PathHelper.OpenReadStream(this.BodyText))
        {
            long length = stream.Length;
            string treeHash = this.HashRange(stream, 0L, length);
            if (this.isStopped)
                return true;

            this.ClearHeaders();
            this.SetHeader("x-amz-archive-description", this.metadata.Serialize());
            using (WebResponse response = this.SendBody("POST", "archives", stream, length, treeHash))
                this.StoreArchive(response.Headers["x-amz-archive-id"], length, treeHash);
        }

        if (this.isStopped)
            return true;

        this.SetStatusInfo(string.Format("Uploaded {0} to {1} as {2}", this.metadata.Source, account.Value, this.Session.ArchiveId));
        return true;
    }
}
