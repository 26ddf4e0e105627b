/*
 * Holds a cloud account's settings and its access and secret keys, which are kept in plain form
 * for use and in encrypted form for saving. The encrypted form is produced from the plain key, the
 * current RegionName and CryptVersion, so setting a key or the region re-encrypts. ToXml writes
 * only the encrypted keys, and FromXml reads only them, so a loaded account reports AreKeysMissing
 * until TryToDecryptAccessKeys succeeds. Subclasses supply Type and Regions, and the region
 * lookups, defaults and exclusions all read that array. Options and per-project usage totals are
 * guarded by locks on their own collections.
 */
using System;
using System.Collections.Generic;
using System.Security;
using System.Text;
using System.Xml;
using glacier_ui;

public abstract class CloudAccount
{
	private static readonly string UnsetRegionName = StringTable.Get(38802);

	public static event DecryptEventHandler DecryptRequested;
	public static event DecryptEventHandler KeysDecrypted;

	public string DisplayName;
	public string Description;
	public string Comments;
	public bool IsEnabled = true;

	/// <summary>
	/// Starts at 3 for new accounts; FromXml may lower it to a saved or default value before
	/// decryption.
	/// </summary>
	private int CryptVersion = 3;

	private string m_accesskey;
	private string m_accesskey_encrypted;
	private string m_secretkey;
	private string m_secretkey_encrypted;
	/// <summary>
	/// Sentinel that IsRegionSet compares against; the RegionName setter stores it in place of null
	/// or empty.
	/// </summary>
	private string m_region_name = UnsetRegionName;
	private string m_tag;
	private readonly List<XmlItem> m_options = new List<XmlItem>();
	private string[] m_excluded_regions = new string[0];
	private readonly Dictionary<string, long> m_accounting_data = new Dictionary<string, long>();

	protected CloudAccount()
	{
	}

	public abstract AccountType Type
	{
		get;
	}
	public abstract EndpointConfig[] Regions
	{
		get;
	}

	public virtual string AccessKey
	{
		get
		{
			return m_accesskey;
		}
		set
		{
			// Null or empty values are stored as given, and only non-empty values are trimmed; the
			// encrypted copy is refreshed with the current region and version either way.
			m_accesskey = string.IsNullOrEmpty(value) ? value : value.Trim();
			m_accesskey_encrypted = CipherDispatcher.Encrypt(m_accesskey, RegionName, CryptVersion);
		}
	}
	public virtual string SecretKey
	{
		get
		{
			return m_secretkey;
		}
		set
		{
			m_secretkey = string.IsNullOrEmpty(value) ? value : value.Trim();
			m_secretkey_encrypted = CipherDispatcher.Encrypt(m_secretkey, RegionName, CryptVersion);
		}
	}
	/// <summary>
	/// The base type has no token: reading gives null and writing throws, so only subclasses that
	/// override it can take one.
	/// </summary>
	public virtual string Token
	{
		get
		{
			return null;
		}
		set
		{
			throw new NotSupportedException();
		}
	}
	public bool AreKeysMissing
	{
		get
		{
			return string.IsNullOrEmpty(m_accesskey) || string.IsNullOrEmpty(m_secretkey);
		}
	}

