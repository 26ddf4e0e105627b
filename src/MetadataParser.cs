/*
 * Chooses how to decode a stored description string. Empty input yields empty metadata; otherwise
 * a fixed list of parsers is tried in turn.
 */
using System.Text;

public abstract class MetadataParser
{
	protected abstract bool CanParse (string metadata);

	public abstract TrackMetadata InternalParse (string metadata);

	public static TrackMetadata Parse (string metadata)
	{
		if (string.IsNullOrEmpty (metadata)) {
			return new TrackMetadata (string.Empty);
		}
		// Array order sets precedence, because the first parser whose CanParse accepts the text
		// wins. With no match, Source is "migrated".
		foreach (MetadataParser parser in MetadataParser.Parsers) {
			if (parser.CanParse (metadata)) {
				return parser.InternalParse (metadata);
			}
		}
		return new TrackMetadata ("migrated");
	}

	protected MetadataParser ()
	{
	}

	protected static UTF8Encoding utf8Encoding = new UTF8Encoding ();

	private static MetadataParser[] Parsers = new MetadataParser[] {
		new XmlMetadataParser (),
		new JsonMetadataParser (),
		new DelimitedMetadataParser (),
		new JsonBase64Parser (),
		new RawMetadataParser ()
	};
}
