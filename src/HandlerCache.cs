/*
 * Keeps one ArchiveEventSource per account key, creating it on first request and reusing it after
 * that.
 */
using System.Collections.Generic;

public static class HandlerCache
{
  private static Dictionary<string, ArchiveEventSource> sources = new Dictionary<string, ArchiveEventSource>();

  public static ArchiveEventSource GetOrCreate(NameValue account)
  {
    // Name and Value are joined with no separator, so "ab" and "c" give the key "abc".
    string key = account.Name + account.Value;
    lock (HandlerCache.sources)
    {
      if (!HandlerCache.sources.ContainsKey(key))
        HandlerCache.sources.Add(key, new ArchiveEventSource());
      return HandlerCache.sources[key];
    }
  }
}
