using System.Collections.Generic;

/// <summary>
/// The archives replaced by an upload whose delete the service accepted.
/// </summary>
public class TempFiles
{
    public static readonly TempFiles Default = new TempFiles();

    private List<string> entries = new List<string>();

    public string[] Entries
    {
        get
        {
            lock (this.entries)
                return this.entries.ToArray();
        }
    }

    public void Add(string archiveId)
    {
        lock (this.entries)
            this.entries.Add(archiveId);
    }
}
