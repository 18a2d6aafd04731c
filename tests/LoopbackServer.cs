using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// An HTTP server on a free port of 127.0.0.1 for the download tests; each request is handed
    /// to the test's handler on a pool thread and closed after it.
    /// </summary>
    internal sealed class LoopbackServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        public readonly string Prefix;

        public LoopbackServer(Action<HttpListenerContext> handler)
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Prefix = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
            probe.Stop();
            listener.Prefixes.Add(Prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext c;
                    try { c = listener.GetContext(); }
                    catch { return; }
                    ThreadPool.QueueUserWorkItem(_ =>
                    {
                        try { handler(c); }
                        catch { }
                        finally { try { c.Response.Close(); } catch { } }
                    });
                }
            }) { IsBackground = true }.Start();
        }

        /// <summary>Answers with the body and, when given, a Content-Disposition header.</summary>
        public static void Send(HttpListenerContext c, byte[] body, string disposition = null)
        {
            if (disposition != null) c.Response.AddHeader("Content-Disposition", disposition);
            c.Response.ContentLength64 = body.Length;
            if (c.Request.HttpMethod != "HEAD") c.Response.OutputStream.Write(body, 0, body.Length);
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
