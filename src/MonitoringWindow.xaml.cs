using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace HipEye2
{
    /// <summary>
    /// MonitoringWindow displays a configurable set of cameras
    /// </summary>
    public partial class MonitoringWindow : Window
    {
        private class IndexPair
        {
            public int _x;
            public int _y;
            public IndexPair(int x, int y)
            {
                _x = x;
                _y = y;
            }
        }

        // Holds an ordered pair
        private class Pair
        {
            public object _a;
            public object _b;
            public Pair(object a, object b)
            {
                _a = a;
                _b = b;
            }
        }

        private Size _slotSize;
        int _numColumns; // Number of columns in the grid
        int _numRows; // Number of rows in the grid

        /// <summary> Cameras contained in the grid</summary>
        HipCamera[,] _hipCameras;
        /// <summary> Images of the cameras </summary>
        Image[,] _images;
        /// <summary> Labels in empty slots </summary>
        Label[,] _labels;
        /// <summary> Titles showing camera names </summary>
        Label[,] _titles;

        /// <summary> User settings </summary>
        SettingsData _settings;
        /// <summary> Layout of the grid </summary>
        SurveillanceLayout _layout;
        /// <summary> Reduces the slot resolution to a valid - avoids ugly display issues </summary>
        ResolutionValidator _resValidator;




		public MonitoringWindow(SettingsData settings)
		{
			InitializeComponent();
            _settings = settings;
			_numColumns = settings.monitoringSlotsX;
			_numRows = settings.monitoringSlotsY;
            _hipCameras = new HipCamera[_numColumns, _numRows];
            _images = new Image[_numColumns, _numRows];
            _labels = new Label[_numColumns, _numRows];
            _titles = new Label[_numColumns, _numRows];

            _layout = SurveillanceLayout.Load(MainWindow.SurveillanceDataPath, _numColumns, _numRows);

            Topmost = _settings.stayOnTop;

            /* Set the position of the window upon first opening and in scenarios where 
             * the saved position is not within bounds for the current screen*/
            if(_settings.monitoringPositionY <=0 || _settings.monitoringPositionY > SystemParameters.VirtualScreenHeight)
            {
                this.Top = (_settings.monitoringPositionY = 50);
            }
            else
            {
                this.Top = _settings.monitoringPositionY;
            }

            if (_settings.monitoringPositionX <= 0 || _settings.monitoringPositionX > SystemParameters.VirtualScreenWidth)
            {
                this.Left = (_settings.monitoringPositionX = 50);
            }
            else
            {
                this.Left = _settings.monitoringPositionX;
            }
            
            _resValidator = new ResolutionValidator();
            _slotSize = _resValidator.GetValidResolution(_settings.slotResolutionX, _settings.slotResolutionY);

            /* This call adds cameras to the window and initializes the UI elements */
            Initialize();
        }

        /// <summary>
        /// Creates all UI elements
        /// </summary>
        private void Initialize()
        {
            // When maximized, the size comes from the screen, so the saved slot resolution is
            // applied only to a normal window.
            if (!_settings.monitoringIsMaximazed)
            {
                this.Width = _numColumns * _settings.slotResolutionX;
                this.Height = _numRows * _settings.slotResolutionY;
            }

            for (int x = 0; x < _numColumns; ++x)
            {
                ColumnDefinition col = new ColumnDefinition();
                MonitoringWindow_Grid.ColumnDefinitions.Add(col);
            }

            for (int y = 0; y < _numRows; ++y)
            {
                RowDefinition row = new RowDefinition();
                MonitoringWindow_Grid.RowDefinitions.Add(row);
            }

            // Create an empty image
            int pixelWidth = (int)_slotSize.Width;
            int pixelHeight = (int)_slotSize.Height;
            // Indexed8 uses one byte per pixel, so the stride equals the width, e.g. 320 wide
            // gives 320 bytes per row and 320*240 bytes in total.
            int stride = pixelWidth;
            byte[] pixels = new byte[pixelHeight * stride];
            BitmapSource emptyImage = BitmapSource.Create(pixelWidth, pixelHeight, 96d, 96d, PixelFormats.Indexed8, BitmapPalettes.Gray256, pixels, stride);

            for (int y = 0; y < _numRows; ++y)
            {
                for (int x = 0; x < _numColumns; ++x)
                {
                   
                    Image image = new Image();
                    Label label = new Label();
                    _images[x,y] = image;
                    _labels[x,y] = label;

                    // Each element carries its own slot indices so the shared click handlers know
                    // which slot was clicked.
                    image.Tag = new IndexPair(x, y);
                    // Images get the full menu (watch, copy, remove); empty-slot labels get only
                    // the camera list and settings entry.
                    image.ContextMenu = CreateContextMenu(image.Tag, true);

                    image.Margin = new Thickness(2);

                    image.Stretch = Stretch.Fill;

                    label.Content = "Slot " + XY2Index(x, y) + "\n\nRight click to add a camera";
                    label.VerticalContentAlignment = System.Windows.VerticalAlignment.Top;
                    label.HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left;
                    label.Tag = new IndexPair(x, y);
                    label.ContextMenu = CreateContextMenu(label.Tag, false);

                    label.Margin = new Thickness(2);
                    label.Background = new SolidColorBrush(System.Windows.Media.Colors.DarkGray);

                    // One blank bitmap is shared by all slots until each camera delivers its first
                    // frame.
                    image.Source = emptyImage;

                    Grid.SetColumn(label, x);
                    Grid.SetRow(label, y);
                    Grid.SetColumn(image, x);
                    Grid.SetRow(image, y);
                    // Only the placeholder labels are added now; images join the grid when a
                    // camera is assigned.
                    MonitoringWindow_Grid.Children.Add(label);
                }
            }

            for (int y = 0; y < _numRows; ++y)
            {
                for (int x = 0; x < _numColumns; ++x)
                {
                    int camIndex = _layout.GetSlot(x, y);
                    if (camIndex != _layout.SLOT_EMPTY)
                        AddCamera(x, y, camIndex);
                }
            }
        }

        /// <summary>
        /// Returns a copy of an icon resource
        /// </summary>
        /// <returns>Copy of the icon</returns>
        private Image GetIcon(string resource)
        {
            Image icon = (Image)this.FindResource(resource);
            return new Image()
            {
                Source = icon.Source,
                Width = icon.Width,
                Height = icon.Height
            };
        }

        /// <summary>
        /// Creates a context menu
        /// </summary>
        /// <param name="tag">Tag of image that was selected when rightclicking</param>
        /// <param name="slotActive">If true, image has been selected when rightclicking. Display the context menu for a specific image.</param>
        private ContextMenu CreateContextMenu(object tag, bool slotActive)
        {
            ContextMenu menu = new ContextMenu();
            ItemCollection menuItems;
            if (slotActive)
            {
                MenuItem select = new MenuItem();
                select.Header = "Select";
                select.Icon = GetIcon("rImageCamera");

                MenuItem watch = new MenuItem();
                watch.Header = "Watch this camera";
                watch.Tag = tag;
                watch.Icon = GetIcon("rImageWatch");
                watch.Click += new RoutedEventHandler(MonitoringWindow_Click_WatchCamera);

                MenuItem removeCamera = new MenuItem();
                removeCamera.Header = "None";
                removeCamera.Tag = tag;
                removeCamera.Icon = GetIcon("rImageClose");
                removeCamera.Click += new RoutedEventHandler(MonitoringWindow_Click_RemoveCamera);

                MenuItem copyImageToClipboard = new MenuItem();
                copyImageToClipboard.Header = "Copy to clipboard";
                copyImageToClipboard.Tag = tag;
                copyImageToClipboard.Icon = GetIcon("rImageClipboard");
                copyImageToClipboard.Click += new RoutedEventHandler(MonitoringWindow_Click_CopyToClipboard);

                menu.Items.Add(select);
                menu.Items.Add(new Separator());
                menu.Items.Add(watch);
                menu.Items.Add(new Separator());
                menu.Items.Add(copyImageToClipboard);

                // Camera entries and the settings entry go into the Select submenu for images, but
                // directly into the top-level menu for empty-slot labels.
                menuItems = select.Items;
                menuItems.Add(removeCamera);
            }
            else
            {
                menuItems = menu.Items;
            }

            /* Add cameras to context menu */
            for (int i = 0; i < _settings.NumberOfCameras; ++i)
            {
                CameraSettings camSettings = _settings.cameras[i];
                // Do not display empty camera entries
                if (camSettings._address == null || camSettings._address == "")
                    continue;

                string cameraName = camSettings._name;
                if (cameraName == null || cameraName == "")
                    cameraName = string.Format("Camera #{0:D2}", i + 1);
                cameraName = "Show " + cameraName;

                MenuItem menuItem = new MenuItem();
                menuItem.Header = cameraName;
                menuItem.Click += new RoutedEventHandler(MonitoringWindow_Click_Camera);
                // The Pair holds the camera's settings index and the slot tag, which
                // MonitoringWindow_Click_Camera unpacks in that order.
                menuItem.Tag = new Pair(i, tag);

                menuItems.Add(menuItem);
            }

            MenuItem settings = new MenuItem();
            settings.Header = "Configure remote cameras";
            settings.Tag = tag;
            settings.Click += new RoutedEventHandler(MonitoringWindow_Click_Settings);

            // Display separator if necessary
            if (menu.Items.Count != 0)
                menuItems.Add(new Separator());
            menuItems.Add(settings);

            return menu;
        }

        /// <summary>
        /// Frees all resources
        /// </summary>
        private void Release()
        {
            foreach (HipCamera cam in _hipCameras)
            {
                if (cam != null)
                    cam.StopReceive();
            } 
        }

        /// <summary>
        /// Adds a camera to the specified camera slot.
        /// </summary>
        /// <param name="x"> x index of the target slot in the grid. </param>
        /// <param name="y"> y index of the target slot in the grid</param>
        /// <param name="camIndex"> index of the camera entry in the settings. </param>
        private void AddCamera(int x, int y, int camIndex)
        {
            // Layout files may reference camera indices that no longer exist in settings; such
            // entries are ignored rather than throwing.
            if (camIndex >= _settings.NumberOfCameras || camIndex < 0)
                return;

            // Do not add empty camera entries
            if (_settings.cameras[camIndex]._address == null || _settings.cameras[camIndex]._address == "")
                return;

            /* Keep track of slot content between sessions */
            _layout.SetSlot(x, y, camIndex);

            Uri uri = new Uri("https://" + _settings.cameras[camIndex]._address);
            string cameraName = _settings.cameras[camIndex]._name;
            if (cameraName == null || cameraName == "")
                cameraName = string.Format("Camera #{0:D2}", camIndex + 1);

            AddCamera(x, y, uri, cameraName, _settings.cameras[camIndex]._extCamera, _settings.cameras[camIndex]._userName, _settings.cameras[camIndex]._password);
        }

        /// <summary>
        /// Adds a camera to the specified camera slot
        /// </summary>
        /// <param name="x"> x index of the target slot in the grid. </param>
        /// <param name="y"> y index of the target slot in the grid. </param>
        /// <param name="uri"> Location of the camera. </param>
        /// <param name="name"> Name of the camera. </param>
        private void AddCamera(int x, int y, System.Uri uri, string name, bool extCamera, string username, string password)
        {
            // First look for this camera in the grid. If camera address already exists in another slot, clear that slot.
            for (int sy = 0; sy < _numRows; ++sy)
            {
                for (int sx = 0; sx < _numColumns; ++sx)
                {
                    HipCamera hipCamera = _hipCameras[sx, sy];
                    if (hipCamera != null)
                    {
                        // A camera address may occupy only one slot, so choosing it again moves it
                        // rather than opening a second stream to the same camera.
                        if ( hipCamera.ConnectedTo(uri))
                        {
                            RemoveCamera(sx, sy);
                        }
                    }
                }
            }

            /* Initialize stream in specified slot */
            HipCamera cam = new HipCamera(ImageUpdated, Dispatcher, new HipEye.Credentials(username, password), new IndexPair(x, y));
            CameraResolution camRes = new CameraResolution((int)_slotSize.Width, (int)_slotSize.Height, _settings.slotFramerate);
            cam.UpdateStream(uri, null, camRes, false, null);

            _hipCameras[x, y] = cam;
            _images[x, y].ToolTip = name;

            /* Remove the label indicating an empty slot */
            MonitoringWindow_Grid.Children.Remove(_labels[x, y]);
            MonitoringWindow_Grid.Children.Add(_images[x, y]);

            /* Add title of the camera */
            if (_settings.displayCameraTitle)
            {
                Label label = new Label();
                label.Content = name;
                label.Tag = new IndexPair(x, y);
                label.MouseDoubleClick += new System.Windows.Input.MouseButtonEventHandler(MonitoringWindow_Click_WatchCamera);
                label.VerticalAlignment = System.Windows.VerticalAlignment.Top;
                label.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                label.Background = Brushes.Black;
                label.Foreground = Brushes.White;
                label.Margin = new Thickness(2);
                Grid.SetColumn(label, x);
                Grid.SetRow(label, y);
                // The title shares the image's menu so right-clicking the title gives the same
                // slot actions as the picture.
                label.ContextMenu = _images[x, y].ContextMenu;
                MonitoringWindow_Grid.Children.Add(label);

                _titles[x, y] = label;
            }
        }

        /// <summary>
        /// Removes the camera from the slot and resets the slot to empty state
        /// </summary>
        private void RemoveCamera(int x, int y)
        {
            if (_hipCameras[x, y] != null)
            {
                _hipCameras[x, y].StopReceive();

                /* Remove title of the camera */
                if (_titles[x, y] != null)
                {
                    MonitoringWindow_Grid.Children.Remove(_titles[x, y]);
                    _titles[x, y] = null;
                }
            
                // Only swaps elements back when a camera was present, so calling this on an empty
                // slot still clears the layout entry without adding the label twice.
                MonitoringWindow_Grid.Children.Remove(_images[x,y]);
                MonitoringWindow_Grid.Children.Add(_labels[x, y]);
            }
            _hipCameras[x, y] = null;

            // Clearing the layout entry here keeps the saved layout in step with the visible grid.
            _layout.ResetSlot(x, y);
        }

        /// <summary>
        /// Updates an image of a camera.
        /// </summary>
        public void ImageUpdated(System.Drawing.Image image)
        {
            // Relies on each frame carrying the IndexPair given to its HipCamera; a frame without
            // it would fail this cast.
            IndexPair indices = (IndexPair)image.Tag;
            _images[indices._x, indices._y].Source = ImageConverter.ConvertImageToBitmapImage(image);
        }

        private void OnClose(object sender, EventArgs e)
        {
            // Streams are stopped before the layout is saved and the window unregistered.
            Release();

            /* Save layout between sessions */
            _layout.Save();
            
            // Tell the main window that no monitoring window is opened
            ActiveWindows.UnregisterMonitoringWindow();

            // Keep track of the last position between sessions
            _settings.monitoringPositionY = Top;
            _settings.monitoringPositionX = Left;
        }

        private void MonitoringWindow_Click_Camera(object sender, RoutedEventArgs e)
        {
            Pair pair = (Pair)((Control)sender).Tag;
            int camIndex = (int)pair._a;
            IndexPair indices = (IndexPair)pair._b;
           
            /* Clear current slot */
            RemoveCamera(indices._x, indices._y);

            /* Add camera */
            AddCamera(indices._x, indices._y, camIndex);
        }

        private void MonitoringWindow_Click_WatchCamera(object sender, RoutedEventArgs e)
        {
            IndexPair indices = (IndexPair)((Control)sender).Tag;
            // An empty slot yields SLOT_EMPTY here, which is not a valid camera index; the catch
            // below turns that into the warning message.
            int indexCamera = _layout.GetSlot(indices._x, indices._y);
            try
            {
                CameraSettings cameraSettings = _settings.cameras[indexCamera];
                MainWindow.ShowCameraWindow(_settings, cameraSettings, null, null);
            }
            catch
            {
                MessageBox.Show("Failed to connect to the remote camera. If you made any changes to the camera configuration, try restarting the monitoring window.", "Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void MonitoringWindow_Click_RemoveCamera(object sender, RoutedEventArgs e)
        {
            IndexPair indices = (IndexPair)((Control)sender).Tag;
            RemoveCamera(indices._x, indices._y);
        }

        private void MonitoringWindow_Click_CopyToClipboard(object sender, RoutedEventArgs e)
        {
            IndexPair indices = (IndexPair)((Control)sender).Tag;
            Image image = (_images[indices._x, indices._y]);
            // The source is either the blank placeholder or a converted frame; the cast assumes it
            // is a BitmapSource.
            Clipboard.SetImage((BitmapSource)image.Source);
        }

        private void MonitoringWindow_Click_Settings(object sender, RoutedEventArgs e)
        {
            MainWindow.Instance.ShowSettingsWindow();
        }

        /// <summary>
        /// To avoid that the zoomed window spawns outside the screen in the top
        /// </summary>
        private void Window_LocationChanged(object sender, EventArgs e)
        {
            // Keeps the title bar from being placed above the top edge of the screen, where it
            // could not be grabbed.
            Top = Math.Max(Top, 0);
        }

        /// <summary>
        /// Translate the x- and y- index coordinates to single index
        /// </summary>
        /// <param name="x">X-index</param>
        /// <param name="y">Y-index</param>
        /// <returns>An index</returns>
        private int XY2Index(int x, int y)
        {
            // Slots are numbered row by row from zero, e.g. with 3 columns slot (1,2) is 7.
            return (x + y * _numColumns);
        }

        private void Window_StateChanged(object sender, EventArgs e)
        {
            if(this.WindowState == System.Windows.WindowState.Maximized)
            {
                _settings.monitoringIsMaximazed = true;
            }
            else
            {
                _settings.monitoringIsMaximazed = false;
            }
        }

        /// <summary>
        /// Sets the window state to fill the screen of the users screen
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if(_settings.monitoringIsMaximazed)
                this.WindowState = System.Windows.WindowState.Maximized;
            else
            {
                // Initialize gave the saved grid size to the whole window, frame included, while
                // the slot size is saved from the grid: the frame is added so the grid gets it.
                this.Width += this.Width - MonitoringWindow_Grid.ActualWidth;
                this.Height += this.Height - MonitoringWindow_Grid.ActualHeight;
            }
        }

        private void MonitoringWindow_Grid_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Slot resolution is the grid size divided evenly among slots, truncated to whole
            // pixels; e.g. a 1280x720 grid with 4x3 slots gives 320x240. The result is written
            // back to settings so the next session opens with this slot size.
            _settings.slotResolutionX = (int)e.NewSize.Width / _settings.monitoringSlotsX;
            _settings.slotResolutionY = (int)e.NewSize.Height / _settings.monitoringSlotsY;

            // Streams are only re-requested when the validated size changes, so small resizes that
            // round to the same valid resolution cost nothing.
            Size newFrameSize = _resValidator.GetValidResolution(_settings.slotResolutionX, _settings.slotResolutionY);
            if (newFrameSize != _slotSize )
            {
                // The first SizeChanged after layout reports a previous size of zero; skipping it
                // avoids re-requesting every stream right after the constructor already opened
                // them at _slotSize. Note _slotSize is then left unchanged for that event.
                if (e.PreviousSize.Height != 0 && e.PreviousSize.Width != 0)
                {
                    _slotSize = newFrameSize;
                    foreach (HipCamera cam in _hipCameras)
                    {
                        if (cam != null)
                            cam.UpdateStreamResolution(new CameraResolution((int)newFrameSize.Width, (int)newFrameSize.Height, _settings.slotFramerate));
                    }
                }
            }
            
        }
    }
}
