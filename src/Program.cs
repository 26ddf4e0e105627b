using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using glacier_ui;

/// <summary>
/// The start: opens the program as its window would (settings, log, saved adapter addresses,
/// profiles, the worker pools and the listeners its events need, which answer from the settings
/// and rules or decline, never prompt), then runs typed commands: the arguments as one command,
/// or with no arguments one command a line from standard input.
/// </summary>
public static class Program
{
    public static int Main(string[] args)
    {
        Open();
        if (args.Length > 0)
            Run(args);
        else
            for (string line; (line = Console.ReadLine()) != null;)
                Run(line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries));
        AppLogger.Instance.Flush();
        return 0;
    }

    private static void Open()
    {
        AppSettings settings = AppSettings.Instance;
        AppLogger.Instance.Info("Program started");
        MacAddressFilter.RefreshSavedAddresses();
        // No profile is made up when none exists, and keys are decrypted under the region name
        // they were stored under (an account added here has none); a wrong one ends the attempt.
        ProfileManager.ProfileSwitching += (sender, e) => e.Cancel = true;
        ProfileManager.ErrorRaised += (sender, e) => Console.WriteLine("profile error: " + e.Message);
        CloudAccount.DecryptRequested += (sender, e) => e.RegionName = ((CloudAccount)sender).RegionName;
        CloudAccount.KeysDecrypted += (sender, e) => e.Cancel = true;
        // A download target that exists is handled as the LogTarget setting says; where it says to
        // ask, the file is skipped. An archive secret comes from the rules or the job is cancelled.
        ArchiveFileFilter.ConflictResolver += (string file, out bool justThisOne) => { justThisOne = true; return FileDecision.Skip; };
        ArchiveEventSource.BeforeFile += (string file, ref ArchiveEntry entry, ref bool handled, ref string message) => { entry = ArchiveEntry.d; handled = true; };
        NotifyHub.Instance.Notified += pool => { pool.TaskCompleted += Print; pool.TaskFailed += Print; };
        // Reading the pools creates them, so each is heard of by the listener above.
        Pools();
    }

    private static WorkerPool[] Pools()
    {
        NotifyHub hub = NotifyHub.Instance;
        return new WorkerPool[] { hub.FirstNotice, hub.SecondNotice, hub.ThirdNotice, hub.FourthNotice, hub.FifthNotice, hub.LazyNotice };
    }

    /// <summary>
    /// A pool is done when its queue is empty and no task runs; a task may queue more work in
    /// another pool before it ends, so all of them are checked together.
    /// </summary>
    private static void WaitForPools()
    {
        Thread.Sleep(100);
        while (Array.Exists(Pools(), pool => pool.QueuedCount > 0 || !pool.IsIdle))
            Thread.Sleep(100);
    }

    private static void Print(ApiRequest task)
    {
        Console.WriteLine("{0} {1}: {2} [{3}] {4}", task.GetType().Name, task.State, task.Status, task.FailureCode, task.FailureMessage);
    }

    private static bool RunTask(ApiRequest task)
    {
        bool result = WorkerPool.ProcessTask(task);
        Print(task);
        return result;
    }

    private static Playlist Listing(NameValue vault)
    {
        return DataCache.Load(ProfileManager.Current.DisplayName, vault);
    }

    private static Track FindTrack(NameValue vault, string archiveId)
    {
        Track track = Array.Find(Listing(vault).Tracks, t => t.ArchiveId == archiveId);
        if (track == null)
            throw new ArgumentException("archive " + archiveId + " is not in the cached listing of " + vault.Value);
        return track;
    }

    private static void Exists(string path)
    {
        if (!PathHelper.FileExists(path) && !PathHelper.DirectoryExists(path))
            throw new FileNotFoundException("no such file or folder: " + path);
    }

    private static Header[] ParseTags(string[] args, int start)
    {
        List<Header> headers = new List<Header>();
        for (int i = start; i < args.Length; i++)
        {
            int equals = args[i].IndexOf('=');
            headers.Add(equals < 0 ? new Header(args[i], null) : new Header(args[i].Substring(0, equals), args[i].Substring(equals + 1)));
        }
        return headers.ToArray();
    }

    private static void Need(string[] args, int count, string usage)
    {
        if (args.Length < count)
            throw new ArgumentException("usage: " + usage);
    }

    public static void Run(string[] args)
    {
        if (args.Length == 0)
            return;
        try
        {
            Execute(args);
        }
        catch (Exception ex)
        {
            Console.WriteLine("error: " + ex.Message);
        }
    }

    private static readonly string[] LocalCommands = { "account", "accounts", "settings", "filter", "filters", "rule", "rules", "report", "send-report", "log" };

    private static void Execute(string[] args)
    {
        if (Array.IndexOf(LocalCommands, args[0]) < 0 && ProfileManager.Current == null)
            throw new InvalidOperationException("no current profile; add one with: account TYPE NAME ACCESSKEY SECRETKEY");
        NameValue vault = args.Length > 2 ? Vault(args[1], args[2]) : null;
        switch (args[0])
        {
        case "account":
            Need(args, 3, "account TYPE NAME [ACCESSKEY SECRETKEY]");
            CloudAccount added = CloudAccount.Create((AccountType)Enum.Parse(typeof(AccountType), args[1], true));
            added.DisplayName = args[2];
            if (args.Length > 4)
            {
                added.AccessKey = args[3];
                added.SecretKey = args[4];
            }
            ProfileManager.AddProfile(added);
            ProfileManager.Current = added;
            goto case "accounts";
        case "accounts":
            foreach (CloudAccount profile in ProfileManager.Profiles)
                Console.WriteLine("{0} {1} {2} keys:{3}", profile == ProfileManager.Current ? "*" : " ", profile.DisplayName, profile.Type, profile.AreKeysMissing ? "missing" : "set");
            break;
        case "settings":
            foreach (FieldInfo field in typeof(AppSettings).GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                SettingNode node = field.GetValue(AppSettings.Instance) as SettingNode;
                if (node == null)
                    continue;
                if (args.Length > 2 && node.Name == args[1])
                {
                    node.StringValue = args[2];
                    AppSettings.Instance.WriteToDisk();
                }
                Console.WriteLine("{0} = {1}", node.Name, node.StringValue);
            }
            Console.WriteLine("pools: {0}", string.Join(" ", Array.ConvertAll(Pools(), pool => pool.MaxThreads.ToString())));
            break;
        case "vaults":
            Need(args, 2, "vaults REGION");
            PagedListLoader list = new PagedListLoader(args[1]);
            if (RunTask(list))
                ProfileManager.Current.RecordUsage(args[1], list.Vaults);
            foreach (StoredItem item in list.Vaults)
                Console.WriteLine("{0} archives:{1} bytes:{2} created:{3}", item.VaultName, item.NumberOfArchives, item.SizeInBytes, item.CreationDate);
            foreach (XmlItem imported in ProfileManager.Current.Options)
                if (imported.Name == args[1])
                    Console.WriteLine("{0} imported from account {1}", imported.Value, imported.Description);
            Console.WriteLine("total usage: {0}", ByteFormatter.FormatSize(ProfileManager.Current.TotalUsage, true));
            break;
        case "vault":
            Need(args, 3, "vault REGION VAULT");
            JsonInfoLoader info = new JsonInfoLoader(vault);
            if (RunTask(info))
                Console.WriteLine("{0} archives:{1} bytes:{2} created:{3} inventory:{4}", info.Detail.VaultName, info.Detail.NumberOfArchives, info.Detail.SizeInBytes, info.Detail.CreationDate, info.Detail.LastInventoryDate);
            break;
        case "probe":
            Need(args, 3, "probe REGION VAULT");
            RunTask(new ConfigProbe(vault));
            break;
        case "ping":
            Need(args, 3, "ping REGION VAULT");
            RunTask(new EndpointPinger(vault));
            break;
        case "retry-ping":
            Need(args, 3, "retry-ping REGION VAULT");
            RunTask(new RetryingPinger(vault));
            break;
        case "import":
            Need(args, 4, "import REGION VAULT ACCOUNTID");
            RunTask(new RetryingPinger(new XmlItem(args[1], args[2], args[3])));
            break;
        case "notifications":
            Need(args, 3, "notifications REGION VAULT [VALUE]");
            if (args.Length > 3)
            {
                RunTask(new PostFetcher(vault, args[3]));
                break;
            }
            JsonValueFetcher notifications = new JsonValueFetcher(vault);
            if (RunTask(notifications))
                Console.WriteLine(notifications.Value);
            break;
        case "tags":
            Need(args, 3, "tags REGION VAULT");
            ArchiveDownloader tagList = new ArchiveDownloader(vault);
            RunTask(tagList);
            foreach (Header tag in tagList.tags)
                Console.WriteLine("{0}={1}", tag.Key, tag.Value);
            break;
        case "tag-add":
            Need(args, 4, "tag-add REGION VAULT KEY=VALUE...");
            RunTask(new ChunkUploader(vault, ParseTags(args, 3)));
            break;
        case "tag-remove":
            Need(args, 4, "tag-remove REGION VAULT KEY...");
            RunTask(new PostItemsTask(vault, ParseTags(args, 3)));
            break;
        case "jobs":
            Need(args, 3, "jobs REGION VAULT");
            PageListTask jobs = new PageListTask(vault);
            RunTask(jobs);
            foreach (ByteRange job in jobs.Jobs)
                PrintJob(job);
            break;
        case "job":
            Need(args, 4, "job REGION VAULT JOBID");
            ResourceFetchTask described = new ResourceFetchTask(vault, args[3]);
            if (RunTask(described))
                PrintJob(described.Info);
            break;
        case "inventory":
            Need(args, 3, "inventory REGION VAULT");
            ListingRequestTask request = new ListingRequestTask(vault);
            if (!RunTask(request))
                break;
            CooldownTask inventoryWait = new CooldownTask(vault, request.Info);
            if (!RunTask(inventoryWait))
                break;
            FileDownloadTask inventory = new FileDownloadTask(vault, inventoryWait.Target);
            if (RunTask(inventory))
                DataCache.Store(inventory.CredentialId, vault, inventory.Playlist);
            goto case "archives";
        case "archives":
            Need(args, 3, "archives REGION VAULT");
            foreach (Track track in Listing(vault).Tracks)
                Console.WriteLine("{0} {1} bytes:{2} added:{3}", track.ArchiveId, track.Metadata.Source, track.Size, track.CreationDate);
            break;
        case "upload":
            Need(args, 5, "upload REGION VAULT REMOTEPATH LOCALPATH...");
            string[] paths = new string[args.Length - 4];
            Array.Copy(args, 4, paths, 0, paths.Length);
            Array.ForEach(paths, Exists);
            PageCacheHost.QueueFetch(vault, args[3], paths, Listing(vault));
            WaitForPools();
            break;
        case "uploads":
            Need(args, 3, "uploads REGION VAULT");
            PagedListFetch uploads = new PagedListFetch(vault);
            RunTask(uploads);
            foreach (ManifestEntry upload in uploads.Uploads)
                Console.WriteLine("{0} {1} part:{2} created:{3}", upload.UploadId, upload.Metadata.Source, upload.PartSize, upload.Modified);
            break;
        case "parts":
            Need(args, 4, "parts REGION VAULT UPLOADID");
            TagFetch parts = new TagFetch(vault, args[3]);
            RunTask(parts);
            foreach (PartRange part in parts.Entries)
                Console.WriteLine("{0} {1}", part.Start, part.Length);
            break;
        case "abort":
            Need(args, 4, "abort REGION VAULT UPLOADID");
            RunTask(new TagRefresh(vault, args[3]));
            break;
        case "download":
            Need(args, 5, "download REGION VAULT ARCHIVEID FOLDER [START LENGTH]");
            Track archive = FindTrack(vault, args[3]);
            ResourceTask retrieval = args.Length > 6 ? new RangedResourceTask(vault, archive, args[4], long.Parse(args[5]), long.Parse(args[6]), Mode.Standard) : new ResourceTask(vault, archive, args[4], Mode.Standard);
            if (!RunTask(retrieval))
                break;
            CooldownTask retrievalWait = new CooldownTask(vault, retrieval.Info);
            if (!RunTask(retrievalWait))
                break;
            RunTask(retrievalWait.Target.HasRange ? (ApiRequest)new PatchOperation(vault, retrievalWait.Target) : new ExtractOperation(vault, retrievalWait.Target));
            break;
        case "delete":
            Need(args, 4, "delete REGION VAULT ARCHIVEID...");
            List<Track> doomed = new List<Track>();
            for (int i = 3; i < args.Length; i++)
                doomed.Add(FindTrack(vault, args[i]));
            PageCacheHost.QueueDeletes(vault, doomed.ToArray(), Listing(vault));
            WaitForPools();
            break;
        case "delete-all":
            Need(args, 3, "delete-all REGION VAULT");
            RunTask(new ParallelDownloader(vault));
            WaitForPools();
            break;
        case "compare":
        case "sync":
            Need(args, 4, args[0] + " FOLDER REGION VAULT [PREFIX]");
            Exists(args[1]);
            Compare(args[0] == "sync", args[1], Vault(args[2], args[3]), args.Length > 4 ? args[4] : string.Empty);
            break;
        case "filter":
            Need(args, 5, "filter INCLUDE KIND COMPARISON VALUE");
            AddFilter(bool.Parse(args[1]), (ConditionKind)Enum.Parse(typeof(ConditionKind), args[2], true), (ComparisonKind)Enum.Parse(typeof(ComparisonKind), args[3], true), args[4]);
            goto case "filters";
        case "filters":
            foreach (FileMatchCondition condition in AppStore.Instance.PersistentEntries)
                Console.WriteLine(condition.ToConfigString());
            break;
        case "rule":
            Need(args, 5, "rule REGION VAULTPATTERN PATHPATTERN LEVEL [SECRET]");
            List<ServerProfile> rules = new List<ServerProfile>(RuleStore.Rules);
            rules.Add(new ServerProfile(true, args[1], args[2], args[3], (Ionic.Zlib.CompressionLevel)int.Parse(args[4]), args.Length > 5 ? args[5] : null));
            RuleStore.Save(rules.ToArray());
            goto case "rules";
        case "rules":
            foreach (ServerProfile rule in RuleStore.Rules)
                Console.WriteLine("{0} {1} {2} level:{3} secret:{4}", rule.name, rule.address, rule.userName, (int)rule.compression, !string.IsNullOrEmpty(rule.secret));
            break;
        case "report":
            Console.WriteLine(SystemDiagnostics.BuildReport(true));
            break;
        case "send-report":
            RunTask(new PayloadPoster(SystemDiagnostics.BuildReport(true)));
            break;
        case "log":
            AppLogger.Instance.Flush();
            Console.WriteLine(AppLogger.Instance.ReadRecentLog());
            break;
        default:
            Console.WriteLine("error: unknown command " + args[0]);
            break;
        }
    }

    /// <summary>
    /// An imported vault of the current profile is addressed as the XmlItem kept for it, as the
    /// window does with the vaults it lists.
    /// </summary>
    private static NameValue Vault(string region, string name)
    {
        CloudAccount current = ProfileManager.Current;
        XmlItem imported = current == null ? null : Array.Find(current.Options, item => item.Name == region && item.Value == name);
        return imported ?? new NameValue(region, name);
    }

    private static void PrintJob(ByteRange job)
    {
        Console.WriteLine("{0} {1} {2} complete:{3} archive:{4} range:{5}+{6} target:{7}", job.Id, ByteRange.KindName(job.Kind), ByteRange.TierName(job.Mode), job.IsComplete, job.ArchiveId, job.RangeStart, job.RangeLength, job.Record.Key);
    }

    private static void AddFilter(bool inclusive, ConditionKind kind, ComparisonKind comparison, string value)
    {
        FileMatchCondition condition;
        switch (kind)
        {
        case ConditionKind.FileName:
            condition = new NameCondition(inclusive, comparison, value);
            break;
        case ConditionKind.FileSize:
            condition = new SizeCondition(inclusive, comparison, value);
            break;
        case ConditionKind.FileAttributes:
            condition = new AttributeCondition(inclusive, comparison, value);
            break;
        case ConditionKind.DateCreated:
            condition = new WriteTimeCondition(inclusive, comparison, value);
            break;
        default:
            condition = new AccessTimeCondition(inclusive, comparison, value);
            break;
        }
        if (Array.IndexOf(condition.SupportedComparisonTypes, comparison) < 0)
            throw new ArgumentException("a " + kind + " filter does not take " + comparison);
        List<FileMatchCondition> filters = new List<FileMatchCondition>(AppStore.Instance.PersistentEntries);
        filters.Add(condition);
        AppStore.Instance.PersistentEntries = filters.ToArray();
    }

    private static void Compare(bool sync, string folder, NameValue vault, string prefix)
    {
        Playlist playlist = Listing(vault);
        TreeNode local = new TreeNode(folder);
        TreeNode remote = new TreeNode(vault.Value);
        RunTask(new FileListTask(local, folder));
        RunTask(new TreeBuildTask(remote, playlist.Tracks, prefix));
        ReportSettings settings = new ReportSettings { ReportExtra = true, ReportMissing = true };
        List<TreeNode> differing = new List<TreeNode>();
        TreeCompareTask compare = new TreeCompareTask(local, remote, settings);
        compare.ExtraItemFound = node => { Console.WriteLine("extra: " + node.FullPath); differing.Add(node); };
        compare.ChangedItemFound = node => { Console.WriteLine("changed: " + node.FullPath); differing.Add(node); };
        compare.MissingItemFound = node => Console.WriteLine("missing: " + node.FullPath);
        RunTask(compare);
        if (!sync)
            return;
        PageCacheHost.ProcessBatch(vault, prefix, differing.ToArray(), folder, playlist, settings);
        WaitForPools();
    }
}
