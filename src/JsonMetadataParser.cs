using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

/// <summary>
/// Reads a description that is a JSON object of the metadata's own members (Source, Modified,
/// Options); members it lacks, or gives as null, keep their defaults.
/// </summary>
public class JsonMetadataParser : MetadataParser
{
	private static JsonSerializerSettings settings = new JsonSerializerSettings {
		ConstructorHandling = ConstructorHandling.AllowNonPublicDefaultConstructor,
		NullValueHandling = NullValueHandling.Ignore
	};

	protected override bool CanParse (string metadata)
	{
		try {
			JObject.Parse (metadata);
			return true;
		} catch (JsonReaderException) {
			return false;
		}
	}

	public override TrackMetadata InternalParse (string metadata)
	{
		return JsonConvert.DeserializeObject<TrackMetadata> (metadata, settings);
	}
}
