/*
 * Builds and signs HTTP requests for the Glacier API with the Signature Version 4 scheme, and
 * tracks each request's state, retries, progress and failure text. A subclass fills in parameters,
 * headers and the payload hash, then calls GetRequest. GetRequest stamps the date and host
 * headers, builds the canonical request from the sorted parameter and header maps, derives a
 * signing key from the secret key, date and account name, and returns a configured HttpWebRequest.
 * Do runs the credential checks first. Stop, Cancel and Requeue change the shared State and
 * isStopped values, and Finally raises Completed. The first constructor applies process-wide
 * service point settings.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Collections.Generic;

using System.Security.Cryptography;

/// <summary>
/// Base class for a single API call; subclasses implement AssignStatus and the actual work, and
/// reuse the signing, state and logging helpers here.
/// </summary>
public abstract class ApiRequest
{
    /// <summary>
    /// Set only after ConfigureServicePoints finishes without an exception, so a failed attempt is
    /// tried again by the next constructor.
    /// </summary>
    private static Boolean servicePointsConfigured;
    private OperationResult m_status;
    /// <summary>
    /// Lock object used only by the State setter; each instance gets its own in the constructor.
    /// </summary>
    private Object m_statusLocker;

    /// <summary>
    /// Queue that Requeue puts this request back into; when it is null, the global notice queue is
    /// used instead.
    /// </summary>
    public WorkerPool requestQueue;
    public NameValue account;
    public TrackMetadata metadata;

    /// <summary>
    /// Hex SHA-256 of the body, read through PayloadHash, which substitutes the empty-string hash
    /// when this is unset.
    /// </summary>
    private String m_payloadHash;
    /// <summary>
    /// The dictionary's sort order fixes the order of the canonical query string, so the URL and
    /// the signature list parameters the same way; values are stored already escaped by
    /// SetParameter.
    /// </summary>
    private SortedDictionary<String, String> m_parameters;
    /// <summary>
    /// Headers to sign and send, ordered by NullableStringComparer; GetRequest both adds and
    /// removes entries here, so the contents change with every call.
    /// </summary>
    private SortedDictionary<String, String> m_headers;

    private static UTF8Encoding utf8 = new UTF8Encoding();

    private Byte[] m_body;

    public Object tag;
    protected CacheSlot slot;
    private Int32 m_retryLimit;
    private Int32 m_attempts;
    private Int32 m_sequence;
    public Boolean isStopped;
    protected Boolean requiresCredentials;
    /// <summary>
    /// Shared by all requests: once key decryption fails, this stays set and every later request
    /// that needs decryption is stopped without trying again.
    /// </summary>
    public static Boolean isBlocked;

    private CloudAccount m_credentials;
    private String m_failureCode;
    private String m_failureMessage;
    private Int64 m_bytesTransferred;
    private Int64 m_bytesPerSecond;
    private Int64 m_totalBytes;
    private String m_statusText;

    public event ApiRequest.CompletedHandler Completed;

    public delegate void CompletedHandler(ApiRequest sender);

    /// <summary>
    /// Last sequence number issued; incremented atomically so constructors running at the same time
    /// get distinct values, starting at 1.
    /// </summary>
    private static Int32 lastSequence;

    /// <summary>
    /// The number of retries ProcessTask allows after the first attempt.
    /// </summary>
    private const Int32 DefaultRetries = 5;

    /// <summary>
    /// Subclass hook that Do calls right after State becomes Starting.
    /// </summary>
    protected abstract void AssignStatus();

    /// <summary>
    /// requiresCredentials set means the request needs credentials; local tasks clear it.
    /// </summary>
    protected ApiRequest(NameValue account)
    {
        // Applies process-wide connection settings; after the first successful run the static flag
        // makes this return at once.
        ApiRequest.ConfigureServicePoints();
        this.account = account;
        this.m_statusLocker = new Object();
        this.m_sequence = System.Threading.Interlocked.Increment(ref ApiRequest.lastSequence);
        this.m_retryLimit = ApiRequest.DefaultRetries;
        this.requiresCredentials = true;
    }

    /// <summary>
    /// Called after the checks at the top of Do and before the first request.
    /// </summary>
    protected void PrepareRequest()
    {
        this.State = OperationResult.Sending;
        this.LogStatus();
    }

    private static void ConfigureServicePoints()
    {
        try
        {
            if (ApiRequest.servicePointsConfigured) return;

            // Raising the per-host connection cap keeps many concurrent requests to one endpoint
            // from queuing behind the default limit; turning off Expect: 100-continue removes the
            // extra round trip before a body is sent.
            ServicePointManager.DefaultConnectionLimit = 1024;
            ServicePointManager.Expect100Continue = false;
            EnableSecurityProtocols();
            ApiRequest.servicePointsConfigured = true;
        }
        catch (Exception e2)
        {
            AppLogger.Instance.Warning("EXCEPTION CAUGHT IN static Request..ctor\n" + e2.ToString());
        }
    }

    private static void EnableSecurityProtocols()
    {
        Boolean tls12Enabled = false;
        // Setting SecurityProtocol can throw on runtimes that do not know a value, so each step is
        // guarded and a failure leaves the previous setting in place.
        try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; tls12Enabled = true; } catch { }

        // Older protocols are removed only once TLS 1.2 is confirmed on, so a runtime without TLS
        // 1.2 still keeps a usable protocol.
        if (tls12Enabled)
        {
            try { ServicePointManager.SecurityProtocol &= ~(SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11); } catch { }
        }
        else
        {
            try { ServicePointManager.SecurityProtocol &= ~SecurityProtocolType.Ssl3; } catch { }
        }
    }

    public virtual Boolean Do()
    {
        this.State = OperationResult.Starting;
        this.AssignStatus();

        // Returns false only when no credentials can be found; a failed key decryption still
        // returns true but leaves the request stopped with State Failed, so callers also need to
        // check isStopped.
        if (!ValidateCredentials())
        {
            // The failure text is carried in FailureMessage for display.
            this.FailureMessage = "INIT ERROR; See Log File for Details";
            return false;
        }

        return true;
    }

    /// <summary>
    /// Does nothing unless requiresCredentials is set. It falls back to the current profile when no
    /// credentials are assigned.
    /// </summary>
    private Boolean ValidateCredentials()
    {
        if (!this.requiresCredentials) return true;

        if (Credentials == null) Credentials = ProfileManager.Current;

        if (Credentials == null)
        {
            AppLogger.Instance.Warning(".BACKUPPRO COSTCONNECTOR CONFIGURATION IS INVALID");
            return false;
        }
        // Nothing more is needed when the access keys are already available.
        if (!Credentials.AreKeysMissing) return true;

        CloudAccount credentialsCopy = Credentials;

        // Locking the shared credentials object stops concurrent requests on the same account from
        // decrypting at the same time, and lets later ones see the isBlocked result of the first
        // failure.
        lock (credentialsCopy)
        {
            if (ApiRequest.isBlocked)
            {
                Stop();
            }
            else if (!Credentials.TryToDecryptAccessKeys())
            {
                ApiRequest.isBlocked = true;
                Stop();
            }
        }

        return true;
    }

    /// <summary>
    /// Produces '/&lt;id&gt;/&lt;account value&gt;/&lt;path&gt;', where id is '-' unless account is
    /// an XmlItem with a Description. Example: Value 'vaults', no Description and path 'x' give
    /// '/-/vaults/x' before escaping. The same string is signed and placed in the URL, so the two
    /// must stay identical.
    /// </summary>
    private String BuildCanonicalUri(String path)
    {
        StringBuilder sb = new StringBuilder();
        String accountId = "-";

        if (this.account != null)
        {
            XmlItem item = this.account as XmlItem;
            if (item != null && !String.IsNullOrEmpty(item.Description)) accountId = item.Description;
        }

        sb.AppendFormat("/{0}", accountId);

        // With no account, only '/-' followed by the path is produced.
        if (this.account != null) sb.AppendFormat("/{0}", this.account.Value);

        if (!String.IsNullOrEmpty(path)) sb.AppendFormat("/{0}", path);

        return PathUtil.EscapeUrlPath(sb.ToString());
    }

    /// <summary>
    /// Joins the sorted parameters as key=value pairs separated by '&amp;', writing a bare key when
    /// the value is null or empty. Example: a='1' and b='' give '&amp;a=1&amp;b', which is trimmed
    /// to 'a=1&amp;b'. Keys are not escaped here.
    /// </summary>
    private String BuildCanonicalQueryString()
    {
        StringBuilder sb = new StringBuilder();

        using (IEnumerator<String> e = Parameters.Keys.GetEnumerator())
        {
            while (e.MoveNext())
            {
                String key = e.Current;

                sb.AppendFormat("&{0}", key);

                if (!String.IsNullOrEmpty(Parameters[key])) sb.AppendFormat("={0}", Parameters[key]);
            }
        }

        return sb.ToString().Trim(new Char[] { '&' });
    }

    /// <summary>
    /// Writes one 'name:value' line per header, with names lowercased, in the map's sort order. The
    /// trailing newline of the last line, plus the one GetRequest appends, produce the empty line
    /// that separates the headers from the signed-header list.
    /// </summary>
    private String BuildCanonicalHeaders()
    {
        StringBuilder sb = new StringBuilder();

        using (IEnumerator<String> e = Headers.Keys.GetEnumerator())
        {
            while (true)
            {
                if (!e.MoveNext()) return sb.ToString();

                String key = e.Current;

                sb.AppendFormat("{0}:{1}\n", key.ToLower(), Headers[key]);
            }
        }
    }

    /// <summary>
    /// Lowercased header names joined by ';', in the same order as BuildCanonicalHeaders; Host and
    /// x-amz-date give 'host;x-amz-date'. Both read the same map, so this list matches the signed
    /// lines.
    /// </summary>
    private String BuildSignedHeaders()
    {
        StringBuilder sb = new StringBuilder();

        using (IEnumerator<String> e = Headers.Keys.GetEnumerator())
        {
            while (true)
            {
                if (!e.MoveNext()) return sb.ToString().Trim(new Char[] { ';' });

                String key = e.Current;

                sb.Append(key.ToLower() + ";");
            }
        }
    }

    /// <summary>
    /// Returns the lowercase-free hex SHA-256 of the UTF-8 bytes, the bytes that a body is sent as.
    /// </summary>
    protected String Sha256Hex(String hashTarget)
    {
        // GetRequest uses this both to hash the canonical request and, through PayloadHash, to
        // hash an empty body.
        return HexEncoder.ToHexString(
            SHA256.Create().ComputeHash(new UTF8Encoding().GetBytes(hashTarget))
        );
    }

    /// <summary>
    /// The scope is '&lt;date&gt;/&lt;account name&gt;/glacier/aws4_request'. The account Name acts
    /// as the region and has to match the values in BuildSigningKey and BuildAuthorizationHeader,
    /// or the signature will not verify.
    /// </summary>
    private String BuildCredentialScope(DateTime now)
    {
        return String.Format("{0}/{1}/glacier/aws4_request", TimeOffsetHelper.FormatUtcSortable(now), this.account.Name);
    }

    private Byte[] HashHmac(Byte[] daKey, Byte[] hashTarget)
    {
        return (new System.Security.Cryptography.HMACSHA256(daKey).ComputeHash(hashTarget));
    }

    /// <summary>
    /// Derives the key by chaining HMAC-SHA256: 'AWS4' plus the secret keys the date, that result
    /// keys the account name, then 'glacier', then 'aws4_request'. The date is the same
    /// FormatUtcSortable string used in the scope.
    /// </summary>
    private Byte[] BuildSigningKey(DateTime now)
    {
        String nowString = TimeOffsetHelper.FormatUtcSortable(now);

        ASCIIEncoding encoder;
        Byte[] kDate;
        Byte[] kRegion;
        Byte[] kService;

        encoder = new ASCIIEncoding();

        kDate = this.HashHmac(encoder.GetBytes("AWS4" + Credentials.SecretKey), encoder.GetBytes(nowString));
        kRegion = this.HashHmac(kDate, encoder.GetBytes(this.account.Name));
        kService = this.HashHmac(kRegion, encoder.GetBytes("glacier"));

        return this.HashHmac(kService, encoder.GetBytes("aws4_request"));
    }

    private String BuildAuthorizationHeader(DateTime now, Byte[] signature)
    {
        String nowString = TimeOffsetHelper.FormatUtcSortable(now);
        StringBuilder sb = new StringBuilder();

        sb.Append("AWS4-HMAC-SHA256 ");
        sb.AppendFormat("Credential={0}/{1}/{2}/glacier/aws4_request, ", Credentials.AccessKey, nowString, this.account.Name);
        sb.AppendFormat("SignedHeaders={0}, ", this.BuildSignedHeaders());
        sb.AppendFormat("Signature={0}", HexEncoder.ToHexString(signature));

        return sb.ToString();
    }

    /// <summary>
    /// HttpWebRequest.Headers.Add rejects Content-Type as a restricted header, so it is inserted
    /// through the non-public AddWithoutValidate method by reflection.
    /// </summary>
    private static void AddContentTypeUnchecked(HttpWebRequest wrq, String headerValue)
    {
        typeof(WebHeaderCollection).GetMethod("AddWithoutValidate", (System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)).Invoke(wrq.Headers, new Object[] { "Content-Type", headerValue });
    }

    protected virtual HttpWebRequest GetRequest(String method)
    {
        return GetRequest(method, String.Empty);
    }

    protected virtual HttpWebRequest GetRequest(String method, String path)
    {
        StringBuilder canonicalRequest, stringToSign;
        Byte[] signingKey = null, signature = null;
        String authHeader = null;

        // The same shifted instant feeds x-amz-date, the string to sign, the scope and the key, so
        // all four agree.
        DateTime now = TimeOffsetHelper.ApplyOffset(DateTime.Now);

        this.SetHeader("x-amz-date", TimeOffsetHelper.FormatUtcLong(now));
        this.SetHeader("x-amz-glacier-version", "2012-06-01");
        if (!String.IsNullOrEmpty(this.Credentials.Token)) this.SetHeader("x-glacier-token", this.Credentials.Token);

        String endpoint = this.Credentials.GetApiEndpoint(this.account.Name);

        // Host is placed in the map only so that it gets signed; it is removed below before
        // headers are copied, because HttpWebRequest sets Host from the URI.
        this.SetHeader("Host", endpoint);
        // Drops the Authorization entry from any earlier call so it is not signed into the new
        // canonical request.
        this.RemoveHeader("Authorization");

        canonicalRequest = new StringBuilder();
        canonicalRequest.Append(method + "\n");
        canonicalRequest.Append(this.BuildCanonicalUri(path) + "\n");
        canonicalRequest.Append(this.BuildCanonicalQueryString() + "\n");
        canonicalRequest.Append(this.BuildCanonicalHeaders() + "\n");
        canonicalRequest.Append(this.BuildSignedHeaders() + "\n");
        // Payload hash as the last line of the canonical request. When no body hash is set, the
        // PayloadHash getter supplies the hash of an empty string.
        canonicalRequest.Append(this.PayloadHash);

        stringToSign = new StringBuilder();
        stringToSign.Append("AWS4-HMAC-SHA256\n");
        stringToSign.Append(TimeOffsetHelper.FormatUtcShort(now) + "\n");
        stringToSign.Append(this.BuildCredentialScope(now) + "\n");
        stringToSign.Append(this.Sha256Hex(canonicalRequest.ToString()));

        signingKey = this.BuildSigningKey(now);

        signature = this.HashHmac(signingKey, new ASCIIEncoding().GetBytes(stringToSign.ToString()));

        authHeader = this.BuildAuthorizationHeader(now, signature);

        this.SetHeader("Authorization", authHeader);

        // IsEnabled chooses the scheme only; the scheme is not part of the signature.
        String urlAsString = this.Credentials.IsEnabled ? "https://" : "http://";

        urlAsString = urlAsString + endpoint + this.BuildCanonicalUri(path);

        // The query string is rebuilt from the same Parameters, so it matches the one that was
        // signed.
        if (!String.IsNullOrEmpty(this.BuildCanonicalQueryString())) urlAsString += "?" + BuildCanonicalQueryString();

        HttpWebRequest wrq = (HttpWebRequest)WebRequest.Create(new Uri(urlAsString));
        wrq.ContentLength = 0;
        wrq.Method = method;
        wrq.Proxy = ProxyFactory.CreateWebProxy();
        wrq.UserAgent = String.Format("{0} Build/{1} (v{2}; dalberel.com/costy&glacier)", ProductInfo.CompanyName, ProductInfo.ProductName, ProductInfo.Version);
        wrq.KeepAlive = true;
        wrq.AllowAutoRedirect = false;
        // With buffering and chunking off, a body is streamed straight out, so ContentLength on
        // the returned request must equal the number of bytes written.
        wrq.AllowWriteStreamBuffering = false;
        wrq.SendChunked = false;
        this.RemoveHeader("Host");

        // After this step Content-Type is no longer in Headers, so a later GetRequest on the same
        // object neither signs nor sends it unless it is set again.
        if (this.Headers.ContainsKey("Content-Type"))
        {
            AddContentTypeUnchecked(wrq, this.Headers["Content-Type"]);
            this.RemoveHeader("Content-Type");
        }

        // Copies the remaining signed headers; if the collection rejects one, its name is logged
        // Base64-encoded and the exception is rethrown to the caller.
        using ( IEnumerator<String> header_name_enum = Headers.Keys.GetEnumerator() ) while(header_name_enum.MoveNext()) { String header_name = header_name_enum.Current;  try{ wrq.Headers.Add(header_name, Headers[header_name]); }catch{ AppLogger.Instance.Warning(String.Format("caught bad header: [{0}]", Convert.ToBase64String(new UTF8Encoding().GetBytes(header_name)))); throw;} }

        return wrq;
    }

    /// <summary>
    /// Clears the stop flag, attempt count and failure text so a stopped or exhausted request can
    /// run again, then queues it in its own pool or, if it has none, in the global queue.
    /// </summary>
    public void Requeue()
    {
        this.isStopped = false;
        this.Attempts = 0;
        this.FailureMessage = "";
        this.FailureCode = "";

        if (requestQueue != null)
        {
            requestQueue.Enqueue(this);
            return;
        }

        NotifyHub.Instance.FourthNotice.Enqueue(this);
    }

    /// <summary>
    /// Marks the request Failed and sets isStopped; the stop is logged only when State is
    /// Receiving.
    /// </summary>
    public virtual void Stop()
    {
        this.isStopped = true;
        this.State = OperationResult.Failed;
        this.LogStopRequested();
    }

    /// <summary>
    /// Same as Stop but records Cancelled, and also logs only while Receiving.
    /// </summary>
    public virtual void Cancel()
    {
        this.isStopped = true;
        this.State = OperationResult.Cancelled;
        this.LogCancelRequested();
    }

    public virtual void Finally()
    {
        // Attempts above RetryLimit means every allowed retry was used; with the default limit of
        // 5, that is a sixth attempt or later.
        if (this.Attempts > this.RetryLimit)
        {
            AppLogger.Instance.Info(String.Format("Operation Failed (Retries:{0})", this.Sequence));
        }

        if (OperationResult.Finished == this.State)
        {
            AppLogger.Instance.Warning(String.Format("Operation [{0}] '{1}' ({2}) was cancelled", this.FailureCode, this.FailureMessage, this.Sequence));
        }

        // Copying the event to a local first means a handler removed on another thread between the
        // null check and the call cannot lead to a null invocation.
        CompletedHandler completedCopy = Completed;
        if (completedCopy == null) return;
        completedCopy(this);
    }

    /// <summary>
    /// Writes are serialized on m_statusLocker; reads are not locked.
    /// </summary>
    public OperationResult State
    {
        get
        {
            return m_status;
        }
        set
        {
            bool lockTaken = false;
            try
            {
                System.Threading.Monitor.Enter(m_statusLocker, ref lockTaken);
                m_status = value;
            }
            finally
            {
                if (lockTaken) System.Threading.Monitor.Exit(m_statusLocker);
            }
        }
    }

    /// <summary>
    /// Maps each state to display text; an unlisted value sets a warning Status and returns an
    /// empty string.
    /// </summary>
    public String StateName
    {
        get
        {
            switch (State)
            {
                case OperationResult.Succeeded:
                    return "Pending";

                case OperationResult.Finished:
                    return "Finished";

                case OperationResult.Starting:
                    return "Starting";

                case OperationResult.Sending:
                    return "Sending";

                case OperationResult.Receiving:
                    return "Receiving";

                case OperationResult.Failed:
                    return "Failed";

                case OperationResult.Cancelled:
                    return "Cancelled";

                default:
                    this.SetStatusWarning("StatusString getter Unhandled: ");
                    break;
            }

            return String.Empty;
        }
    }

    public String PayloadHash
    {
        get
        {
            // An unset hash falls back to the SHA-256 of an empty string, which is the hash for a
            // request with no body.
            if (String.IsNullOrEmpty(m_payloadHash))
                return this.Sha256Hex(String.Empty);
            return m_payloadHash;
        }
        set
        {
            m_payloadHash = value;
        }
    }

    private SortedDictionary<String, String> Parameters
    {
        get
        {
            if (m_parameters == null) m_parameters = new SortedDictionary<String, String>();
            return m_parameters;
        }
    }

    /// <summary>
    /// Values are URL-escaped on entry; null or empty values are stored unchanged and appear as a
    /// bare key. Setting an existing key replaces its value.
    /// </summary>
    public void SetParameter(String paramKey, String paramValue)
    {
        if (!String.IsNullOrEmpty(paramValue)) paramValue = Uri.EscapeDataString(paramValue);

        if (Parameters.ContainsKey(paramKey))
            Parameters[paramKey] = paramValue;
        else
            Parameters.Add(paramKey, paramValue);
    }

    public void SetEmptyParameter(String paramKey)
    {
        SetParameter(paramKey, null);
    }

    public void RemoveParameter(String paramKey)
    {
        if (Parameters.ContainsKey(paramKey)) Parameters.Remove(paramKey);
    }

    private SortedDictionary<String, String> Headers
    {
        get
        {
            if (m_headers == null) m_headers = new SortedDictionary<String, String>(new NullableStringComparer());
            return m_headers;
        }
    }

    /// <summary>
    /// Values are trimmed before they are stored, so surrounding whitespace never reaches the
    /// signature or the wire.
    /// </summary>
    public void SetHeader(String headerName, String headerValue)
    {
        String strippedHeaderValue = headerValue.Trim();

        if (Headers.ContainsKey(headerName))
            Headers[headerName] = strippedHeaderValue;
        else
            Headers.Add(headerName, strippedHeaderValue);
    }

    public void SetHeader(NameValue refToHeaderStruct)
    {
        this.SetHeader(refToHeaderStruct.Name, refToHeaderStruct.Value);
    }

    public void RemoveHeader(String headerName)
    {
        if (Headers.ContainsKey(headerName))
            Headers.Remove(headerName);
    }

    public void ClearHeaders()
    {
        Headers.Clear();
    }

    public String BodyText
    {
        get
        {
            if (this.m_body == null || this.m_body.Length <= 0)
                return String.Empty;
            return utf8.GetString(this.m_body);
        }
        set
        {
            // Null or empty text is ignored, so this setter cannot clear a body that has already
            // been set.
            if (String.IsNullOrEmpty(value)) return;
            m_body = utf8.GetBytes(value);
        }
    }

    public CacheSlot Slot
    {
        get
        {
            return this.slot;
        }
        set
        {
            this.slot = value;
        }
    }

    public int RetryLimit
    {
        get
        {
            return this.m_retryLimit;
        }
        set
        {
            this.m_retryLimit = value;
        }
    }

    public int Attempts
    {
        get
        {
            return this.m_attempts;
        }
        set
        {
            this.m_attempts = value;
        }
    }

    public int Sequence
    {
        get
        {
            return this.m_sequence;
        }
    }

    public CloudAccount Credentials
    {
        get
        {
            return this.m_credentials;
        }
        set
        {
            this.m_credentials = value;
        }
    }

    public String CredentialId
    {
        get
        {
            // Reads the field once so that a concurrent change to Credentials cannot make the null
            // check and the read see different objects.
            CloudAccount cachedCredentials = this.m_credentials;

            if (cachedCredentials == null) return null;
            return cachedCredentials.DisplayName;
        }
    }

    public String FailureCode
    {
        get
        {
            return this.m_failureCode;
        }
        set
        {
            this.m_failureCode = value;
        }
    }

    public String FailureMessage
    {
        get
        {
            return this.m_failureMessage;
        }
        set
        {
            this.m_failureMessage = value;
        }
    }

    public Int64 BytesTransferred
    {
        get
        {
            return this.m_bytesTransferred;
        }
        set
        {
            this.m_bytesTransferred = value;
        }
    }

    public Int64 BytesPerSecond
    {
        get
        {
            return this.m_bytesPerSecond;
        }
        set
        {
            this.m_bytesPerSecond = value;
        }
    }

    public Int64 TotalBytes
    {
        get
        {
            return this.m_totalBytes;
        }
        set
        {
            this.m_totalBytes = value;
        }
    }

    public virtual String Status
    {
        get
        {
            return this.m_statusText;
        }
        set
        {
            this.m_statusText = value;
        }
    }

    protected void LogInfo(String message)
    {
        // Each log line ends with ' [' and the sequence number, so lines from concurrent requests
        // can be told apart.
        AppLogger.Instance.Info(message + " [" + this.Sequence.ToString());
    }

    protected void LogWarning(String message)
    {
        AppLogger.Instance.Warning(message + " [" + this.Sequence.ToString());
    }

    protected void LogStatus()
    {
        AppLogger.Instance.Info(this.Status + " [" + this.Sequence.ToString());
    }

    protected void SetStatusInfo(String message)
    {
        this.Status = message;
        AppLogger.Instance.Info(this.Status + " [" + this.Sequence.ToString());
    }

    protected void SetStatusWarning(String message)
    {
        this.Status = message;
        AppLogger.Instance.Warning(this.Status + " [" + this.Sequence.ToString());
    }

    public void SetFailed(String reason)
    {
        // Wraps the current Status; for example, Status 'Uploading' with reason 'timeout' becomes
        // 'Failed: Uploading :: timeout', which is then logged as an error.
        this.Status = "Failed: " + this.Status + " :: " + reason;
        AppLogger.Instance.Error(this.Status + " [" + this.Sequence.ToString());
    }

    private void LogStopRequested()
    {
        if (OperationResult.Receiving == this.State)
        {
            AppLogger.Instance.Info("Stop requested: " + this.Status + " [" + this.Sequence.ToString());
        }
    }

    private void LogCancelRequested()
    {
        if (OperationResult.Receiving == this.State)
        {
            AppLogger.Instance.Info("Cancel requested: " + this.Status + " [" + this.Sequence.ToString());
        }
    }
}
