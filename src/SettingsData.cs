using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace HipEye2
{
    /// <summary>
    /// The user's settings, kept as XML in the settings file. Every public field is saved.
    /// </summary>
    public class SettingsData
    {
        /// <summary>The settings file: a HipEye2 folder under the user's application data.</summary>
        public static readonly string DefaultPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "HipEye2", "Settings.xml");

        private static readonly XmlSerializer Serializer = new XmlSerializer(typeof(SettingsData));

        private string _path;   // where Save writes: the file this was loaded from

        // Camera window; the index fields are the settings window's combo-box indexes
        public int resolutionIndex = 1;
        public int resolutionX = 320;
        public int resolutionY = 240;
        public int framerateIndex = 2;
        public int framerate = 5;
        public int zoomIndex = 0;
        public int zoom = 1;
        public bool stayOnTop;
        public bool multipleCameraWindows;

        // Monitoring window
        public int monitoringSlotsX = 2;
        public int monitoringSlotsY = 2;
        public int slotFramerateIndex = 2;
        public int slotFramerate = 5;
        public int slotResolutionX = 320;
        public int slotResolutionY = 240;
        public double monitoringPositionX;
        public double monitoringPositionY;
        public bool monitoringIsMaximazed;
        public bool monitoringShowOnStartup;
        public bool displayCameraTitle = true;

        // General
        public bool runOnStartup;
        public int callListenerPort = 8008;    // TCP port for the devices' call notifications

        public List<CameraSettings> cameras = new List<CameraSettings>();
        public ButtonSettings[] buttonSettings = { new ButtonSettings(), new ButtonSettings(), new ButtonSettings(), new ButtonSettings() };

        public int NumberOfCameras { get { return cameras.Count; } }

        /// <summary>
        /// Reads the settings file at path; a missing or unreadable file gives the defaults.
        /// </summary>
        public static SettingsData Load(string path)
        {
            SettingsData settings;
            try
            {
                using(FileStream stream = File.OpenRead(path))
                {
                    settings = (SettingsData)Serializer.Deserialize(stream);
                }
            }
            catch(Exception)
            {
                settings = new SettingsData();
            }

            settings._path = path;
            return settings;
        }

        /// <summary>
        /// Writes the settings file; false when it can't be written.
        /// </summary>
        public bool Save()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_path));
                using(FileStream stream = File.Create(_path))
                {
                    Serializer.Serialize(stream, this);
                }
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }

        public SettingsData ShallowCopy()
        {
            return (SettingsData)MemberwiseClone();
        }
    }
}
