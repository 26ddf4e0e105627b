using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// Jobs 3, 4, 5, 6 and 9: vault calls, notifications, tags, retrieval jobs and unfinished multipart
/// uploads, run through WorkerPool.ProcessTask against a listener that answers with the service's
/// public JSON.
/// </summary>
public class VaultAndJobTests
{
    static readonly string Region = StringTable.a(38837);
    static readonly NameValue Vault = new NameValue(Region, "photos");
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    public VaultAndJobTests()
    {
        AppSettings.Instance.Level.Value = 0;
    }

    static ServiceListener.Response Reply(object body)
    {
        return ServiceListener.Response.Json(Json.Serialize(body));
    }

    static ServiceListener.Response NoContent()
    {
        return new ServiceListener.Response { Status = 204 };
    }

    static Dictionary<string, object> Body(ServiceListener.Request r)
    {
        return (Dictionary<string, object>)Json.DeserializeObject(r.BodyText);
    }

    static string Iso(DateTime t)
    {
        return t.ToUniversalTime().ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }

    static object VaultJson(string name, long size)
    {
        return new
        {
            VaultName = name,
            VaultARN = "arn:aws:glacier:" + Region + ":012345678901:vaults/" + name,
            CreationDate = "2024-01-02T03:04:05.000Z",
            LastInventoryDate = "2024-02-03T04:05:06.000Z",
            NumberOfArchives = 7,
            SizeInBytes = size
        };
    }

    static Dictionary<string, object> JobJson(string id, string action, string tier, string range, long size, bool completed, DateTime created, string description = null)
    {
        return new Dictionary<string, object>
        {
            { "JobId", id }, { "Action", action }, { "ArchiveId", action == "ArchiveRetrieval" ? "archive-" + id : null },
            { "ArchiveSizeInBytes", action == "ArchiveRetrieval" ? (object)size : null },
            { "InventorySizeInBytes", action == "InventoryRetrieval" ? (object)size : null },
            { "Completed", completed }, { "StatusCode", completed ? "Succeeded" : "InProgress" },
            { "CreationDate", Iso(created) }, { "Tier", tier }, { "RetrievalByteRange", range },
            { "JobDescription", description }, { "SHA256TreeHash", completed ? "abc" : null }
        };
    }

    // Job 3: the vault list follows the marker over two pages, and its sizes make the usage. The
    // second page fails once; the retry starts again at the first page, without a marker.
    [Fact]
    public void VaultList_FollowsMarker_RetryStartsAtFirstPage_AndRecordsUsage()
    {
        string marker = "arn:aws:glacier:" + Region + ":012345678901:vaults/b";
        int failures = 0;
        using (var l = new ServiceListener(r => r.Query == ""
            ? Reply(new { VaultList = new[] { VaultJson("a", 100) }, Marker = marker })
            : failures++ == 0 ? ServiceListener.Response.Json("{\"code\":\"ServiceUnavailableException\"}", 503)
            : Reply(new { VaultList = new[] { VaultJson("b", 250), VaultJson("c", 0) }, Marker = (string)null })))
        {
            CloudAccount account = ServiceListener.Account();
            var task = new PagedListLoader(Region);
            Assert.True(WorkerPool.ProcessTask(task));

            Assert.Equal(4, l.Requests.Count);
            Assert.Equal(StringTable.Get(41648) + "=" + marker, Uri.UnescapeDataString(l.Requests[1].Query));
            Assert.Equal("", l.Requests[2].Query);
            Assert.Equal(new[] { "a", "b", "c" }, task.Vaults.Select(v => v.VaultName));
            account.RecordUsage(Region, task.Vaults);
            Assert.Equal(350, account.TotalUsage);
        }
    }

    [Fact]
    public void DescribeVault_ParsesTheVault()
    {
        using (var l = new ServiceListener(r => Reply(VaultJson("photos", 4096))))
        {
            ServiceListener.Account();
            var task = new JsonInfoLoader(Vault);
            Assert.True(WorkerPool.ProcessTask(task));

            Assert.Equal("/-/photos", l.Requests[0].Path);
            Assert.Equal("photos", task.Detail.VaultName);
            Assert.Equal(Region, task.Detail.Region);
            Assert.Equal(7, task.Detail.NumberOfArchives);
            Assert.Equal(4096, task.Detail.SizeInBytes);
            Assert.Equal(new DateTime(2024, 2, 3, 4, 5, 6, DateTimeKind.Utc), task.Detail.LastInventoryDate.ToUniversalTime());
        }
    }

