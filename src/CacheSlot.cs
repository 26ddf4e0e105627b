/// <summary>
/// Holds a lock object, pending count, owning playlist and dirty flag.
/// </summary>
public class CacheSlot
{
	public object Gate = new object();

	public long PendingCount;

	public Playlist Owner;

	public bool IsDirty;

	public CacheSlot(long pendingCount, Playlist owner)
	{
		PendingCount = pendingCount;
		Owner = owner;
	}
}
