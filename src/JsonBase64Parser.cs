using System;

/// <summary>
/// Reads the same JSON object as JsonMetadataParser, given as Base64 of its UTF-8 bytes.
/// </summary>
public class JsonBase64Parser : JsonMetadataParser
{
	protected override bool CanParse (string metadata)
	{
		try {
			return base.CanParse (JsonBase64Parser.Decode (metadata));
		} catch (FormatException) {
			return false;
		}
	}

	public override TrackMetadata InternalParse (string metadata)
	{
		return base.InternalParse (JsonBase64Parser.Decode (metadata));
	}

	private static string Decode (string metadata)
	{
		return utf8Encoding.GetString (Convert.FromBase64String (metadata));
	}
}
