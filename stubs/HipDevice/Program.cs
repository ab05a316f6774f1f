// Stand-in for the network door-intercom device with a camera, which is not here.
// It answers the requests that HipEye2 sends (camera stream, switches, hang-up, device search)
// on this machine only, with drawn frames instead of a camera. It is not the device's firmware.
using System;
using System.Collections.Specialized;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Web;

namespace HipDevice
{
    class Program
    {
        const int SEARCH_PORT = 8002;
        const string BOUNDARY = "hipframe";
        const string DESCRIPTION = "HipDevice stand-in";

        static X509Certificate2 certificate;
        static string user;
        static string password;
        static int port = 8443;

        static void Main(string[] args)
        {
            IPAddress address = IPAddress.Loopback;
            for(int i = 0; i + 1 < args.Length; i += 2)
            {
                switch(args[i])
                {
                    case "--address": address = IPAddress.Parse(args[i + 1]); break;
                    case "--port": port = int.Parse(args[i + 1]); break;
                    case "--user": user = args[i + 1]; break;
                    case "--password": password = args[i + 1]; break;
                    default: Console.Error.WriteLine("unknown option " + args[i]); return;
                }
            }

            certificate = new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.pfx"), "hipdevice");

            TcpListener listener = new TcpListener(address, port);
            listener.Start();
            UdpClient search = new UdpClient(new IPEndPoint(address, SEARCH_PORT));
            new Thread(() => AnswerSearches(search)) { IsBackground = true }.Start();
            Console.WriteLine("listening on https://{0}:{1}/ and udp {0}:{2}", address, port, SEARCH_PORT);

            while(true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        /// <summary>
        /// Answers each search datagram with the device's description and HTTPS port.
        /// </summary>
        static void AnswerSearches(UdpClient search)
        {
            while(true)
            {
                IPEndPoint from = null;
                try
                {
                    search.Receive(ref from);
                    byte[] answer = Encoding.ASCII.GetBytes("description=" + DESCRIPTION + "\r\nhttpPort=" + port + "\r\n");
                    search.Send(answer, answer.Length, from);
                    Console.WriteLine("search from {0}", from);
                }
                catch(SocketException) { }   // an unreachable asker
            }
        }

        static void Serve(TcpClient client)
        {
            try
            {
                using(client)
                using(SslStream stream = new SslStream(client.GetStream()))
                {
                    stream.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);

                    // Request line and headers
                    string target = ReadLine(stream).Split(' ')[1];
                    string given = null;
                    string line;
                    while((line = ReadLine(stream)) != "")
                    {
                        if(line.StartsWith("Authorization: Basic ", StringComparison.OrdinalIgnoreCase))
                            given = Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(21).Trim()));
                    }

                    string givenUser = (given == null) ? "-" : given.Split(':')[0];
                    Console.WriteLine("{0} {1}", target, givenUser);

                    if(user != null && given != user + ":" + password)
                    {
                        Write(stream, "HTTP/1.1 401 Unauthorized\r\nWWW-Authenticate: Basic realm=\"HipDevice\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                        return;
                    }

                    int q = target.IndexOf('?');
                    string path = (q < 0) ? target : target.Substring(0, q);
                    NameValueCollection query = HttpUtility.ParseQueryString((q < 0) ? "" : target.Substring(q + 1));

                    switch(path)
                    {
                        case "/api/camera/snapshot":
                            SendFrames(stream, query);
                            break;

                        case "/api/switch/ctrl":
                        case "/api/call/hangup":
                            string body = "{\"success\":true}";
                            Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: application/json\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n" + body);
                            break;

                        default:
                            Write(stream, "HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
                            break;
                    }
                }
            }
            catch(Exception)
            {
                // The client went away.
            }
        }

        /// <summary>
        /// Sends one JPEG part every 1/fps seconds until the client closes the connection.
        /// </summary>
        static void SendFrames(Stream stream, NameValueCollection query)
        {
            int width = int.Parse(query["width"]);
            int height = int.Parse(query["height"]);
            int fps = Math.Max(1, int.Parse(query["fps"]));
            string source = query["source"];

            Write(stream, "HTTP/1.1 200 OK\r\nContent-Type: multipart/x-mixed-replace;boundary=" + BOUNDARY + "\r\nConnection: close\r\n\r\n");

            for(int frame = 1; ; frame++)
            {
                byte[] jpeg;
                using(Bitmap bitmap = new Bitmap(width, height))
                {
                    using(Graphics graphics = Graphics.FromImage(bitmap))
                    using(Font font = new Font(FontFamily.GenericSansSerif, 10))
                    {
                        graphics.Clear(Color.DarkSlateGray);
                        graphics.DrawString(string.Format("{0}\n{1}x{2}\nframe {3}", source, width, height, frame), font, Brushes.White, 4, 4);
                    }

                    using(MemoryStream memory = new MemoryStream())
                    {
                        bitmap.Save(memory, ImageFormat.Jpeg);
                        jpeg = memory.ToArray();
                    }
                }

                Write(stream, "--" + BOUNDARY + "\r\nContent-Type: image/jpeg\r\nContent-Length: " + jpeg.Length + "\r\n\r\n");
                stream.Write(jpeg, 0, jpeg.Length);
                Write(stream, "\r\n");
                stream.Flush();

                Thread.Sleep(1000 / fps);
            }
        }

        static string ReadLine(Stream stream)
        {
            StringBuilder line = new StringBuilder();
            int b;
            while((b = stream.ReadByte()) >= 0 && b != '\n')
            {
                if(b != '\r')
                    line.Append((char)b);
            }
            return line.ToString();
        }

        static void Write(Stream stream, string text)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
