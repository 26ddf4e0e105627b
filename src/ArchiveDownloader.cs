using System;

public class ArchiveDownloader : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(44350), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    /// <summary>
    /// Starts as an empty array, so tags.Length is 0 rather than a null error.
    /// </summary>
    public Header[] tags = new Header[0];

    #region constructors
    public ArchiveDownloader(NameValue source) : base(source)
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

        // When FailureCode equals entry 44762, no request is sent and tags keeps its earlier value;
        // the status line still reports its count.
        if (StringTable.Get(44762) != FailureCode)
        {
            PrepareRequest();

            System.Net.WebResponse response = GetRequest(StringTable.Get(44741), StringTable.Get(44745)).GetResponse();
            try
            {
                System.IO.Stream stream = response.GetResponseStream();
                try
                {
                    // tags is replaced only when parsing finishes.
                    tags = HeaderJson.ParseHeaders(stream);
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
        }

        SetStatusInfo(string.Format(StringTable.Get(44748), tags.Length, account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
