/*
 * Turns a license record into an encrypted Base64 text block and back. Serialize builds XML from
 * the fields, encrypts it through CipherDispatcher with MagicKey and the given version,
 * Base64-encodes that again and wraps it into 40-character lines. FromEncodedString undoes these
 * steps and refills the fields. Both calls must be given the same version, because it picks the
 * cipher.
 */
using System.Linq;
using System.Text;
using System;
using System.Security;
using System.Xml;
using System.Security.Cryptography;

public class LicenseData
{
    /// <summary>
    /// All tag names and the key are read from StringTable once, in the static constructor.
    /// </summary>
    static readonly string MagicKey;
    static readonly string XmlName, XmlCode, XmlItems, XmlItem;
    static readonly string XmlRoot, XmlOwner, XmlExpiry, XmlContact;

    static LicenseData()
    {
        MagicKey = StringTable.Get(61918);
        XmlName = StringTable.Get(61921);
        XmlCode = StringTable.Get(61925);
        XmlOwner = StringTable.Get(61927);
        XmlRoot = StringTable.Get(61929);
        XmlExpiry = StringTable.Get(61931);
        XmlItems = StringTable.Get(61933);
        XmlContact = StringTable.Get(61935);
        XmlItem = StringTable.Get(61843);
    }

    // Used for deserialization
    private LicenseData() { }

    public LicenseData(string name, string code, string[] items, string owner, string contact, DateTime expiry)
    {
            Name = name;
            Code = code;
            // A null items array becomes an empty one, so Serialize's Array.ForEach always has an
            // array to walk.
            Items = items ?? new string[] { };
            Owner = owner;
            Contact = contact;
            Expiry = expiry;
    }

    public virtual string Serialize(int _version)
    {
        var sb = new StringBuilder();

        sb.Append("<" + XmlRoot + ">");

        sb.AppendFormat("<{0}>{1}</{0}>", XmlName, SecurityElement.Escape(Name));

        // An empty Code, Owner or Contact writes no element; when reading, a missing element
        // leaves that field's empty-string default.
        if (!string.IsNullOrEmpty(Code))
        {
            sb.AppendFormat("<{0}>{1}</{0}>", XmlCode, SecurityElement.Escape(Code));
        }

        sb.Append("<" + XmlItems + ">");

        Array.ForEach(Items,
            s => sb.AppendFormat(StringTable.Get(61841), XmlItem, SecurityElement.Escape(s)));

        sb.Append("</" + XmlItems + ">");

        if (!string.IsNullOrEmpty(Owner))
        {
            sb.AppendFormat("<{0}>{1}</{0}>", XmlOwner, SecurityElement.Escape(Owner));
        }

        if (!string.IsNullOrEmpty(Contact))
        {
            sb.AppendFormat("<{0}>{1}</{0}>", XmlContact, SecurityElement.Escape(Contact));
        }

        // MaxValue means no expiry and writes no element. Other dates are stored as the ToBinary
        // long, which FromEncodedString turns back into a date with FromBinary.
        if (DateTime.MaxValue != Expiry)
        {
            sb.AppendFormat("<{0}>{1}</{0}>", XmlExpiry,
                            SecurityElement.Escape(Expiry.ToBinary().ToString()));
        }

        sb.Append("</" + XmlRoot + ">");

        // The cipher already returns Base64 text; its ASCII bytes are Base64-encoded a second
        // time.
        var encoded = Convert.ToBase64String(new System.Text.ASCIIEncoding().GetBytes(CipherDispatcher.Encrypt(sb.ToString(), MagicKey, _version)));

        // break the encoded text into lines of 40 characters
        string result = null;
        int lineLength = 0;

        foreach (var c in encoded)
        {
            result += c.ToString();

            // The post-increment compares before counting, so the separator follows every 40th
            // character: 100 characters get one after the 40th and one after the 80th.
            if (lineLength++ == 39)
            {
                result += StringTable.Get(61913);
                lineLength = 0;
            }
        }

        return result;
    }

    public string Name = string.Empty,
                  Code = string.Empty;

    public string[] Items = new string[] { };
    public string Owner = string.Empty,
                  Contact = string.Empty;

    public DateTime Expiry = DateTime.MaxValue;

    public static LicenseData FromEncodedString(string item_xml, int _version)
    {
        // Undoes Serialize's outer steps in reverse: Base64 decode, read as ASCII text, then
        // decrypt with MagicKey.
        var doc = SafeXmlDocument.LoadFromXml(CipherDispatcher.Decrypt(new System.Text.ASCIIEncoding().GetString(Convert.FromBase64String(item_xml)), MagicKey, _version)).RootElement;

        var result = new LicenseData();
        // Name and Items are read without a null check because Serialize always writes both
        // elements.
        result.Name = doc[XmlName].InnerText;
        result.Items = doc[XmlItems].ChildNodes.Cast<XmlNode>().Select(x => x.InnerText).ToArray();

        if (doc[XmlCode] != null)
            result.Code = doc[XmlCode].InnerText;

        if (doc[XmlOwner] != null)
            result.Owner = doc[XmlOwner].InnerText;

        if (doc[XmlContact] != null)
            result.Contact = doc[XmlContact].InnerText;

        if (doc[XmlExpiry] != null)
            result.Expiry = DateTime.FromBinary(long.Parse(doc[XmlExpiry].InnerText));

        return result;
    }
}
