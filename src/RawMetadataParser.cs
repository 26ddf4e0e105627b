/// <summary>
/// The fallback: a description no other parser reads is taken as a plain path.
/// </summary>
public class RawMetadataParser : MetadataParser
{
	protected override bool CanParse (string metadata)
	{
		return true;
	}

	public override TrackMetadata InternalParse (string metadata)
	{
		return new TrackMetadata (metadata);
	}
}
