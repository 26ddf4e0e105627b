using System;
using System.Collections.Generic;
using System.IO;

/// <summary>
/// Schedules local files for transfer and keeps the cached listing of an account up to date.
/// </summary>
public class PageCacheHost
{
    /// <summary>
    /// Event raised when a finished request reports a changed state.
    /// </summary>
    public static EventHandler Changed = null;

    /// <summary>
    /// Event raised when the last pending cache request of a listing has finished.
    /// </summary>
    public static EventHandler DeletesFinished = null;

    /// <summary>
    /// Event raised when the last pending transfer of a listing has finished.
    /// </summary>
    public static EventHandler TransfersFinished = null;

    /// <summary>
    /// Time the cached listing was last stored.
    /// </summary>
    private static DateTime lastSave = DateTime.Now;

    /// <summary>
    /// Event raised when the cached listing of an account was refreshed.
    /// </summary>
    public static event PairEventHandler Refreshed;

    /// <summary>
    /// Function that throws the Refreshed event
    /// </summary>
    /// <param name="account"></param>
    /// <param name="playlist"></param>
    public static void Notify(NameValue account, Playlist playlist)
    {
        // The handler is copied to a local first, so an unsubscribe between the null check and the
        // call cannot leave a null delegate to invoke.
        PairEventHandler handler = Refreshed;
        if (handler == null)
            return;

        handler(null, new PairEventArgs() { First = account, Second = playlist });
    }

    /// <summary>
    /// Queues one request per entry of the cached listing.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="tracks"></param>
    /// <param name="playlist"></param>
    public static void QueueDeletes(NameValue account, Track[] tracks, Playlist playlist)
    {
        // The slot's counter starts at the number of queued entries. Each completion in
        // OnDeleteCompleted takes one off, and the one that reaches zero does the final store.
        CacheSlot slot = new CacheSlot(tracks.Length, playlist);
        foreach (Track track in tracks)
        {
            ArchiveDeleteTask job = new ArchiveDeleteTask(account, track);
            job.Credentials = ProfileManager.Current;
            job.Slot = slot;
            job.Completed += OnDeleteCompleted;
            NotifyHub.Instance.FourthNotice.Enqueue(job);
        }

        Reporting.Reset();
    }

    /// <summary>
    /// Called when a request for a listing entry has finished.
    /// </summary>
    /// <param name="request"></param>
    public static void OnDeleteCompleted(ApiRequest request)
    {
        if (request.State == OperationResult.Succeeded)
        {
            EventHandler changed = Changed;
            if (changed != null)
                changed(request, new EventArgs());
        }

        // Completions can arrive from several queue threads. The slot's Gate serialises the
        // counter and the listing changes for that slot.
        lock (request.Slot.Gate)
        {
            if (request.State == OperationResult.Succeeded)
                request.Slot.Owner.RemoveTrack((request as ArchiveDeleteTask).TrackKey);

            // lastSave is static, so the five-second save window is shared by every listing, not
            // kept per slot.
            TimeSpan elapsed = DateTime.Now - lastSave;
            if (elapsed.TotalSeconds > 5.0)
            {
                DataCache.Store(request.Credentials.DisplayName, request.account, request.Slot.Owner);
                Notify(request.account, request.Slot.Owner);
                lastSave = DateTime.Now;
            }

            // A counter already at zero or below is left alone. It never goes negative, and the
            // final store and DeletesFinished fire only on the step from one to zero.
            if (request.Slot.PendingCount <= 0L)
                return;

            request.Slot.PendingCount--;
            // With a slot of 3, the first two completions return here and the third does the final
            // store.
            if (request.Slot.PendingCount > 0L)
                return;

            Reporting.Reset();
            DataCache.Store(request.Credentials.DisplayName, request.account, request.Slot.Owner);
            Notify(request.account, request.Slot.Owner);

            EventHandler expired = DeletesFinished;
            if (expired == null)
                return;

            expired(request, new EventArgs());
        }
    }

