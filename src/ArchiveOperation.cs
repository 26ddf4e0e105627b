/*
 * Provides the shared copy, hashing and progress reporting for archive operations. CopyStream and
 * the hashing methods all update BytesTransferred, and the lazily created one-second ProgressTimer
 * turns that count into BytesPerSecond while each run lasts. ComputeLockedChunkHash splits a
 * stream into 1 MiB blocks, hashes each block with SHA-256, and folds the block hashes pairwise
 * into one tree hash. ComputeFileHash and ComputeFileHashWithAlgorithm instead hash the whole
 * range in one pass. When the Compress setting is on, hashing runs under the static SyncRoot, so
 * only one instance hashes at a time.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Timers;

public abstract class ArchiveOperation : ApiRequest
{
    public Track Context
    {
        get { return this.Session; }
    }
    protected Track Session = new Track((string)null, new TrackMetadata((string)null));

    private Timer progressTimer;
	public static readonly byte[] EmptyDigest = { 212, 29, 140, 217, 143, 0, 178, 4, 233, 128, 9, 152, 236, 248, 66, 126 };
	/// <summary>
	/// Read size for both hashing paths and the leaf size of the tree hash: 1,048,576 bytes, one
	/// MiB.
	/// </summary>
	private static int blockSize = 1048576;
	/// <summary>
	/// Static, so this one lock is shared by every ArchiveOperation instance.
	/// </summary>
	protected static object SyncRoot = new object();
    /// <summary>
    /// BufferSize is in KiB, so 64 gives 65536 bytes; 0 while EnableTracing is off.
    /// </summary>
    protected int BytesPerSecondLimit
    {
        get
        {
            return AppSettings.Instance.EnableTracing.Value ? AppSettings.Instance.BufferSize.Value * 1024 : 0;
        }
    }

    protected long SampleCount = 1;

    protected ArchiveOperation(NameValue request) : base(request)
	{
	}

    protected Timer ProgressTimer
    {
        get
        {
            if (this.progressTimer == null)
            {
                // Created on first access; Elapsed fires every 1000 ms while Enabled is true.
                this.progressTimer = new Timer(1000);
                this.progressTimer.Elapsed += OnProgressTimerElapsed;
            }
            return this.progressTimer;
        }
    }
    private void OnProgressTimerElapsed(object sender, ElapsedEventArgs e)
    {
        // Average bytes per tick since the last reset. At the third tick with 6,000,000 bytes
        // counted, BytesPerSecond is 2,000,000. SampleCount starts at 1, so the divisor is never zero.
        this.BytesPerSecond = this.BytesTransferred / this.SampleCount;
        ++this.SampleCount;
	}

    /// <summary>
    /// Every copy and hash run calls this before or after it, so each run's rate is averaged only
    /// over its own ticks.
    /// </summary>
    protected void ResetProgress()
    {
        this.SampleCount = 1;
        this.BytesTransferred = 0;
        this.BytesPerSecond = 0;
	}

	protected void CopyStream(Stream source, Stream destination, bool resetProgress)
	{
		// Without a reset, BytesTransferred keeps counting from earlier copies against the same
		// TotalBytes.
		if (resetProgress)
		{
			this.BytesTransferred = 0;
		}
		// The stop check follows the reset, so a stopped operation still has its count cleared
		// before returning.
		if (this.isStopped)
		{
            return;
        }
        this.ProgressTimer.Enabled = true;
		int count = 0;
		byte[] buffer = new byte[32769];
		while (true)
		{
			// The limit is checked again on every pass, so a change to the settings takes effect
			// during a copy.
			if (source is ChunkedStream && ((ChunkedStream)source).BytesPerSecondLimit != BytesPerSecondLimit)
			{
				((ChunkedStream)source).BytesPerSecondLimit = BytesPerSecondLimit;
			}
			if (destination is ChunkedStream && ((ChunkedStream)destination).BytesPerSecondLimit != BytesPerSecondLimit)
			{
				((ChunkedStream)destination).BytesPerSecondLimit = BytesPerSecondLimit;
			}
			count = source.Read(buffer, 0, 32768);
			if (count < 1)
			{
				break;
			}

			destination.Write(buffer, 0, count);
			this.BytesTransferred += count;

			// The check follows the write, so the last buffer is written in full before the loop
			// stops.
			if (this.BytesTransferred >= this.TotalBytes)
			{
				break;
			}
			else if (this.isStopped)
			{
				break;
			}
		}

        this.ResetProgress();
        this.ProgressTimer.Enabled = false;
    }

	protected byte[] ComputeFileHash(FileStream stream, long readBytes)
	{
		// A zero length returns the stored EmptyDigest without reading the stream or creating MD5.
		if (readBytes == 0)
		{
			return EmptyDigest;
		}
		return this.HashWithOptionalLock(MD5.Create(), stream, readBytes);
    }

    protected byte[] ComputeFileHashWithAlgorithm(FileStream stream, long readBytes)
    {
        return this.HashWithOptionalLock(HashFactory.CreateSha256(), stream, readBytes);
    }

    byte[] HashWithOptionalLock(HashAlgorithm algo, FileStream stream, long readBytes)
    {
        if (AppSettings.Instance.Compress.Value)
        {
            lock (SyncRoot)
            {
                return this.HashStream(algo, stream, readBytes);
            }
        }
        else
        {
            return this.HashStream(algo, stream, readBytes);
        }
	}

	/// <summary>
	/// Only the read that brings position to length goes to TransformFinalBlock. For length
	/// 2,500,000, the reads give 1,048,576 and 1,048,576 bytes through TransformBlock, then 402,848
	/// bytes as the final block.
	/// </summary>
	byte[] HashStream(HashAlgorithm algorithm, FileStream stream, long length)
	{
		long position = 0;
		int count = 0;
		int emptyReads = 0;
		try
		{
			this.ResetProgress();
			this.ProgressTimer.Enabled = true;

			byte[] buffer = new byte[blockSize];
			using (algorithm)
			{
				while (position < length)
				{
					if (this.isStopped)
					{
						// Stopping returns an empty array instead of a hash; the finally block
						// still resets progress and stops the timer.
						return new byte[0];
					}

					count = stream.Read(buffer, 0, blockSize);

					if (count < 1)
					{
						++emptyReads;
					}
					// emptyReads is never reset, so the limit counts every empty read in the call,
					// not just consecutive ones.
					if (emptyReads > 100)
					{
						throw new Exception(StringTable.Get(53841));
					}

					position += count;
					this.BytesTransferred += count;

					if (position < length)
					{
						algorithm.TransformBlock(buffer, 0, count, buffer, 0);
						continue;
					}

					algorithm.TransformFinalBlock(buffer, 0, count);
				}
				// A zero length skips the loop, so the final block of no bytes is hashed here.
				if (length <= 0)
				{
					algorithm.TransformFinalBlock(buffer, 0, 0);
				}

				// The hash is copied out before the using block disposes the algorithm.
				var result = new byte[algorithm.Hash.Length];
				Array.Copy(algorithm.Hash, result, algorithm.Hash.Length);
				return result;
			}
		}
		finally
		{
			this.ResetProgress();
			this.ProgressTimer.Enabled = false;
		}
	}

	protected byte[] ComputeLockedChunkHash(FileStream stream, long readBytes)
    {
        if (AppSettings.Instance.Compress.Value)
        {
            lock (SyncRoot)
            {
                return this.ComputeTreeHash(stream, readBytes);
            }
        }
        else
        {
            return this.ComputeTreeHash(stream, readBytes);
        }
	}

    /// <summary>
    /// Each round combines adjacent hashes by hashing their 64-byte concatenation. An odd last hash
    /// passes up unchanged, so five leaves become three, then two, then one.
    /// </summary>
    private byte[] ComputeTreeHash(FileStream stream, long length)
    {
		byte[] hash = null;
		byte[] nextHash = null;
		byte[] combinedHash = null;
        byte[][] hashes = this.HashBlocks(stream, length);
        // HashBlocks returns an empty array only when stopped, because even zero length yields one
        // leaf.
        if (hashes.GetLength(0) == 0)
        {
            return new byte[0];
        }
        while (hashes.GetLength(0) > 1)
        {
            if (this.isStopped)
            {
                return new byte[0];
            }

            int newCount = hashes.GetLength(0) / 2;
            if (hashes.GetLength(0) % 2 != 0)
            {
                ++newCount;
            }
            byte[][] newHashes = new byte[newCount][];
            int writeIdx = 0;
            for (int readIdx = 0; readIdx < hashes.GetLength(0); readIdx += 2)
            {
                if (this.isStopped)
                {
                    return new byte[0];
                }
                if (hashes.GetLength(0) - readIdx > 1)
                {
					hash = hashes[readIdx];
					nextHash = hashes[readIdx + 1];

					combinedHash = new byte[hash.Length + nextHash.Length];
					Buffer.BlockCopy(hash, 0, combinedHash, 0, hash.Length);
					Buffer.BlockCopy(nextHash, 0, combinedHash, hash.Length, nextHash.Length);

                    newHashes[writeIdx] = this.HashBlock(combinedHash, combinedHash.Length);
                }
                else
                {
                    newHashes[writeIdx] = hashes[readIdx];
                }
                ++writeIdx;
			}
            hashes = newHashes;
        }
        return hashes[0];
    }

	private byte[][] HashBlocks(FileStream stream, long length)
	{
		// For 2,500,000 bytes: 2 full blocks plus 402,848 remaining bytes gives blockCount 3.
		var blockCount = length / blockSize;
		var lastBytes = length % blockSize;
		if (lastBytes > 0)
		{
			++blockCount;
		}

		if (blockCount == 0)
		{
			// With zero length the single leaf is the SHA-256 of no bytes, and that leaf becomes
			// the tree hash.
			return new[] { this.HashBlock(new byte[0], 0) };
		}

		byte[][] blockHashes = new byte[blockCount][];
		try
		{
			this.ResetProgress();
			this.ProgressTimer.Enabled = true;

			byte[] buffer = new byte[blockSize];
			int readSize = 0, index = 0;
			long readBytes = 0;

			while (readBytes < length && (readSize = stream.Read(buffer, 0, blockSize)) > 0)
			{
				if (this.isStopped)
				{
					return new byte[0][];
				}

				// readSize limits the hash to the bytes just read, so a short final block is
				// hashed without the stale tail of the buffer.
				blockHashes[index++] = this.HashBlock(buffer, readSize);
				readBytes += readSize;
				this.BytesTransferred += readSize;
			}
			return blockHashes;
		}
		finally
		{
			this.ResetProgress();
			this.ProgressTimer.Enabled = false;
		}
    }

    /// <summary>
    /// A new SHA256 instance is created for each block and for each combined pair.
    /// </summary>
    byte[] HashBlock(byte[] data, int count)
    {
        using (SHA256 sha = SHA256.Create())
        {
            return sha.ComputeHash(data, 0, count);
        }
    }

	public override void Finally()
	{
		base.Finally();
		// The timer is disabled after the base cleanup has run.
		this.ProgressTimer.Enabled = false;
	}
	protected class ArchiveException : Exception
	{
		public ArchiveException(string message) : base(message) {}
	}
}
