/*
 * Holds one endpoint's region, display name and rate array, fixed by the constructor and exposed
 * read-only, plus public IsEnabled and IsReady flags that callers can change.
 */
using System;

public class EndpointConfig
{
    /// <summary>
    /// IsEnabled starts true and IsReady starts false.
    /// </summary>
    public Boolean IsEnabled = true, IsReady;
    private string region, displayName;
    private float[] rates;

    public string Region
    {
        get
        {
            return region;

        }
    }
    public string DisplayName
    {
        get
        {
            return displayName;
        }
    }
    /// <summary>
    /// Region is placed between two StringTable strings; subclasses may override this to build a
    /// different address.
    /// </summary>
    public virtual string ApiEndpoint
    {
        get
        {
            return StringTable.a(38351) + Region + StringTable.a(38390);
        }
    }
    public float[] Rates
    {
        get
        {
            return rates;
        }
    }
    public EndpointConfig(string region, string displayName, float[] rates)
    {
        this.region = region;
        this.displayName = displayName;
        // Stored by reference, so caller edits to the array show through Rates.
        this.rates = rates;
    }
}
