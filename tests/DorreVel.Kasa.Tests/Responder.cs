/*
 * Serves fixed HTTP answers on a loopback port, for tests whose client code must meet odd or
 * failing servers. The constructor starts the listener and a pool-thread loop that answers one
 * request at a time. The answer comes from Routes by exact path; any other path gets 404 with an
 * empty body.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;

namespace DorreVel.Kasa.Tests
{
    /// <summary>An HTTP server on this machine that answers each path with a fixed status and body.</summary>
    internal sealed class Responder : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        /// <summary>
        /// Routes is read afresh for each request, so a test may change a route between calls. Keys
        /// are absolute paths with no query string.
        /// </summary>
        public readonly Dictionary<string, (int Status, byte[] Body)> Routes = new Dictionary<string, (int, byte[])>();
        public readonly string Base = "http://127.0.0.1:" + Repo.FreePort() + "/";

        public Responder()
        {
            listener.Prefixes.Add(Base);
            listener.Start();
            Task.Run(async () =>
            {
                while (listener.IsListening)
                {
                    HttpListenerContext context;
                    // Dispose closes the listener, which makes this pending wait throw and ends
                    // the loop.
                    try { context = await listener.GetContextAsync(); }
                    catch (Exception) { return; }
                    var (status, body) = Routes.TryGetValue(context.Request.Url.AbsolutePath, out var route) ? route : (404, new byte[0]);
                    context.Response.StatusCode = status;
                    context.Response.ContentLength64 = body.Length;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }
}
