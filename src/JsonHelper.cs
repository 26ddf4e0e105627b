using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public static class JsonHelper
{
    /// <summary>
    /// Returns the field as text, or an empty string when the key is absent or its value is null.
    /// </summary>
    public static string ReadJsonField(string json)
    {
        System.Collections.Generic.Dictionary<string, object> fields = new JavaScriptSerializer().DeserializeObject(json) as System.Collections.Generic.Dictionary<string, object>;
        object value;
        if (fields.ContainsKey(StringTable.Get(44221)) && null != (value = fields[StringTable.Get(44221)]))
            return value.ToString();
        else
            return string.Empty;
    }
    /// <summary>
    /// Builds a one-member JSON object whose key is StringTable entry 44198 and whose value is
    /// value.
    /// </summary>
    public static string WrapAsJson(string value)
    {
        var fields = new Dictionary<string, Object>
            () 
            {  
                {StringTable.Get(44198), value}
            };
        return new JavaScriptSerializer().Serialize(fields);
    }
}
