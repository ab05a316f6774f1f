/*
 * Shows one camera's live image stream through a HipCamera receiver and lets the user change
 * resolution, frame rate and zoom, toggle full screen and send HTTP switch or hang-up requests to
 * the device. Connect sets the device address, token and call id and starts the stream. Every
 * change to stream parameters goes through Reconnect, which drops the receiver, builds a new one
 * and calls Connect again, while UpdateWindow resizes the image frame and sets the title. Button
 * clicks build a list of request URIs that a BackgroundWorker sends, and its completion handler
 * reconnects after an external-camera toggle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Screen = System.Windows.Forms.Screen;

using HipEye;

namespace HipEye2
{
    public partial class CameraWindow : Window
    {
        private SettingsData          _settings;
        /// <summary>
        /// Held by reference: the position and external-camera flag written here change the
        /// caller's CameraSettings object.
        /// </summary>
        private CameraSettings        _cameraSettings;
        private string                _windowId;
        private Uri                   _deviceUri;
        private string                _token;
        private string                _callId;

        /// <summary>
        /// Set by the external-camera toggle button and consumed by the worker's completion
        /// handler, which reconnects once the requests are sent.
        /// </summary>
        private bool _changingCamera;

        /// <summary>
        /// True only after Connect received a non-empty token; ActiveWindows.CloseWindow uses it to
        /// choose between closing the window and just removing its labels.
        /// </summary>
        public bool OpenedByCall { get { return !string.IsNullOrEmpty(_token); } }

        private HipCamera hipCamera;

        private BackgroundWorker bwSendRequest = new BackgroundWorker();

        /// <summary>
        /// Lets the worker thread run SendWithReconnect on the UI thread through Dispatcher.Invoke.
        /// </summary>
        private delegate void SendWithReconnectDelegate(WebRequest req);

        public CameraWindow(SettingsData settings, CameraSettings cameraSettings, string windowId)
        {
            // Must run before InitializeWindow, which fills panels and menus defined in the XAML.
            InitializeComponent();

            _windowId       = windowId;
            _settings       = settings.ShallowCopy();
            _cameraSettings = cameraSettings;

            InitializeWindow();
            UpdateWindow();
            // Full screen is only offered for cameras reporting 1280x960, the same check
            // FullscreenMode makes.
            MenuItemFullscreen.IsEnabled = IsHiResCamera;

            // The receiver exists from construction, but no stream starts until Connect sets the
            // device URI.
            hipCamera = new HipCamera(ImageUpdated, Dispatcher, new Credentials(cameraSettings._userName, cameraSettings._password));

            bwSendRequest.DoWork += bwSendRequest_DoWork;
            bwSendRequest.RunWorkerCompleted += bwSendRequest_RunWorkerCompleted;

            this.PreviewKeyDown += HandleFullScreen;
        }

        private void InitializeWindow()
        {
            // Counts only buttons actually added, so with settings [None, unnamed, unnamed] the
            // default names are "Button 1" and "Button 2".
            int buttonCounter = 0;

            foreach(ButtonSettings setting in _settings.buttonSettings)
            {
                if(setting._function == (int)ButtonFunction.None)
                    continue;

                string name = (setting._name != "") ? setting._name : "Button " + (buttonCounter + 1);

                Button btn = new Button();
                btn.Click  += button_Click;
                btn.Margin = new Thickness(5);
                btn.Tag    = setting;
                btn.ToolTip = name;

                // A negative icon index gives a text button; otherwise the button shows only a
                // 16-unit-wide icon and the name appears only in the tooltip.
                if(setting._icon < 0)
                {
                    // No icon
                    btn.Content = name;
                }
                else
                {
                    // Icon only
                    System.Windows.Controls.Image img = new System.Windows.Controls.Image();
                    img.Source = ButtonIcons.GetIcon(setting._icon);
                    img.Width  = 16;

                    btn.Content = img;
                }

                CameraWindow_ButtonPanel.Children.Add(btn);

                buttonCounter++;
            }

            // Menu headers are matched as text against the current settings, e.g. 320 and 240
            // check "320x240", framerate 15 checks "15 fps" and zoom 2 checks "x 2"; a value with
            // no matching header leaves that menu unchecked.
            foreach(MenuItem item in ResolutionMenu.Items)
            {
                if((string)item.Header == (_settings.resolutionX + "x" + _settings.resolutionY))
                {
                    item.IsChecked = true;
                }
            }

            foreach(MenuItem item in FramerateMenu.Items)
            {
                if((string)item.Header == (_settings.framerate + " fps"))
                {
                    item.IsChecked = true;
                }
            }

            foreach(MenuItem item in ZoomMenu.Items)
            {
                if((string)item.Header == ("x " + _settings.zoom))
                {
                    item.IsChecked = true;
                }
            }
        }

        private void HandleFullScreen(object sender, KeyEventArgs e)
        {
            // F11 toggles both ways; Escape only leaves full screen.
            if(e.Key == Key.F11)
            {
                FullscreenMode();
            }
            else if (e.Key == Key.Escape && fullscreen)
            {
                FullscreenMode();
            }
        }

        public void Connect(string token = null, string callId = null)
        {
            // Switch and hang-up URIs are resolved against this base, so Connect must run before
            // any button request is built.
            _deviceUri = new Uri("https://" + _cameraSettings._address);
            _token     = token;
            _callId    = callId;

            // Connect is also the reconnect path, so Show and Focus run again on every Reconnect.
            Show();
            Focus();
            Topmost = _settings.stayOnTop;

            // The stream is updated first, then the window is sized to the resolution it was
            // started with.
            UpdateStream();
            UpdateWindow();
        }

        
        private void UpdateStream()
        {
            CameraResolution resolution = new CameraResolution(_settings.resolutionX, _settings.resolutionY, _settings.framerate);
            hipCamera.UpdateStream(_deviceUri, _token, resolution, _cameraSettings._extCamera, new Credentials(_cameraSettings._userName, _cameraSettings._password));
        }

        private void Reconnect()
        {
            // The old receiver is stopped before the replacement is created.
            hipCamera.StopReceive();
            hipCamera = new HipCamera(ImageUpdated, Dispatcher, new Credentials(_cameraSettings._userName, _cameraSettings._password));
            // Token and call id are kept, so a reconnect stays tied to the same call.
            Connect(_token, _callId);
        }
      
        private void UpdateWindow()
        {
            if(fullscreen)
            {
                cameraWindow.WindowStyle = WindowStyle.None;
                // The window centre picks which monitor to fill, so on a multi-monitor setup full
                // screen uses the screen the window is mostly on. Width and Height are not set
                // while SizeToContent sizes the window, so the actual size gives the centre.
                Point pnt = this.PointToScreen(new Point(cameraWindow.ActualWidth / 2, cameraWindow.ActualHeight / 2));
                // the current screen
                Screen scr = Screen.FromPoint(new System.Drawing.Point((int)pnt.X, (int)pnt.Y));
                // WorkingArea is in device pixels; the transform's inverse turns it into WPF
                // units, as in SetWindowPosition.
                Matrix m = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;

                Left = scr.WorkingArea.Left / m.M11;
                Top = scr.WorkingArea.Top / m.M22;
                // Example: at 150% scaling M11 is 1.5, so a 1920-pixel-wide working area gives a
                // 1280-unit-wide frame.
                CameraWindow_ImageFrame.Width = scr.WorkingArea.Width / m.M11;
                // The button row stays visible below the image, so its height is taken off the
                // frame.
                CameraWindow_ImageFrame.Height = scr.WorkingArea.Height / m.M22 - Row_ButtonPanel.ActualHeight;
            }
            else
            {
                cameraWindow.WindowStyle = WindowStyle.SingleBorderWindow;
                // Example: 320x240 at zoom 2 gives a 640x480 frame.
                CameraWindow_ImageFrame.Width = _settings.resolutionX * _settings.zoom;
                CameraWindow_ImageFrame.Height = _settings.resolutionY * _settings.zoom;
            }
            // The title falls back from the camera title to its name to "Camera", then adds the
            // stream size, e.g. "Camera (320x240)".
            cameraWindow.Title = ((!string.IsNullOrEmpty(_cameraSettings._title)) ? _cameraSettings._title : string.IsNullOrEmpty(_cameraSettings._name) ? "Camera" : _cameraSettings._name) + " (" + _settings.resolutionX + "x" + _settings.resolutionY + ")";
        }

        
        private void SetWindowPosition()
        {
            System.Drawing.Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;
            Matrix m = PresentationSource.FromVisual(this).CompositionTarget.TransformToDevice;
            double dx = 1d / m.M11;
            double dy = 1d / m.M22;
            // Screen bounds are converted to WPF units with the same device transform used in full
            // screen.
            double screenWidth = screenArea.Right * dx;
            double screenHeight = screenArea.Bottom * dy;

            if(!fullscreen)
            {
                // A negative saved coordinate means no position yet, and the window goes to the
                // bottom right of the primary working area with a 10-unit margin. For example,
                // 1280 wide minus a 660-wide window minus 10 gives left 610.
                if(_cameraSettings._left < 0 || _cameraSettings._top < 0)
                {
                    // Window position: bottom right corner
                    _cameraSettings._left = screenWidth - this.ActualWidth - 10;
                    _cameraSettings._top  = screenHeight - this.ActualHeight - 10;
                }

                // The following twice for correct positioning
                LocationChangedLock = true;
                Left = _cameraSettings._left;
                LocationChangedLock = true;
                Top  = _cameraSettings._top;
            }
        }

        private bool IsWindowOutOfScreen()
        {
            System.Drawing.Rectangle screenArea = Screen.PrimaryScreen.WorkingArea;

            double windowRight  = Left + this.ActualWidth;
            double windowBottom = Top + this.ActualHeight;

            // Only the right and bottom edges are compared, and only against the primary screen's
            // working area.
            if(windowRight > screenArea.Right || windowBottom > screenArea.Bottom)
                return true;
            else
                return false;
        }

        private void CameraWindow_OnClose(object sender, EventArgs e)
        {
            // The stream is stopped and the worker released before unregistering, which also
            // unchecks the tray entry.
            hipCamera.StopReceive();
            bwSendRequest.Dispose();
            // A camera toggle still waiting for the worker must not reconnect the closed window.
            _changingCamera = false;

            ActiveWindows.RemoveWindow(_windowId);
        }

        public void ImageUpdated(System.Drawing.Image image)
        {
            // Each frame replaces the image source; the clipboard menu copies whichever frame is
            // showing.
            CameraWindow_Image.Source = ImageConverter.ConvertImageToBitmapImage(image);
        }

        public void RemoveFrame()
        {
            // Labels are collected first because removing them inside the first loop would change
            // Children while it is being enumerated. Every Label in the frame is removed, not only
            // call banners.
            List<Label> frameLabels = new List<Label>();

            // remove all existing 'call in progress' labels
            foreach(UIElement feLabelUI in CameraWindow_ImageFrame.Children)
            {
                // search for Label-Elements
                Label lbl = feLabelUI as Label;

                if(lbl != null)
                {
                    frameLabels.Add(lbl);
                }
            }

            // remove Labels from ImageFrame
            foreach(Label lbl in frameLabels)
            {
                CameraWindow_ImageFrame.Children.Remove(lbl);
            }
        }

        public void CallInProgress()
        {
            // Each call adds another banner on top; RemoveFrame takes them all away.
            Label callInfoLabel = new Label();
            callInfoLabel.Content = "Call in progress";
            callInfoLabel.HorizontalContentAlignment = HorizontalAlignment.Center;
            callInfoLabel.HorizontalAlignment = HorizontalAlignment.Center;
            callInfoLabel.VerticalAlignment = VerticalAlignment.Center;
            callInfoLabel.Foreground = new SolidColorBrush(Colors.Red);
            callInfoLabel.FontSize = 20;
            callInfoLabel.BorderBrush = new SolidColorBrush(Colors.Yellow);
            callInfoLabel.BorderThickness = new Thickness(3);
            // The banner is sized to the image frame as currently set, so it does not follow later
            // zoom or resolution changes.
            callInfoLabel.Width = CameraWindow_ImageFrame.Width;
            callInfoLabel.Height = CameraWindow_ImageFrame.Height;

            CameraWindow_ImageFrame.Children.Add(callInfoLabel);
        }

        internal void SetCallID(string callId)
        {
            // Only stored; it is used when a hang-up request is built and passed along on the next
            // Reconnect.
            _callId = callId;
        }

        private void MenuItemCopyToClipboard_Click(object sender, RoutedEventArgs e)
        {
            // Before the first frame the Source is still null, and there is nothing to copy.
            if(CameraWindow_Image.Source != null)
                Clipboard.SetImage((BitmapSource)CameraWindow_Image.Source);
        }

        private void MenuItemCloseWindow_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void MenuItemFramerate_Click(object sender, RoutedEventArgs e)
        {
            // The Tag holds the number as text; a non-numeric tag makes Convert.ToInt32 throw.
            string fr = (string)((MenuItem)sender).Tag;
            _settings.framerate = Convert.ToInt32(fr);
            CheckMenuItem((MenuItem)sender);
            UpdateWindow();
            // Frame rate is a stream parameter, so the stream is rebuilt.
            Reconnect();
        }

        private void MenuItemZoom_Click(object sender, RoutedEventArgs e)
        {
            string z = (string)((MenuItem)sender).Tag;
            _settings.zoom = Convert.ToInt32(z);
            CheckMenuItem((MenuItem)sender);
            // Zoom only scales the frame, so no reconnect is needed.
            UpdateWindow();
        }

        private void MenuItemResolution_Click(object sender, RoutedEventArgs e)
        {
            // The defaults double as the fallback: an unrecognised tag gives 160x120, while the
            // clicked item is still checked.
            int res_x = 160;
            int res_y = 120;
            switch((string)((MenuItem)sender).Tag)
            {
                case "160x120":
                    res_x = 160;
                    res_y = 120;
                    break;

                case "320x240":
                    res_x = 320;
                    res_y = 240;
                    break;

                case "352x288":
                    res_x = 352;
                    res_y = 288;
                    break;

                case "640x480":
                    res_x = 640;
                    res_y = 480;
                    break;

                default:
                    break;
            }

            _settings.resolutionX = res_x;
            _settings.resolutionY = res_y;

            CheckMenuItem((MenuItem)sender);
            UpdateWindow();
            Reconnect();
        }

        private void button_Click(object sender, RoutedEventArgs e)
        {
            // Each button's Tag holds the ButtonSettings it was built from in InitializeWindow.
            ButtonSettings bs = (ButtonSettings)((Button)sender).Tag;
            int    f = bs._function;
            List<Uri> requestUri = new List<Uri>();

            switch(f)
            {
                case (int)ButtonFunction.Switch_1:
                    requestUri.Add(RequestUri_Switch(1));
                    break;

                case (int)ButtonFunction.Switch_2:
                    requestUri.Add(RequestUri_Switch(2));
                    break;

                case (int)ButtonFunction.Switch_3:
                    requestUri.Add(RequestUri_Switch(3));
                    break;

                case (int)ButtonFunction.Switch_4:
                    requestUri.Add(RequestUri_Switch(4));
                    break;

                case (int)ButtonFunction.Toggle_External_Camera:

                    // The toggle sends nothing itself; the flag makes the worker's completion
                    // handler reconnect with the new camera choice.
                    _cameraSettings._extCamera = !_cameraSettings._extCamera;
                    _changingCamera = true;
                    
                    break;

                default:
                    break;
            }

            // hang up call if button is associated with that action
            if (bs._hangup)
            {
                // Without a call id this adds null, which the worker skips.
                requestUri.Add(RequestUri_Hangup());
            }

            // While a previous batch is still running, the new list is dropped. A toggle made then
            // still reconnects when that batch completes, because the completion handler reads the
            // flag.
            if (!bwSendRequest.IsBusy)
            {
                bwSendRequest.RunWorkerAsync(requestUri);
            }
        }

        #region Fullscreen mode

        /// <summary>
        /// Set before a programmatic move so the next LocationChanged does not save it as the
        /// user's position.
        /// </summary>
        private bool             LocationChangedLock;

        /// <summary>
        /// Stream resolution in use before entering full screen, restored on exit.
        /// </summary>
        private int              resolutionX;
        private int              resolutionY;
        private bool             fullscreen = false;
        /// <summary>
        /// Window position saved on entering full screen and restored on exit.
        /// </summary>
        private double           oldLeft;
        private double           oldTop;

        private void cameraWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Every size change, including those caused by zoom or resolution changes, re-applies
            // the saved position.
            SetWindowPosition();
        }
       
        private void cameraWindow_LocationChanged(object sender, EventArgs e)
        {
            // In full screen, a move re-fits the window to whichever screen its centre is now on.
            if(fullscreen)
            {
                UpdateWindow();
            }

            if(LocationChangedLock)
            {
                LocationChangedLock = false;
                return;
            }

            CameraWindow window = (CameraWindow)sender;

            // Outside locked moves, the position goes into the shared camera settings, which
            // SetWindowPosition reuses.
            window._cameraSettings._top = window.Top;
            window._cameraSettings._left = window.Left;
        }

        private void cameraWindow_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            FullscreenMode();
        }

        private void MenuItemFullscreen_Click(object sender, RoutedEventArgs e)
        {
            FullscreenMode();
        }

        private bool IsHiResCamera
        {
            // A plain string comparison with the camera's reported resolution.
            get { return (_cameraSettings._cameraResolution == "1280x960"); }
        }

        private void FullscreenMode()
        {
            if(!IsHiResCamera)
            {
                // HiRes not supported...
                return;
            }

            if(fullscreen)
            {
                // The flag is switched before Reconnect because Connect calls UpdateWindow, which
                // chooses its layout from it.
                fullscreen = false;
                MenuItemFullscreen.Header = "Full screen mode";

                // Reset video resolution
                _settings.resolutionX = resolutionX;
                _settings.resolutionY = resolutionY;

                Reconnect();

                // Reset window position
                Left = oldLeft;
                Top = oldTop;
            }
            else
            {
                fullscreen = true;
                MenuItemFullscreen.Header = "Exit full screen mode";
                // Example: a 320x240 stream is saved here, replaced by 1280x960, and put back on
                // exit.
                resolutionX = _settings.resolutionX;
                resolutionY = _settings.resolutionY;

                // Set to 1280x960
                _settings.resolutionX = 1280;
                _settings.resolutionY = 960;

                // Save window position
                oldLeft = _cameraSettings._left;
                oldTop = _cameraSettings._top;

                Reconnect();
            }
            
        }

        #endregion

        #region Control Switch and Anwserbot

        private void bwSendRequest_DoWork(object sender, DoWorkEventArgs e)
        {
            List<Uri> requestUrl = (List<Uri>)e.Argument;
            
            foreach(Uri uri in requestUrl)
            {
                if(uri != null)
                {
                    WebRequest req = WebRequest.Create(uri);
                    // Each request uses the camera's user name and password and gives up after 5
                    // seconds.
                    req.Credentials = new NetworkCredential(_cameraSettings._userName, _cameraSettings._password);
                    req.Timeout = 5000;

                    // With the monitoring window open, the request runs on the UI thread with the
                    // stream stopped and restarted around it. Otherwise it is sent straight from
                    // the worker thread.
                    if(ActiveWindows.IsMonitoringWindowOpen())
                    {
                        Dispatcher.Invoke(new SendWithReconnectDelegate(this.SendWithReconnect), new object[] { req });
                    }
                    else
                    {
                        SendRequest(req);
                    }
                }
            }
        }

        private void bwSendRequest_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (_changingCamera)
            {
                _changingCamera = false;
                Reconnect();
            }
        }

        private void SendRequest(WebRequest req)
        {
            try
            {
                // A connection failure shows a message box, and the caller's loop goes on with the
                // next URI.
                req.GetResponse();
            }
            catch (WebException)
            {
                MessageBox.Show("Failed to send request. Unable to connect to the remote server.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            finally
            {
                req.Abort();
            }
        }

        private void SendWithReconnect(WebRequest req)
        {
            try
            {
                // The receiver is stopped before the request and a new one is built afterwards, as
                // in Reconnect. SendRequest already handles WebException, so the catch below
                // covers other errors, such as those from reconnecting.
                hipCamera.StopReceive();

                SendRequest(req);

                hipCamera = new HipCamera(ImageUpdated, Dispatcher, new Credentials(_cameraSettings._userName, _cameraSettings._password));
                Connect(_token, _callId);
            }
            catch (Exception)
            {
                MessageBox.Show("Unable to connect to the remote server.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
        }

        private Uri RequestUri_Switch(int id)
        {
            // Example: switch 2 with token abc gives
            // "/api/switch/ctrl?switch=2&action=on&tok=abc". The leading slash makes it replace
            // any path in the device URI.
            string action = "/api/switch/ctrl?switch=" + id + "&action=on";

            if(_token != null)
            {
                action = action + "&tok=" + _token;
            }

            return new Uri(_deviceUri, action);
        }

        private Uri RequestUri_Hangup()
        {
            // No call id means there is nothing to hang up; the worker skips the null.
            if(_callId == null)
            {
                return null;
            }

            string action = "/api/call/hangup?session=" + _callId;

            if(_token != null)
            {
                action = action + "&tok=" + _token;
            }

            return new Uri(_deviceUri, action);
        }

        private void CheckMenuItem(MenuItem item)
        {
            // Radio-style check: the parent must be a MenuItem whose children are all MenuItems,
            // or the casts throw.
            MenuItem parent = (MenuItem)item.Parent;

            foreach(MenuItem mi in parent.Items)
            {
                mi.IsChecked = false;
            }

            item.IsChecked = true;
        }

        #endregion
    }
}
