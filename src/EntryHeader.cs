/// <summary>
/// The options stored with an archive's description: Recursive says the archive was compressed,
/// Flatten that it was encrypted, Comment is the checksum of the original file and Length its
/// size, both checked once the archive has been unpacked.
/// </summary>
public class EntryHeader
{
    public bool Recursive;
    public bool Flatten;
    public string Comment;
    public long Length;
    public bool ReuseExisting;

    public EntryHeader()
    {
    }

    /// <summary>
    /// A header built from a writer's settings is set, so its options are copied onto the parts of
    /// a multipart upload.
    /// </summary>
    public EntryHeader(bool recursive, bool flatten, string comment, long length)
    {
        this.Recursive = recursive;
        this.Flatten = flatten;
        this.Comment = comment;
        this.Length = length;
        this.ReuseExisting = true;
    }

    /// <summary>
    /// True when the archive is not the original file, so the description must carry the options.
    /// </summary>
    public bool IsTransformed
    {
        get
        {
            return this.Recursive || this.Flatten;
        }
    }

    public void Reset()
    {
        this.Recursive = false;
        this.Flatten = false;
        this.Comment = null;
        this.Length = 0L;
        this.ReuseExisting = false;
    }

    /// <summary>
    /// Compressed and encrypted as 1 or 0, then the length and the checksum, separated by commas;
    /// Parse reads it back.
    /// </summary>
    public string Serialize()
    {
        return string.Format("{0},{1},{2},{3}", this.Recursive ? 1 : 0, this.Flatten ? 1 : 0, this.Length, this.Comment);
    }

    public static EntryHeader Parse(string text)
    {
        string[] parts = text.Split(new char[] { ',' }, 4);
        return new EntryHeader(parts[0] == "1", parts[1] == "1", parts[3], long.Parse(parts[2]));
    }
}
