using System;
using System.Collections.Generic;

namespace CefSharpShared
{
    public class ProxyServer
    {
        public readonly string Host;
        public readonly int Port;

        /// <summary>
        /// Live recorders. Every access locks the set itself, shared with Recorder.Dispose.
        /// </summary>
        private readonly HashSet<Recorder> Recorders = new HashSet<Recorder>();

        public ProxyServer(string host, int port)
        {
            this.Host = host;
            this.Port = port;
        }

        /// <summary>
        /// The recorder stays registered until disposed; disposing twice is harmless because Remove
        /// ignores absent items.
        /// </summary>
        public Recorder CreateRecorder()
        {
            var recorder = new Recorder(this);
            lock (this.Recorders)
            {
                this.Recorders.Add(recorder);
            }

            return recorder;
        }

        public sealed class Recorder : IDisposable
        {
            private readonly ProxyServer Server;

            internal Recorder(ProxyServer server)
            {
                this.Server = server;
            }

            public void Dispose()
            {
                lock (this.Server.Recorders)
                {
                    this.Server.Recorders.Remove(this);
                }
            }
        }
    }
}
