using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;

/// <summary>
/// Each Load overload and LoadXml clears XmlResolver first, so external entities and DTDs are never
/// resolved.
/// </summary>
public class SafeXmlDocument : XmlDocument
{
    /// <summary>
    /// The factories call the overridden Load methods, so they get the resolver reset as well.
    /// </summary>
    public static SafeXmlDocument LoadFromPath(string filename)
    {
        var doc = new SafeXmlDocument();

        doc.Load(filename);

        return doc;
    }

    public static SafeXmlDocument LoadFromStream(Stream inStream)
    {
        var doc = new SafeXmlDocument();

        doc.Load(inStream);

        return doc;
    }

    public static SafeXmlDocument LoadFromXml(string xml)
    {
        var doc = new SafeXmlDocument();

        doc.LoadXml(xml);

        return doc;
    }

    public override void Load(string filename)
    {
        // to prevent XXE (XML eXternal Entity) attacks
        XmlResolver = null;

        base.Load(filename);
    }

    public override void Load(Stream inStream)
    {
        // to prevent XXE (XML eXternal Entity) attacks
        XmlResolver = null;

        base.Load(inStream);
    }

    public override void Load(TextReader txtReader)
    {
        // to prevent XXE (XML eXternal Entity) attacks
        XmlResolver = null;

        base.Load(txtReader);
    }

    public override void Load(XmlReader reader)
    {
        // to prevent XXE (XML eXternal Entity) attacks
        XmlResolver = null;

        base.Load(reader);
    }

    public override void LoadXml(string xml)
    {
        // to prevent XXE (XML eXternal Entity) attacks
        XmlResolver = null;

        base.LoadXml(xml);
    }

    public XmlElement RootElement
    {
        get { return DocumentElement; }
    }

    public IEnumerable<XmlNode> RootChildNodes
    {
        // Throws NullReferenceException if the document has no root element.
        get { return RootElement.ChildNodes.Cast<XmlNode>(); }
    }
}
