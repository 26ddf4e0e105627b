using System;
using System.IO;
using System.Net;
using Ionic.Zip;
using Ionic.Zlib;

public abstract class ArchiveWriter : ArchiveOperation
{
	public long OriginalSize;
	public long CompressedSize;
	public long EntryCount;
	protected string ArchiveFileName;
	public bool IsCompressed;
	public bool IsEncrypted;
	CompressionLevel compressionLevel;
	string password;
	protected bool IsReadOnly;
	protected bool IsSourceMissing;
	protected bool IsDestinationMissing;
	protected bool HasFailed;
	public bool ReuseExisting;
	public string OriginalChecksum;
	public string SourcePath;

	/// <summary>
	/// Base status wins; otherwise the missing-file cases are checked, and failure is reported only
	/// when neither source nor destination is missing. Null means nothing to report.
	/// </summary>
	public override string Status
	{
		get
		{
			var status = base.Status;
			if (status != null)
            {
				return base.Status;
            }
			else if (this.IsSourceMissing && this.IsDestinationMissing == false)
            {
				return string.Format(StringTable.Get(53859), SourcePath);
            }
			else if (this.IsSourceMissing == false && this.IsDestinationMissing)
            {
				return string.Format(StringTable.Get(53779), SourcePath);
            }
			else if (this.IsSourceMissing && this.IsDestinationMissing)
            {
				return string.Format(StringTable.Get(53788), SourcePath);
            }
			if (this.HasFailed)
            {
				return string.Format(StringTable.Get(53821), SourcePath);
            }

			return null;
        }
    }

    protected override void AssignStatus()
    {
        Status = null;
    }

	public SegmentTracker ActiveSelection
	{
		get
	    {
	        return this.Selection;
	    }
	    set
	    {
	        this.Selection = value;
	    }
	}

	public string ArchiveFile
    {
	    get
	    {
	        return this.ArchiveFileName;
	    }
	}

	protected SegmentTracker Selection = new SegmentTracker(new CancellationHandle[0], 0L);
	public ArchiveWriter(NameValue request, string archiveFileName) : base(request)
	{
		ArchiveFileName = archiveFileName;
	}

	static readonly object zipLock = new object();

	/// <summary>
	/// Mirrors the bytes DotNetZip has saved into the progress counter, and cancels the save once
	/// the operation has been stopped.
	/// </summary>
	void saveProgress(object obj, SaveProgressEventArgs e)
	{
		this.BytesTransferred = e.BytesTransferred;
		e.Cancel = this.isStopped;
	}

	/// <summary>
	/// The name comes from a hash of the path, so the same path always maps to the same file in the
	/// data folder. Failures are rethrown with the full inner exception text.
	/// </summary>
	static string GetTempPath(string path)
	{
		try
		{
			return Path.Combine(AppSettings.Instance.DataFolder, string.Format(StringTable.Get(53806), StringTools.Hashing.ComputeHash(path)));
		}
		catch (Exception ex)
		{
			throw new Exception(StringTable.Get(54213) + ex.ToString());
		}
	}

	/// <summary>
	/// The entry is named by file name only, so folders are not kept. DotNetZip reads a stream
	/// entry during Save, which is why the input stays open until the output is written.
	/// </summary>
	static void SaveSingleEntryZip(ZipFile zip, string sourceFile, string targetFile)
	{
		using (var input = PathHelper.OpenReadStream(sourceFile))
        {
			zip.AddEntry(PathHelper.GetFileName(sourceFile), input);

			using (var output = PathHelper.OpenWriteStream(targetFile))
            {
                // The file is opened without truncation, so a longer zip written there before is cut.
                output.SetLength(0L);
                zip.Save(output);
            }
        }
	}

	/// <summary>
	/// Zips the file into the data folder with the level and secret the upload rules give for this
	/// archive's remote path, and returns the zip's path. IsCompressed and IsEncrypted record whether it
	/// was compressed and encrypted.
	/// </summary>
	protected string CompressFile(string sourceFile)
	{
		bool useCompression;
		bool useSecret;
		RuleStore.FindMatch(this.account, this.metadata.Source, out useCompression, out useSecret, out this.compressionLevel, out this.password);
		this.IsCompressed = useCompression;
		this.IsEncrypted = useSecret;
		string targetFile = GetTempPath(sourceFile);
		lock (zipLock)
		{
			using (ZipFile zip = new ZipFile())
			{
				zip.CompressionLevel = this.compressionLevel;
				// Set before the entry is added, so the entry is encrypted.
				if (useSecret)
				{
					zip.Encryption = EncryptionAlgorithm.WinZipAes256;
					zip.Password = this.password;
				}
				zip.SaveProgress += this.saveProgress;
				SaveSingleEntryZip(zip, sourceFile, targetFile);
			}
		}
		return targetFile;
	}

