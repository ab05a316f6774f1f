using System;
using System.IO;
using System.Net;
using System.Threading;

namespace HipEye
{
    public enum NetworkErrorCodes
    {
        Timeout,            // no answer in time
        ConnectionFailed,   // connection refused, failed or broken
        Unauthorized,       // credentials rejected
        ErrorResponse       // any other error answer
    }

    public delegate void NetworkErrorEventHandler(object sender, NetworkErrorCodes errorCode);
    public delegate void AsyncWebReaderDataReadyEventHandler(object sender, AsyncWebReaderDataReadyEventArgs e);

    public class AsyncWebReaderDataReadyEventArgs : EventArgs
    {
        public AsyncWebReaderDataReadyEventArgs(long offset, WebResponse response, byte[] data)
        {
            Offset = offset;
            Response = response;
            Data = data;
        }

        /// <summary>Position of this chunk in the answer; 0 for its first chunk.</summary>
        public long Offset { get; private set; }
        public WebResponse Response { get; private set; }
        public byte[] Data { get; private set; }
    }

    /// <summary>
    /// Sends one GET request at a time and reads its answer on a background thread, raising
    /// DataReady for each chunk read and NetworkError when the request fails.
    /// </summary>
    public class AsyncWebReader
    {
        const int BUFFER_SIZE = 16384;

        private HttpWebRequest _request;   // the running request; null when stopped

        public event AsyncWebReaderDataReadyEventHandler DataReady;
        public event NetworkErrorEventHandler NetworkError;

        static AsyncWebReader()
        {
            // Devices use a self-signed certificate. This also covers the switch and hang-up
            // requests that the camera window sends.
            ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// Replaces the running request, if any, by a GET of uri.
        /// </summary>
        public void Start(Uri uri, string username, string password)
        {
            Stop();

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(uri);
            request.Credentials = new NetworkCredential(username, password);

            lock(this)
            {
                _request = request;
            }

            Thread thread = new Thread(() => Read(request));
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            HttpWebRequest request;

            lock(this)
            {
                request = _request;
                _request = null;
            }

            if(request != null)
                request.Abort();
        }

        private bool IsRunning(HttpWebRequest request)
        {
            lock(this)
            {
                return request == _request;
            }
        }

        private void Read(HttpWebRequest request)
        {
            try
            {
                using(WebResponse response = request.GetResponse())
                using(Stream stream = response.GetResponseStream())
                {
                    byte[] buffer = new byte[BUFFER_SIZE];
                    long offset = 0;
                    int count;

                    while((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        byte[] data = new byte[count];
                        Array.Copy(buffer, data, count);

                        // A stopped or replaced request raises nothing more.
                        if(!IsRunning(request))
                            return;

                        if(DataReady != null)
                            DataReady(this, new AsyncWebReaderDataReadyEventArgs(offset, response, data));

                        offset += count;
                    }
                }
            }
            catch(Exception ex)
            {
                if(IsRunning(request) && NetworkError != null)
                    NetworkError(this, GetErrorCode(ex));
            }
        }

        private static NetworkErrorCodes GetErrorCode(Exception ex)
        {
            WebException webException = ex as WebException;
            if(webException == null)
                return NetworkErrorCodes.ConnectionFailed;

            switch(webException.Status)
            {
                case WebExceptionStatus.Timeout:
                    return NetworkErrorCodes.Timeout;

                case WebExceptionStatus.ProtocolError:
                    HttpWebResponse response = webException.Response as HttpWebResponse;
                    if(response != null && response.StatusCode == HttpStatusCode.Unauthorized)
                        return NetworkErrorCodes.Unauthorized;
                    return NetworkErrorCodes.ErrorResponse;

                default:
                    return NetworkErrorCodes.ConnectionFailed;
            }
        }
    }
}