    /// <summary>
    /// Queues a scan of the given local paths.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="remotePath"></param>
    /// <param name="paths"></param>
    /// <param name="playlist"></param>
    public static void QueueFetch(NameValue account, string remotePath, string[] paths, Playlist playlist)
    {
        Bits job = new Bits(account, remotePath, paths);
        // The counter starts at zero and only grows as entries are found or files are accepted.
        job.Slot = new CacheSlot(0L, playlist);
        job.Completed += OnScanCompleted;
        job.EntryFound += OnEntryFound;
        // Multicast delegates run in subscription order. OnScanCompleted has therefore already
        // raised the counter for an accepted file before this handler checks it.
        job.Completed += delegate(ApiRequest request)
        {
            Reporting.Reset();
            // A counter still at zero means nothing was queued. No completion will raise TransfersFinished
            // in that case, so it is raised here.
            if (request.Slot.PendingCount <= 0L)
            {
                EventHandler evicted = TransfersFinished;
                if (evicted == null)
                    return;

                evicted(request, new EventArgs());
            }
        };
        NotifyHub.Instance.FourthNotice.Enqueue(job);
    }

    /// <summary>
    /// Queues the files of the given tree nodes.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="remotePrefix"></param>
    /// <param name="nodes"></param>
    /// <param name="basePath"></param>
    /// <param name="playlist"></param>
    /// <param name="settings"></param>
    public static void ProcessBatch(NameValue account, string remotePrefix, TreeNode[] nodes, string basePath, Playlist playlist, ReportSettings settings)
    {
        // One slot is shared by all nodes, so TransfersFinished follows the whole batch and not each file.
        CacheSlot slot = new CacheSlot(0L, playlist);
        remotePrefix = PathUtil.AddTrailingSlash(remotePrefix);
        bool accepted;
        // Completions wait on the slot's Gate until every node is queued, so an early one cannot
        // bring the counter to zero and end the batch.
        lock (slot.Gate)
        {
            foreach (TreeNode node in nodes)
            {
                // node.FullPath must begin with basePath. A shorter path makes Remove throw.
                string remoteName = string.Concat(remotePrefix, node.FullPath.Remove(0, basePath.Length).Trim(new char[] { StringTable.Get(36585)[0] }).Replace(StringTable.Get(36585), StringTable.Get(36591)));
                // A title is passed only when ReportChanged is off and the node has a Counterpart.
                string title = !settings.ReportChanged && node.Counterpart != null ? node.Counterpart.ArchiveId : null;
                LoadResource(account, remoteName, title, node.FullPath, null, null, slot, true);
            }
            accepted = slot.PendingCount > 0L;
        }

        Reporting.Reset();

        // When no file was accepted, the counter stays at zero and no completion will ever raise
        // TransfersFinished. It is raised here with a null sender instead.
        if (accepted)
            return;

        EventHandler evicted = TransfersFinished;
        if (evicted == null)
            return;

        evicted(null, new EventArgs());
    }

    /// <summary>
    /// Called when a scan has finished.
    /// </summary>
    /// <param name="request"></param>
    private static void OnScanCompleted(ApiRequest request)
    {
        Bits scan = (Bits)request;
        LoadResource(scan.account, scan.RemotePath, null, scan.LocalPath, null, request.Credentials, request.Slot, true);
    }

    /// <summary>
    /// Called when a scan has found an entry.
    /// </summary>
    /// <param name="request"></param>
    private static void OnEntryFound(ApiRequest request)
    {
        string localPath = (request as Bits).LocalPath;
        string remotePath = (request as Bits).RemotePath;

        // A path that cannot be accessed is logged and skipped without touching the counter.
        if (!AppStore.Instance.CanAccess(localPath))
        {
            AppLogger.Instance.Info(string.Concat(StringTable.Get(36589), localPath));
            return;
        }

        DirectoryTask task = new DirectoryTask(request.account, remotePath);
        task.Credentials = request.Credentials;
        task.Slot = request.Slot;
        // The counter is raised before the task is queued. Its completion therefore cannot
        // decrement first and reach zero early.
        lock (task.Slot.Gate)
        {
            task.Slot.PendingCount++;
        }
        task.Completed += OnTransferCompleted;
        NotifyHub.Instance.FirstNotice.Enqueue(task);
    }

