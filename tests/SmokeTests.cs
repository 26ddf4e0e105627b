using Xunit;
public class SmokeTests
{
    [Fact]
    public void RequestReachesListener()
    {
        using (var listener = new ServiceListener(r => ServiceListener.Response.Json("{\"VaultList\":[],\"Marker\":null}")))
        {
            var account = ServiceListener.Account();
            var task = new PagedListLoader("str38837") { Credentials = account };
            Assert.True(WorkerPool.ProcessTask(task));
            Assert.Single(listener.Requests);
        }
    }
}
