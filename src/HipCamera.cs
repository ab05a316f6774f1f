using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Threading;
using System.Text.RegularExpressions;

using HipEye;

namespace HipEye2
{
    /// <summary>
    /// Wraps one streaming connection to a remote device: reads the multipart JPEG stream, hands
    /// each decoded frame to the callback on the dispatcher thread, and restarts the stream when
    /// the connection monitor sees no data.
    /// </summary>
    public class HipCamera
    {
		const int
			CONN_MONITOR_TICK		= 2000,
			CONN_MONITOR_TIMEOUT	= 5000;

        public delegate void ImageUpdatedCallback(Image image);
		private Image image;
        private Regex _regexContentType;
        private AsyncWebReader _asyncWebReader;
        private MultipartParser _multipartParser;
		private int _imageCounter;
        private ImageUpdatedCallback ImageUpdated;
		private Dispatcher _dispatcher;
		private object _tag;

		private System.Uri _uri;		// Current device IP address
		private string _token;			// Final camera access token otained from device web
		private CameraResolution _resolution;
		private bool _extCamera;
		private Credentials _credentials;
		
		// Used to monitor received data and raise alerts; reader threads write it while timer
		// threads read it.
		static ConcurrentDictionary<string,DateTime> __connMonitorDictionary = new ConcurrentDictionary<string,DateTime>();
		private Timer _connMonitorTimer;

		public Image Image { get { return image; } }
		public bool ConnectedTo(System.Uri uri)
		{
			return uri == _uri;
		}

        /// <param name="tag">This object will be attached to any bitmap created by this HipCamera object</param>
        public HipCamera(ImageUpdatedCallback imageUpdated, Dispatcher dispatcher, Credentials credentials, object tag = null)
        {
			_imageCounter = 0;

			_asyncWebReader = new AsyncWebReader();
            _asyncWebReader.DataReady += new AsyncWebReaderDataReadyEventHandler(DataReady);
			_asyncWebReader.NetworkError += new NetworkErrorEventHandler(NetworkError);

            _regexContentType = new Regex(@"(?<value>[-a-zA-Z0-9/]+)(?:;boundary=(?<boundary>[-a-zA-Z0-9]+))?");
			_tag = tag;
			_dispatcher = dispatcher;
			ImageUpdated = imageUpdated;
			_credentials = credentials;

			// One-shot timer; OnConnMonitorTimer re-arms it every tick, so the check runs about
			// every 2 seconds.
			_connMonitorTimer = new Timer(OnConnMonitorTimer, this, CONN_MONITOR_TICK, System.Threading.Timeout.Infinite);
        }

        #region AsyncWebReader events

        private void DataReady(object sender, AsyncWebReaderDataReadyEventArgs e)
        {
			// Any chunk, even one that is not a frame, counts as activity for the monitor. StopReceive
			// may clear _uri while a chunk is in flight, so it is read once.
			System.Uri uri = _uri;
			if(uri != null)
				__connMonitorDictionary[uri.Host] = DateTime.Now;

            // Offset 0 marks a new response, so the parser is rebuilt per connection and stale
            // boundary state is dropped.
            if (e.Offset == 0)
            {
                // First chunk

                // Extracting content type and multipart boundary
                Match contentTypeMatch = _regexContentType.Match(e.Response.ContentType);

                // Any other content type leaves the parser null, and later chunks of that response
                // are ignored.
                if (contentTypeMatch != null && contentTypeMatch.Result("${value}") == "multipart/x-mixed-replace")
                {
                    // Multipart stream detected
                    _multipartParser = new MultipartParser(contentTypeMatch.Result("${boundary}"));
                    _multipartParser.ResponseReady += new MultipartResponseReadyEventHandler(ResponseReady);
                }
                else
                {
                    // Not a multipart stream
                    _multipartParser = null;
                }
            }

            if (_multipartParser != null)
            {
                _multipartParser.ParseMultipartContent(e.Data);
            }
        }

		private void NetworkError(object sender, NetworkErrorCodes errorCode)
		{
			// A timeout is normal
			if (errorCode != NetworkErrorCodes.Timeout)
				VideoUnavailable();
		}

        #endregion
        #region MultipartParser events

        private void ResponseReady(object sender, MultipartResponseReadyEventArgs e)
        {
            try
            {
                // If this is a JPEG body, update a bitmap
                if (e.Headers["Content-Type"] == "image/jpeg")
                {
                    image = Image.FromStream(e.ContentStream);
					image.Tag = _tag;
					_dispatcher.Invoke(ImageUpdated, image);
					_imageCounter++;
                }
            }
            catch { }
        }

        #endregion

