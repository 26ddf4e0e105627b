using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Text;
using System.Xml;

/// <summary>
/// Keeps the list of cloud accounts and the selected one in static state, loads them lazily from an
/// XML config file in the app data folder, and writes every change back through a backup file.
/// </summary>
public static class ProfileManager
{
	/// <summary>
	/// Set by LoadProfiles from the root's currentItem attribute; the Current getter uses it to
	/// pick the selected account by display name.
	/// </summary>
	private static string currentItemName;

	/// <summary>
	/// Stays null until Profiles or AddProfile first loads it from disk.
	/// </summary>
	private static List<CloudAccount> profiles;

	private static object profilesLock;

	private static object currentLock;

	private static CloudAccount current;

	public static event ProfileManager.ProfileEventHandler ProfileSwitching;

	public static event ProfileManager.ProfileEventHandler ErrorRaised;

	public static event ProfileManager.ProfileEventHandler ProfileAdded;

	static ProfileManager()
	{
		profilesLock = new object();
		currentLock = new object();
	}

	private static string ConfigPath
	{
		get
		{
			return PathHelper.CombinePaths(SettingsStore.AppDataFolder, "glacier.config");
		}
	}

	private static string BackupPath
	{
		get
		{
			// The backup sits beside the config under the same name with "s" appended, e.g.
			// glacier.config becomes glacier.configs.
			return ConfigPath + "s";
		}
	}

	public static CloudAccount[] Profiles
	{
		get
		{
			lock (profilesLock)
			{
				if (profiles == null)
				{
					profiles = new List<CloudAccount>(LoadProfiles());
				}
				// Callers get a copy, so changes to the returned array do not touch the stored
				// list.
				return profiles.ToArray();
			}
		}
	}

	public static CloudAccount FindProfile(string displayName)
	{
		CloudAccount[] all = Profiles;
		int num = 0;
		// Compares display names exactly and returns the first match, or null when none matches.
		while (num < all.Length)
		{
			CloudAccount account = all[num];
			if (!(account.DisplayName != displayName))
			{
				return account;
			}
			num++;
		}
		return null;
	}

	public static CloudAccount Current
	{
		get
		{
			lock (currentLock)
			{
				if (current == null)
				{
					CloudAccount[] all = Profiles;
					// The loop does not stop at a match, so with duplicate display names the last
					// one is selected; each assignment also runs the setter and rewrites the file.
					foreach (CloudAccount account in all)
					{
						if (currentItemName == account.DisplayName)
						{
							Current = account;
						}
					}
					// When no stored name matches, the first account is chosen as a fallback.
					if (current == null && all.Length != 0)
					{
						Current = all[0];
					}
					if (current == null)
					{
						if (ProfileSwitching == null)
						{
							AppLogger.Instance.Warning("No current configuration");
							return current;
						}
						ProfileManager.ProfileEventArgs args = new ProfileManager.ProfileEventArgs();
						ProfileSwitching(null, args);
						// If the handler sets Cancel, nothing is added and Current stays null.
						if (!args.Cancel)
						{
							AddProfile(args.ChangedProfile);
							Current = args.ChangedProfile;
						}
					}
				}
			}
			return current;
		}
		set
		{
			lock (currentLock)
			{
				current = value;
				// Without an existing config file only the in-memory selection changes; nothing is
				// written.
				if (!File.Exists(ConfigPath))
				{
					return;
				}
				if (current == null)
				{
					return;
				}
				XmlDocument xmlDocument = LoadDocument();
				// A malformed file without a readable backup is not rewritten here.
				if (xmlDocument == null)
				{
					return;
				}
				// Adds the currentItem attribute when the root lacks it, otherwise overwrites its
				// value.
				if (!xmlDocument.DocumentElement.HasAttributes || xmlDocument.DocumentElement.Attributes["currentItem"] == null)
				{
					XmlAttribute xmlAttribute = xmlDocument.CreateAttribute("currentItem");
					xmlAttribute.Value = value.DisplayName;
					xmlDocument.DocumentElement.Attributes.Append(xmlAttribute);
				}
				else
				{
					xmlDocument.DocumentElement.Attributes["currentItem"].Value = value.DisplayName;
				}
				xmlDocument.Save(ConfigPath);
			}
		}
	}

	public static bool HasCurrent
	{
		get
		{
			lock (currentLock)
			{
				return current != null;
			}
		}
	}

	public static bool TryUnlockCurrent()
	{
		// Reading Current may trigger the lazy selection above, including the ProfileSwitching
		// prompt.
		return Current != null && Current.TryToDecryptAccessKeys();
	}