    // Job 3: probe, ping and retry-ping each send one signed request for the vault.
    [Theory]
    [InlineData("probe")]
    [InlineData("ping")]
    [InlineData("retry-ping")]
    public void OneRequestVaultCalls_SendOneRequestForTheVault(string command)
    {
        using (var l = new ServiceListener(r => NoContent()))
        {
            ServiceListener.Account();
            ApiRequest task = command == "probe" ? new ConfigProbe(Vault)
                : command == "ping" ? (ApiRequest)new EndpointPinger(Vault) : new RetryingPinger(Vault);
            Assert.True(WorkerPool.ProcessTask(task));

            var request = Assert.Single(l.Requests);
            Assert.StartsWith("/-/photos", request.Path);
            Assert.StartsWith("AWS4-HMAC-SHA256 Credential=AKIDEXAMPLE/", request.Headers["Authorization"]);
        }
    }

    // Job 3: an imported vault of another account is kept in the profile without a request, and
    // requests for it go to that account's path.
    [Fact]
    public void ImportVault_KeptInProfile_AndAddressedToItsAccount()
    {
        // The profile file goes to a temporary configuration folder, and the profile is dropped
        // again before the folder is removed.
        string config = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        string saved = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", config);
        CloudAccount account = ServiceListener.Account();
        try
        {
            using (var l = new ServiceListener(r => Reply(VaultJson("shared", 5))))
            {
                ProfileManager.AddProfile(account);
                var item = new XmlItem(Region, "shared", "123456789012");
                Assert.True(WorkerPool.ProcessTask(new RetryingPinger(item)));

                Assert.Empty(l.Requests);
                XmlItem kept = Assert.Single(ProfileManager.Current.Options);
                Assert.Contains("123456789012", File.ReadAllText(Directory.GetFiles(config, "glacier.config", SearchOption.AllDirectories).Single()));
                Assert.True(WorkerPool.ProcessTask(new JsonInfoLoader(kept)));
                Assert.Equal("/123456789012/shared", l.Requests[0].Path);
            }
        }
        finally
        {
            ProfileManager.SaveAll(ProfileManager.Profiles.Where(p => p != account).ToArray());
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", saved);
            if (Directory.Exists(config)) Directory.Delete(config, true);
        }
    }

    // Job 4: notifications read and set.
    [Fact]
    public void Notifications_ReadAndSet()
    {
        string topic = "arn:aws:sns:" + Region + ":012345678901:backups";
        using (var l = new ServiceListener(r => r.Body.Length == 0
            ? Reply(new Dictionary<string, object> { { StringTable.Get(44221), topic } }) : NoContent()))
        {
            ServiceListener.Account();
            var read = new JsonValueFetcher(Vault);
            Assert.True(WorkerPool.ProcessTask(read));
            Assert.Equal(topic, read.Value);

            Assert.True(WorkerPool.ProcessTask(new PostFetcher(Vault, topic)));
            Assert.Equal(topic, Body(l.Requests[1])[StringTable.Get(44198)]);
        }
    }

    // Job 5: tags added ({"Tags":{...}}), removed ({"TagKeys":[...]}) and listed ({"Tags":{...}})
    // against a listener that keeps them as the service does. Keys may be any UTF-8 text.
    [Fact]
    public void Tags_AddedRemovedAndListed()
    {
        var store = new Dictionary<string, object>();
        using (var l = new ServiceListener(r =>
        {
            if (r.Body.Length == 0) return Reply(new { Tags = store });
            Dictionary<string, object> body = Body(r);
            if (body.ContainsKey("Tags"))
                foreach (var tag in (Dictionary<string, object>)body["Tags"]) store[tag.Key] = tag.Value;
            else
                foreach (object key in (object[])body["TagKeys"]) store.Remove((string)key);
            return NoContent();
        }))
        {
            ServiceListener.Account();
            var add = new ChunkUploader(Vault, new[] { new Header("owner", "ana"), new Header("größe", "groß"), new Header("kind", "raw") });
            Assert.True(WorkerPool.ProcessTask(add));
            // The payload hash that is signed is the hash of the UTF-8 bytes received.
            Assert.Equal(HexEncoder.ToHexString(SHA256.Create().ComputeHash(l.Requests[0].Body)), add.PayloadHash);
            var remove = new PostItemsTask(Vault, new[] { new Header("größe", null), new Header("kind", null) });
            Assert.True(WorkerPool.ProcessTask(remove));
            var list = new ArchiveDownloader(Vault);
            Assert.True(WorkerPool.ProcessTask(list));

            Assert.Equal(3, l.Requests.Count);
            Assert.Equal("owner=ana", string.Join(",", list.tags.Select(h => h.Key + "=" + h.Value)));
        }
    }

