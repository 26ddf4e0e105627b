/// <summary>
/// Scans local paths for an upload. Each folder found raises EntryFound and each file is handed
/// on through Completed, with LocalPath and RemotePath set to that entry.
/// </summary>
public class Bits : ApiRequest
{
    public string LocalPath;
    public string RemotePath;

    public event ApiRequest.CompletedHandler EntryFound;

    private string remotePath;
    private string[] paths;
    private string pendingLocal;
    private string pendingRemote;
    private bool counted;

    protected override void AssignStatus()
    {
        Status = string.Format("Scan {0} local paths for {1} in {2}", this.paths.Length, this.remotePath, account.Value);
    }

    public Bits(NameValue account, string remotePath, string[] paths) : base(account)
    {
        this.remotePath = remotePath;
        this.paths = paths;
        AssignStatus();
    }

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        // The scan holds a count of the batch while it runs, so transfers that end before the
        // last file is handed on cannot bring it to zero; Finally releases it.
        if (this.Slot != null && !this.counted)
        {
            lock (this.Slot.Gate)
                this.Slot.PendingCount++;
            this.counted = true;
        }

        this.pendingLocal = null;
        this.pendingRemote = null;
        foreach (string path in this.paths)
            this.Scan(path, PathUtil.AddTrailingSlash(this.remotePath) + PathHelper.GetFileName(path));

        // The last file is handed on by the Finally that ends the task. With no file found the
        // last folder is left here, and LoadResource logs it and queues nothing.
        if (this.pendingLocal != null)
        {
            this.LocalPath = this.pendingLocal;
            this.RemotePath = this.pendingRemote;
        }

        this.SetStatusInfo(string.Format("Scanned {0} local paths for {1} in {2}", this.paths.Length, this.remotePath, account.Value));
        return true;
    }

    public override void Finally()
    {
        base.Finally();
        // Releases the scan's count as a finished transfer would, raising TransfersFinished when it is the last.
        if (this.counted)
            PageCacheHost.OnTransferCompleted(this);
    }

    private void Scan(string localPath, string remotePath)
    {
        if (this.isStopped)
            return;

        if (PathHelper.IsDirectory(localPath))
        {
            this.LocalPath = localPath;
            this.RemotePath = PathUtil.AddTrailingSlash(remotePath);
            ApiRequest.CompletedHandler handler = EntryFound;
            if (handler != null)
                handler(this);

            foreach (string entry in PathHelper.GetEntries(localPath))
                this.Scan(entry, PathUtil.AddTrailingSlash(remotePath) + PathHelper.GetFileName(entry));
            return;
        }

        // Each file is handed on when the next one is found, so the last one is left for the
        // closing Finally and none is handed on twice.
        if (this.pendingLocal != null)
        {
            this.LocalPath = this.pendingLocal;
            this.RemotePath = this.pendingRemote;
            base.Finally();
        }
        this.pendingLocal = localPath;
        this.pendingRemote = remotePath;
    }
}
