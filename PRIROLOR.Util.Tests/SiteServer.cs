/*
 * Serves files from the site folder beside the test binaries over HttpListener, on a free loopback
 * port. The path in Missing gets a 404 instead. One background thread takes requests one at a
 * time. It holds each request on the opened event until Open is called, or for up to 20 seconds,
 * so tests can set up queries before any page arrives. Dispose closes the listener, which makes
 * GetContext throw and ends the thread.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace PRIROLOR.Util.Tests
{
    // Serves the example's site on 127.0.0.1, holding every answer until Open()
    public sealed class SiteServer : IDisposable
    {
        private HttpListener listener = new HttpListener();
        private ManualResetEventSlim opened = new ManualResetEventSlim(false);

        public string BaseAddress;

        // A path answered with 404 Not Found
        public string Missing;

        public SiteServer()
        {
            // Port 0 lets the system choose a free port; the port is read and released so that
            // HttpListener can take it.
            TcpListener freePort = new TcpListener(IPAddress.Loopback, 0);
            freePort.Start();
            BaseAddress = "http://127.0.0.1:" + ((IPEndPoint)freePort.LocalEndpoint).Port;
            freePort.Stop();
            listener.Prefixes.Add(BaseAddress + "/");
            listener.Start();
            Thread serveThread = new Thread(Serve);
            // A background thread does not keep the test process alive.
            serveThread.IsBackground = true;
            serveThread.Start();
        }

        public void Open()
        {
            opened.Set();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = listener.GetContext();
                }
                catch (Exception)
                {
                    // Closing the listener makes GetContext throw, which ends the loop.
                    return;
                }
                // Waits for Open, but after 20 seconds answers anyway.
                opened.Wait(TimeSpan.FromSeconds(20));
                // Maps the URL path onto the site folder: /veg/carrot.html becomes
                // site/veg/carrot.html.
                string path = Path.Combine(AppContext.BaseDirectory, "site", context.Request.Url.AbsolutePath.TrimStart('/'));
                if (context.Request.Url.AbsolutePath == Missing)
                {
                    context.Response.StatusCode = 404;
                }
                else
                {
                    byte[] page = File.ReadAllBytes(path);
                    context.Response.OutputStream.Write(page, 0, page.Length);
                }
                // Sends the response; a 404 goes out with an empty body.
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
