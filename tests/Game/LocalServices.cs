using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Garvetix;

namespace Tests.Game;

/// <summary>
/// A local HTTP listener on a free port, set as Settings.ServicesUrl: it answers each request
/// with the body its answer gives the request's path (Not Found where that is null), and keeps
/// each request's path and query, a line break and its body.
/// </summary>
internal sealed class LocalServices : IDisposable
{
    private readonly HttpListener _listener = new HttpListener();

    public ConcurrentQueue<string> Requests { get; } = new ConcurrentQueue<string>();

    public LocalServices(Func<string, string> answer)
    {
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        Settings.ServicesUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(Settings.ServicesUrl);
        _listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var context = await _listener.GetContextAsync();
                using (var reader = new StreamReader(context.Request.InputStream))
                    Requests.Enqueue(context.Request.Url.PathAndQuery + "\n" + reader.ReadToEnd());
                string body = answer(context.Request.Url.AbsolutePath);
                if (body == null)
                    context.Response.StatusCode = 404;
                else
                    context.Response.OutputStream.Write(Encoding.UTF8.GetBytes(body));
                context.Response.Close();
            }
        });
    }

    public void Dispose() => _listener.Close();
}
