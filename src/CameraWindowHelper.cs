/*
 * Maps a requested size to the smallest supported camera resolution that covers it in both
 * dimensions, falling back to the largest supported one.
 */
using System.Collections.Generic;
using System.Linq;

using System.Windows;
using HipEye2;

namespace HipEye2
{
    public class ResolutionValidator
    {
        public List<Resolution> Resolutions { get; set; }
        
        public ResolutionValidator() 
        {
            // Kept in ascending order, because GetValidResolution relies on the first match being
            // the smallest.
            Resolutions = new List<Resolution>();
            Resolutions.Add(new Resolution(160, 120));
            Resolutions.Add(new Resolution(320, 240));
            Resolutions.Add(new Resolution(352, 288));
            Resolutions.Add(new Resolution(640, 480));
        }

        public Size GetValidResolution(double x, double y)
        {
            // Examples: 300x200 gives 320x240; 400x100 gives 640x480; 700x500 matches only the
            // last entry through the second condition; 700x100 matches nothing and takes the
            // fallback below, also 640x480.
            Resolution resolution =  Resolutions.FirstOrDefault(z => (z.X >= x && z.Y >= y )||  // Case 1: x y and resolution given is below WVGA
                                                                     (x >= Resolutions.Last().X && y >= Resolutions.Last().Y &&     // Case 2: x y and resolution given is above WVGA
                                                                     z.X == Resolutions.Last().X && z.Y == Resolutions.Last().Y));

            // Resolution is above WVGA, pick the highest camera resolution
            if (resolution == null)
            {
                resolution = Resolutions.Last();
            }
            
            return resolution.Size;
        }
    }

    public class Resolution
    {
        public Resolution(double x, double y)
        {
            X = x;
            Y = y;
            // Size is computed once here, so setting X or Y later does not change it.
            Size = new Size(x, y);
        }

        public double X { get; set; }
        public double Y { get; set; }
        public Size Size { get; set; }
    }
}
