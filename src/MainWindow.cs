using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Forms;
using Microsoft.Win32;

using HipEye;

namespace HipEye2
{
    /// <summary>
    /// The program's main window, which is never shown: it owns the tray icon and its menu and the
    /// call listener, and opens the camera, monitoring and settings windows.
    /// </summary>
    public class MainWindow : Window
    {
        const string RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";

        public static MainWindow Instance { get; private set; }

        /// <summary>The monitoring window's layout file, beside the settings file.</summary>
        public static readonly string SurveillanceDataPath = Path.Combine(Path.GetDirectoryName(SettingsData.DefaultPath), "SurveillanceLayout.xml");

        private SettingsData _settings;
        private NotifyIcon _notifyIcon;
        private CallListener _callListener;
        private MonitoringWindow _monitoringWindow;

        public MainWindow(SettingsData settings)
        {
            Instance = this;
            _settings = settings;

            _notifyIcon = new NotifyIcon();
            _notifyIcon.Icon = Properties.Resources.hipeye;
            _notifyIcon.Text = "HipEye2";
            _notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            _notifyIcon.DoubleClick += (sender, e) => ActiveWindows.FocusAll();
            _notifyIcon.Visible = true;
            UpdateMenu();

            // Devices announce calls to this port; the windows are opened on this window's thread.
            _callListener = new CallListener(IPAddress.Any, settings.callListenerPort);
            _callListener.RequestReceived += (sender, e) => Dispatcher.BeginInvoke(new Action(() => OnCallRequest(e)));
            try
            {
                _callListener.Start();
            }
            catch(SocketException)
            {
                System.Windows.MessageBox.Show("Calls can't be received: port " + settings.callListenerPort + " is in use.", "Network Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }

            if(settings.monitoringShowOnStartup)
                ShowMonitoringWindow();
        }

        /// <summary>
        /// A camera's address without ":port", as ActiveWindows keys its windows and menu items.
        /// </summary>
        private static string WindowId(string address)
        {
            return Regex.Replace(address, @":\d+", "");
        }

        /// <summary>
        /// Fills the tray menu: the cameras shown in the menu, checked while their window is open,
        /// then Monitoring, Settings, About and Exit.
        /// </summary>
        private void UpdateMenu()
        {
            ToolStripItemCollection items = _notifyIcon.ContextMenuStrip.Items;
            items.Clear();
            ActiveWindows.UnregisterAllMenuItems();

            for(int i = 0; i < _settings.NumberOfCameras; i++)
            {
                CameraSettings camera = _settings.cameras[i];
                if(string.IsNullOrEmpty(camera._address) || !camera._displayInMenu)
                    continue;

                string name = string.IsNullOrEmpty(camera._name) ? string.Format("Camera #{0:D2}", i + 1) : camera._name;
                ToolStripMenuItem item = new ToolStripMenuItem(name, null, (sender, e) => ShowCameraWindow(_settings, camera, null, null));
                item.Checked = ActiveWindows.GetWindow(camera._address) != null;
                ActiveWindows.RegisterMenuItem(WindowId(camera._address), item);
                items.Add(item);
            }

            if(items.Count > 0)
                items.Add(new ToolStripSeparator());
            items.Add("Monitoring", Properties.Resources.Show, (sender, e) => ShowMonitoringWindow());
            items.Add("Settings", Properties.Resources.Settings, (sender, e) => ShowSettingsWindow());
            items.Add("About", null, (sender, e) => new AboutWindow().ShowDialog());
            items.Add(new ToolStripSeparator());
            items.Add("Exit", Properties.Resources.Close, (sender, e) => Exit());
        }

        public void ShowSettingsWindow()
        {
            if(ActiveWindows.FocusSettingsWindow())
                return;

            SettingsWindow window = new SettingsWindow(_settings, OnSettingsChanged);
            ActiveWindows.RegisterSettingsWindow(window);
            window.Show();
        }

        public void ShowMonitoringWindow()
        {
            if(ActiveWindows.FocusMonitoringWindow())
                return;

            _monitoringWindow = new MonitoringWindow(_settings);
            ActiveWindows.RegisterMonitoringWindow(_monitoringWindow);
            _monitoringWindow.Show();
        }

        /// <summary>
        /// Called by the settings window after OK with changes.
        /// </summary>
        private void OnSettingsChanged()
        {
            UpdateMenu();

            using(RegistryKey key = Registry.CurrentUser.CreateSubKey(RUN_KEY))
            {
                if(_settings.runOnStartup)
                    key.SetValue("HipEye2", "\"" + System.Reflection.Assembly.GetEntryAssembly().Location + "\"");
                else
                    key.DeleteValue("HipEye2", false);
            }
        }

        /// <summary>
        /// Opens or focuses the camera's window. A call id gives the window the call and its banner.
        /// </summary>
        public static void ShowCameraWindow(SettingsData settings, CameraSettings camera, string token, string callId)
        {
            CameraWindow window = (CameraWindow)ActiveWindows.GetWindow(camera._address);
            if(window != null)
            {
                window.Focus();
                if(callId != null)
                    window.SetCallID(callId);
            }
            else
            {
                if(!settings.multipleCameraWindows)
                    ActiveWindows.CloseAll();

                window = new CameraWindow(settings, camera, camera._address);
                ActiveWindows.AddWindow(window, camera._address);
                window.Connect(token, callId);
            }

            if(callId != null)
                window.CallInProgress();
        }

        /// <summary>
        /// /call opens the calling camera's window; /hangup closes it, or removes its banner.
        /// </summary>
        private void OnCallRequest(CallRequestEventArgs e)
        {
            string address = e.Query["address"];
            if(e.Path == "/hangup")
            {
                ActiveWindows.CloseWindow(address);
                return;
            }

            // A camera that is not in the settings gets its window all the same, unsaved.
            CameraSettings camera = _settings.cameras.Find(c => !string.IsNullOrEmpty(c._address) && WindowId(c._address) == WindowId(address));
            if(camera == null)
                camera = new CameraSettings(address, null, false, null, null, false);
            if(e.Query["title"] != null)
                camera._title = e.Query["title"];
            if(e.Query["resolution"] != null)
                camera._cameraResolution = e.Query["resolution"];

            ShowCameraWindow(_settings, camera, e.Query["tok"], e.Query["session"]);
        }

        private void Exit()
        {
            _callListener.Stop();

            // Closing the windows writes their positions into the settings, and the monitoring
            // window saves its layout.
            ActiveWindows.CloseAll();
            if(ActiveWindows.IsMonitoringWindowOpen())
                _monitoringWindow.Close();

            _settings.Save();
            _notifyIcon.Dispose();
            System.Windows.Application.Current.Shutdown();
        }
    }
}
