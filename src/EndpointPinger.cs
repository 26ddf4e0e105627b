using System;

/// <summary>
/// Sends one request for the account and reports success; nothing is kept from the reply.
/// </summary>
public class EndpointPinger : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(41951), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    #region constructors
    public EndpointPinger(NameValue source) : base(source)
    {
        AssignStatus();
    }
    #endregion

    public override bool Do()
    {
        if (!base.Do())
            return false;
        if (this.isStopped)
            return true;

        PrepareRequest();

        System.Net.WebResponse response = GetRequest(StringTable.Get(41983)).GetResponse();
        try
        {
            System.IO.Stream stream = response.GetResponseStream();
            try
            {
                // The body is read and thrown away. GetResponse throws on an error status, so the
                // status line below is only added after a successful reply.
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
        SetStatusInfo(string.Format(StringTable.Get(41955), account.Value, ProfileManager.Current.GetRegionName(account.Name)));
        return true;
    }
}
