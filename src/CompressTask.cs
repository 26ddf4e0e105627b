using System.IO;

/// <summary>
/// Zips a file as the upload rules say before its upload; BodyText is the zip's path.
/// </summary>
public class CompressTask : ArchiveWriter
{
    protected override void AssignStatus()
    {
        Status = string.Format("Compress {0} for {1}", this.SourcePath, this.metadata.Source);
    }

    public CompressTask(NameValue account, TrackMetadata metadata, string title, string localPath) : base(account, title)
    {
        this.metadata = metadata;
        this.Session = new Track((string)null, metadata);
        this.SourcePath = localPath;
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
        // The checksum of the original file, checked once the archive has been unpacked.
        using (FileStream stream = PathHelper.OpenReadStream(this.SourcePath))
        {
            this.TotalBytes = stream.Length;
            this.OriginalChecksum = HexEncoder.ToHexString(this.ComputeFileHash(stream, stream.Length));
        }

        if (this.isStopped)
            return true;

        this.BodyText = this.CompressFile(this.SourcePath);
        if (this.isStopped)
            return true;

        this.ApplySettings();
        this.SetStatusInfo(string.Format("Compressed {0} to {1}", this.SourcePath, this.BodyText));
        return true;
    }
}
