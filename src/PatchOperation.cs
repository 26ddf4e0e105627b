/*
 * Downloads one byte range of an archived file as a separate piece through a PageIndex shared per
 * ArchiveId. Each piece is validated on its own and marked loaded. The job whose piece completes
 * the set joins all pieces into the base temporary file at their offsets, checks the joined file
 * against the archive-wide hash and size, and drops the index from the registry. It then unpacks
 * or moves the result onto BodyText like a whole-file job.
 */
using System;
using System.IO;

public class PatchOperation : ArchiveJob
{
    public PageIndex Patcher;

    public PatchOperation(NameValue item, ByteRange range)
        : base(item, range)
    {
        // Overrides the archive size set by the base constructor with this piece's length, so
        // downloads, checks and status refer to the piece.
        this.TotalBytes = range.RangeLength;
        this.Patcher = PageIndexRegistry.Open(TempFolder, range.ArchiveId, range.ArchiveSize);
        AssignStatus();
    }

    /// <summary>
    /// Points base.Do and the piece check at this piece's own file, while base.TmpFileName still
    /// names the joined file.
    /// </summary>
    protected override string TmpFileName
    {
        get
        {
            return this.Patcher.ReadRange(this.current);
        }
    }

    public override bool Do()
    {
        if (!NeedsExtraction)
        {
            this.SetStatusInfo(string.Concat(StringTable.a(55131), BodyText, StringTable.a(55133)));
            return true;
        }
        // The job is registered with the index before it asks whether its piece is already loaded.
        this.Patcher.AddEntry(this);
        this.TotalBytes = Current.RangeLength;
        if (!this.PrepareExtraction())
        {
            return false;
        }
        // A piece that is already loaded is not downloaded again but is still validated below.
        if (!this.Patcher.IsLoaded(this))
        {
            if (!base.Do())
            {
                return false;
            }
        }
        if (this.isStopped)
        {
            return true;
        }
        this.SetStatusInfo(string.Format(StringTable.a(55153), ByteRangeText, account.Value, this.current.Record.Description));
        if (!this.IsFileValid(this.current.TreeHash, TmpFileName, this.TotalBytes))
        {
            this.BytesTransferred = 0L;
            this.SetStatusWarning(string.Format(StringTable.a(55052), ByteRangeText, account.Value, this.current.Record.Description));
            return false;
        }
        this.SetStatusInfo(string.Format(StringTable.a(53441), ByteRangeText, account.Value, this.current.Record.Description));
        // Held from marking the piece until the pieces are dropped, so of two pieces that end at
        // once only one sees the set complete and joins it; the other then finds it cleared.
        lock (this.Patcher)
        {
            this.Patcher.MarkPageLoaded(Current.RangeStart, Current.RangeLength);
            if (!this.Patcher.IsComplete)
            {
                return true;
            }
            this.SetStatusInfo(string.Format(StringTable.a(53403), account.Value, this.current.Record.Description));
            Status = string.Format(StringTable.a(53410), account.Value, this.current.Record.Description);
            // Progress now counts the joined output against the index's expected length.
            this.TotalBytes = this.Patcher.ExpectedLength;
            this.ResetProgress();
            this.ProgressTimer.Enabled = true;
            using (FileStream output = PathHelper.OpenWriteStream(base.TmpFileName))
            {
                // Presized to the full archive so each piece can be written at its own start
                // offset, whatever order the pieces come in.
                output.SetLength(Current.ArchiveSize);
                foreach (PageIndex.PageRange page in this.Patcher.Pages)
                {
                    output.Seek(page.Start, SeekOrigin.Begin);
                    string pagePath = this.Patcher.ReadPage(page);
                    using (FileStream input = PathHelper.OpenReadStream(pagePath))
                    {
                        long pageLength = PathHelper.GetFileLength(pagePath);
                        long copied = 0;
                        byte[] buffer = new byte[65536];
                        // Copies in 64 KiB blocks until the piece's file length is reached or the
                        // job is stopped.
                        do
                        {
                            int read = input.Read(buffer, 0, 65536);
                            output.Write(buffer, 0, read);
                            copied += read;
                            this.BytesTransferred += read;
                        }
                        while (copied < pageLength && !this.isStopped);
                    }
                }
            }
            this.ResetProgress();
            this.ProgressTimer.Enabled = false;
            // A join stopped part-way returns without validating, leaving the pieces and the
            // registry entry in place.
            if (this.isStopped)
            {
                return true;
            }
            this.SetStatusInfo(string.Format(StringTable.a(53334), account.Value, this.current.Record.Description));
            Status = string.Format(StringTable.a(53357), account.Value, this.current.Record.Description);
            // The joined file is checked against the archive-wide hash and size, not against the
            // piece values used above.
            if (!this.IsFileValid(this.current.ArchiveTreeHash, base.TmpFileName, this.current.ArchiveSize))
            {
                this.BytesTransferred = 0L;
                this.SetStatusWarning(string.Format(StringTable.a(53297), account.Value, this.current.Record.Description));
                return false;
            }
            this.SetStatusInfo(string.Format(StringTable.a(53722), account.Value, this.current.Record.Description));
            this.Patcher.Clear();
            PageIndexRegistry.Remove(this.current.ArchiveId);
        }
        if (!NeedsExtraction)
        {
            this.SetStatusInfo(string.Concat(StringTable.a(55131), BodyText, StringTable.a(55133)));
            return true;
        }
        if (this.IsCompressed || this.IsEncrypted)
        {
            if (!this.UnpackEntry(base.TmpFileName, BodyText))
            {
                // A failed unpack sets State to Finished as well as returning false.
                State = OperationResult.Finished;
                return false;
            }
            // After a successful unpack only the extracted entry is kept at BodyText, so the
            // joined archive is queued.
            PendingFileQueue.Enqueue(base.TmpFileName);
        }
        else
        {
            PathHelper.MoveFile(base.TmpFileName, BodyText);
        }
        try
        {
            // As in ExtractOperation, a missing time is skipped and a rejected one is only logged.
            if (Current.Record.Modified > DateTime.MinValue)
            {
                PathHelper.SetLastWriteTime(BodyText, Current.Record.Modified);
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            AppLogger.Instance.Warning(string.Concat(StringTable.a(53728), Current.Record.Modified.ToString(), StringTable.a(53690), ex.Message));
        }
        return true;
    }
}
