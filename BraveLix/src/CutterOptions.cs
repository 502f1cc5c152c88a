/*
 * Holds cutter settings as public mutable fields with defaults. Callers change them in place, and
 * ModularCutter.Generate sets CutterOnly to true on the instance it receives before handing it to
 * each Solid.Generate call.
 */
namespace BraveLix
{
    internal sealed class CutterOptions
    {
        public const int NoHandle = 5;
        public double TipWidth = 0.55;
        public double TipHeight = 3;
        public double LipWidth = 1;
        public double LipHeight = 2;
        public double PositionX;
        public double PositionY;
        public double Smoothing = 3;
        public double Clearance = 0.4;
        public double StemHeight = 15;
        public double StemWidth = 10;
        public double GripWidth = 10;
        public double GripHeight = 3;
        public bool FullDesign;
        public bool FillShapes;
        public double FaceDome;
        public double MarkHeight = 1;
        public double PlateHeight = -1;
        public int Style = 4;
        public bool CutterOnly;
    }
}
