/*
 * Downloads a whole archived file, checks it against TreeHash and the expected length, then
 * unpacks it or moves it onto BodyText and sets its last write time. NeedsExtraction is asked
 * before any work and again just before the target is written, since either answer can skip
 * writing. Finally queues any temporary file still left, for example after an unpack or a failed
 * check.
 */
using System;

public class ExtractOperation : ArchiveJob
{
    public ExtractOperation(NameValue item, ByteRange range) : base(item, range)
    {
    }

    public override bool Do()
    {
        if (!NeedsExtraction)
        {
            this.SetStatusInfo(string.Concat(StringTable.a(54909), BodyText, StringTable.a(54887)));
            return true;
        }
        if (!this.PrepareExtraction())
        {
            return false;
        }
        if (!base.Do())
        {
            return false;
        }
        if (this.isStopped)
        {
            return true;
        }
        this.SetStatusInfo(string.Format(StringTable.a(54811), account.Value, this.current.Record.Description));
        if (!this.IsFileValid(this.current.TreeHash, TmpFileName, this.TotalBytes))
        {
            // Resetting the count makes the next attempt download from the start instead of
            // resuming onto bad data.
            this.BytesTransferred = 0L;
            this.SetStatusWarning(string.Format(StringTable.a(55248), account.Value, this.current.Record.Description));
            return false;
        }
        this.SetStatusInfo(string.Format(StringTable.a(55289), account.Value, this.current.Record.Description));
        if (!NeedsExtraction)
        {
            this.SetStatusInfo(string.Concat(StringTable.a(54909), BodyText, StringTable.a(54887)));
            return true;
        }
        // These targets go through UnpackEntry; the leftover temp file is queued in Finally.
        if (this.IsCompressed || this.IsEncrypted)
        {
            if (!this.UnpackEntry(TmpFileName, BodyText))
            {
                return false;
            }
        }
        else
        {
            PathHelper.MoveFile(TmpFileName, BodyText);
        }
        try
        {
            // DateTime.MinValue means no time is known; a time the file system rejects is only
            // logged and the job still succeeds.
            if (Current.Record.Modified > DateTime.MinValue)
            {
                PathHelper.SetLastWriteTime(BodyText, Current.Record.Modified);
            }
        }
        catch (ArgumentOutOfRangeException ex)
        {
            AppLogger.Instance.Warning(string.Concat(StringTable.a(55175), Current.Record.Modified.ToString(), StringTable.a(55125), ex.Message));
        }
        return true;
    }

    public override void Finally()
    {
        // The temporary file is queued rather than deleted here.
        if (PathHelper.FileExists(TmpFileName))
        {
            PendingFileQueue.Enqueue(TmpFileName);
        }
        base.Finally();
    }
}
