/// <summary>
/// Where tasks that were not queued are handed on, and where listeners learn that the transfer
/// lists changed.
/// </summary>
public static class Reporting
{
    public delegate void ChangedHandler();

    public static event ChangedHandler Changed;

    /// <summary>
    /// Takes a task that was not queued. The task keeps its state and its requestQueue, so
    /// Requeue runs it later.
    /// </summary>
    public static void Publish(ApiRequest task)
    {
        Reset();
    }

    /// <summary>
    /// Tells the listeners that the transfer lists changed.
    /// </summary>
    public static void Reset()
    {
        ChangedHandler handler = Changed;
        if (handler != null)
        {
            handler();
        }
    }
}