    /// <summary>
    /// Queues a local file as a single transfer, compressed or split into parts.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="remotePath"></param>
    /// <param name="title"></param>
    /// <param name="localPath"></param>
    /// <param name="uploadId"></param>
    /// <param name="credentials"></param>
    /// <param name="slot"></param>
    /// <param name="enqueue"></param>
    public static void LoadResource(NameValue account, string remotePath, string title, string localPath, string uploadId, CloudAccount credentials, CacheSlot slot, bool enqueue)
    {
        try
        {
            if (!AppStore.Instance.CanAccess(localPath))
            {
                AppLogger.Instance.Info(StringTable.Get(36491) + localPath);
                return;
            }

            // The length is read before the counter is raised. A missing file throws into the
            // catch below and never leaves the slot waiting on a transfer that was not queued.
            long size = PathHelper.GetFileLength(localPath);
            lock (slot.Gate)
            {
                slot.PendingCount++;
            }

            TrackMetadata metadata = new TrackMetadata(remotePath, PathHelper.GetLastWriteTime(localPath));
            // A file that a rule matches is compressed (or encrypted) whatever its size. When
            // UseCompression is off, every other file goes as a single transfer whatever its size.
            if (RuleStore.Matches(account, metadata.Source))
            {
                QueueCompression(account, metadata, localPath, credentials, slot, title, enqueue);
            }
            else if (AppSettings.Instance.UseCompression.BoolValue && size > AppSettings.Instance.MaxMessageSize.LongValue)
            {
                SplitIntoChunks(account, metadata, localPath, localPath, credentials, slot, uploadId, title, enqueue);
            }
            else
            {
                QueueUpload(account, metadata, title, localPath, credentials, slot, enqueue);
            }
        }
        catch (FileNotFoundException)
        {
            AppLogger.Instance.Warning(StringTable.Get(36513) + localPath);
        }
    }

    /// <summary>
    /// Queues a local file as a single transfer.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="metadata"></param>
    /// <param name="title"></param>
    /// <param name="localPath"></param>
    /// <param name="credentials"></param>
    /// <param name="slot"></param>
    /// <param name="enqueue"></param>
    private static void QueueUpload(NameValue account, TrackMetadata metadata, string title, string localPath, CloudAccount credentials, CacheSlot slot, bool enqueue)
    {
        UploadTask task = new UploadTask(account, metadata, title, localPath);
        task.Credentials = credentials;
        task.Slot = slot;
        task.Completed += OnTransferCompleted;

        if (enqueue)
        {
            NotifyHub.Instance.FirstNotice.Enqueue(task);
            return;
        }

        // When not enqueued, the task keeps its queue and is handed to Reporting as Failed instead
        // of running. The counter raised in LoadResource still includes it.
        task.requestQueue = NotifyHub.Instance.FirstNotice;
        task.State = OperationResult.Failed;
        Reporting.Publish(task);
    }

    /// <summary>
    /// Queues a local file for compression before its transfer.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="metadata"></param>
    /// <param name="localPath"></param>
    /// <param name="credentials"></param>
    /// <param name="slot"></param>
    /// <param name="title"></param>
    /// <param name="enqueue"></param>
    private static void QueueCompression(NameValue account, TrackMetadata metadata, string localPath, CloudAccount credentials, CacheSlot slot, string title, bool enqueue)
    {
        CompressTask task = new CompressTask(account, metadata, title, localPath);
        task.Credentials = credentials;
        task.Slot = slot;
        // The compression task does not decrement the counter itself. The one count taken in
        // LoadResource is consumed by the upload or the parts queued from OnCompressed, or by
        // OnCompressed when the compression failed.
        task.Completed += OnCompressed;

        if (enqueue)
        {
            NotifyHub.Instance.SecondNotice.Enqueue(task);
            return;
        }

        task.requestQueue = NotifyHub.Instance.SecondNotice;
        task.State = OperationResult.Failed;
        Reporting.Publish(task);
    }

