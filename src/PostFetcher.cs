using System;

public class PostFetcher : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(44069), account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    private string body = string.Empty;

    #region constructors
    public PostFetcher(NameValue source, string value) : base(source)
    {
        // The body is built once here, so every Do sends the same JSON.
        body = JsonHelper.WrapAsJson(value);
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

        // Computed from the exact body that is sent below.
        PayloadHash = Sha256Hex(body);
        System.Net.HttpWebRequest request = GetRequest(StringTable.Get(44535), StringTable.Get(44539));
        // Counted in UTF-8 bytes, not characters: "é" is one character but two bytes. It has to be
        // set before GetRequestStream, and StreamWriter writes UTF-8 without a BOM, so the count
        // matches.
        request.ContentLength = System.Text.Encoding.UTF8.GetByteCount(body);
        System.IO.StreamWriter writer = new System.IO.StreamWriter(request.GetRequestStream());
        try
        {
            writer.Write(body);
        }
        finally
        {
            // Disposing the writer closes the request stream, which must happen before
            // GetResponse.
            if (writer != null)
                writer.Dispose();
        }

        System.Net.WebResponse response = request.GetResponse();
        try
        {
            System.IO.Stream stream = response.GetResponseStream();
            try
            {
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

        SetStatusInfo(string.Format(StringTable.Get(44517), account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
