using System;
using System.Web.Script.Serialization;

public class JsonInfoLoader : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(41570), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    /// <summary>
    /// Starts as an empty item, so Detail is never null; it is replaced only once the whole
    /// response has been parsed.
    /// </summary>
    public StoredItem Detail = new StoredItem(null);

    #region constructors
    public JsonInfoLoader(NameValue source) : base(source)
    {
        AssignStatus();
    }
    #endregion

    public override bool Do()
    {
        if (!base.Do())
            return false;
        if (isStopped)
            return true;

        PrepareRequest();

        // The reader is disposed before the response, the reverse of the order they were opened.
        System.Net.WebResponse response = GetRequest(StringTable.Get(41487)).GetResponse();
        try
        {
            System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream());
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Object jsonObject = serializer.DeserializeObject(reader.ReadToEnd());
                // DeserializeObject returns an untyped object; for a JSON object body that is a
                // Dictionary<string, object>.
                Detail = StoredItem.FromDictionary(account.Name, jsonObject);
            }
            finally
            {
                if (reader != null)
                    reader.Dispose();
            }
        }
        finally
        {
            if (response != null)
                response.Dispose();
        }

        SetStatusInfo(string.Format(StringTable.Get(41523), account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