	/// <summary>
	/// Returns true only when both keys end up non-empty and no handler cancelled. The first
	/// attempt uses the stored region; when that leaves a key missing, DecryptRequested must supply
	/// another region.
	/// </summary>
	public virtual bool TryToDecryptAccessKeys()
	{
		m_accesskey = CipherDispatcher.Decrypt(m_accesskey_encrypted, RegionName, CryptVersion);
		m_secretkey = CipherDispatcher.Decrypt(m_secretkey_encrypted, RegionName, CryptVersion);
		if (DecryptRequested == null || KeysDecrypted == null)
		{
			AppLogger.Instance.Warning(StringTable.Get(38375));
			return false;
		}
		var e = new DecryptEventArgs();
		// Repeats until both keys decrypt or a handler sets Cancel. Each pass asks for a
		// region name and retries with it.
		while (AreKeysMissing && !e.Cancel)
		{
			DecryptRequested(this, e);
			if (e.Cancel) break;
			// Goes through the property setter, so UnsetRegionName replaces an empty answer and
			// any key already decrypted is re-encrypted under the new region.
			RegionName = e.RegionName;
			m_accesskey = CipherDispatcher.Decrypt(m_accesskey_encrypted, RegionName, CryptVersion);
			m_secretkey = CipherDispatcher.Decrypt(m_secretkey_encrypted, RegionName, CryptVersion);
			// Raised only after a retry that still left a key missing, before the loop asks again.
			if (AreKeysMissing) KeysDecrypted(this, e);
		}
		var r = !e.Cancel && !AreKeysMissing;
		// After a successful decrypt, versions 1 and 2 are moved to 3 and both keys re-encrypted,
		// so the next ToXml saves the newer form. For example, an account loaded without a version
		// element gets 1 from FromXml and leaves here at 3.
		if (CryptVersion <= 2 && r)
		{
			CryptVersion = 3;
			m_accesskey_encrypted = CipherDispatcher.Encrypt(m_accesskey, RegionName, CryptVersion);
			m_secretkey_encrypted = CipherDispatcher.Encrypt(m_secretkey, RegionName, CryptVersion);
		}
		return r;
	}

	public string RegionName
	{
		get
		{
			return m_region_name;
		}
		set
		{
			m_region_name = string.IsNullOrEmpty(value) ? UnsetRegionName : value;
			// Empty keys are skipped, so their encrypted copies keep whatever value they had.
			if (!string.IsNullOrEmpty(m_accesskey)) m_accesskey_encrypted = CipherDispatcher.Encrypt(m_accesskey, m_region_name, CryptVersion);
			if (!string.IsNullOrEmpty(m_secretkey)) m_secretkey_encrypted = CipherDispatcher.Encrypt(m_secretkey, m_region_name, CryptVersion);
		}
	}
	public bool IsRegionSet
	{
		get
		{
			return RegionName != UnsetRegionName;
		}
	}
	public virtual string Tag
	{
		get
		{
			return m_tag;
		}
		set
		{
			m_tag = value;
		}
	}

	public XmlItem[] Options
	{
		get
		{
			// The getter hands back a copy made under the lock, so callers can enumerate it while
			// others add or remove options.
			lock (m_options)
			{
				return m_options.ToArray();
			}
		}
		set
		{
			lock (m_options)
			{
				m_options.Clear();
				if (value != null) m_options.AddRange(value);
			}
		}
	}
	public void AddOption(XmlItem option)
	{
		lock (m_options)
		{
			m_options.Add(option);
		}
	}
	public void RemoveOption(XmlItem option)
	{
		lock (m_options)
		{
			m_options.Remove(option);
		}
	}

	/// <summary>
	/// An unrecognised type is logged and still yields a DefaultAccount rather than failing.
	/// </summary>
	public static CloudAccount Create(AccountType type)
	{
		switch (type)
		{
			case AccountType.Default:
				return new DefaultAccount();
			case AccountType.China:
				return new ChinaAccount();
			case AccountType.OsakaLocal:
				return new OsakaLocalAccount();
			case AccountType.GovCloud:
				return new GovCloudAccount();
			case AccountType.Ec2Role:
				return new Ec2RoleAccount();
			case AccountType.EnvironmentVariables:
				return new EnvironmentVariablesAccount();
			case AccountType.ConfigFile:
				return new ConfigFileAccount();
			default:
				AppLogger.Instance.Warning(StringTable.Get(38236) + type.ToString());
				return new DefaultAccount();
		}
	}

