/*
 * Starts loopback servers for the tests. One is an HttpListener that hands each request and its
 * body to a callback. The other is a raw TCP proxy that answers each request with its own request
 * line. Both serve from a background loop with no exit, and nothing here stops them. FreePort also
 * gives the proxy test a port with no listener.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace CefSharpShared.Tests
{
    static class LocalServers
    {
        public static int FreePort()
        {
            // Port 0 makes the system pick an unused port, which is read from the endpoint before
            // the probe is stopped to free it.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        /// An HTTP server on 127.0.0.1 that hands each request to answer and keeps what it was sent.
        public static string Http(Action<HttpListenerContext, string> answer)
        {
            var address = $"http://127.0.0.1:{FreePort()}/";
            var listener = new HttpListener();
            listener.Prefixes.Add(address);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var context = await listener.GetContextAsync();
                    // The body is read in full before the callback runs, and the response is
                    // closed after it, so the callback only sets headers and writes output.
                    var body = new StreamReader(context.Request.InputStream).ReadToEnd();
                    answer(context, body);
                    context.Response.Close();
                }
            });
            return address;
        }

        /// A proxy on 127.0.0.1 that answers each proxied request itself, with its request line as the body.
        public static ProxyInfo Proxy(ConcurrentQueue<string> requestLines)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    // Each connection serves one request. The request line is kept and the header
                    // lines are read up to the empty line that ends them. The answer then says
                    // Connection: close, and the using blocks close the socket.
                    using (var client = await listener.AcceptTcpClientAsync())
                    using (var stream = client.GetStream())
                    {
                        var reader = new StreamReader(stream, Encoding.ASCII);
                        var requestLine = reader.ReadLine();
                        while (!string.IsNullOrEmpty(reader.ReadLine()))
                        {
                        }

                        requestLines.Enqueue(requestLine);
                        var body = Encoding.ASCII.GetBytes(requestLine);
                        var head = Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                }
            });
            // The listener was bound to port 0, so its real port is read from its endpoint.
            return new ProxyInfo("127.0.0.1", ((IPEndPoint)listener.LocalEndpoint).Port);
        }
    }
}
