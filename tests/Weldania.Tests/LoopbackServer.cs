/*
 * Serves HTTP on the loopback address for tests: the constructor finds a free port and starts
 * listening, and a background thread answers requests one at a time with the handler's bytes until
 * Dispose closes the listener.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Weldania.Tests
{
    /// <summary>
    /// An HttpListener on 127.0.0.1 that answers each request with what handle writes; every reply
    /// has its ContentLength64 set, since Mono's client cannot read this listener's chunked replies.
    /// </summary>
    sealed class LoopbackServer : IDisposable
    {
        readonly HttpListener _listener = new HttpListener();
        public readonly string Url;

        public LoopbackServer(Func<HttpListenerContext, byte[]> handle)
        {
            // Binding to port 0 lets the system choose a free port, which is read back and
            // released for the HttpListener prefix.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Url = "http://127.0.0.1:" + port + "/";
            _listener.Prefixes.Add(Url);
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    HttpListenerContext ctx;
                    // GetContext throws once Dispose has closed the listener, and returning ends
                    // the thread.
                    try { ctx = _listener.GetContext(); } catch { return; }
                    // A null reply is sent as an empty body.
                    byte[] body = handle(ctx) ?? new byte[0];
                    // The length has to be set before the first write to the output stream.
                    ctx.Response.ContentLength64 = body.Length;
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        public static byte[] Text(string s)
        {
            return Encoding.UTF8.GetBytes(s);
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
