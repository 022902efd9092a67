using Calbedex.Shared.Geometry2D;
using Calbedex.Shared.Geometry3D;
using iTextSharp.awt.geom;

namespace Calbedex.Utilities.DrawingPDFExporter
{
    /// <summary>
    /// Only the fields with a *Set flag can be told apart from their default. Plain properties
    /// always carry a value, either the constructor default or the caller's own.
    /// </summary>
    public class PDFExporterOptions
    {
        /// <summary>
        /// Area occupied by the drawing on one page 
        /// </summary>
        private AABS rectangle;
        public AABS Rectangle
        {
            get { return rectangle; }
            // Assigning Rectangle also marks the page size as set, so it takes the place of an
            // explicit PageSize.
            set { rectangle = value; pageSizeSet = true; }
        }

        /// <summary>
        /// Size of page
        /// </summary>
        private PageSize pageSize;
        public PageSize PageSize
        {
            get { return pageSize; }
            set { pageSize = value; pageSizeSet = true; }
        }

        /// <summary>
        /// Orientation of page
        /// </summary>
        private Orientation orientation;
        public Orientation Orientation
        {
            get { return orientation; }
            set { orientation = value; orientationSet = true; }
        }

        /// <summary>
        /// Placement on page
        /// </summary>
        private Placement placement;
        public Placement Placement
        {
            get { return placement; }
            set { placement = value; placementSet = true; }
        }

        /// <summary>
        /// Zoom behavior
        /// </summary>
        public ZoomBehavior ZoomBehavior { get; set; }

        /// <summary>
        /// Fixed center
        /// </summary>
        public Double2 FixedCenter { get; set; }

        /// <summary>
        /// Layer Hide
        /// </summary>
        public System.Func<string, bool, bool> HideLayer { get; set; }

        /// <summary>
        /// Allow default font fallback
        /// </summary>
        public bool AllowDefaultFontFallback { get; set; }

        /// <summary>
        /// Transform
        /// </summary>
        private AffineTransform transform;
        public AffineTransform Transform
        {
            get { return transform; }
            set { transform = value; transformSet = true; }
        }

        /// <summary>
        /// Scale
        /// </summary>
        public double Scale { get; set; }

        /// <summary>
        /// Stroke width
        /// </summary>
        public double StrokeWidth { get; set; }

        /// <summary>
        /// Rotation
        /// </summary>
        public double Rotation { get; set; }

        /// <summary>
        /// Behavior when scaling (scale/grow/none)
        /// </summary>
        public ScaleOrGrow ScaleOrGrow { get; set; }

        /// <summary>
        /// Scale the drawing i.e. true = ScaleOrGrow.Scale, false = ScaleOrGrow.None.
        /// </summary>
        public bool ScaleDrawing
        {
            get { return ScaleOrGrow == ScaleOrGrow.Scale; }
            // A false value always maps to None. Reading back only reports true for Scale, so Grow
            // reads as false.
            set { this.ScaleOrGrow = value ? ScaleOrGrow.Scale : ScaleOrGrow.None; }
        }

        /// <summary>
        /// Use round as default stroke cap.
        /// </summary>
        public bool RoundCap { get; set; }

        /// <summary>
        /// Clipping
        /// </summary>
        public bool Clipping { get; set; }

        /// <summary>
        /// Clipping in mm
        /// </summary>
        public bool ClippingMM { get; set; }

        /// <summary>
        /// Override color
        /// </summary>
        private Double3 overrideColors;
        public Double3 OverrideColors
        {
            get { return overrideColors; }
            set { overrideColors = value; overrideColorsSet = true; }
        }

        /// <summary>
        /// Set all colors to be black before drawn.
        /// </summary>
        public bool SetAllColorsBlack { get; set; }

        /// <summary>
        /// Ignore fills i.e. Hatching and solid fills.
        /// </summary>
        public bool IgnoreFills { get; set; }

        /// <summary>
        /// Clipping box 
        /// </summary>
        public AABS ClippingBox
        {
            // The box is rebuilt from the stored corner and sizes. For example, position (10,20)
            // with width 30 and height 40 gives a max corner of (40,60).
            get { return new AABS(clippingPosition, new Double2(clippingPosition.X + clippingWidth, clippingPosition.Y + clippingHeight)); }
            // Setting the box switches clipping on and stores Min plus Size. ClippingMM is left as
            // it was, unlike Clip and ClipMM, which both set it.
            set { this.Clipping = true; this.clippingPosition = value.Min; this.clippingWidth = value.Size.X; this.clippingHeight = value.Size.Y; this.clippingSet = true; }
        }

        public bool isMillimeter { get; set; }
        public int fixedScale { get; set; }

        internal Double2 clippingPosition;
        internal double clippingHeight;
        internal double clippingWidth;
        /// <summary>
        /// The *Set flags record whether a caller assigned a value explicitly. This lets a default
        /// struct value be told apart from a chosen one.
        /// </summary>
        internal bool pageSizeSet;
        internal bool orientationSet;
        internal bool placementSet;
        internal bool overrideColorsSet;
        internal bool clippingSet;
        internal bool transformSet;

        public PDFExporterOptions()
        {
            // These defaults apply whenever a caller creates options. They are a 0.15 stroke
            // width, round caps, no clipping, letterbox zoom, millimetre units and a fixed scale
            // of 50.
            StrokeWidth = 0.15;
            Rotation = 0;
            ScaleOrGrow = ScaleOrGrow.None;
            RoundCap = true;
            Clipping = false;
            ClippingMM = false;
            SetAllColorsBlack = false;
            IgnoreFills = false;
            // By default a layer is hidden exactly when it is off. The first argument is the layer
            // name and the second is its off state, and the result is true to hide it.
            HideLayer = (name, off) => off;
            ZoomBehavior = ZoomBehavior.Letterbox;
            isMillimeter = true;
            fixedScale = 50;
            FixedCenter = Double2.Zero;
            AllowDefaultFontFallback = false;
        }

        /// <summary>
        /// Clip the image
        /// </summary>
        /// <param name="position"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        public void Clip(Double2 position, double height, double width)
        {
            this.Clipping = true;
            this.clippingPosition = position;
            this.clippingHeight = height;
            this.clippingWidth = width;
            this.clippingSet = true;
            // Clip resets ClippingMM. If ClippingMM is set before calling Clip, that setting is
            // lost.
            this.ClippingMM = false;
        }

        /// <summary>
        /// Clip the image (dims in mm)
        /// </summary>
        /// <param name="position"></param>
        /// <param name="height"></param>
        /// <param name="width"></param>
        public void ClipMM(Double2 position, double height, double width)
        {
            this.Clipping = true;
            this.clippingPosition = position;
            this.clippingHeight = height;
            this.clippingWidth = width;
            this.clippingSet = true;
            // These are the same fields as in Clip, but the box is flagged as millimetre
            // dimensions. Of Clip and ClipMM, whichever is called last wins.
            this.ClippingMM = true;
        }
    }
}
