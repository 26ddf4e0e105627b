using System;

/// <summary>
/// Either imports an XmlItem account or sends one request for it.
/// </summary>
public class RetryingPinger : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(41906), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    #region constructors
    public RetryingPinger(NameValue source) : base(source)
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

        // An XmlItem account is imported into the current profile and the profiles are reloaded,
        // with no network call at all.
        if (account is XmlItem)
        {
            ProfileManager.Current.AddOption(account as XmlItem);
            ProfileManager.Reload();
            SetStatusInfo(string.Format(StringTable.Get(41902), account.Value));
            return true;
        }

        System.Net.WebResponse response = GetRequest(StringTable.Get(41853)).GetResponse();
        try
        {
            System.IO.Stream stream = response.GetResponseStream();
            try
            {
                // The body is discarded; reaching the status line means GetResponse did not throw.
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

        SetStatusInfo(string.Format(StringTable.Get(41830), account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
