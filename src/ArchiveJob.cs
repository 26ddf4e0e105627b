/*
 * Downloads all of an archived file, or one byte range of it, over HTTP into a temporary file
 * beside the target path BodyText. It checks the download's length and hex hash, and can then
 * unpack the file's first zip entry into the target. Do writes the response at offset
 * BytesTransferred into a file presized to TotalBytes, and IsFileValid or VerifyEntryChecksum
 * record FailureCode and FailureMessage when a check fails. Subclasses call NeedsExtraction and
 * PrepareExtraction before base.Do, and UnpackEntry only after validation. PrepareExtraction
 * resolves a password through the Archive event source, which jobs for one item share from
 * HandlerCache and which is locked while a decision is made.
 */
using Ionic.Zip;
using Ionic.Zlib;
using System;
using System.IO;

public abstract class ArchiveJob : DownloadTaskBase
{
    public ArchiveEventSource Archive;
    protected bool IsCompressed;
    protected bool IsEncrypted;
    protected string Password;
    protected string OriginalChecksum;
    /// <summary>
    /// Filled by reference from InvokeBefore in ResolveEntry and kept between calls, so a later
    /// call starts from the job's previous answer.
    /// </summary>
    private ArchiveEntry entryDecision;
    protected bool IsCompleted;
    protected bool IsFailed;
    protected bool IsCancelRequested;
    protected bool IsRunning;

    /// <summary>
    /// Hash that a zero-length entry must declare; VerifyEntryChecksum compares against it without
    /// opening the file.
    /// </summary>
    private static readonly string EmptyHash = StringTable.a(54878);

    /// <summary>
    /// An explicit base status wins; otherwise the flags are tested in order. IsCancelRequested is
    /// therefore only reported when the job is neither running, completed nor failed, and the last
    /// case also shows ByteRangeText.
    /// </summary>
    public override string Status
    {
        get
        {
            if (base.Status != null)
            {
                return base.Status;
            }
            if (IsRunning)
            {
                return string.Format(StringTable.a(43686), account.Value, Current.Record.Description);
            }
            if (IsCompleted && !IsFailed)
            {
                return string.Format(StringTable.a(43594), account.Value, Current.Record.Description);
            }
            if (!IsCompleted && IsFailed)
            {
                return string.Format(StringTable.a(43644), account.Value, Current.Record.Description);
            }
            if (IsCompleted && IsFailed)
            {
                return string.Format(StringTable.a(43537), account.Value, Current.Record.Description);
            }
            if (IsCancelRequested)
            {
                return string.Format(StringTable.a(43572), account.Value, Current.Record.Description);
            }
            return string.Format(StringTable.a(43987), account.Value, Current.Record.Description, ByteRangeText);
        }
    }

    protected string TempFolder
    {
        get
        {
            // Temporary files live in the target's own directory.
            return PathHelper.GetParentDirectory(BodyText);
        }
    }

    protected virtual string TmpFileName
    {
        get
        {
            // Named from a hash of ArchiveId, not from the target name, so a rename of BodyText
            // does not change which temporary file a job reads or resumes.
            return PathHelper.CombinePaths(TempFolder, StringTools.Hashing.ComputeHash(Current.ArchiveId) + StringTable.a(43977));
        }
    }

    protected string ByteRangeText
    {
        get
        {
            if (!this.current.HasRange)
            {
                // Without a range this shows TotalBytes. With a range it shows the inclusive first
                // and last byte: RangeStart 1000 and RangeLength 500 give 1000 and 1499.
                return string.Format(StringTable.a(43980), this.TotalBytes);
            }
            return string.Format(StringTable.a(44026), this.current.RangeStart, this.current.RangeStart + this.current.RangeLength - 1L);
        }
    }

    protected override void AssignStatus()
    {
        // Clearing the explicit status lets the Status getter fall back on the flags; subclasses
        // call it again after changing TotalBytes.
        Status = null;
    }

    protected ArchiveJob(NameValue item, ByteRange range) : base(item)
    {
        this.current = range;
        BodyText = range.Record.Key;
        // TotalBytes starts as the length the downloaded file is checked against.
        this.TotalBytes = this.current.ArchiveSize;
        AssignStatus();
        // The cached instance is shared by jobs for the same item, which is why ResolveEntry and
        // PrepareExtraction go through it.
        this.Archive = HandlerCache.GetOrCreate(item);
    }

