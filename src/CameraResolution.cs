namespace HipEye2
{
    /// <summary>
    /// Size and frame rate of a requested camera stream.
    /// </summary>
    public class CameraResolution
    {
        public int w;   // width in pixels
        public int h;   // height in pixels
        public int f;   // frames per second

        public CameraResolution(int w, int h, int f)
        {
            this.w = w;
            this.h = h;
            this.f = f;
        }
    }
}
