using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// A listener on 127.0.0.1 that the tests set as the proxy of every request, so requests for the
/// service's (hidden) host reach it. It answers with what the test's handler returns.
/// </summary>
public sealed class ServiceListener : IDisposable
{
    public class Request
    {
        public string Method;
        public string Path;
        public string Query;
        public Dictionary<string, string> Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public byte[] Body = new byte[0];
        public string BodyText { get { return Encoding.UTF8.GetString(Body); } }
    }

    public class Response
    {
        public int Status = 200;
        public Dictionary<string, string> Headers = new Dictionary<string, string>();
        public byte[] Body = new byte[0];

        public static Response Json(string json, int status = 200)
        {
            var r = new Response { Status = status, Body = Encoding.UTF8.GetBytes(json) };
            r.Headers["Content-Type"] = "application/json";
            return r;
        }
    }

    private readonly TcpListener listener;
    private readonly Func<Request, Response> handler;
    private readonly Thread thread;
    private readonly IWebProxy previousProxy;
    public readonly List<Request> Requests = new List<Request>();

    public ServiceListener(Func<Request, Response> handler)
    {
        this.handler = handler;
        listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        previousProxy = WebRequest.DefaultWebProxy;
        WebRequest.DefaultWebProxy = new WebProxy(Address);
        thread = new Thread(Serve) { IsBackground = true };
        thread.Start();
    }

    public string Address { get { return "http://127.0.0.1:" + ((IPEndPoint)listener.LocalEndpoint).Port + "/"; } }

    private void Serve()
    {
        while (true)
        {
            TcpClient client;
            try { client = listener.AcceptTcpClient(); }
            catch (Exception) { return; }
            using (client)
            using (NetworkStream stream = client.GetStream())
            {
                try { Answer(stream); }
                catch (IOException) { }
            }
        }
    }

    private void Answer(NetworkStream stream)
    {
        var request = new Request();
        string[] first = ReadLine(stream).Split(' ');
        request.Method = first[0];
        var uri = first[1].StartsWith("/") ? new Uri("http://host" + first[1]) : new Uri(first[1]);
        request.Path = Uri.UnescapeDataString(uri.AbsolutePath);
        request.Query = uri.Query.TrimStart('?');
        string line;
        while ((line = ReadLine(stream)).Length > 0)
        {
            int colon = line.IndexOf(':');
            request.Headers[line.Substring(0, colon)] = line.Substring(colon + 1).Trim();
        }
        string length;
        if (request.Headers.TryGetValue("Content-Length", out length) && long.Parse(length) > 0)
        {
            request.Body = new byte[long.Parse(length)];
            int read = 0;
            while (read < request.Body.Length)
                read += stream.Read(request.Body, read, request.Body.Length - read);
        }
        lock (Requests) Requests.Add(request);
        Response response;
        try { response = handler(request); }
        catch (Exception ex) { response = Response.Json("{\"code\":\"TestHandler\",\"message\":\"" + ex.Message.Replace("\"", "'") + "\"}", 500); }
        var head = new StringBuilder();
        head.AppendFormat("HTTP/1.1 {0} {1}\r\n", response.Status, response.Status < 400 ? "OK" : "Error");
        foreach (var h in response.Headers) head.AppendFormat("{0}: {1}\r\n", h.Key, h.Value);
        head.AppendFormat("Content-Length: {0}\r\nConnection: close\r\n\r\n", response.Body.Length);
        byte[] bytes = Encoding.ASCII.GetBytes(head.ToString());
        stream.Write(bytes, 0, bytes.Length);
        stream.Write(response.Body, 0, response.Body.Length);
        stream.Flush();
    }

    private static string ReadLine(Stream stream)
    {
        var sb = new StringBuilder();
        int b;
        while ((b = stream.ReadByte()) >= 0 && b != '\n')
            if (b != '\r') sb.Append((char)b);
        return sb.ToString();
    }

    /// <summary>
    /// An account with keys that sends plain HTTP, so the proxy sees each request; it becomes the
    /// current profile, which the tasks' status texts read.
    /// </summary>
    public static CloudAccount Account()
    {
        CloudAccount account = CloudAccount.Create(glacier_ui.AccountType.Default);
        account.DisplayName = "test";
        account.AccessKey = "AKIDEXAMPLE";
        account.SecretKey = "wJalrXUtnFEMI/K7MDENG+bPxRfiCYEXAMPLEKEY";
        account.IsEnabled = false;
        ProfileManager.Current = account;
        return account;
    }

    public void Dispose()
    {
        WebRequest.DefaultWebProxy = previousProxy;
        listener.Stop();
    }
}
