/*
 * Sends a string, encoded as UTF-8 bytes, as the body of one request to ProductInfo.ShareLink and
 * reads the whole reply before returning true. StatusTaskBase sets up tasks that need no
 * credentials and calls AssignStatus from its constructor.
 */
using Newtonsoft.Json.Linq;
using System.IO;
using System.Net;
using System.Text;

public abstract class StatusTaskBase : ApiRequest
{
	public StatusTaskBase() : base(null)
	{
		this.requiresCredentials = false;
		AssignStatus();
	}
}

public class PayloadPoster : StatusTaskBase
{
	private byte[] payload;

	public PayloadPoster(string content)
	{
		this.payload = new UTF8Encoding().GetBytes(content);
	}

	protected override void AssignStatus()
	{
		Status = null;
	}

	public override bool Do()
	{
		if (!base.Do())
		{
			return false;
		}
		if (this.isStopped)
		{
			return true;
		}
		HttpWebRequest request = (HttpWebRequest)WebRequest.Create(ProductInfo.ShareLink);
		request.Method = StringTable.a(50325);
		try
		{
			request.Proxy = ProxyFactory.CreateWebProxy();
		}
		catch
		{
		}
		request.AllowWriteStreamBuffering = false;
		request.SendChunked = false;
		// With write buffering and chunking both off, the length must equal the exact byte count
		// and be set before GetRequestStream.
		request.ContentLength = this.payload.Length;
		using (var requestStream = request.GetRequestStream())
		{
			requestStream.Write(this.payload, 0, this.payload.Length);
		}
		using (var response = request.GetResponse())
		{
			using (var responseStream = response.GetResponseStream())
			{
				new StreamReader(responseStream).ReadToEnd();
			}
		}
		return true;
	}
}
