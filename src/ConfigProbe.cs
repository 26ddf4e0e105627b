using System;

/// <summary>
/// Sends one request for the account and reports it; the reply content is not kept.
/// </summary>
public class ConfigProbe : ApiRequest
{
    public string Text = string.Empty;

    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(44451), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    #region constructors
    public ConfigProbe(NameValue source) : base(source)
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

        System.Net.WebResponse response = GetRequest(StringTable.Get(44365), StringTable.Get(44406)).GetResponse();
        try
        {
            System.IO.Stream stream = response.GetResponseStream();
            try
            {
                // The body is discarded. GetResponse throws on an error status, so the status line
                // is reached only after a successful reply.
                new System.IO.StreamReader(stream).ReadToEnd();
            }
            finally
            {
                if (stream != null)
                    stream.Dispose();
            }
        }
        finally
        {
            if (response != null)
                response.Dispose();
        }

        SetStatusInfo(string.Format(StringTable.Get(44384), account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
