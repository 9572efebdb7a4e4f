/*
 * The document model: pages of elements laid out on a grid of sheets, all in millimetres.
 */
using System.Collections.Generic;
using Windows.Foundation;
using Windows.UI;

namespace PrintAlign_WinUI
{
    /// <summary>
    /// Datos de un elemento sobre la hoja (todas las medidas en mm).
    /// </summary>
    public class ElementData
    {
        public string Data { get; set; } = ""; // Imagen codificada en Base64
        public double X { get; set; }  // posición en mm desde el punto de referencia (esquina superior-izquierda)
        public double Y { get; set; }  // posición en mm desde el punto de referencia (esquina superior-izquierda)
        public double W { get; set; } = 50;  // ancho en mm
        public double H { get; set; } = 50;  // alto en mm
        /// <summary>
        /// Both ApplyOrientation and ShowSizeDialog return without changes when this is set.
        /// </summary>
        public bool Locked { get; set; }  // elemento bloqueado frente a cambios
        /// <summary>
        /// Area to keep, in mm from the element's top-left corner; all zero means no clip.
        /// </summary>
        public Rect Clip { get; set; }
        /// <summary>
        /// Colour under the image; the default is the transparent white that BackgroundColor
        /// compares with.
        /// </summary>
        public Color Background { get; set; } = Color.FromArgb(0, 255, 255, 255);
    }

    /// <summary>
    /// Datos de un documento multipágina. Cada página guarda sus propios elementos.
    /// </summary>
    public class DocumentData
    {
        /// <summary>
        /// Starts with one empty page, so a new document has a page from the start.
        /// </summary>
        public List<List<ElementData>> Pages { get; set; } = new List<List<ElementData>> { new List<ElementData>() };
        public double PaperWidth { get; set; } = 210;    // Un A4 vertical de base
        public double PaperHeight { get; set; } = 297;   // Un A4 vertical de base
        /// <summary>
        /// ShowSizeDialog treats the grid as one area of PaperWidth × Cols by PaperHeight × Rows
        /// millimetres.
        /// </summary>
        public int Cols { get; set; } = 1;               // Columnas de hojas
        public int Rows { get; set; } = 1;               // Filas de hojas
        public int Page { get; set; } = 0;               // Página visible
    }
}
