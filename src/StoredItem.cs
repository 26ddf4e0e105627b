using System;
using System.Collections.Generic;
using System.Globalization;

/// <summary>
/// One vault as the Describe Vault reply and the vault list give it.
/// </summary>
public class StoredItem
{
    public string Region;
    public string VaultName;
    public DateTime CreationDate = DateTime.MinValue;
    /// <summary>
    /// MinValue while the vault has had no inventory.
    /// </summary>
    public DateTime LastInventoryDate = DateTime.MinValue;
    public long NumberOfArchives;
    /// <summary>
    /// The vault's size in bytes.
    /// </summary>
    public long SizeInBytes;

    public StoredItem(string region)
    {
        this.Region = region;
    }

    public static StoredItem FromDictionary(string region, object obj)
    {
        Dictionary<string, object> vault = obj as Dictionary<string, object>;
        StoredItem result = new StoredItem(region);
        object value;
        if (vault.TryGetValue("VaultName", out value) && value != null)
            result.VaultName = value.ToString();
        if (vault.TryGetValue("CreationDate", out value) && value != null)
            result.CreationDate = DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
        if (vault.TryGetValue("LastInventoryDate", out value) && value != null)
            result.LastInventoryDate = DateTime.Parse(value.ToString(), CultureInfo.InvariantCulture);
        if (vault.TryGetValue("NumberOfArchives", out value) && value != null)
            result.NumberOfArchives = Convert.ToInt64(value, CultureInfo.InvariantCulture);
        if (vault.TryGetValue("SizeInBytes", out value) && value != null)
            result.SizeInBytes = Convert.ToInt64(value, CultureInfo.InvariantCulture);
        return result;
    }
}
