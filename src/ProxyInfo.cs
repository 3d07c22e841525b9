namespace CefSharpShared
{
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;

    public sealed class ProxyInfo
    {
        public readonly string Host;
        public readonly int Port;

        public ProxyInfo(string host, int port)
        {
            this.Host = host ?? throw new ArgumentNullException(nameof(host));
            this.Port = port;
        }

        public WebProxy ToWebProxy()
        {
            return new WebProxy(this.Host, this.Port);
        }

        /// <summary>
        /// Gets the URL through this proxy.
        /// </summary>
        /// <returns>Null when the proxy answers with success in time, else the error.</returns>
        public async Task<Exception> TestProxy(string url, TimeSpan timeout)
        {
            // This method never throws: a failure, a timeout or a non-success status comes back as
            // the returned exception.
            try
            {
                using (var handler = new HttpClientHandler { Proxy = this.ToWebProxy(), UseProxy = true })
                using (var client = new HttpClient(handler) { Timeout = timeout })
                using (var response = await client.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    return null;
                }
            }
            catch (Exception e)
            {
                return e;
            }
        }

        /// <summary>
        /// Host compares case-insensitively, the same comparer GetHashCode uses, so equal proxies
        /// hash equal.
        /// </summary>
        public override bool Equals(object obj)
        {
            return obj is ProxyInfo other
                && string.Equals(this.Host, other.Host, StringComparison.OrdinalIgnoreCase)
                && this.Port == other.Port;
        }

        public override int GetHashCode()
        {
            // unchecked lets the arithmetic wrap instead of throwing in a checked context.
            return unchecked(((17 * 23) + StringComparer.OrdinalIgnoreCase.GetHashCode(this.Host)) * 23) + this.Port;
        }

        public override string ToString()
        {
            return $"{this.Host}:{this.Port}";
        }
    }
}
