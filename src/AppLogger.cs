/*
 * Buffers log messages in memory, filtered by the configured priority, while a background thread
 * wakes every 900 ms, hands a snapshot to Flushed listeners and then appends the batch to a
 * per-day log file. A lazily created single instance owns the entry list, which is locked for
 * every add, snapshot and drain; a separate file lock keeps ReadRecentLog from reading while an
 * append is in progress. The constructor fixes the file name from the process name and date,
 * removes files older than seven days from the log directory, then starts the thread.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

public sealed class AppLogger
{
	public class LogEntry
	{
		public LogLevel Level;

		public string Message;

		public LogEntry(LogLevel level, string message)
		{
			Level = level;
			Message = message;
		}
	}

	public delegate void FlushHandler(AppLogger.LogEntry[] entries);

	private static object instanceLock = new object();

	private static string logFilePath = null;

	private List<LogEntry> entries;

	/// <summary>
	/// Volatile so the unlocked first check in Instance sees a fully built object under
	/// double-checked locking.
	/// </summary>
	private static volatile AppLogger instance;

	private Thread flushThread;

	private object fileLock;

	public event FlushHandler Flushed;

	public static string LogDirectory
	{
		get
		{
			// Creates the folder on any access when missing, so callers and the constructor can
			// assume it exists.
			string path = Path.Combine(SettingsStore.AppDataFolder, StringTable.a(48297));
			if (!PathHelper.DirectoryExists(path))
			{
				PathHelper.EnsureDirectoryTree(path);
			}
			return path;
		}
	}

	public static string LogFilePath
	{
		get
		{
			return logFilePath;
		}
	}

	public static AppLogger Instance
	{
		get
		{
			if (instance == null)
			{
				lock (instanceLock)
				{
					if (instance == null)
					{
						instance = new AppLogger();
					}
				}
			}
			return instance;
		}
	}

	private AppLogger()
	{
		fileLock = new object();
		entries = new List<LogEntry>(1024);
		logFilePath = Path.Combine(LogDirectory, Path.GetFileName(Process.GetCurrentProcess().ProcessName));
		// The date is taken once here, so a process running past midnight keeps appending to the
		// first day's file.
		logFilePath = logFilePath + string.Format(StringTable.a(48300), DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day);
		try
		{
			string[] files = Directory.GetFiles(LogDirectory);
			for (int i = 0; i < files.Length; i++)
			{
				string file = files[i];
				// Applies to every file in the folder, not just this process's; a file last
				// written eight days ago gives 8 > 7 and is deleted.
				TimeSpan age = DateTime.Now - new FileInfo(file).LastWriteTime;
				if (age.TotalDays > 7.0)
				{
					File.Delete(file);
				}
			}
		}
		catch
		{
		}
		flushThread = new Thread(new ThreadStart(this.FlushLoop));
		// A background thread does not keep the process alive; call Flush before exit to write
		// what is still queued.
		flushThread.IsBackground = true;
		flushThread.Start();
	}

	private void FlushLoop()
	{
		while (true)
		{
			Thread.Sleep(900);
			try
			{
				if (entries.Count <= 0)
				{
					continue;
				}
				// Read once, so a listener that leaves after the check cannot make the call fail.
				FlushHandler flushed = Flushed;
				if (flushed != null)
				{
					lock (entries)
					{
						// Listeners run under the entry lock and before the write, so they see
						// each batch before it is cleared, and AddEntry blocks while they run.
						flushed(entries.ToArray());
					}
				}
				this.WriteToFile();
			}
			catch (Exception ex)
			{
				// Any listener or write failure is reported here and the loop keeps going on its
				// next wake.
				CrashReporter.LogException(ex);
			}
		}
	}

	private void WriteToFile()
	{
		// Entries are taken and cleared under one lock, so each is written once, whether the flush
		// loop or Flush takes it, and none added meanwhile is lost.
		if (!AppSettings.Instance.CheckCertificate.Value)
		{
			lock (entries)
			{
				entries.Clear();
			}
			return;
		}
		try
		{
			StringBuilder sb = new StringBuilder();
			lock (entries)
			{
				foreach (LogEntry entry in entries)
				{
					sb.AppendLine(FormatEntry(entry));
				}
				entries.Clear();
			}
			lock (fileLock)
			{
				File.AppendAllText(LogFilePath, sb.ToString());
			}
		}
		catch
		{
		}
	}

	private void AddEntry(LogLevel level, string message)
	{
		LogPriority priority = AppSettings.Instance.Priority;
		// Priority b drops only Debug entries (level b); priority c keeps only Warning (c) and
		// Error (d); any other priority keeps everything.
		if (priority == LogPriority.b && level == LogLevel.b)
		{
			return;
		}
		if (AppSettings.Instance.Priority == LogPriority.c && level != LogLevel.c && level != LogLevel.d)
		{
			return;
		}
		lock (entries)
		{
			entries.Add(new LogEntry(level, message));
		}
	}

	public void Flush()
	{
		this.WriteToFile();
	}

	public static string GetLevelLabel(LogLevel level)
	{
		switch (level)
		{
		case LogLevel.b:
			return StringTable.a(48201);
		case LogLevel.a:
			return StringTable.a(48207);
		case LogLevel.c:
			return StringTable.a(48205);
		case LogLevel.d:
			return StringTable.a(48243);
		default:
			return StringTable.a(48241);
		}
	}

	public static string FormatEntry(AppLogger.LogEntry entry)
	{
		// The time is read when the entry is formatted, not when it was added, so stamps show
		// flush time, up to about 900 ms late.
		return string.Format(StringTable.a(48247), new object[6]
		{
			GetLevelLabel(entry.Level),
			DateTime.Now.ToShortDateString(),
			DateTime.Now.Hour,
			DateTime.Now.Minute,
			DateTime.Now.Second,
			entry.Message
		});
	}

	public static void OpenLogFile()
	{
		// Opens the file when it exists, otherwise the folder.
		string arguments = File.Exists(LogFilePath) ? string.Format(StringTable.a(48154), LogFilePath) : LogDirectory;
		Process.Start(StringTable.a(48134), arguments);
	}

	public string ReadRecentLog()
	{
		// Returns at most the last 16384 bytes; a 20000-byte file is read from offset 3616, and
		// the cut can split a multi-byte UTF-8 character.
		byte[] buffer = new byte[16384];
		int read;
		lock (fileLock)
		{
			// OpenOrCreate makes an empty file when none exists, so the result is then an empty
			// string.
			using (FileStream stream = File.Open(LogFilePath, FileMode.OpenOrCreate, FileAccess.Read, FileShare.Read))
			{
				if (stream.Length > buffer.Length)
				{
					stream.Seek(-1 * buffer.Length, SeekOrigin.End);
				}
				read = stream.Read(buffer, 0, buffer.Length);
				stream.Close();
			}
		}
		return new UTF8Encoding().GetString(buffer, 0, read);
	}

	public void Info(string message)
	{
		this.AddEntry(LogLevel.a, message);
	}

	public void InfoFormat(string format, string arg0)
	{
		this.Info(string.Format(format, arg0));
	}

	public void InfoFormat(string format, string arg0, string arg1)
	{
		this.Info(string.Format(format, arg0, arg1));
	}

	public void InfoFormatNumber(string format, int arg0)
	{
		this.Info(string.Format(format, arg0));
	}

	public void Warning(string message)
	{
		this.AddEntry(LogLevel.c, message);
	}

	public void WarningFormat(string format, string arg0)
	{
		this.Warning(string.Format(format, arg0));
	}

	public void WarningFormat(string format, string arg0, string arg1)
	{
		this.Warning(string.Format(format, arg0, arg1));
	}

	public void WarningFormat(string format, string arg0, string arg1, string arg2)
	{
		this.Warning(string.Format(format, arg0, arg1, arg2));
	}

	public void Error(string message)
	{
		try
		{
			// The event log gets the message only when the process has no interactive user
			// session; its failures are ignored so the entry is still queued.
			if (!Environment.UserInteractive)
			{
				EventLogWriter.WriteEventLog(message);
			}
		}
		catch
		{
		}
		this.AddEntry(LogLevel.d, message);
	}

	public void Debug(string message)
	{
		this.AddEntry(LogLevel.b, message);
	}

	public void DebugFormat(string format, string arg0)
	{
		this.AddEntry(LogLevel.b, string.Format(format, arg0));
	}

	public void DebugFormat(string format, string arg0, string arg1)
	{
		this.AddEntry(LogLevel.b, string.Format(format, arg0, arg1));
	}

	public void Reserved(string message)
	{
	}
}
