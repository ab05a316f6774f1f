using System;
using System.Collections.Specialized;
using System.IO;
using System.Text;

namespace HipEye
{
    public delegate void MultipartResponseReadyEventHandler(object sender, MultipartResponseReadyEventArgs e);

    public class MultipartResponseReadyEventArgs : EventArgs
    {
        public MultipartResponseReadyEventArgs(NameValueCollection headers, Stream contentStream)
        {
            Headers = headers;
            ContentStream = contentStream;
        }

        /// <summary>The part's headers, looked up by name regardless of case.</summary>
        public NameValueCollection Headers { get; private set; }
        /// <summary>The part's body, positioned at its start.</summary>
        public Stream ContentStream { get; private set; }
    }

    /// <summary>
    /// Splits a multipart stream, given in chunks of any size, into its parts and raises
    /// ResponseReady once for each complete part, in order.
    /// </summary>
    public class MultipartParser
    {
        private static readonly byte[] HEADER_END = Encoding.ASCII.GetBytes("\r\n\r\n");

        private byte[] _delimiter;                          // "--" + boundary
        private MemoryStream _pending = new MemoryStream(); // data not yet part of a complete part

        public event MultipartResponseReadyEventHandler ResponseReady;

        public MultipartParser(string boundary)
        {
            _delimiter = Encoding.ASCII.GetBytes("--" + boundary);
        }

        public void ParseMultipartContent(byte[] data)
        {
            _pending.Write(data, 0, data.Length);
            byte[] buffer = _pending.ToArray();
            int position = 0;   // start of the first part not yet complete

            while(true)
            {
                int start = IndexOf(buffer, _delimiter, position);
                if(start < 0)
                    break;

                int headerStart = start + _delimiter.Length;
                int headerEnd = IndexOf(buffer, HEADER_END, headerStart);
                if(headerEnd < 0)
                    break;

                NameValueCollection headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
                foreach(string line in Encoding.ASCII.GetString(buffer, headerStart, headerEnd - headerStart).Split('\n'))
                {
                    int colon = line.IndexOf(':');
                    if(colon > 0)
                        headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
                }

                // The body ends after Content-Length bytes, or else before the next delimiter.
                int bodyStart = headerEnd + HEADER_END.Length;
                int bodyEnd;
                string contentLength = headers["Content-Length"];
                if(contentLength != null)
                {
                    bodyEnd = bodyStart + int.Parse(contentLength);
                    if(bodyEnd > buffer.Length)
                        break;
                }
                else
                {
                    bodyEnd = IndexOf(buffer, _delimiter, bodyStart);
                    if(bodyEnd < 0)
                        break;
                    bodyEnd -= 2;   // the CRLF before the delimiter
                }

                position = bodyEnd;
                if(ResponseReady != null)
                    ResponseReady(this, new MultipartResponseReadyEventArgs(headers, new MemoryStream(buffer, bodyStart, bodyEnd - bodyStart)));
            }

            _pending = new MemoryStream();
            _pending.Write(buffer, position, buffer.Length - position);
        }

        private static int IndexOf(byte[] buffer, byte[] pattern, int from)
        {
            for(int i = from; i <= buffer.Length - pattern.Length; i++)
            {
                int j = 0;
                while(j < pattern.Length && buffer[i + j] == pattern[j])
                    j++;
                if(j == pattern.Length)
                    return i;
            }
            return -1;
        }
    }
}
