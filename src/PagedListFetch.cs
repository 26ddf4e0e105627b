/*
 * Lists an account's entries page by page and keeps them in one list that Uploads hands out as a
 * new array. Do runs the base check, prepares the request, then repeats it, each time sending the
 * marker from the previous page, parsing the reply and appending its entries, until no marker
 * comes back; it then reports the total count.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json.Linq;

public class PagedListFetch : ApiRequest
{
	public ManifestEntry[] Uploads
	{
		get
		{
			return this.entries.ToArray();
		}
	}

	protected override void AssignStatus()
	{
		Status = string.Format(StringTable.a(55668), account.Value, ProfileManager.Current.GetRegionName(account.Name));
	}

	private List<ManifestEntry> entries = new List<ManifestEntry>();

	public PagedListFetch(NameValue value) : base(value)
	{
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
		this.entries.Clear();
		do
		{
			if (!string.IsNullOrEmpty(marker))
			{
				this.SetParameter(StringTable.a(55563), marker);
			}
			else
			{
				// The first pass removes the marker parameter, so one left from an earlier Do call
				// is not sent.
				this.RemoveParameter(StringTable.a(55563));
			}
			using (var response = GetRequest(StringTable.a(55564), StringTable.a(55600)).GetResponse())
			{
				using (var stream = response.GetResponseStream())
				{
					var manifest = Manifest.Parse(stream);
					this.entries.AddRange(manifest.Entries);
					// A null or empty marker ends the loop; any other value is sent back as the
					// marker for the next page.
					marker = manifest.Marker;
				}
			}
		}
		while (!string.IsNullOrEmpty(marker));
		this.SetStatusInfo(string.Format(StringTable.a(55590), this.entries.Count, account.Value, ProfileManager.Current.GetRegionName(account.Name)));
		return true;
	}
}
