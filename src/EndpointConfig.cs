using System;

public class EndpointConfig
{
    /// <summary>
    /// Configs start enabled, not ready.
    /// </summary>
    public Boolean IsEnabled = true, IsReady;
    private string region, profileName;
    private float[] samples;

    public string Region
    {
        get
        {
            return region;

        }
    }
    public string ProfileName
    {
        get
        {
            return profileName;
        }
    }
    public virtual string ApiEndpoint
    {
        get
        {
            var prefix = StringTable.a(38351);
            // A null Region concatenates as empty text.
            return prefix + Region + StringTable.a(38390);
        }
    }
    public float[] Samples
    {
        get
        {
            return samples;
        }
    }
    public EndpointConfig(string region, string profileName, float[] samples)
    {
        this.region = region;
        this.profileName = profileName;
        // Stored by reference, so caller edits to the array show through Samples.
        this.samples = samples;
    }
}