    /// <summary>
    /// Downloads the job's output into TmpFileName, sized to TotalBytes; a positive BytesTransferred
    /// resumes from that offset.
    /// </summary>
    public override bool Do()
    {
        if (!base.Do())
        {
            return false;
        }
        // A stopped job reports success without sending a request.
        if (this.isStopped)
        {
            return true;
        }
        PrepareRequest();
        System.Net.HttpWebRequest httpRequest = GetRequest(StringTable.Get(43283), StringTable.Get(43287) + this.current.Id + StringTable.Get(43289));
        // No timeout, so a large output is never cut off by the request timeout.
        httpRequest.Timeout = -1;
        if (this.BytesTransferred > 0)
        {
            // A positive count resumes with a range request from that offset instead of
            // downloading from the start.
            SetRangeHeader(httpRequest, this.BytesTransferred);
        }
        PathHelper.EnsureDirectoryTree(TempFolder);
        using (System.Net.WebResponse response = httpRequest.GetResponse())
        using (Stream input = new ChunkedStream(response.GetResponseStream(), BytesPerSecondLimit))
        using (FileStream output = PathHelper.OpenWriteStream(TmpFileName))
        {
            // Presizing before the seek keeps the file at the full expected length that
            // IsFileValid checks, even on resume: TotalBytes 1000 with BytesTransferred 400 gives
            // a 1000-byte file written from offset 400.
            output.SetLength(this.TotalBytes);
            output.Seek(this.BytesTransferred, SeekOrigin.Begin);
            this.CopyStream(input, output, false);
        }
        return true;
    }

    /// <summary>
    /// Returns false only when the drive named by the path's first character reports no more than
    /// the requested space; long-prefixed paths and any exception, which is logged, give true.
    /// </summary>
    protected static bool HasEnoughFreeSpace(string path, long space)
    {
        if (PathHelper.HasLongPathPrefix(path))
        {
            AppLogger.Instance.Info(StringTable.a(43839));
            return true;
        }
        try
        {
            DriveInfo drive = new DriveInfo(path.Substring(0, 1));
            return drive.AvailableFreeSpace > space;
        }
        catch (Exception ex)
        {
            AppLogger.Instance.Warning(string.Format(StringTable.a(54523), path, ex));
            return true;
        }
    }

    /// <summary>
    /// Length is compared first so a truncated file fails cheaply before hashing; on failure the
    /// codes are left for the caller to report.
    /// </summary>
    protected bool IsFileValid(string expectedHash, string path, long expectedLength)
    {
        using (FileStream stream = PathHelper.OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (expectedLength != stream.Length)
            {
                FailureCode = StringTable.a(54411);
                this.FailureMessage = StringTable.a(54459);
                return false;
            }
            if (HexEncoder.ToHexString(this.ComputeLockedChunkHash(stream, stream.Length)) != expectedHash)
            {
                FailureCode = StringTable.a(54348);
                this.FailureMessage = StringTable.a(54396);
                return false;
            }
            return true;
        }
    }

