using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Xml;
using Xunit;

/// <summary>
/// Job 12: a local tree (as FileListTask builds it) against a vault's cached listing (as
/// TreeBuildTask reads it), and sync through PageCacheHost.ProcessBatch.
/// </summary>
public class CompareTests : IDisposable
{
    readonly string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    readonly string previousDirectory = Environment.CurrentDirectory;
    static readonly string Sep = StringTable.Get(42485);
    static readonly DateTime Time = new DateTime(2021, 3, 4, 5, 6, 7);

    public CompareTests()
    {
        Directory.CreateDirectory(dir);
        // Local nodes under an unnamed root have their file name as FullPath (a named root joins
        // with a hidden separator), so the files are read relative to the folder.
        Environment.CurrentDirectory = dir;
        AppSettings.Instance.Level.Value = 0;
    }

    public void Dispose()
    {
        Environment.CurrentDirectory = previousDirectory;
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// A local file and its node as FileListTask makes it.
    /// </summary>
    TreeNode Local(TreeNode parent, string name, string text)
    {
        File.WriteAllText(Path.Combine(dir, name), text);
        var node = new TreeNode(name) { Timestamp = Time, OwnSize = text.Length };
        parent.AddChild(node);
        return node;
    }

    static Track Remote(string path, DateTime time, long size, string hash, ContentMode mode)
    {
        var metadata = new TrackMetadata(path, time);
        if (mode == ContentMode.FileHash)
            metadata.Options = new EntryHeader(true, false, hash, size);
        return new Track("id-" + path, metadata) { Size = size, TreeHash = hash };
    }

    static string Hash(string text, ContentMode mode)
    {
        byte[] data = System.Text.Encoding.UTF8.GetBytes(text);
        if (mode == ContentMode.TreeHash)
            return UploadTests.TreeHash(data);
        using (var md5 = MD5.Create()) return UploadTests.Hex(md5.ComputeHash(data));
    }

    class Reports
    {
        public List<string> Extra = new List<string>(), Changed = new List<string>(), Missing = new List<string>(), Errors = new List<string>();
    }

    static Reports Compare(TreeNode local, Track[] tracks, string prefix, ReportSettings settings)
    {
        var remote = new TreeNode((string)null);
        Assert.True(WorkerPool.ProcessTask(new TreeBuildTask(remote, tracks, prefix)));
        var reports = new Reports();
        var task = new TreeCompareTask(local, remote, settings);
        task.ExtraItemFound = n => reports.Extra.Add(n.Name);
        task.ChangedItemFound = n => reports.Changed.Add(n.Name);
        task.MissingItemFound = n => reports.Missing.Add(n.Name);
        task.Handler = n => reports.Errors.Add(n.Checksum);
        Assert.True(WorkerPool.ProcessTask(task));
        return reports;
    }

    [Theory]
    [InlineData(false, ContentMode.TreeHash)]
    [InlineData(true, ContentMode.TreeHash)]
    [InlineData(true, ContentMode.FileHash)]
    public void CompareReportsExtraChangedAndMissing(bool byChecksum, ContentMode mode)
    {
        var local = new TreeNode((string)null);
        TreeNode equal = Local(local, "equal.txt", "same content");
        Local(local, "changed.txt", "new content!");
        Local(local, "local.txt", "only here");
        // By time the equal file differs only in its hash; by checksum only in its time.
        var tracks = new[]
        {
            Remote("equal.txt", byChecksum ? Time.AddHours(1) : Time, 12, Hash("same content", mode), mode),
            Remote("changed.txt", byChecksum ? Time : Time.AddHours(1), 12, Hash("old content!", mode), mode),
            Remote("remote.txt", Time, 5, Hash("vault", mode), mode),
        };
        var settings = new ReportSettings { Mode = CompareMode.PresenceAndContent, ReportMissing = true, ReportExtra = byChecksum };

        Reports reports = Compare(local, tracks, null, settings);

        Assert.Equal(new[] { "local.txt" }, reports.Extra);
        Assert.Equal(new[] { "changed.txt" }, reports.Changed);
        Assert.Equal(new[] { "remote.txt" }, reports.Missing);
        Assert.Empty(reports.Errors);
        Assert.False(equal.IsVisible);
    }

    [Fact]
    public void FolderOnBothSidesIsMatchedUnderThePrefix()
    {
        var local = new TreeNode((string)null);
        var folder = new TreeNode("dir");
        folder.AddChild(new TreeNode("inner.txt") { Timestamp = Time, OwnSize = 3 });
        local.AddChild(folder);
        string prefix = "p" + Sep;
        var tracks = new[]
        {
            Remote(prefix + "dir" + Sep + "inner.txt", Time, 3, "h", ContentMode.TreeHash),
            Remote(prefix + "remote.txt", Time, 3, "h", ContentMode.TreeHash),
            Remote("other" + Sep + "x.txt", Time, 3, "h", ContentMode.TreeHash),
        };

        Reports reports = Compare(local, tracks, prefix, new ReportSettings { ReportMissing = true });

        // The folder is matched, not reported; below it the names carry the rest of the
        // placeholder separator (the next level's prefix keeps only its first character).
        Assert.DoesNotContain("dir", reports.Extra);
        Assert.Contains("remote.txt", reports.Missing);
        Assert.DoesNotContain(reports.Missing, m => m.StartsWith("dir") || m.StartsWith("other"));
    }

    [Fact]
    public void SyncUploadsTheDifferingFilesAndReplacesTheChangedOne()
    {
        var local = new TreeNode((string)null);
        Local(local, "equal.txt", "same content");
        Local(local, "changed.txt", "new content!");
        Local(local, "local.txt", "only here");
        var tracks = new[]
        {
            Remote("equal.txt", Time, 12, "h1", ContentMode.TreeHash),
            Remote("changed.txt", Time.AddHours(1), 12, "h2", ContentMode.TreeHash),
        };
        var settings = new ReportSettings { Mode = CompareMode.PresenceAndContent };
        Compare(local, tracks, null, settings);
        var differing = new List<TreeNode>();
        TreeFilter.CollectMatching(local, ref differing);
        var listing = new Playlist();
        foreach (Track t in tracks) listing.AddTrack(t);
        using (var l = new ServiceListener(UploadTests.Service))
        {
            ServiceListener.Account();
            var evicted = UploadTests.RunWatched(listing, new FileMatchCondition[] { new UploadTests.HoldUntilIdle("local.txt") }, () =>
                PageCacheHost.ProcessBatch(new NameValue(StringTable.a(38837), "vault"), "backup", differing.ToArray(), "", listing, settings));

            string[] calls;
            lock (l.Requests) calls = l.Requests.Select(r => r.Method + " " + (r.Method == "POST" ? r.BodyText : r.Path)).OrderBy(c => c).ToArray();
            Assert.Equal(new[] { "DELETE /-/vault/archives/id-changed.txt", "POST new content!", "POST only here" }, calls);
            Assert.Equal(new[] { "equal.txt", PathUtil.AddTrailingSlash("backup") + "changed.txt", PathUtil.AddTrailingSlash("backup") + "local.txt" }.OrderBy(s => s),
                listing.Tracks.Select(t => t.Metadata.Source).OrderBy(s => s));
            Assert.Equal(new[] { 3 }, evicted);
        }
    }

    [Fact]
    public void FileListTaskLeavesOutEmptyFilesAndEmptyFolders()
    {
        // The hidden pattern PathHelper.GetEntries lists a folder with matches only this name.
        string entry = StringTable.Get(48572);
        Func<string, TreeNode> list = path =>
        {
            var root = new TreeNode((string)null);
            Assert.True(WorkerPool.ProcessTask(new FileListTask(root, path)));
            return root;
        };
        Directory.CreateDirectory(Path.Combine(dir, "a"));
        File.WriteAllBytes(Path.Combine(dir, "a", entry), new byte[0]);
        Directory.CreateDirectory(Path.Combine(dir, "b", entry));
        Directory.CreateDirectory(Path.Combine(dir, "c", entry, entry));
        File.WriteAllBytes(Path.Combine(dir, "c", entry, entry, entry), new byte[3]);

        Assert.False(list(Path.Combine(dir, "a")).HasChildren);
        Assert.False(list(Path.Combine(dir, "b")).HasChildren);
        TreeNode kept = list(Path.Combine(dir, "c")).ChildrenSnapshot.Single().ChildrenSnapshot.Single().ChildrenSnapshot.Single();
        Assert.Equal(entry, kept.Name);
        Assert.Equal(3, kept.OwnSize);
    }

    /// <summary>
    /// ReportSettings is written under SaveTo's keys and read under Load's; the hidden keys of the
    /// two differ here, so each side is checked on its own keys.
    /// </summary>
    [Fact]
    public void ReportSettingsAreWrittenToAndReadFromASettingNode()
    {
        var saved = new ReportSettings { Mode = CompareMode.Content, ReportMissing = true, ReportExtra = false, ReportChanged = true };
        var document = new XmlDocument();
        document.LoadXml(saved.SaveTo(new SettingNode("compare")).ToXml());
        var read = new SettingNode("compare");
        read.ReadXml(document.DocumentElement);
        Assert.Equal(StringTable.Get(42710), read.FindChild(StringTable.Get(42278)).StringValue);
        Assert.True(read.FindChild(StringTable.Get(42644)).BoolValue);
        Assert.False(read.FindChild(StringTable.Get(42681)).BoolValue);

        var own = new SettingNode("compare");
        own.SetChild(new SettingNode(StringTable.Get(42663), StringTable.Get(42583)));
        own.SetChild(new SettingNode(StringTable.Get(42523), true));
        own.SetChild(new SettingNode(StringTable.Get(42550), true));
        ReportSettings loaded = ReportSettings.Load(own);
        Assert.Equal(CompareMode.Content, loaded.Mode);
        Assert.True(loaded.ReportMissing && loaded.ReportChanged);
        Assert.False(loaded.ReportExtra);
    }
}
