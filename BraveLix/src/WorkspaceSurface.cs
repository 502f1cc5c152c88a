using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace BraveLix
{
    /// <summary>Acesso padronizado ao zoom das superfícies.</summary>
    internal interface IZoomable
    {
        double Zoom { get; }
        void ZoomBy(double factor);
        void ResetZoom();
        /// <summary>
        /// Carries no arguments. Handlers read Zoom for the new value.
        /// </summary>
        event Action ZoomChanged;
    }

    /// <summary>Glifos desenhados das ferramentas, no lugar dos ícones emoji coloridos.</summary>
    internal enum ToolGlyph
    {
        /// <summary>
        /// Hand is the first member, so an unset ToolGlyph field reads as Hand.
        /// </summary>
        Hand, Brush, Eraser, ZoomIn, ZoomOut, Fit,
        Line, RectSelect, Lasso, Wand, Trash, Undo, Redo,
        FillSelection, ClearSelection, AreaShrink, AreaGrow,
        Duplicate, FlipHorizontal, FlipVertical, RotateLeft, RotateRight,
        ScaleDown, ScaleUp, InvertInk, InvertSelection, SelectAll,
    }

    /// <summary>Partes do carimbo que o mouse pode selecionar na prévia.</summary>
    internal enum StampRegion
    {
        /// <summary>
        /// Being first, None is the value an unset StampRegion field holds.
        /// </summary>
        None,
        Handle,         // cabo
        Base,           // base
        Design,         // folha/imagem do carimbo
        Cutter,         // cortador
        Ejector,        // ejetor
        LetterInitial,  // letra
        LetterName,     // nome
    }
}
