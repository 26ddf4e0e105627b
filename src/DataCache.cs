/*
 * Keeps playlists in a process-wide dictionary and in one file per key, keyed by a name and a
 * name/value pair. Store writes both; Load tries memory, then disk, then an empty playlist, and
 * caches what it returns. Both take the same static lock, which is also the only guard on the
 * nested dictionary.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

internal static class DataCache
{
    private static object mLocker = new object();
    public static DataLoadedHandler LoadCallback = null;
    private static Thread mWorker = null;

    /// <summary>
    /// 获取缓存文件路径
    /// </summary>
    public static string GetCachePath(string name, NameValue key)
    {
        // An environment variable, when set and non-empty, overrides the default cache root under
        // the application data folder.
        string directory = Environment.GetEnvironmentVariable(StringTable.a(48326));
        if (string.IsNullOrEmpty(directory))
        {
            directory = Path.Combine(SettingsStore.AppDataFolder, StringTable.a(48379));
        }
        // Each name gets its own subdirectory, created on first use, and the file inside it is
        // named by a hash of the key's name followed by its value.
        directory = Path.Combine(directory, name);
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }
        return Path.Combine(directory, StringTools.Hashing.ComputeHash(key.Name + key.Value));
    }

    /// <summary>
    /// 保存数据到缓存
    /// </summary>
    public static void Store(string name, NameValue key, Playlist data)
    {
        try
        {
            AppLogger.Instance.Info(StringTable.a(48381));
            lock (mLocker)
            {
                // Memory is updated before the save, so if Save throws, the new playlist is still
                // served from memory while the file keeps its old content; the error is only
                // logged.
                MemoryCache.AddEntry(name, key, data);
                data.Save(GetCachePath(name, key));
            }
        }
        catch (Exception e)
        {
            AppLogger.Instance.Warning(string.Format(StringTable.a(48278), e));
        }
    }

    /// <summary>
    /// 从缓存读取数据
    /// </summary>
    public static Playlist Load(string name, NameValue key)
    {
        // MemoryCache is read and written only under mLocker.
        Playlist result = null;
        try
        {
            lock (mLocker)
            {
                result = MemoryCache.TryGetEntry(name, key);
                if (result != null)
                {
                    return result;
                }
                string path = GetCachePath(name, key);
                if (File.Exists(path))
                {
                    using (FileStream stream = PathHelper.OpenReadStream(path))
                    {
                        result = Playlist.Load(stream);
                    }
                }
                else
                {
                    // A missing file yields an empty playlist that is cached too, so later loads
                    // return it without touching the disk again.
                    result = new Playlist();
                }
                MemoryCache.AddEntry(name, key, result);
            }
        }
        catch (Exception e)
        {
            // If an exception escapes before result is assigned, for example while reading the
            // file, nothing is cached and null is returned, so callers must expect null as well as
            // an empty playlist.
            AppLogger.Instance.Warning(string.Format(StringTable.a(48306), e));
        }
        return result;
    }

    /// <summary>
    /// Has no lock of its own; callers hold mLocker.
    /// </summary>
    private static class MemoryCache
    {
        private static Dictionary<string, Playlist> mEntries = new Dictionary<string, Playlist>();

        private static string GetKey(string name, NameValue key)
        {
            return StringTools.Hashing.ComputeHash(name + key.Name + key.Value);
        }

        public static void AddEntry(string name, NameValue key, Playlist data)
        {
            // Removing first makes AddEntry an overwrite, since Dictionary.Add alone would throw
            // on a repeated key.
            RemoveEntry(name, key);
            mEntries.Add(GetKey(name, key), data);
        }

        public static void RemoveEntry(string name, NameValue key)
        {
            string entryKey = GetKey(name, key);
            if (mEntries.ContainsKey(entryKey))
            {
                mEntries.Remove(entryKey);
            }
        }

        public static Playlist TryGetEntry(string name, NameValue key)
        {
            string entryKey = GetKey(name, key);
            if (mEntries.ContainsKey(entryKey))
            {
                return mEntries[entryKey];
            }
            return null;
        }
    }

    public delegate void DataLoadedHandler(Playlist playlist, object userData);
}
