using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// One page of the job list.
/// </summary>
public class Parser
{
    public ByteRange[] Jobs = new ByteRange[0];
    /// <summary>
    /// The marker of the next page; null on the last page.
    /// </summary>
    public string Marker;

    public static Parser Parse(Stream stream)
    {
        string json = new StreamReader(stream).ReadToEnd();
        Dictionary<string, object> page = new JavaScriptSerializer().DeserializeObject(json) as Dictionary<string, object>;
        Parser result = new Parser();
        object value;
        if (page.TryGetValue("JobList", out value) && value != null)
        {
            List<ByteRange> jobs = new List<ByteRange>();
            foreach (object job in (object[])value)
                jobs.Add(ByteRange.FromDictionary(job as Dictionary<string, object>));
            result.Jobs = jobs.ToArray();
        }
        if (page.TryGetValue("Marker", out value) && value != null)
            result.Marker = value.ToString();
        return result;
    }
}
