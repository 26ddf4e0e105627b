/*
 * Holds a process-wide list of strings, read lazily from an XML file in the app data folder. Every
 * access goes through one lock. Add changes only memory. Save rewrites the whole list, and
 * ClearEntries empties the list and saves.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

public static class EntryListStore
{
	private static List<string> entries = null;

	private static object syncRoot = new object();

	private static List<string> Entries
	{
		get
		{
			lock (syncRoot)
			{
				// The list loads once. If reading fails partway, a warning is logged and the
				// entries added so far are kept.
				if (entries == null)
				{
					entries = new List<string>();
					if (File.Exists(ListFilePath))
					{
						try
						{
							foreach (XmlNode node in SafeXmlDocument.LoadFromPath(ListFilePath).DocumentElement.ChildNodes)
							{
								entries.Add(node.InnerText);
							}
						}
						catch (Exception ex)
						{
							AppLogger.Instance.Warning(StringTable.a(48729) + ex.ToString());
						}
					}
				}
				return entries;
			}
		}
	}

	private static string ListFilePath
	{
		get
		{
			return Path.Combine(SettingsStore.AppDataFolder, StringTable.a(48765));
		}
	}

	private static string TempFilePath
	{
		get
		{
			return ListFilePath + StringTable.a(48658);
		}
	}

	public static void Save()
	{
		lock (syncRoot)
		{
			StringBuilder stringBuilder = new StringBuilder();
			stringBuilder.Append(StringTable.a(48661));
			foreach (string entry in Entries)
			{
				// Escaping turns XML special characters in each entry into entities.
				stringBuilder.AppendFormat(StringTable.a(48665), SecurityElement.Escape(entry));
			}
			stringBuilder.Append(StringTable.a(48646));
			PathUtil.WriteTextFile(TempFilePath, ListFilePath, stringBuilder.ToString());
		}
	}

	public static bool Contains(string entry)
	{
		lock (syncRoot)
		{
			return Entries.Contains(entry);
		}
	}

	public static void Add(string entry)
	{
		lock (syncRoot)
		{
			// Duplicates are not checked, and nothing is saved until Save runs.
			Entries.Add(entry);
		}
	}

	public static void ClearEntries()
	{
		lock (syncRoot)
		{
			Entries.Clear();
			// Save takes the same lock again. This is allowed because C# locks are re-entrant.
			Save();
		}
	}
}