    // Job 6: the job list follows the marker and parses each job's kind, tier, range and state; a
    // range over the whole archive is no range.
    [Fact]
    public void JobList_ParsedIntoJobs_OverPages()
    {
        DateTime created = DateTime.UtcNow;
        int n = 0;
        using (var l = new ServiceListener(r => n++ == 0
            ? Reply(new { JobList = new[] { JobJson("j1", "ArchiveRetrieval", "Bulk", "1048576-3145727", 8388608, true, created),
                                            JobJson("j2", "InventoryRetrieval", null, null, 512, false, created) }, Marker = "j2" })
            : Reply(new { JobList = new[] { JobJson("j3", "ArchiveRetrieval", "Expedited", "0-8388607", 8388608, false, created) }, Marker = (string)null })))
        {
            ServiceListener.Account();
            var task = new PageListTask(Vault);
            Assert.True(WorkerPool.ProcessTask(task));

            Assert.Equal(StringTable.Get(45027) + "=j2", l.Requests[1].Query);
            ByteRange[] jobs = task.Jobs;
            Assert.Equal(new[] { "j1", "j2", "j3" }, jobs.Select(j => j.Id));
            Assert.Equal(new[] { ResourceKind.Archive, ResourceKind.Inventory, ResourceKind.Archive }, jobs.Select(j => j.Kind).ToArray());
            Assert.Equal(new[] { Mode.Bulk, Mode.Standard, Mode.Expedited }, jobs.Select(j => j.Mode).ToArray());
            Assert.Equal(new[] { true, false, false }, jobs.Select(j => j.IsComplete));
            Assert.Equal(new[] { true, false, false }, jobs.Select(j => j.HasRange));
            Assert.Equal(1048576, jobs[0].RangeStart);
            Assert.Equal(2097152, jobs[0].RangeLength);
            Assert.Equal("archive-j1", jobs[0].ArchiveId);
            Assert.Equal(512, jobs[1].InventorySize);
        }
    }

