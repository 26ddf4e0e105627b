using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

public static class PendingFileQueue
{
    private static object syncRoot = new object();

    private static Thread worker = null;

    private static List<string> pending = new List<string>();

    public static void Enqueue(string path)
    {
      lock (syncRoot)
      {
        // The worker thread is created lazily, inside the lock, so only one is ever started, and
        // only when the first path arrives.
        if (worker == null) {
          worker = new Thread(ProcessLoop);
          worker.IsBackground = true;
          worker.Start();
        }
        // A path already queued is not added again, so each pass tries it once.
        if (!pending.Contains(path)) {
          pending.Add(path);
        }
      }
    }

    private static void ProcessLoop()
    {
      List<string> removed = new List<string>();
      while (true)
      {
        lock (syncRoot)
        {
          if (removed.Count > 0)
          {
            removed.Clear();
          }
          foreach (string path in pending)
          {
            try
            {
              AppLogger.Instance.Reserved(StringTable.Get(32917) + path);
              PathHelper.DeleteFile(path);
              // Only paths confirmed gone leave the queue; a failed delete stays queued and is
              // retried on the next pass.
              if (!PathHelper.FileExists(path))
                removed.Add(path);
            }
            catch (IOException ex)
            {
              AppLogger.Instance.Reserved(StringTable.Get(32904) + ex.Message);
            }
          }
          // Removal waits until after the loop because changing the list during foreach throws
          // InvalidOperationException.
          foreach (string path in removed)
          {
            pending.Remove(path);
          }
        }
        // The sleep is outside the lock, so Enqueue is not blocked between passes.
        Thread.Sleep(500);
      }
    }
}
