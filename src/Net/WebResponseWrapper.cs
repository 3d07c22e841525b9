/*
 * Holds a finished response in memory: body bytes, a header dictionary copied from
 * WebHeaderCollection, and the encoding used to turn the body into text.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;

namespace CefSharpShared.Net
{
    public class WebResponseWrapper
    {
        private Dictionary<string, string> _Headers;
        private byte[] _Body;
        private readonly Encoding ResponseEncoding;

        public Dictionary<string, string> Headers
        {
            get { return this._Headers; }
        }

        public byte[] BodyBytes
        {
            get { return this._Body; }
        }

        public string BodyText
        {
            get { return GetResponseText(); }
        }

        /// <summary>
        /// The dictionary uses the default case-sensitive comparer, so lookups must match the
        /// header name's case; a header sent several times arrives as one comma-joined value.
        /// </summary>
        public WebResponseWrapper(byte[] body, WebHeaderCollection headers, Encoding responseEncoding)
        {
            this._Body = body;
            this._Headers = new Dictionary<string, string>();
            this.ResponseEncoding = responseEncoding;

            foreach (string k in headers.AllKeys)
            {
                Headers[k] = headers[k];
            }
        }

        /// <summary>
        /// Decodes anew on every BodyText read; nothing is cached.
        /// </summary>
        private string GetResponseText()
        {
            return this.ResponseEncoding.GetString(this.BodyBytes);
        }
    }
}