    // Job 6: starting a ranged archive retrieval sends the Initiate Job body and keeps the job id
    // of the reply; the local target travels in the description and comes back when described.
    [Fact]
    public void StartRangedRetrieval_SendsBody_AndTargetComesBackInDescription()
    {
        string folder = Path.Combine(Path.GetTempPath(), "restore");
        var track = new Track("archive-7", new TrackMetadata("docs/report.pdf", new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc)));
        string description = null;
        using (var l = new ServiceListener(r =>
        {
            if (r.Body.Length == 0)
                return Reply(JobJson("job-7", "ArchiveRetrieval", "Bulk", "1048576-3145727", 8388608, true, DateTime.UtcNow, description));
            description = (string)Body(r)["Description"];
            var accepted = new ServiceListener.Response { Status = 202 };
            accepted.Headers[StringTable.Get(43010)] = "job-7";
            return accepted;
        }))
        {
            ServiceListener.Account();
            var start = new RangedResourceTask(Vault, track, folder, 1048576, 2097152, Mode.Bulk);
            Assert.True(WorkerPool.ProcessTask(start));

            Dictionary<string, object> body = Body(l.Requests[0]);
            Assert.Equal("archive-retrieval", body["Type"]);
            Assert.Equal("archive-7", body["ArchiveId"]);
            Assert.Equal("Bulk", body["Tier"]);
            Assert.Equal("1048576-3145727", body["RetrievalByteRange"]);
            Assert.Equal("job-7", start.Info.Id);

            var describe = new ResourceFetchTask(Vault, start.Info.Id);
            Assert.True(WorkerPool.ProcessTask(describe));
            Assert.EndsWith("job-7", l.Requests[1].Path);
            Assert.True(describe.Info.IsComplete);
            Assert.Equal(start.Info.Record.Key, describe.Info.Record.Key);
            Assert.EndsWith("report.pdf", describe.Info.Record.Key);
            Assert.Equal("docs/report.pdf", describe.Info.Record.Description);
            Assert.Equal(new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc), describe.Info.Record.Modified.ToUniversalTime());
        }
    }

    static ByteRange ArchiveTarget()
    {
        return new ByteRange { Id = "job-9", Kind = ResourceKind.Archive, Record = new CacheRecord("/tmp/out/a.bin", new TrackMetadata("docs/a.bin")) };
    }

    // Job 6: an archive job without a local target cannot be matched, so it fails before polling.
    [Fact]
    public void Wait_ArchiveJobWithoutTarget_FailsWithoutPolling()
    {
        using (var l = new ServiceListener(r => Reply(JobJson("job-9", "ArchiveRetrieval", "Standard", null, 1024, true, DateTime.UtcNow))))
        {
            ServiceListener.Account();
            var task = new CooldownTask(Vault, new ByteRange { Id = "job-9", Kind = ResourceKind.Archive });
            Assert.False(WorkerPool.ProcessTask(task));

            Assert.Empty(l.Requests);
            Assert.Equal(StringTable.Get(44861), task.FailureCode);
        }
    }

    // Job 6: the wait before the next poll, per tier: Expedited polls after a minute, Standard and
    // inventory jobs wait until 3 h after creation, Bulk until 5 h, and past that the setting's
    // minutes apply. The task is stopped while the reply is made, so it returns without sleeping
    // and its status shows when it would poll again.
    [Theory]
    [InlineData("ArchiveRetrieval", "Expedited", 0, 60)]
    [InlineData("ArchiveRetrieval", "Standard", 0, 10800)]
    [InlineData("ArchiveRetrieval", "Bulk", 3600, 14400)]
    [InlineData("InventoryRetrieval", null, 0, 10800)]
    [InlineData("ArchiveRetrieval", "Standard", 14400, -1)]
    public void Wait_PendingJob_NextPollFollowsTier(string action, string tier, int ageSeconds, int expectedWait)
    {
        AppSettings.Instance.MaxItems.Value = 5;
        if (expectedWait < 0) expectedWait = 5 * 60;
        CooldownTask task = null;
        using (var l = new ServiceListener(r =>
        {
            task.Stop();
            return Reply(JobJson("job-9", action, tier, null, 1024, false, DateTime.UtcNow.AddSeconds(-ageSeconds)));
        }))
        {
            ServiceListener.Account();
            task = new CooldownTask(Vault, ArchiveTarget());
            DateTime now = DateTime.Now;
            Assert.True(WorkerPool.ProcessTask(task));

            Assert.Single(l.Requests);
            string status = task.Status;
            int from = status.IndexOf(StringTable.Get(44814)) + StringTable.Get(44814).Length;
            DateTime next = DateTime.Parse(status.Substring(from, status.IndexOf(StringTable.Get(44863), from) - from));
            Assert.InRange((next - now).TotalSeconds, expectedWait - 3, expectedWait + 3);
        }
    }

    // Job 9: unfinished multipart uploads are listed over two pages.
    [Fact]
    public void MultipartUploads_ListedOverPages()
    {
        Func<string, object> upload = id => new
        {
            MultipartUploadId = id, ArchiveDescription = "docs/" + id + ".bin", CreationDate = "2024-03-04T05:06:07.000Z",
            PartSizeInBytes = 4194304, VaultARN = "arn:aws:glacier:" + Region + ":012345678901:vaults/photos"
        };
        int n = 0;
        using (var l = new ServiceListener(r => n++ == 0
            ? Reply(new { UploadsList = new[] { upload("u1") }, Marker = "u2" })
            : Reply(new { UploadsList = new[] { upload("u2") }, Marker = (string)null })))
        {
            ServiceListener.Account();
            var task = new PagedListFetch(Vault);
            Assert.True(WorkerPool.ProcessTask(task));

            Assert.Equal(StringTable.a(55563) + "=u2", l.Requests[1].Query);
            ManifestEntry[] uploads = task.Uploads;
            Assert.Equal(new[] { "u1", "u2" }, uploads.Select(u => u.UploadId));
            Assert.Equal("docs/u1.bin", uploads[0].Metadata.Source);
            Assert.Equal(4194304, uploads[0].PartSize);
            Assert.Equal(new DateTime(2024, 3, 4, 5, 6, 7, DateTimeKind.Utc), uploads[0].Modified.ToUniversalTime());
        }
    }

    // Job 9: an upload's parts are listed over two pages (ranges and tree hashes), then the
    // upload is aborted.
    [Fact]
    public void MultipartParts_ListedThenAborted()
    {
        int n = 0;
        using (var l = new ServiceListener(r =>
        {
            switch (n++)
            {
            case 0: return Reply(new { Parts = new[] { new { RangeInBytes = "0-4194303", SHA256TreeHash = "h1" } }, Marker = "p2", MultipartUploadId = "u1", PartSizeInBytes = 4194304 });
            case 1: return Reply(new { Parts = new[] { new { RangeInBytes = "4194304-5242879", SHA256TreeHash = "h2" } }, Marker = (string)null, MultipartUploadId = "u1", PartSizeInBytes = 4194304 });
            default: return NoContent();
            }
        }))
        {
            ServiceListener.Account();
            var parts = new TagFetch(Vault, "u1");
            Assert.True(WorkerPool.ProcessTask(parts));
            Assert.True(WorkerPool.ProcessTask(new TagRefresh(Vault, "u1")));

            Assert.EndsWith("u1", l.Requests[0].Path);
            Assert.Equal(StringTable.a(55936) + "=p2", l.Requests[1].Query);
            Assert.Equal(new[] { "0:4194304:h1", "4194304:1048576:h2" }, parts.Entries.Select(p => p.Start + ":" + p.Length + ":" + p.TreeHash));
            Assert.EndsWith("u1", l.Requests[2].Path);
        }
    }
}