    /// <summary>
    /// Called when a file was compressed; queues the compressed file.
    /// </summary>
    /// <param name="request"></param>
    private static void OnCompressed(ApiRequest request)
    {
        CompressTask task = request as CompressTask;
        // Only a Succeeded result goes on. Any other state queues nothing and ends the file's count
        // as a finished transfer would.
        if (request.State != OperationResult.Succeeded)
        {
            OnTransferCompleted(request);
            return;
        }

        // BodyText is used as the path of the compressed output.
        long size = PathHelper.GetFileLength(request.BodyText);
        if (AppSettings.Instance.UseCompression.BoolValue && size > AppSettings.Instance.MaxMessageSize.LongValue)
        {
            // Output that is still larger than MaxMessageSize is split. The follow-up is always
            // enqueued, whatever enqueue was for the original file.
            SplitIntoChunks(request.account, request.metadata, request.BodyText, task.SourcePath, request.Credentials, request.Slot, null, task.ArchiveFile, true);
            return;
        }

        QueueUpload(request.account, request.metadata, task.ArchiveFile, request.BodyText, request.Credentials, request.Slot, true);
    }

    /// <summary>
    /// Queues a local file as a transfer in several parts.
    /// </summary>
    /// <param name="account"></param>
    /// <param name="metadata"></param>
    /// <param name="localPath"></param>
    /// <param name="sourcePath"></param>
    /// <param name="credentials"></param>
    /// <param name="slot"></param>
    /// <param name="uploadId"></param>
    /// <param name="title"></param>
    /// <param name="enqueue"></param>
    public static void SplitIntoChunks(NameValue account, TrackMetadata metadata, string localPath, string sourcePath, CloudAccount credentials, CacheSlot slot, string uploadId, string title, bool enqueue)
    {
        long size = PathHelper.GetFileLength(localPath);
        long chunkSize = ChooseChunkSize(size);
        // Ceiling division. With 10 MiB and 4 MiB parts this gives 3 parts at offsets 0, 4 and 8
        // MiB, and the last part is 2 MiB. An empty file gives zero parts.
        long chunkCount = size / chunkSize;
        if (size % chunkSize > 0L)
            chunkCount++;

        List<CancellationHandle> chunks = new List<CancellationHandle>();
        for (int index = 1; index <= chunkCount; index++)
        {
            long offset = (index - 1) * chunkSize;
            long length = index == chunkCount ? size - (index - 1) * chunkSize : chunkSize;

            CancellationHandle chunk = new CancellationHandle(account, metadata, localPath, size, offset, length, index, chunkCount, chunkSize, title);
            chunk.SourcePath = sourcePath;
            // The options are copied onto each part only when ReuseExisting is set.
            if (metadata.Options.ReuseExisting)
            {
                chunk.OriginalChecksum = metadata.Options.Comment;
                chunk.IsCompressed = metadata.Options.Recursive;
                chunk.IsEncrypted = metadata.Options.Flatten;
                chunk.ReuseExisting = metadata.Options.ReuseExisting;
            }
            chunk.Credentials = credentials;
            chunk.Slot = slot;
            chunk.ChunkCompleted += OnTransferCompleted;
            chunks.Add(chunk);
        }

        // The tracker is set on every part before any of them is queued, so no part runs without
        // it.
        SegmentTracker tracker = new SegmentTracker(chunks.ToArray(), size);
        tracker.UploadId = uploadId;
        foreach (CancellationHandle chunk in chunks)
            chunk.ActiveSelection = tracker;

        if (enqueue)
        {
            foreach (CancellationHandle chunk in chunks)
                NotifyHub.Instance.FirstNotice.Enqueue(chunk);
        }
        else
        {
            foreach (CancellationHandle chunk in chunks)
            {
                chunk.requestQueue = NotifyHub.Instance.FirstNotice;
                chunk.State = OperationResult.Failed;
                Reporting.Publish(chunk);
            }
        }
    }

