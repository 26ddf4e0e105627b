using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Xml;
using Ionic.Zip;
using Ionic.Zlib;
using Xunit;

/// <summary>
/// Job 8 (upload), 13 (filters) and 14 (rules), run through PageCacheHost with the listener as
/// the service.
/// </summary>
public class UploadTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly NameValue vault = new NameValue(StringTable.a(38837), "vault");
    readonly Playlist listing = new Playlist();

    readonly long partSize = AppSettings.Instance.MaxMessageSize.Value;

    public UploadTests()
    {
        Directory.CreateDirectory(dir);
        AppSettings.Instance.Level.Value = 0;
    }

    public void Dispose()
    {
        AppSettings.Instance.MaxMessageSize.Value = partSize;
        PageCacheHost.TransfersFinished = null;
        // The zip's hidden name format gives every compression this one name.
        File.Delete(Path.Combine(AppSettings.Instance.DataFolder, StringTable.Get(53806)));
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// The service: an archive id made from the sent tree hash, an upload id, 204 for parts and
    /// deletes.
    /// </summary>
    internal static ServiceListener.Response Service(ServiceListener.Request r)
    {
        var reply = new ServiceListener.Response { Status = 201 };
        if (r.Method == "PUT" || r.Method == "DELETE")
            reply.Status = 204;
        else if (r.Path.EndsWith("/multipart-uploads"))
            reply.Headers["x-amz-multipart-upload-id"] = "upload1";
        else
            reply.Headers["x-amz-archive-id"] = "id-" + r.Headers["x-amz-sha256-tree-hash"];
        return reply;
    }

    /// <summary>
    /// Waits until the scan, compression and transfer pools are empty and idle (in the order
    /// they hand work on).
    /// </summary>
    internal static void WaitIdle()
    {
        var hub = NotifyHub.Instance;
        var pools = new[] { hub.FourthNotice, hub.SecondNotice, hub.FirstNotice };
        var clock = Stopwatch.StartNew();
        while (!pools.All(p => p.QueuedCount == 0 && p.IsIdle))
        {
            Assert.True(clock.ElapsedMilliseconds < 30000, "pools did not drain");
            Thread.Sleep(20);
        }
    }

    internal static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", "").ToLowerInvariant(); }

    static byte[] Sha(byte[] b, int offset, int count) { using (var s = SHA256.Create()) return s.ComputeHash(b, offset, count); }

    /// <summary>
    /// The service's tree hash, computed here: SHA-256 of each MiB, then pairs hashed up to one.
    /// </summary>
    internal static string TreeHash(byte[] data, int offset, int length)
    {
        var level = new List<byte[]>();
        for (int i = 0; i < length || i == 0; i += 1 << 20)
            level.Add(Sha(data, offset + i, Math.Min(1 << 20, length - i)));
        while (level.Count > 1)
        {
            var next = new List<byte[]>();
            for (int i = 0; i < level.Count; i += 2)
                next.Add(i + 1 < level.Count ? Sha(level[i].Concat(level[i + 1]).ToArray(), 0, 64) : level[i]);
            level = next;
        }
        return Hex(level[0]);
    }

    internal static string TreeHash(byte[] data) { return TreeHash(data, 0, data.Length); }

    byte[] Write(string path, int size, int seed)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path, data);
        return data;
    }

    static ServiceListener.Request[] Posts(ServiceListener l, string pathEnd)
    {
        lock (l.Requests) return l.Requests.Where(r => r.Method == "POST" && r.Path.EndsWith(pathEnd)).ToArray();
    }

    /// <summary>
    /// A filter that refuses nothing but holds the file of the given name until the transfers
    /// queued before it have ended, as a slow disk would.
    /// </summary>
    internal class HoldUntilIdle : FileMatchCondition
    {
        readonly string name;
        public HoldUntilIdle(string name) : base(false, ConditionKind.FileName, ComparisonKind.Equal) { this.name = name; }
        public override string Pattern { get { return name; } }
        public override string HumanReadablePattern { get { return name; } }
        public override ComparisonKind[] SupportedComparisonTypes { get { return new ComparisonKind[0]; } }
        public override bool IsMatch(string path)
        {
            var pool = NotifyHub.Instance.FirstNotice;
            if (path.EndsWith(name))
                SpinWait.SpinUntil(() => pool.QueuedCount == 0 && pool.IsIdle, 1000);
            return false;
        }
    }

    /// <summary>
    /// Runs an upload with the filters given and returns the listing's size at each TransfersFinished.
    /// </summary>
    internal static List<int> RunWatched(Playlist listing, FileMatchCondition[] filters, Action upload)
    {
        var counts = new List<int>();
        var saved = AppStore.Instance.SessionEntries;
        AppStore.Instance.SessionEntries = filters;
        PageCacheHost.TransfersFinished = (s, e) => { lock (counts) counts.Add(listing.Tracks.Length); };
        try
        {
            upload();
            WaitIdle();
        }
        finally
        {
            PageCacheHost.TransfersFinished = null;
            AppStore.Instance.SessionEntries = saved;
        }
        return counts;
    }

    [Fact]
    public void FolderUploadSendsEachFileWithItsTreeHashAndListsIt()
    {
        // The hidden pattern PathHelper.GetEntries lists a folder with matches only this name.
        string entry = StringTable.Get(48572);
        byte[] inner = Write(Path.Combine(dir, "A", entry), 1500000, 1);
        byte[] single = Write(Path.Combine(dir, "B.bin"), 1000, 2);
        using (var l = new ServiceListener(Service))
        {
            ServiceListener.Account();
            var evicted = RunWatched(listing, new FileMatchCondition[] { new HoldUntilIdle("B.bin") }, () =>
                PageCacheHost.QueueFetch(vault, "backup", new[] { Path.Combine(dir, "A"), Path.Combine(dir, "B.bin") }, listing));
            // TransfersFinished ends the batch once, when every file is in.
            Assert.Equal(new[] { 3 }, evicted);

            string folder = PathUtil.AddTrailingSlash(PathUtil.AddTrailingSlash("backup") + "A");
            var sent = Posts(l, "/-/vault/archives");
            Assert.Equal(3, sent.Length);
            Assert.Contains(sent, r => r.BodyText == folder);
            foreach (byte[] data in new[] { inner, single })
            {
                var r = Assert.Single(sent, x => x.Body.SequenceEqual(data));
                Assert.Equal(TreeHash(data), r.Headers["x-amz-sha256-tree-hash"]);
                Assert.Equal(Hex(Sha(data, 0, data.Length)), r.Headers["x-amz-content-sha256"]);
            }

            var tracks = listing.Tracks.ToDictionary(t => t.Metadata.Source);
            Assert.Equal(new[] { folder, folder + entry, PathUtil.AddTrailingSlash("backup") + "B.bin" }.OrderBy(s => s), tracks.Keys.OrderBy(s => s));
            Track file = tracks[folder + entry];
            Assert.Equal(TreeHash(inner), file.TreeHash);
            Assert.Equal("id-" + file.TreeHash, file.ArchiveId);
            Assert.Equal(inner.Length, file.Size);
        }
    }

    static byte[] SentInParts(ServiceListener l)
    {
        ServiceListener.Request[] parts;
        lock (l.Requests) parts = l.Requests.Where(r => r.Method == "PUT").ToArray();
        return parts.OrderBy(p => long.Parse(p.Headers["Content-Range"].Split(' ', '-')[1])).SelectMany(p => p.Body).ToArray();
    }

    [Fact]
    public void LargeFileGoesInPartsCoveringItAndCompletesOnce()
    {
        AppSettings.Instance.MaxMessageSize.Value = 1 << 20;
        byte[] data = Write(Path.Combine(dir, "big.bin"), (5 << 19) + 7, 3);
        using (var l = new ServiceListener(Service))
        {
            ServiceListener.Account();
            PageCacheHost.QueueFetch(vault, "r", new[] { Path.Combine(dir, "big.bin") }, listing);
            WaitIdle();

            var start = Assert.Single(Posts(l, "/-/vault/multipart-uploads"));
            Assert.Equal((1 << 20).ToString(), start.Headers["x-amz-part-size"]);
            ServiceListener.Request[] parts;
            lock (l.Requests) parts = l.Requests.Where(r => r.Method == "PUT").ToArray();
            Assert.Equal(3, parts.Length);
            long covered = 0;
            foreach (var p in parts.OrderBy(p => long.Parse(p.Headers["Content-Range"].Split(' ', '-')[1])))
            {
                Assert.Equal("/-/vault/multipart-uploads/upload1", p.Path);
                Assert.Equal(string.Format("bytes {0}-{1}/*", covered, covered + p.Body.Length - 1), p.Headers["Content-Range"]);
                Assert.Equal(TreeHash(data, (int)covered, p.Body.Length), p.Headers["x-amz-sha256-tree-hash"]);
                covered += p.Body.Length;
            }
            Assert.True(SentInParts(l).SequenceEqual(data));

            var complete = Assert.Single(Posts(l, "/-/vault/multipart-uploads/upload1"));
            Assert.Equal(TreeHash(data), complete.Headers["x-amz-sha256-tree-hash"]);
            Assert.Equal(data.Length.ToString(), complete.Headers["x-amz-archive-size"]);
            var track = Assert.Single(listing.Tracks);
            Assert.Equal("id-" + TreeHash(data), track.ArchiveId);
            Assert.Equal(data.Length, track.Size);
        }
    }

    [Fact]
    public void FailedPartEndsTheUploadWithoutCompletingIt()
    {
        AppSettings.Instance.MaxMessageSize.Value = 1 << 20;
        Write(Path.Combine(dir, "big.bin"), 3 << 20, 7);
        Func<ServiceListener.Request, ServiceListener.Response> service = r =>
            r.Method == "PUT" && r.Headers["Content-Range"].StartsWith("bytes 1048576-")
                ? ServiceListener.Response.Json("{\"code\":\"Broken\",\"message\":\"no\"}", 500)
                : Service(r);
        using (var l = new ServiceListener(service))
        {
            ServiceListener.Account();
            var evicted = RunWatched(listing, new FileMatchCondition[0], () =>
                PageCacheHost.QueueFetch(vault, "r", new[] { Path.Combine(dir, "big.bin") }, listing));

            Assert.Empty(Posts(l, "/upload1"));
            Assert.Equal(new[] { 0 }, evicted);
        }
    }

    /// <summary>
    /// Sets the upload rules for one test; the rules file (written with hidden tags) is put back.
    /// </summary>
    static void WithRules(ServerProfile[] rules, Action test)
    {
        string file = PathHelper.CombinePaths(SettingsStore.AppDataFolder, "inclusion.xml");
        byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
        try
        {
            RuleStore.Save(rules);
            test();
        }
        finally
        {
            RuleStore.Save(new ServerProfile[0]);
            if (before == null) File.Delete(file); else File.WriteAllBytes(file, before);
        }
    }

    [Fact]
    public void RuleWithCompressionZipsBeforeSending()
    {
        AppSettings.Instance.MaxMessageSize.Value = 1 << 20;
        byte[] data = new byte[3 << 19];
        for (int i = 0; i < data.Length; i++) data[i] = (byte)(i % 7);
        File.WriteAllBytes(Path.Combine(dir, "doc.bin"), data);
        WithRules(new[] { new ServerProfile(true, null, "vau*", "*.bin", CompressionLevel.BestCompression, null) }, () =>
        {
            using (var l = new ServiceListener(Service))
            {
                ServiceListener.Account();
                PageCacheHost.QueueFetch(vault, "r", new[] { Path.Combine(dir, "doc.bin") }, listing);
                WaitIdle();

                var sent = Assert.Single(Posts(l, "/-/vault/archives"));
                Assert.True(sent.Body.Length < data.Length);
                using (var zip = ZipFile.Read(new MemoryStream(sent.Body)))
                using (var unpacked = new MemoryStream())
                {
                    zip.Entries.Single().Extract(unpacked);
                    Assert.True(unpacked.ToArray().SequenceEqual(data));
                }
                var options = Assert.Single(listing.Tracks).Metadata.Options;
                Assert.True(options.Recursive && !options.Flatten);
                Assert.Equal(data.Length, options.Length);
                using (var md5 = MD5.Create()) Assert.Equal(Hex(md5.ComputeHash(data)), options.Comment);
            }
        });
    }

    [Fact]
    public void RuleWithSecretEncryptsAndSendsALargeZipInParts()
    {
        AppSettings.Instance.MaxMessageSize.Value = 1 << 20;
        byte[] data = Write(Path.Combine(dir, "secret.bin"), 3 << 19, 8);
        WithRules(new[] { new ServerProfile(true, vault.Name, null, null, CompressionLevel.None, "pw") }, () =>
        {
            using (var l = new ServiceListener(Service))
            {
                ServiceListener.Account();
                PageCacheHost.QueueFetch(vault, "r", new[] { Path.Combine(dir, "secret.bin") }, listing);
                WaitIdle();

                byte[] sent = SentInParts(l);
                Assert.Equal(TreeHash(sent), Assert.Single(Posts(l, "/upload1")).Headers["x-amz-sha256-tree-hash"]);
                using (var zip = ZipFile.Read(new MemoryStream(sent)))
                using (var unpacked = new MemoryStream())
                {
                    Assert.True(zip.Entries.Single().UsesEncryption);
                    zip.Entries.Single().ExtractWithPassword(unpacked, "pw");
                    Assert.True(unpacked.ToArray().SequenceEqual(data));
                }
                var options = Assert.Single(listing.Tracks).Metadata.Options;
                Assert.True(options.Flatten);
                Assert.Equal(data.Length, options.Length);
            }
        });
    }

    // A file smaller than MaxMessageSize that a rule with a secret matches is zipped all the same;
    // a zip made again for a shorter file replaces the longer one whole.
    [Fact]
    public void RuleWithSecretZipsASmallFileThatOpensOnlyWithTheSecret()
    {
        WithRules(new[] { new ServerProfile(true, null, null, "*.sec", CompressionLevel.Default, "pw") }, () =>
        {
            using (var l = new ServiceListener(Service))
            {
                ServiceListener.Account();
                byte[] data = null;
                foreach (int size in new[] { 5000, 500 })
                {
                    data = Write(Path.Combine(dir, "pin.sec"), size, 9);
                    PageCacheHost.QueueFetch(vault, "r", new[] { Path.Combine(dir, "pin.sec") }, listing);
                    WaitIdle();
                }

                var sent = Posts(l, "/-/vault/archives").Last();
                using (var zip = ZipFile.Read(new MemoryStream(sent.Body)))
                using (var unpacked = new MemoryStream())
                {
                    Assert.Throws<BadPasswordException>(() => zip.Entries.Single().ExtractWithPassword(new MemoryStream(), "other"));
                    zip.Entries.Single().ExtractWithPassword(unpacked, "pw");
                    Assert.Equal(data, unpacked.ToArray());
                }
            }
        });
    }

    [Fact]
    public void FilterKeepsFileOut()
    {
        byte[] kept = Write(Path.Combine(dir, "kept.bin"), 100, 4);
        Write(Path.Combine(dir, "cache.tmp"), 100, 5);
        using (var l = new ServiceListener(Service))
        {
            ServiceListener.Account();
            RunWatched(listing, new FileMatchCondition[] { new NameCondition(false, ComparisonKind.Equal, "*.TMP") }, () =>
                PageCacheHost.QueueFetch(vault, "r", new[] { Path.Combine(dir, "kept.bin"), Path.Combine(dir, "cache.tmp") }, listing));

            Assert.True(Assert.Single(Posts(l, "/-/vault/archives")).Body.SequenceEqual(kept));
            Assert.Single(listing.Tracks);
        }
    }

    [Fact]
    public void ReplacedArchiveIsDeletedAfterItsNewUpload()
    {
        byte[] data = Write(Path.Combine(dir, "f.bin"), 10, 6);
        listing.AddTrack(new Track("old-id", new TrackMetadata("r/f.bin")));
        using (var l = new ServiceListener(Service))
        {
            var account = ServiceListener.Account();
            PageCacheHost.LoadResource(vault, "r/f.bin", "old-id", Path.Combine(dir, "f.bin"), null, account, new CacheSlot(0, listing), true);
            WaitIdle();

            string[] calls;
            lock (l.Requests) calls = l.Requests.Select(r => r.Method + " " + r.Path).ToArray();
            Assert.Equal(new[] { "POST /-/vault/archives", "DELETE /-/vault/archives/old-id" }, calls);
            Assert.Contains("old-id", TempFiles.Default.Entries);
            Assert.Equal(new[] { "id-" + TreeHash(data) }, listing.Tracks.Select(t => t.ArchiveId));
        }
    }

    [Theory]
    [InlineData(0)]
    [InlineData(1 << 20)]
    [InlineData(5 << 19)]
    public void TreeHashMatchesIndependentComputation(int size)
    {
        byte[] data = Write(Path.Combine(dir, "t.bin"), size, size);
        using (var l = new ServiceListener(Service))
        {
            ServiceListener.Account();
            Assert.True(WorkerPool.ProcessTask(new UploadTask(vault, new TrackMetadata("t.bin"), null, Path.Combine(dir, "t.bin"))));
            var sent = Assert.Single(l.Requests);
            Assert.Equal(TreeHash(data), sent.Headers["x-amz-sha256-tree-hash"]);
            Assert.Equal(size, sent.Body.Length);
        }
    }

    static FileMatchCondition RoundTrip(FileMatchCondition condition)
    {
        var document = new XmlDocument();
        document.LoadXml(condition.ToConfigString());
        FileMatchCondition read = FileMatchCondition.FromXmlNode(document.DocumentElement);
        Assert.Equal(condition.GetType(), read.GetType());
        Assert.Equal(condition.Kind, read.Kind);
        Assert.Equal(condition.ComparisonType, read.ComparisonType);
        Assert.Equal(condition.IsActive, read.IsActive);
        Assert.Equal(condition.Pattern, read.Pattern);
        return read;
    }

    [Fact]
    public void EachConditionKindMatchesAndSurvivesItsConfigString()
    {
        string file = Path.Combine(dir, "R&D Report.txt");
        File.WriteAllBytes(file, new byte[10]);
        DateTime written = new DateTime(2020, 5, 6, 7, 8, 9, DateTimeKind.Local);
        File.SetLastWriteTime(file, written);
        File.SetAttributes(file, FileAttributes.ReadOnly);
        try
        {
            Action<FileMatchCondition, bool> check = (condition, matches) =>
            {
                Assert.True(matches == condition.IsMatch(file), condition.GetType().Name + " " + condition.ComparisonType);
                Assert.Equal(matches, RoundTrip(condition).IsMatch(file));
            };
            check(new NameCondition(false, ComparisonKind.Equal, "*r&d*.TXT"), true);
            check(new NameCondition(true, ComparisonKind.NotEqual, "*r&d*"), false);
            check(new SizeCondition(true, ComparisonKind.GreaterThan, "9"), true);
            check(new SizeCondition(false, ComparisonKind.LessThan, "10"), false);
            check(new AttributeCondition(ComparisonKind.Equal, FileAttributes.ReadOnly), true);
            check(new AttributeCondition(ComparisonKind.Equal, FileAttributes.ReadOnly | FileAttributes.Hidden), false);
            check(new AccessTimeCondition(ComparisonKind.Equal, written), true);
            check(new AccessTimeCondition(ComparisonKind.GreaterThan, written), false);
            check(new WriteTimeCondition(ComparisonKind.LessThan, DateTime.Now.AddHours(1)), true);
            check(new WriteTimeCondition(ComparisonKind.GreaterThan, DateTime.Now.AddHours(1)), false);
        }
        finally
        {
            File.SetAttributes(file, FileAttributes.Normal);
        }
    }

    [Fact]
    public void FiltersRefuseExcludedAndUnincludedPaths()
    {
        string doc = Path.Combine(dir, "a.doc"), tmp = Path.Combine(dir, "a.tmp"), log = Path.Combine(dir, "a.log");
        foreach (string f in new[] { doc, tmp, log }) File.WriteAllBytes(f, new byte[5]);
        var saved = AppStore.Instance.SessionEntries;
        AppStore.Instance.SessionEntries = new FileMatchCondition[]
        {
            new NameCondition(true, ComparisonKind.Equal, "*.doc"),
            new NameCondition(true, ComparisonKind.Equal, "*.tmp"),
            new NameCondition(false, ComparisonKind.Equal, "*.tmp"),
            new SizeCondition(true, ComparisonKind.GreaterThan, "100"),
        };
        try
        {
            Assert.True(AppStore.Instance.CanAccess(doc));
            Assert.False(AppStore.Instance.CanAccess(tmp));
            Assert.False(AppStore.Instance.CanAccess(log));
            // Size conditions do not judge folders.
            AppStore.Instance.SessionEntries = new FileMatchCondition[] { new SizeCondition(true, ComparisonKind.GreaterThan, "100") };
            Assert.True(AppStore.Instance.CanAccess(dir));
            Assert.False(AppStore.Instance.CanAccess(doc));
        }
        finally
        {
            AppStore.Instance.SessionEntries = saved;
        }
    }

    [Fact]
    public void FirstMatchingRuleWithBothSettingsWins()
    {
        WithRules(new[]
        {
            new ServerProfile(false, null, null, null, CompressionLevel.Level1, "disabled"),
            new ServerProfile(true, "other-region", null, null, CompressionLevel.Level2, "region"),
            new ServerProfile(true, null, "VAULT", "*.doc", CompressionLevel.Level3, "doc"),
            new ServerProfile(true, null, "v*", null, CompressionLevel.Level6, null),
            new ServerProfile(true, null, null, "*", CompressionLevel.Level9, "any"),
        }, () =>
        {
            bool compress, secret;
            CompressionLevel level;
            string key;
            RuleStore.FindMatch(vault, "dir/a.DOC", out compress, out secret, out level, out key);
            Assert.Equal(Tuple.Create(true, true, CompressionLevel.Level3, "doc"), Tuple.Create(compress, secret, level, key));
            // Without the .doc rule, the later rules add up: the last level, the one secret.
            RuleStore.FindMatch(vault, "dir/a.txt", out compress, out secret, out level, out key);
            Assert.Equal(Tuple.Create(true, true, CompressionLevel.Level9, "any"), Tuple.Create(compress, secret, level, key));
            Assert.True(RuleStore.Matches(vault, "x"));
        });
    }
}
