using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public static class JsonHelper
{
    /// <summary>
    /// Returns the field as text, or an empty string when the key is absent or its value is null.
    /// </summary>
    public static string ReadJsonField(string psCollection)
    {
        System.Collections.Generic.Dictionary<string, object> glaciers = new JavaScriptSerializer().DeserializeObject(psCollection) as System.Collections.Generic.Dictionary<string, object>;
        object name;
        if (glaciers.ContainsKey(StringTable.Get(44221)) && null != (name = glaciers[StringTable.Get(44221)]))
            return name.ToString();
        else
            return string.Empty;
    }
    /// <summary>
    /// Builds a one-member JSON object whose key is StringTable entry 44198 and whose value is
    /// psId.
    /// </summary>
    public static string WrapAsJson(string psId)
    {
        var glacierIds = new Dictionary<string, Object>
            () 
            {  
                {StringTable.Get(44198), psId}
            };
        string json = new JavaScriptSerializer().Serialize(glacierIds);
        return json;
    }
}
