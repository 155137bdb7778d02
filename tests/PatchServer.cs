/*
 * Serves in-memory files over HTTP for the updater tests. The constructor picks a free port,
 * starts an HttpListener under /patch/ and runs Serve on the thread pool. Serve handles one
 * request at a time until Dispose closes the listener. Tests fill Files and FailFirst before
 * starting a download, and Serve reads both under a lock on FailFirst.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace Updater.Tests
{
    /// <summary>
    /// A patch server on 127.0.0.1: serves the files it holds, answers 404 for the others,
    /// and a given number of 502 answers first for the links put in FailFirst.
    /// </summary>
    public sealed class PatchServer : IDisposable
    {
        private readonly HttpListener Listener = new HttpListener();

        public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();

        public readonly Dictionary<string, int> FailFirst = new Dictionary<string, int>();

        public string Url { get; }

        public PatchServer()
        {
            // Port 0 lets the system choose a free port; the listener is stopped so that
            // HttpListener can bind that port.
            var socket = new TcpListener(IPAddress.Loopback, 0);
            socket.Start();
            int port = ((IPEndPoint)socket.LocalEndpoint).Port;
            socket.Stop();

            // HttpListener prefixes must end with a slash.
            Url = "http://127.0.0.1:" + port + "/patch/";
            Listener.Prefixes.Add(Url);
            Listener.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (Listener.IsListening)
            {
                HttpListenerContext context;
                // Closing the listener makes GetContextAsync throw, which ends the loop.
                try { context = await Listener.GetContextAsync(); }
                catch { return; }

                // "/patch/files/readme.txt" becomes "files/readme.txt", the form of the keys in
                // Files and FailFirst.
                string link = context.Request.Url.AbsolutePath.Substring("/patch/".Length);
                byte[] body;
                lock (FailFirst)
                {
                    // With a count of 1, the first request gets a 502 and the entry drops to 0, so
                    // later requests are served.
                    if (FailFirst.TryGetValue(link, out int left) && left > 0)
                    {
                        FailFirst[link] = left - 1;
                        context.Response.StatusCode = 502;
                        body = null;
                    }
                    else if (!Files.TryGetValue(link, out body))
                        context.Response.StatusCode = 404;
                }
                // Body is null for both 502 and 404, since TryGetValue sets null on a miss; only
                // the status is sent then.
                if (body != null)
                {
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                }
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Listener.Close();
        }
    }
}
