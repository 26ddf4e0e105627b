using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Ionic.Zip;
using Xunit;

/// <summary>
/// Jobs 10 and 11: an archive (or its byte ranges) is retrieved, checked, handed to its target and
/// unpacked; archives are deleted from the vault and from the cached listing.
/// </summary>
public class DownloadTests : IDisposable
{
    private readonly string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    private readonly NameValue vault = new NameValue("str38837", "dl-" + Guid.NewGuid().ToString("N"));
    private readonly byte[] data = Encoding.UTF8.GetBytes("the archive's bytes");
    private readonly DateTime modified = new DateTime(2019, 5, 6, 7, 8, 9);

    public DownloadTests()
    {
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable(StringTable.Get(48326), Path.Combine(folder, "cache"));
        AppSettings.Instance.Level.Value = 0;
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(StringTable.Get(48326), null);
        try { Directory.Delete(folder, true); } catch (IOException) { }
    }

    private string Target { get { return Path.Combine(folder, "report.txt"); } }

    /// <summary>The tree hash of less than 1 MiB is its SHA-256.</summary>
    private static string TreeHash(byte[] bytes)
    {
        return HexEncoder.ToHexString(SHA256.Create().ComputeHash(bytes));
    }

    private static ServiceListener.Response Output(byte[] body)
    {
        var response = new ServiceListener.Response { Body = body };
        response.Headers["x-amz-sha256-tree-hash"] = TreeHash(body);
        return response;
    }

    /// <summary>A completed archive job as the service describes it, its target in Record.</summary>
    private ByteRange Job(byte[] output, EntryHeader options)
    {
        return new ByteRange
        {
            Id = "job-" + Guid.NewGuid().ToString("N"),
            ArchiveId = "arch-" + Guid.NewGuid().ToString("N"),
            ArchiveSize = output.Length,
            TreeHash = TreeHash(output),
            ArchiveTreeHash = TreeHash(output),
            IsComplete = true,
            Record = new CacheRecord(Target, new TrackMetadata("docs/report.txt", modified, options)),
        };
    }

    private static void WaitForDrain(WorkerPool pool)
    {
        for (int i = 0; i < 200 && !(pool.QueuedCount == 0 && pool.IsIdle); i++)
            Thread.Sleep(10);
    }

