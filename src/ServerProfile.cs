using System;

public class ServerProfile
{
    public string name;

    public string address;

    public string userName;

    public Ionic.Zlib.CompressionLevel compression;

    public string secret;

    public bool Enabled = true;

    public ServerProfile() { }

    public ServerProfile(bool enabled, string name, string address, string userName, Ionic.Zlib.CompressionLevel compression, string secret)
    {
      this.Enabled = enabled;
      this.name = name;
      this.address = address;
      this.userName = userName;
      this.secret = secret;
      this.compression = compression;
    }

    public string ToXml()
    {
      var str = new System.Text.StringBuilder();
      // Element names come from the static fields set in the static constructor.
      str.AppendFormat(StringTable.Get(33119), m_tagName);
      str.AppendFormat(StringTable.Get(33089), m_enabled, Enabled);
      // Escaping keeps &, < and > in text from breaking the XML. A null string escapes to null and
      // is written empty, so FromXml reads it back as "".
      str.AppendFormat(StringTable.Get(33089), m_name, System.Security.SecurityElement.Escape(name));
      str.AppendFormat(StringTable.Get(33089), m_address, System.Security.SecurityElement.Escape(address));
      str.AppendFormat(StringTable.Get(33089), m_userName, System.Security.SecurityElement.Escape(userName));
      // Compression is stored as its integer value and cast back by FromXml.
      str.AppendFormat(StringTable.Get(33089), m_compression, (int)compression);
      str.AppendFormat(StringTable.Get(33089), m_secret, System.Security.SecurityElement.Escape(secret));
      str.AppendFormat(StringTable.Get(33138), m_tagName);
      return str.ToString();
    }

    public static ServerProfile FromXml(System.Xml.XmlNode node)
    {
      // A missing child element makes the indexer return null, causing a NullReferenceException.
      // Malformed bool or int text throws FormatException.
      return new ServerProfile(bool.Parse(node[m_enabled].InnerText), node[m_name].InnerText, node[m_address].InnerText, node[m_userName].InnerText, (Ionic.Zlib.CompressionLevel)int.Parse(node[m_compression].InnerText), node[m_secret].InnerText);
    }

    public string Description
    {
      get
      {
        string retStr = string.Empty;
        // In DotNetZip, CompressionLevel.None is 0, so any other level counts as compressed.
        if ((int)this.compression > 0)
        {
          retStr += StringTable.Get(33147);
        }
        if (!string.IsNullOrEmpty(this.secret))
        {
          retStr += StringTable.Get(33126);
        }
        return retStr.Trim();
      }
    }

    public override string ToString() => string.Format(
        StringTable.Get(33041),
        Enabled ? StringTable.Get(33072) : StringTable.Get(33033),
        this.address,
        this.userName,
        Description
    );

		static ServerProfile()
		{
			m_tagName = StringTable.Get(33080);
			m_name = StringTable.Get(33086);
			m_secret = StringTable.Get(33084);
			m_enabled = StringTable.Get(33058);
			m_address = StringTable.Get(33056);
			m_compression = StringTable.Get(33062);
			m_userName = StringTable.Get(33060);
		}

		private static readonly string m_tagName;

		private static readonly string m_enabled;

		private static readonly string m_name;

		private static readonly string m_address;

		private static readonly string m_userName;

		private static readonly string m_compression;

		private static readonly string m_secret;
}
