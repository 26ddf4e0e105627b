using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

public class RequestAndSettingsTests
{
    private const string Region = "test-region-1";

    private static ServiceListener.Response ServiceError(string code, int status = 400)
    {
        var response = ServiceListener.Response.Json("{\"" + StringTable.a(50770) + "\":\"" + code + "\",\"" + StringTable.a(50773) + "\":\"m\"}", status);
        // The content type ProcessTask reads a service error from.
        response.Headers["Content-Type"] = StringTable.a(50856);
        return response;
    }

    // ---- Signature V4, recomputed here from what the listener received ----

    private static string Hex(byte[] bytes)
    {
        return BitConverter.ToString(bytes).Replace("-", "").ToLowerInvariant();
    }

    private static byte[] Hmac(byte[] key, string text)
    {
        return new HMACSHA256(key).ComputeHash(Encoding.UTF8.GetBytes(text));
    }

    private static string CanonicalQuery(string query)
    {
        if (string.IsNullOrEmpty(query))
            return string.Empty;
        return string.Join("&", query.Split('&')
            .Select(p => p.Split(new[] { '=' }, 2))
            .Select(p => Uri.EscapeDataString(Uri.UnescapeDataString(p[0])) + "=" + (p.Length > 1 ? Uri.EscapeDataString(Uri.UnescapeDataString(p[1])) : ""))
            .OrderBy(p => p, StringComparer.Ordinal));
    }