	/// <summary>
	/// Returns the tree hash of length bytes from offset and sets their SHA-256 as the payload
	/// hash; the stream is left at offset.
	/// </summary>
	protected string HashRange(FileStream input, long offset, long length)
	{
		input.Seek(offset, SeekOrigin.Begin);
		string treeHash = HexEncoder.ToHexString(this.ComputeLockedChunkHash(input, length));
		input.Seek(offset, SeekOrigin.Begin);
		// An empty body keeps the default payload hash, the hash of no bytes.
		this.PayloadHash = length > 0 ? HexEncoder.ToHexString(this.ComputeFileHashWithAlgorithm(input, length)) : null;
		input.Seek(offset, SeekOrigin.Begin);
		return treeHash;
	}

	/// <summary>
	/// Sends length bytes of the stream from its position as the body of one request, with the
	/// hashes the service checks, and returns the reply.
	/// </summary>
	protected WebResponse SendBody(string method, string path, Stream input, long length, string treeHash)
	{
		this.SetHeader("x-amz-sha256-tree-hash", treeHash);
		this.SetHeader("x-amz-content-sha256", this.PayloadHash);
		this.TotalBytes = length;
		HttpWebRequest request = this.GetRequest(method, path);
		request.ContentLength = length;
		using (Stream output = request.GetRequestStream())
		{
			this.CopyStream(new ChunkedStream(input, this.BytesPerSecondLimit), output, true);
		}
		return request.GetResponse();
	}

	/// <summary>
	/// The new archive becomes Context, the entry added to the cached listing.
	/// </summary>
	protected void StoreArchive(string archiveId, long size, string treeHash)
	{
		this.Session.ArchiveId = archiveId;
		this.Session.Size = size;
		this.Session.TreeHash = treeHash;
		this.Session.CreationDate = DateTime.Now;
	}

	public void ApplySettings()
	{
		try
		{
			// One header object is shared by the context metadata and the request's metadata. The source
			// length is read here, so a missing source throws and is wrapped.
			base.Context.Metadata.Options = this.metadata.Options = new EntryHeader(this.IsCompressed, this.IsEncrypted, this.OriginalChecksum, PathHelper.GetFileLength(this.SourcePath));
		}
		catch (Exception ex)
		{
			throw new Exception(StringTable.Get(54017) + ex.ToString());
		}
	}

	public void InitializeState()
	{
		// Runs before the options are cleared, so the previous target is queued first.
		this.UpdateTargetPath();
		this.ReuseExisting = false;
		this.OriginalChecksum = null;
		if (this.Session != null && this.Session.Metadata != null)
		{
			this.Session.Metadata.Options.Reset();
		}

		if (this.metadata != null)
		{
			this.metadata.Options.Reset();
		}
	}

	/// <summary>
	/// Does nothing unless both paths are set. A replaced target is queued, and TotalBytes, the
	/// total CopyStream stops at, is updated only when the file exists.
	/// </summary>
	public void UpdateTargetPath()
	{
		if (string.IsNullOrEmpty(this.BodyText) || string.IsNullOrEmpty(this.SourcePath))
		{
			return;
		}

		if (this.BodyText != this.SourcePath)
		{
			PendingFileQueue.Enqueue(this.BodyText);
		}

		this.BodyText = this.SourcePath;
		if (PathHelper.FileExists(this.BodyText))
		{
			this.TotalBytes = PathHelper.GetFileLength(this.BodyText);
		}
	}

	public override void Finally()
	{
		// The replaced archive is deleted only once this writer stored the new one (a compression
		// or a part that did not complete the upload has none). It is registered as a temp file
		// only when the worker pool accepts the job; base.Finally always runs.
		if (this.State == OperationResult.Succeeded && !string.IsNullOrEmpty(this.Session.ArchiveId))
		{
			if (!string.IsNullOrEmpty(this.ArchiveFileName))
			{
				var track = new Track(this.ArchiveFileName, this.Session.Metadata);
				if (WorkerPool.ProcessTask(new ArchiveDeleteTask(this.account, track) { Credentials = this.Credentials }))
				{
					TempFiles.Default.Add(this.ArchiveFileName);
				}
			}
		}
		base.Finally();
	}

	public override void Cancel()
	{
		// Set first so copy and hash loops that poll isStopped end at their next check.
		this.isStopped = true;
		lock (this)
		{
			this.UpdateTargetPath();
		}
		base.Cancel();
	}
}