	/// <summary>
	/// The three default properties read Regions[0], so they need at least one region and throw on
	/// an empty array.
	/// </summary>
	public string DefaultRegionLabel
	{
		get
		{
			return Regions[0].DisplayName;
		}
	}
	public string DefaultRegionCode
	{
		get
		{
			return Regions[0].Region;
		}
	}
	public string DefaultEndpoint
	{
		get
		{
			return Regions[0].ApiEndpoint;
		}
	}
	public bool HasMultipleRegions
	{
		get
		{
			return Regions.Length > 1;
		}
	}
	public string[] RegionNames
	{
		get
		{
			var l = new List<string>();
			var rl = Regions;
			for (var i = 0; i < rl.Length; i++)
			{
				var r = rl[i];
				l.Add(r.DisplayName);
			}
			return l.ToArray();
		}
	}
	/// <summary>
	/// Matches the display name exactly; an unknown name falls back to the first region's code
	/// rather than null.
	/// </summary>
	public string GetRegionCode(string displayName)
	{
		var rl = Regions;
		for (var i = 0; i < rl.Length; i++)
		{
			var r = rl[i];
			if (displayName == r.DisplayName) return r.Region;
		}
		return DefaultRegionCode;
	}
	public string GetRegionName(string regionCode)
	{
		var rl = Regions;
		for (var i = 0; i < rl.Length; i++)
		{
			var r = rl[i];
			if (regionCode == r.Region) return r.DisplayName;
		}
		return DefaultRegionLabel;
	}
	public virtual string GetApiEndpoint(string regionCode)
	{
		var rl = Regions;
		for (var i = 0; i < rl.Length; i++)
		{
			var r = rl[i];
			if (regionCode == r.Region) return r.ApiEndpoint;
		}
		return DefaultEndpoint;
	}
	/// <summary>
	/// Returns float.MaxValue for an unknown region code, so that region compares as the most
	/// expensive. The mode value indexes Rates directly.
	/// </summary>
	public float GetServiceRate(Mode mode, string regionCode)
	{
		var rl = Regions;
		for (var i = 0; i < rl.Length; i++)
		{
			var r = rl[i];
			if (regionCode == r.Region) return r.Rates[(int)mode];
		}
		return float.MaxValue;
	}

	/// <summary>
	/// The setter turns null into an empty array and sets each region's IsEnabled from the list.
	/// For regions with codes A and B, assigning the array containing A disables A and enables B.
	/// </summary>
	public string[] ExcludedRegions
	{
		get
		{
			return m_excluded_regions;
		}
		set
		{
			m_excluded_regions = value ?? new string[0];
			var excluded = new List<string>(m_excluded_regions);
			var rl = Regions;
			for (var i = 0; i < rl.Length; i++)
			{
				var r = rl[i];
				r.IsEnabled = !excluded.Contains(r.Region);
			}
		}
	}

