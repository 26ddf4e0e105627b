/*
 * Sends per-file before and after notifications through two static events shared by every
 * instance. Both Invoke methods go through Dispatch, which holds one static lock so that handlers
 * never run concurrently across instances.
 */
using System.Threading;

public class ArchiveEventSource : ArchiveFileFilter
{
  private static object sHandlerLock = new object();

  public ArchiveEntry LastEntry;

  public string LastMessage;

  /// <summary>
  /// InvokeBefore raises this one, not the base's ConflictResolver.
  /// </summary>
  public static event ArchiveEventSource.FileCallback BeforeFile;

  public static event ArchiveEventSource.FileCallback AfterFile;

  public bool InvokeBefore(string _file_name, ref ArchiveEntry _entry, ref string _message)
  {
    return this.Dispatch(ArchiveEventSource.BeforeFile, _file_name, ref _entry, ref _message);
  }

  public bool InvokeAfter(string _file_name, ref ArchiveEntry _entry, ref string _message)
  {
    return this.Dispatch(ArchiveEventSource.AfterFile, _file_name, ref _entry, ref _message);
  }

  /// <summary>
  /// Returns false only when no handler is attached, after logging a warning. Otherwise it returns
  /// true whether or not the handler set handled.
  /// </summary>
  private bool Dispatch(ArchiveEventSource.FileCallback _handler, string _file_name, ref ArchiveEntry _entry, ref string _message)
  {
    try
    {
      Monitor.Enter(ArchiveEventSource.sHandlerLock);
      if (_handler == null)
      {
        AppLogger.Instance.Warning(string.Format(StringTable.Get(43722), _file_name));
        return false;
      }
      bool handled = false;
      _handler(_file_name, ref _entry, ref handled, ref _message);
      if (handled)
      {
        // Since _entry and _message are passed by ref, these fields keep what the handler wrote
        // back, and only when it set handled.
        this.LastEntry = _entry;
        this.LastMessage = _message;
      }
    }
    finally
    {
      Monitor.Exit(ArchiveEventSource.sHandlerLock);
    }
    return true;
  }

  public delegate void FileCallback(string _file_name, ref ArchiveEntry _entry, ref bool _handled, ref string _message);
}