		/// <param name="uri">If not null, this is the URL we're connecting to. Otherwise the existing address will be used</param>
        public void UpdateStream(System.Uri uri, string token, CameraResolution resolution, bool extCamera, Credentials credentials)
        {
			_uri = uri;
			_resolution = resolution;
			_token = token;
			_extCamera = extCamera;
			
			// A null argument keeps the stored credentials, so a reconnect does not need them
			// again.
			if(credentials != null)
				_credentials = credentials; // More user friendly than having to re-input passwords

			// The fields are stored first, so a null uri still updates the settings but starts no
			// stream.
			if (uri == null)
				return;

            // Build the URL and connect to the remote device
            string relativeUrl;

			if(token != null)
			{
				relativeUrl = String.Format("/api/camera/snapshot?width={0}&height={1}&fps={2}&source={3}&tok={4}",
						resolution.w, resolution.h, resolution.f,
						(extCamera ? "external" : "internal"),
						token);
			}
			else
			{
				relativeUrl = String.Format("/api/camera/snapshot?width={0}&height={1}&fps={2}&source={3}",
						resolution.w, resolution.h, resolution.f,
						(extCamera ? "external" : "internal"));
			}

			StartReceive(new Uri(uri, relativeUrl));
        }

		/// <summary>
		/// Reuses the stored uri, token and source, so it needs an earlier UpdateStream with a
		/// non-null uri.
		/// </summary>
		public void UpdateStreamResolution(CameraResolution resolution)
		{
			_resolution = resolution;

			// Build the URL and connect to the remote device
			string relativeUrl;

			if(_token != null)
			{
				relativeUrl = String.Format("/api/camera/snapshot?width={0}&height={1}&fps={2}&source={3}&tok={4}",
						resolution.w, resolution.h, resolution.f,
						(_extCamera ? "external" : "internal"),
						_token);
			}
			else
			{
				relativeUrl = String.Format("/api/camera/snapshot?width={0}&height={1}&fps={2}&source={3}",
						resolution.w, resolution.h, resolution.f,
						(_extCamera ? "external" : "internal"));
			}

			StartReceive(new Uri(_uri, relativeUrl));
		}

		private void StartReceive(System.Uri uri)
		{
			// The host is registered before any data comes, so a device that never answers is
			// still reconnected by the monitor.
			__connMonitorDictionary.TryAdd(uri.Host, DateTime.Now);
			_asyncWebReader.Start(uri, _credentials.Username, _credentials.Password);
		}

		public void StopReceive()
		{
			// Clearing _uri stops the monitor from reconnecting this camera.
			_uri = null;
			_asyncWebReader.Stop();
		}

		public int ImageCounter { get { return _imageCounter; } }

		#region Connection monitor

		/// <summary>
		/// Display the NO VIDEO bitmap
		/// </summary>
		private void VideoUnavailable()
		{
			// The notice uses the current stream size, so it replaces a frame without changing its
			// dimensions.
			Bitmap bitmap = new Bitmap(_resolution.w, _resolution.h);

			// Indicate that there's trouble, maybe the connection to the remote device has crashed
			StringBuilder sb = new StringBuilder("Connection to the remote device failed.\r\n");
			System.Uri uri = _uri;
			if(uri != null)
				sb.AppendFormat("Device address: {0}:{1}\r\n", uri.Host, uri.Port);
			sb.Append("Trying to reconnect...");

			using(Graphics gr = Graphics.FromImage(bitmap))
			{
				using(Font font = new Font("Arial", 12f))
				{
					gr.DrawString(sb.ToString(), font, Brushes.White, new PointF(0, 40));
				}
			}

			bitmap.Tag = _tag;
			_dispatcher.Invoke(ImageUpdated, bitmap);
		}

		private static void OnConnMonitorTimer(object o)
		{
			HipCamera hipCamera = (o as HipCamera);
			// The timer is recreated before the check, so a slow reconnect below cannot stop later
			// ticks.
			hipCamera._connMonitorTimer.Dispose();
			hipCamera._connMonitorTimer = new Timer(OnConnMonitorTimer, hipCamera, CONN_MONITOR_TICK, System.Threading.Timeout.Infinite);

			// StopReceive may clear _uri on another thread during the check, so it is read once.
			System.Uri uri = hipCamera._uri;

			// This is the current device
			if(uri != null)
			{
				// And it is registered in the dictionary
				if(__connMonitorDictionary.ContainsKey(uri.Host))
				{
					// Elapsed time is bigger than timeout?
					if(DateTime.Now.Subtract(__connMonitorDictionary[uri.Host]).TotalMilliseconds > CONN_MONITOR_TIMEOUT)
					{
						// The timestamp is not reset, so a reconnect that gets no data repeats the
						// notice and reconnect on every tick.
						hipCamera.VideoUnavailable();

						// Try connect again
						hipCamera.UpdateStream(hipCamera._uri, hipCamera._token, hipCamera._resolution, hipCamera._extCamera, hipCamera._credentials);
					}
				}
			}
		}

		#endregion
	}
}
