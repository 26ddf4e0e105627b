using System.IO;
using System.Net;
using System.Text;

/// <summary>
/// Stores a folder as an archive: its description and its body hold only its remote path.
/// </summary>
public class DirectoryTask : ArchiveWriter
{
    protected override void AssignStatus()
    {
        Status = string.Format("Create folder {0} in {1} ({2})", this.metadata.Source, account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }

    public DirectoryTask(NameValue account, string remotePath) : base(account, null)
    {
        this.metadata = new TrackMetadata(remotePath);
        this.Session = new Track(null, this.metadata);
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        byte[] body = Encoding.UTF8.GetBytes(this.metadata.Source);
        // A body under 1 MiB is one block, so its tree hash is its SHA-256.
        string treeHash = HexEncoder.ToHexString(HashFactory.CreateSha256().ComputeHash(body));
        this.PayloadHash = treeHash;
        this.ClearHeaders();
        this.SetHeader("x-amz-archive-description", this.metadata.Serialize());
        using (MemoryStream stream = new MemoryStream(body))
        using (WebResponse response = this.SendBody("POST", "archives", stream, body.Length, treeHash))
            this.StoreArchive(response.Headers["x-amz-archive-id"], body.Length, treeHash);

        this.SetStatusInfo(string.Format("Created folder {0} in {1} as {2}", this.metadata.Source, account.Value, this.Session.ArchiveId));
        return true;
    }
}