    protected bool VerifyEntryChecksum(string expectedHash, string path, long expectedLength)
    {
        // An empty entry is judged by its declared hash alone, without opening the file.
        if (expectedLength == 0L)
        {
            return expectedHash == EmptyHash;
        }
        using (FileStream stream = PathHelper.OpenFileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        {
            if (expectedLength != stream.Length)
            {
                FailureCode = StringTable.a(54321);
                this.FailureMessage = StringTable.a(54305);
                return false;
            }
            // Uses the whole-file hash, where IsFileValid uses the chunked hash of the downloaded
            // data.
            if (HexEncoder.ToHexString(this.ComputeFileHash(stream, stream.Length)) != expectedHash)
            {
                FailureCode = StringTable.a(54778);
                this.FailureMessage = StringTable.a(54762);
                return false;
            }
            return true;
        }
    }

    protected bool PrepareExtraction()
    {
        // A record without options is treated as plain: no unpacking and no password.
        if (this.current.Record.Options == null)
        {
            return true;
        }
        // Options.Recursive selects unpacking, Options.Flatten selects a password, and
        // Options.Comment holds the checksum UnpackEntry verifies against.
        this.IsCompressed = this.current.Record.Options.Recursive;
        this.IsEncrypted = this.current.Record.Options.Flatten;
        this.OriginalChecksum = this.current.Record.Options.Comment;
        if (!this.IsEncrypted)
        {
            return true;
        }
        bool flag;
        CompressionLevel level;
        // Stores a matching candidate password in the shared Archive.LastMessage, which
        // ResolveEntry tries before asking again.
        RuleStore.FindMatch(account, this.current.Record.Description, out flag, out flag, out level, out this.Archive.LastMessage);
        if (this.ResolveEntry())
        {
            return true;
        }
        FailureCode = StringTable.a(54719);
        this.FailureMessage = StringTable.a(54696);
        return false;
    }

    /// <summary>
    /// Reuses the shared last decision and message when they are accepted, so one answer can serve
    /// every job on the same Archive; otherwise InvokeBefore fills entryDecision and Password, and
    /// a false from it fails the job.
    /// </summary>
    private bool ResolveEntry()
    {
        if (this.Archive == null)
        {
            this.Archive = new ArchiveEventSource();
        }
        lock (this.Archive)
        {
            if (this.IsDecisionAccepted(this.Archive.LastEntry, this.Archive.LastMessage))
            {
                this.Password = this.Archive.LastMessage;
                return true;
            }
            if (!this.Archive.InvokeBefore(this.current.Record.Description, ref this.entryDecision, ref this.Password))
            {
                return false;
            }
            return this.IsDecisionAccepted(this.entryDecision, this.Password);
        }
    }

    private bool IsDecisionAccepted(ArchiveEntry decision, string path)
    {
        // Value d cancels this job but still counts as accepted, and c is accepted without a
        // password. Values a and b need a non-empty password, and any other value is refused.
        if (decision == ArchiveEntry.d)
        {
            this.Cancel();
            return true;
        }
        if (decision == ArchiveEntry.c)
        {
            return true;
        }
        if (decision == ArchiveEntry.b || decision == ArchiveEntry.a)
        {
            return !string.IsNullOrEmpty(path);
        }
        return false;
    }

    protected string AddUniqueId(string path)
    {
        // If the file name lacks the separator text, the short id is appended to the end;
        // otherwise the path is split at its last dot and the id is inserted before it.
        if (!PathHelper.GetFileName(path).Contains(StringTable.a(54874)))
        {
            return path + StringTable.a(54872) + IdGenerator.NewShortId();
        }
        int dot = path.LastIndexOf('.');
        return path.Substring(0, dot) + StringTable.a(54872) + IdGenerator.NewShortId() + StringTable.a(54874) + path.Substring(dot + 1);
    }

    protected bool NeedsExtraction
    {
        get
        {
            // With no Archive every target is written; otherwise ShouldFileBeProcessed may skip it
            // or ask for a unique name. Each read that asks for a rename changes BodyText again.
            if (this.Archive == null)
            {
                return true;
            }
            bool rename;
            if (!this.Archive.ShouldFileBeProcessed(Current.ArchiveId, BodyText, out rename))
            {
                return false;
            }
            if (rename)
            {
                BodyText = this.AddUniqueId(BodyText);
            }
            return true;
        }
    }

    /// <summary>
    /// Unpacks the one entry of a downloaded file that was compressed or encrypted into to, with
    /// Password as the secret when it was encrypted, and checks the result against the
    /// checksum and length of the original file; a file that fails the check is removed again.
    /// </summary>
    protected bool UnpackEntry(string from, string to)
    {
        using (FileStream input = PathHelper.OpenReadStream(from))
        using (ZipFile zip = ZipFile.Read(input))
        {
            zip.ExtractProgress += this.OnExtractProgress;
            // Only the first entry of the archive is extracted.
            ZipEntry entry = zip[0];
            // TotalBytes switches to the uncompressed size so progress now measures extraction
            // rather than download.
            this.TotalBytes = entry.UncompressedSize;
            this.ResetProgress();
            this.ProgressTimer.Enabled = true;
            using (FileStream output = PathHelper.OpenWriteStream(to))
            {
                // The target is opened without truncation, so a longer file it replaces is cut.
                output.SetLength(0L);
                if (this.IsEncrypted)
                {
                    entry.ExtractWithPassword(output, this.Password);
                }
                else
                {
                    entry.Extract(output);
                }
            }
            this.ProgressTimer.Enabled = false;
        }
        if (this.isStopped)
        {
            // A stopped extraction returns true without verifying or deleting the partial output.
            return true;
        }
        if (this.VerifyEntryChecksum(this.OriginalChecksum, to, this.current.Record.Options.Length))
        {
            return true;
        }
        PathHelper.DeleteFile(to);
        return false;
    }

    private void OnExtractProgress(object sender, ExtractProgressEventArgs e)
    {
        // Mirrors extraction progress into the job and aborts the extraction as soon as the job is
        // stopped.
        this.BytesTransferred = e.BytesTransferred;
        e.Cancel = this.isStopped;
    }
}
