using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

/// <summary>
/// Job 7: the inventory is downloaded into the cache and the cached listing is read back, with
/// each archive's description read by the reader that accepts its form.
/// </summary>
public class InventoryTests : IDisposable
{
    private readonly string cacheFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));

    public InventoryTests()
    {
        // The cache folder comes from this (hidden-name) environment variable when it is set.
        Environment.SetEnvironmentVariable(StringTable.Get(48326), cacheFolder);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StringTable.Get(48326), null);
        if (Directory.Exists(cacheFolder))
            Directory.Delete(cacheFolder, true);
    }

    /// <summary>DataCache is internal: calls one of its members (Load, Store) by name.</summary>
    public static object Cache(string member, params object[] args)
    {
        return typeof(Playlist).Assembly.GetType("DataCache").GetMethod(member).Invoke(null, args);
    }

    private const string Inventory =
        "{\"VaultARN\":\"arn:aws:glacier:r:1:vaults/v\",\"InventoryDate\":\"2021-03-04T05:06:07Z\",\"ArchiveList\":[" +
        "{\"ArchiveId\":\"id-1\",\"ArchiveDescription\":\"docs/a.txt|2020-01-02 03:04:05\",\"CreationDate\":\"2020-01-03T00:00:00Z\",\"Size\":11,\"SHA256TreeHash\":\"aa11\"}," +
        "{\"ArchiveId\":\"id-2\",\"ArchiveDescription\":\"C:\\\\old\\\\b.bin\",\"CreationDate\":\"2020-02-03T00:00:00Z\",\"Size\":22,\"SHA256TreeHash\":\"bb22\"}]}";

    /// <summary>
    /// The inventory job is started, waited for (its description gives the size), its output
    /// downloaded and stored in the cache as the inventory command does, over a listing that was
    /// read (empty) earlier in the process.
    /// </summary>
    [Fact]
    public void InventoryIsRequestedWaitedForAndDownloadedIntoTheCache()
    {
        string describe = "{\"JobId\":\"job-7\",\"Action\":\"InventoryRetrieval\",\"Completed\":true,\"StatusCode\":\"Succeeded\",\"InventorySizeInBytes\":" + Encoding.UTF8.GetByteCount(Inventory) + "}";
        using (var listener = new ServiceListener(r =>
        {
            if (r.Method == StringTable.Get(43028))
            {
                var started = ServiceListener.Response.Json("{}", 202);
                started.Headers[StringTable.Get(43010)] = "job-7";
                return started;
            }
            return ServiceListener.Response.Json(r.Method == StringTable.Get(43081) ? describe : Inventory);
        }))
        {
            var account = ServiceListener.Account();
            var vault = new NameValue("str38837", "inv-" + Guid.NewGuid().ToString("N"));
            Assert.True(((Playlist)Cache("Load", account.DisplayName, vault)).IsEmpty);

            var start = new ListingRequestTask(vault) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(start));
            var wait = new CooldownTask(vault, start.Info) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(wait));
            var download = new FileDownloadTask(vault, wait.Target) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(download));
            Cache("Store", account.DisplayName, vault, download.Playlist);
            Assert.Contains("job-7", listener.Requests.Last().Path);
            var body = (System.Collections.Generic.Dictionary<string, object>)new System.Web.Script.Serialization.JavaScriptSerializer().DeserializeObject(listener.Requests[0].BodyText);
            Assert.Equal("inventory-retrieval", body["Type"]);
            Assert.Equal("JSON", body["Format"]);
            Assert.Equal(new DateTime(2021, 3, 4, 5, 6, 7, DateTimeKind.Utc), download.Playlist.InventoryDate.ToUniversalTime());

            Playlist cached = (Playlist)Cache("Load", account.DisplayName, vault);
            Assert.Equal("arn:aws:glacier:r:1:vaults/v", cached.VaultArn);
            Track[] tracks = cached.Tracks;
            Assert.Equal(new[] { "id-1", "id-2" }, tracks.Select(t => t.ArchiveId));
            Assert.Equal(new long[] { 11, 22 }, tracks.Select(t => t.Size));
            Assert.Equal(new[] { "aa11", "bb22" }, tracks.Select(t => t.TreeHash));
            Assert.Equal(new DateTime(2020, 1, 3, 0, 0, 0, DateTimeKind.Utc), tracks[0].CreationDate.ToUniversalTime());
            Assert.Equal("docs/a.txt", tracks[0].Metadata.Source);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), tracks[0].Metadata.Modified);
            Assert.Equal("b.bin", tracks[1].Metadata.FileName);
        }
    }

    /// <summary>A download stopped before its copy ends leaves the cached inventory as it was.</summary>
    [Fact]
    public void AStoppedDownloadKeepsTheCachedInventory()
    {
        var vault = new NameValue("str38837", "inv-" + Guid.NewGuid().ToString("N"));
        FileDownloadTask download = null;
        using (new ServiceListener(r => { download.Stop(); return ServiceListener.Response.Json(Inventory); }))
        {
            var account = ServiceListener.Account();
            string path = (string)Cache("GetCachePath", account.DisplayName, vault);
            File.WriteAllText(path, Inventory);
            download = new FileDownloadTask(vault, new ByteRange { Id = "job-7", InventorySize = 4000 }) { Credentials = account };
            WorkerPool.ProcessTask(download);
            Assert.Equal(Inventory, File.ReadAllText(path));
        }
    }

    /// <summary>Fields that the reader does not take are skipped, whatever their value.</summary>
    [Fact]
    public void ANumberOrBooleanFieldIsSkipped()
    {
        string json = "{\"Version\":1,\"VaultARN\":\"v\",\"ArchiveList\":[{\"ArchiveId\":\"id-1\",\"Extra\":true,\"Size\":11}]}";
        Playlist read = Playlist.Load(new MemoryStream(Encoding.UTF8.GetBytes(json)));
        Assert.Equal("id-1", read.Tracks.Single().ArchiveId);
        Assert.Equal(11, read.Tracks[0].Size);
    }

    [Fact]
    public void ASavedListingWithQuotesLoadsAgain()
    {
        var saved = new Playlist { VaultArn = "a \"b\" c:{d}" };
        saved.AddTrack(new Track("id \"2\"", new TrackMetadata("x")) { TreeHash = "h\\1", Size = 5 });
        string file = Path.Combine(cacheFolder, "saved");
        Directory.CreateDirectory(cacheFolder);
        saved.Save(file);
        Playlist back = Playlist.Load(File.OpenRead(file));
        Assert.Equal(saved.VaultArn, back.VaultArn);
        Track track = back.Tracks.Single();
        Assert.Equal("id \"2\"", track.ArchiveId);
        Assert.Equal("h\\1", track.TreeHash);
        Assert.Equal(5, track.Size);
    }

    [Fact]
    public void EachReaderReadsItsForm()
    {
        string json = "{\"Source\":\"docs/c.txt\",\"Modified\":\"2020-01-02T03:04:05\",\"Options\":{\"Recursive\":true,\"Flatten\":false,\"Comment\":\"abc\",\"Length\":5}}";
        foreach (string form in new[] { json, Convert.ToBase64String(Encoding.UTF8.GetBytes(json)) })
        {
            TrackMetadata meta = MetadataParser.Parse(form);
            Assert.Equal("docs/c.txt", meta.Source);
            Assert.Equal(new DateTime(2020, 1, 2, 3, 4, 5), meta.Modified);
            Assert.True(meta.Options.Recursive);
            Assert.False(meta.Options.Flatten);
            Assert.Equal("abc", meta.Options.Comment);
            Assert.Equal(5, meta.Options.Length);
        }

        // The fallback: a plain path (another client's), and the empty description.
        Assert.Equal("plain name with | two | bars", MetadataParser.Parse("plain name with | two | bars").Source);
        Assert.Equal(string.Empty, MetadataParser.Parse(null).Source);
    }
}