    /// <summary>
    /// The Authorization header of a received request matches the signature computed over the
    /// request as received, at one of the given request times (the clock is pinned to the minute).
    /// </summary>
    private static void AssertSigned(ServiceListener.Request r, CloudAccount account, params DateTime[] times)
    {
        Match auth = Regex.Match(r.Headers["Authorization"],
            "^AWS4-HMAC-SHA256 Credential=([^/]+)/([^/]+)/([^/]+)/glacier/aws4_request, SignedHeaders=([^,]+), Signature=([0-9a-f]{64})$");
        Assert.True(auth.Success, r.Headers["Authorization"]);
        Assert.Equal(account.AccessKey, auth.Groups[1].Value);
        Assert.Equal(Region, auth.Groups[3].Value);

        string[] signed = auth.Groups[4].Value.Split(';');
        Assert.Equal(signed.OrderBy(h => h, StringComparer.Ordinal), signed);
        Assert.Contains("host", signed);
        Assert.Contains("x-amz-date", signed);
        Assert.Contains("x-amz-glacier-version", signed);
        Assert.Equal("2012-06-01", r.Headers["x-amz-glacier-version"]);

        var canonical = new StringBuilder();
        canonical.Append(r.Method).Append('\n');
        canonical.Append(string.Join("/", r.Path.Split('/').Select(Uri.EscapeDataString))).Append('\n');
        canonical.Append(CanonicalQuery(r.Query)).Append('\n');
        foreach (string name in signed)
            canonical.Append(name).Append(':').Append(r.Headers[name].Trim()).Append('\n');
        canonical.Append('\n').Append(auth.Groups[4].Value).Append('\n');
        string payloadHash;
        canonical.Append(r.Headers.TryGetValue("x-amz-content-sha256", out payloadHash) ? payloadHash : Hex(SHA256.Create().ComputeHash(r.Body)));

        string scope = auth.Groups[2].Value + "/" + Region + "/glacier/aws4_request";
        byte[] key = Hmac(Hmac(Hmac(Hmac(Encoding.UTF8.GetBytes("AWS4" + account.SecretKey), auth.Groups[2].Value), Region), "glacier"), "aws4_request");
        string canonicalHash = Hex(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(canonical.ToString())));
        // The time formats are hidden text, so the times are written by the program's own helpers.
        var expected = times.Select(t => Hex(Hmac(key, "AWS4-HMAC-SHA256\n" + TimeOffsetHelper.FormatUtcShort(t) + "\n" + scope + "\n" + canonicalHash))).ToList();
        Assert.Contains(times, t => TimeOffsetHelper.FormatUtcSortable(t) == auth.Groups[2].Value && TimeOffsetHelper.FormatUtcLong(t) == r.Headers["x-amz-date"]);
        Assert.Contains(auth.Groups[5].Value, expected);
    }

    private static DateTime ToMinute(DateTime t)
    {
        return new DateTime(t.Year, t.Month, t.Day, t.Hour, t.Minute, 0);
    }

    /// <summary>
    /// Pins the request clock to the local time, which ApplyOffset then gives to the minute; runs
    /// the action and returns the minutes it may have signed with.
    /// </summary>
    private static DateTime[] WithPinnedClock(Action action)
    {
        TimeOffsetHelper.SetReferenceTime(DateTime.UtcNow.ToString("r"));
        DateTime before = ToMinute(DateTime.Now);
        action();
        return new[] { before, ToMinute(DateTime.Now) }.Distinct().ToArray();
    }

    [Fact]
    public void PostedBodyIsSignedAndSentThroughTheProxy()
    {
        using (var listener = new ServiceListener(r => ServiceListener.Response.Json("{}")))
        {
            CloudAccount account = ServiceListener.Account();
            var task = new PostFetcher(new NameValue(Region, "vault 1"), "{\"a\":1}");
            bool ok = false;
            DateTime[] times = WithPinnedClock(() => ok = WorkerPool.ProcessTask(task));

            Assert.True(ok);
            ServiceListener.Request request = Assert.Single(listener.Requests);
            Assert.Equal(account.GetApiEndpoint(Region), request.Headers["Host"]);
            Assert.Equal("/-/vault 1/" + StringTable.Get(44539), request.Path);
            Assert.Equal(JsonHelper.WrapAsJson("{\"a\":1}"), request.BodyText);
            AssertSigned(request, account, times);
        }
    }

    [Fact]
    public void ContentTypeHeaderIsSentAndSigned()
    {
        using (var listener = new ServiceListener(r => ServiceListener.Response.Json("{}")))
        {
            CloudAccount account = ServiceListener.Account();
            var task = new PostFetcher(new NameValue(Region, "v"), "x");
            task.SetHeader("Content-Type", "application/json");
            bool ok = false;
            DateTime[] times = WithPinnedClock(() => ok = WorkerPool.ProcessTask(task));

            Assert.True(ok);
            ServiceListener.Request request = Assert.Single(listener.Requests);
            Assert.Equal("application/json", request.Headers["Content-Type"]);
            AssertSigned(request, account, times);
        }
    }

    [Fact]
    public void NextPageMarkerIsSignedAsSentInTheQuery()
    {
        const string marker = "a/b+c=d e~";
        using (var listener = new ServiceListener(r => ServiceListener.Response.Json(
            r.Query.Length == 0 ? "{\"VaultList\":[],\"Marker\":\"" + marker + "\"}" : "{\"VaultList\":[],\"Marker\":null}")))
        {
            CloudAccount account = ServiceListener.Account();
            var task = new PagedListLoader(Region);
            bool ok = false;
            DateTime[] times = WithPinnedClock(() => ok = WorkerPool.ProcessTask(task));

            Assert.True(ok);
            Assert.Equal(2, listener.Requests.Count);
            Assert.Equal(StringTable.Get(41648) + "=" + Uri.EscapeDataString(marker), listener.Requests[1].Query);
            foreach (ServiceListener.Request request in listener.Requests)
                AssertSigned(request, account, times);
        }
    }

    [Fact]
    public void SkewedClockReplySetsTheOffsetForTheRetry()
    {
        AppSettings.Instance.Level.Value = 0;
        DateTime serviceTime = DateTime.UtcNow.AddHours(2);
        int calls = 0;
        using (var listener = new ServiceListener(r =>
        {
            if (Interlocked.Increment(ref calls) > 1)
                return ServiceListener.Response.Json("{}");
            ServiceListener.Response skewed = ServiceError(StringTable.a(50808), 403);
            skewed.Headers[StringTable.a(50710)] = serviceTime.ToString("r");
            return skewed;
        }))
        {
            ServiceListener.Account();
            Assert.True(WorkerPool.ProcessTask(new PostFetcher(new NameValue(Region, "v"), "x")));
            Assert.Equal(2, listener.Requests.Count);
            Assert.Equal(serviceTime.ToLocalTime().Hour, TimeOffsetHelper.ApplyOffset(DateTime.Now).Hour);
        }
        TimeOffsetHelper.SetReferenceTime(DateTime.UtcNow.ToString("r"));
    }

    // ---- Retries and worker pools ----

    [Fact]
    public void QueuedTaskIsRetriedAfterAFailureAndCompletesOnce()
    {
        AppSettings.Instance.Level.Value = 0;
        int calls = 0;
        using (var listener = new ServiceListener(r => Interlocked.Increment(ref calls) == 1
            ? ServiceListener.Response.Json("{}", 500)
            : ServiceListener.Response.Json("{}")))
        {
            ServiceListener.Account();
            var task = new PostFetcher(new NameValue(Region, "v"), "x");
            var pool = new WorkerPool(1);
            int completed = 0, succeeded = 0, failed = 0;
            var drained = new ManualResetEventSlim();
            task.Completed += t => Interlocked.Increment(ref completed);
            pool.TaskCompleted += t => { if (t == task) Interlocked.Increment(ref succeeded); };
            pool.TaskFailed += t => Interlocked.Increment(ref failed);
            pool.Drained += () => drained.Set();

            pool.Enqueue(task);

            Assert.True(drained.Wait(10000));
            Assert.Equal(2, listener.Requests.Count);
            Assert.Equal(1, completed);
            Assert.Equal(1, succeeded);
            Assert.Equal(0, failed);
            Assert.Equal(OperationResult.Succeeded, task.State);
            Assert.Equal(0, pool.QueuedCount);
            Assert.True(pool.IsIdle);
        }
    }

    /// <summary>
    /// A service error is retried until Attempts passes RetryLimit; the three fatal codes end the
    /// retries at once. Completed is raised once either way.
    /// </summary>
    [Theory]
    [InlineData(50781, 3)]
    [InlineData(50713, 1)]
    public void FailingTaskStopsAtItsLimit(int codeId, int expectedRequests)
    {
        AppSettings.Instance.Level.Value = 0;
        using (var listener = new ServiceListener(r => ServiceError(StringTable.a(codeId))))
        {
            ServiceListener.Account();
            var task = new PostFetcher(new NameValue(Region, "v"), "x") { RetryLimit = 2 };
            int completed = 0;
            task.Completed += t => completed++;

            Assert.False(WorkerPool.ProcessTask(task));
            Assert.Equal(expectedRequests, listener.Requests.Count);
            Assert.Equal(1, completed);
            Assert.Equal(StringTable.a(codeId), task.FailureCode);
            Assert.Equal("m", task.FailureMessage);
            Assert.NotEqual(OperationResult.Succeeded, task.State);
        }
    }

    /// <summary>An error reply of the JSON content type whose body is no JSON object is retried.</summary>
    [Theory]
    [InlineData("[1]")]
    [InlineData("<html>")]
    public void ErrorReplyThatIsNoJsonObjectIsRetried(string body)
    {
        AppSettings.Instance.Level.Value = 0;
        var reply = new ServiceListener.Response { Status = 500, Body = Encoding.UTF8.GetBytes(body) };
        reply.Headers["Content-Type"] = StringTable.a(50856);
        using (var listener = new ServiceListener(r => reply))
        {
            ServiceListener.Account();
            var task = new PostFetcher(new NameValue(Region, "v"), "x") { RetryLimit = 1 };
            int completed = 0;
            task.Completed += t => completed++;

            Assert.False(WorkerPool.ProcessTask(task));
            Assert.Equal(2, listener.Requests.Count);
            Assert.Equal(1, completed);
        }
    }

    // ---- Settings ----

    [Fact]
    public void SavedSettingsReadBackChangeValuesAndResizePools()
    {
        AppSettings settings = AppSettings.Instance;
        NotifyHub hub = NotifyHub.Instance;
        WorkerPool first = hub.FirstNotice, third = hub.ThirdNotice, fourth = hub.FourthNotice, fifth = hub.FifthNotice;
        int retryCount = settings.RetryCount, retryDelay = settings.RetryDelay, backoff = settings.BackoffLimit;
        LogPriority priority = settings.Priority;
        int changed = 0;
        SettingNode.ChangedHandler onChanged = () => changed++;
        settings.RetryCountSetting.Changed += onChanged;
        try
        {
            // As SettingsStore.Load reads the saved file; the file's root name is hidden text.
            settings.ReadXml("<s>" + new SettingNode<int>("RetryCount", retryCount + 3).ToXml()
                + new SettingNode<int>("RetryDelay", retryDelay + 2).ToXml()
                + new SettingNode<int>("BackoffLimit", backoff + 1).ToXml()
                + new SettingNode<LogPriority>("Priority", LogPriority.c).ToXml() + "</s>");

            Assert.Equal(1, changed);
            Assert.Equal(LogPriority.c, settings.Priority);
            Assert.Equal(retryCount + 3, first.MaxThreads);
            Assert.Equal(retryDelay + 2, third.MaxThreads);
            Assert.Equal(backoff + 1, fourth.MaxThreads);
            Assert.Equal(backoff + 1, fifth.MaxThreads);

            // The settings command sets a value by its text.
            settings.RetryCountSetting.StringValue = (retryCount + 3).ToString();
            Assert.Equal(1, changed);
        }
        finally
        {
            settings.RetryCountSetting.Changed -= onChanged;
            settings.RetryCountSetting.Value = retryCount;
            settings.RetryDelaySetting.Value = retryDelay;
            settings.BackoffLimitSetting.Value = backoff;
            settings.PrioritySetting.Value = priority;
        }
    }
}
