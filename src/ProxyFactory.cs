using System.Net;

public static class ProxyFactory
{
    /// <summary>
    /// The proxy every request uses: the system's default proxy, read on each call so a change of
    /// WebRequest.DefaultWebProxy applies to the next request.
    /// </summary>
    public static IWebProxy CreateWebProxy()
    {
        return WebRequest.DefaultWebProxy;
    }
}
