using System.Threading;

public class ParallelDownloader : ArchiveOperation
{
    /// <summary>
    /// Changed with Interlocked because completion callbacks decrement it while this loop
    /// increments it.
    /// </summary>
    private long runningCount;
    private long completedCount;

    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(41781), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    #region constructors
    public ParallelDownloader(NameValue source) : base(source)
    {
        AssignStatus();
    }
    #endregion

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (isStopped)
            return true;

        PrepareRequest();
        ResetProgress();
        ProgressTimer.Enabled = true;
        try
        {
            Playlist playlist = DataCache.Load(Credentials.DisplayName, account);
            TotalBytes = playlist.TotalSize;
            Track[] tracks = playlist.Tracks;
            for (int i = 0; i < tracks.Length; i++)
            {
                Track track = tracks[i];
                // A stop returns at once without storing the cleared playlist; the finally block
                // still resets progress.
                if (isStopped)
                    return true;

                // Waits in 100 ms steps while 100 jobs are running, so at most 100 queued jobs are
                // unfinished at once.
                while (runningCount >= 100L)
                    Thread.Sleep(100);

                ArchiveDeleteTask job = new ArchiveDeleteTask(account, track);
                job.Completed += OnJobCompleted;
                NotifyHub.Instance.FourthNotice.Enqueue(job);
                Interlocked.Increment(ref runningCount);
                Status = string.Format(StringTable.Get(44246), account.Value, ProfileManager.Current.GetRegionName(account.Name), completedCount, playlist.Tracks.Length);
            }
            // Runs once every track is queued, not once every job has finished.
            playlist.Clear();
            DataCache.Store(Credentials.DisplayName, account, playlist);
            PageCacheHost.Notify(account, playlist);
        }
        finally
        {
            ResetProgress();
            ProgressTimer.Enabled = false;
        }

        SetStatusInfo(string.Format(StringTable.Get(44176), account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }

    private void OnJobCompleted(ApiRequest request)
    {
        Interlocked.Decrement(ref runningCount);
        lock (this)
            BytesTransferred += request.TotalBytes;
        Interlocked.Increment(ref completedCount);
    }
}
