/*
 * Holds a sign's editable settings as public fields with starting values; the depth, insertion and
 * thickness defaults come from the constants here and in SignObject and SignPaint.
 */
using System.Collections.Generic;

namespace BraveLix
{
    internal sealed class LetteringSettings
    {
        public const int DefaultHeight = 120;
        public const int DefaultBaseDepth = 30;
        public const int DefaultNameDepth = 15;
        public const int DefaultInsertion = 5;

        public double X;
        public double Y;
        public double InitialX;
        public double InitialY;
        public double NameLift;
        public double InitialZ;
        public int Font;
        public string Name = "";
        public string Initial = "";
        public double Height = DefaultHeight;
        public double BaseDepth = DefaultBaseDepth;
        public double InitialScale = 100;
        public double NameScale = 36;
        public double NameRise = 10;
        public double Insertion = DefaultInsertion;
        public double Gap = 0.25;
        public double FloorGap = 0.12;
        /// <summary>
        /// Per-axis stretch factors start at 1, leaving proportions unchanged.
        /// </summary>
        public double InitialXScale = 1, InitialYScale = 1, NameXScale = 1, NameYScale = 1;
        public int InitialFont = 2;
        /// <summary>
        /// Objects and Paints start as empty lists, not null, so they can be enumerated or appended
        /// to right away.
        /// </summary>
        public List<SignObject> Objects = new List<SignObject>();
        public List<SignPaint> Paints = new List<SignPaint>();
        public double ObjectInsertion = SignObject.DefaultInsertion;
        public double ObjectThickness = SignObject.DefaultThickness;
        public double PaintDepth = SignPaint.DefaultDepth;
    }
}
