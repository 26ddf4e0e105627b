using System;

public class JsonValueFetcher : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(44207), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    /// <summary>
    /// Starts empty, so readers never see null even before Do runs.
    /// </summary>
    public string Value = string.Empty;

    #region constructors
    public JsonValueFetcher(NameValue source) : base(source)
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

        System.Net.WebResponse response = GetRequest(StringTable.Get(44154), StringTable.Get(44158)).GetResponse();
        try
        {
            System.IO.StreamReader reader = new System.IO.StreamReader(response.GetResponseStream());
            try
            {
                // The whole body is read before parsing. Value stays an empty string when the
                // field is missing or null.
                Value = JsonHelper.ReadJsonField(reader.ReadToEnd());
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

        SetStatusInfo(string.Format(StringTable.Get(44136), account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
