/*
 * Holds mold settings with defaults; Profile takes Straight, Draft or Dome, and Draft is the
 * default.
 */
namespace BraveLix
{
    internal sealed class MoldOptions
    {
        public const int Straight = 0, Draft = 1, Dome = 2;
        public int Profile = Draft;
        public double DraftAngle = 3;
        public bool Wick = true;
        public double WickX, WickY;
        public double WickDiameter = 2;
        public double DetailDepth;
        public double SiliconeGap = 8;
        public double SiliconeCover = 5;
        public double Smoothing = 3;
        public bool Silicone;
    }
}
