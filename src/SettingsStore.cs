/*
 * Base class for named settings that persist their public SettingNode fields as encrypted XML in a
 * per-user folder. Construction loads right away. Load prefers the current file, decrypted with 3,
 * and falls back to the legacy file, decrypted with 1. WriteToDisk always writes the current file.
 */
using System;
using System.IO;
using System.Reflection;
using System.Text;

public abstract class SettingsStore
{
	private string settingsName;

	private static readonly string EncryptionKey = StringTable.a(49005);

	public delegate void SettingsChangedHandler();

	public static string AppDataFolder
	{
		get
		{
			// The folder name is the company name with one table string removed. The folder is
			// created on any access that finds it missing.
			string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ProductInfo.CompanyName.Replace(StringTable.a(48986), ""));
			if (!PathHelper.DirectoryExists(folder))
			{
				PathHelper.CreateDirectory(folder);
			}
			return folder;
		}
	}

	private string LegacyFilePath
	{
		get
		{
			return PathHelper.CombinePaths(SettingsStore.AppDataFolder, this.settingsName + StringTable.a(48984));
		}
	}

	private string SettingsFilePath
	{
		get
		{
			return PathHelper.CombinePaths(SettingsStore.AppDataFolder, this.settingsName + StringTable.a(48966));
		}
	}

	private string TempFilePath
	{
		get
		{
			return this.SettingsFilePath + StringTable.a(49009);
		}
	}

	/// <summary>
	/// Load runs before derived constructor bodies. So only SettingNode fields set by field
	/// initializers are filled; fields assigned in a derived constructor are still null and get
	/// skipped. A failure is written to the event log and defaults remain.
	/// </summary>
	protected SettingsStore(string name)
	{
		try
		{
			this.settingsName = name;
			this.Load();
		}
		catch (Exception ex)
		{
			EventLogWriter.WriteEventLog(ex.ToString());
		}
	}

	public void ReadXml(string xml)
	{
		SafeXmlDocument xmlDocument = SafeXmlDocument.LoadFromXml(xml);
		// GetType returns the derived runtime type, so its public instance fields are scanned;
		// properties are ignored.
		FieldInfo[] fieldInfos = base.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
		for (int i = 0; i < fieldInfos.Length; i++)
		{
			object value = fieldInfos[i].GetValue(this);
			if (value is SettingNode)
			{
				SettingNode node = value as SettingNode;
				// Each node reads the child of the root element that matches its Name.
				node.ReadXml(xmlDocument.DocumentElement[node.Name]);
			}
		}
	}

	public string ToXmlString()
	{
		StringBuilder stringBuilder = new StringBuilder();
		stringBuilder.Append(StringTable.a(49012));
		FieldInfo[] fieldInfos = base.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
		for (int i = 0; i < fieldInfos.Length; i++)
		{
			object value = fieldInfos[i].GetValue(this);
			if (value is SettingNode)
			{
				stringBuilder.Append((value as SettingNode).ToXml());
			}
		}
		stringBuilder.Append(StringTable.a(48993));
		return stringBuilder.ToString();
	}

	public virtual void WriteToDisk()
	{
		// The encrypted text goes to the temp file first and is then copied over the settings
		// file.
		File.WriteAllText(this.TempFilePath, CipherDispatcher.Encrypt(this.ToXmlString(), SettingsStore.EncryptionKey, 3));
		File.Copy(this.TempFilePath, this.SettingsFilePath, true);
	}

	protected void Load()
	{
		if (File.Exists(this.SettingsFilePath))
		{
			this.ReadXml(CipherDispatcher.Decrypt(File.ReadAllText(this.SettingsFilePath), SettingsStore.EncryptionKey, 3));
			return;
		}
		// The legacy file is consulted only when the current file is absent.
		if (File.Exists(this.LegacyFilePath))
		{
			this.ReadXml(CipherDispatcher.Decrypt(File.ReadAllText(this.LegacyFilePath), SettingsStore.EncryptionKey, 1));
		}
	}
}
