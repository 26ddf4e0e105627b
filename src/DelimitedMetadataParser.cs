using System;
using System.Globalization;

/// <summary>
/// Reads a description of the form "source|modified". A file name cannot hold '|', so a plain
/// path never splits here.
/// </summary>
public class DelimitedMetadataParser : MetadataParser
{
	protected override bool CanParse (string metadata)
	{
		string[] parts = metadata.Split ('|');
		DateTime modified;
		return parts.Length == 2 && DateTime.TryParse (parts [1], CultureInfo.InvariantCulture, DateTimeStyles.None, out modified);
	}

	public override TrackMetadata InternalParse (string metadata)
	{
		string[] parts = metadata.Split ('|');
		return new TrackMetadata (parts [0], DateTime.Parse (parts [1], CultureInfo.InvariantCulture));
	}
}
