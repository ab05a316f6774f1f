/*
 * Accepts TCP connections on a background thread and hands each one to a thread-pool worker, which
 * reads a single HTTP request line, reads past the headers, writes a short plain-text status
 * answer and closes the connection. Only a 200 answer then raises RequestReceived, with the path
 * and the decoded query, on that worker thread. Stop closes the listener, which unblocks the
 * accept loop and ends it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web;

namespace HipEye
{
    public delegate void CallRequestEventHandler(object sender, CallRequestEventArgs e);

    public class CallRequestEventArgs : EventArgs
    {
        public CallRequestEventArgs(string path, NameValueCollection query)
        {
            Path = path;
            Query = query;
        }

        /// <summary>"/call" or "/hangup"</summary>
        public string Path { get; private set; }
        public NameValueCollection Query { get; private set; }
    }

    /// <summary>
    /// Receives the call notifications that a device sends as HTTP GET requests:
    /// /call?address=A&amp;session=S&amp;tok=T[&amp;title=N][&amp;resolution=WxH] and /hangup?address=A.
    /// RequestReceived is raised on a worker thread for each accepted request.
    /// </summary>
    public class CallListener
    {
        private TcpListener _listener;

        public event CallRequestEventHandler RequestReceived;

        public CallListener(IPAddress address, int port)
        {
            _listener = new TcpListener(address, port);
        }

        public int Port { get { return ((IPEndPoint)_listener.LocalEndpoint).Port; } }

        public void Start()
        {
            _listener.Start();

            Thread thread = new Thread(Listen);
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            _listener.Stop();
        }

        private void Listen()
        {
            try
            {
                while(true)
                {
                    TcpClient client = _listener.AcceptTcpClient();
                    // Each connection is answered on its own pool thread, so a slow caller does
                    // not hold up the accept loop.
                    ThreadPool.QueueUserWorkItem(Answer, client);
                }
            }
            catch(SocketException)
            {
                // Stop ends the loop.
            }
        }

        private void Answer(object state)
        {
            try
            {
                using(TcpClient client = (TcpClient)state)
                using(StreamReader reader = new StreamReader(client.GetStream(), Encoding.ASCII))
                {
                    // A read that waits longer than 5 seconds throws an IOException, which the
                    // catch below swallows like a dropped connection.
                    client.ReceiveTimeout = 5000;

                    string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                    string line;
                    // Headers are read and discarded up to the blank line that ends them, or up to
                    // the end of the stream, where ReadLine returns null.
                    do
                    {
                        line = reader.ReadLine();
                    } while(!string.IsNullOrEmpty(line));

                    string target = (requestLine.Length > 1) ? requestLine[1] : "";
                    int q = target.IndexOf('?');
                    string path = (q < 0) ? target : target.Substring(0, q);
                    NameValueCollection query = HttpUtility.ParseQueryString((q < 0) ? "" : target.Substring(q + 1));

                    string status;
                    if(path != "/call" && path != "/hangup")
                        status = "404 Not Found";
                    else if(string.IsNullOrEmpty(query["address"]))
                        status = "400 Bad Request";
                    else
                        status = "200 OK";

                    byte[] answer = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/plain\r\nConnection: close\r\n\r\n" + status + "\r\n");
                    client.GetStream().Write(answer, 0, answer.Length);

                    // The answer is written before the event is raised, so the device gets its
                    // reply however long the handler takes.
                    if(status == "200 OK" && RequestReceived != null)
                        RequestReceived(this, new CallRequestEventArgs(path, query));
                }
            }
            catch(IOException)
            {
                // The caller went away.
            }
        }
    }
}