	private static CloudAccount[] LoadProfiles()
	{
		List<CloudAccount> list = new List<CloudAccount>();
		XmlDocument xmlDocument;
		try
		{
			if (!File.Exists(ConfigPath))
			{
				return list.ToArray();
			}
			xmlDocument = LoadDocument();
			if (xmlDocument.DocumentElement == null || !xmlDocument.DocumentElement.HasChildNodes)
			{
				return list.ToArray();
			}
			// The attribute is only read when the root has child elements; an empty config leaves
			// currentItemName unchanged.
			if (xmlDocument.DocumentElement.Attributes["currentItem"] != null)
			{
				currentItemName = xmlDocument.DocumentElement.Attributes["currentItem"].InnerText;
			}
			foreach (XmlNode element in xmlDocument.DocumentElement)
			{
				// If any element fails to parse, the catch below still returns the accounts read
				// before it.
				list.Add(CloudAccount.FromXml(element));
			}
		}
		catch (Exception ex)
		{
			AppLogger.Instance.Warning("Couldn't load setting" + ex.ToString());
			ReportCorruption();
		}
		return list.ToArray();
	}

	private static XmlDocument LoadDocument()
	{
		XmlDocument xmlDocument = null;
		try
		{
			xmlDocument = SafeXmlDocument.LoadFromPath(ConfigPath);
		}
		catch (XmlException)
		{
			AppLogger.Instance.Warning(string.Format("Malformed configuration \"{0}\". Checking for backup", "glacier.config"));
			// A malformed config with no backup file reports corruption and returns null.
			if (PathHelper.FileExists(BackupPath))
			{
				AppLogger.Instance.Info(string.Format("Restoring configuration from backup \"{0}\"", "glacier.config"));
				try
				{
					xmlDocument = SafeXmlDocument.LoadFromPath(BackupPath);
					return xmlDocument;
				}
				catch
				{
					AppLogger.Instance.Error("Backup is corrupted");
					ReportCorruption();
					return null;
				}
			}
			ReportCorruption();
		}
		return xmlDocument;
	}

	private static void ReportCorruption()
	{
		// Corruption is only reported in interactive sessions, and only when an ErrorRaised
		// handler is attached.
		if (!Environment.UserInteractive)
		{
			return;
		}
		string message = string.Format("{0} is corrupted and must be re-configured. Run {0} in interactive mode", "Glacier");
		// The handler is copied to a local so a concurrent unsubscribe cannot make it null between
		// the check and the call.
		ProfileManager.ProfileEventHandler handler = ErrorRaised;
		if (handler == null)
		{
			return;
		}
		handler(null, new ProfileManager.ProfileEventArgs
		{
			Message = message
		});
	}

	public static void SaveAll(CloudAccount[] accounts)
	{
		bool currentFound = false;
		StringBuilder stringBuilder = new StringBuilder();
		// currentLock is taken first, in the order the Current getter takes both locks.
		lock (currentLock)
		lock (profilesLock)
		{
			profiles = new List<CloudAccount>(accounts);
			foreach (CloudAccount account in profiles)
			{
				stringBuilder.Append(account.ToXml());
				if (Current.DisplayName == account.DisplayName)
				{
					currentFound = true;
					// Re-selects the new instance with the same name so Current points into the
					// new list.
					Current = account;
				}
			}
		}
		// If the old selection is gone, the first account is selected, or none when the list is
		// empty.
		if (!currentFound)
		{
			if (accounts.Length != 0)
			{
				Current = accounts[0];
			}
			else
			{
				Current = null;
			}
		}
		if (HasCurrent)
		{
			// The header is inserted at position 0 after the loop because the current name is only
			// known then; the name is XML-escaped for the attribute.
			stringBuilder.Insert(0, string.Format("<config version=\"1\" currentItem=\"{0}\">", SecurityElement.Escape(Current.DisplayName)));
		}
		else
		{
			stringBuilder.Insert(0, "<config version=\"1\">");
		}
		stringBuilder.Append("</config>");
		// The whole document is written to the backup first and then copied over the config, so
		// both files end up identical.
		File.WriteAllText(BackupPath, stringBuilder.ToString());
		File.Copy(BackupPath, ConfigPath, true);
	}

	public static void AddProfile(CloudAccount profile)
	{
		lock (profilesLock)
		{
			if (profiles == null)
			{
				// The saved profiles are loaded first, or the save below would drop them.
				profiles = new List<CloudAccount>(LoadProfiles());
			}
			profiles.Add(profile);
		}
		// Saves the full list to disk before ProfileAdded fires, outside the lock.
		Reload();
		ProfileManager.ProfileEventHandler handler = ProfileAdded;
		if (handler == null)
		{
			return;
		}
		handler(null, new ProfileManager.ProfileEventArgs
		{
			ChangedProfile = profile
		});
	}

	public static void Reload()
	{
		// Writes the current in-memory list back to disk through SaveAll.
		SaveAll(Profiles);
	}

	/// <summary>
	/// ChangedProfile carries the account a ProfileSwitching handler supplies or the one just
	/// added; Message carries the ErrorRaised text.
	/// </summary>
	public class ProfileEventArgs : FlagEventArgs
	{
		public CloudAccount ChangedProfile;

		public string Message;
	}

	public delegate void ProfileEventHandler(object sender, ProfileManager.ProfileEventArgs e);
}
