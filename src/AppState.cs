/// <summary>
/// What the program keeps for the machine it runs on, reset by MacAddressFilter when none of the
/// saved adapter addresses is present any more.
/// </summary>
public static class AppState
{
    /// <summary>
    /// Clears the retrieval jobs recorded as cancelled on this machine (EntryListStore) and
    /// saves the empty list.
    /// </summary>
    public static void Reset()
    {
        EntryListStore.ClearEntries();
    }
}
