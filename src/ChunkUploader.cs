using System;

public class ChunkUploader : ApiRequest
{
    #region properties
    protected override void AssignStatus()
    {
        Status = string.Format(StringTable.Get(44702), headers.Length, account.Value, ProfileManager.Current.GetRegionName(account.Name));
    }
    #endregion

    private Header[] headers = new Header[0];

    #region constructors
    public ChunkUploader(NameValue source, Header[] items) : base(source)
    {
        // items must not be null, because AssignStatus reads its Length on the next line.
        headers = items;
        AssignStatus();
        // Added once here, so every call to Do carries this parameter.
        SetParameter(StringTable.Get(44733), StringTable.Get(44715));
    }
    #endregion

    public override bool Do()
    {
        if (!base.Do())
            return false;

        if (this.isStopped)
            return true;

        // An empty header list returns true without sending a request or adding a status line.
        if (headers.Length == 0)
            return true;

        PrepareRequest();

        string body = HeaderJson.SerializeAsMap(headers);
        PayloadHash = Sha256Hex(body);
        System.Net.HttpWebRequest request = GetRequest(StringTable.Get(44719), StringTable.Get(44626));
        // Measured in UTF-8 bytes to match what StreamWriter writes, and it must be set before
        // GetRequestStream.
        request.ContentLength = System.Text.Encoding.UTF8.GetByteCount(body);
        System.IO.StreamWriter writer = new System.IO.StreamWriter(request.GetRequestStream());
        try
        {
            writer.Write(body);
        }
        finally
        {
            // Closing the writer ends the request stream before GetResponse is called.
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

        SetStatusInfo(string.Format(StringTable.Get(44629), headers.Length, account.Value, ProfileManager.Current.GetRegionName(account.Name)));

        return true;
    }
}
