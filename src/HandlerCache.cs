using System.Collections.Generic;

public static class HandlerCache
{
  private static Dictionary<string, ArchiveEventSource> mapper = new Dictionary<string, ArchiveEventSource>();

  public static ArchiveEventSource GetOrCreate(NameValue _credentials)
  {
    // One instance per name-and-value string, created on first request and never removed.
    string key = _credentials.Name + _credentials.Value;
    lock (HandlerCache.mapper)
    {
      if (!HandlerCache.mapper.ContainsKey(key))
        HandlerCache.mapper.Add(key, new ArchiveEventSource());
      return HandlerCache.mapper[key];
    }
  }
}
