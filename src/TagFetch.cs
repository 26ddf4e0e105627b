/*
 * Collects the ranges listed for one upload id, page by page, and exposes them through Entries as
 * a new array. The constructor stores the id on ActiveSelection before AssignStatus, since both
 * the status text and each request path use it. Do clears the list, repeats the request until the
 * reply carries no marker, then reports the range count with the id.
 */
using System;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;

public class TagFetch : ArchiveWriter
{
	public PartRange[] Entries
	{
		get
		{
			return this.ranges.ToArray();
		}
	}

	protected override void AssignStatus()
	{
		Status = string.Format(StringTable.a(56056), base.ActiveSelection.UploadId);
	}

	private List<PartRange> ranges = new List<PartRange>();

	public TagFetch(NameValue value, string uploadId) : base(value, null)
	{
		base.ActiveSelection.UploadId = uploadId;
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
		string marker = null;
		this.ranges.Clear();
		do
		{
			if (!string.IsNullOrEmpty(marker))
			{
				this.SetParameter(StringTable.a(55936), marker);
			}
			else
			{
				// Removing the parameter on the first pass keeps a marker from an earlier Do call
				// out of the request.
				this.RemoveParameter(StringTable.a(55936));
			}
			// The upload id is appended to the path on every page.
			using (var response = GetRequest(StringTable.a(55945), StringTable.a(55949) + base.ActiveSelection.UploadId).GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					var manifest = RangeManifest.Parse(stream);
					this.ranges.AddRange(manifest.Ranges);
					// A null or empty marker stops paging; any other value is passed back as the
					// marker.
					marker = manifest.Marker;
				}
			}
		}
		while (!string.IsNullOrEmpty(marker));
		this.SetStatusInfo(string.Format(StringTable.a(55970), this.ranges.Count, base.ActiveSelection.UploadId));
		return true;
	}
}
