using System.Security;
using System.Xml;

/// <summary>
/// A vault of another account kept in a profile's options; Description is that account's id.
/// </summary>
public class XmlItem : NameValue
{
    public string Description;

    public XmlItem(string name, string value, string description) : base(name, value)
    {
        this.Description = description;
    }

    public string ToXml()
    {
        return "<vault><region>" + SecurityElement.Escape(Name) + "</region><name>" + SecurityElement.Escape(Value)
            + "</name><account>" + SecurityElement.Escape(Description) + "</account></vault>";
    }

    public static XmlItem FromXml(XmlNode node)
    {
        return new XmlItem(node["region"].InnerText, node["name"].InnerText, node["account"].InnerText);
    }
}