	#region String conversion
	public string ToXml()
	{
		// Text fields go through SecurityElement.Escape; the options and excluded-regions blocks
		// are written only from the current snapshots.
		var s = new StringBuilder();
		s.Append(StringTable.Get(38180));
		s.AppendFormat(StringTable.Get(38201), SecurityElement.Escape(DisplayName));
		s.AppendFormat(StringTable.Get(38628), (int)Type);
		s.AppendFormat(StringTable.Get(38154), SecurityElement.Escape(Description));
		s.AppendFormat(StringTable.Get(38555), IsEnabled.ToString());
		s.AppendFormat(StringTable.Get(38607), m_accesskey_encrypted);
		s.AppendFormat(StringTable.Get(38532), m_secretkey_encrypted);
		s.AppendFormat(StringTable.Get(38610), SecurityElement.Escape(Comments));
		s.AppendFormat(StringTable.Get(38253), CryptVersion.ToString());
		if (Options.Length != 0)
		{
			s.Append(StringTable.Get(38561));
			var ol = Options;
			foreach (var o in ol) s.Append(o.ToXml());
			s.Append(StringTable.Get(38480));
		}
		if (!string.IsNullOrEmpty(Tag)) s.AppendFormat(StringTable.Get(38470), SecurityElement.Escape(Tag));
		s.Append(StringTable.Get(38519));
		var pl = ExcludedRegions;
		foreach (var p in pl) s.AppendFormat(StringTable.Get(38501), p);
		s.Append(StringTable.Get(38420));
		s.Append(StringTable.Get(38409));
		return s.ToString();
	}
	/// <summary>
	/// Only the type, enabled flag, version, options, tag and excluded regions are optional; the
	/// key, name, description and comments elements are dereferenced directly, so a node missing
	/// one of them throws.
	/// </summary>
	public static CloudAccount FromXml(XmlNode k)
	{
		var type = AccountType.Default;
		{
			var typeNode = k[StringTable.Get(38454)];
			// The number is cast without range checking; Create then maps an unknown value to
			// DefaultAccount.
			if (typeNode != null) type = (AccountType)int.Parse(typeNode.InnerText);
		}
		var r = Create(type);
		// Fields are filled directly, so no encryption runs and the plain keys stay null until
		// TryToDecryptAccessKeys.
		r.m_accesskey_encrypted = k[StringTable.Get(38460)].InnerText;
		r.m_secretkey_encrypted = k[StringTable.Get(38446)].InnerText;
		r.DisplayName = k[StringTable.Get(38868)].InnerText;
		r.Description = k[StringTable.Get(38457)].InnerText;
		if (k[StringTable.Get(38442)] != null) r.IsEnabled = bool.Parse(k[StringTable.Get(38442)].InnerText);
		r.Comments = k[StringTable.Get(38873)].InnerText;
		// A missing or empty version element means 1, the value the decrypt step later upgrades.
		r.CryptVersion = k[StringTable.Get(38855)] != null && !string.IsNullOrEmpty(k[StringTable.Get(38855)].InnerText) ? int.Parse(k[StringTable.Get(38855)].InnerText) : 1;
		if (k[StringTable.Get(38861)] != null)
		{
			if (k[StringTable.Get(38861)].HasChildNodes)
			{
				foreach (XmlNode option in k[StringTable.Get(38861)].ChildNodes) r.AddOption(XmlItem.FromXml(option));
			}
		}
		if (k[StringTable.Get(38910)] != null) r.Tag = k[StringTable.Get(38910)].InnerText;
		if (k[StringTable.Get(38882)] != null)
		{
			if (k[StringTable.Get(38882)].HasChildNodes)
			{
				var excluded = new List<string>();
				foreach (XmlNode region in k[StringTable.Get(38882)].ChildNodes) excluded.Add(region.InnerText);
				// Assigning through the property also disables the listed regions in Regions.
				r.ExcludedRegions = excluded.ToArray();
			}
		}
		return r;
	}
	#endregion

	#region Usage accounting
	/// <summary>
	/// Replaces the project's total rather than adding to it. Each call resets the total to zero
	/// and then sums the SizeInBytes of every item, so an empty array records 0.
	/// </summary>
	public void RecordUsage(string project_id, StoredItem[] items)
	{
		lock (m_accounting_data)
		{
			if (!m_accounting_data.ContainsKey(project_id)) m_accounting_data.Add(project_id, 0);
			else m_accounting_data[project_id] = 0;
			foreach (var item in items)
			{
				m_accounting_data[project_id] = m_accounting_data[project_id] + item.SizeInBytes;
			}
		}
	}
	/// <summary>
	/// Sums every project's latest total under the lock; with no recorded projects it is 0.
	/// </summary>
	public long TotalUsage
	{
		get
		{
			var r = (long)0;
			lock (m_accounting_data)
			{
				foreach (var k in m_accounting_data.Keys)
				{
					r += m_accounting_data[k];
				}
			}
			return r;
		}
	}
	#endregion

	/// <summary>
	/// A DecryptRequested handler fills RegionName with the region to retry, or sets the inherited
	/// Cancel to stop the loop.
	/// </summary>
	public class DecryptEventArgs : FlagEventArgs
	{
		public string RegionName;
	}

	public delegate void DecryptEventHandler(object sender, DecryptEventArgs e);
}
