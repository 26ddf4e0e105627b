using System.Net;

/// <summary>
/// Deletes one archive; the track's ArchiveId names it.
/// </summary>
public class ArchiveDeleteTask : ApiRequest
{
    private Track track;

    /// <summary>
    /// The archive id, as Playlist.RemoveTrack takes it.
    /// </summary>
    public string TrackKey
    {
        get { return this.track.ArchiveId; }
    }

    protected override void AssignStatus()
    {
        Status = string.Format("Delete archive {0} from {1} ({2})", this.TrackKey, account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }

    public ArchiveDeleteTask(NameValue account, Track track) : base(account)
    {
        this.track = track;
        this.TotalBytes = track.Size;
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        PrepareRequest();
        using (WebResponse response = GetRequest("DELETE", "archives/" + this.TrackKey).GetResponse())
        {
        }

        this.SetStatusInfo(string.Format("Deleted archive {0} from {1}", this.TrackKey, account.Value));
        return true;
    }
}
