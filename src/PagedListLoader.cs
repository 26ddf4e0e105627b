using System;
using System.Collections.Generic;

public class PagedListLoader : ApiRequest
{
    /// <summary>
    /// Returns a copy, so callers cannot change the loader's own list.
    /// </summary>
    public StoredItem[] Vaults { get { return iListItems.ToArray(); } }

    #region properties
    protected override void AssignStatus()
    {
        Status = StringTable.Get(41624) + ProfileManager.Current.GetRegionName(account.Name);
    }
    #endregion

    List<StoredItem> iListItems = new List<StoredItem>();

    #region constructors
    public PagedListLoader(string name) : base(new NameValue(name))
    {
        AssignStatus();
    }
    #endregion

    public override bool Do()
    {
        if (!base.Do())
            return false;
        if (isStopped)
            return true;

        PrepareRequest();
        string marker = null;
        // Cleared first so that a second Do does not append to the items of an earlier run.
        iListItems.Clear();
        // Repeats until a page comes back with no marker or the request is stopped; a stop keeps
        // the pages already read.
        do
        {
            // The first page goes without a marker; each later page sends the marker returned by
            // the page before it.
            if (!string.IsNullOrEmpty(marker))
                SetParameter(StringTable.Get(41648), marker);
            else
                RemoveParameter(StringTable.Get(41648));
            using (System.Net.WebResponse response = GetRequest(StringTable.Get(41657)).GetResponse())
            {
                using (System.IO.Stream rs = response.GetResponseStream())
                {
                    ItemCollection page = ItemCollection.Deserialize(rs, account.Name);
                    iListItems.AddRange(page.Items);
                    marker = page.Marker;
                }
            }
        } while (!string.IsNullOrEmpty(marker) && !isStopped);

        SetStatusInfo(string.Format(StringTable.Get(41661), ProfileManager.Current.GetRegionName(account.Name), iListItems.Count));
        return true;
    }
}