    [Fact]
    public void ArchiveIsRetrievedWaitedForAndLandsAtItsTargetWithItsTime()
    {
        string jobDescription = null;
        using (var listener = new ServiceListener(r =>
        {
            if (r.Method == StringTable.Get(43028))
            {
                var body = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(r.BodyText);
                Assert.Equal("arch-1", body["ArchiveId"]);
                jobDescription = (string)body["Description"];
                var started = ServiceListener.Response.Json("{}", 202);
                started.Headers[StringTable.Get(43010)] = "job-10";
                return started;
            }
            if (r.Method == StringTable.Get(43081))
                return ServiceListener.Response.Json(new JavaScriptSerializer().Serialize(new Dictionary<string, object> {
                    { "JobId", "job-10" }, { "Action", "ArchiveRetrieval" }, { "ArchiveId", "arch-1" }, { "Completed", true },
                    { "ArchiveSizeInBytes", data.Length }, { "SHA256TreeHash", TreeHash(data) }, { "JobDescription", jobDescription } }));
            return Output(data);
        }))
        {
            var account = ServiceListener.Account();
            var track = new Track("arch-1", new TrackMetadata("docs/report.txt", modified, new EntryHeader())) { Size = data.Length };

            var start = new ResourceTask(vault, track, folder, Mode.Standard) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(start));
            // The job is described later: its description still knows the target.
            var wait = new CooldownTask(vault, new ByteRange { Id = start.Info.Id, Record = start.Info.Record }) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(wait));
            Assert.Equal(Target, wait.Target.Record.Key);
            var download = new ExtractOperation(vault, wait.Target) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(download));

            Assert.Contains("job-10", listener.Requests.Last().Path);
            Assert.Equal(data, File.ReadAllBytes(Target));
            Assert.Equal(modified, File.GetLastWriteTime(Target));
        }
    }

    [Fact]
    public void WrongTreeHashFailsTheDownload()
    {
        using (var listener = new ServiceListener(r => Output(data)))
        {
            var account = ServiceListener.Account();
            ByteRange job = Job(data, new EntryHeader());
            job.TreeHash = TreeHash(new byte[] { 1 });
            var download = new ExtractOperation(vault, job) { Credentials = account };
            Assert.False(WorkerPool.ProcessTask(download));
            Assert.Equal(StringTable.Get(54348), download.FailureCode);
            Assert.False(File.Exists(Target));
        }
    }

    /// <summary>
    /// The page file name is hidden text without placeholders, so every piece is written to one
    /// file; two equal halves let the join run all the same.
    /// </summary>
    [Fact]
    public void RangePiecesJoinIntoTheWholeFileOnlyWhenBothAreIn()
    {
        byte[] half = Encoding.UTF8.GetBytes("0123456789");
        byte[] whole = half.Concat(half).ToArray();
        using (var listener = new ServiceListener(r => Output(half)))
        {
            var account = ServiceListener.Account();
            ByteRange first = Job(whole, new EntryHeader());
            first.RangeLength = half.Length;
            first.TreeHash = TreeHash(half);
            ByteRange second = Job(whole, new EntryHeader());
            second.ArchiveId = first.ArchiveId;
            second.RangeStart = half.Length;
            second.RangeLength = half.Length;
            second.TreeHash = TreeHash(half);

            var piece = new PatchOperation(vault, first) { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(piece));
            Assert.False(piece.Patcher.IsComplete);
            Assert.False(File.Exists(Target));

            Assert.True(WorkerPool.ProcessTask(new PatchOperation(vault, second) { Credentials = account }));
            Assert.Equal(whole, File.ReadAllBytes(Target));
            Assert.Equal(modified, File.GetLastWriteTime(Target));
        }
    }

    /// <summary>
    /// Serves the data zipped with the secret (none when null) while the secret prompt is answered
    /// by the given callback, and runs the test with the listener, the account and the zip.
    /// </summary>
    private void WithZipped(string secret, ArchiveEventSource.FileCallback prompt, Action<ServiceListener, CloudAccount, byte[]> run)
    {
        var zipped = new MemoryStream();
        using (var zip = new ZipFile())
        {
            zip.Password = secret;
            zip.AddEntry("report.txt", data);
            zip.Save(zipped);
        }
        ArchiveEventSource.BeforeFile += prompt;
        try
        {
            using (var listener = new ServiceListener(r => Output(zipped.ToArray())))
                run(listener, ServiceListener.Account(), zipped.ToArray());
        }
        finally
        {
            ArchiveEventSource.BeforeFile -= prompt;
        }
    }

    /// <summary>
    /// A compressed archive unpacks, an encrypted one with the secret the prompt gives; the result
    /// must match the original file's checksum, and one that does not is removed, so every retry
    /// fails and the job ends Cancelled.
    /// </summary>
    [Theory]
    [InlineData(null, true)]
    [InlineData("s3cret", true)]
    [InlineData(null, false)]
    public void ZippedArchiveUnpacksAndIsChecked(string secret, bool rightChecksum)
    {
        WithZipped(secret, (string name, ref ArchiveEntry entry, ref bool handled, ref string message) =>
        {
            entry = ArchiveEntry.c;
            message = secret;
        }, (listener, account, zipped) =>
        {
            string md5 = HexEncoder.ToHexString(MD5.Create().ComputeHash(rightChecksum ? data : new byte[] { 1 }));
            var download = new ExtractOperation(vault, Job(zipped, new EntryHeader(true, secret != null, md5, data.Length))) { Credentials = account };
            Assert.Equal(rightChecksum, WorkerPool.ProcessTask(download));
            Assert.Equal(rightChecksum ? OperationResult.Succeeded : OperationResult.Cancelled, download.State);
            Assert.Equal(rightChecksum, File.Exists(Target));
            if (rightChecksum)
                Assert.Equal(data, File.ReadAllBytes(Target));
        });
    }

    /// <summary>An encrypted archive for which no secret is given is cancelled before it is fetched.</summary>
    [Fact]
    public void EncryptedArchiveWithNoSecretEndsCancelled()
    {
        WithZipped("s3cret", (string name, ref ArchiveEntry entry, ref bool handled, ref string message) =>
        {
            entry = ArchiveEntry.d;
            handled = true;
        }, (listener, account, zipped) =>
        {
            string md5 = HexEncoder.ToHexString(MD5.Create().ComputeHash(data));
            var download = new ExtractOperation(vault, Job(zipped, new EntryHeader(true, true, md5, data.Length))) { Credentials = account };
            WorkerPool.ProcessTask(download);
            Assert.Equal(OperationResult.Cancelled, download.State);
            Assert.Empty(listener.Requests);
            Assert.False(File.Exists(Target));
        });
    }

    /// <summary>An existing target is skipped, replaced or kept beside a renamed copy, as answered.</summary>
    [Theory]
    [InlineData(FileDecision.Skip)]
    [InlineData(FileDecision.Replace)]
    [InlineData(FileDecision.Rename)]
    public void ExistingTargetFollowsTheDecision(FileDecision decision)
    {
        File.WriteAllText(Target, "old");
        ArchiveFileFilter.ResolveConflict ask = (string file, out bool justThisOne) =>
        {
            justThisOne = false;
            return decision;
        };
        ArchiveFileFilter.ConflictResolver += ask;
        try
        {
            using (var listener = new ServiceListener(r => Output(data)))
            {
                var account = ServiceListener.Account();
                Assert.True(WorkerPool.ProcessTask(new ExtractOperation(vault, Job(data, new EntryHeader())) { Credentials = account }));
                string[] files = Directory.GetFiles(folder);
                Assert.Equal(decision == FileDecision.Replace ? "the archive's bytes" : "old", File.ReadAllText(Target));
                Assert.Equal(decision == FileDecision.Rename ? 2 : 1, files.Length);
                Assert.Equal(decision == FileDecision.Skip ? 0 : 1, listener.Requests.Count);
                if (decision == FileDecision.Rename)
                    Assert.Equal(data, File.ReadAllBytes(files.Single(f => f != Target)));
            }
        }
        finally
        {
            ArchiveFileFilter.ConflictResolver -= ask;
        }
    }

    /// <summary>A deleted archive leaves the cached listing; one the service refuses stays.</summary>
    [Fact]
    public void DeletedArchivesLeaveTheCachedListing()
    {
        using (var listener = new ServiceListener(r => r.Path.EndsWith("refused")
            ? ServiceListener.Response.Json("{\"code\":\"ResourceNotFoundException\",\"message\":\"no\"}", 404)
            : new ServiceListener.Response { Status = 204 }))
        {
            var account = ServiceListener.Account();
            var playlist = new Playlist();
            playlist.AddTrack(new Track("gone", new TrackMetadata("a.txt")));
            playlist.AddTrack(new Track("refused", new TrackMetadata("b.txt")));
            InventoryTests.Cache("Store", account.DisplayName, vault, playlist);

            PageCacheHost.QueueDeletes(vault, playlist.Tracks, playlist);
            WaitForDrain(NotifyHub.Instance.FourthNotice);

            Assert.Contains(listener.Requests, r => r.Method == "DELETE" && r.Path.EndsWith("gone"));
            Playlist cached = (Playlist)InventoryTests.Cache("Load", account.DisplayName, vault);
            Assert.Equal(new[] { "refused" }, cached.Tracks.Select(t => t.ArchiveId));
        }
    }

    [Fact]
    public void DeleteAllEmptiesTheCachedListing()
    {
        using (var listener = new ServiceListener(r => new ServiceListener.Response { Status = 204 }))
        {
            var account = ServiceListener.Account();
            var playlist = new Playlist();
            playlist.AddTrack(new Track("one", new TrackMetadata("a.txt")));
            playlist.AddTrack(new Track("two", new TrackMetadata("b.txt")));
            InventoryTests.Cache("Store", account.DisplayName, vault, playlist);

            Assert.True(WorkerPool.ProcessTask(new ParallelDownloader(vault) { Credentials = account }));
            WaitForDrain(NotifyHub.Instance.FourthNotice);

            Assert.Contains(listener.Requests, r => r.Method == "DELETE" && r.Path.EndsWith("one"));
            Assert.Contains(listener.Requests, r => r.Method == "DELETE" && r.Path.EndsWith("two"));
            Assert.True(((Playlist)InventoryTests.Cache("Load", account.DisplayName, vault)).IsEmpty);
        }
    }
}
