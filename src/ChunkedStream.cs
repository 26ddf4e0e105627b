using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

/// <summary>
/// Wraps a stream and limits reads and writes through it to BytesPerSecondLimit bytes a second; 0 means no
/// limit. BytesPerSecondLimit may change while a copy runs.
/// </summary>
public class ChunkedStream : Stream
{
    private Stream inner;
    private long bytesPerSecondLimit;
    private long windowBytes;
    private Stopwatch window = Stopwatch.StartNew();

    public ChunkedStream(Stream inner, long bytesPerSecondLimit)
    {
        this.inner = inner;
        this.bytesPerSecondLimit = bytesPerSecondLimit;
    }

    public long BytesPerSecondLimit
    {
        get
        {
            return this.bytesPerSecondLimit;
        }
        set
        {
            this.bytesPerSecondLimit = value;
        }
    }

    /// <summary>
    /// How many of count bytes may pass now. When this second's allowance is used up, waits for
    /// the next second.
    /// </summary>
    private int Allowance(int count)
    {
        while (true)
        {
            long limit = this.bytesPerSecondLimit;
            if (limit <= 0)
            {
                return count;
            }
            long elapsed = this.window.ElapsedMilliseconds;
            if (elapsed >= 1000)
            {
                this.window.Restart();
                this.windowBytes = 0;
                elapsed = 0;
            }
            long left = limit - this.windowBytes;
            if (left > 0)
            {
                return (int)Math.Min(count, left);
            }
            Thread.Sleep((int)(1000 - elapsed));
        }
    }

    public override int Read(byte[] buffer, int offset, int count)
    {
        int read = this.inner.Read(buffer, offset, this.Allowance(count));
        this.windowBytes += read;
        return read;
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            int part = this.Allowance(count);
            this.inner.Write(buffer, offset, part);
            this.windowBytes += part;
            offset += part;
            count -= part;
        }
    }

    public override bool CanRead
    {
        get { return this.inner.CanRead; }
    }

    public override bool CanSeek
    {
        get { return this.inner.CanSeek; }
    }

    public override bool CanWrite
    {
        get { return this.inner.CanWrite; }
    }

    public override long Length
    {
        get { return this.inner.Length; }
    }

    public override long Position
    {
        get { return this.inner.Position; }
        set { this.inner.Position = value; }
    }

    public override void Flush()
    {
        this.inner.Flush();
    }

    public override long Seek(long offset, SeekOrigin origin)
    {
        return this.inner.Seek(offset, origin);
    }

    public override void SetLength(long value)
    {
        this.inner.SetLength(value);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            this.inner.Dispose();
        }
        base.Dispose(disposing);
    }
}
