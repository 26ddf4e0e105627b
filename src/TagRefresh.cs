/*
 * Sends one request whose path ends with an upload id, reads the whole reply without using it,
 * then records the id in the status info; the id is stored before AssignStatus formats it.
 */
using System.IO;

public class TagRefresh : ArchiveWriter
{
	protected override void AssignStatus()
	{
		Status = string.Format(StringTable.a(55877), ActiveSelection.UploadId);
	}

	public TagRefresh(NameValue value, string uploadId) : base(value, null)
	{
		ActiveSelection.UploadId = uploadId;
		AssignStatus();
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
		this.PrepareRequest();
		using (var response = GetRequest(StringTable.a(55911), StringTable.a(55912) + ActiveSelection.UploadId).GetResponse())
		{
			using (var stream = response.GetResponseStream())
			{
				new StreamReader(stream).ReadToEnd();
			}
		}
		this.SetStatusInfo(string.Format(StringTable.a(55837), ActiveSelection.UploadId));
		return true;
	}
}
