/*
 * Stores inclusion rules as ServerProfile objects in an XML file in the app-data folder, keeps
 * them cached in memory, and turns them into upload settings for a file. Parse and Serialize
 * convert between XML text and rule arrays. Rules loads the file on first read, and Save replaces
 * both the cache and the file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Xml;
using Ionic.Zlib;

/// <summary>
/// Assists with inclusion rules.
/// </summary>
public static class RuleStore
{
	/// <summary>
	/// This is null until Rules first reads the file or Save runs. Later reads reuse it without
	/// rereading the file.
	/// </summary>
	private static List<ServerProfile> cachedRules;

	public static string Serialize(ServerProfile[] rules)
	{
		StringBuilder stringBuilder = new StringBuilder();
		// The rules' XML is wrapped between this string-table entry and the one appended after the
		// loop.
		stringBuilder.Append(StringTable.a(33479));
		for (int i = 0; i < rules.Length; i++) {
			ServerProfile uploadRule = rules[i];
			stringBuilder.Append(uploadRule.ToXml());
		}
		stringBuilder.Append(StringTable.a(33483));
		return stringBuilder.ToString();
	}

	public static ServerProfile[] Parse(string xml)
	{
		SafeXmlDocument document = SafeXmlDocument.LoadFromXml(xml);
		List<ServerProfile> uploadRules = new List<ServerProfile>();
		// A root element with no children gives an empty array. Otherwise each child node becomes
		// one rule, in document order.
		if (document.DocumentElement.HasChildNodes) {
			foreach (XmlNode node in document.DocumentElement) {
				uploadRules.Add(ServerProfile.FromXml(node));
			}
		}
		return uploadRules.ToArray();
	}

	/// <summary>
	/// inclusion.xml full-path
	/// </summary>
	private static string RulesFilePath {
		get {
			return PathHelper.CombinePaths(SettingsStore.AppDataFolder, "inclusion.xml");
		}
	}

	public static ServerProfile[] Rules {
		get {
			if (cachedRules == null) {
				if (File.Exists(RulesFilePath)) {
					// A missing file gives an empty rule list rather than an error.
					cachedRules = new List<ServerProfile>(RuleStore.Parse(File.ReadAllText(RulesFilePath)));
				} else {
					cachedRules = new List<ServerProfile>();
				}
			}
			return cachedRules.ToArray();
		}
	}

	public static void Save(ServerProfile[] rules)
	{
		cachedRules = new List<ServerProfile>(rules);
		File.WriteAllText(RulesFilePath, Serialize(rules));
	}

	/// <summary>
	/// Provides the details used when uploading a file to a vault
	/// using the passed item and path. This is decided by the enabled rules.
	/// </summary>
	/// <param name="item"></param>
	/// <param name="path"></param>
	/// <param name="useCompression"></param>
	/// <param name="useSecret"></param>
	/// <param name="compressionLevel"></param>
	/// <param name="secret"></param>
	public static void FindMatch(NameValue item, string path, out bool useCompression, out bool useSecret, out CompressionLevel compressionLevel, out string secret)
	{
		// Figure out what to do with this file...
		useCompression = false;
		useSecret = false;
		secret = null;
		compressionLevel = CompressionLevel.None;
		var uploadRules = RuleStore.Rules;
		for (int j = 0; j < uploadRules.Length; j++) {
			ServerProfile uploadRule = uploadRules[j];
			if (uploadRule.Enabled) {
				// The loop stops once both a level and a secret are set. The check runs at each
				// enabled rule.
				if (useCompression && useSecret) {
					break;
				}
				// An empty name, address or userName sets no limit. A name must match exactly.
				// Address and userName are wildcard patterns, lowercased and matched against
				// item.Value and path.
				if (!string.IsNullOrEmpty(uploadRule.name)) {
					if (item.Name != uploadRule.name) {
						continue;
					}
				}
				if (!string.IsNullOrEmpty(uploadRule.address)) {
					if (!new WildcardRegex(uploadRule.address.ToLower()).IsMatch(item.Value.ToLower())) {
						continue;
					}
				}
				if (!string.IsNullOrEmpty(uploadRule.userName)) {
					if (!new WildcardRegex(uploadRule.userName.ToLower()).IsMatch(path.ToLower())) {
						continue;
					}
				}
				// A later matching rule overwrites an earlier one's level. For example, matching
				// rules with levels 6 and then 9 leave 9.
				if (uploadRule.compression > 0) {
					useCompression = true;
					compressionLevel = uploadRule.compression;
				}
				if (string.IsNullOrEmpty(uploadRule.secret)) {
					continue;
				}
				useSecret = true;
				secret = uploadRule.secret;
			}
		}
	}

	public static bool Matches(NameValue item, string path)
	{
		bool useCompression;
		bool useSecret;
		CompressionLevel compressionLevel;
		string secret;
		FindMatch(item, path, out useCompression, out useSecret, out compressionLevel, out secret);
		// True when any enabled matching rule gave a compression level above zero or a secret.
		return useCompression || useSecret;
	}
}
