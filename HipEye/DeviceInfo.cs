namespace HipEye
{
    /// <summary>
    /// A device that answered the device search.
    /// </summary>
    public class DeviceInfo
    {
        public string ipAddress;
        public string httpPort;
        public string description;
    }
}
