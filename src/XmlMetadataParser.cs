using System;
using System.Linq;
using System.Xml;

/// <summary>
/// Reads what TrackMetadata.Serialize writes. Its tags are hidden text, so it is read by structure
/// alone: the root's child elements in order are the Base64 source, the modified time, the format
/// tag and, when present, the options.
/// </summary>
public class XmlMetadataParser : MetadataParser
{
	protected override bool CanParse (string metadata)
	{
		try {
			return XmlMetadataParser.Parts (metadata).Length >= 3;
		} catch (XmlException) {
			return false;
		}
	}

	public override TrackMetadata InternalParse (string metadata)
	{
		XmlElement[] parts = XmlMetadataParser.Parts (metadata);
		TrackMetadata result = new TrackMetadata (utf8Encoding.GetString (Convert.FromBase64String (parts [0].InnerText)), TimeOffsetHelper.ParseExactLocal (parts [1].InnerText));
		if (parts.Length > 3) {
			result.Options = EntryHeader.Parse (parts [3].InnerText);
		}
		return result;
	}

	private static XmlElement[] Parts (string metadata)
	{
		return SafeXmlDocument.LoadFromXml (metadata).DocumentElement.ChildNodes.OfType<XmlElement> ().ToArray ();
	}
}
