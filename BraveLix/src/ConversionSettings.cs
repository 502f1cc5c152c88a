using System.Drawing;
using System.Linq;

namespace BraveLix
{
    /// <summary>
    /// How one image is converted: format, size, shape, background, orientation, texts and the
    /// size limit. ImageConversion reads it; Clone gives a copy that can be changed freely.
    /// </summary>
    internal sealed class ConversionSettings
    {
        /// <summary>
        /// In the order of ImageConversion.Formats and Extensions.
        /// </summary>
        public const int FormatPng = 0, FormatJpeg = 1, FormatBmp = 2, FormatGif = 3, FormatTiff = 4, FormatIcon = 5;
        /// <summary>
        /// Contain fits the box without margins, so the result takes the image's proportions;
        /// Margins fits it inside the box and leaves the rest to the background.
        /// </summary>
        public const int FitContain = 0, FitMargins = 1, FitCrop = 2, FitStretch = 3;
        public const int ShapeNone = 0, ShapeRounded = 1, ShapeEllipse = 2;
        /// <summary>
        /// Automatic keeps transparency where the format has it, else white.
        /// </summary>
        public const int BackgroundAuto = 0, BackgroundWhite = 1, BackgroundBlack = 2, BackgroundCustom = 3;

        public int Format;
        public int Fit;
        public bool Resize;
        public int Width = 1080, Height = 1080;
        /// <summary>
        /// Crop only, at least 1.
        /// </summary>
        public double Zoom = 1;
        /// <summary>
        /// 0..1; 0.5 centres the crop or the margins.
        /// </summary>
        public double FocusX = 0.5, FocusY = 0.5;
        /// <summary>
        /// 0, 90, 180 or 270 degrees, clockwise.
        /// </summary>
        public int Rotation;
        public bool FlipX, FlipY;
        public int Shape;
        /// <summary>
        /// Percent of the shorter side, 0..50.
        /// </summary>
        public int Radius = 12;
        public int Background;
        public Color Custom = Color.White;
        public ImageText[] Texts = new ImageText[0];
        public int Dpi = 96;
        public int Quality = 90;
        /// <summary>
        /// 0 or less means unlimited.
        /// </summary>
        public long MaxBytes;

        public ConversionSettings Clone()
        {
            var copy = (ConversionSettings)MemberwiseClone();
            copy.Texts = (Texts ?? new ImageText[0]).Select(t => t.Clone()).ToArray();
            return copy;
        }
    }

    /// <summary>
    /// A caption drawn on the converted image. Position and size are relative to the image, so
    /// the preview and every output size show it alike.
    /// </summary>
    internal sealed class ImageText
    {
        public string Text = "Texto";
        public string Font = "Segoe UI";
        /// <summary>
        /// Height of the letters as a fraction of the image height.
        /// </summary>
        public double Size = 0.1;
        public Color Color = Color.White;
        public bool Bold = true, Outline = true;
        /// <summary>
        /// Centre of the text, 0..1 across and down.
        /// </summary>
        public double X = 0.5, Y = 0.85;

        public ImageText Clone() { return (ImageText)MemberwiseClone(); }
    }
}
