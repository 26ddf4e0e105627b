using System.Collections.Generic;

public static class PageIndexRegistry
{
    // =============================================
    // Statics
    // =============================================

    private static Dictionary<string, PageIndex> _indexes = new Dictionary<string, PageIndex>();

    /// <summary>
    /// Returns the page index registered for the given file name, creating it first if needed
    /// </summary>
    /// <param name="path">The folder holding the page files</param>
    /// <param name="filename">The file name the index belongs to</param>
    /// <param name="expectedLength">The full size of the file in bytes</param>
    /// <returns>The page index for the file name</returns>
    public static PageIndex Open(string path, string filename, long expectedLength)
    {
        lock (_indexes)
        {
            // The key is the file name as given, not its hash. Later calls with the same name get
            // the first index, and their path and length are not used.
            if (!_indexes.ContainsKey(filename))
            {
                _indexes.Add(filename, new PageIndex(path, filename, expectedLength));
            }

            return _indexes[filename];
        }
    }

    /// <summary>
    /// Removes the page index registered for the given file name
    /// </summary>
    /// <param name="filename"></param>
    public static void Remove(string filename)
    {
        lock (_indexes)
        {
            if (!_indexes.ContainsKey(filename))
            {
                // Removing a name that was never opened or was already removed is only logged.
                AppLogger.Instance.Warning(StringTable.a(53906) + filename);
                return;
            }

            // Only the registry entry goes away. The index's files stay on disk unless Clear was
            // called on it.
            _indexes.Remove(filename);
        }
    }
}
