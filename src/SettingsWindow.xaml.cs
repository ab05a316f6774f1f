/*
 * Edits a SettingsData object in a WPF window. The constructor copies the stored values into the
 * controls, builds one row of controls per camera and hooks window-wide change events that set a
 * dirty flag. Camera rows are created in code and found by position: a start offset plus the
 * camera number kept in each icon's Tag. Removed rows are only collapsed, so those positions never
 * shift. OK runs SaveChanges, which reads every control back, turns display strings into numbers,
 * writes them into the same SettingsData object, notifies the caller when something changed and
 * saves the file.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using HipEye;                       // NetScanDialog - Credentials - DeviceInfo
using System.Windows.Resources;


namespace HipEye2
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow : Window 
    {
        //
        // constraint
        //

        const int MONITORING_WINDOW_MAX_SLOTS_X = 10;
        /// <summary>
        /// Upper bounds used by SaveChanges when it checks the slot-count text boxes; the lower
        /// bound for both dimensions is 1.
        /// </summary>
        const int MONITORING_WINDOW_MAX_SLOTS_Y = 10;


        /// <summary>
        /// Counts every camera row created, including rows later collapsed by removal, so it bounds
        /// row lookups rather than giving the number of cameras that will be saved.
        /// </summary>
        int _numCameras;            // the number of cameras set in dialog



        //
        // private data
        //
        SettingsData  settings;        // settings from configuration file (xml)
        /// <summary>
        /// Set by any watched text, selection or check change and by the delete icons; SaveChanges
        /// notifies the caller and restarts monitoring only while it is true, and clears it after a
        /// successful write.
        /// </summary>
        private bool dirty;
        /// <summary>
        /// Number of children ListOfCameras holds before any camera row is added; camera row n is
        /// child n plus this offset.
        /// </summary>
        private int ListOfCameras_StartIndex;



        //
        // notification to update main view
        //
        public delegate void OnChangesCommited();
        /// <summary>
        /// Invoked from SaveChanges only when the dirty flag is set.
        /// </summary>
        private OnChangesCommited _onDataChanged;

        //
        // public methods
        //
        public SettingsWindow(SettingsData settingsData, OnChangesCommited onDataChanged)
        {
            settings = settingsData;
            _onDataChanged = onDataChanged;
            // InitializeComponent must run before Initialize because it creates the named controls
            // that Initialize fills, and settings must already be assigned because Initialize
            // reads it.
            InitializeComponent();
            Initialize();
            // Reset after setup so the window always opens unmodified.
            dirty = false;
        }
 
        //
        // private methods
        //

        private void Initialize()
        {
            // _numCameras starts at the stored count and grows as rows are added; combo boxes are
            // restored by index, while SaveChanges derives the numeric values from the selected
            // items' text.
            _numCameras = settings.NumberOfCameras;
            comboBoxResolution.SelectedIndex = settings.resolutionIndex;
            comboBoxFramerate.SelectedIndex  = settings.framerateIndex;
            comboBoxZoom.SelectedIndex       = settings.zoomIndex;
            comboboxSlotFramerate.SelectedIndex = settings.slotFramerateIndex;
            
            checkBoxStayOnTop.IsChecked   = settings.stayOnTop;
			checkBoxRunOnStartup.IsChecked = settings.runOnStartup;
			
            chbSurveillanceShowOnStartup.IsChecked = settings.monitoringShowOnStartup;
 
            checkboxDisplayCameraTitle.IsChecked = settings.displayCameraTitle;
            checkboxMultipleCameraWindows.IsChecked = settings.multipleCameraWindows;
            
            // Slot counts are shown as text and are parsed and range-checked again on save.
            textboxSlotsX.Text = Convert.ToString(settings.monitoringSlotsX);
            textboxSlotsY.Text = Convert.ToString(settings.monitoringSlotsY);
			
			// Button fields are filled only when at least four entries exist; otherwise these
			// controls keep whatever they start with, and SaveChanges creates the array.
			if ((settings.buttonSettings != null) && (settings.buttonSettings.Length >= 4))
			{
				textboxButton1.Text = settings.buttonSettings[0]._name;
				textboxButton2.Text = settings.buttonSettings[1]._name;
				textboxButton3.Text = settings.buttonSettings[2]._name;
				textboxButton4.Text = settings.buttonSettings[3]._name;
				comboboxButton1.SelectedIndex = settings.buttonSettings[0]._function;
				comboboxButton2.SelectedIndex = settings.buttonSettings[1]._function;
				comboboxButton3.SelectedIndex = settings.buttonSettings[2]._function;
				comboboxButton4.SelectedIndex = settings.buttonSettings[3]._function;
				checkboxHangupButton1.IsChecked = settings.buttonSettings[0]._hangup;
				checkboxHangupButton2.IsChecked = settings.buttonSettings[1]._hangup;
				checkboxHangupButton3.IsChecked = settings.buttonSettings[2]._hangup;
				checkboxHangupButton4.IsChecked = settings.buttonSettings[3]._hangup;
			}

            // Each ImageSource is fetched once and assigned to all four images of its kind, so the
            // four button rows share the same icon objects.
            ImageSource icon_unlock   = ButtonIcons.GetIcon(ButtonIcons.ImageDefinition.UNLOCK);
            ImageSource icon_light    = ButtonIcons.GetIcon(ButtonIcons.ImageDefinition.LIGHT);
            ImageSource icon_extcamera = ButtonIcons.GetIcon(ButtonIcons.ImageDefinition.CAMERA);
            imageUnlock1.Source = icon_unlock;
			imageUnlock2.Source = icon_unlock;
			imageUnlock3.Source = icon_unlock;
			imageUnlock4.Source = icon_unlock;
			imageLight1.Source  = icon_light ;
			imageLight2.Source  = icon_light ;
			imageLight3.Source  = icon_light ;
			imageLight4.Source  = icon_light ;
			imageExtCamera1.Source = icon_extcamera;
			imageExtCamera2.Source = icon_extcamera;
			imageExtCamera3.Source = icon_extcamera;
			imageExtCamera4.Source = icon_extcamera;
			
			// The icons, too, are loaded only when the four button entries exist.
			if ((settings.buttonSettings != null) && (settings.buttonSettings.Length >= 4))
			{
				comboboxButton1Image.SelectedIndex = settings.buttonSettings[0]._icon;
				comboboxButton2Image.SelectedIndex = settings.buttonSettings[1]._icon;
				comboboxButton3Image.SelectedIndex = settings.buttonSettings[2]._icon;
				comboboxButton4Image.SelectedIndex = settings.buttonSettings[3]._icon;
			}
			
            // Rows come before titles because InitializeTitles builds its own extra row from
            // camera 0. Handlers are attached last, so the values set above do not mark the window
            // dirty.
            InitializeListOfCameras();
            InitializeTitles();
            InitializeOnChangeHandlers();
        }
        
        private void InitializeListOfCameras()
        {
            // Recorded before any camera row is added, so it counts only the children that were
            // already there.
            ListOfCameras_StartIndex = ListOfCameras.Children.Count;
            // Builds rows 0 to _numCameras-1 in order; with no stored cameras, no rows are added.
            for (int i=0; i<_numCameras; i++)
            {
                AddNewCamera(i);
            }
        }

        private void InitializeOnChangeHandlers()
        {
            // Handlers sit on the window itself, so these routed events bubbling up from any
            // descendant set the dirty flag, including camera rows added later. Events already
            // marked handled are not seen, such as those stopped in tabControl_SelectionChanged.
            this.AddHandler( System.Windows.Controls.Primitives.TextBoxBase.TextChangedEvent,
                    new RoutedEventHandler(SettingsWindow_OnChange));
            this.AddHandler( System.Windows.Controls.Primitives.Selector.SelectionChangedEvent,
                    new RoutedEventHandler(SettingsWindow_OnChange));
            this.AddHandler( System.Windows.Controls.Primitives.ToggleButton.CheckedEvent,
                    new RoutedEventHandler(SettingsWindow_OnChange));
            this.AddHandler( System.Windows.Controls.Primitives.ToggleButton.UncheckedEvent,
                    new RoutedEventHandler(SettingsWindow_OnChange));
        }
        
        private void InitializeTitles()
        {
            // Builds a spare row for camera 0 and moves each of its controls into the header grid,
            // one column each in row order, so the header is made of controls with exactly a row's
            // sizes and margins.
            StackPanel s = CreateNewCameraEntry(0);
            int i = 0;
            // Always takes child 0 because each removal shifts the rest down; the loop ends when
            // the row is empty.
            while (s.Children.Count > 0) {
                UIElement elem = s.Children[0];
                s.Children.Remove(elem);
                // Hidden, unlike Collapsed, keeps each control's layout space, so the header
                // columns take the widths of a real row while showing nothing of it.
                elem.Visibility = Visibility.Hidden;
                Grid.SetColumn(elem, i++);
                ListOfCameras_TitleGrid.Children.Add(elem);
            }
        }

        private void AddNewCamera(int num)
        {
            // Appends at the end, so row n sits at n plus the start offset only because both
            // callers add numbers in increasing order.
            ListOfCameras.Children.Add(CreateNewCameraEntry(num));
        }

        private void RemoveCamera(int num)
        {
            // Collapses rather than removes the row, so later rows keep their positions and the
            // Tag numbers on their icons stay valid; SaveChanges skips rows that are not visible.
            StackPanel s = ListOfCameras.Children[num + ListOfCameras_StartIndex] as StackPanel;
            s.Visibility = Visibility.Collapsed;
        }
        
        private StackPanel CreateNewCameraEntry(int num)
        {
            // default values for a new camera
            CameraSettings cameraSetting;
            // Numbers below the stored count reuse the stored CameraSettings object, while higher
            // numbers from Add camera get a new default one. Example: with 2 stored cameras, num 2
            // gets a fresh entry.
            if (num < settings.NumberOfCameras)
            {
                cameraSetting = settings.cameras[num];
            }
            else
            {
                cameraSetting = new CameraSettings();
            }

            // create a new entry in the UI for this camera
            StackPanel sp = new StackPanel();
            sp.Orientation = Orientation.Horizontal;

            Label l = new Label();
            // D2 pads to two digits and the number is shown 1-based: num 0 reads Camera #01, num
            // 11 reads Camera #12.
            l.Content = String.Format("Camera #{0:D2}", num+1);
            l.Margin = new Thickness(5);

            TextBox tbAddress = new TextBox();
            tbAddress.Width = 150;
            tbAddress.Margin = new Thickness(5);
            tbAddress.Text = cameraSetting._address;
            tbAddress.ToolTip = "Address of remote camera";

            TextBox tbName = new TextBox();
            tbName.Width = 150;
            tbName.Margin = new Thickness(5);
            tbName.Text = cameraSetting._name;
            tbName.ToolTip = "Custom name";

            // One margin shared by the icon and checkbox columns.
            Thickness myThickness = new Thickness(32,5,20,5);
            Image myImageDelete = new Image();
            myImageDelete.Source = ((Image)this.FindResource("rImageDelete")).Source;
            myImageDelete.Width = 16;
            // Two handlers on the delete icon: this one collapses the row, and the next marks the
            // window dirty, because mouse clicks are not among the events watched in
            // InitializeOnChangeHandlers.
            myImageDelete.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(ButtonRemoveCamera_Click);
            myImageDelete.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(SettingsWindow_OnChange);
            myImageDelete.Margin = myThickness;
            // The Tag carries the camera number that the click handlers use to find their row.
            myImageDelete.Tag = num;
            myImageDelete.ToolTip = "Remove this camera from the list";

            Image myImageSearch = new Image();
            myImageSearch.Source = ((Image)this.FindResource("rImageSearch")).Source;
            myImageSearch.Width = 16;
            myImageSearch.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(ButtonFindCameras_Click);
            myImageSearch.Margin = myThickness;
            myImageSearch.Tag = num;
            myImageSearch.ToolTip = "Search for remote cameras";

            CheckBox myCheckbox = new CheckBox();
            myCheckbox.IsChecked = cameraSetting._displayInMenu;
            myCheckbox.Margin = myThickness;
            myCheckbox.VerticalAlignment = VerticalAlignment.Center;
            myCheckbox.Tag = num;
            myCheckbox.ToolTip = "Show this camera in main menu";

			CheckBox myCheckboxExtCamera = new CheckBox();
            myCheckboxExtCamera.IsChecked = cameraSetting._extCamera;
            myCheckboxExtCamera.Margin = myThickness;
            myCheckboxExtCamera.VerticalAlignment = VerticalAlignment.Center;
            myCheckboxExtCamera.Tag = num;
            myCheckboxExtCamera.ToolTip = "Enable external camera as default.";

			Image myImageLock = new Image();
            myImageLock.Source = ((Image)this.FindResource("rImageUnlock")).Source;
            myImageLock.Width = 16;
            myImageLock.MouseLeftButtonDown += new System.Windows.Input.MouseButtonEventHandler(buttonCredentials_MouseLeftButtonDown);
            myImageLock.Margin = myThickness;
            myImageLock.Tag = num;
            myImageLock.ToolTip = "Credentials for camera.";
			// The lock icon holds the row's CameraSettings object itself, so the credentials
			// dialog edits it in place and SaveChanges reads user name and password back from it.
			myImageLock.DataContext = cameraSetting;

            // Child order is relied on by position: address at 1, name at 2, lock at 3, menu
            // checkbox at 4 and external-camera checkbox at 5 in SaveChanges and
            // ButtonFindCameras_Click.
            sp.Children.Add(l);
            sp.Children.Add(tbAddress);
            sp.Children.Add(tbName);
			sp.Children.Add(myImageLock);
            sp.Children.Add(myCheckbox);
			sp.Children.Add(myCheckboxExtCamera);
            sp.Children.Add(myImageSearch);
            sp.Children.Add(myImageDelete);

            return sp;
        }

        void buttonCredentials_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            // Works on the row's own CameraSettings taken from the clicked image's DataContext.
            // The new values are copied back only when the dialog returns true, so cancelling
            // leaves user name and password unchanged.
            CameraSettings cameraSetting = (CameraSettings)((Image)sender).DataContext;
            Credentials credentials = new Credentials(cameraSetting._userName, cameraSetting._password);
            CredentialsWindow credentialsWindow = new CredentialsWindow( credentials );
            credentialsWindow.Owner = this;
            if (credentialsWindow.ShowDialog().Value)
			{
                cameraSetting._userName = ((Credentials)credentialsWindow.DataContext).Username;
               	cameraSetting._password = ((Credentials)credentialsWindow.DataContext).Password;
			}
        }

        //
        // event handler
        //

        private void OnClose(object sender, EventArgs e)
        {
            // Removes this window from ActiveWindows' bookkeeping once it has closed.
            ActiveWindows.UnregisterSettingsWindow();
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

		private void ButtonCancel_Click(object sender, RoutedEventArgs e)
        {
            // Closes without calling SaveChanges, so nothing is written to the file.
            dirty = false;
            Close();
        }

        private void ButtonOk_Click(object sender, RoutedEventArgs e)
        {
            // The window closes only when SaveChanges returns true; with an invalid slot count it
            // stays open so the value can be corrected.
            if (SaveChanges()) 
            {
                Close();
            }
        }
        
        private void ButtonAddCamera_Click(object sender, RoutedEventArgs e)
        {
            // Incremented first, so the new row's number equals the old count. Example: with 3
            // rows, the new row is number 3, labelled Camera #04 and built from default settings.
            _numCameras++;
            AddNewCamera(_numCameras-1);
        }

        private void ButtonFindCameras_Click(object sender, EventArgs e)
        {
            // NetScanDialog is a Windows Forms dialog, so its result is compared with the Forms
            // DialogResult and the using block disposes it.
            using (NetScanDialog scanner = new NetScanDialog())
            {
                if (scanner.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    DeviceInfo info = scanner.SelectedDevice;
                    if (info != null)
                    {
                        string addr = info.ipAddress;
                        // Port 80 is left out of the address; any other port is appended, for
                        // example the IP followed by :8080.
                        if (info.httpPort != "80")
                        {
                            addr = addr + ":" + info.httpPort;
                        }
                        string name = info.description;

                        // The clicked search icon's Tag gives the row number, and only that row's
                        // address and name boxes are overwritten.
                        int num = (int)((FrameworkElement)sender).Tag;
                        StackPanel s = ListOfCameras.Children[num + ListOfCameras_StartIndex] as StackPanel;
                        TextBox tbAddress = s.Children[1] as TextBox;
                        TextBox tbName = s.Children[2] as TextBox;
                        tbAddress.Text = addr;
                        tbName.Text = name;
                    }
                }
            }
        }

        private void ButtonRemoveCamera_Click(object sender, EventArgs e)
        {
            // The Tag of the clicked delete icon selects the row to collapse.
            RemoveCamera( (int)((FrameworkElement)sender).Tag );
        }

        private bool SaveChanges()
        {
            // Becomes false only when the slot counts are rejected; the remaining values are still
            // assigned and saved.
            bool retVal = true;

            //
            // assemble data structure to save into config file
            //
            string resolution = ((System.Windows.Controls.ComboBoxItem)comboBoxResolution.SelectedValue).Content as string;
            string framerate = ((System.Windows.Controls.ComboBoxItem)comboBoxFramerate.SelectedValue).Content as string;
            string zoom = ((System.Windows.Controls.ComboBoxItem)comboBoxZoom.SelectedValue).Content as string;
            // Each of these combo boxes needs a selected ComboBoxItem. The items' text is mapped
            // to numbers further down, and the slot frame rate is parsed from the item's Tag
            // string.
            int slotFramerate = System.Convert.ToInt32( (string)((System.Windows.Controls.ComboBoxItem)comboboxSlotFramerate.SelectedValue).Tag );
			
			// Indexes are stored as well, so Initialize can restore the same selections next time.
			int resolutionIndex = comboBoxResolution.SelectedIndex;
            int framerateIndex = comboBoxFramerate.SelectedIndex;
            int zoomIndex = comboBoxZoom.SelectedIndex;
            int slotFramerateIndex = comboboxSlotFramerate.SelectedIndex;

            // IsChecked is a nullable bool, and these casts require each checkbox to hold true or
            // false.
            bool stayOnTop = (bool) checkBoxStayOnTop.IsChecked;
            bool runOnStartup = (bool) checkBoxRunOnStartup.IsChecked;
            bool monitoringShowOnStartup = (bool) chbSurveillanceShowOnStartup.IsChecked;
            bool displayCameraTitle = (bool) checkboxDisplayCameraTitle.IsChecked;
            bool multipleCameraWindows = (bool)checkboxMultipleCameraWindows.IsChecked;
            // Rebuilt from the visible rows, so removed cameras drop out and the rest close up.
            // Example: rows 0, 1 and 2 with row 1 removed save as a two-entry list.
            List<CameraSettings> cameras = new List<CameraSettings>();
            for (int i=0; i<_numCameras; i++)
            {
                // Loops to _numCameras, which includes collapsed rows, using the same offset as
                // the other lookups.
                StackPanel s = ListOfCameras.Children[i + ListOfCameras_StartIndex] as StackPanel;

                // skip removed camera entries
                if ( (s.Visibility != Visibility.Visible) ||
                     (s.Name == "ListOfCameras_Title") ) continue;
                
                TextBox tbAddress = s.Children[1] as TextBox;
                TextBox tbName = s.Children[2] as TextBox;
                Image imgLock = s.Children[3] as Image;
                CameraSettings csettings = (imgLock.DataContext as CameraSettings);
                CheckBox checkBox = s.Children[4] as CheckBox;
                CheckBox checkBoxExtCamera = s.Children[5] as CheckBox;

                string addr = tbAddress.Text;
                string name = tbName.Text;
                bool show = (bool) checkBox.IsChecked;
				bool extcam = (bool) checkBoxExtCamera.IsChecked;

                // Each camera gets a new CameraSettings built from the row's controls, carrying
                // over user name and password from the object the credentials dialog edited.
                cameras.Add( new CameraSettings(addr, name, show, csettings._userName, csettings._password, extcam) );
            }
			
            //
            // Assign to configuration data structure
            //
            settings.cameras           = cameras;
			
			settings.resolutionIndex   = resolutionIndex;
            settings.framerateIndex    = framerateIndex;
            settings.zoomIndex         = zoomIndex;
            settings.slotFramerateIndex= slotFramerateIndex;
			
            settings.stayOnTop         = stayOnTop;
            settings.runOnStartup      = runOnStartup;
            settings.monitoringShowOnStartup = monitoringShowOnStartup;
            settings.displayCameraTitle      = displayCameraTitle;
            settings.multipleCameraWindows   = multipleCameraWindows;
			
            settings.slotFramerate     = slotFramerate;

            // compute resX, resY
            int resX, resY;
            // Maps the selected text to pixel sizes, falling back to 160x120. Example: 352x288
            // gives resX 352 and resY 288.
            switch (resolution)
            {
                case "160x120":
                    resX = 160; resY = 120;
                    break;
                case "320x240":
                    resX = 320; resY = 240;
                    break;
                case "352x288":
                    resX = 352; resY = 288;
                    break;
                case "640x480":
                    resX = 640; resY = 480;
                    break;
                default:
                    resX = 160; resY = 120;
                    break;
            }
            settings.resolutionX = resX;
            settings.resolutionY = resY;

            // compute framerate
            int fr;
            // Maps the label to frames per second, falling back to 1; for example, 10 fps gives
            // 10.
            switch (framerate)
            {
                case "1 fps":
                    fr = 1;
                    break;
                case "3 fps":
                    fr = 3;
                    break;
                case "5 fps":
                    fr = 5;
                    break;
                case "10 fps":
                    fr = 10;
                    break;
                case "15 fps":
                    fr = 15;
                    break;
                default:
                    fr = 1;
                    break;
            }
            settings.framerate = fr;

            // compute zoom factor
            int zf;
            // x 2 gives a zoom factor of 2; any unrecognised text gives 1.
            switch (zoom)
            {
                case "x 1":
                    zf = 1;
                    break;
                case "x 2":
                    zf = 2;
                    break;
                case "x 3":
                    zf = 3;
                    break;
                default:
                    zf = 1;
                    break;
            }
            settings.zoom = zf;

            // compute number of monitoring slots
            try
            {
                // Non-numeric text makes Convert.ToInt32 throw, and out-of-range values throw on
                // purpose, so both reach the same catch. Example: 4 and 3 are accepted, while 0,
                // 11 or abc are rejected and the stored slot counts stay as they were.
                int slotX = System.Convert.ToInt32(textboxSlotsX.Text);
                int slotY = System.Convert.ToInt32(textboxSlotsY.Text);
                if ((slotX < 1) || (slotY < 1) || 
                    (slotX > MONITORING_WINDOW_MAX_SLOTS_X) ||
                    (slotY > MONITORING_WINDOW_MAX_SLOTS_Y))
                {
                    throw new Exception();
                }
                settings.monitoringSlotsX = slotX;
                settings.monitoringSlotsY = slotY;
            }
            catch(Exception)
            {
                System.Windows.MessageBox.Show("You have entered an invalid number of slots. For each dimension, enter an integer number between " +1+ " and " +MONITORING_WINDOW_MAX_SLOTS_X+".", "Invalid input", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                // Returning false keeps the window open, but the code below still runs.
                retVal = false;
            }
			
			// Settings loaded with fewer than four button entries get room for all four.
			if ((settings.buttonSettings == null) || (settings.buttonSettings.Length < 4))
				settings.buttonSettings = new ButtonSettings[4];
			// All four button entries are rebuilt from their controls on every save;
			// IsChecked.Value requires each hang-up checkbox to hold true or false.
			settings.buttonSettings[0] = new ButtonSettings(textboxButton1.Text, comboboxButton1.SelectedIndex, 
				comboboxButton1Image.SelectedIndex, checkboxHangupButton1.IsChecked.Value);
			settings.buttonSettings[1] = new ButtonSettings(textboxButton2.Text, comboboxButton2.SelectedIndex, 
				comboboxButton2Image.SelectedIndex, checkboxHangupButton2.IsChecked.Value);
			settings.buttonSettings[2] = new ButtonSettings(textboxButton3.Text, comboboxButton3.SelectedIndex, 
				comboboxButton3Image.SelectedIndex, checkboxHangupButton3.IsChecked.Value);
			settings.buttonSettings[3] = new ButtonSettings(textboxButton4.Text, comboboxButton4.SelectedIndex, 
				comboboxButton4Image.SelectedIndex, checkboxHangupButton4.IsChecked.Value);
				
            //
            // notify main view immediately
            //
            if (dirty)
            {
                // Runs only when something changed, and before the file write, so the caller is
                // notified and monitoring restarted even if the write below fails.
                _onDataChanged();
                ActiveWindows.RestartMonitoringWindow();
            }

            //
            // write settings to file
            //
            if (!settings.Save())
            {
                // On failure the dirty flag stays set, so a later OK notifies the caller again.
                System.Windows.MessageBox.Show("Failed to store settings changes in a XML file", "IO Error", MessageBoxButton.OK, MessageBoxImage.Exclamation);
            }
            else
            {
                dirty = false;
            }
            // The result reflects only the slot check, not whether the file write succeeded.
            return retVal;
        }

        private void SettingsWindow_OnChange(object sender, EventArgs e)
        {
            // Any watched change marks the settings as modified.
            dirty = true;
        }

		private void tabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
		{
			// Marks SelectionChanged as handled at the tab control, so the window-level handler
			// added without handledEventsToo never sees it. This covers the tab control's own tab
			// switches and also selection changes bubbling up from controls inside it.
			e.Handled=true;
		}
}
}
