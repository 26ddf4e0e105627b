using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// One page of the vault list.
/// </summary>
public class ItemCollection
{
    public StoredItem[] Items = new StoredItem[0];
    /// <summary>
    /// The marker of the next page; null on the last page.
    /// </summary>
    public string Marker;

    public static ItemCollection Deserialize(Stream stream, string region)
    {
        string json = new StreamReader(stream).ReadToEnd();
        Dictionary<string, object> page = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        ItemCollection result = new ItemCollection();
        object value;
        if (page.TryGetValue("VaultList", out value) && value != null)
        {
            List<StoredItem> items = new List<StoredItem>();
            foreach (object vault in (object[])value)
                items.Add(StoredItem.FromDictionary(region, vault));
            result.Items = items.ToArray();
        }
        if (page.TryGetValue("Marker", out value) && value != null)
            result.Marker = value.ToString();
        return result;
    }
}
