namespace HipEye2
{
    /// <summary>
    /// One remote camera of the settings.
    /// </summary>
    public class CameraSettings
    {
        public string _address;             // host, with ":port" unless 443
        public string _name;
        public bool   _displayInMenu;
        public string _userName;
        public string _password;
        public bool   _extCamera;           // stream the external camera by default
        public string _title;               // window title given by the device with a call
        public string _cameraResolution;    // resolution the device reports, as "1280x960"
        public double _left = -1;           // window position; negative: not saved yet
        public double _top = -1;

        public CameraSettings()
        {
        }

        public CameraSettings(string address, string name, bool displayInMenu, string userName, string password, bool extCamera)
        {
            _address       = address;
            _name          = name;
            _displayInMenu = displayInMenu;
            _userName      = userName;
            _password      = password;
            _extCamera     = extCamera;
        }
    }
}