    /// <summary>
    /// Doubles the configured part size until a file needs at most 10000 parts.
    /// </summary>
    /// <param name="size"></param>
    /// <returns></returns>
    private static long ChooseChunkSize(long size)
    {
        long chunkSize = AppSettings.Instance.MaxMessageSize.LongValue;
        long chunkCount = size / chunkSize;
        bool resized = false;
        if (chunkCount > 10000L)
        {
            AppLogger.Instance.Info(StringTable.Get(36429));
            resized = true;
        }

        // Doubling stops once the part size reaches 4 GiB, even if the count is still above 10000.
        // For example, 100 GiB with 1 MiB parts is 102400 parts. Doubling to 16 MiB gives 6400
        // parts.
        while (chunkCount > 10000L && chunkSize < 4294967296L)
        {
            chunkSize *= 2L;
            chunkCount = size / chunkSize;
        }

        if (resized)
            AppLogger.Instance.Info(string.Format(StringTable.Get(36414), ByteFormatter.FormatSize(chunkSize, false)));

        return chunkSize;
    }

    /// <summary>
    /// Called when a transfer request has finished.
    /// </summary>
    /// <param name="request"></param>
    public static void OnTransferCompleted(ApiRequest request)
    {
        if (request == null)
        {
            AppLogger.Instance.Warning(StringTable.Get(36826));
            return;
        }

        // Changed is raised before the Slot checks and outside the lock.
        if (request.State == OperationResult.Succeeded)
        {
            EventHandler changed = Changed;
            if (changed != null)
                changed(request, new EventArgs());
        }

        if (request.Slot == null)
        {
            AppLogger.Instance.Warning(StringTable.Get(36852));
            return;
        }

        lock (request.Slot.Gate)
        {
            if (request.Slot.Owner == null)
            {
                AppLogger.Instance.Warning(StringTable.Get(36766));
                return;
            }

            // An entry is added to the listing only for a Succeeded request with a positive
            // TotalBytes.
            if (request.State == OperationResult.Succeeded && request.TotalBytes > 0L)
                request.Slot.Owner.AddTrack((request as ArchiveWriter).Context);

            // The archive this upload replaced leaves the listing once its delete was accepted.
            ArchiveWriter writer = request as ArchiveWriter;
            if (request.State == OperationResult.Succeeded && writer != null && Array.IndexOf(TempFiles.Default.Entries, writer.ArchiveFile) >= 0)
                request.Slot.Owner.RemoveTrack(writer.ArchiveFile);

            if (request.Credentials == null)
            {
                AppLogger.Instance.Warning(StringTable.Get(36782));
                return;
            }

            TimeSpan elapsed = DateTime.Now - lastSave;
            if (elapsed.TotalSeconds > 5.0)
            {
                DataCache.Store(request.Credentials.DisplayName, request.account, request.Slot.Owner);
                Notify(request.account, request.Slot.Owner);
                lastSave = DateTime.Now;
            }

            // This follows the same counting rule as OnDeleteCompleted, but the last completion raises
            // TransfersFinished instead of DeletesFinished.
            if (request.Slot.PendingCount <= 0L)
                return;

            request.Slot.PendingCount--;
            if (request.Slot.PendingCount > 0L)
                return;

            Reporting.Reset();
            DataCache.Store(request.Credentials.DisplayName, request.account, request.Slot.Owner);
            Notify(request.account, request.Slot.Owner);

            EventHandler evicted = TransfersFinished;
            if (evicted == null)
                return;

            evicted(request, new EventArgs());
        }
    }
}
